/*
 * Distance helpers for sound. Delay ignores the first 12 m, so at 355 m it is 343 / 343 = 1 s.
 * Gain halves at 180 m. Weights blends close to overhead between 45 and 200 m and overhead to
 * distant between 200 and 650 m with smoothstep, and the three weights always sum to 1. Negative
 * or non-finite distances yield zero.
 */
using System;
namespace RiskOfInvincible.Audio;

public static class SoundPropagationMath
{
    public const float SpeedOfSound = 343f;
    public static float Delay(float distance) => Valid(distance) ? MathF.Max(0f, distance - 12f) / SpeedOfSound : 0f;
    public static float Gain(float distance) => Valid(distance) ? (float)(1 / (1 + Math.Pow(distance / 180f, 1.3))) : 0f;
    public static (float close, float overhead, float distant) Weights(float distance)
    {
        if (!Valid(distance)) return (0f, 0f, 0f);
        float overhead = Ease(distance, 45f, 200f), distant = Ease(distance, 200f, 650f);
        return (1 - overhead, overhead * (1 - distant), distant);
    }
    static bool Valid(float distance) => float.IsFinite(distance) && distance >= 0f;
    static float Ease(float value, float from, float to) { float x = Math.Clamp((value - from) / (to - from), 0, 1); return x * x * (3 - 2 * x); }
}
