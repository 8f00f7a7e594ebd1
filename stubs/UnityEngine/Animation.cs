// Stand-in for Unity's animation types (not Unity's code): Animator, Avatar, AnimationClip with
// curve sampling, RuntimeAnimatorController and the legacy Animation component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> bones = new();

        // Stand-in: placeholder assets name the transform that plays a human bone.
        public void SetHumanBone(HumanBodyBones bone, string boneName) { if (boneName == null) bones.Remove(bone); else bones[bone] = boneName; }

        internal override Object CloneAsset()
        {
            var copy = (Avatar)base.CloneAsset();
            typeof(Avatar).GetField(nameof(bones), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, new Dictionary<HumanBodyBones, string>(bones));
            return copy;
        }
    }

    public class AnimationEvent
    {
        public float time;
    }

    public class AnimationClip : Object
    {
        internal sealed class Binding { public string path; public Type type; public string property; public AnimationCurve curve; }
        List<Binding> bindings = new();
        List<AnimationEvent> events_ = new();
        float? length_;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        public bool empty => bindings.Count == 0;
        public Bounds localBounds { get; set; }
        // Unity: the last key time of the curves; a stand-in clip without curves may be given a length.
        public float length
        {
            get => length_ ?? (bindings.Count == 0 ? 0f : bindings.Max(b => b.curve.length == 0 ? 0f : b.curve[b.curve.length - 1].time));
            set => length_ = value;
        }
        public AnimationEvent[] events { get => events_.ToArray(); set => events_ = new List<AnimationEvent>(value ?? Array.Empty<AnimationEvent>()); }

        /// <summary>
        /// Curves can be set on any clip here; at runtime, Unity sets curves only on legacy clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            bindings.RemoveAll(b => b.path == (relativePath ?? "") && b.type == type && b.property == propertyName);
            if (curve != null) bindings.Add(new Binding { path = relativePath ?? "", type = type, property = propertyName, curve = curve });
        }

        // Stand-in read-back of the curve bindings: (path, type, property, curve).
        public IEnumerable<(string path, Type type, string propertyName, AnimationCurve curve)> GetCurves() =>
            bindings.Select(b => (b.path, b.type, b.property, b.curve));

        public void SampleAnimation(GameObject go, float time)
        {
            if (!go) return;
            Sample(go.transform, time, 1f);
        }

        // Poses the transforms under root (by relative path) at the given time, blended by weight.
        internal void Sample(Transform root, float time, float weight)
        {
            foreach (var group in bindings.GroupBy(b => (b.path, b.type)))
            {
                var target = group.Key.path.Length == 0 ? root : root.Find(group.Key.path);
                if (target == null) continue;
                if (group.Key.type == typeof(Transform) || group.Key.type == null) SampleTransform(target, group, time, weight);
                else
                {
                    var component = target.GetComponent(group.Key.type);
                    if (component) foreach (var b in group) SetMember(component, b.property, b.curve.Evaluate(time));
                }
            }
        }

        static string Strip(string property, out char axis)
        {
            axis = property.Length > 2 && property[property.Length - 2] == '.' ? property[property.Length - 1] : '\0';
            var baseName = axis != '\0' ? property.Substring(0, property.Length - 2) : property;
            if (baseName.StartsWith("m_")) baseName = char.ToLowerInvariant(baseName[2]) + baseName.Substring(3);
            return baseName;
        }

        static void SampleTransform(Transform t, IEnumerable<Binding> group, float time, float weight)
        {
            Vector3 pos = t.localPosition, scale = t.localScale, euler = t.localEulerAngles;
            Quaternion rot = t.localRotation;
            float[] q = { rot.x, rot.y, rot.z, rot.w };
            bool hasPos = false, hasRot = false, hasScale = false, hasEuler = false;
            foreach (var b in group)
            {
                var name = Strip(b.property, out char axis);
                float v = b.curve.Evaluate(time);
                int i = axis switch { 'x' => 0, 'y' => 1, 'z' => 2, 'w' => 3, _ => -1 };
                if (i < 0) continue;
                switch (name)
                {
                    case "localPosition": pos[i] = v; hasPos = true; break;
                    case "localScale": scale[i] = v; hasScale = true; break;
                    case "localRotation": q[i] = v; hasRot = true; break;
                    case "localEulerAngles": case "localEulerAnglesRaw": case "localEulerAnglesBaked": euler[i] = v; hasEuler = true; break;
                }
            }
            if (hasPos) t.localPosition = Vector3.Lerp(t.localPosition, pos, weight);
            if (hasScale) t.localScale = Vector3.Lerp(t.localScale, scale, weight);
            rot = new Quaternion(q[0], q[1], q[2], q[3]);
            if (hasEuler) { rot = Quaternion.Euler(euler); hasRot = true; }
            if (hasRot)
            {
                float m = Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w);
                rot = m > 1e-6f ? new Quaternion(rot.x / m, rot.y / m, rot.z / m, rot.w / m) : Quaternion.identity;
                t.localRotation = weight >= 1f ? rot : Quaternion.Slerp(t.localRotation, rot, weight);
            }
        }

        static void SetMember(Component c, string property, float value)
        {
            var name = property.StartsWith("m_") ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var p = c.GetType().GetProperty(name, flags);
            if (p != null && p.CanWrite) { p.SetValue(c, Convert(value, p.PropertyType)); return; }
            var f = c.GetType().GetField(name, flags) ?? c.GetType().GetField(property, flags);
            if (f != null) f.SetValue(c, Convert(value, f.FieldType));
        }

        static object Convert(float v, Type t) => t == typeof(bool) ? v > 0.5f : t == typeof(int) ? (object)Mathf.RoundToInt(v) : v;

        internal override Object CloneAsset()
        {
            var copy = (AnimationClip)base.CloneAsset();
            copy.bindings = bindings.Select(b => new Binding { path = b.path, type = b.type, property = b.property, curve = b.curve }).ToList();
            copy.events_ = new List<AnimationEvent>(events_);
            return copy;
        }
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = Array.Empty<AnimationClip>();
        public AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = value ?? Array.Empty<AnimationClip>(); }
        // Stand-in contents a placeholder controller declares: layers and parameters.
        public string[] layerNames = { "Base Layer" };
        public List<AnimatorControllerParameter> parameters = new();

        // A state plays the clip named like it (or "<anything>|<state>").
        internal virtual AnimationClip FindClip(string state) => state == null ? null :
            clips.FirstOrDefault(c => c && c.name == state) ?? clips.FirstOrDefault(c => c && c.name.EndsWith("|" + state, StringComparison.Ordinal));

        internal override Object CloneAsset()
        {
            var copy = (RuntimeAnimatorController)base.CloneAsset();
            copy.layerNames = (string[])layerNames.Clone();
            copy.parameters = new List<AnimatorControllerParameter>(parameters);
            return copy;
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> overrides = new();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => baseController;
            set { baseController = value; if (value) { animationClips = value.animationClips; layerNames = (string[])value.layerNames.Clone(); parameters = new(value.parameters); } }
        }
        RuntimeAnimatorController baseController;
        /// <summary>
        /// A name with no override gives null here; Unity gives back the original clip of that
        /// name.
        /// </summary>
        public AnimationClip this[string name] { get => overrides.TryGetValue(name, out var c) ? c : null; set => overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => clip ? this[clip.name] : null; set { if (clip) this[clip.name] = value; } }
        internal override AnimationClip FindClip(string state)
        {
            var clip = base.FindClip(state);
            return clip && overrides.TryGetValue(clip.name, out var o) && o ? o : clip;
        }
    }

    public class Animator : Behaviour
    {
        sealed class Layer
        {
            public string state; public float time; public float weight; public AnimationClip clip;
            public string fromState; public float fromTime; public AnimationClip fromClip; public float fade, fadeDuration;
        }

        Dictionary<int, float> floats = new();
        Dictionary<int, int> ints = new();
        Dictionary<int, bool> bools = new();
        Dictionary<int, string> paramNames = new();
        Layer[] layers = Array.Empty<Layer>();
        RuntimeAnimatorController controller;

        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        /// <summary>
        /// Root motion is never applied here, and velocity is always zero; in Unity, root movement
        /// from the clips moves the object and shows in velocity.
        /// </summary>
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Animation events are never invoked here, whatever this flag says; Unity calls the
        /// functions they name when playback passes their times.
        /// </summary>
        public bool fireEvents { get; set; } = true;
        internal int playableOutputs;
        public Vector3 velocity => Vector3.zero;
        // Stand-in read-back: total time this animator has been updated.
        public float updatedTime { get; private set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); if (value) Track(); }
        }
        /// <summary>
        /// Parameters set from code but unknown to the controller are listed here too; Unity lists
        /// only the controller's parameters and warns when an unknown one is set.
        /// </summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = controller ? controller.parameters.ToList() : new List<AnimatorControllerParameter>();
                foreach (var p in paramNames)
                    if (!list.Any(x => x.nameHash == p.Key))
                        list.Add(new AnimatorControllerParameter
                        {
                            name = p.Value,
                            type = floats.ContainsKey(p.Key) ? AnimatorControllerParameterType.Float : ints.ContainsKey(p.Key) ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Bool
                        });
                return list.ToArray();
            }
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        int Key(string name) { int h = StringToHash(name); paramNames[h] = name; return h; }

        public void SetFloat(string name, float value) => floats[Key(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            floats[id] = dampTime <= 0f ? value : Mathf.Lerp(current, value, Mathf.Clamp01(deltaTime / dampTime));
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : Default(id)?.defaultFloat ?? 0f;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : Default(id)?.defaultInt ?? 0;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) ? v : Default(id)?.defaultBool ?? false;
        AnimatorControllerParameter Default(int id) => controller ? controller.parameters.FirstOrDefault(p => p.nameHash == id) : null;

        bool Valid(int layer) => layer >= 0 && layer < layers.Length;

        public void Rebind()
        {
            int n = controller ? controller.layerNames.Length : 0;
            layers = Enumerable.Range(0, n).Select(i => new Layer { weight = i == 0 ? 1f : 0f }).ToArray();
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => PlayState(stateName, layer, normalizedTime, 0f, false);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => PlayState(StateName(stateNameHash), layer, normalizedTime, 0f, false);
        string StateName(int hash) => controller?.animationClips.Select(c => c.name).Select(n => n.Contains('|') ? n.Substring(n.LastIndexOf('|') + 1) : n)
            .FirstOrDefault(n => StringToHash(n) == hash) ?? hash.ToString();

        void PlayState(string state, int layer, float time, float fade, bool fixedTime)
        {
            if (layer < 0) layer = 0;
            if (!Valid(layer)) return;
            var l = layers[layer];
            var clip = controller.FindClip(state);
            if (fade > 0f && l.state != null) { l.fromState = l.state; l.fromTime = l.time; l.fromClip = l.clip; l.fade = 0f; l.fadeDuration = fade; }
            else l.fromClip = null;
            bool keep = float.IsNegativeInfinity(time) && l.state == state;
            l.state = state; l.clip = clip;
            if (!keep) l.time = float.IsNegativeInfinity(time) ? 0f : fixedTime || !clip ? time : time * clip.length;
        }

        // Advances the playing states and poses the bones from their clips.
        public void Update(float deltaTime)
        {
            if (!controller) return;
            float dt = deltaTime * speed;
            updatedTime += dt;
            for (int i = 0; i < layers.Length; i++)
            {
                var l = layers[i];
                if (l.state == null) continue;
                l.time += dt;
                if (l.fromClip) { l.fromTime += dt; l.fade += dt; }
                // Layers past the first start at weight 0 and nothing here raises it, so only the
                // first layer poses bones; Unity blends each layer by its weight.
                float w = i == 0 ? 1f : l.weight;
                if (w <= 0f) continue;
                if (l.fromClip && l.fade < l.fadeDuration)
                {
                    l.fromClip.Sample(transform, ClipTime(l.fromClip, l.fromTime), w);
                    if (l.clip) l.clip.Sample(transform, ClipTime(l.clip, l.time), w * l.fade / l.fadeDuration);
                }
                else
                {
                    l.fromClip = null;
                    if (l.clip) l.clip.Sample(transform, ClipTime(l.clip, l.time), w);
                }
            }
        }

        static float ClipTime(AnimationClip clip, float time)
        {
            float len = clip.length;
            if (len <= 0f) return 0f;
            return clip.isLooping || clip.wrapMode == WrapMode.Default ? Mathf.Repeat(time, len) : Mathf.Clamp(time, 0f, len);
        }

        // Live animators advance once per frame (after fixed steps, before Update; AnimatePhysics ones per fixed step).
        static readonly List<Animator> live = new();
        static bool hooked;
        internal void Track()
        {
            if (!hooked)
            {
                hooked = true;
                Engine.BeforeUpdate += () => Tick(false);
                Engine.AfterFixedStep += () => Tick(true);
            }
            if (!live.Contains(this)) live.Add(this);
        }
        static void Tick(bool physics)
        {
            live.RemoveAll(a => !a);
            // Culling mode is never checked here, so animators keep updating when unseen; in
            // Unity, culling modes other than AlwaysAnimate reduce or stop updates while the
            // object is not visible.
            foreach (var a in live.ToArray())
                if (a.isActiveAndEnabled && a.playableOutputs == 0 && (a.updateMode == AnimatorUpdateMode.AnimatePhysics) == physics)
                    a.Update(physics ? Time.fixedDeltaTime : a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        internal override Component CloneComponent()
        {
            var copy = (Animator)base.CloneComponent();
            copy.floats = new(floats); copy.ints = new(ints); copy.bools = new(bools); copy.paramNames = new(paramNames);
            copy.layers = Array.Empty<Layer>(); copy.Rebind(); copy.playableOutputs = 0;
            if (copy.controller) copy.Track();
            return copy;
        }
    }

    public sealed class AnimationState : TrackedReference
    {
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public float length => clip ? clip.length : 0f;
        public WrapMode wrapMode { get; set; }
    }

    public class TrackedReference { }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new();
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying => states.Any(s => s.enabled);
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        public void AddClip(AnimationClip clip, string newName) { RemoveClip(newName); states.Add(new AnimationState(clip, newName) { wrapMode = clip ? clip.wrapMode : WrapMode.Default }); }
        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);
        public void RemoveClip(AnimationClip clip) => states.RemoveAll(s => s.clip == clip);
        public bool Play() => clip ? Play(clip.name) : false;
        /// <summary>
        /// The play mode is ignored: every other state is stopped, as with PlayMode.StopAll in
        /// Unity.
        /// </summary>
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            var s = this[animation] ?? (clip && clip.name == animation ? AddDefault() : null);
            if (s == null) return false;
            foreach (var o in states) o.enabled = false;
            s.enabled = true; s.time = 0f;
            Sample();
            if (!live.Contains(this)) live.Add(this);
            return true;
        }
        // Playing components advance once per frame, as Unity's do.
        static readonly List<Animation> live = Hook();
        static List<Animation> Hook() { Engine.BeforeUpdate += () => { live.RemoveAll(a => !a); foreach (var a in live.ToArray()) if (a.isActiveAndEnabled) a.Update(Time.deltaTime); }; return new(); }
        AnimationState AddDefault() { AddClip(clip, clip.name); return this[clip.name]; }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public void Sample() { foreach (var s in states) if (s.enabled && s.clip) s.clip.Sample(transform, s.time, s.weight); }
        // Stand-in: advances playing states by deltaTime and poses the bones.
        public void Update(float deltaTime)
        {
            foreach (var s in states.Where(s => s.enabled))
            {
                s.time += deltaTime * s.speed;
                var mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                if (s.length > 0f && s.time > s.length)
                {
                    // Only Loop wraps time here; PingPong stops at the end like Once, whereas
                    // Unity plays it back and forth.
                    if (mode == WrapMode.Loop) s.time = Mathf.Repeat(s.time, s.length);
                    else if (mode != WrapMode.ClampForever) { s.time = s.length; s.clip.Sample(transform, s.time, s.weight); s.enabled = false; continue; }
                }
            }
            Sample();
        }
    }
}
