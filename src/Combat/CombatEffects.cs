/*
 * Creates three effect prefabs once and registers them in a content pack, all sharing one additive
 * particle material whose color comes from the particles' vertex color. Spawn then plays any of
 * them by looking up its catalog entry by prefab name. Configure sets a particle system up as a
 * one-shot burst or a loop and assigns the shared material, so it expects Register to have made
 * that material first.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace RiskOfInvincible.Combat
{
    // Shared effect prefabs and their particle material, tinted through vertex color.
    public static class CombatEffects
    {
        /// <summary>
        /// Set by Register; Impact also serves as the already-registered flag.
        /// </summary>
        public static GameObject Impact, Shockwave, CorpseLaunch;
        static Material material;
        /// <summary>
        /// Prefab names already warned about, shared by both warnings in Spawn, so each name logs
        /// at most once.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();
        public static Material Material { get { return material; } }
        // Spawn by the catalog entry whose prefab name matches, rejecting stale
        // in-memory prefab indices.
        public static void Spawn(GameObject prefab, EffectData data, bool transmit)
        {
            if (!prefab) return;
            // The index comes from the name, and the definition is checked against that same name
            // before use.
            EffectIndex index = EffectCatalog.FindEffectIndex(prefab.name);
            EffectDef definition = EffectCatalog.GetEffectDef(index);
            if (definition == null || definition.prefabName != prefab.name)
            {
                // An unregistered or mismatched name is skipped with a single warning.
                if (warned.Add(prefab.name)) Debug.LogWarning("ROI effect is absent from the catalog; skipped: " + prefab.name);
                return;
            }
            // A differing index cached on the prefab only triggers a warning; the effect still
            // spawns using the named entry's index.
            if (EffectCatalog.FindEffectIndexFromPrefab(prefab) != index && warned.Add(prefab.name))
                Debug.LogWarning("ROI effect prefab had a stale cached index; using its named catalog entry: " + prefab.name);
            EffectManager.SpawnEffect(index, data, transmit);
        }
        public static void Register(ContentPack content, Shader shader)
        {
            // Later calls return early, so prefabs and effect definitions are not added twice.
            if (Impact) return;
            material = new Material(shader) { name = "ROI_AdrenalineRed" };
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            material.SetTexture("_RemapTex", Texture2D.whiteTexture);
            material.SetFloat("_AlphaBoost", 1F); material.SetFloat("_Boost", 1F); material.SetFloat("_InvFade", 1F);
            // SrcAlpha/One blending is additive; culling is off and depth writes are disabled.
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One); material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); material.SetInt("_ZWrite", 0);
            material.SetColor("_TintColor", Color.white);
            // Disable clouds and use an identity remap so vertex color, i.e. the particle
            // start color, gives the final tint.
            material.DisableKeyword("USE_CLOUDS");
            material.EnableKeyword("DISABLEREMAP");
            // With both keywords set, the particle start color given in Configure becomes the
            // visible tint.
            material.EnableKeyword("VERTEXCOLOR");
            material.SetFloat("_CloudsOn", 0F); material.SetFloat("_DisableRemapOn", 1F); material.SetFloat("_VertexColorOn", 1F);

            // Each prefab is built on a temporary object, cloned by PrefabAPI as non-networked,
            // then the temporary object is destroyed and the clone's EffectDef added to the pack.
            GameObject template = new GameObject("ROI_RushImpactTemplate");
            // Only the impact effect scales with the EffectData scale.
            template.AddComponent<EffectComponent>().applyScale = true;
            template.AddComponent<VFXAttributes>().DoNotPool = true;
            // Lifetimes are 0.35 s for the impact and 1 s for the other two.
            template.AddComponent<DestroyOnTimer>().duration = 0.35F;
            template.AddComponent<ViltrumiteImpactFeedback>();
            // The impact carries the only particle system here, set up as a burst.
            Configure(template.AddComponent<ParticleSystem>(), true);
            Impact = PrefabAPI.InstantiateClone(template, "ROI_RushImpact", false); Object.Destroy(template);
            content.effectDefs.Add(new[] { new EffectDef(Impact) });

            GameObject wave = new GameObject("ROI_ShockwaveTemplate");
            wave.AddComponent<EffectComponent>(); wave.AddComponent<VFXAttributes>().DoNotPool = true;
            wave.AddComponent<DestroyOnTimer>().duration = 1F;
            wave.AddComponent<ViltrumiteShockwave>();
            Shockwave = PrefabAPI.InstantiateClone(wave, "ROI_ViltrumiteShockwave", false); Object.Destroy(wave);
            content.effectDefs.Add(new[] { new EffectDef(Shockwave) });

            GameObject launch = new GameObject("ROI_CorpseLaunchTemplate");
            launch.AddComponent<EffectComponent>(); launch.AddComponent<VFXAttributes>().DoNotPool = true;
            launch.AddComponent<DestroyOnTimer>().duration = 1F;
            launch.AddComponent<CorpseLaunchFeedback>();
            CorpseLaunch = PrefabAPI.InstantiateClone(launch, "ROI_CorpseLaunch", false); Object.Destroy(launch);
            content.effectDefs.Add(new[] { new EffectDef(CorpseLaunch) });
        }
        /// <summary>
        /// Burst mode emits 12 particles at time 0 over 0.2 s, living 0.16 s at speed 3, size 0.12,
        /// and alpha 0.65 from a 0.05 radius sphere. Loop mode emits 14 per second, living 0.3 s at
        /// speed 0.25, size 0.07, and alpha 0.25 from a 0.45 radius sphere.
        /// </summary>
        public static void Configure(ParticleSystem particles, bool burst)
        {
            // Stopped and cleared first because Unity rejects changing duration while a system is
            // playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = !burst; main.duration = burst ? 0.2F : 1F;
            main.startLifetime = burst ? 0.16F : 0.3F; main.startSpeed = burst ? 3F : 0.25F; main.startSize = burst ? 0.12F : 0.07F;
            main.startColor = new Color(1F, 0.05F, 0.02F, burst ? 0.65F : 0.25F); main.maxParticles = 32; main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission; emission.rateOverTime = burst ? 0F : 14F;
            if (burst) emission.SetBursts(new[] { new ParticleSystem.Burst(0F, 12) });
            ParticleSystem.ShapeModule shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = burst ? 0.05F : 0.45F;
            // Uses the shared material, which is null if Register has not run.
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
    }
}
