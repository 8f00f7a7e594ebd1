/*
 * Builds a small character on disk and checks how the model pipeline loads, animates, measures and
 * clothes it. The character is a binary rig file with an 8-corner box per body part, a cape grid,
 * twenty bones and three clips, plus two tiny PNGs. Rxm writes the bytes in the order the loader
 * reads them. It also records two byte offsets that the malformed-file test later patches, so the
 * writer and that test must stay in step. Geo supplies the geometry both for writing and for
 * comparing what Load returns. Each test starts the plugin host, drives the engine in steps or
 * seconds, and stops the host at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RiskOfInvincible.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;

namespace RiskOfInvincible.Tests;

public class ModelTests
{
    /// <summary>
    /// Loaded again on every access through a blocking wait; the Load test asserts that the
    /// material's shader is the same object that a fresh access returns.
    /// </summary>
    static Shader Hg => Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
    static string shared;
    /// <summary>
    /// Written on first use and reused by every later test, so one folder backs the shared asset
    /// for the whole process; tests that need their own bytes call Write with another name.
    /// </summary>
    static string Shared => shared ??= Write("Model", Rxm());
    /// <summary>
    /// The "gtg" prefix must match the file names Write produces: gtg_runtime.rxm, gtg_diffuse.png
    /// and gtg_normal.png.
    /// </summary>
    static PrivateModelAsset.Data Load(string dir) => PrivateModelAsset.Load(Hg, dir, "gtg");

    /// <summary>
    /// Always picks the shared asset with skin 0 and plays whatever Want, Loop and Combat hold when
    /// ChooseAnimation runs, so a test switches clips by setting these fields before a step; the
    /// remaining properties only expose protected state for asserts.
    /// </summary>
    sealed class Survivor : AnimatedModelController
    {
        public string Want = "GTG_idle"; public bool Loop = true, Combat;
        protected override PrivateModelAsset.Data SelectAsset(Transform model, out int skin) { skin = 0; return Load(Shared); }
        protected override void ChooseAnimation() => Select(Want, Loop, Combat);
        public bool Done => Finished; public float T => clipTime; public string Clip => CurrentClip;
        public Transform Pivot => pivot; public PrivateModelAsset.Data Asset => asset; public Dictionary<string, Transform> Bones => boneMap;
    }

    /// <summary>
    /// Twenty bones as name, parent index and offset in the parent's space; every parent index is
    /// smaller than the bone's own, so a parent is always listed first. Heights add up along the
    /// chain, e.g. Foot.L sits at 1 - 0.1 - 0.4 - 0.4 = 0.1, which is why tests probe 0.1 below it
    /// to reach the sole.
    /// </summary>
    static readonly (string name, int parent, Vector3 at)[] Rig =
    {
        ("Root", -1, new(0, 0, 0)), ("Hips", 0, new(0, 1, 0)), ("Spine", 1, new(0, .2f, 0)), ("Chest", 2, new(0, .2f, 0)), ("Head", 3, new(0, .3f, 0)),
        ("UpperArm.L", 3, new(.2f, .1f, 0)), ("Armature_l_Arm_ElbowSHJnt", 5, new(.25f, 0, -.1f)), ("Hand.L", 6, new(.25f, 0, .1f)),
        ("UpperArm.R", 3, new(-.2f, .1f, 0)), ("Armature_r_Arm_ElbowSHJnt", 8, new(-.25f, 0, -.1f)), ("Hand.R", 9, new(-.25f, 0, .1f)),
        ("Thigh.L", 1, new(.1f, -.1f, 0)), ("Shin.L", 11, new(0, -.4f, 0)), ("Foot.L", 12, new(0, -.4f, 0)), ("Armature_l_Leg_ToeSHJnt", 13, new(0, -.05f, .15f)),
        ("Thigh.R", 1, new(-.1f, -.1f, 0)), ("Shin.R", 15, new(0, -.4f, 0)), ("Foot.R", 16, new(0, -.4f, 0)), ("Armature_r_Leg_ToeSHJnt", 17, new(0, -.05f, .15f)),
        ("Cape", 3, new(0, .05f, -.2f)),
    };

    // Boxes for hips, spine, chest, head and feet (head top 1.9, soles 0), then a 3x4 cape grid behind the back
    // (vertex 48 on): its top row is skinned to the chest, the rest to "Cape".
    static (List<Vector3> p, List<int> b, List<int> t) Geo()
    {
        // Positions, one bone index per vertex, and triangle indices, filled in step so a vertex's
        // position and bone share an index.
        var (p, b, t) = (new List<Vector3>(), new List<int>(), new List<int>());
        void Box(float x, float y, float z, float hx, float hy, float hz, int bone)
        {
            // Base index of this box's corners, added to the local corner numbers below.
            int o = p.Count;
            // Corner i takes the sign of each axis from one bit: bit 0 for x, bit 1 for y, bit 2
            // for z. For i = 5 (binary 101) the corner is (x + hx, y - hy, z + hz).
            for (int i = 0; i < 8; i++) { p.Add(new(x + ((i & 1) * 2 - 1) * hx, y + ((i >> 1 & 1) * 2 - 1) * hy, z + ((i >> 2 & 1) * 2 - 1) * hz)); b.Add(bone); }
            // The string holds 24 corner numbers read four at a time; the pattern 0,1,2,0,2,3
            // turns each group of four into two triangles, 36 indices per box. Subtracting '0'
            // turns the digit character into its number.
            for (int f = 0; f < 24; f += 4) foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) t.Add(o + "013246750451237602641573"[f + k] - '0');
        }
        // Six boxes of 8 corners make 48 vertices, which is why the cape grid starts at index 48.
        // Bone numbers index Rig: 1 Hips, 2 Spine, 3 Chest, 4 Head, 13 Foot.L, 17 Foot.R.
        Box(0, 1, 0, .15f, .1f, .12f, 1); Box(0, 1.2f, 0, .15f, .1f, .12f, 2); Box(0, 1.4f, 0, .18f, .1f, .12f, 3);
        Box(0, 1.75f, 0, .1f, .15f, .1f, 4); Box(.1f, .075f, .03f, .06f, .075f, .1f, 13); Box(-.1f, .075f, .03f, .06f, .075f, .1f, 17);
        // Row heights from top to bottom; only the top row at 1.45 is skinned to the chest.
        float[] ys = { 1.45f, 1.4f, 1f, .6f };
        // Row r, column c gets index 48 + 3r + c, so the rows start at 48, 51, 54 and 57.
        for (int r = 0; r < 4; r++) for (int c = 0; c < 3; c++) { p.Add(new((c - 1) * .2f, ys[r], -.2f)); b.Add(r == 0 ? 3 : 19); }
        // Each of the 3 x 2 cells becomes two triangles, 12 in all; the cells in grid rows 1 and 2
        // touch vertices 54 to 59, which the cape test expects to leave the body mesh.
        for (int r = 0; r < 3; r++) for (int c = 0; c < 2; c++) { int a = 48 + r * 3 + c; t.AddRange(new[] { a, a + 3, a + 1, a + 1, a + 3, a + 4 }); }
        return (p, b, t);
    }

    /// <summary>
    /// Byte offsets captured while writing: parentAt is where Hips' parent index is stored, fpsAt
    /// where the idle clip's frame rate is stored. Every call overwrites them, and they only fit
    /// files of the same version, since version 1 has no normals and a shorter layout.
    /// </summary>
    static long parentAt, fpsAt;
    /// <summary>
    /// Writes Geo and Rig in order: header, vertex records, triangle indices, bones, then clips.
    /// Version '2' adds a normal to every vertex; any other version character writes none.
    /// </summary>
    static byte[] Rxm(char version = '2')
    {
        var (p, b, t) = Geo(); var m = new MemoryStream(); var w = new BinaryWriter(m);
        void V(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        // The length prefix is the character count, which equals the UTF-8 byte count only for
        // ASCII names like those in Rig and the clip list.
        void S(string s) { w.Write(s.Length); w.Write(Encoding.UTF8.GetBytes(s)); }
        // A pose is 7 floats: position, then the quaternion's x, y, z and w.
        void P(Vector3 at, Quaternion q) { V(at); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        // Header layout in bytes: magic at 0 to 2, version at 3, vertex count at 4, index count at
        // 8, bone count at 12, clip count at 16; the malformed-file test patches exactly these
        // offsets.
        w.Write("RMX"u8); w.Write((byte)version); w.Write(p.Count); w.Write(t.Count); w.Write(Rig.Length); w.Write(3);
        for (int i = 0; i < p.Count; i++)
        {
            // Per vertex: position, UV of (x + 0.5, y / 2), the bone index, 12 zero bytes, weight
            // 1 and 12 more zero bytes, 52 bytes in all or 64 with the normal; the Load test reads
            // this back as bone b[i] at weight 1.
            V(p[i]); w.Write(p[i].x + .5f); w.Write(p[i].y / 2); w.Write(b[i]); w.Write(0L); w.Write(0); w.Write(1f); w.Write(0L); w.Write(0f);
            if (version == '2') V(Vector3.back);
        }
        // Each int index is written as 4 bytes.
        t.ForEach(w.Write);
        // parentAt is taken right after Hips' name, so it points at Hips' parent field.
        for (int i = 0; i < Rig.Length; i++) { S(Rig[i].name); if (i == 1) parentAt = m.Position; w.Write(Rig[i].parent); P(Rig[i].at, Quaternion.identity); }
        // Idle and landing have 4 frames, attack 31, which at 30 fps spans 30 intervals or exactly
        // 1 second.
        foreach (var (clip, n) in new[] { ("GTG_idle", 4), ("GTG_landing", 4), ("GTG_attack", 31) })
        {
            // fpsAt points at the idle clip's fps field. Worked values below: landing hips y runs
            // 0.9, 0.95, 1, 1 over its frames, and attack frame 10 turns the head 60 degrees.
            S(clip); w.Write(n); if (clip == "GTG_idle") fpsAt = m.Position; w.Write(30);
            // Idle lifts the hips 0.1, landing settles them onto the rest height, attack turns the head 30 + 3 x frame degrees.
            for (int f = 0; f < n; f++) for (int i = 0; i < Rig.Length; i++)
                P(i != 1 ? Rig[i].at : new(0, clip == "GTG_idle" ? 1.1f : clip == "GTG_landing" ? .9f + .05f * Math.Min(f, 2) : 1, 0),
                    i == 4 && clip == "GTG_attack" ? Quaternion.Euler(0, 30 + 3 * f, 0) : Quaternion.identity);
        }
        return m.ToArray();
    }

    /// <summary>
    /// Creates PrivateAssets/name under the host's data root and writes the rig, a 2 x 3 diffuse
    /// and a 1 x 1 normal map under the names Load expects; returns the full folder path. Writing
    /// again under the same name replaces the files.
    /// </summary>
    static string Write(string name, byte[] rxm)
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestHost.DataRoot, "PrivateAssets", name)).FullName;
        File.WriteAllBytes(Path.Combine(dir, "gtg_runtime.rxm"), rxm);
        File.WriteAllBytes(Path.Combine(dir, "gtg_diffuse.png"), TestHost.Png(2, 3, 200, 100, 50, 255));
        File.WriteAllBytes(Path.Combine(dir, "gtg_normal.png"), TestHost.Png(1, 1, 100, 150, 250, 255));
        return dir;
    }

    /// <summary>
    /// Adds the controller to the body's own object, not the model; the model transform comes from
    /// the body's ModelLocator.
    /// </summary>
    static Survivor Spawn(out Transform model)
    {
        var body = HostStandIn.SpawnBody("ROI_ModelBody", Vector3.zero, TeamIndex.Player);
        model = body.GetComponent<ModelLocator>().modelTransform;
        return body.gameObject.AddComponent<Survivor>();
    }

    /// <summary>
    /// True when a lies within 0.3 degrees of a pure yaw of the given angle; head rotations from
    /// the attack clip are compared this way.
    /// </summary>
    static bool Near(Quaternion a, float yaw) => Quaternion.Angle(a, Quaternion.Euler(0, yaw, 0)) < .3f;

    [Fact]
    public void LoadGivesWhatTheFileHoldsAndCaches()
    {
        var plugin = TestHost.Start();
        var dir = Write("Load", Rxm());
        var a = Load(dir); var (p, b, t) = Geo();
        // UVs are checked against the same (x + 0.5, y / 2) mapping Rxm wrote, so the loader must
        // keep the per-vertex order.
        Assert.Equal(p, a.Mesh.vertices); Assert.Equal(t, a.Mesh.triangles); Assert.Equal(p.Select(v => new Vector2(v.x + .5f, v.y / 2)), a.Mesh.uv);
        Assert.All(a.Mesh.normals, n => Assert.Equal(Vector3.back, n));
        Assert.Equal(b.Select(i => new BoneWeight { boneIndex0 = i, weight0 = 1 }), a.Mesh.boneWeights);
        Assert.Equal(Rig.Select(r => r.name), a.BoneNames); Assert.Equal(Rig.Select(r => r.parent), a.Parents);
        Assert.Equal(Rig.Select(r => r.at), a.Rest.Select(r => r.Position));
        Assert.Equal(new[] { "GTG_idle", "GTG_landing", "GTG_attack" }, a.Clips.Select(c => c.Name));
        Assert.Equal(31, a.Clips[2].Frames.Length); Assert.Equal(30, a.Clips[2].Fps);
        // Frame 10 of attack turns the head 30 + 3 x 10 = 60 degrees; landing frame 1 puts the
        // hips at 0.9 + 0.05 = 0.95.
        Assert.Equal(Quaternion.Euler(0, 60, 0), a.Clips[2].Frames[10][4].Rotation); Assert.Equal(.95f, a.Clips[1].Frames[1][1].Position.y, 5);
        var main = (Texture2D)a.Material.GetTexture("_MainTex");
        // Pixel (1, 2) of the 2 x 3 diffuse keeps the colour Write filled it with.
        Assert.Equal((2, 3), (main.width, main.height)); Assert.Equal(new Color32(200, 100, 50, 255), (Color32)main.GetPixel(1, 2));
        // The normal map is repacked: red moves to alpha, red becomes full.
        Assert.Equal(new Color32(255, 150, 250, 100), (Color32)((Texture2D)a.Material.GetTexture("_NormalTex")).GetPixel(0, 0));
        Assert.Same(Hg, a.Material.shader);
        // A second Load of the same folder returns the same object, so loaded data is cached per
        // folder.
        Assert.Same(a, Load(dir));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void AnimatedModelReplacesTheStockModelAndPlaysClips()
    {
        var plugin = TestHost.Start();
        var s = Spawn(out var model);
        // A stock renderer, an animator and the CharacterModel's renderer list make up the state
        // the controller must take over and later restore.
        var stock = new GameObject("Stock").AddComponent<MeshRenderer>(); stock.transform.SetParent(model, false);
        var animator = model.gameObject.AddComponent<Animator>();
        var characterModel = model.GetComponent<CharacterModel>();
        characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = stock } };
        // One step is enough for the controller to disable the stock renderer and animator and to
        // add its skinned renderer.
        Engine.Step();
        Assert.False(stock.enabled); Assert.False(animator.enabled);
        var skin = model.Find("ROI_AnimatedSurvivor").GetComponent<SkinnedMeshRenderer>();
        Assert.Equal(Rig.Select(r => r.name), skin.bones.Select(x => x.name));
        // The bone hierarchy mirrors Rig, with the root bone parented to the skinned renderer's
        // own transform.
        Assert.Equal(Rig.Select(r => r.parent < 0 ? skin.transform : skin.bones[r.parent]), skin.bones.Select(x => x.parent));
        Assert.Same(skin, characterModel.baseRendererInfos.Single().renderer);
        var locator = model.GetComponent<ChildLocator>();
        // The child locator's Pelvis and Head now point at the new Hips and Head bones, while Base
        // stays the model itself.
        Assert.Same(s.Bones["Hips"], locator.FindChild("Pelvis")); Assert.Same(s.Bones["Head"], locator.FindChild("Head"));
        Assert.Same(model, locator.FindChild("Base"));

        // Attack speed is raised to 3 before the combat clip; below, head yaw is read as 30 + 90 x
        // clip time, the clip's 3 degrees per frame at 30 fps.
        var body = s.GetComponent<CharacterBody>(); body.baseAttackSpeed = 3; body.RecalculateStats();
        var head = s.Bones["Head"];
        s.Want = "GTG_attack"; s.Loop = false; s.Combat = true;
        Engine.Step();
        // On the step that switches clips the head still has its rest rotation, and at 0.1 s it is
        // still off the clip curve; by 0.15 s it follows the clip.
        Assert.True(Near(head.localRotation, 0));
        Engine.Run(.1f);
        Assert.False(Near(head.localRotation, 30 + 90 * s.T));
        Engine.Run(.05f);
        Assert.True(Near(head.localRotation, 30 + 90 * s.T));
        float before = s.T; Engine.Step();
        // One step advances the clip time by 2/60 s.
        Assert.Equal(2f / 60, s.T - before, 4);
        Assert.True(Near(head.localRotation, 30 + 90 * s.T));
        while (!s.Done) Engine.Step();
        // The clip finishes with its time between its 1 s length and one step past it, holding the
        // last frame's 120 degrees.
        Assert.InRange(s.T, 1f, 1f + 2f / 60);
        Assert.True(Near(head.localRotation, 120));

        // Removing the controller hands the live model back to its stock renderers, animator and bones.
        UnityEngine.Object.Destroy(s);
        Engine.Step();
        Assert.True(stock.enabled && animator.enabled);
        Assert.Same(stock, characterModel.baseRendererInfos.Single().renderer);
        Assert.Same(model.Find("Pelvis"), locator.FindChild("Pelvis"));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void HeightScalesThePivotAndPreviewStandsOnTheStage()
    {
        var plugin = TestHost.Start();
        var s = Spawn(out var model);
        model.localScale = Vector3.one * 2;
        Engine.Step();
        // Head top 1.9 and soles 0 are measured in world space through the pivot; with the model
        // scaled by 2 the span must still equal the fixed expected height.
        Assert.Equal(70 * 0.030738426f, s.Pivot.TransformPoint(new Vector3(0, 1.9f, 0)).y - s.Pivot.TransformPoint(Vector3.zero).y, 4);

        var stage = new GameObject("Stage"); stage.transform.position = new Vector3(0, 5, 0);
        new GameObject("mdlPreview").AddComponent<CharacterModel>().transform.SetParent(stage.transform, false);
        // A controller on a stage whose child is named mdlPreview, with no clip requested; after
        // 0.45 s it has played landing, 4 frames at 30 fps, and stopped.
        var preview = stage.AddComponent<Survivor>(); preview.Want = "";
        Engine.Run(.45f);
        Assert.Equal("GTG_landing", preview.Clip); Assert.True(preview.Done);
        // 0.1 below Foot.L is the sole of the foot box, which must rest at the stage height plus
        // VanillaDisplaySoleY.
        Assert.Equal(5 + SurvivorHeight.VanillaDisplaySoleY, preview.Bones["Foot.L"].TransformPoint(new Vector3(0, -.1f, 0)).y, 4);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void PointArmAimsTheChordWithTheElbowOut()
    {
        var plugin = TestHost.Start();
        var a = Load(Shared);
        // World position of bone i: parents' positions and rotations are composed recursively,
        // then the bone's local offset is placed; scale is taken as 1.
        Vector3 At(Pose[] pose, int i) => (a.Parents[i] < 0 ? Matrix4x4.identity : Matrix4x4.TRS(At(pose, a.Parents[i]), Rot(pose, a.Parents[i]), Vector3.one))
            .MultiplyPoint3x4(pose[i].Position);
        Quaternion Rot(Pose[] pose, int i) => (a.Parents[i] < 0 ? Quaternion.identity : Rot(pose, a.Parents[i])) * pose[i].Rotation;
        var aim = new Vector3(.3f, -1, .5f).normalized;
        var posed = (Pose[])a.Rest.Clone();
        RigPoseMath.PointArm(a, posed, "L", aim);
        // u, e and h are the left upper arm, elbow and hand, Rig indices 5, 6 and 7.
        Vector3 u = At(posed, 5), e = At(posed, 6), h = At(posed, 7);
        // The chord from upper arm to hand must lie along the aim within 0.1 degree.
        Assert.True(Vector3.Angle(h - u, aim) < .1f);
        // Seen along the aim, the elbow must point toward (1, 0, 0.25) within 0.5 degree.
        Assert.True(Vector3.Angle(Vector3.ProjectOnPlane(e - u, aim), Vector3.ProjectOnPlane(new Vector3(1, 0, .25f), aim)) < .5f);

        // Renaming Hand.L leaves the arm without its hand bone; PointArm must then leave the pose
        // exactly as it was.
        var handless = new PrivateModelAsset.Data { BoneNames = a.BoneNames.Select(n => n == "Hand.L" ? "Palm.L" : n).ToArray(), Parents = a.Parents, Rest = a.Rest };
        var untouched = (Pose[])posed.Clone();
        RigPoseMath.PointArm(handless, untouched, "L", Vector3.up);
        Assert.Equal(posed, untouched);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void CapeClothTakesTheCapeTrianglesAndFollowsTheBody()
    {
        var plugin = TestHost.Start();
        var s = Spawn(out _);
        Engine.Step();
        var skin = s.Pivot.GetComponent<SkinnedMeshRenderer>(); var source = skin.sharedMesh;
        // With no bone named Cape, TryCreate returns null and the skinned renderer keeps its
        // original mesh.
        Assert.Null(CapeCloth.TryCreate(skin, source, s.Asset.BoneNames.Select(n => n == "Cape" ? "Flap" : n).ToArray(), s.Bones));
        Assert.Same(source, skin.sharedMesh);

        var cape = CapeCloth.TryCreate(skin, source, s.Asset.BoneNames, s.Bones);
        var capeMesh = cape.Renderer.sharedMesh;
        // The cape mesh takes 8 triangles, the two lower cell rows that reach vertices 54 to 59;
        // those vertices leave the body mesh while the top row, vertex 48 on, stays with it.
        Assert.Equal(8, capeMesh.triangles.Length / 3);
        Assert.DoesNotContain(skin.sharedMesh.triangles, i => i >= 54 && i < 60);
        Assert.Contains(skin.sharedMesh.triangles, i => i == 48);
        var cloth = cape.Renderer.GetComponent<Cloth>();
        float Max() => cloth.coefficients.Max(c => c.maxDistance);
        var particles = cloth.vertices; var coefficients = cloth.coefficients;
        // Particles on the 1.4 row are pinned with max distance 0; of the rest, those below 1 may
        // move more than 0.2 and those at exactly 1 may not.
        Assert.All(Enumerable.Range(0, particles.Length), i => Assert.True(particles[i].y == 1.4f ? coefficients[i].maxDistance == 0 : particles[i].y < 1f == coefficients[i].maxDistance > .2f));

        // Adds three back colliders after the 11 already on the cloth, and the largest max
        // distance becomes 0.3.
        cape.ConfigureBackCollision(s.Asset.BoneNames, 1, 1.4f, .1f, .05f, .05f);
        var backs = cloth.capsuleColliders.Skip(11).ToArray();
        Assert.Equal(3, backs.Length);
        Assert.Equal(.3f, Max(), 3);
        var was = backs.Select(c => c.transform.localPosition).ToArray();
        // Moving the hips 0.5 along x moves each back collider's local position by exactly that
        // much on the next Step.
        s.Bones["Hips"].localPosition += new Vector3(.5f, 0, 0);
        cape.Step(new Vector3(0, 0, 100), 0, 1, 1, Mathf.PI / 2 / .83f, 0);
        Assert.All(Enumerable.Range(0, 3), i => Assert.True(backs[i].transform.localPosition - was[i] == new Vector3(.5f, 0, 0)));
        // These Step arguments give an external acceleration of -15 on z and at most 0.651 in size
        // on x.
        Assert.Equal(-15, cloth.externalAcceleration.z, 3); Assert.InRange(Math.Abs(cloth.externalAcceleration.x), 0, .651f);

        // Sixty steps with these arguments bring the largest max distance into the 0.45 to 0.47
        // range.
        for (int i = 0; i < 60; i++) cape.Step(Vector3.zero, 0, 1, 0, 0, 1);
        Assert.InRange(Max(), .45f, .47f);
        int cleared = cloth.ClearTransformMotionCount;
        // A 5-unit move of the body between steps keeps the cloth's motion; a 7-unit move clears
        // it exactly once.
        s.transform.position += new Vector3(0, 0, 5); cape.Step(Vector3.zero, 0, 1, 0, 0, 1);
        Assert.Equal(cleared, cloth.ClearTransformMotionCount);
        s.transform.position += new Vector3(0, 0, 7); cape.Step(Vector3.zero, 0, 1, 0, 0, 1);
        Assert.Equal(cleared + 1, cloth.ClearTransformMotionCount);

        // Dispose destroys both the cape renderer and the cape mesh; after a step both compare as
        // false under Unity's destroyed-object check.
        cape.Dispose(); Engine.Step();
        Assert.False(cape.Renderer); Assert.False(capeMesh);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void LoadRejectsMalformedFiles()
    {
        var plugin = TestHost.Start();
        var good = Rxm(); var dir = Write("Bad", good); var file = Path.Combine(dir, "gtg_runtime.rxm"); var diffuse = Path.Combine(dir, "gtg_diffuse.png");
        // Magic, version, index count not whole triangles, too many bones, too few clips, a bone parented to itself, 24 fps, trailing byte.
        foreach (var (at, value, size) in new (long, int, int)[] { (0, 'X', 1), (3, '3', 1), (8, 4, 4), (12, 129, 4), (16, 2, 4), (parentAt, 1, 4), (fpsAt, 24, 4), (good.Length, 0, 1) })
        {
            // The copy is one byte longer when the offset equals the file length, so the
            // trailing-byte case appends a byte past the end.
            var bad = new byte[Math.Max(good.Length, at + 1)]; good.CopyTo(bad, 0);
            // One-byte cases overwrite a single byte; the rest overwrite a 4-byte int at the
            // offset.
            if (size == 1) bad[at] = (byte)value; else BitConverter.TryWriteBytes(bad.AsSpan((int)at), value);
            File.WriteAllBytes(file, bad);
            // Only one field differs from the good bytes in each round, so each case must fail on
            // its own.
            Assert.Throws<InvalidDataException>(() => Load(dir));
        }
        // The version-1 rig is valid, so the next failure comes only from the 3-byte diffuse,
        // which is not a PNG.
        File.WriteAllBytes(file, Rxm('1'));
        File.WriteAllBytes(diffuse, new byte[] { 1, 2, 3 });
        Assert.Throws<InvalidDataException>(() => Load(dir));
        File.Delete(diffuse);
        // A missing diffuse raises FileNotFoundException rather than InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => Load(dir));
        File.WriteAllBytes(diffuse, TestHost.Png(1, 1, 0, 0, 0, 255));
        // With a real diffuse the version-1 file loads, and its normals are not the back vector a
        // version-2 file stores.
        Assert.NotEqual(Vector3.back, Load(dir).Mesh.normals[0]);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void HeightMeasureSpansHeadToSoleSkin()
    {
        // Each vertex sits on the y axis and blends its given bone at weight w with bone 2 at 1 -
        // w; bone 2 is Spine in both name lists.
        Mesh M(params (float y, int bone, float w)[] v)
        {
            var m = new Mesh { vertices = v.Select(x => new Vector3(0, x.y, 0)).ToArray(), boneWeights = v.Select(x => new BoneWeight { boneIndex0 = x.bone, weight0 = x.w, boneIndex1 = 2, weight1 = 1 - x.w }).ToArray() };
            m.triangles = new[] { 0, 1, 2 }; return m;
        }
        string[] names = { "head_jnt", "LeftAnkle", "Spine" };
        // Vertex 0 at y 0 is fully on LeftAnkle, the only sole; vertex 1 at 1.5 is fully on the
        // head; vertex 2 at 3 has only 0.1 head weight and vertex 3 at -1 is on Spine, so neither
        // counts. Height is 1.5 - 0 = 1.5.
        var measured = SurvivorHeight.Measure(M((0, 1, 1), (1.5f, 0, 1), (3, 0, .1f), (-1, 2, 1)), names);
        Assert.Equal(1.5f, measured.Height); Assert.Equal(new[] { true, false, false, false }, measured.SoleVertices);
        // Without a head bone, or with a span under 0.2, the mesh bounds count and every vertex is a sole.
        measured = SurvivorHeight.Measure(M((0, 1, 1), (1.5f, 0, 1), (3, 0, 1), (-1, 2, 1)), new[] { "Neck", "LeftAnkle", "Spine" });
        // Bounds run from -1 to 3, a height of 4.
        Assert.Equal(4, measured.Height); Assert.All(measured.SoleVertices, Assert.True);
        // A head at 0.1 over a sole at 0 spans only 0.1, under 0.2, so bounds 0 to 2 give 2.
        Assert.Equal(2, SurvivorHeight.Measure(M((0, 1, 1), (.1f, 0, 1), (2, 2, 1)), names).Height);
    }
}
