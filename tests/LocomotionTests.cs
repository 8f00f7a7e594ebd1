/*
 * Tests the survivor leg system end to end: a stride library is sampled from the game's own run
 * clips, a walking body is fitted with legs that plant on the ground, the stride math and
 * walk/sprint blending are checked, and donors that fail to load fall back to Commando or throw.
 * Each test starts and stops the plugin through TestHost, and StartReady waits for the shared
 * VanillaStrideLibrary to finish sampling before returning. The rig asset is built once and cached
 * in a static, so every Walker in every test shares it. Debug.Messages is global and is cleared
 * before tests that assert on its contents.
 */
using System;
using System.Linq;
using RiskOfInvincible.Visuals;
using RiskOfInvincible.Visuals.Locomotion;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;
using V4 = UnityEngine.Vector4;
using N = System.Numerics.Vector3;
using N4 = System.Numerics.Vector4;

namespace RiskOfInvincible.Tests;

public class LocomotionTests
{
    /// <summary>
    /// Weight vectors for the stride sources. Fwd puts all weight on the first cycle and Right on
    /// the fourth, matching the order DirectionWeights returns: DirectionWeights(1, 1) gives (.5,
    /// 0, 0, .5).
    /// </summary>
    static readonly V4 Fwd = new(1, 0, 0, 0), Right = new(0, 0, 0, 1);

    // The survivor's part: a plain rig posed by the model controller, its legs driven after the pose.
    sealed class Walker : AnimatedModelController
    {
        /// <summary>
        /// The bone names here must match BoneNames in Rig(), or the profile finds no pelvis, spine
        /// or leg bones.
        /// </summary>
        public LocomotionRigProfile Profile = new()
        {
            Pelvis = "Hips", Spine = "Spine",
            Legs = new[] { new LocomotionRigProfile.Leg("Thigh.L", "Shin.L", "Foot.L", 0), new LocomotionRigProfile.Leg("Thigh.R", "Shin.R", "Foot.R", 1) },
        };
        /// <summary>
        /// Legs stays null until the profile's source is ready. Allowed is cleared by a test to
        /// make the legs fade out.
        /// </summary>
        public SurvivorLocomotion Legs; public bool Allowed = true;
        /// <summary>
        /// Exposes the controller's protected pivot and bone array so the tests can check world
        /// positions and local rotations.
        /// </summary>
        public Transform Pivot => pivot; public Transform[] Bones => bones;
        /// <summary>
        /// Every body gets the one shared test rig with skin 0.
        /// </summary>
        protected override PrivateModelAsset.Data SelectAsset(Transform model, out int skin) { skin = 0; return Asset; }
        /// <summary>
        /// Left empty, so nothing picks a clip here and the single idle clip is all the controller
        /// has.
        /// </summary>
        protected override void ChooseAnimation() { }
        protected override void AfterPose(float dt)
        {
            // Built lazily on the first pose with a ready source. Spawn may swap Profile.Source
            // after AddComponent, and this timing lets the swap take effect.
            if (Legs == null && Profile.Source.IsReady) Legs = new SurvivorLocomotion(pivot, bones, asset, Profile);
            // Prepare must run before Apply each frame. It takes the body position, grounding,
            // permission and the frame time.
            Legs?.Prepare(transform.position, body.characterMotor.isGrounded, Allowed, dt);
            Legs?.Apply(dt);
        }
    }

    // A caller's own stride source (no joint directions), measured from the default library.
    sealed class Measured : ILocomotionStrideSource
    {
        /// <summary>
        /// Forwards to the default library's source but does not implement ILocomotionJointSource,
        /// so the legs must work from foot positions alone.
        /// </summary>
        readonly ILocomotionStrideSource s = VanillaStrideLibrary.Source;
        public bool IsReady => s.IsReady; public int LegCount => s.LegCount;
        public float Distance(V4 w) => s.Distance(w); public float Pelvis(float p, V4 w) => s.Pelvis(p, w);
        public Vector2 FootAngles(int l, float p, V4 w) => s.FootAngles(l, p, w);
        public Vector3 Foot(int l, float p, V4 w, out float c) => s.Foot(l, p, w, out c);
    }

