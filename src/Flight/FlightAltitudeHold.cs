using System;

namespace RiskOfInvincible.Flight;

public sealed class FlightAltitudeHold
{
    private float height;

    public bool Anchored { get; private set; }

    public void Reset()
    {
        Anchored = false;
    }

    // incomingSpeed is the horizontal speed carried in by the move, measured
    // before the move modifies that same velocity. Hold is reserved for direct
    // vertical input with no meaningful forward momentum.
    public float Step(float positionY, float velocityY, float incomingSpeed, bool moving)
    {
        // Any move input, non-finite state or real forward speed drops the anchor and passes
        // velocity through.
        if (moving || !float.IsFinite(positionY) || !float.IsFinite(velocityY) || incomingSpeed > 0.75f)
        {
            Reset();
            return velocityY;
        }

        if (!Anchored)
        {
            // From 0.2 to 0.75 an existing anchor holds, but no new one is taken.
            if (incomingSpeed > 0.2f)
                return velocityY;
            height = positionY;
            Anchored = true;
        }

        float correction = height - positionY;
        // More than 1.5 off means an outside force moved the body, so the hold is released.
        if (Math.Abs(correction) > 1.5f)
        {
            Reset();
            return velocityY;
        }
        // Returns a vertical velocity with gain 10, capped at ±0.75. Example: 0.05 below gives
        // 0.5.
        return Math.Clamp(correction * 10f, -0.75f, 0.75f);
    }
}
