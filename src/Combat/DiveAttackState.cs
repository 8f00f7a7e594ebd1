/*
 * An abstract entity state that runs a dive on the authority. OnEnter decides whether the
 * character is airborne and picks a destination, either by a downward raycast or from an explicit
 * target point. While airborne it also adds an anti-gravity granter. FixedUpdate accelerates the
 * airborne body straight at the destination. It ends through the subclass's FinishImpact on an
 * enemy overlap, a landing contact, arrival, a world linecast hit or a stall over ground; a
 * grounded dive simply waits 0.4 s. Other peers receive airborne, valid, destination and altitude
 * through serialization, and OnExit removes the gravity granter and the movement-hit handler.
 */
using EntityStates;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Guidance-independent authority simulation for choice/full/instant/targeted dive.</summary>
public abstract class DiveAttackState : BaseSkillState, IFlightSkillPolicy, IFlightCeilingPolicy
{
    /// <summary>
    /// Targeted and TargetPoint are read only in OnEnter, so they must be set before the state is
    /// entered.
    /// </summary>
    public bool Targeted;
    public Vector3 TargetPoint;
    public bool ProtectFlightCeiling => IsAirborne;
    private bool gravityOwned;
    public bool IsAirborne { get; private set; }
    private bool valid;
    protected bool impacted;
    private bool landed;
    private Vector3 landingPoint;
    private float stalledAge;
    private Vector3 destination;
    private Vector3 previous;
    private Vector3 previousCore;
    protected float altitude;
    protected float impactSpeed;
    private float diveSpeed;
    public float PoseAge => fixedAge;
    /// <summary>
    /// Points straight down when there is no valid destination, or when the feet are within about
    /// 0.03 units of it (squared length 0.001).
    /// </summary>
    public Vector3 DiveDirection => (valid ? destination - characterBody.footPosition :
        Vector3.down).sqrMagnitude > 0.001f ? (valid ? destination - characterBody.footPosition : Vector3.down).normalized : Vector3.down;
    protected abstract void FinishImpact(Vector3 point, bool groundContact = true);
    protected virtual float DiveStartSpeed => 32f;
    protected virtual float DiveAcceleration => 180f;
    public FlightSkillMode FlightMode => FlightSkillMode.SkillControlsMovement;

