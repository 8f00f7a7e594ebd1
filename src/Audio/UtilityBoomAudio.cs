/*
 * Plays the utility boom bank at a gain clamped to 0..1, non-spatial for local events, and reports
 * whether a live voice was created.
 */
using UnityEngine;
namespace RiskOfInvincible.Audio;

public static class UtilityBoomAudio
{
    static readonly PrivateOneShotAudio Bank = new("UtilityBoom");
    public static void Load() => Bank.Load();
    public static bool Play(Vector3 position, bool local, float gain = 1f) =>
        AudioMix.IsEnabled && Bank.Play(position, Mathf.Clamp01(gain), !local);
    public static void Shutdown() => Bank.Shutdown();
}
