// Stand-in for the game's locomotion donors (not the game's assets): plain placeholder rigs under the game's
// keys, a pelvis and two legs on an animator with an avatar, and controllers whose sine-curve clips swing them.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2;

static class GameAssetsLocomotion
{
    internal static void Register()
    {
        var parked = new GameObject("GameAssets").transform; parked.gameObject.SetActive(false); Object.DontDestroyOnLoad(parked);
        Donor(parked, "Base/Merc/MercBody.prefab", "Base/Merc/animMerc.controller", "Merc", true);
        Donor(parked, "Base/Commando/CommandoBody.prefab", "Base/Commando/animCommando.controller", "Commando", true);
        Donor(parked, "DLC1/Railgunner/mdlRailGunner.fbx", "DLC1/Railgunner/animRailgunner.controller", "Railgunner", false);
        Donor(parked, "DLC2/FalseSon/mdlFalseSon.fbx", "DLC2/FalseSon/animFalseSonNew.controller", "FalseSon", false);
    }

    static Transform Bone(string name, Transform parent, float x, float y)
    {
        var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = new Vector3(x, y, 0); return t;
    }

    // A body prefab (model under ModelLocator) or a bare model; legs of two 0.45 segments under a pelvis at 1.
    static void Donor(Transform parked, string asset, string controller, string name, bool body)
    {
        bool fs = name == "FalseSon", co = name == "Commando";
        var b = fs ? new[] { "Hips", "L_Thigh", "L_Shin", "L_Foot", "R_Thigh", "R_Shin", "R_Foot" }
            : new[] { "pelvis", "thigh.l", "calf.l", "foot.l", "thigh.r", "calf.r", "foot.r" };
        var top = Bone(name + (body ? "Body" : ""), parked, 0, 0);
        var model = body ? Bone("mdl" + name, Bone("ModelBase", top, 0, 0), 0, 0) : top;
        var pelvis = Bone(b[0], model, 0, 1);
        for (int s = 0; s < 2; s++) Bone(b[3 * s + 3], Bone(b[3 * s + 2], Bone(b[3 * s + 1], pelvis, s == 0 ? -.1f : .1f, -.05f), 0, -.45f), 0, -.45f);
        string Path(int i) => i == 0 ? b[0] : Path(i % 3 == 1 ? 0 : i - 1) + "/" + b[i];
        var clips = new[] { "|RunForward", co ? "|RunBackwards" : "|RunBackward", "|RunLeft", "|RunRight", fs ? "_SprintForward_Footsteps" : "|SprintForward", "|SprintLeft", "|SprintRight" }
            .Select(suffix =>
            {
                // Thighs pitch (forward/back) or roll (left/right) through +-A, the foot moving against the travel in the
                // first half of the cycle; knees bend in the second half; the pelvis bobs twice per cycle.
                bool sprint = suffix.Contains("Sprint"), side = suffix.Contains("Left") || suffix.Contains("Right");
                float sign = suffix.Contains("Back") || suffix.Contains("Right") ? -1 : 1, a = sprint ? 35 : 25, period = sprint ? .6f : 1f;
                var clip = new AnimationClip { name = name + suffix, wrapMode = WrapMode.Loop };
                void Curve(string path, string property, Func<float, float> f)
                {
                    var curve = new AnimationCurve();
                    // Commando's right cycle is authored in reverse: the sampler reads it backwards.
                    for (int k = 0; k <= 32; k++) curve.AddKey(period * k / 32, f(co && suffix == "|RunRight" ? 1 - k / 32f : k / 32f));
                    clip.SetCurve(path, typeof(Transform), property, curve);
                }
                Curve(b[0], "localPosition.y", s => 1 + .02f * Mathf.Cos(4 * Mathf.PI * s));
                for (int leg = 0; leg < 2; leg++)
                {
                    float shift = leg * .5f;
                    Curve(Path(3 * leg + 1), side ? "localEulerAngles.z" : "localEulerAngles.x", s => sign * a * -Mathf.Cos(2 * Mathf.PI * (s + shift)));
                    Curve(Path(3 * leg + 2), "localEulerAngles.x", s => 2 * a * Mathf.Max(0, -Mathf.Sin(2 * Mathf.PI * (s + shift))));
                }
                return clip;
            }).ToArray();
        var controllerAsset = new RuntimeAnimatorController { name = "anim" + name, animationClips = clips };
        var animator = model.gameObject.AddComponent<Animator>();
        animator.avatar = new Avatar { name = name + "Avatar" }; animator.avatar.SetHumanBone(HumanBodyBones.Hips, b[0]);
        animator.runtimeAnimatorController = controllerAsset;
        if (body) top.gameObject.AddComponent<ModelLocator>().modelTransform = model;
        Addressables.Register("RoR2/" + asset, top.gameObject);
        Addressables.Register("RoR2/" + controller, controllerAsset);
    }
}
