using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Audio;

/// <summary>
/// Base for a looped flight sound. Subclasses supply the gain curve, the loop start, and an
/// optional engage one-shot.
/// </summary>
public abstract class FlightAudioLoop : MonoBehaviour
{
    protected CharacterBody Body;
    protected FlightController Flight;
    private AudioVoice voice;
    private bool wasFlying,wasBoosted;
    private float retry;
    protected abstract float Gain(float speed);
    protected abstract AudioVoice StartLoop(Vector3 position);
    protected virtual float FadeRate=>1f;
    // Optional one-shot played when flight starts or a boost engages.
    protected virtual AudioVoice Engage(Vector3 position) { return null; }
    private void Start()
    {
        Body=GetComponent<CharacterBody>();
        Flight=GetComponent<FlightController>();
        // Preserve already-active flight after mod reload or a totem change
        // instead of rendering a repeated first-acceleration engagement.
        wasFlying=Flight && Flight.IsFlying;
        wasBoosted=wasFlying && Body.isSprinting;
    }
    private void Update()
    {
        if(Application.isBatchMode) return;
        // Flight loops stop once the body is dead.
        bool flying=Body && Body.healthComponent && Body.healthComponent.alive
            && Flight && Flight.IsFlying;
        // Braking does not count as boost.
        bool boosted=flying && Body.isSprinting && !Flight.IsBraking;
        // Engage fires only on the frame flight begins or a boost begins.
        if(AudioMix.IsEnabled && flying && (!wasFlying || (boosted && !wasBoosted)))
        {
            AudioVoice beat=Engage(Body.corePosition);
            if(beat)
            {
                // Transient engagement follows the body.
                beat.transform.SetParent(transform,true);
                if(wasFlying)
                {
                    // Boost restart sits over the already-running wind
                    // loop, so the re-engagement is not rendered as a
                    // jump to full level.
                    beat.Gain*=.6f;
                    beat.ApplyVolume();
                }
            }
        }
        // Baselines update even while audio is disabled, so enabling audio mid-flight does not
        // fire a late engagement.
        wasFlying=flying;
        wasBoosted=boosted;

        bool active=flying && AudioMix.IsEnabled && Time.timeScale>0f;
        // Without the one-second retry, a failing StartLoop would be called every frame.
        if(active && !voice && Time.unscaledTime>=retry)
        {
            // Retry transient startup failures, but not every frame.
            retry=Time.unscaledTime+1f;
            voice=StartLoop(Body.corePosition);
            if(voice) voice.transform.SetParent(transform,true);
        }
        if(!voice) return;
        // If Body is gone, the voice falls back to this object's position.
        voice.transform.position=Body ? Body.corePosition : transform.position;
        // Inactive flight targets 0, fading out at FadeRate per second before Stop.
        float target=active ? Gain(Flight.NormalizedSpeed) : 0f;
        voice.Gain=Mathf.MoveTowards(voice.Gain,target,Time.unscaledDeltaTime*FadeRate);
        if(target==0f && voice.Gain<=.001f) Stop();
    }
    private void Stop()
    {
        if(voice) { voice.Stop(); Destroy(voice.gameObject); }
        voice=null;
    }
    private void OnDisable()
    {
        Stop();
        // A pooled or transformed survivor may begin disabled; the next frame
        // must observe flight as new instead of inheriting a stale baseline.
        wasFlying=wasBoosted=false;
    }
    private void OnDestroy()=>Stop();
}
