/*
 * Reports true exactly once per hold, after a press has lasted max(0.15, delay) seconds; releasing
 * re-arms it.
 */
using System;

namespace RiskOfInvincible.Flight;

public struct FlightHoldGesture
{
    private float elapsed;
    private bool latched;

    public bool Step(bool down, float dt, float delay)
    {
        if (!down) { elapsed = 0f; latched = false; return false; }
        if (latched) return false;
        elapsed += Math.Max(0f, dt);
        if (elapsed + 0.00001f < Math.Max(0.15f, delay)) return false;
        latched = true;
        return true;
    }

    /// <summary>
    /// Blocks any trigger until the button is released.
    /// </summary>
    public void SuppressUntilRelease() { elapsed = 0f; latched = true; }
}
