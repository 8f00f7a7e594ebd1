/*
 * Schedules one delayed impact sound per audio listener, so each listener hears a distant boom or
 * meteor strike only once the sound would have travelled to it. Schedule spawns a TravellingImpact
 * object at the origin for every listener and tracks it in a set. Each impact polls its listener's
 * distance every frame and waits out the propagation delay. It then plays the near, distant and
 * far banks blended by distance, and destroys itself, which removes it from the set. Shutdown
 * destroys whatever is still waiting and shuts down the six sound banks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RiskOfInvincible.Audio;

// Causal playback delay is an audio concern. Authority decides what existed;
// the scheduler gives disconnected listeners that history after the distant
// wave reaches them, so no networking or listener guesswork enters gameplay.
public static class DistantImpactAudio
{
    private static readonly PrivateOneShotAudio Boom=new("UtilityBoom");
    private static readonly PrivateOneShotAudio BoomDistant=new("UtilityBoomDistant");
    private static readonly PrivateOneShotAudio BoomFar=new("UtilityBoomFar");
    private static readonly PrivateOneShotAudio Meteor=new("specialImpace");
    private static readonly PrivateOneShotAudio MeteorDistant=new("MeteorImpactDistant");
    private static readonly PrivateOneShotAudio MeteorFar=new("MeteorImpactFar");
    private static readonly HashSet<TravellingImpact> pending=new();
    public static void Utility(Vector3 origin)=>Schedule(origin,Boom,BoomDistant,BoomFar,1f,null);
    public static void Dive(Vector3 origin,PrivateOneShotAudio rock)=>Schedule(origin,Meteor,MeteorDistant,MeteorFar,.85f,rock);
    private static void Schedule(Vector3 origin,PrivateOneShotAudio near,PrivateOneShotAudio distant,PrivateOneShotAudio far,float gain,PrivateOneShotAudio rock)
    {
        if(!AudioMix.IsEnabled || Application.isBatchMode) return;
        foreach(AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList)
        {
            if(!listener) continue;
            var wave=new GameObject("ROI_TravellingImpact"){transform={position=origin}}.AddComponent<TravellingImpact>();
            wave.Listener=listener.gameObject; wave.Near=near; wave.Distant=distant; wave.Far=far;
            wave.Gain=gain; wave.Rock=rock; pending.Add(wave);
        }
    }
    internal static void Forget(TravellingImpact wave)=>pending.Remove(wave);
    public static void Shutdown()
    {
        foreach(var wave in new List<TravellingImpact>(pending)) if(wave) Object.Destroy(wave.gameObject);
        pending.Clear(); Boom.Shutdown(); BoomDistant.Shutdown(); BoomFar.Shutdown(); Meteor.Shutdown(); MeteorDistant.Shutdown(); MeteorFar.Shutdown();
    }
}

public sealed class TravellingImpact : MonoBehaviour
{
    internal GameObject Listener;
    internal PrivateOneShotAudio Near,Distant,Far,Rock;
    internal float Gain;
    private float emitted;
    private void Awake()=>emitted=Time.time;
    private void Update()
    {
        // Evaluate delay from sampled moving positions. Never clamp the delay:
        // a walking listener must hear exactly when the wave physically reaches.
        if(!Listener || !AudioMix.IsEnabled) { Destroy(gameObject); return; }
        float distance=Vector3.Distance(transform.position,Listener.transform.position);
        if(!float.IsFinite(distance)) { Destroy(gameObject); return; }
        // Distance is measured again each frame against time elapsed since Awake, so a listener
        // moving away pushes playback later.
        if(Time.time-emitted<SoundPropagationMath.Delay(distance)) return;
        var tone=SoundPropagationMath.Weights(distance);
        float gain=Gain*SoundPropagationMath.Gain(distance);
        // Weights splits the level across the three banks by distance, and each share is scaled by
        // the shared falloff gain. Play skips any share below 0.0001.
        Play(Near,tone.Item1*gain); Play(Distant,tone.Item2*gain); Play(Far,tone.Item3*gain);
        // The optional rock layer uses the plain distance curve instead, at 75 percent.
        if(Rock!=null) Play(Rock,.75f*AudioDistance.Gain(distance));
        Destroy(gameObject);
    }
    private void Play(PrivateOneShotAudio bank,float gain)
    {
        if(bank==null || gain<.0001f) return;
        bank.Play(transform.position,gain,false,false,Listener);
    }
    private void OnDestroy()=>DistantImpactAudio.Forget(this);
}
