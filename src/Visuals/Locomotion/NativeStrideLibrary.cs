/*
 * Builds reusable, phase-indexed leg stride cycles by posing a copy of an installed character rig
 * through its forward, backward, left and right run or sprint clips. Load drives LoadSamples.
 * LoadSamples fills the four entries of Cycles with 64 samples each, holding foot offsets, ground
 * contact, pelvis bounce, ankle angles, and thigh and shin directions. It then shifts each cycle
 * so that sample 0 is a left-foot touchdown and measures the distance one cycle covers. Foot,
 * Distance and the nested NativeSource read those cycles as a weighted blend of the four
 * directions, so they should only be used once Ready is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RiskOfInvincible.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace RiskOfInvincible.Visuals.Locomotion {
    public sealed class NativeStrideLibrary {
        public readonly string DonorName;
        /// <summary>
        /// These flags pick the donor rig, its controller, the clip suffixes and the bone names
        /// used in LoadSamples.
        /// </summary>
        readonly bool commando, railgunner, falseSon, sprint;
        public bool Ready { get; private set; }
        /// <summary>
        /// Cycles are indexed 0 forward, 1 backward, 2 left, 3 right, matching the suffix table and
        /// the expected travel directions in LoadSamples.
        /// </summary>
        public readonly Cycle[] Cycles = new Cycle[4];
        public readonly ILocomotionStrideSource Source;
        /// <summary>
        /// Recursively rebuilds source's hierarchy as bare GameObjects that carry only names and
        /// local transforms, so bones can be looked up by name on a rig with no other components.
        /// </summary>
        static Transform Copy(Transform source, Transform parent) {
            var t = new GameObject(source.name).transform; t.SetParent(parent,false);
            t.localPosition=source.localPosition; t.localRotation=source.localRotation; t.localScale=source.localScale;
            foreach (Transform child in source) Copy(child,t); return t;
        }
        public NativeStrideLibrary(string name, bool commando = false, bool railgunner = false, bool sprint = false, bool falseSon = false) {
            DonorName = name; this.commando = commando; this.railgunner = railgunner; this.falseSon = falseSon; this.sprint = sprint;
            Source = new NativeSource(this);
        }
        /// <summary>
        /// Coroutine that returns immediately once Ready is set, so calling it again is cheap.
        /// </summary>
        public IEnumerator Load() {
            if (Ready) yield break;
            IEnumerator loader = LoadSamples();
            Exception failure = null;
            // C# does not allow yield return inside a try that has a catch, so the inner
            // enumerator is stepped by hand and only the MoveNext call is guarded; any exception
            // stops sampling and is kept in failure.
            while (true) { object c; try { if (!loader.MoveNext()) break; c = loader.Current; } catch (Exception exception) { failure = exception; break; } yield return c; }
            (loader as IDisposable)?.Dispose();
            if (failure == null) yield break;
            // Only Railgunner, False Son and Commando sprint libraries recover from a failure;
            // every other library rethrows it, wrapped with the donor name.
            if (!railgunner && !falseSon && (!commando || !sprint)) throw new InvalidOperationException("Native stride sampling failed: " + DonorName, failure);
            Debug.LogWarning("ROI_NATIVE_LOCOMOTION_FALLBACK source=" + DonorName + " fallback=Commando reason=" + failure);
            yield return VanillaStrideLibrary.Commando.Load();
            // The fallback copies references to the Commando library's Cycle objects, so both
            // libraries share the same sample arrays.
            for (int i = 0; i < 4; i++) Cycles[i] = VanillaStrideLibrary.Commando.Cycles[i];
            Ready = true;
        }
        IEnumerator LoadSamples() {
            var handle = falseSon ? Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/FalseSon/mdlFalseSon.fbx")
                : railgunner ? Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/mdlRailGunner.fbx")
                : commando ? Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab")
                : Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab");
            while (!handle.IsDone) yield return null;
            // Railgunner and False Son load a bare model asset, while the others load a body
            // prefab and reach the model through its ModelLocator.
            Transform modelRoot = railgunner || falseSon ? handle.Result.transform : handle.Result.GetComponent<RoR2.ModelLocator>().modelTransform;
            // The first Animator that has an avatar assigned is used; inactive children are
            // included.
            var animator = modelRoot.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.avatar);
            if (!animator) { Addressables.Release(handle); throw new InvalidOperationException("Installed " + DonorName + " sampling rig has no avatar."); }
            var controllerHandle = falseSon ? Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/DLC2/FalseSon/animFalseSonNew.controller")
                : railgunner ? Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/DLC1/Railgunner/animRailgunner.controller")
                : commando ? Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/Base/Commando/animCommando.controller")
                : Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/Base/Merc/animMerc.controller");
            while (!controllerHandle.IsDone) yield return null;
            if (!controllerHandle.Result) { Addressables.Release(handle); Addressables.Release(controllerHandle); throw new InvalidOperationException("Installed " + DonorName + " controller unavailable."); }
            // Poses are sampled on a copy so the loaded asset is never animated. The copy is
            // destroyed, and both assets released, in the finally below, even when sampling throws.
            var clips = controllerHandle.Result.animationClips; var root = Copy(animator.transform, null); root.name = "ROI_NativeStrideSampler";
            root.position = Vector3.zero; root.rotation = Quaternion.identity; root.localScale = Vector3.one;
            var sampler = root.gameObject.AddComponent<Animator>(); sampler.avatar = animator.avatar; sampler.cullingMode = AnimatorCullingMode.AlwaysAnimate; sampler.applyRootMotion = false;
            try {
                // Bone uses First, so a missing bone name throws, and Load handles that like any
                // other sampling failure.
                var all = root.GetComponentsInChildren<Transform>(true); Transform Bone(string name) => all.First(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                Transform pelvis = Bone(falseSon ? "Hips" : "pelvis");
                var thighs = new[] {Bone(falseSon ? "L_Thigh" : "thigh.l"), Bone(falseSon ? "R_Thigh" : "thigh.r")};
                var shins = new[] {Bone(falseSon ? "L_Shin" : "calf.l"), Bone(falseSon ? "R_Shin" : "calf.r")};
                var feet = new[] {Bone(falseSon ? "L_Foot" : "foot.l"), Bone(falseSon ? "R_Foot" : "foot.r")};
                // Rest-pose local transforms of every bone, restored before each direction so that
                // every clip starts, and its leg length is measured, from the same pose.
                var positions = all.Select(t => t.localPosition).ToArray(); var rotations = all.Select(t => t.localRotation).ToArray(); var scales = all.Select(t => t.localScale).ToArray();
                // Suffixes line up with expected below: forward, backward, left, right. Clip names
                // are matched by ending, ignoring case.
                string[] suffixes = commando && sprint ? new[] { "|SprintForward", "|RunBackwards", "|RunLeft", "|RunRight" }
                    : falseSon && sprint ? new[] { "_SprintForward_Footsteps", "|RunBackward", "|RunLeft", "|RunRight" }
                    : sprint ? new[] { "|SprintForward", "|RunBackward", "|SprintLeft", "|SprintRight" }
                    : new[] { "|RunForward", commando ? "|RunBackwards" : "|RunBackward", "|RunLeft", "|RunRight" };
                var expected = new Vector3[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
                for (int dir = 0; dir < 4; dir++) {
                    var clip = clips.First(a => a.name.EndsWith(suffixes[dir], StringComparison.OrdinalIgnoreCase)); var cycle = new Cycle(); Cycles[dir] = cycle;
                    for (int i = 0; i < all.Length; i++) { all[i].localPosition = positions[i]; all[i].localRotation = rotations[i]; all[i].localScale = scales[i]; }
                    // Leg length is thigh-to-shin plus shin-to-foot on the left leg in the rest
                    // pose. Every sampled value below is divided by it, so cycles are in leg
                    // lengths rather than model units.
                    float legLength = (Vector3.Distance(thighs[0].position, shins[0].position) + Vector3.Distance(shins[0].position, feet[0].position)) / root.lossyScale.x;
                    // Manual update mode keeps the graph from advancing by itself; poses change
                    // only at the explicit SetTime and Evaluate calls.
                    var graph = PlayableGraph.Create("ROI_StrideSampling"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    try {
                        var playable = AnimationClipPlayable.Create(graph, clip); playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false);
                        AnimationPlayableOutput.Create(graph, "Stride", sampler).SetSourcePlayable(playable); graph.Play();
                        for (int i = 0; i < 64; i++) {
                            // For Commando's right clip the samples run backwards: i = 1 gives
                            // sample 63, time = length × 63/64, and i = 0 stays at time 0.
                            int sample = commando && dir == 3 ? (64 - i) % 64 : i; playable.SetTime(clip.length * sample / 64f); graph.Evaluate(0f);
                            cycle.Bounce[i] = root.InverseTransformPoint(pelvis.position).y / legLength;
                            for (int leg = 0; leg < 2; leg++) {
                                // Foot position relative to the pelvis, in root space and leg
                                // lengths.
                                cycle.Feet[leg][i] = (root.InverseTransformPoint(feet[leg].position) - root.InverseTransformPoint(pelvis.position)) / legLength;
                                cycle.FootRotations[leg][i] = Quaternion.Inverse(root.rotation) * feet[leg].rotation;
                                // Unit directions from hip to knee and from knee to ankle, in root
                                // space.
                                cycle.Thighs[leg][i] = root.InverseTransformDirection(shins[leg].position - thighs[leg].position).normalized;
                                cycle.Shins[leg][i] = root.InverseTransformDirection(feet[leg].position - shins[leg].position).normalized;
                            }
                        }
                    } finally { graph.Destroy(); }
                    for (int leg = 0; leg < 2; leg++) {
                        // Mean foot position over the cycle, used to centre the path horizontally.
                        Vector3 center = cycle.Feet[leg].Aggregate(Vector3.zero, (a, b) => a + b) / 64f;
                        float low = cycle.Feet[leg].Min(v => v.y), high = cycle.Feet[leg].Max(v => v.y);
                        var original = (Vector3[])cycle.Feet[leg].Clone();
                        for (int i = 0; i < 64; i++) {
                            Vector3 v = original[i], velocity = original[(i + 1) % 64] - original[(i + 63) % 64];
                            // A foot counts as planted when it is in the lowest quarter of its
                            // height range, plus 0.005, and its central-difference velocity points
                            // against the travel direction. Example: low 0 and high 0.4 give a
                            // threshold of 0.105.
                            cycle.Contact[leg][i] = v.y < low + (high - low) * .25f + .005f && Vector3.Dot(velocity, expected[dir]) < 0f;
                            // Horizontal offsets are centred and heights are shifted so the lowest
                            // point is 0.
                            cycle.Feet[leg][i] = new Vector3(v.x - center.x, v.y - low, v.z - center.z);
                        }
                        // The anchor is the planted sample closest to the centre along the travel
                        // axis, with height counted double. If no sample is planted, sample 0 is
                        // used.
                        int anchor = 0; float anchorScore = float.PositiveInfinity;
                        for (int i = 0; i < 64; i++) if (cycle.Contact[leg][i]) {
                            float score = Mathf.Abs(Vector3.Dot(original[i] - center, expected[dir])) + (original[i].y - low) * 2f;
                            if (score < anchorScore) { anchorScore = score; anchor = i; }
                        }
                        // Ankle angles are measured relative to the foot rotation at the anchor,
                        // so the planted foot reads close to zero.
                        Quaternion inverse = Quaternion.Inverse(cycle.FootRotations[leg][anchor]);
                        for (int i = 0; i < 64; i++) {
                            Quaternion delta = cycle.FootRotations[leg][i] * inverse;
                            Vector3 forward = delta * Vector3.forward, side = delta * Vector3.right;
                            // x is pitch from the rotated forward axis, clamped to −22..28
                            // degrees. y is roll from the rotated right axis, clamped to ±8
                            // degrees.
                            cycle.Ankles[leg][i] = new Vector2(Mathf.Clamp(Mathf.Atan2(-forward.y, forward.z) * Mathf.Rad2Deg, -22f, 28f),
                                Mathf.Clamp(Mathf.Atan2(side.y, side.x) * Mathf.Rad2Deg, -8f, 8f));
                        }
                    }
                    int footfall = 0;
                    // footfall is the first sample where the left foot becomes planted after not
                    // being planted; it stays 0 if none is found.
                    for (int i = 0; i < 64; i++) if (cycle.Contact[0][i] && !cycle.Contact[0][(i + 63) % 64]) { footfall = i; break; }
                    for (int leg = 0; leg < 2; leg++) {
                        // Copies are taken first because rotating the arrays in place would read
                        // entries that were already overwritten.
                        var feetCopy = (Vector3[])cycle.Feet[leg].Clone(); var contactCopy = (bool[])cycle.Contact[leg].Clone(); var anklesCopy = (Vector2[])cycle.Ankles[leg].Clone();
                        // Rotating by footfall makes index 0 the left-foot touchdown. Example:
                        // footfall 10 moves old sample 10 to index 0 and old sample 9 to index 63.
                        for (int i = 0; i < 64; i++) { cycle.Feet[leg][i] = feetCopy[(i + footfall) % 64]; cycle.Contact[leg][i] = contactCopy[(i + footfall) % 64]; cycle.Ankles[leg][i] = anklesCopy[(i + footfall) % 64]; }
                    }
                    // Bounce gets the same shift, and its mean is removed so that pelvis offsets
                    // average to zero over a cycle.
                    var bounce = (float[])cycle.Bounce.Clone(); float average = bounce.Average();
                    for (int i = 0; i < 64; i++) cycle.Bounce[i] = bounce[(i + footfall) % 64] - average;
                    for (int leg = 0; leg < 2; leg++) {
                        var thigh = (Vector3[])cycle.Thighs[leg].Clone(); var shin = (Vector3[])cycle.Shins[leg].Clone();
                        for (int i = 0; i < 64; i++) { cycle.Thighs[leg][i] = thigh[(i + footfall) % 64]; cycle.Shins[leg][i] = shin[(i + footfall) % 64]; }
                    }
                    float distance = 0f, frames = 0f;
                    for (int leg = 0; leg < 2; leg++) for (int i = 0; i < 64; i++) if (cycle.Contact[leg][i]) {
                        // For each planted sample, step is how far the foot slides backward along
                        // the travel direction before the next sample; only positive steps are
                        // counted.
                        float step = -Vector3.Dot(cycle.Feet[leg][(i + 1) % 64] - cycle.Feet[leg][i], expected[dir]);
                        if (step > 0f) { distance += step; frames++; }
                    }
                    if (frames == 0f) throw new InvalidOperationException("No animated stance samples: " + clip.name);
                    // The mean planted step times 64 estimates the ground covered per cycle in leg
                    // lengths. Example: a mean step of 0.02 gives 1.28.
                    cycle.Distance = distance / frames * 64f;
                    if (cycle.Distance < .05f || cycle.Distance > 8f) throw new InvalidOperationException("Invalid sampled stride distance: " + clip.name);
                    CoreDiagnostics.Record(string.Format("NATIVE_STRIDE clip={0} sourceLeg={1:F4} cycleDistance={2:F4} contacts={3}", clip.name, legLength, cycle.Distance, frames));
                    float rearAngle = 0f, kneeBend = 0f;
                    for (int leg = 0; leg < 2; leg++) for (int i = 0; i < 64; i++) {
                        Vector3 thigh = cycle.Thighs[leg][i], shin = cycle.Shins[leg][i];
                        // Most negative thigh swing angle and largest knee bend over both legs;
                        // they are only recorded as diagnostics.
                        rearAngle = Mathf.Min(rearAngle, Mathf.Atan2(thigh.z, -thigh.y) * Mathf.Rad2Deg); kneeBend = Mathf.Max(kneeBend, 180f - Vector3.Angle(thigh, shin));
                    }
                    CoreDiagnostics.Record(string.Format("NATIVE_JOINT_REFERENCE direction={0} rearThigh={1:F3} kneeMax={2:F3}", dir, rearAngle, kneeBend));
                }
                // Ready is set only after all four directions have been sampled and checked.
                Ready = true; Debug.Log("ROI_NATIVE_LOCOMOTION_READY source=" + DonorName + " directions=4 samples=64");
            } finally { UnityEngine.Object.Destroy(root.gameObject); Addressables.Release(handle); Addressables.Release(controllerHandle); }
        }
        /// <summary>
        /// Blends the four direction cycles by weights. contact is the weighted sum of planted
        /// flags, so it lies between 0 and 1 when the weights are non-negative and sum to 1.
        /// </summary>
        public Vector3 Foot(int leg, float phase, Vector4 weights, out float contact) {
            Vector3 result = Vector3.zero; contact = 0f;
            for (int i = 0; i < 4; i++) { float w = weights[i]; result += Cycles[i].Sample(leg, phase) * w; contact += Cycles[i].Planted(leg, phase) * w; }
            return result;
        }
        /// <summary>
        /// Weighted cycle distance in leg lengths, using the same weights as Foot.
        /// </summary>
        public float Distance(Vector4 weights) { float result = 0f; for (int i = 0; i < 4; i++) result += Cycles[i].Distance * weights[i]; return result; }
        /// <summary>
        /// One direction's cycle: 64 samples per leg (index 0 left, 1 right), starting at the
        /// left-foot touchdown.
        /// </summary>
        public sealed class Cycle {
            public readonly Vector3[][] Feet = {new Vector3[64], new Vector3[64]};
            public readonly bool[][] Contact = {new bool[64], new bool[64]};
            public readonly float[] Bounce = new float[64];
            public readonly Vector2[][] Ankles = {new Vector2[64], new Vector2[64]};
            public readonly Quaternion[][] FootRotations = {new Quaternion[64], new Quaternion[64]};
            public readonly Vector3[][] Thighs = {new Vector3[64], new Vector3[64]};
            public readonly Vector3[][] Shins = {new Vector3[64], new Vector3[64]};
            public float Distance;
            /// <summary>
            /// Phase wraps into [0,1) before scaling. Example: phase 1.26 becomes 0.26, p = 16.64,
            /// and the result lerps samples 16 and 17 by 0.64. Sample 63 blends toward sample 0.
            /// </summary>
            public Vector3 Sample(int leg, float phase) { float p = Mathf.Repeat(phase, 1f) * 64f; int i = (int)p; return Vector3.Lerp(Feet[leg][i], Feet[leg][(i + 1) % 64], p - i); }
            /// <summary>
            /// Contact is not interpolated; it takes the flag of the sample at or below the phase.
            /// </summary>
            public float Planted(int leg, float phase) { return Contact[leg][(int)(Mathf.Repeat(phase, 1f) * 64f)] ? 1f : 0f; }
        }
        /// <summary>
        /// Exposes the owner's cycles through the stride and joint source interfaces; it holds no
        /// state of its own.
        /// </summary>
        private sealed class NativeSource : ILocomotionStrideSource, ILocomotionJointSource {
            private readonly NativeStrideLibrary owner;

            public NativeSource(NativeStrideLibrary owner) { this.owner = owner; }
            public void Directions(int leg, float phase, Vector4 weights, out Vector3 thigh, out Vector3 shin) {
                float phaseTicks = Mathf.Repeat(phase, 1f) * 64f; int first = (int)phaseTicks; int second = (first + 1) % 64; thigh = Vector3.zero; shin = Vector3.zero;
                // Each direction's unit vectors are slerped between neighbouring samples, then
                // weighted and summed. The sum is renormalised below because a weighted sum of
                // unit vectors is generally shorter than 1.
                for (int i = 0; i < 4; i++) { thigh += Vector3.Slerp(owner.Cycles[i].Thighs[leg][first], owner.Cycles[i].Thighs[leg][second], phaseTicks - first) * weights[i]; shin += Vector3.Slerp(owner.Cycles[i].Shins[leg][first], owner.Cycles[i].Shins[leg][second], phaseTicks - first) * weights[i]; }
                thigh.Normalize(); shin.Normalize();
            }
            public bool IsReady { get { return owner.Ready; } }
            public int LegCount { get { return 2; } }
            /// <summary>
            /// Ankle pitch and roll in degrees, lerped between neighbouring samples and blended by
            /// weights; the result is not re-clamped.
            /// </summary>
            public Vector2 FootAngles(int leg, float phase, Vector4 weights) {
                float position = Mathf.Repeat(phase, 1f) * 64f; int first = (int)position, second = (first + 1) % 64; Vector2 result = Vector2.zero;
                for (int i = 0; i < 4; i++) result += Vector2.Lerp(owner.Cycles[i].Ankles[leg][first], owner.Cycles[i].Ankles[leg][second], position - first) * weights[i];
                return result;
            }
            /// <summary>
            /// Pelvis offset from its cycle average in leg lengths, interpolated and blended the
            /// same way as the ankles.
            /// </summary>
            public float Pelvis(float phase, Vector4 weights) {
                float p = Mathf.Repeat(phase, 1f) * 64f; int i = (int)p, j = (i + 1) % 64; float result = 0f;
                for (int k = 0; k < 4; k++) result += Mathf.Lerp(owner.Cycles[k].Bounce[i], owner.Cycles[k].Bounce[j], p - i) * weights[k];
                return result;
            }
            public Vector3 Foot(int leg, float phase, Vector4 weights, out float contact) { return owner.Foot(leg, phase, weights, out contact); }
            public float Distance(Vector4 weights) { return owner.Distance(weights); }
        }
    }
}
