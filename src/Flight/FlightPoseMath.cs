/*
 * Smoothing and weighting curves for the flight pose and cape, built on exponential easing and a
 * smoothstep band.
 */
using System;

namespace RiskOfInvincible.Flight;

public static class FlightPoseMath
{
    /// <summary>
    /// Approaches the target at rate 9 per second, with each step capped at 1.4·dt. With dt 0.02
    /// and a target 1 above, the raw change is 0.165, clamped to 0.028.
    /// </summary>
    public static float EaseSpeed(float previous, float target, float dt)
    {
        if (dt <= 0f)
            return previous;
        float change = (target - previous) * (1f - MathF.Exp(-9f * dt));
        return previous + Math.Clamp(change, -1.4f * dt, 1.4f * dt);
    }

    /// <summary>
    /// The stream weight ramps in from 0.30 to 0.65 and the boost weight from 0.68 to 0.97.
    /// </summary>
    public static (float Stream, float Boost) Weights(float speed)
    {
        return (EaseBand(speed, 0.30f, 0.65f), EaseBand(speed, 0.68f, 0.97f));
    }

    public static float SprintArmGuide(float lean, float streamlined)
    {
        return 0.5f * lean * (1f - EaseBand(streamlined, 0.78f, 1f));
    }

    public static float TurnWeight(float bankAngle, float speed)
    {
        // The sign of the bank sets the direction. Banks under 3 degrees or low speeds give
        // near-zero weight.
        return Math.Sign(bankAngle) * EaseBand(Math.Abs(bankAngle), 3f, 32f) * EaseBand(speed, 0.45f, 0.85f);
    }

    public static float EaseTurn(float previous, float target, float dt)
    {
        if (dt <= 0f)
            return previous;
        return previous + (target - previous) * (1f - MathF.Exp(-10f * dt));
    }

    public static float AimPitch(float aimY)
    {
        // Converts the vertical aim component to degrees with its sign negated. For example, aimY
        // 0.5 gives −30.
        return -MathF.Asin(Math.Clamp(aimY, -1f, 1f)) * (180f / MathF.PI);
    }

    public static float CapeFlutter(float speed)
    {
        return EaseBand(speed, 0.6f, 0.98f);
    }

    public static float CapeHang(float speed, float upwardTilt)
    {
        return (1f - EaseBand(speed, 0.04f, 0.32f)) * EaseBand(upwardTilt, 0.015f, 0.25f);
    }

    public static float CapeWaveFrequency(float baseFrequency, float flutter)
    {
        return baseFrequency + (28f - baseFrequency) * flutter;
    }

    public static float CapeMobility(float distanceBelowTop, bool attachedToSuit)
    {
        if (attachedToSuit)
            return 0f;
        // The curve runs from 0 to 1 and eases toward the end. A distance of 0.425 gives raw 0.5
        // and mobility 0.6.
        float raw = Math.Clamp((distanceBelowTop - 0.065f) / 0.72f, 0f, 1f);
        return raw * (1.4f - 0.4f * raw);
    }

    /// <summary>
    /// A smoothstep, 3r² − 2r³, over the clamped fraction of the range from start to end.
    /// </summary>
    private static float EaseBand(float value, float start, float end)
    {
        float raw = Math.Clamp((value - start) / (end - start), 0f, 1f);
        return raw * raw * (3f - 2f * raw);
    }
}
