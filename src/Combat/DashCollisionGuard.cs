/*
 * A Harmony prefix on CharacterMotor.IsColliderValidForCollisions lets guarded characters pass
 * through opposing-team character colliders during a launch, an enemy bypass, a blitz bystander
 * rule or a carry. Returning false with __result false marks the collider as non-colliding;
 * returning true lets the original check run. A guard on either side can grant the pass, so it
 * applies whether the guarded body is the mover or the body being struck. OnDisable clears the
 * three bypass fields, while carry stays cached from Awake.
 */
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Shared authority move-and-slide temporarily passes through hostile victim/bystander capsules.</summary>
public sealed class DashCollisionGuard : MonoBehaviour
{
    private static Harmony? harmony;
    public object? Launch;
    public bool BypassEnemies;
    public ICollisionBypass? Blitz;
    private CarryLink? carry;

    private void Awake()
    {
        carry = GetComponent<CarryLink>();
    }

    /// <summary>
    /// A guard counts as active if any bypass source is set or its cached CarryLink reports a
    /// victim.
    /// </summary>
    private bool Active => Launch != null || BypassEnemies || Blitz != null ||
        carry && carry!.HasVictim;

    private bool CanPass(CharacterBody other)
    {
        return Launch != null || BypassEnemies || (Blitz?.CanPassBystander(other) == true);
    }

    /// <summary>
    /// A second call returns early while the Harmony instance exists; Shutdown unpatches it and
    /// allows a fresh Initialize.
    /// </summary>
    public static void Initialize()
    {
        if (harmony != null)
        {
            return;
        }
        harmony = new Harmony("com.sampleauthor.riskofinvincible.core.dashcollision");
        harmony.Patch(
            AccessTools.Method(typeof(CharacterMotor), nameof(CharacterMotor.IsColliderValidForCollisions)),
            new HarmonyMethod(typeof(DashCollisionGuard), nameof(FilterCollision)));
    }

    public static void Shutdown()
    {
        harmony?.UnpatchSelf();
        harmony = null;
    }

    /// <summary>
    /// The checks run in this order: triggers and destroyed colliders go to the original check;
    /// carry isolation is checked before any guard; if neither guard is active, the original check
    /// runs; a body held by either side's CarryLink is ignored whatever its team; any other pass
    /// needs two different, non-neutral teams. Example: a Player-team mover with Launch set against
    /// a Monster collider gets __result false, but against a Neutral collider it gets the original
    /// result.
    /// </summary>
    private static bool FilterCollision(CharacterMotor __instance, Collider coll, ref bool __result)
    {
        if (!coll || coll.isTrigger)
        {
            return true;
        }
        var body = __instance.GetComponent<CharacterBody>();
        if (CarryCollisionIsolation.Ignores(body, coll))
        {
            __result = false;
            return false;
        }
        var ownGuard = __instance.GetComponent<DashCollisionGuard>();
        var otherGuard = coll.GetComponentInParent<DashCollisionGuard>();
        if (ownGuard == null || !ownGuard.Active)
        {
            if (otherGuard == null || !otherGuard.Active)
            {
                return true;
            }
        }
        var other = coll.GetComponentInParent<CharacterBody>();
        if (body == null || other == null || body == other ||
            !body.teamComponent || !other.teamComponent)
        {
            return true;
        }
        if ((ownGuard && ownGuard.carry && ownGuard.carry!.IsHolding(other)) ||
            (otherGuard && otherGuard!.carry && otherGuard!.carry!.IsHolding(body)))
        {
            __result = false;
            return false;
        }
        if (ownGuard == null || !ownGuard.CanPass(other))
        {
            if (otherGuard == null || !otherGuard.CanPass(body))
            {
                return true;
            }
        }
        var team = body.teamComponent.teamIndex;
        var otherTeam = other.teamComponent.teamIndex;
        if (team == otherTeam || team == TeamIndex.Neutral || otherTeam == TeamIndex.Neutral)
        {
            return true;
        }
        __result = false;
        return false;
    }

    private void OnDisable()
    {
        Launch = null;
        BypassEnemies = false;
        Blitz = null;
    }
}
