/*
 * Computes the gain for custom audio by multiplying a configured volume by the game's own SFX or
 * music slider. The sliders are read by reflection from private static convars on AudioManager.
 * Initialize binds the config entries; until it runs, the properties behave as enabled with a gain
 * of 0.7.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace RiskOfInvincible.Audio;

public static class AudioMix
{
    private static readonly FieldInfo Sfx=typeof(AudioManager).GetField("cvVolumeSfx",BindingFlags.Static|BindingFlags.NonPublic);
    private static readonly FieldInfo Music=typeof(AudioManager).GetField("cvVolumeMsx",BindingFlags.Static|BindingFlags.NonPublic);
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> volume;
    /// <summary>
    /// Custom audio counts as off either when the toggle is cleared or when the volume is zero.
    /// </summary>
    public static bool IsEnabled=>(enabled?.Value??true) && (volume?.Value??.7f)>0f;
    public static void Initialize(ConfigFile config)
    {
        enabled=config.Bind("Core Audio","Enabled",true,"Enable custom survivor audio.");
        volume=config.Bind("Core Audio","Volume",0.7f,new ConfigDescription("Custom audio gain; follows native game volume sliders.",new AcceptableValueRange<float>(0f,1f)));
    }

    private static float Read(FieldInfo field)
    {
        // Product install may vendor a different core version; degrade to the
        // configured gain rather than disabling audio after a missing cvar.
        if(field?.GetValue(null) is not BaseConVar cvar
            || !Single.TryParse(cvar.GetString(),NumberStyles.Float,CultureInfo.InvariantCulture,out float percent))
            return 1f;
        // The convar holds a percentage, so 50 becomes 0.5; anything outside 0 to 100 is clamped.
        return Mathf.Clamp01(percent/100f);
    }
    public static float MixVolume=>IsEnabled ? (volume?.Value??.7f)*Read(Sfx) : 0f;
    public static float MusicMixVolume=>IsEnabled ? (volume?.Value??.7f)*Read(Music) : 0f;
}
