using UnityEngine;

namespace RiskOfInvincible.Audio;

public sealed class AudioVoice : MonoBehaviour
{
    public uint PlayingId;
    public float Gain;
    // Spatial voices fade with distance to each listener.
    public bool Spatial=true;
    // Music follows the music volume slider instead of the SFX slider.
    public bool Music;
    // When set, only this listener hears the voice.
    public GameObject TargetListener;
    public float DistanceScale=1f;
    private float nextUpdate;
    /// <summary>
    /// Sets this voice's bus volume separately for every default listener.
    /// </summary>
    public void ApplyVolume()
    {
        foreach(AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList)
        {
            if(!listener) continue;
            // DistanceScale stretches the falloff: at 2, 24 m sounds like 12 m. The 0.01 floor
            // avoids dividing by zero.
            float distance=Vector3.Distance(transform.position,listener.transform.position)/Mathf.Max(.01f,DistanceScale);
            float spatialGain=Spatial ? AudioDistance.Gain(distance) : 1f;
            // A targeted voice is muted for every other listener.
            float routeGain=TargetListener && TargetListener != listener.gameObject ? 0f : Gain;
            float mixGain=Music ? AudioMix.MusicMixVolume : AudioMix.MixVolume;
            AkSoundEngine.SetGameObjectOutputBusVolume(gameObject,listener.gameObject,Mathf.Clamp01(routeGain*mixGain*spatialGain));
        }
    }
    private void Update()
    {
        // Volume sliders and camera motion are refreshed at a cheap interval.
        if(Time.unscaledTime<nextUpdate) return;
        // Uses unscaled time, so updates continue at 20 per second while the game is paused.
        nextUpdate=Time.unscaledTime+.05f;
        ApplyVolume();
    }
    public void Stop()
    {
        // Stops with a 60 ms fade, then clears the id so a second Stop does nothing.
        if(PlayingId!=0) AkSoundEngine.StopPlayingID(PlayingId,60);
        PlayingId=0;
    }
    private void OnDestroy()=>Stop();
}
