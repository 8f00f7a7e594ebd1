/*
 * Shared types for flight: pose and AI goal enums, an AI steering command and the data of one
 * collision impact. The one-member policy interfaces let other code decide on ceiling protection,
 * landing and activation, or shape acceleration and the final velocity.
 */
using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>
/// Ordered by strength: FlightController.Mode() keeps the highest mode among the active states.
/// </summary>
public enum FlightSkillMode { Continue, SkillControlsMovement, CancelFlight }

public enum FlightPose { Grounded, Hovering, SlowFlight, FastFlight, MaximumSpeed, CombatFlight }

public enum FlightAiGoal { Hold, Follow, Attack }

public struct FlightAiCommand
{
    /// <summary>
    /// This is System.Numerics' Vector3, not UnityEngine's like the rest of the file, so callers
    /// must convert between the two.
    /// </summary>
    public System.Numerics.Vector3 Direction;
    public bool Boost;
}

public struct FlightImpact
{
    public Collider Collider;
    public Vector3 Point, Normal, IncomingVelocity;
    public float ClosingSpeed, DamageMultiplier;
}

public interface IFlightSkillPolicy { FlightSkillMode FlightMode { get; } }

public interface IFlightCeilingPolicy { bool ProtectFlightCeiling { get; } }

public interface IFlightLandingPolicy { bool KeepFlightOnLanding { get; } }

public interface IFlightResourceGate { bool CanActivateFlight { get; } }

public interface IFlightMotorPolicy
{
    float Acceleration(float currentSpeed, float maximumSpeed, float acceleration);
    Vector3 ConstrainVelocity(Vector3 current, Vector3 proposed, float targetSpeed);
}

public interface IFlightPresentation { Vector3 FlightVaporAnchor { get; } }

public interface IFlightChargePresentation { bool Ready { get; } }
