/*
 * Decides when a flyby sound may fire, and detects the moment a flyer passes within a small radius
 * of a listener. Eligible combines the multiplayer, ownership and speed conditions into one test.
 * FlybyPassGate takes successive listener-relative positions, skips time gaps and implausible
 * jumps, and finds the point on each step's travel segment that lies closest to the listener.
 * After a pass the gate disarms until the flyer is far away again, enough time has passed and
 * enough distance has been covered.
 */
using System;
using System.Numerics;
namespace RiskOfInvincible.Audio;

public static class FlightFlybyRules
{
    public const float Radius = 3f;
    public const float RearmDistance = 18f;
    public const float MinimumInterval = 2.5f;
    /// <summary>
    /// Requires sprinting flight at 90% or more of normalized speed and a closing speed of at least
    /// 12; NaN or infinite speeds always fail.
    /// </summary>
    public static bool Eligible(int players, bool human, bool ownFlyer, bool followingFlyer, bool flying,
        bool sprinting, float speedRatio, float relativeSpeed) => players >= 2 && human &&
        !ownFlyer && !followingFlyer && flying && sprinting && float.IsFinite(speedRatio) &&
        speedRatio >= 0.9f && float.IsFinite(relativeSpeed) && relativeSpeed >= 12f;
}
public sealed class FlybyPassGate
{
    /// <summary>
    /// The gate starts armed so the first pass can fire; known marks whether previous holds a
    /// usable sample.
    /// </summary>
    bool armed = true, known;
    Vector3 previous;
    float previousTime, lastPass = float.NegativeInfinity, travelled;
    public Vector3 Crossing { get; private set; }
    public bool Step(Vector3 relative, float now, bool eligible, float expectedSpeed)
    {
        // A non-finite input invalidates the history, so the next valid sample only seeds it.
        if (!Finite(relative) || !float.IsFinite(now) || !float.IsFinite(expectedSpeed)) { known = false; return false; }
        float elapsed = now - previousTime; var start = previous;
        previous = relative; previousTime = now;
        // A pair of samples counts only when the previous one was valid and the step is in (0,
        // 0.3] seconds; after a 0.5 s hitch that frame just records its sample.
        bool complete = known && elapsed is > 0f and <= .3f; known = true;
        if (!complete) return false;
        var travel = relative - start; float distance = travel.Length();
        // Jump cap is max(8, |speed|·max(0.15, 4·elapsed) + 2); at speed 30 and 16 ms this gives
        // max(8, 6.5) = 8, so a 10-unit step is treated as a teleport and ignored.
        if (distance > MathF.Max(8f, MathF.Abs(expectedSpeed) * MathF.Max(.15f, elapsed * 4f) + 2f)) return false;
        if (!armed)
        {
            // Rearming needs all three conditions: at least 18 away, 2.5 s since the last pass,
            // and 30 units travelled since it.
            travelled += distance;
            if (relative.LengthSquared() >= FlightFlybyRules.RearmDistance * FlightFlybyRules.RearmDistance &&
                now - lastPass >= FlightFlybyRules.MinimumInterval && travelled >= 30f) armed = true;
        }
        if (!eligible || !armed || distance < .001f) return false;
        // This is the segment parameter of the closest approach to the listener: start (-5,1,0)
        // with travel (10,0,0) gives 50/100 = 0.5, which puts the point at (0,1,0), inside the
        // radius of 3.
        float fraction = -Vector3.Dot(start, travel) / travel.LengthSquared();
        if (fraction is <= 0f or > 1f || (start + travel * fraction).LengthSquared() > FlightFlybyRules.Radius * FlightFlybyRules.Radius) return false;
        // Records the crossing and disarms, resetting the distance travelled that rearming counts.
        Crossing = start + travel * fraction; armed = false; lastPass = now; travelled = 0f; return true;
    }
    static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
