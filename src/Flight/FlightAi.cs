/*
 * Drives flight for AI-controlled, server-side characters by turning the brain's enemy, or the
 * body's owner or leader, into an aim direction and a move vector each step. TryCommand checks
 * eligibility and finds an enabled BaseAI on the master, retrying every half second. It then picks
 * a goal with FlightAiMath.Goal, requests flight when needed, and builds a target point and stop
 * distance. FlightAiMath.Approach turns that offset into a scaled direction and boost flag, and
 * AvoidWorld bends the direction around world geometry before it is written to the input bank. Any
 * false return leaves the command at its default.
 */
using System;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Flight;

/// <summary>
/// Per-body component; the cached master and brain are dropped whenever the body's master changes.
/// </summary>
public sealed class FlightAiController : MonoBehaviour
{
    private CharacterBody body;
    private CharacterMotor motor;
    private BaseAI brain;
    private CharacterMaster master;
    /// <summary>
    /// Fixed time before which a failed brain search is not repeated.
    /// </summary>
    private float brainRetry;
    /// <summary>
    /// Fixed time before which another RequestFlight is not sent, spacing launch attempts 0.5 s
    /// apart.
    /// </summary>
    private float launchRetry;
    /// <summary>
    /// Counts down to the next obstacle probe; AvoidWorld resets it to 0.12 s.
    /// </summary>
    private float probeTimer;
    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
    }

    /// <summary>
    /// Returns true only after writing input.moveVector; command then carries a direction of length
    /// 0 to 1 and a boost flag.
    /// </summary>
    internal bool TryCommand(FlightController flight, float dt, out FlightAiCommand command)
    {
        command = default;
        // This guard also makes the later reads of body.healthComponent and motor safe to
        // dereference.
        if (!NetworkServer.active || !body || !motor || !motor.hasEffectiveAuthority ||
            body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive)
            return false;
        if (FlightSystem.EnableAiFlight == null || !FlightSystem.EnableAiFlight.Value) return false;
        // A new master invalidates the brain and clears the retry time, so the search below runs
        // this step.
        if (body.master != master)
        {
            master = body.master;
            brain = null;
            brainRetry = 0f;
        }
        if (!brain || !brain.isActiveAndEnabled)
        {
            if (Time.fixedTime >= brainRetry)
            {
                // The retry time is set before searching, so a failed search waits a full 0.5 s.
                brainRetry = Time.fixedTime + 0.5f;
                brain = null;
                if (master)
                {
                    // The first enabled BaseAI on the master is used.
                    var components = master.GetComponents<BaseAI>();
                    for (var i = 0; i < components.Length; i++)
                        if (components[i] && components[i].enabled) { brain = components[i]; break; }
                }
            }
        }
        // Repeats the earlier checks, now also requiring an active, enabled brain.
        if (!FlightAiMath.Eligible(NetworkServer.active, motor.hasEffectiveAuthority,
                body.isPlayerControlled, body.healthComponent.alive, brain && brain.isActiveAndEnabled))
            return false;
        if (!flight.LookPoseAllowed) return false;

        var input = body.inputBank;
        if (!input) return false;
        var ownership = master.GetComponent<MinionOwnership>();
        // The owner comes from the master's MinionOwnership when it has an owner master; otherwise
        // it is the brain's leader body.
        var owner = ownership && ownership.ownerMaster ? ownership.ownerMaster.GetBody() : brain.leader?.characterBody;
        // An owner that is this body, is dead, or is on another team is treated as absent.
        if (!owner || owner == body || !owner.healthComponent || !owner.healthComponent.alive ||
            !owner.teamComponent || !body.teamComponent || owner.teamComponent.teamIndex != body.teamComponent.teamIndex)
            owner = null;
        var enemy = brain.currentEnemy?.characterBody;
        // Enemies that AimEnemy rejects are dropped, so Goal sees no enemy.
        if (!Combat.MeleeCombat.AimEnemy(body, enemy)) enemy = null;
        // Missing bodies give zero distances, so only real distances can trip the leash in Goal.
        var ownerDistance = owner ? Vector3.Distance(body.corePosition, owner.corePosition) : 0f;
        var enemyOwnerDistance = owner && enemy ? Vector3.Distance(owner.corePosition, enemy.corePosition) : 0f;
        var goal = FlightAiMath.Goal(enemy, owner, ownerDistance, enemyOwnerDistance);
        // With nothing to do and still grounded, flight is not started.
        if (goal == FlightAiGoal.Hold && !flight.IsFlying) return false;
        flight.HandleJumpInput(false, dt);
        if (!flight.IsFlying && Time.fixedTime >= launchRetry)
        {
            launchRetry = Time.fixedTime + 0.5f;
            // The request may take effect later; until IsFlying is true the method keeps returning
            // false.
            flight.RequestFlight(true);
        }
        if (!flight.IsFlying) return false;
        // Hovering in place: zero movement but still a handled command.
        if (goal == FlightAiGoal.Hold) { input.moveVector = Vector3.zero; return true; }
        Vector3 target;
        float stop;
        if (goal == FlightAiGoal.Attack)
        {
            target = enemy.corePosition;
            // Stop at the combat distance (at least 1) beyond the enemy's radius; for example,
            // AiCombatDistance 6 and radius 1.5 give 7.5.
            stop = Mathf.Max(1f, flight.AiCombatDistance) + Mathf.Max(0f, enemy.radius);
            var view = target - body.corePosition;
            if (view.sqrMagnitude > 0.001f) input.aimDirection = view.normalized;
        }
        else
        {
            // Horizontal facing of the owner; world forward is used when the owner has no input
            // bank.
            var facing = owner.inputBank ?
                Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized : Vector3.forward;
            var ownerMotor = owner.characterMotor;
            // Leads the owner by 20% of its velocity, capped at 8; at 30 m/s that is 6 units
            // ahead, and at 50 m/s it is clamped from 10 to 8.
            var velocity = ownerMotor ? Vector3.ClampMagnitude(ownerMotor.velocity * 0.2f, 8f) : Vector3.zero;
            // Formation point: 4 units behind the owner's facing and 1.5 above its core.
            target = owner.corePosition - facing * 4f + Vector3.up * 1.5f + velocity;
            stop = 3f;
            var view = target - body.corePosition;
            // Aim is only redirected while the target is more than 0.5 units away.
            if (view.sqrMagnitude > 0.25f) input.aimDirection = view.normalized;
        }
        var delta = target - body.corePosition;
        // Cruise speed is MaximumSpeed scaled by the Cruise/Maximum settings ratio; for example,
        // 40 × 20 / 40 = 20.
        var cruise = flight.MaximumSpeed * flight.Settings.Cruise / Mathf.Max(1f, flight.Settings.Maximum);
        // Braking grows with the movement speed multiplier but never drops below the base setting.
        var braking = flight.Settings.Braking * Mathf.Max(1f, flight.MovementSpeedMultiplier);
        command = FlightAiMath.Approach(
            new System.Numerics.Vector3(delta.x, delta.y, delta.z),
            stop,
            cruise,
            flight.MaximumSpeed,
            braking,
            goal == FlightAiGoal.Follow);
        var movement = new Vector3(command.Direction.X, command.Direction.Y, command.Direction.Z);
        movement = AvoidWorld(movement, dt, out var blocked);
        // No boost while detouring around an obstacle.
        if (blocked) command.Boost = false;
        command.Direction = new System.Numerics.Vector3(movement.x, movement.y, movement.z);
        input.moveVector = movement;
        return true;
    }

    /// <summary>
    /// Detour direction chosen at the last probe, reused until the next one.
    /// </summary>
    private Vector3 avoidance;
    private bool detouring;

    /// <summary>
    /// Probes at most every 0.12 s; between probes the last decision (detour or not) is reused.
    /// </summary>
    private Vector3 AvoidWorld(Vector3 desired, float dt, out bool blocked)
    {
        blocked = false;
        // A near-zero request clears the detour and timer, so the next real request probes
        // immediately.
        if (desired.sqrMagnitude < 0.001f) { detouring = false; probeTimer = 0f; return desired; }
        probeTimer -= dt;
        if (probeTimer <= 0f)
        {
            probeTimer = 0.12f;
            detouring = false;
            // Probe radius is 55% of body radius, clamped to 0.3–1.25; probe length is 0.35 ×
            // speed + 2, clamped to 3–16, so at speed 20 it is 9.
            var radius = Mathf.Clamp(body.radius * 0.55f, 0.3f, 1.25f);
            var distance = Mathf.Clamp(motor.velocity.magnitude * 0.35f + 2f, 3f, 16f);
            var wanted = desired.normalized;
            if (Physics.SphereCast(body.corePosition, radius, wanted,
                    out var hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Fallbacks in order: slide along the hit surface, climb, then either side; if
                // none is clear, avoidance stays zero and the body halts while detouring.
                var along = Vector3.ProjectOnPlane(wanted, hit.normal);
                var side = Vector3.Cross(wanted, Vector3.up).normalized;
                if (side.sqrMagnitude < 0.01f) side = transform.right;
                avoidance = Vector3.zero;
                if (along.sqrMagnitude > 0.05f && Clear(along.normalized, radius, distance * 0.65f))
                    avoidance = along.normalized;
                else if (Clear(Vector3.up, radius, 3f))
                    avoidance = (wanted * 0.15f + Vector3.up).normalized;
                else if (Clear(side, radius, 3f))
                    avoidance = side;
                else if (Clear(-side, radius, 3f))
                    avoidance = -side;
                detouring = true;
            }
        }
        blocked = detouring;
        // Detour speed is capped at 0.6 of full input.
        return detouring ? avoidance * Mathf.Min(0.6f, desired.magnitude) : desired;
    }

    /// <summary>
    /// True when a sphere swept from the body core hits no world geometry within distance.
    /// </summary>
    private bool Clear(Vector3 direction, float radius, float distance) =>
        !Physics.SphereCast(body.corePosition, radius, direction, out _,
            distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
}
/// <summary>
/// Pure decision and speed math, kept free of Unity types for the approach calculation.
/// </summary>
public static class FlightAiMath
{
    public const float OwnerLeash = 80f;

    public static bool Eligible(bool server, bool authority, bool player, bool alive, bool enabledBrain) =>
        server && authority && !player && alive && enabledBrain;

    /// <summary>
    /// Leash first: an owner beyond 80, or an enemy beyond 80 from the owner, forces Follow.
    /// Otherwise any enemy means Attack, an owner alone means Follow, and neither means Hold.
    /// </summary>
    public static FlightAiGoal Goal(bool enemy, bool owner, float ownerDistance, float enemyOwnerDistance)
    {
        if (owner && (ownerDistance > OwnerLeash || enemyOwnerDistance > OwnerLeash))
            return FlightAiGoal.Follow;
        if (enemy) return FlightAiGoal.Attack;
        return owner ? FlightAiGoal.Follow : FlightAiGoal.Hold;
    }

    /// <summary>
    /// The target speed is √(2·braking·remaining) × 0.65, capped at the limit, and returned as a
    /// fraction of that limit. For example, remaining 10 and braking 20 give 20 × 0.65 = 13, which
    /// against a cruise of 20 is 0.65.
    /// </summary>
    public static FlightAiCommand Approach(System.Numerics.Vector3 delta, float stopDistance, float cruise, float maximum,
        float braking, bool following)
    {
        // Any non-finite input yields a zero direction and no boost.
        if (!Finite(delta) || !float.IsFinite(stopDistance) || !float.IsFinite(cruise) ||
            !float.IsFinite(maximum) || !float.IsFinite(braking)) return default;
        var distance = delta.Length();
        var remaining = distance - Math.Max(0f, stopDistance);
        // Within 0.15 of the stop distance, or with no usable speed, the command is zero.
        if (remaining <= 0.15f || cruise <= 0f || maximum <= 0f) return default;
        // Sprinting is judged on the full distance: beyond 28 when following, 36 when attacking.
        var sprint = distance > (following ? 28f : 36f);
        var limit = sprint ? maximum : cruise;
        var target = Math.Min(limit, (float)Math.Sqrt(2f * Math.Max(1f, braking) * remaining) * 0.65f);
        return new FlightAiCommand { Direction = delta / distance * Math.Clamp(target / limit, 0f, 1f), Boost = sprint };
    }

    private static bool Finite(System.Numerics.Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
