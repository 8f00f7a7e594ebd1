/*
 * Loads a single-clip Wwise bank from a per-category folder under local application data and posts
 * its event on short-lived game objects. Load reads manifest.json, which must list exactly one
 * clip and a bank given as a bare file name, and then keeps the bank bytes. Play loads lazily,
 * takes a shared SoundBankLease on first use, builds a voice object carrying AkGameObj and
 * AudioVoice, posts the event and schedules destruction for clips that do not loop. Shutdown stops
 * the tracked voices and drops the lease, bytes and clip, so the next Play reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RiskOfInvincible.Core;
using UnityEngine;
namespace RiskOfInvincible.Audio;

public sealed class PrivateOneShotAudio
{
    readonly List<AudioVoice> voices = new();
    readonly string category;
    byte[] bytes;
    AudioClipData clip;
    SoundBankLease lease;
    bool ready;
    public PrivateOneShotAudio(string category) => this.category = category;
    public float Duration => clip?.duration ?? 0f;
    public void Load()
    {
        // Loaded bytes short-circuit; a missing manifest leaves bytes null, so every Play retries
        // the load.
        if (bytes != null) return;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RiskOfInvincible", "PrivateAudio", category);
        if (!AssetFiles.Exists(Path.Combine(root, "manifest.json"))) return;
        try
        {
            var manifest = JsonUtility.FromJson<Manifest>(AssetFiles.ReadAllText(Path.Combine(root, "manifest.json")));
            // The file-name check rejects a bank path that contains directory parts.
            if (manifest.wwiseClips.Length != 1 || Path.GetFileName(manifest.wwiseBank) != manifest.wwiseBank) throw new InvalidDataException("Invalid private one-shot audio manifest.");
            clip = manifest.wwiseClips[0];
            bytes = AssetFiles.ReadAllBytes(Path.Combine(root, manifest.wwiseBank));
        }
        catch (Exception ex) { bytes = null; Debug.LogWarning("Private one-shot audio unavailable: " + ex.Message); }
    }
    public AudioVoice Play(Vector3 position, float gain, bool spatial, bool music = false) =>
        Play(position, gain, spatial, music, null);
    public AudioVoice Play(Vector3 position, float gain, bool spatial, bool music, GameObject targetListener)
    {
        if (bytes == null) Load();
        if (bytes == null || !AkSoundEngine.IsInitialized()) return null;
        // The lease is taken once per instance; if it fails, ready stays false and the next Play
        // tries again.
        if (!ready) { lease = SoundBankLease.Acquire(bytes); ready = lease != null; }
        if (!ready) return null;
        var voiceObject = new GameObject("ROI_PrivateAudio_" + category) { transform = { position = position } };
        voiceObject.AddComponent<AkGameObj>();
        var voice = voiceObject.AddComponent<AudioVoice>();
        voice.Gain = gain; voice.Spatial = spatial; voice.Music = music; voice.TargetListener = targetListener;
        // When a target listener is given, volume is applied before posting as well as after it.
        if (targetListener) voice.ApplyVolume();
        voice.PlayingId = AkSoundEngine.PostEvent(clip.eventId, voiceObject);
        // A playing id of zero means the post failed, so the voice object is destroyed and null is
        // returned.
        if (voice.PlayingId == 0)
        {
            Debug.LogWarning("INVINCIBLE_PRIVATE_AUDIO_POST_FAILED category=" + category);
            UnityEngine.Object.Destroy(voiceObject);
            return null;
        }
        voice.ApplyVolume();
        // Prunes already destroyed voices so the list does not grow with finished one-shots.
        voices.RemoveAll(item => !item);
        voices.Add(voice);
        // Non-looping voices are destroyed 0.2 s after the clip length; looping ones persist until
        // stopped or until Shutdown.
        if (!clip.loop) UnityEngine.Object.Destroy(voiceObject, clip.duration + .2f);
        return voice;
    }
    public void Shutdown()
    {
        foreach (var voice in voices) if (voice) { voice.Stop(); UnityEngine.Object.Destroy(voice.gameObject); }
        voices.Clear(); lease?.Dispose(); lease = null; ready = false; bytes = null; clip = null;
    }
    public void Seek(AudioVoice voice, float seconds)
    {
        // Offsets of 10 ms or less are ignored; seconds become milliseconds, so 1.5 becomes 1500.
        if (voice && clip != null && seconds > .01f)
            AkSoundEngine.SeekOnEvent(clip.eventId, voice.gameObject, Mathf.RoundToInt(seconds * 1000f), false, voice.PlayingId);
    }
    [Serializable] sealed class Manifest { public string wwiseBank = ""; public AudioClipData[] wwiseClips = Array.Empty<AudioClipData>(); }
}
