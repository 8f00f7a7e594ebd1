/*
 * Plugin entry point that starts every subsystem in Awake and stops them in OnDestroy, all against
 * the one shared config. Awake registers the pack's assets and points diagnostics at the plugin
 * log before the subsystems start, then loads shaders and audio and starts the stride library
 * loading as a coroutine. The content pack is not filled in Awake: the game's ContentManager later
 * asks the registered provider, and only then are the flight states, grab state, combat effects
 * and grasp states added.
 */
using System.Collections;
using BepInEx;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Totems;
using RiskOfInvincible.Visuals;
using RiskOfInvincible.Visuals.Locomotion;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RiskOfInvincible;

/// <summary>
/// The core's start: binds the config, sets every part going and shuts them down again.
/// </summary>
[BepInPlugin(Guid, "RiskOfInvincible", "1.0.0")]
public sealed class RiskOfInvinciblePlugin : BaseUnityPlugin
{
    public const string Guid = "com.modauthor.riskofinvincible.core";
    const string CloudRemapShader = "RoR2/Base/Shaders/HGCloudRemap.shader";
    const string DistortionShader = "RoR2/Base/Shaders/HGDistortion.shader";

    void Awake()
    {
        PackAssets.Register(typeof(RiskOfInvinciblePlugin).Assembly);
        CoreDiagnostics.RecordSink = Logger.LogInfo;
        AudioMix.Initialize(Config);
        FlightSystem.Initialize(Config);
        DashCollisionGuard.Initialize();
        GrabContactNetwork.Initialize();
        PersistentTotemProgress.Initialize(gameObject, Config, Logger);
        TotemSynchronization.Initialize(gameObject);
        TotemTab.Initialize(Config);
        SkillDescriptionScroll.Initialize();
        // WaitForCompletion blocks Awake until Addressables has loaded the distortion shader.
        DistortionMaterials.Initialize(Addressables.LoadAssetAsync<Shader>(DistortionShader).WaitForCompletion());
        FlightWindAudio.Load();
        GroundImpactAudio.Load();
        UtilityBoomAudio.Load();
        PunchAudio.Load();
        // Only this loader runs as a coroutine, so it goes on over later frames and stops if the
        // plugin object is destroyed.
        StartCoroutine(VanillaStrideLibrary.Load());
        // The lambda is added to the event and never removed; each time the game collects
        // providers it gets a new CoreContent.
        ContentManager.collectContentPackProviders += add => add(new CoreContent());
        Logger.LogInfo("RiskOfInvincible core loaded.");
    }

    void OnDestroy()
    {
        // The totem parts stop in reverse of their start order, and diagnostics and PackAssets are
        // let go last, after every other part.
        FlightSystem.Shutdown();
        FlightFlybyAudio.Shutdown();
        FlightWindAudio.Shutdown();
        DistantImpactAudio.Shutdown();
        GroundImpactAudio.Shutdown();
        UtilityBoomAudio.Shutdown();
        PunchAudio.Shutdown();
        GrabContactNetwork.Shutdown();
        DashCollisionGuard.Shutdown();
        SkillDescriptionScroll.Shutdown();
        DistortionMaterials.Shutdown();
        TotemTab.Shutdown();
        TotemSynchronization.Shutdown();
        PersistentTotemProgress.Shutdown();
        // Detached so diagnostics no longer write into this plugin's logger once it has shut down.
        CoreDiagnostics.RecordSink = null;
        PackAssets.Clear();
        Logger.LogInfo("RiskOfInvincible core shut down.");
    }

    /// <summary>
    /// The core's own content: the flight and grab states, the grab phase buff and the effects.
    /// </summary>
    sealed class CoreContent : IContentPackProvider
    {
        /// <summary>
        /// The pack's identifier is the plugin GUID.
        /// </summary>
        public string identifier => Guid;

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }

        /// <summary>
        /// All the work is done synchronously in the first step, and the coroutine then ends.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            var pack = args.output;
            pack.identifier = identifier;
            FlightSystem.RegisterStates(pack);
            GrabState.Register(pack);
            // The cloud remap shader is loaded here, while the pack is generated, not in Awake,
            // and WaitForCompletion blocks until it is loaded.
            CombatEffects.Register(pack, Addressables.LoadAssetAsync<Shader>(CloudRemapShader).WaitForCompletion());
            // These two states go straight into the pack's entity state list, on top of whatever
            // GrabState.Register adds.
            pack.entityStateTypes.Add(new[] { typeof(CrushingGrasp), typeof(GraspRelease) });
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
}
