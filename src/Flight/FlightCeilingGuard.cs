/*
 * Stops a flying character from being sent out of bounds while it is above the top of an
 * out-of-bounds trigger zone, for up to the configured extra height. BeforeZone and BeforeTeleport
 * are Harmony prefixes on MapZone. When CanExtend accepts one of the zone's colliders, they store
 * the zone, that volume and the body's collider on the body's guard and return false, which skips
 * the original MapZone method. On the motor-authority client, FixedUpdate then re-tests that
 * stored state every physics step. It drops the state once the body is fully back inside the
 * volume. If the body is neither inside nor still within the extended ceiling, it drops the state
 * and hands the body back to the zone through Recheck.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Flight;

/// Extends configured sky zones without touching them in the ordinary frame.
/// Only complete, uninterrupted local flight above the top face counts.
public sealed class FlightCeilingGuard : MonoBehaviour
{
    /// <summary>
    /// An open-instance delegate for MapZone's non-public TryZoneStart, so it can be called on
    /// whichever zone was deferred.
    /// </summary>
    private static readonly Func<MapZone, Collider, bool> Recheck =
        (Func<MapZone, Collider, bool>)Delegate.CreateDelegate(
            typeof(Func<MapZone, Collider, bool>),
            AccessTools.Method(typeof(MapZone), "TryZoneStart"));
    private MapZone zone;
    private Collider volume;
    private Collider bodyCollider;
    private CharacterBody body;
    private FlightController flight;
    private EntityStateMachine[] machines;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        flight = GetComponent<FlightController>();
        machines = GetComponents<EntityStateMachine>();
    }

    /// <summary>
    /// Counts as protected if the flight controller reports flying, or if any state machine's
    /// current state opts in through IFlightCeilingPolicy.
    /// </summary>
    private bool ProtectedFlight()
    {
        if (flight && flight.IsFlying)
            return true;
        foreach (var machine in machines)
        {
            if (machine.state is IFlightCeilingPolicy { ProtectFlightCeiling: true })
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only bodies carrying a guard, with a positive extra height and a qualifying volume, are
    /// intercepted; everything else returns true and reaches the original MapZone code.
    /// </summary>
    public static bool BeforeZone(MapZone __instance, Collider other)
    {
        if (!other || FlightSystem.ExtraFlightHeight.Value <= 0f)
            return true;
        var guard = other.GetComponentInParent<FlightCeilingGuard>();
        if (!guard || !guard.FindVolume(__instance, out var match))
            return true;
        guard.zone = __instance;
        guard.volume = match;
        guard.bodyCollider = other;
        return false;
    }

    /// <summary>
    /// Same interception for the teleport path, which receives the body rather than a collider, so
    /// the body's own collider is looked up to store.
    /// </summary>
    public static bool BeforeTeleport(MapZone __instance, CharacterBody __0)
    {
        var target = __0;
        var guard = target ? target.GetComponent<FlightCeilingGuard>() : null;
        if (!guard || !guard.FindVolume(__instance, out var match))
            return true;
        var collider = target.GetComponent<Collider>();
        if (!collider)
            return true;
        guard.zone = __instance;
        guard.volume = match;
        guard.bodyCollider = collider;
        return false;
    }

    /// <summary>
    /// Only living, protected bodies and active out-of-bounds zones that fire on trigger exit
    /// without an explicit destination qualify. The volume must be a sphere, or a box whose up axis
    /// is within about 2.6 degrees of world up (dot above 0.999), so its top face is flat.
    /// </summary>
    private bool Eligible(MapZone candidate, Collider volume)
    {
        return body && body.healthComponent && body.healthComponent.alive &&
            ProtectedFlight() && candidate && candidate.isActiveAndEnabled &&
            candidate.zoneType == MapZone.ZoneType.OutOfBounds &&
            candidate.triggerType == MapZone.TriggerType.TriggerExit &&
            !candidate.explicitDestination &&
            volume && volume.enabled && volume.isTrigger &&
            (volume is SphereCollider || volume is BoxCollider box &&
                Vector3.Dot(box.transform.up, Vector3.up) > 0.999f);
    }

    /// <summary>
    /// Returns the first collider on the zone that passes CanExtend.
    /// </summary>
    private bool FindVolume(MapZone candidate, out Collider match)
    {
        foreach (var candidateVolume in candidate.GetComponents<Collider>())
        {
            if (!CanExtend(candidate, candidateVolume))
                continue;
            match = candidateVolume;
            return true;
        }
        match = null;
        return false;
    }

    private static System.Numerics.Vector3 Numeric(Vector3 value)
    {
        return new System.Numerics.Vector3(value.x, value.y, value.z);
    }

    /// <summary>
    /// Works in the box's local space: the body's bounds centre is transformed in, and margins
    /// given in world units are divided by the axis scale. For example, a 2-unit horizontal margin
    /// on an x scale of 4 becomes 0.5 local units. The 0.001 floor keeps a zero scale from dividing
    /// by zero.
    /// </summary>
    private void BoxGeometry(
        BoxCollider volume, out System.Numerics.Vector3 point,
        out System.Numerics.Vector3 minimum,
        out System.Numerics.Vector3 maximum,
        out System.Numerics.Vector3 margin, out float extra)
    {
        Collider part = body.GetComponent<Collider>();
        Vector3 position = part ? part.bounds.center : body.corePosition;
        point = Numeric(volume.transform.InverseTransformPoint(position));
        minimum = Numeric(volume.center - volume.size * 0.5f);
        maximum = Numeric(volume.center + volume.size * 0.5f);
        Vector3 scale = volume.transform.lossyScale;
        float horizontal = Mathf.Max(2f, body.radius);
        // The vertical margin is at least half the collider's height plus 0.5, so the whole body
        // must clear the top face.
        float vertical = part
            ? Mathf.Max(horizontal, part.bounds.extents.y + 0.5f)
            : horizontal;
        margin = new System.Numerics.Vector3(
            horizontal / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
            vertical / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
            horizontal / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
        extra = FlightSystem.ExtraFlightHeight.Value /
            Mathf.Max(0.001f, Mathf.Abs(scale.y));
    }

    /// <summary>
    /// Works in world space: the sphere's radius is scaled by its largest absolute axis scale, and
    /// margins stay in world units.
    /// </summary>
    private void SphereGeometry(
        SphereCollider sphere, out System.Numerics.Vector3 point,
        out System.Numerics.Vector3 center, out float radius,
        out System.Numerics.Vector3 margin)
    {
        Collider part = body.GetComponent<Collider>();
        point = Numeric(part ? part.bounds.center : body.corePosition);
        center = Numeric(sphere.transform.TransformPoint(sphere.center));
        Vector3 scale = sphere.transform.lossyScale;
        radius = sphere.radius * Mathf.Max(
            Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        float horizontal = Mathf.Max(2f, body.radius);
        float vertical = part ?
            Mathf.Max(horizontal, part.bounds.extents.y + 0.5f) : horizontal;
        margin = new System.Numerics.Vector3(horizontal, vertical, horizontal);
    }

    private bool CanExtend(MapZone candidate, Collider volume)
    {
        if (!Eligible(candidate, volume))
            return false;
        if (volume is SphereCollider sphere)
        {
            SphereGeometry(
                sphere, out var spherePoint, out var sphereCenter,
                out float sphereRadius, out var sphereMargin);
            return FlightCeilingMath.AboveSphereCeiling(
                spherePoint, sphereCenter, sphereRadius, sphereMargin,
                FlightSystem.ExtraFlightHeight.Value);
        }
        BoxGeometry((BoxCollider)volume, out var point, out var minimum, out var maximum,
            out var margin, out float extra);
        return FlightCeilingMath.AboveCeiling(
            point, minimum, maximum, margin, extra);
    }

    /// <summary>
    /// Body death or any destroyed reference drops the deferred exit. Only the motor-authority side
    /// continues and may resume the zone.
    /// </summary>
    private void FixedUpdate()
    {
        if (!zone || !volume || !bodyCollider || !body || !body.healthComponent ||
            !body.healthComponent.alive)
        {
            Clear();
            return;
        }
        if (!body.characterMotor || !body.characterMotor.hasEffectiveAuthority)
            return;
        bool inside;
        if (volume is SphereCollider sphere)
        {
            SphereGeometry(
                sphere, out var point, out var center, out float radius,
                out var margin);
            inside = FlightCeilingMath.FullyInsideSphere(
                point, center, radius, margin);
        }
        else
        {
            BoxGeometry((BoxCollider)volume, out var point, out var minimum,
                out var maximum, out var margin, out float extra);
            inside = FlightCeilingMath.FullyInside(point, minimum, maximum, margin);
        }
        // Fully back inside the volume means no exit is pending, so the deferral simply ends
        // without calling the zone.
        if (inside)
        {
            Clear();
            return;
        }
        if (CanExtend(zone, volume))
            return;

        // The zone and collider are copied first, because Clear nulls the fields the Recheck call
        // needs.
        MapZone restored = zone;
        Collider collider = bodyCollider;
        Clear();
        if (restored && restored.isActiveAndEnabled)
            Recheck(restored, collider);
    }

    private void Clear()
    {
        zone = null;
        volume = null;
        bodyCollider = null;
    }

    /// <summary>
    /// Dropping the state on disable keeps a stale zone from being resumed later.
    /// </summary>
    private void OnDisable()
    {
        Clear();
    }
}
