/*
 * Pitches a character's model toward its flight aim. FlightLookMath turns the vertical aim
 * component into a pitch angle and gives a blend weight that fades out as flying speed rises.
 * Resolve is called with a native rotation and blends in the pitch; it also marks the component
 * managed, after which LateUpdate holds its own pivot at identity. Otherwise LateUpdate inserts a
 * pivot object above the model and eases it toward the pitch, offsetting its position so the turn
 * happens about the body core.
 */
using System;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>Pure transform for your current aim, without banking or body steering.</summary>
public static class FlightLookMath
{
    /// <summary>
    /// Negated arcsine of the clamped vertical component in degrees; 0.5 gives -30, and non-finite
    /// input gives 0.
    /// </summary>
    public static float Pitch(float verticalAim)
    {
        if (float.IsNaN(verticalAim) || float.IsInfinity(verticalAim)) return 0f;
        return -(float)(Math.Asin(Math.Max(-1f, Math.Min(1f, verticalAim))) * 180d / Math.PI);
    }

    /// <summary>
    /// Ground hover gets full weight. In flight, the weight smoothsteps from 1 down to 0 as speed
    /// goes from 0.35 to 0.65; at 0.5, t = 0.5 gives 0.5.
    /// </summary>
    public static float Weight(bool flying, bool groundHover, bool allowed, float speed)
    {
        if (!allowed || (!flying && !groundHover)) return 0f;
        if (!flying) return 1f;
        if (float.IsNaN(speed) || float.IsInfinity(speed)) return 0f;
        var t = Math.Max(0f, Math.Min(1f, (speed - 0.35f) / 0.3f));
        return 1f - t * t * (3f - 2f * t);
    }
}

[DefaultExecutionOrder(10000)]
public sealed class FlightLookPose : MonoBehaviour
{
    private FlightController flight;
    private CharacterBody body;
    /// <summary>
    /// Private and set only by Resolve, to true; once set, LateUpdate stops rotating the pivot.
    /// </summary>
    private bool managed;
    private Transform wrapper;
    private Vector3 basePosition;

    private void Awake()
    {
        flight = GetComponent<FlightController>();
        body = GetComponent<CharacterBody>();
    }

    private bool Allowed => body && body.healthComponent && body.healthComponent.alive &&
        body.inputBank && flight && flight.LookPoseAllowed;

    public static Quaternion Resolve(FlightController flight, Transform parent, Quaternion native,
        bool groundHover = false, bool allow = true)
    {
        if (!flight) return native;
        var lean = flight.GetComponent<FlightLookPose>();
        if (!lean) return native;
        lean.managed = true;
        var weight = FlightLookMath.Weight(flight.IsFlying, groundHover,
            allow && lean.Allowed, flight.NormalizedSpeed);
        if (weight <= 0f || flight.AimDirection.sqrMagnitude < 0.0001f) return native;
        // Keeps the native yaw and roll and replaces only the pitch with the aim's pitch in parent
        // space.
        var local = parent.InverseTransformDirection(flight.AimDirection.normalized);
        var euler = native.eulerAngles;
        var pitched = Quaternion.Euler(FlightLookMath.Pitch(local.y), euler.y, euler.z);
        return Quaternion.Slerp(native, pitched, weight);
    }

    private void LateUpdate()
    {
        var weight = FlightLookMath.Weight(flight && flight.IsFlying, false,
            !managed && Allowed, flight ? flight.NormalizedSpeed : 0f);
        // No pivot is created until a nonzero weight first needs it.
        if (!wrapper && weight <= 0f) return;
        if (!wrapper)
        {
            var model = body.GetComponent<ModelLocator>()?.modelTransform;
            if (!model || !model.parent) return;
            // The pivot sits between the model and its old parent at the model's position; the
            // model keeps its world pose when reparented.
            wrapper = new GameObject("SharedFlightLookPivot").transform;
            wrapper.SetParent(model.parent, false);
            wrapper.position = model.position;
            basePosition = wrapper.localPosition;
            model.SetParent(wrapper, true);
        }
        var target = Quaternion.identity;
        if (weight > 0f && flight.AimDirection.sqrMagnitude > 0.0001f)
        {
            var up = wrapper.parent.InverseTransformDirection(flight.AimDirection.normalized).y;
            target = Quaternion.Euler(FlightLookMath.Pitch(up) * weight, 0f, 0f);
        }
        var pivot = wrapper.InverseTransformPoint(body.corePosition);
        wrapper.localRotation = managed ? Quaternion.identity :
            Quaternion.Slerp(wrapper.localRotation, target, 1f - Mathf.Exp(-12f * Time.deltaTime));
        // Offsets the pivot so the rotation turns about the body core, not the pivot origin.
        wrapper.localPosition = basePosition + pivot - (wrapper.localRotation * pivot);
    }

    private void OnDisable()
    {
        // The pivot stays in the hierarchy; disabling only returns it to its neutral pose.
        if (wrapper) { wrapper.localRotation = Quaternion.identity; wrapper.localPosition = basePosition; }
    }
}
