/*
 * Plays ground impact sounds. A grounded impact plays the rock bank at 0.75 gain, spatial unless
 * the impact is local. An airborne one goes to DistantImpactAudio.Dive, which gets the rock bank
 * only when there was ground contact.
 */
using UnityEngine;
namespace RiskOfInvincible.Audio;

public static class GroundImpactAudio
{
    static readonly PrivateOneShotAudio Rock = new("rockbreak");
    static readonly PrivateOneShotAudio Impact = new("specialImpace");
    public static void Load() { Rock.Load(); Impact.Load(); }
    public static void Play(Vector3 origin, bool airborne, bool groundContact, bool local)
    {
        if (!AudioMix.IsEnabled) return;
        if (!airborne) Rock.Play(origin, .75f, !local);
        else DistantImpactAudio.Dive(origin, groundContact ? Rock : null);
    }
    public static void Shutdown() { Rock.Shutdown(); Impact.Shutdown(); }
}
