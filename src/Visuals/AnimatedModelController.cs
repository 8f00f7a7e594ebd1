/*
 * Replaces a character's stock model with a skinned mesh built from an asset's bone list and plays
 * that asset's baked clips on it. Each LateUpdate first calls EnsureModel, which rebuilds bones,
 * mesh and renderer only when the located model, skin index or asset changes. It then advances the
 * clip clock, lets the subclass pick a clip through Select, and samples and crossfades the pose.
 * The new renderer becomes the CharacterModel's only registered renderer, and ChildLocator body
 * entries are pointed at the new bones.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace RiskOfInvincible.Visuals;

public abstract class AnimatedModelController : MonoBehaviour
{
    /// <summary>
    /// Built bone transforms by name, refilled on each rebuild and used to repoint child locator
    /// entries.
    /// </summary>
    protected readonly Dictionary<string, Transform> boneMap = new();
    protected readonly Dictionary<string, int> clips = new();
    protected CharacterBody? body;
    protected Transform? currentModel; protected Transform? pivot; protected PrivateModelAsset.Data? asset;
    protected Transform[] bones = Array.Empty<Transform>(); protected EntityStateMachine[] machines = Array.Empty<EntityStateMachine>();
    protected int skinIndex = -1, hips;
    protected float clipTime, blendAge;
    protected bool loop, combatClip;
    /// <summary>
    /// Each bone's local pose at the moment a clip is selected, the start point of the crossfade;
    /// sized together with bones.
    /// </summary>
    PrivateModelAsset.Pose[] blendFrom = Array.Empty<PrivateModelAsset.Pose>();
    /// <summary>
    /// Stock renderers, animators, CharacterModel and renderer infos, captured only when a
    /// different model is found so OnDestroy can restore them.
    /// </summary>
    Renderer[] originals = Array.Empty<Renderer>();
    Animator[] animators = Array.Empty<Animator>();
    CharacterModel? model;
    CharacterModel.RendererInfo[] originalInfos = Array.Empty<CharacterModel.RendererInfo>();
    ChildLocator? childLocator; ChildLocator.NameTransformPair[]? originalPairs;
    SkinnedMeshRenderer? renderer;
    Mesh? mesh;
    /// <summary>
    /// Handle to ChildLocator's non-public transformPairs array; when the field is not found,
    /// remapping is skipped.
    /// </summary>
    int clipIndex; static readonly FieldInfo? ChildPairs = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Subclasses return the asset and skin index for the located model; a null asset leaves the
    /// current visual untouched. ChooseAnimation runs each frame after the clock advances.
    /// </summary>
    protected abstract PrivateModelAsset.Data SelectAsset(Transform model, out int skin);
    protected abstract void ChooseAnimation();
    protected virtual float Height => 70f;
    protected virtual float BlendDuration => 0.14f;
    /// <summary>
    /// Combat clips follow attack speed clamped to 0.5–2, so attack speed 3 plays at 2x; other
    /// clips play at 1x.
    /// </summary>
    protected virtual float PlaybackRate => combatClip && body ? Mathf.Clamp(body!.attackSpeed, 0.5f, 2f) : 1f;
    protected virtual float Frame => clipTime * asset!.Clips[clipIndex].Fps; protected virtual void AfterPose(float dt) { }
    protected string CurrentClip => asset != null && bones != null ? asset.Clips[clipIndex].Name : "";
    protected bool Finished => asset != null && clipTime >= (asset.Clips[clipIndex].Frames.Length - 1f) / asset.Clips[clipIndex].Fps;
    protected virtual void Awake() { body = GetComponent<CharacterBody>(); machines = GetComponents<EntityStateMachine>(); }
    protected void Select(string name, bool looping, bool combat)
    {
        // Unknown names are ignored, and re-selecting the running clip with the same flags does
        // nothing once time has advanced, so the clip isn't restarted every frame. Otherwise the
        // current bone pose is captured before the clock resets.
        if (asset == null || !clips.TryGetValue(name, out int next)) return;
        if (clipIndex == next && loop == looping && combatClip == combat && clipTime > 0f) return;
        for (int i = 0; i < bones.Length; i++) blendFrom[i] = new PrivateModelAsset.Pose { Position = bones[i].localPosition, Rotation = bones[i].localRotation };
        clipIndex = next; clipTime = blendAge = 0f; loop = looping; combatClip = combat;
    }
    void EnsureModel()
    {
        ModelLocator? locator = GetComponent<ModelLocator>();
        // Prefers the model locator's model, else the first CharacterModel among the children,
        // inactive ones included.
        Transform? target = locator && locator!.modelTransform ? locator!.modelTransform : GetComponentInChildren<CharacterModel>(true)?.transform;
        if (!target) return;
        var next = SelectAsset(target!, out int skin);
        if (next == null) return;
        if (target == currentModel && skin == skinIndex && ReferenceEquals(next, asset)) { EnsureRendererOwnership(); return; }
        bool sameModel = target == currentModel;
        // On a skin or asset swap on the same model, the running clip name and time are carried
        // over.
        string? oldClip = sameModel ? CurrentClip : null;
        float oldTime = clipTime;
        // Destroy only takes effect at the end of the frame, so the old rig is deactivated first
        // to hide it at once.
        if (pivot) { pivot!.gameObject.SetActive(false); Destroy(pivot!.gameObject); }
        if (mesh) Destroy(mesh!);
        // On the same model the stock parts are already held; recapturing would also pick up the
        // old rig, still a child until the frame ends.
        if (!sameModel)
        {
            originals = target!.GetComponentsInChildren<Renderer>(true).Where(r => r is SkinnedMeshRenderer || r is MeshRenderer).ToArray();
            animators = target!.GetComponentsInChildren<Animator>(true);
            model = target!.GetComponent<CharacterModel>();
            originalInfos = model && model!.baseRendererInfos != null ? model!.baseRendererInfos : Array.Empty<CharacterModel.RendererInfo>();
        }
        currentModel = target; skinIndex = skin; asset = next; clips.Clear(); boneMap.Clear();
        for (int i = 0; i < asset.Clips.Length; i++) clips[asset.Clips[i].Name] = i;
        pivot = new GameObject("ROI_AnimatedSurvivor").transform; pivot!.SetParent(target, false);
        pivot!.gameObject.layer = target!.gameObject.layer;
        SurvivorHeight.Apply(pivot!, asset.Mesh, asset.BoneNames, Height, !body, transform,
            SurvivorHeight.IdleSole(asset, "GTG_landing", true, "GTG_idle"));
        // Bones are created in array order, so a parent index must be lower than its child's; a
        // root (negative parent) hangs off the pivot.
        bones = new Transform[asset.BoneNames.Length]; blendFrom = new PrivateModelAsset.Pose[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var b = new GameObject(asset.BoneNames[i]).transform;
            b.SetParent(asset.Parents[i] < 0 ? pivot : bones[asset.Parents[i]], false);
            b.localPosition = asset.Rest[i].Position; b.localRotation = asset.Rest[i].Rotation;
            bones[i] = b; boneMap[asset.BoneNames[i]] = b; blendFrom[i] = asset.Rest[i];
        }
        hips = Array.IndexOf(asset.BoneNames, "Hips");
        mesh = Instantiate(asset.Mesh);
        // Bind poses come from the freshly placed rest bones relative to the pivot carrying the
        // renderer, so the mesh as authored matches the rest pose.
        mesh!.bindposes = bones.Select(b => b.worldToLocalMatrix * pivot!.localToWorldMatrix).ToArray();
        renderer = pivot!.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer!.sharedMesh = mesh!; renderer!.sharedMaterial = asset.Material; renderer!.bones = bones; renderer!.rootBone = bones[0];
        renderer!.updateWhenOffscreen = true; renderer!.localBounds = new Bounds(Vector3.up, Vector3.one * 12f);
        EnsureRendererOwnership();
        var current = target!.GetComponent<ChildLocator>();
        if (current)
        {
            var pairs = ChildPairs?.GetValue(current!) as ChildLocator.NameTransformPair[];
            if (pairs != null)
            {
                // The stock array is kept aside only for a new model, so after a skin change
                // OnDestroy still restores stock entries.
                var replacement = (ChildLocator.NameTransformPair[])pairs.Clone();
                if (!sameModel) { childLocator = current; originalPairs = pairs; }
                // Maps stock child names to rig bones, e.g. UpperArmL to UpperArm.L and CalfR to
                // Shin.R; unmatched entries keep their stock transform.
                var names = new Dictionary<string, string> { ["Pelvis"] = "Hips", ["Stomach"] = "Spine", ["Chest"] = "Chest", ["Head"] = "Head" };
                foreach (var side in new[] { "L", "R" })
                    foreach (var (source, destination) in new[] { ("UpperArm", "UpperArm"), ("LowerArm", "Forearm"), ("Hand", "Hand"), ("Thigh", "Thigh"), ("Calf", "Shin"), ("Foot", "Foot") })
                        names[source + side] = destination + "." + side;
                for (int index = 0; index < replacement.Length; index++)
                {
                    if (names.TryGetValue(replacement[index].name, out string bone) && boneMap.TryGetValue(bone, out Transform? boneTransform))
                        replacement[index].transform = boneTransform;
                }
                ChildPairs!.SetValue(current!, replacement);
            }
        }
        // Idle with blendAge 1 is the fallback: if Select rejects the name, idle plays with no
        // fade; if it accepts, it fades in from the rest pose.
        clipIndex = clips.TryGetValue("GTG_idle", out int fallback) ? fallback : 0; clipTime = 0f; blendAge = 1f; loop = true; combatClip = false;
        // Without a CharacterBody the landing clip plays once; with one, idle loops. Even a
        // carried-over clip takes its loop flag from whether a body exists.
        Select(oldClip ?? (body ? "GTG_idle" : "GTG_landing"), body, false);
        // Select reset the clock, so the carried-over time is put back afterwards.
        if (sameModel) clipTime = oldTime;
        Debug.Log($"ROI_ANIMATED_VISUAL owner={name} skin={skinIndex} vertices={mesh!.vertexCount} clips={asset.Clips.Length} rendererRegistered={model && model!.baseRendererInfos.Any(info => info.renderer == renderer)} layer={pivot!.gameObject.layer}");
    }
    void EnsureRendererOwnership()
    {
        // Returns when this renderer is already the sole info; otherwise the list becomes this
        // renderer alone, with the asset material and shadows on.
        if (model == null || renderer == null || (model!.baseRendererInfos != null && model!.baseRendererInfos.Length == 1 && model!.baseRendererInfos[0].renderer == renderer)) return;
        model!.baseRendererInfos = new[] { new CharacterModel.RendererInfo
        {
            renderer = renderer,
            defaultMaterial = asset!.Material,
            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
        } };
        model!.forceUpdate = true;
    }
    protected virtual void LateUpdate()
    {
        EnsureModel(); if (asset == null || bones == null) return;
        clipTime += Time.deltaTime * PlaybackRate; blendAge += Time.deltaTime; ChooseAnimation();
        var clip = asset.Clips[clipIndex]; var frames = clip.Frames; float frame = Frame;
        // Looping clips wrap over length-1 frames (at least 1); others clamp at the last frame.
        // Frame 12.4 gives before 12, after 13, t 0.4.
        frame = loop ? Mathf.Repeat(frame, Mathf.Max(1, frames.Length - 1)) : Mathf.Clamp(frame, 0f, frames.Length - 1); int before = Mathf.FloorToInt(frame), after = Mathf.Min(before + 1, frames.Length - 1); float t = frame - before;
        // The crossfade eases over BlendDuration. Looping non-combat clips also ease toward frame
        // 0 over their last min(6, 20% of length) frames: with 61 frames, from 54 to 60, halfway
        // at 57.
        float transition = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blendAge / Mathf.Max(0.001f, BlendDuration))), hold = loop && !combatClip ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(frames.Length - 1 - Mathf.Min(6f, (frames.Length - 1) * 0.2f), frames.Length - 1, frame)) : 0f;
        PrivateModelAsset.Pose[] idle = asset.Clips[clips.TryGetValue("GTG_idle", out int idleIndex) ? idleIndex : 0].Frames[0];
        // Root bones keep their rest position. The hips keep idle's x and z and move vertically
        // only -0.2 to +0.25 from frame 0; the bodiless landing clip instead shifts the hips so
        // its last frame ends on idle's hips.
        for (int i = 0; i < bones.Length; i++) { Vector3 position = Vector3.Lerp(frames[before][i].Position, frames[after][i].Position, t); Quaternion rotation = Quaternion.Slerp(frames[before][i].Rotation, frames[after][i].Rotation, t); if (hold > 0f) { position = Vector3.Lerp(position, frames[0][i].Position, hold); rotation = Quaternion.Slerp(rotation, frames[0][i].Rotation, hold); } if (asset.Parents[i] < 0) position = asset.Rest[i].Position; if (i == hips) { if (!body && clip.Name == "GTG_landing") position = idle[i].Position + position - frames[^1][i].Position; else { position.x = idle[i].Position.x; position.z = idle[i].Position.z; position.y = idle[i].Position.y + Mathf.Clamp(position.y - frames[0][i].Position.y, -0.2f, 0.25f); } } bones[i].localPosition = Vector3.Lerp(blendFrom[i].Position, position, transition); bones[i].localRotation = Quaternion.Slerp(blendFrom[i].Rotation, rotation, transition); }
        AfterPose(Time.deltaTime);
        // Reapplied every frame, so a re-enable elsewhere is undone on the next LateUpdate.
        foreach (var r in originals) if (r) r.enabled = false;
        foreach (var a in animators) if (a) { a.fireEvents = false; a.enabled = false; }
    }
    protected virtual void OnDestroy()
    {
        // The stock renderers, animators and child locator come back, for a model that outlives
        // this controller. Infos are restored only while this renderer is still registered,
        // leaving infos set by anything else alone.
        foreach (var r in originals) if (r) r.enabled = true;
        foreach (var a in animators) if (a) { a.fireEvents = true; a.enabled = true; }
        if (childLocator && originalPairs != null) ChildPairs!.SetValue(childLocator!, originalPairs);
        if (model && renderer && model!.baseRendererInfos.Any(r => r.renderer == renderer))
        {
            model!.baseRendererInfos = originalInfos ?? Array.Empty<CharacterModel.RendererInfo>(); model!.forceUpdate = true;
        }
        if (pivot) Destroy(pivot!.gameObject); if (mesh) Destroy(mesh!);
    }
}
