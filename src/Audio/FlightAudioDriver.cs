/*
 * Drives two wind loops for a flying character: a regular loop that grows with speed, and a fast
 * loop that takes over near top normalized speed. Each frame, Update computes target strengths.
 * Play creates a voice when needed, moves it to the vapor anchor or body core, and fades its gain
 * toward the target. It destroys the voice once both gain and target are silent.
 */
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Audio;

public sealed class FlightAudioDriver : MonoBehaviour
{
    private CharacterBody body;
    private FlightController flight;
    private IFlightPresentation visual;
    private AudioVoice wind;
    private AudioVoice fastWind;
    private void Start()
    {
        body=GetComponent<CharacterBody>();
        flight=GetComponent<FlightController>();
        visual=Core.ComponentPolicies.Find<IFlightPresentation>(gameObject);
    }
    private void Update()
    {
        if(!body || !flight || !body.characterMotor) return;
        Vector3 position=visual?.FlightVaporAnchor ?? body.corePosition;
        bool hear=body.healthComponent
            && body.healthComponent.alive
            && flight.IsFlying
            && flight.Velocity.magnitude>2f
            && Time.timeScale>0f
            && AudioMix.IsEnabled;

        float speed=flight.Velocity.magnitude;
        float fast=body.healthComponent && body.healthComponent.alive && flight.IsFlying
            ? Mathf.InverseLerp(.75f,1f,flight.NormalizedSpeed) : 0f;
        // At speed 8, InverseLerp gives 0.5, which smooths to 0.5, so the gain is 0.19 while fast
        // is 0; as fast rises, this loop fades out.
        Play(ref wind,"flight_loop",Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(2f,14f,speed))*.38f*(1f-fast),hear,position);
        Play(ref fastWind,"flight_fast_loop",fast*.48f,hear,position);
    }
    private void OnDisable()
    {
        Stop(ref wind); Stop(ref fastWind);
    }

    private void Play(ref AudioVoice voice,string category,float strength,bool hear,Vector3 position)
    {
        float target=hear ? strength : 0f;
        if(!voice && target>.001f) voice=FlightWindAudio.Play(category=="flight_fast_loop",position,!body.characterMotor.hasEffectiveAuthority);
        if(!voice) return;
        voice.transform.position=position;
        // Gain ramps at 1.5 per unscaled second, so fading the fast loop from 0.48 to zero takes
        // about a third of a second.
        voice.Gain=Mathf.MoveTowards(voice.Gain,target,Time.unscaledDeltaTime*1.5f);
        if(voice.Gain<=.001f && target<=.001f)
        {
            voice.Stop();
            Destroy(voice.gameObject);
            voice=null;
        }
    }

    private void Stop(ref AudioVoice voice)
    {
        if(voice)
        {
            voice.Stop();
            Destroy(voice.gameObject);
        }
        voice=null;
    }
}
