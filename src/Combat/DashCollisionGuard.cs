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
    /// Holding a carry victim makes the guard active, but CanPass ignores carrying, so only the
    /// held body itself is skipped.
    /// </summary>
    private bool Active => Launch != null || BypassEnemies || Blitz != null ||
        carry && carry!.HasVictim;

    private bool CanPass(CharacterBody other)
    {
        return Launch != null || BypassEnemies || (Blitz?.CanPassBystander(other) == true);
    }

    /// <summary>
    /// Patching happens once; Shutdown clears the instance so a later Initialize can patch again.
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
    /// Harmony prefix: returning false skips the original and uses __result, where false means this
    /// collider is ignored.
    /// </summary>
    private static bool FilterCollision(CharacterMotor __instance, Collider coll, ref bool __result)
    {
        if (!coll || coll.isTrigger)
        {
            return true;
        }
        var body = __instance.GetComponent<CharacterBody>();
        // Carry isolation is checked before any guard lookup, so it applies even to bodies without
        // a guard.
        if (CarryCollisionIsolation.Ignores(body, coll))
        {
            __result = false;
            return false;
        }
        var own = __instance.GetComponent<DashCollisionGuard>();
        var collider = coll.GetComponentInParent<DashCollisionGuard>();
        // Vanilla collision is kept only when neither the mover's guard nor the other side's guard
        // is active.
        if (own == null || !own.Active)
        {
            if (collider == null || !collider.Active)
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
        if ((own && own.carry && own.carry!.IsHolding(other)) ||
            (collider && collider!.carry && collider!.carry!.IsHolding(body)))
        {
            __result = false;
            return false;
        }
        // Passing is allowed if either side may pass the other.
        if (own == null || !own.CanPass(other))
        {
            if (collider == null || !collider.CanPass(body))
            {
                return true;
            }
        }
        var team = body.teamComponent.teamIndex;
        var victimTeam = other.teamComponent.teamIndex;
        // Same-team and Neutral pairs always collide, so pass-through only ever applies between
        // hostile teams.
        if (team == victimTeam || team == TeamIndex.Neutral || victimTeam == TeamIndex.Neutral)
        {
            return true;
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// The pass flags are cleared on disable; the carry link is kept and can still keep the guard
    /// active.
    /// </summary>
    private void OnDisable()
    {
        Launch = null;
        BypassEnemies = false;
        Blitz = null;
    }
}
