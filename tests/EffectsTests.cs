/*
 * Tests for the flight visuals, driven by a simulated engine frame loop. Each test builds bodies,
 * bones, meshes or effect files in code, steps frames, and checks the resulting meshes, renderers,
 * particle systems and transforms. The condensation, plume and vortex tests put a body into flight
 * through the shared helper and steer it with the lab direction and boost switches. The library
 * tests write a small folder of effect descriptions, spawn from it, and confirm that disposing the
 * library destroys what it created. Each test brackets its work with TestHost.Start and
 * TestHost.Stop.
 */
using System;
using System.IO;
using System.Linq;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Visuals;
using RiskOfInvincible.Visuals.GtgVfx;
using RoR2;
using UnityEngine;
using Xunit;

namespace RiskOfInvincible.Tests;

public class EffectsTests
{
    // The survivor's part: its charge and anchor presentation, and the plumes it drives each frame.
    sealed class Survivor : MonoBehaviour, IFlightChargePresentation, IFlightPresentation
    {
        /// <summary>
        /// Settable so a test can switch the charged state on and watch the arcs appear.
        /// </summary>
        public bool Ready { get; set; }
        public Vector3 FlightVaporAnchor => transform.position + Vector3.up;
        public BoneEnergyVfx Vfx;
        public bool Busy, Ritual;
        /// <summary>
        /// Runs after the frame's updates and feeds the current flight state into the assigned Vfx.
        /// A test detaches the Vfx by setting the field to null, which stops these per-frame calls.
        /// </summary>
        void LateUpdate()
        {
            var f = GetComponent<FlightController>();
            Vfx?.Apply(f.IsFlying, Busy, Ritual, f.Velocity, f.NormalizedSpeed, transform);
        }
    }

    /// <summary>
    /// Spawns a player body 30 units up and attaches flight with a maximum of 40 and a cruise of
    /// 20, the values the speed assertions rely on. It adds the survivor part, steps once so the
    /// controller exists, starts flight, and points the lab direction forward.
    /// </summary>
    static (CharacterBody, FlightController, Survivor) Fly(RiskOfInvinciblePlugin plugin, string name)
    {
        var body = HostStandIn.SpawnBody(name, new Vector3(0, 30, 0), TeamIndex.Player);
        FlightSystem.Attach(body.gameObject, new FlightProfile(plugin.Config, name, 40, 20, 80, 80, 0, 1));
        var survivor = body.gameObject.AddComponent<Survivor>();
        Engine.Step();
        var flight = body.GetComponent<FlightController>();
        Assert.True(flight.RequestFlight(true));
        flight.LabDirection = Vector3.forward;
        return (body, flight, survivor);
    }

    /// <summary>
    /// Averages alpha over one band of the condensation mesh, taking each band as 96 consecutive
    /// vertex colours. With 1728 vertices that gives 18 bands, and band 5 is the one the flash
    /// checks read.
    /// </summary>
    static float Alpha(Mesh mesh, int ring) => mesh.colors.Skip(ring * 96).Take(96).Average(c => c.a);

