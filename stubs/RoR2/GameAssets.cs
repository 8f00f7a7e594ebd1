// Stand-in for the game's shipped assets (not the game's assets): placeholder shaders served under
// the game's addressable keys, each listing the properties that its users set.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2;

public static class GameAssets
{
    // Called by the addressables stand-in whenever its registry is (re)filled.
    internal static void Register()
    {
        Addressables.Register("RoR2/Base/Shaders/HGCloudRemap.shader", Shader.Register("HGCloudRemap",
            "_TintColor", "_MainTex", "_RemapTex", "_InvFade", "_Boost", "_AlphaBoost", "_AlphaBias", "_SrcBlend",
            "_DstBlend", "_Cull", "_ZWrite", "_CloudsOn", "_DisableRemapOn", "_VertexColorOn"));
        Addressables.Register("RoR2/Base/Shaders/HGDistortion.shader", Shader.Register("HGDistortion",
            "_BumpMap", "_MaskTex", "_Magnitude", "_NearFadeZeroDistance", "_NearFadeOneDistance"));
        Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", Shader.Register("HGStandard",
            "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_Cull"));
        GameAssetsLocomotion.Register();
    }
}