    static PrivateModelAsset.Data asset;
    /// <summary>
    /// Built on first use and reused, so every Walker shares one mesh and material.
    /// </summary>
    static PrivateModelAsset.Data Asset => asset ??= Rig();
    static PrivateModelAsset.Data Rig()
    {
        // Rest positions are relative to each bone's parent. Each leg has a .42 shin offset under
        // the thigh and a .4 foot offset under the shin, which gives the .82 leg length used later
        // in LegsStepOnTheGroundAsTheBodyWalks.
        var rest = new[] { (0, 0), (0, 1), (0, .2f), (0, .5f), (-.1f, -.1f), (0, -.42f), (0, -.4f), (.1f, -.1f), (0, -.42f), (0, -.4f) }.Select(p => new Pose { Position = new(p.Item1, p.Item2, 0), Rotation = Quaternion.identity }).ToArray();
        // Two head vertices are bound to bone 3. Each foot gets three vertices around x = ∓.1,
        // spanning z -.05 to .15, bound to Foot.L (6) or Foot.R (9).
        var v = new[] { (0f, 1.9f, 0f, 3), (0, 1.7f, 0, 3) }.Concat(new[] { -.1f, .1f }.SelectMany(x => new[] { (x - .05f, 0f, -.05f, x < 0 ? 6 : 9), (x + .05f, 0, -.05f, x < 0 ? 6 : 9), (x, 0, .15f, x < 0 ? 6 : 9) })).ToArray();
        // Each vertex gets full weight on a single bone. The nine triangle indices only reference
        // the eight vertices above.
        var mesh = new Mesh { vertices = v.Select(p => new Vector3(p.Item1, p.Item2, p.Item3)).ToArray(), boneWeights = v.Select(p => new BoneWeight { boneIndex0 = p.Item4, weight0 = 1 }).ToArray(), triangles = new[] { 0, 1, 2, 2, 3, 4, 5, 6, 7 } };
        // Parents index into BoneNames: both thighs hang from Hips (1), each shin from its thigh
        // and each foot from its shin. The one clip holds a single frame, which is the rest pose.
        return new PrivateModelAsset.Data
        {
            Stem = "walker", Mesh = mesh, Material = new Material(Shader.Find("HGStandard")), Rest = rest, Parents = new[] { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8 },
            BoneNames = new[] { "Root", "Hips", "Spine", "Head", "Thigh.L", "Shin.L", "Foot.L", "Thigh.R", "Shin.R", "Foot.R" },
            Clips = new[] { new PrivateModelAsset.Clip { Name = "GTG_idle", Fps = 30, Frames = new[] { rest } } },
        };
    }

    /// <summary>
    /// Steps the engine at most 20 times while the vanilla library samples. It returns the plugin
    /// whether or not sampling finished, so callers that need readiness assert it themselves.
    /// </summary>
    static RiskOfInvinciblePlugin StartReady()
    {
        var plugin = TestHost.Start();
        for (int i = 0; i < 20 && !VanillaStrideLibrary.Ready; i++) Engine.Step();
        return plugin;
    }

    /// <summary>
    /// Compares by distance rather than by component, with 1e-3 as the default tolerance.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b, float d = 1e-3f) => Vector3.Distance(a, b) < d;