    [Fact]
    public void FlightVapourGrowsWithSpeedFlashesOnceAndShowsArcsWhenCharged()
    {
        var plugin = TestHost.Start();
        var (body, flight, survivor) = Fly(plugin, "ROI_VapourBody");
        body.gameObject.AddComponent<FlightVaporEffect>();
        Engine.Step();
        var vapor = body.transform.Find("ROI_BodyCondensation").gameObject;
        var mesh = vapor.GetComponent<MeshFilter>().sharedMesh;
        var arcs = vapor.GetComponentsInChildren<LineRenderer>(true);
        Assert.Equal(4, arcs.Length);
        // 1728 vertices are 18 bands of 96, and 9792 indices are 3264 triangles.
        Assert.Equal(1728, mesh.vertexCount);
        Assert.Equal(9792, mesh.triangles.Length);
        Engine.Run(1f);
        Assert.True(vapor.activeSelf);
        Assert.All(arcs, a => Assert.False(a.enabled));
        // The condensation sits one unit above the body and 0.3 along the flight direction, within
        // a millimetre.
        Assert.True(Vector3.Distance(new Vector3(0, 1, 0.3f), vapor.transform.position - body.transform.position) < 1e-3f);
        float cruise = mesh.colors.Average(c => c.a);

        // Reaching maximum speed flashes the diamond band once; holding it does not flash again.
        flight.LabBoost = true;
        float peak = 0;
        // Tracks the brightest value band 5 reaches while accelerating to the 40 cap, so a
        // one-frame flash is not missed.
        for (int i = 0; i < 60; i++) { Engine.Step(); peak = Mathf.Max(peak, Alpha(mesh, 5)); }
        Assert.InRange(flight.Velocity.magnitude, 39.9f, 40.1f);
        Assert.True(mesh.colors.Average(c => c.a) > cruise);
        float held = 0;
        for (int i = 0; i < 60; i++) { Engine.Step(); held = Mathf.Max(held, Alpha(mesh, 5)); }
        // The flash must outshine the steady level by at least 30 %, which shows it fired once and
        // did not repeat while the speed was held.
        Assert.True(peak > held * 1.3f);
        // Below 30 % of the top band it rearms.
        flight.LabBoost = false;
        Engine.Run(1f);
        flight.LabBoost = true;
        float again = 0;
        for (int i = 0; i < 60; i++) { Engine.Step(); again = Mathf.Max(again, Alpha(mesh, 5)); }
        // After slowing for a second and boosting again, the flash fires a second time.
        Assert.True(again > held * 1.3f);

        survivor.Ready = true;
        Engine.Run(0.5f);
        Assert.All(arcs, a => Assert.True(a.enabled && a.positionCount == 9));
        // Each arc has nine points. The first sits about 0.22 from the vapour origin and the last
        // trails 2.7 units behind it.
        Assert.InRange(arcs[0].GetPosition(0).magnitude, 0.21f, 0.23f);
        Assert.InRange(arcs[0].GetPosition(8).z, -2.71f, -2.69f);

        // A zero direction stops the flight, and within a second the condensation object turns
        // itself off.
        flight.LabDirection = Vector3.zero;
        Engine.Run(1f);
        Assert.False(vapor.activeSelf);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void SonicBoomRingsExpandFadeAndVanish()
    {
        var plugin = TestHost.Start();
        // The zero direction argument still yields a ring facing world forward, as the angle check
        // shows.
        SonicBoomEffect.Spawn(new Vector3(1, 2, 3), Vector3.zero);
        var boom = UnityEngine.Object.FindObjectsOfType<SonicBoomEffect>().Single();
        Assert.True(Vector3.Angle(Vector3.forward, boom.transform.forward) < 0.1f);
        var rings = boom.GetComponentsInChildren<LineRenderer>(true);
        // After one step only the first ring is drawn. The second comes in within the next 0.1 s,
        // set 0.35 behind along the ring's own z axis.
        Engine.Step();
        Assert.True(rings[0].enabled);
        Assert.False(rings[1].enabled);
        float radius = rings[0].GetPosition(0).magnitude, alpha = rings[0].startColor.a;
        Assert.InRange(radius, 0.45f, 1f);
        Engine.Run(0.1f);
        Assert.True(rings[1].enabled);
        Assert.Equal(-0.35f, rings[1].GetPosition(3).z, 4);
        // Between these samples the first ring grows and its alpha drops.
        Assert.True(rings[0].GetPosition(0).magnitude > radius && rings[0].startColor.a < alpha);
        Engine.Run(0.32f);
        // By about half a second the first ring is off and the second has spread to a radius of 5
        // to 5.5.
        Assert.False(rings[0].enabled);
        Assert.InRange(rings[1].GetPosition(0).magnitude, 5f, 5.5f);
        Engine.Run(0.1f);
        Assert.True(boom);
        Engine.Run(0.05f);
        // The object still exists after another 0.1 s but is gone 0.05 s later, so it removes
        // itself at a fixed end time.
        Assert.False(boom);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void DistortionMaterialsWarpUntilShutdown()
    {
        var plugin = TestHost.Start();
        var material = DistortionMaterials.Create(0.6f);
        Assert.Equal("HGDistortion", material.shader.name);
        Assert.Equal(0.6f, material.GetFloat("_Magnitude"));
        Assert.NotNull(material.GetTexture("_BumpMap"));
        TestHost.Stop(plugin);
        // Once the plugin stops, Create returns null, and the material made earlier no longer
        // holds a live mask texture.
        Assert.Null(DistortionMaterials.Create(0.6f));
        Assert.True(material.GetTexture("_MaskTex") == null);
    }

    [Fact]
    public void EnergyPlumesFollowSolesAndVelocity()
    {
        var plugin = TestHost.Start();
        // Flight starts but the zero direction keeps the body still, so the first checks see the
        // plumes at rest.
        var (body, flight, survivor) = Fly(plugin, "ROI_PlumeBody");
        flight.LabDirection = Vector3.zero;
        var armature = new GameObject("Armature").transform;
        armature.SetParent(body.transform, false);
        // Bones are looked up by these names. Foot.L and Foot.R sit at indices 3 and 4, which the
        // vertex weights below refer to.
        string[] names = { "Root", "Hand.L", "Hand.R", "Foot.L", "Foot.R", "Armature_l_Finger_02_01SHJnt" };
        var bones = names.Select(n => new GameObject(n).transform).ToArray();
        float[] xs = { 0, -0.5f, 0.5f, -0.2f, 0.2f, -0.6f }, ys = { 0, 1, 1, 0.1f, 0.1f, 0.8f };
        for (int i = 0; i < bones.Length; i++) { bones[i].SetParent(armature, false); bones[i].localPosition = new Vector3(xs[i], ys[i], 0); }
        BoneWeight w = new BoneWeight { boneIndex0 = 4, weight0 = 1 }, l = new BoneWeight { boneIndex0 = 3, weight0 = 1 };
        // Three vertices are weighted wholly to Foot.R and two to Foot.L, all at x of plus or
        // minus 0.2. The plume checks derive each foot's sole from these points.
        var data = new PrivateModelAsset.Data { BoneNames = names, Mesh = new Mesh { vertices = new[] { new Vector3(0.2f, 0, 0), new Vector3(0.2f, 0, 0.2f), new Vector3(0.2f, 0.1f, 0.1f), new Vector3(-0.2f, 0, 0), new Vector3(-0.2f, 0, 0.2f) }, boneWeights = new[] { w, w, w, l, l } } };
        var shader = Shader.Find("HGCloudRemap");
        var style = new EnergyVfxStyle { Core = new Material(shader), Ribbon = new Material(shader), Mote = new Material(shader), CoreTint = new Color(0, 1, 1, 1) };
        style.Primitives.LoadGeometry();
        new GameObject("Camera").AddComponent<Camera>().gameObject.AddComponent<SceneCamera>().transform.position = new Vector3(10, 30, 0);
        survivor.Vfx = new BoneEnergyVfx(body.transform, bones, data, style);
        var plumes = body.GetComponentsInChildren<EnergyFlightPlume>(true);
        Engine.Run(0.5f);
        Assert.All(plumes, p => Assert.True(p.gameObject.activeSelf));
        var sole = armature.TransformPoint(new Vector3(0.2f, 0, 0.1f));
        // The right-foot plume sits 0.07 below (0.2, 0, 0.1). That point lies on the lowest of
        // Foot.R's vertices and halfway along z between 0 and 0.2.
        Assert.True(Vector3.Distance(plumes[3].transform.position, sole + Vector3.down * 0.07f) < 1e-3f);
        Assert.True(Vector3.Distance(plumes[2].transform.position, armature.TransformPoint(new Vector3(-0.2f, 0, 0.1f)) + Vector3.down * 0.07f) < 1e-3f);
        // The first hand plume sits 0.07 below the point 70 % of the way from Hand.L to the finger
        // bone.
        Assert.True(Vector3.Distance(plumes[0].transform.position, Vector3.Lerp(bones[1].position, bones[5].position, 0.7f) + Vector3.down * 0.07f) < 1e-3f);
        Assert.True(Vector3.Angle(plumes[3].transform.forward, Vector3.down) < 1f);
        var block = new MaterialPropertyBlock();
        plumes[3].GetComponentsInChildren<MeshRenderer>()[2].GetPropertyBlock(block);
        // The third renderer of a plume carries the core tint with its alpha lowered from 1 to
        // 0.8.
        Assert.Equal(new Color(0, 1, 1, 0.8f), block.GetColor("_TintColor"));
        float rest = plumes[3].transform.localScale.z;

        flight.LabDirection = Vector3.forward;
        flight.LabBoost = true;
        // Boosted flight with both flags set should swing the plumes backward, stretch them, hide
        // the hand plumes and show the vortex.
        survivor.Busy = survivor.Ritual = true;
        Engine.Run(1.5f);
        Assert.True(Vector3.Angle(plumes[3].transform.forward, Vector3.back) < 1f);
        // At boosted speed the plume grows to more than 1.8 times its resting length.
        Assert.True(plumes[3].transform.localScale.z > rest * 1.8f);
        Assert.False(plumes[0].gameObject.activeSelf || plumes[1].gameObject.activeSelf);
        var vortex = body.transform.Find("EnergyVortex");
        Assert.True(vortex.gameObject.activeSelf);
        Assert.Equal(body.corePosition, vortex.position);
        // The vortex is centred on the body's core position and holds six line renderers and a
        // playing particle system.
        Assert.Equal(6, vortex.GetComponentsInChildren<LineRenderer>().Length);
        Assert.True(vortex.GetComponentInChildren<ParticleSystem>().isPlaying);
        survivor.Busy = false;
        Engine.Run(0.08f);
        // Hand plumes do not come back the moment Busy clears. They are still hidden after 0.08 s
        // and back by 0.28 s.
        Assert.False(plumes[0].gameObject.activeSelf);
        Engine.Run(0.2f);
        Assert.True(plumes[0].gameObject.activeSelf);

        var vfx = survivor.Vfx;
        // The survivor's LateUpdate is detached first, so it cannot re-show what Hide turns off.
        survivor.Vfx = null;
        vfx.Hide();
        Assert.DoesNotContain(plumes, p => p.gameObject.activeSelf);
        Assert.False(vortex.gameObject.activeSelf);
        vfx.Dispose();
        Engine.Step();
        // Dispose destroys the plumes and the vortex, and the check runs after a step because
        // Unity finishes object destruction at the end of the frame.
        Assert.DoesNotContain(plumes, p => p);
        Assert.False(vortex);
        TestHost.Stop(plugin);
    }

    /// <summary>
    /// Shared layer fields: unit scale, identity rotation written as w 1 with the other parts left
    /// out, and active.
    /// </summary>
    const string One = "\"scale\":{\"x\":1,\"y\":1,\"z\":1},\"rotation\":{\"w\":1},\"active\":true";

    /// <summary>
    /// Writes a small effect folder and returns its path. It holds a valid 2x2 texture, a file that
    /// is not a PNG, a one-triangle mesh, a three-layer Burst, and two broken effects. Burst's
    /// layers chain by parent index, Root then Sparks then Ring. BasicBad points at the bad
    /// texture, and Loop's only layer names itself as its parent.
    /// </summary>
    static string Library()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestHost.Root, "gtg")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "spark.png"), TestHost.Png(2, 2, 255, 128, 0, 255));
        File.WriteAllText(Path.Combine(folder, "bad.png"), "not a png");
        File.WriteAllText(Path.Combine(folder, "ring.json"), """{"vertices":[{"x":0},{"x":1},{"y":1}],"uv":[{},{"x":1},{"y":1}],"triangles":[0,2,1]}""");
        File.WriteAllText(Path.Combine(folder, "Burst.json"), "{\"layers\":[{\"name\":\"Root\",\"parent\":-1," + One + "}," +
            "{\"name\":\"Sparks\",\"parent\":0," + One + ",\"particles\":true,\"texture\":\"spark.png\",\"duration\":9,\"maxParticles\":50," +
            "\"life\":{\"mode\":3,\"minimum\":0.5,\"maximum\":1},\"speed\":{\"maximum\":0},\"size\":{\"mode\":1,\"maximum\":2,\"maxKeys\":[{\"time\":0,\"value\":0.5}]}," +
            "\"color\":{\"mode\":2,\"minimum\":{\"r\":1,\"a\":1},\"maximum\":{\"g\":1,\"a\":1}},\"rate\":{\"maximum\":50}," +
            "\"bursts\":[{\"time\":0,\"count\":{\"maximum\":30.6}},{\"time\":7,\"count\":{\"maximum\":3}}]," +
            "\"shape\":true,\"shapeType\":0,\"radius\":0.5,\"shapeScale\":{\"x\":1,\"y\":1,\"z\":1},\"tiles\":4,\"colorOverLife\":true," +
            "\"colorGradient\":{\"mode\":1,\"maxGradient\":{\"colors\":[{\"color\":{\"b\":1},\"time\":0}],\"alphas\":[{\"alpha\":0.5,\"time\":1}]}}}," +
            "{\"name\":\"Ring\",\"parent\":1," + One + ",\"staticMesh\":true,\"mesh\":\"ring.json\",\"additive\":true}]}");
        File.WriteAllText(Path.Combine(folder, "BasicBad.json"), "{\"layers\":[{\"name\":\"A\",\"parent\":-1," + One + ",\"particles\":true,\"texture\":\"bad.png\"}]}");
        File.WriteAllText(Path.Combine(folder, "Loop.json"), "{\"layers\":[{\"name\":\"A\",\"parent\":0," + One + "}]}");
        return folder;
    }

    [Fact]
    public void GtgLibrarySpawnsLayeredParticlesAndReleasesThem()
    {
        var plugin = TestHost.Start();
        var library = new GtgEffectLibrary(Library(), Shader.Find("HGCloudRemap"));
        var parent = new GameObject("Parent").transform;
        // Spawned at uniform scale 2 under a parent, so the checks read local scale as 2.
        var fx = library.Spawn("Burst", parent, new Vector3(0, 2, 0), Quaternion.identity, 2);
        Assert.Equal(parent, fx.transform.parent);
        Assert.Equal(Vector3.one * 2, fx.transform.localScale);
        var sparks = fx.transform.Find("Root/Sparks").GetComponent<ParticleSystem>();
        var main = sparks.main;
        // Burst asks for a 9 s duration and 50 particles, but the system reports 6 and 32.
        Assert.Equal(6f, main.duration);
        Assert.Equal(32, main.maxParticles);
        Assert.Equal((0.5f, 1f), (main.startLifetime.constantMin, main.startLifetime.constantMax));
        Assert.Equal(ParticleSystemCurveMode.Curve, main.startSize.mode);
        // Size is the key value 0.5 times the maximum 2, which evaluates to 1.
        Assert.Equal(1f, main.startSize.Evaluate(0, 0));
        Assert.Equal(ParticleSystemGradientMode.TwoColors, main.startColor.mode);
        // The requested rate of 50 comes out as 30.
        Assert.Equal(30f, sparks.emission.rateOverTimeMultiplier);
        Assert.Equal(1, sparks.emission.burstCount);
        // Only one burst remains, with 24 particles where 30.6 was asked. The other was timed at
        // 7, beyond the 6 s duration.
        Assert.Equal(24f, sparks.emission.GetBurst(0).count.constant);
        Assert.Equal(ParticleSystemShapeType.Sphere, sparks.shape.shapeType);
        Assert.Equal(4, sparks.textureSheetAnimation.numTilesX);
        Assert.Equal(new Color(0, 0, 1, 0.5f), sparks.colorOverLifetime.color.gradient.Evaluate(1));
        var material = sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        var texture = (Texture2D)material.GetTexture("_MainTex");
        Assert.Equal(new Color(1, 128 / 255f, 0, 1), texture.GetPixel(1, 1));
        // Plain layers blend with one minus source alpha. Ring is marked additive, so it uses One
        // instead, and with no texture it falls back to white.
        Assert.Equal((int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha, material.GetInt("_DstBlend"));
        var ring = fx.transform.Find("Root/Sparks/Ring");
        Assert.Equal(3, ring.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        var ringMaterial = ring.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal((int)UnityEngine.Rendering.BlendMode.One, ringMaterial.GetInt("_DstBlend"));
        Assert.Equal(Texture2D.whiteTexture, ringMaterial.GetTexture("_MainTex"));
        Engine.Step();
        Assert.True(sparks.isPlaying);
        // After a single step the count equals the first burst's 24.
        Assert.Equal(24, sparks.particleCount);
        var copy = library.Spawn("Burst", null, Vector3.zero, Quaternion.identity);
        // A second spawn shares the cached material and does not build a new one.
        Assert.Same(material, copy.GetComponentInChildren<ParticleSystemRenderer>().sharedMaterial);

        // An unknown name returns null. The unreadable texture and the self-parented layer each
        // throw InvalidDataException.
        Assert.Null(library.Spawn("Missing", null, Vector3.zero, Quaternion.identity));
        Assert.Throws<InvalidDataException>(() => library.Spawn("BasicBad", null, Vector3.zero, Quaternion.identity));
        Assert.Throws<InvalidDataException>(() => library.Spawn("Loop", null, Vector3.zero, Quaternion.identity));
        library.Dispose();
        Engine.Step();
        // After disposal and a step, the cached material, texture and mesh have all been
        // destroyed.
        Assert.False(material);
        Assert.False(texture);
        Assert.False(ring.GetComponent<MeshFilter>().sharedMesh);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void GtgTerrainPiecesSnapToTheGroundWithinTheRayBudget()
    {
        var plugin = TestHost.Start();
        // A box whose top face lies at world height 0 and which sits on the world layer the
        // terrain rays hit.
        var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
        ground.AddComponent<BoxCollider>().size = new Vector3(100, 1, 100);
        ground.transform.position = new Vector3(0, -0.5f, 0);
        var library = new GtgEffectLibrary(Library(), Shader.Find("HGCloudRemap"));
        var fx = library.Spawn("Burst", null, new Vector3(0, 2, 0), Quaternion.identity);
        var sparks = fx.transform.Find("Root/Sparks").gameObject;
        sparks.AddComponent<GtgTerrainParticles>();
        var decal = sparks.AddComponent<GtgTerrainDecal>();
        decal.Primary = true;
        // The same effect spawned nine units up, used to show that a decal too far above the
        // ground stays hidden.
        var high = library.Spawn("Burst", null, new Vector3(0, 9, 0), Quaternion.identity).transform.Find("Root/Sparks").gameObject.AddComponent<GtgTerrainDecal>();
        high.Primary = true;
        var piece = new GameObject("Cylinder_cell1");
        piece.AddComponent<MeshRenderer>();
        piece.transform.SetParent(fx.transform, false);
        var clip = new AnimationClip { name = "Rise", wrapMode = WrapMode.Loop };
        // The animation holds the piece at local height 1 every frame.
        clip.SetCurve("Cylinder_cell1", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, 1, 1, 1));
        var animation = fx.AddComponent<Animation>();
        animation.AddClip(clip, "Rise");
        animation.Play("Rise");
        fx.AddComponent<GtgTerrainFragments>();
        Engine.Run(0.1f);

        var particles = new ParticleSystem.Particle[64];
        int count = sparks.GetComponent<ParticleSystem>().GetParticles(particles);
        Assert.InRange(count, 24, 32);
        // Particle heights here are local to the system at height 2, so -1.85 puts every particle
        // 0.15 above the ground.
        Assert.All(particles.Take(count), p => Assert.Equal(0.15f - 2, p.position.y, 3));
        Assert.True(decal.GetComponent<MeshRenderer>().enabled);
        var mesh = decal.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(384, mesh.triangles.Length);
        // The decal has 128 triangles, and every vertex lies 0.055 above the ground in the same
        // local space.
        Assert.All(mesh.vertices, v => Assert.Equal(0.055f - 2, v.y, 3));
        Assert.False(high.GetComponent<MeshRenderer>().enabled);
        // The piece ends at world height 1 and not at 3 (2 + 1), so its animated height is
        // measured from the ground.
        Assert.Equal(1f, piece.transform.position.y, 3);

        library.Dispose();
        // All terrain users are destroyed first so none of them spends rays in the frames that
        // follow.
        UnityEngine.Object.Destroy(fx);
        UnityEngine.Object.Destroy(high.transform.root.gameObject);
        Engine.Step();
        // 512 rays succeed within one frame and the 513th is refused. After a step the budget is
        // back, and a ray from the origin reports a hit at the ground's top face.
        for (int i = 0; i < 512; i++) Assert.True(GtgTerrainBudget.Ray(Vector3.zero, out _));
        Assert.False(GtgTerrainBudget.Ray(Vector3.zero, out _));
        Engine.Step();
        Assert.True(GtgTerrainBudget.Ray(Vector3.zero, out var hit));
        Assert.Equal(0f, hit.point.y, 3);
        TestHost.Stop(plugin);
    }
}
