/*
 * Helpers for effect instances: MaskMaterial builds materials for a given shader with a fixed set
 * of properties, and Restart replays all particle systems.
 */
using UnityEngine;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    public static class GtgVfxRuntime
    {
        /// <summary>
        /// Each call returns a new material that the caller owns and must destroy. Additive blends
        /// SrcAlpha with One; otherwise it uses normal alpha blending. Both cull nothing and skip
        /// depth writes.
        /// </summary>
        public static Material MaskMaterial(Shader shader, Texture texture, Color tint, bool additive, string name)
        {
            Material m = new Material(shader) { name = name };
            m.SetTexture("_MainTex", texture);
            m.SetTexture("_RemapTex", Texture2D.whiteTexture);
            m.EnableKeyword("VERTEXCOLOR");
            m.EnableKeyword("DISABLEREMAP");
            m.DisableKeyword("USE_CLOUDS");
            m.SetFloat("_VertexColorOn", 1f);
            m.SetFloat("_DisableRemapOn", 1f);
            m.SetFloat("_CloudsOn", 0f);
            m.SetFloat("_Boost", 1f);
            m.SetFloat("_AlphaBoost", 1f);
            m.SetFloat("_AlphaBias", 0f);
            m.SetFloat("_InvFade", 1f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            m.SetInt("_ZWrite", 0);
            m.SetColor("_TintColor", tint);
            return m;
        }

        /// <summary>
        /// Only systems on active objects are found. Each is cleared and replayed by itself,
        /// without its children. Systems whose name matches immediateParticleName also emit one
        /// particle at once.
        /// </summary>
        public static void Restart(GameObject instance, string immediateParticleName = null)
        {
            foreach (ParticleSystem system in instance.GetComponentsInChildren<ParticleSystem>())
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(false);
                if (system.name == immediateParticleName) system.Emit(1);
            }
        }
    }
}
