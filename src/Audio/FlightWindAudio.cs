/*
 * Holds the slow and fast wind banks and plays one of them at a position, returning the voice, or
 * null when the audio mix is disabled or playback fails. Voices start at zero gain.
 */
using UnityEngine;
namespace RiskOfInvincible.Audio;

public static class FlightWindAudio
{
    static readonly PrivateOneShotAudio Slow = new("WindSlow");
    static readonly PrivateOneShotAudio Fast = new("WindFast");
    public static void Load() { Slow.Load(); Fast.Load(); }
    public static AudioVoice Play(bool fast, Vector3 position, bool spatial) =>
        AudioMix.IsEnabled ? (fast ? Fast : Slow).Play(position, 0f, spatial) : null;
    public static void Shutdown() { Slow.Shutdown(); Fast.Shutdown(); }
}