    [Fact]
    public void StartSamplesTheDonorCyclesIntoAReadySource()
    {
        // Cleared first so the log assertions below only see messages from this startup.
        Debug.Messages.Clear();
        var plugin = StartReady();
        Assert.True(VanillaStrideLibrary.Ready);
        // Only plain log lines may mention Merc or stride, so sampling must raise no warnings or
        // exceptions.
        Assert.DoesNotContain(Debug.Messages, m => !m.StartsWith("[Log]") && (m.Contains("Merc") || m.Contains("stride")));
        Assert.Null(GameObject.Find("ROI_NativeStrideSampler"));
        var donor = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab").WaitForCompletion().GetComponent<ModelLocator>().modelTransform;
        // The prefab's bones below the model root still sit at identity rotation, so sampling did
        // not pose the shared donor.
        Assert.All(donor.GetComponentsInChildren<Transform>(true).Skip(1), t => Assert.Equal(Quaternion.identity, t.localRotation));

        // The same clip sampled here on a copy: thigh and shin directions and pelvis height per 64th of the cycle.
        var clip = Addressables.LoadAssetAsync<RuntimeAnimatorController>("RoR2/Base/Merc/animMerc.controller").WaitForCompletion().animationClips[0];
        // The reference sampling runs on an instance so the prefab itself is never posed.
        var copy = UnityEngine.Object.Instantiate(donor.gameObject); var b = copy.GetComponentsInChildren<Transform>(true);
        Transform B(string n) => b.Single(t => t.name == n);
        var (pelvis, thigh, calf, foot) = (B("pelvis"), B("thigh.l"), B("calf.l"), B("foot.l"));
        // u and l are the thigh and shin lengths. Pelvis height is divided by their sum to put it
        // in leg lengths, the unit the source reports in.
        float u = Vector3.Distance(thigh.position, calf.position), l = Vector3.Distance(calf.position, foot.position), leg = u + l;
        var seen = Enumerable.Range(0, 64).Select(i =>
        {
            clip.SampleAnimation(copy, clip.length * i / 64);
            return ((calf.position - thigh.position).normalized, (foot.position - calf.position).normalized, pelvis.position.y / leg);
        }).ToArray();
        UnityEngine.Object.DestroyImmediate(copy);
        var src = VanillaStrideLibrary.Source; var joints = (ILocomotionJointSource)src;
        // Finds the one frame offset that lines every library phase up with the clip. Pelvis
        // heights are compared relative to phase 0 and frame f, because only the offset between
        // the two series is fixed. Single fails if zero or several offsets fit.
        int shift = Enumerable.Range(0, 64).Single(f => Enumerable.Range(0, 64).All(k =>
        {
            joints.Directions(0, k / 64f, Fwd, out var th, out var sh); var (t, s, p) = seen[(k + f) % 64];
            return Near(th, t) && Near(sh, s) && Mathf.Abs(src.Pelvis(k / 64f, Fwd) - src.Pelvis(0, Fwd) - p + seen[f].Item3) < 1e-4f;
        }));
        // Feet move with the sampled joints; phase 0 is the left footfall; planted samples travel backward.
        float Contact(float p) { src.Foot(0, p, Fwd, out var c); return c; }
        // Contact is 1 at phase 0 and 0 at 63/64, so the left foot lands exactly at the cycle
        // start.
        Assert.Equal((1f, 0f), (Contact(0), Contact(63 / 64f)));
        float travel = 0, n = 0;
        for (int k = 0; k < 64; k++)
        {
            var f = src.Foot(0, k / 64f, Fwd, out var c); var (t, s, _) = seen[(k + shift) % 64]; var (t0, s0, _) = seen[shift];
            // The foot's offset from phase 0 is the change in joint directions weighted by bone
            // length, divided by the leg length. With u = l, each joint contributes half.
            Assert.True(Near(f - src.Foot(0, 0, Fwd, out _), ((t - t0) * u + (s - s0) * l) / (u + l)));
            var step = src.Foot(0, (k + 1) / 64f, Fwd, out _).z - f.z;
            // While the foot is planted it must move backward in z. The backward travel is summed
            // over planted samples.
            if (c == 1) { Assert.True(step < 0); travel -= step; n++; }
        }
        // The mean planted step times 64 samples gives the ground covered per cycle, which must
        // equal Distance.
        Assert.Equal(travel / n * 64, src.Distance(Fwd), 3);
        // Weights mix the direction cycles.
        var mixed = src.Foot(1, .3f, (Fwd + Right) * .5f, out var mc);
        // Half forward and half right weight gives the mean of the two cycles' feet and contacts.
        Assert.True(Near(mixed, (src.Foot(1, .3f, Fwd, out var c1) + src.Foot(1, .3f, Right, out var c2)) / 2) && mc == (c1 + c2) / 2);

        // The other donors sample too, each from its own rig and clips.
        var others = typeof(VanillaStrideLibrary).GetFields().Select(f => f.GetValue(null)).OfType<NativeStrideLibrary>().ToArray();
        foreach (var lib in others) plugin.StartCoroutine(lib.Load());
        Engine.Run(.2f);
        Assert.All(others, l => Assert.True(l.Ready));
        // No fallback warnings, so every donor sampled from its own assets.
        Assert.DoesNotContain(Debug.Messages, m => m.Contains("FALLBACK"));
        TestHost.Stop(plugin);
    }

