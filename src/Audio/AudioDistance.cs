using System;

namespace RiskOfInvincible.Audio;

public static class AudioDistance
{
    public static float Gain(float distance)
    {
        // NaN or infinite distance gives silence.
        if(!Single.IsFinite(distance)) return 0f;
        // SFX is full from a battlefield distance through the first
        // zoomed-in viewpoint, then has a long but continuous tail.
        float far=Math.Clamp((distance-12f)/128f,0f,1f);
        return 1f-far*far*(3f-2f*far);
    }
}