    public override void OnEnter()
    {
        base.OnEnter();
        previous = characterBody.footPosition;
        previousCore = characterBody.corePosition;
        characterMotor.onMovementHit += OnMovementHit;
        if (isAuthority)
        {
            IsAirborne = Targeted || !characterMotor.isGrounded || GetComponent<FlightController>()?.IsFlying == true;
            if (IsAirborne)
            {
                characterMotor.Motor.ForceUnground(0.1f);
            }
            if (!IsAirborne)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.up * Mathf.Min(0f, characterMotor.velocity.y);
            }
            // When airborne, the probe starts 8 units ahead along the horizontal move input. If
            // that ray finds no world geometry, a second ray straight down from the core is tried.
            var probeOffset = IsAirborne ? Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up).normalized *
                8f : Vector3.zero;
            valid = Physics.Raycast(characterBody.corePosition + probeOffset, Vector3.down,
                out var hit, float.PositiveInfinity, LayerIndex.world.mask) ||
                Physics.Raycast(characterBody.corePosition, Vector3.down,
                out hit, float.PositiveInfinity, LayerIndex.world.mask);
            if (Targeted)
            {
                valid = true;
                destination = TargetPoint;
            }
            else
            {
                destination = valid ? hit.point : characterBody.footPosition;
            }
            // Clamped at zero, so a destination above the feet gives an altitude of 0.
            altitude = Mathf.Max(0f, characterBody.footPosition.y - destination.y);
            // A targeted dive starts at DiveStartSpeed or more (32 by default); other dives start
            // at the current speed and then accelerate.
            diveSpeed = Targeted ? Mathf.Max(DiveStartSpeed, characterMotor.velocity.magnitude) : characterMotor.velocity.magnitude;
            if (IsAirborne)
            {
                var gravity = characterMotor.gravityParameters;
                // The count goes up once here, and gravityOwned makes sure OnExit takes it back
                // down exactly once.
                gravity.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = gravity;
                gravityOwned = true;
            }
        }
        MeleeCombat.Clip(gameObject, IsAirborne ? "ROI_MeteorDive" : "ROI_Stomp");
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // valid is false only when both rays missed and the dive is not targeted; on other peers
        // it comes from OnDeserialize.
        if (!valid)
        {
            if (isAuthority)
            {
                outer.SetNextStateToMain();
            }
            return;
        }
        // Enemy overlap is tested only after 0.05 s and only while descending, and it finishes
        // with groundContact set to false.
        if (isAuthority && IsAirborne && !impacted && fixedAge > 0.05f && characterMotor.velocity.y < 0f &&
            TryEnemyImpact(out var impactPoint))
        {
            FinishImpact(impactPoint, false);
            return;
        }
        // An airborne dive arrives on a landing contact, on being grounded, or with the feet
        // within 1.5 units of the destination; a grounded dive arrives at 0.4 s.
        var arrived = IsAirborne
            ? fixedAge > 0.05f && (landed || characterMotor.isGrounded ||
                Vector3.Distance(characterBody.footPosition, destination) < 1.5f)
            : fixedAge >= 0.4f;
        if (isAuthority && !impacted && arrived)
        {
            FinishImpact(landed ? landingPoint : destination);
            return;
        }
        if (isAuthority && IsAirborne && !impacted)
        {
            // After 0.2 s, each tick that moves the feet less than 0.05 units (squared 0.0025)
            // adds one fixed step, and any larger move resets the timer. With a 0.02 s step, 15
            // stalled ticks in a row reach 0.3 s.
            stalledAge = fixedAge > 0.2f && (characterBody.footPosition - previous).sqrMagnitude < 0.0025f ? stalledAge + Time.fixedDeltaTime : 0f;
            if (stalledAge >= 0.3f)
            {
                // The ray starts half a unit above the feet and is 2 units long, so it only finds
                // ground up to 1.5 units below the feet; with no ground it cancels to the main
                // state.
                if (Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down,
                    out var ground, 2f, LayerIndex.world.mask))
                {
                    FinishImpact(ground.point);
                }
                else
                {
                    characterMotor.velocity = Vector3.zero;
                    outer.SetNextStateToMain();
                }
                return;
            }
            var toward = destination - characterBody.footPosition;
            // Speed grows by DiveAcceleration per second: from 32 with the default 180, it reaches
            // 122 after 0.5 s.
            diveSpeed += DiveAcceleration * Time.fixedDeltaTime;
            characterMotor.velocity = toward.normalized * diveSpeed;
            impactSpeed = Mathf.Max(impactSpeed, characterMotor.velocity.magnitude);
            // Catches world geometry crossed between the previous tick's feet (lifted 0.1) and the
            // current feet.
            if (Physics.Linecast(previous + Vector3.up * 0.1f, characterBody.footPosition,
                out var hit, LayerIndex.world.mask))
            {
                FinishImpact(hit.point);
                return;
            }
        }
        // These are updated only on ticks that did not finish, so the next sweeps start from the
        // last position.
        previous = characterBody.footPosition;
        previousCore = characterBody.corePosition;
        if (isAuthority && !IsAirborne && fixedAge > 4f)
        {
            outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Sweeps a capsule of radius at least 0.6 from the last core position to the current one. It
    /// picks the surface point nearest the previous core on an enemy hurtbox that is not held and
    /// has no world geometry in the way. It returns false if nothing qualifies.
    /// </summary>
    private bool TryEnemyImpact(out Vector3 point)
    {
        point = Vector3.zero;
        var best = float.PositiveInfinity;
        foreach (var collider in Physics.OverlapCapsule(previousCore, characterBody.corePosition,
            Mathf.Max(0.6f, characterBody.radius), LayerIndex.entityPrecise.mask))
        {
            var hurt = collider.GetComponent<HurtBox>();
            var health = hurt ? hurt.healthComponent : null;
            if (health && MeleeCombat.AimEnemy(characterBody, health.body) &&
                GetComponent<CarryLink>()?.IsHolding(health.body) != true)
            {
                var candidate = collider.ClosestPoint(previousCore);
                var distance = (candidate - previousCore).sqrMagnitude;
                if (distance >= best || Physics.Linecast(previousCore, candidate, LayerIndex.world.mask))
                {
                    continue;
                }
                best = distance;
                point = candidate;
            }
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// Records a landing only while airborne, after 0.05 s, on a world-layer collider whose normal
    /// has y of at least 0.2 (no steeper than about 78°).
    /// </summary>
    private void OnMovementHit(ref CharacterMotor.MovementHitInfo hit)
    {
        if (!IsAirborne || fixedAge < 0.05f || !hit.hitCollider || hit.hitNormal.y < 0.2f ||
            (LayerIndex.world.mask & (1 << hit.hitCollider.gameObject.layer)) == 0)
        {
            return;
        }
        landed = true;
        landingPoint = hit.hitPoint;
    }

    /// <summary>
    /// The gravity granter is removed only if OnEnter added it, and the authority gets its move
    /// input back.
    /// </summary>
    public override void OnExit()
    {
        if (characterMotor)
        {
            if (gravityOwned)
            {
                var gravity = characterMotor.gravityParameters;
                gravity.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravity;
                gravityOwned = false;
            }
            characterMotor.onMovementHit -= OnMovementHit;
            if (isAuthority)
            {
                characterMotor.rootMotion = Vector3.zero;
                characterMotor.moveDirection = inputBank.moveVector;
            }
        }
        base.OnExit();
    }

    /// <summary>
    /// The write order must match the read order in OnDeserialize.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(IsAirborne);
        writer.Write(valid);
        writer.Write(destination);
        writer.Write(altitude);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        IsAirborne = reader.ReadBoolean();
        valid = reader.ReadBoolean();
        destination = reader.ReadVector3();
        altitude = reader.ReadSingle();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