    static BoxCollider Box(Vector3 size, Vector3 center)
    {
        // Put on the world layer so foot and body probes that test against world geometry find it.
        var box = new GameObject("Ground") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
        (box.size, box.center) = (size, center); return box;
    }

    static Walker Spawn(ILocomotionStrideSource source = null)
    {
        // Ground 40 wide and 200 deep whose top face is at y = 0. The body spawns at .91, just
        // above it.
        Box(new(40, 1, 200), new(0, -.5f, 0));
        var w = HostStandIn.SpawnBody("ROI_Walker", new Vector3(0, .91f, 0), TeamIndex.Player).gameObject.AddComponent<Walker>();
        if (source != null) w.Profile.Source = source;
        // Runs .2 s so the body settles and AfterPose has created Legs.
        Engine.Run(.2f);
        return w;
    }

    [Fact]
    public void LegsStepOnTheGroundAsTheBodyWalks()
    {
        var plugin = StartReady();
        var w = Spawn(new Measured());
        // A raised plate the body passes through but the feet find.
        Physics.IgnoreCollision(w.GetComponent<CapsuleCollider>(), Box(new(40, .15f, 100), new(0, .075f, 56)));
        // Weight is 0 before the body moves.
        var legs = w.Legs; Assert.Equal(0, legs.Weight);
        w.GetComponent<InputBankTest>().moveVector = Vector3.forward;
        // sole is the foot's height above its contact point at the rig's scale. pelvis and knee
        // start high because they track minima.
        float sole = .08f * w.Pivot.lossyScale.x, pelvis = 9, knee = 180; int held = 0, up = 0;
        var was = new Vector3[2]; var planted = new bool[2]; float ratio = 0;
        for (int f = 0; f < 120; f++)
        {
            float phase = legs.Phase, z = w.transform.position.z;
            Engine.Step(.02f);
            // The phase runs by the distance travelled over one cycle's length.
            float r = Mathf.Repeat(legs.Phase - phase, 1) / (w.transform.position.z - z);
            // The ratio taken at frame 20 must hold on every later frame, so phase advances
            // strictly with distance.
            if (f == 20) ratio = r; else if (f > 20) Assert.Equal(ratio, r, 4);
            if (f > 10) Assert.Equal(1, legs.Weight);
            for (int i = 0; i < 2; i++)
            {
                var at = legs.FootPosition(i);
                // A foot that stays planted across frames may drift at most .02.
                if (legs.IsPlanted(i) && planted[i]) { Assert.True(Near(at, was[i], .02f)); held++; }
                // A new plant stands on the ground under the foot, the plate included.
                else if (legs.IsPlanted(i)) { Assert.InRange(at.y - (at.z > 6 ? .15f : 0) - sole, -.005f, .02f); up += at.z > 6 ? 1 : 0; }
                (was[i], planted[i]) = (at, legs.IsPlanted(i));
                // Tracks the tightest knee angle seen on either leg.
                knee = Mathf.Min(knee, legs.KneeAngle(i));
            }
            Assert.True(legs.LastSegmentError < 1e-3f);
            pelvis = Mathf.Min(pelvis, legs.PelvisHeight);
        }
        // The fitted stride is shorter than the profile's floor of 3.65 leg lengths (0.82 each here).
        Assert.Equal(1 / (.82f * 3.65f * w.Pivot.lossyScale.x), ratio, 3);
        // Over 120 frames the body must walk past z = 10, hold plants, land more than twice on the
        // plate, bend a knee below 150 degrees and drop the pelvis below .99.
        Assert.True(w.transform.position.z > 10 && held > 30 && up > 2 && knee < 150 && pelvis < .99f);

        // Leaving the ground or being disallowed fades the legs out and releases the plants.
        w.Allowed = false;
        Engine.Run(.1f);
        // The fade takes longer than .1 s, so the weight is still above zero here.
        Assert.True(legs.Weight > 0);
        Engine.Run(.1f);
        // After .2 s the legs have zero weight and hold no plants.
        Assert.Equal((0f, 0), (legs.Weight, legs.PlantedFeet));
        // Bone 4 is Thigh.L, which is back at its rest rotation.
        Assert.Equal(Quaternion.identity, w.Bones[4].localRotation);

        // With the default profile the library's joint directions pose thigh and shin as measured.
        var n = Spawn(); n.GetComponent<InputBankTest>().moveVector = Vector3.forward;
        Engine.Run(.5f, .02f);
        ((ILocomotionJointSource)VanillaStrideLibrary.Source).Directions(0, n.Legs.Phase, Fwd, out var th, out var sh);
        var b = n.Bones.Select(x => x.position).ToArray();
        // Once weight is 1, the thigh and shin point along the library's directions rotated into
        // the pivot's frame.
        Assert.True(n.Legs.Weight == 1 && Near((b[5] - b[4]).normalized, n.Pivot.rotation * th) && Near((b[6] - b[5]).normalized, n.Pivot.rotation * sh));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void StrideMathAndBlending()
    {
        // The weights split by share of the input's magnitude: (1, 1) gives half forward and half
        // right.
        Assert.Equal(new N4(.5f, 0, 0, .5f), LocomotionMath.DirectionWeights(1, 1));
        // (-3, -1) gives .75 on the third cycle and .25 on the second, the shares 3/4 and 1/4 of
        // the input.
        Assert.Equal(new N4(0, .25f, .75f, 0), LocomotionMath.DirectionWeights(-3, -1));
        // A nearly zero input still gives a clean single weight rather than a division blow-up.
        Assert.Equal(new N4(1, 0, 0, 0), LocomotionMath.DirectionWeights(0, 1e-6f));
        // .8 + .6 / 2 = 1.1, which wraps to .1.
        Assert.Equal(.1f, LocomotionMath.AdvancePhase(.8f, .6f, 2), 5);
        // A negative, NaN or infinite distance, or a zero cycle length, leaves the phase where it
        // was.
        foreach (var (d, l) in new[] { (-1f, 2f), (float.NaN, 2), (float.PositiveInfinity, 2), (1, 0) }) Assert.Equal(.3f, LocomotionMath.AdvancePhase(.3f, d, l));
        // The cycle is the larger of the measured length and the floor: 2 × 3.65 = 7.3 beats 1,
        // and 9 beats 7.3.
        Assert.Equal((7.3f, 9f), (LocomotionMath.CycleDistance(1, 2, 3.65f), LocomotionMath.CycleDistance(9, 2, 3.65f)));
        // Law of cosines in the pole's plane; out of reach stops short of straight; a pole along the leg bends toward +Z.
        var knee = LocomotionMath.SolveKnee(N.Zero, new(0, -1.6f, 0), new(0, 0, 1), 1, 1, out var ankle);
        Assert.True(N.Distance(knee, new(0, -.8f, .6f)) < 1e-4f && ankle == new N(0, -1.6f, 0));
        // The target is 5 away but reach is 2. The ankle stops at 1.994, short of straight, so the
        // knee can still bend toward +Z even with the pole along the leg.
        knee = LocomotionMath.SolveKnee(N.Zero, new(0, -5, 0), new(0, -1, 0), 1, 1, out ankle);
        Assert.True(N.Distance(ankle, new(0, -1.994f, 0)) < 1e-5f && knee.Z > .07f && Math.Abs(N.Distance(knee, ankle) - 1) < 1e-4f);
        // A zero bone length is rejected with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => LocomotionMath.SolveKnee(N.Zero, N.One, N.UnitZ, 0, 1, out _));

        // A walk/sprint blend mixes the two measured sources by Blend, clamped to them.
        var plugin = StartReady();
        // The sprint library is not loaded at startup, so it is loaded here.
        plugin.StartCoroutine(VanillaStrideLibrary.CommandoSprint.Load()); Engine.Run(.2f);
        ILocomotionStrideSource walk = VanillaStrideLibrary.Source, sprint = VanillaStrideLibrary.CommandoSprint.Source;
        var mix = new BlendedStrideSource(walk, sprint) { Blend = .25f };
        Assert.True(mix.IsReady);
        // Distance, foot and contact are all lerped by Blend: .25 is a quarter of the way to
        // sprint.
        Assert.Equal(Mathf.Lerp(walk.Distance(Right), sprint.Distance(Right), .25f), mix.Distance(Right), 5);
        var foot = mix.Foot(1, .3f, Fwd, out var c);
        Assert.True(Near(foot, Vector3.Lerp(walk.Foot(1, .3f, Fwd, out var c0), sprint.Foot(1, .3f, Fwd, out var c1), .25f), 1e-5f) && c == Mathf.Lerp(c0, c1, .25f));
        // A Blend of 3 clamps to pure sprint, so directions and foot angles equal the sprint
        // source's.
        mix.Blend = 3;
        ((ILocomotionJointSource)sprint).Directions(0, .6f, Fwd, out var t1, out var s1); mix.Directions(0, .6f, Fwd, out var t, out var s);
        Assert.True(Near(t, t1) && Near(s, s1) && mix.FootAngles(0, .6f, Fwd) == sprint.FootAngles(0, .6f, Fwd));
        // The blend is ready only when both of its sources are.
        Assert.False(new BlendedStrideSource(walk, new NativeStrideLibrary("Unloaded").Source).IsReady);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void FailedDonorsFallBackToCommandoOrThrow()
    {
        var plugin = StartReady();
        // Commando is loaded before its assets are unregistered, so its cycles serve as the
        // fallback reference.
        plugin.StartCoroutine(VanillaStrideLibrary.Commando.Load()); Engine.Run(.1f);
        string rail = "RoR2/DLC1/Railgunner/mdlRailGunner.fbx", falseSon = "RoR2/DLC2/FalseSon/animFalseSonNew.controller", merc = "RoR2/Base/Merc/MercBody.prefab", commando = "RoR2/Base/Commando/CommandoBody.prefab";
        // The real assets are kept so the finally block can register them again for later tests.
        var kept = new[] { rail, falseSon, merc, commando }.ToDictionary(k => k, k => Addressables.LoadAssetAsync<UnityEngine.Object>(k).WaitForCompletion());
        Debug.Messages.Clear();
        try
        {
            foreach (var k in kept.Keys) Addressables.Unregister(k);
            // Clips that never move have no stance to measure.
            Addressables.Register(falseSon, new RuntimeAnimatorController { animationClips = new[] { "|RunForward", "|RunBackward", "|RunLeft", "|RunRight" }.Select(n => new AnimationClip { name = "FalseSon" + n }).ToArray() });
            // These donors are expected to fall back to Commando's cycles. The sprint library
            // falls back even though it is Commando-based.
            var back = new[] { new NativeStrideLibrary("Railgunner", railgunner: true), new NativeStrideLibrary("FalseSon", falseSon: true), new NativeStrideLibrary("CommandoSprint", commando: true, sprint: true) };
            // Mercenary and a fresh Commando have no fallback left once the Commando prefab is
            // gone, so they must log an exception and stay unready.
            var thrown = new[] { new NativeStrideLibrary("Mercenary"), new NativeStrideLibrary("Commando", commando: true) };
            foreach (var lib in back.Concat(thrown)) plugin.StartCoroutine(lib.Load());
            Engine.Run(.2f);
            Assert.All(back, l =>
            {
                Assert.True(l.Ready);
                Assert.Equal(VanillaStrideLibrary.Commando.Cycles, l.Cycles);
                Assert.Contains(Debug.Messages, m => m.StartsWith("[Warning] ROI_NATIVE_LOCOMOTION_FALLBACK source=" + l.DonorName + " fallback=Commando"));
            });
            Assert.Contains(Debug.Messages, m => m.Contains("stance samples: FalseSon|RunForward"));
            Assert.All(thrown, l =>
            {
                Assert.False(l.Ready);
                Assert.Contains(Debug.Messages, m => m.StartsWith("[Exception]") && m.Contains("Native stride sampling failed: " + l.DonorName));
            });
        }
        finally { foreach (var (k, v) in kept) Addressables.Register(k, v); }
        TestHost.Stop(plugin);
    }
}
