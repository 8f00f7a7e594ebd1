/*
 * Drives a takeoff voice followed by a looping flight voice for one owner transform, using the
 * play callbacks and duration source passed in. Apply is called repeatedly with age, energy and
 * position. It plays takeoff once, starts the flight voice 0.12 s before the takeoff duration
 * ends, and retries a failed start at most once per unscaled second. Flight gain eases toward 0.3
 * × energy. Disabled audio, paused time or near-zero energy discard both voices, while only Reset
 * allows takeoff to play again.
 */
using System;
using RiskOfInvincible.Core;
using UnityEngine;
namespace RiskOfInvincible.Audio;

public sealed class SelectionFlightAudio
{
    readonly Transform owner;
    readonly Func<Vector3, AudioVoice> playTakeoff;
    readonly Func<Vector3, AudioVoice> playFlight;
    readonly Func<float> duration;
    AudioVoice takeoff, flight;
    bool started;
    float retry;
    public SelectionFlightAudio(Transform owner, Func<Vector3, AudioVoice> takeoff,
        Func<Vector3, AudioVoice> flight, Func<float> duration)
    {
        this.owner = owner; playTakeoff = takeoff; playFlight = flight; this.duration = duration;
    }
    public void Apply(float age, float energy, Vector3 position)
    {
        if (!started)
        {
            started = true;
            // Both voices are parented to the owner and also moved to the given position each
            // call.
            if ((takeoff = playTakeoff(position))) takeoff.transform.SetParent(owner, true);
        }
        if (!AudioMix.IsEnabled || Time.timeScale <= 0f || energy <= .001f) { StopVoices(); return; }
        // With a duration of 2, the flight voice starts once age reaches 1.88.
        if (!flight && age >= Mathf.Max(0f, duration() - .12f) && Time.unscaledTime >= retry)
        {
            retry = Time.unscaledTime + 1f;
            if ((flight = playFlight(position))) flight.transform.SetParent(owner, true);
        }
        if (takeoff) takeoff.transform.position = position;
        if (flight)
        {
            flight.transform.position = position;
            // Gain moves at 2 per unscaled second, so rising from 0 to 0.3 takes 0.15 s.
            flight.Gain = Mathf.MoveTowards(flight.Gain, .3f * energy, Time.unscaledDeltaTime * 2f);
        }
    }
    void StopVoices() { Discard(ref takeoff); Discard(ref flight); }
    public void Reset() { StopVoices(); started = false; retry = 0f; }
    /// <summary>
    /// Stops and destroys the voice's object if it is still alive, and always nulls the reference.
    /// </summary>
    internal static void Discard(ref AudioVoice voice)
    {
        if (voice) { voice.Stop(); UnityEngine.Object.Destroy(voice.gameObject); }
        voice = null;
    }
}
