/*
 * Loads effects described by JSON files in one folder and turns each into a hidden template
 * object, which is then cloned for every spawn. Spawn builds a template on first use through
 * Build. Build parses the layers into a parent-ordered transform tree and attaches particle
 * systems and static meshes through Particle, Mesh, Texture and Material. Textures and meshes are
 * cached by file name and shared by all templates. Templates live under an inactive storage object
 * that survives scene loads. Dispose destroys the storage, its materials and the cached assets.
 */
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiskOfInvincible.Visuals.GtgVfx
{
    public sealed class GtgEffectLibrary
    {
        /// <summary>
        /// Directory that every effect, texture and mesh file name is combined with.
        /// </summary>
        private readonly string folder;
        private readonly Shader shader;
        /// <summary>
        /// Inactive and kept across scene loads, so templates parented here stay inactive in the
        /// hierarchy and their particle systems do not run until cloned out.
        /// </summary>
        private readonly GameObject storage;
        /// <summary>
        /// Keyed by effect id; an entry is stored only after Build returns, so a failed build is
        /// retried on the next Spawn.
        /// </summary>
        private readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by file name relative to the folder; the built-in white texture is never stored
        /// here.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        public GtgEffectLibrary(string path, Shader particleShader)
        {
            folder = path;
            shader = particleShader;
            storage = new GameObject("ROI_PrivateGtgEffectTemplates");
            storage.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(storage);
        }

        /// <summary>
        /// Returns null when the id has no JSON file; the existence check runs on every call, even
        /// for cached templates. Scale replaces the clone's local scale uniformly, and because
        /// particle scaling mode is Hierarchy the particles follow it.
        /// </summary>
        public GameObject Spawn(string id, Transform parent, Vector3 position, Quaternion rotation, float scale = 1f)
        {
            if (!Core.AssetFiles.Exists(Path.Combine(folder, id + ".json"))) return null;
            // Exceptions from parsing, texture loading or hierarchy checks propagate to the
            // caller.
            if (!templates.TryGetValue(id, out GameObject template)) templates[id] = template = Build(id);
            GameObject instance = UnityEngine.Object.Instantiate(template, position, rotation, parent);
            instance.transform.localScale = Vector3.one * scale;
            instance.SetActive(true);
            // Particle turns playOnAwake off, so the clone's systems only start here, cleared and
            // replayed from time zero.
            GtgVfxRuntime.Restart(instance);
            return instance;
        }

        /// <summary>
        /// The types below mirror the JSON layout read by JsonUtility; fields left out of the JSON
        /// keep default values.
        /// </summary>
        [Serializable] private sealed class Key { public float time; public float value; public float inTangent; public float outTangent; }
        /// <summary>
        /// mode selects the MinMaxCurve variant in ToMinMaxCurve; minKeys and maxKeys are only read
        /// for curve modes.
        /// </summary>
        [Serializable] private sealed class Curve { public int mode; public float maximum; public float minimum; public Key[] maxKeys; public Key[] minKeys; }
        [Serializable] private sealed class ColorKey { public Color color; public float time; }
        [Serializable] private sealed class AlphaKey { public float alpha; public float time; }
        [Serializable] private sealed class GradientKeys { public ColorKey[] colors; public AlphaKey[] alphas; }
        [Serializable] private sealed class Colors { public int mode; public Color maximum; public Color minimum; public GradientKeys maxGradient; public GradientKeys minGradient; }
        [Serializable] private sealed class Burst { public float time; public Curve count; }
        /// <summary>
        /// One node of the effect tree; parent is -1 for the root or the index of an earlier layer.
        /// </summary>
        [Serializable] private sealed class Layer
        {
            public string name, texture, mesh;
            public bool active, particles, staticMesh, additive, size3D, rotation3D, loop, shape, sizeOverLife, colorOverLife, velocityEnabled, velocitySpace;
            /// <summary>
            /// renderMode, alignment and shapeType are cast directly to Unity enums. space 0 means
            /// local and any other value means world. tiles above 1 enables a one-row texture
            /// sheet.
            /// </summary>
            public int parent, renderMode, alignment, maxParticles, space, tiles, shapeType;
            public Vector3 position, scale, shapePosition, shapeRotation, shapeScale;
            public Quaternion rotation;
            public Color tint;
            public float duration, velocityScale, lengthScale, radius, angle;
            public Curve life, speed, size, sizeY, sizeZ, rotationX, rotationY, rotationZ, rate, rateDistance, sizeCurve, frame, startFrame, velocityX, velocityY, velocityZ;
            public Colors color, colorGradient;
            public Burst[] bursts;
        }
        [Serializable] private sealed class Effect { public Layer[] layers; }
        [Serializable] private sealed class MeshData { public Vector3[] vertices; public Vector2[] uv; public int[] triangles; }

        /// <summary>
        /// Null or empty keys give a flat curve of value 1 over 0..1, so the curve multiplier acts
        /// as a plain constant.
        /// </summary>
        private static AnimationCurve Keys(Key[] keys)
        {
            if (keys == null || keys.Length == 0) return AnimationCurve.Linear(0f, 1f, 1f, 1f);
            Keyframe[] frames = new Keyframe[keys.Length];
            for (int i = 0; i < keys.Length; i++) frames[i] = new Keyframe(keys[i].time, keys[i].value, keys[i].inTangent, keys[i].outTangent);
            return new AnimationCurve(frames);
        }

        /// <summary>
        /// Null gives constant 0, so a missing rate emits nothing. Mode 1 is one curve scaled by
        /// maximum, mode 2 is random between the minKeys and maxKeys curves scaled by maximum, and
        /// mode 3 is random between two constants (min 1, max 2 gives 1..2). Any other mode is the
        /// constant maximum.
        /// </summary>
        private static ParticleSystem.MinMaxCurve ToMinMaxCurve(Curve c)
        {
            if (c == null) return new ParticleSystem.MinMaxCurve(0f);
            if (c.mode == 1) return new ParticleSystem.MinMaxCurve(c.maximum, Keys(c.maxKeys));
            if (c.mode == 2) return new ParticleSystem.MinMaxCurve(c.maximum, Keys(c.minKeys), Keys(c.maxKeys));
            if (c.mode == 3) return new ParticleSystem.MinMaxCurve(c.minimum, c.maximum);
            return new ParticleSystem.MinMaxCurve(c.maximum);
        }

        /// <summary>
        /// A missing key array on either side yields a default Gradient instead of a partial one.
        /// </summary>
        private static Gradient ToGradient(GradientKeys k)
        {
            Gradient g = new Gradient();
            if (k == null || k.colors == null || k.alphas == null) return g;
            GradientColorKey[] colorKeys = new GradientColorKey[k.colors.Length];
            GradientAlphaKey[] alphaKeys = new GradientAlphaKey[k.alphas.Length];
            for (int i = 0; i < colorKeys.Length; i++) colorKeys[i] = new GradientColorKey(k.colors[i].color, k.colors[i].time);
            for (int i = 0; i < alphaKeys.Length; i++) alphaKeys[i] = new GradientAlphaKey(k.alphas[i].alpha, k.alphas[i].time);
            g.SetKeys(colorKeys, alphaKeys);
            return g;
        }

        /// <summary>
        /// Null gives white. Mode 1 is the max gradient, mode 2 is random between two colors, mode
        /// 3 is random between two gradients, and any other mode is the constant maximum color.
        /// </summary>
        private static ParticleSystem.MinMaxGradient ToMinMaxGradient(Colors c)
        {
            if (c == null) return new ParticleSystem.MinMaxGradient(Color.white);
            if (c.mode == 1) return new ParticleSystem.MinMaxGradient(ToGradient(c.maxGradient));
            if (c.mode == 2) return new ParticleSystem.MinMaxGradient(c.minimum, c.maximum);
            if (c.mode == 3) return new ParticleSystem.MinMaxGradient(ToGradient(c.minGradient), ToGradient(c.maxGradient));
            return new ParticleSystem.MinMaxGradient(c.maximum);
        }

        /// <summary>
        /// Empty names map to the shared white texture. Other names are decoded from file bytes
        /// into a 2x2 placeholder, which LoadImage resizes to the image.
        /// </summary>
        private Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return Texture2D.whiteTexture;
            if (textures.TryGetValue(file, out Texture2D existing)) return existing;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // On a decode failure the placeholder is destroyed before throwing, so nothing
            // half-loaded is cached.
            if (!ImageConversion.LoadImage(t, Core.AssetFiles.ReadAllBytes(Path.Combine(folder, file)))) { Object.Destroy(t); throw new InvalidDataException("Invalid GTG texture: " + file); }
            textures[file] = t;
            return t;
        }

        /// <summary>
        /// Returns null for an empty name. "builtin_quad" is a unit quad in the XY plane centred on
        /// the origin; any other name is read as MeshData JSON. Both kinds are cached.
        /// </summary>
        private Mesh Mesh(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (meshes.TryGetValue(file, out Mesh existing)) return existing;
            Mesh m = new Mesh { name = file };
            if (file == "builtin_quad")
            {
                m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
                m.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                // Two triangles sharing the 0-2 diagonal.
                m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            }
            else
            {
                MeshData d = JsonUtility.FromJson<MeshData>(Core.AssetFiles.ReadAllText(Path.Combine(folder, file)));
                m.vertices = d.vertices;
                m.uv = d.uv;
                m.triangles = d.triangles;
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            meshes[file] = m;
            return m;
        }

        /// <summary>
        /// Makes a new material on every call, one per renderer; DestroyMaterials finds and
        /// destroys these later.
        /// </summary>
        private Material Material(Layer layer) => GtgVfxRuntime.MaskMaterial(shader, Texture(layer.texture), layer.tint, layer.additive, "ROI_GTG_" + layer.name);

        /// <summary>
        /// Root is parented to storage at once, so the catch block can remove everything built so
        /// far by destroying root alone.
        /// </summary>
        private GameObject Build(string id)
        {
            Effect effect = JsonUtility.FromJson<Effect>(Core.AssetFiles.ReadAllText(Path.Combine(folder, id + ".json")));
            GameObject root = new GameObject("GTG_" + id);
            root.transform.SetParent(storage.transform, false);
            // Indexed like the layers, so a layer's parent index looks up the transform built for
            // it.
            Transform[] children = new Transform[effect.layers.Length];
            try
            {
                for (int index = 0; index < children.Length; index++)
                {
                    Layer l = effect.layers[index];
                    // Parent must be -1 or an earlier index, so children[l.parent] already exists.
                    // Layer 2 with parent 1 passes; parent 2 or 3 throws.
                    if (l.parent >= index || l.parent < -1) throw new InvalidDataException("GTG hierarchy is not parent ordered.");
                    GameObject go = new GameObject(l.name);
                    children[index] = go.transform;
                    // worldPositionStays is false, so the position, rotation and scale below are
                    // relative to the parent.
                    children[index].SetParent(l.parent < 0 ? root.transform : children[l.parent], false);
                    children[index].localPosition = l.position;
                    children[index].localRotation = l.rotation;
                    children[index].localScale = l.scale;
                    go.SetActive(l.active);
                    // Layers rendered as None, and layers with neither a texture nor a mesh, get no
                    // particle system.
                    if (l.particles && (ParticleSystemRenderMode)l.renderMode != ParticleSystemRenderMode.None && (!string.IsNullOrEmpty(l.texture) || !string.IsNullOrEmpty(l.mesh))) Particle(go, l, id);
                    if (l.staticMesh)
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = Mesh(l.mesh);
                        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = Material(l);
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
            }
            catch
            {
                // A failed build leaves no partial template or material behind, so a retried Spawn
                // does not pile them up under the storage.
                DestroyMaterials(root);
                Object.Destroy(root);
                throw;
            }
            return root;
        }

        /// <summary>
        /// Converts one layer's settings into ParticleSystem modules and a renderer set up with a
        /// material from Material.
        /// </summary>
        private void Particle(GameObject go, Layer l, string id)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity rejects duration changes on a playing system, so the new system is stopped and
            // cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = l.loop;
            // Out-of-range durations are pulled in: 0 becomes 0.05 and 10 becomes 6.
            main.duration = Mathf.Clamp(l.duration, .05f, 6f);
            main.startLifetime = ToMinMaxCurve(l.life);
            main.startSpeed = ToMinMaxCurve(l.speed);
            main.startSize3D = l.size3D;
            if (l.size3D) { main.startSizeX = ToMinMaxCurve(l.size); main.startSizeY = ToMinMaxCurve(l.sizeY); main.startSizeZ = ToMinMaxCurve(l.sizeZ); }
            else main.startSize = ToMinMaxCurve(l.size);
            main.startRotation3D = l.rotation3D;
            if (l.rotation3D) { main.startRotationX = ToMinMaxCurve(l.rotationX); main.startRotationY = ToMinMaxCurve(l.rotationY); main.startRotationZ = ToMinMaxCurve(l.rotationZ); }
            else main.startRotation = ToMinMaxCurve(l.rotationZ);
            main.startColor = ToMinMaxGradient(l.color);
            // Ids starting with "Basic" are capped at 12 particles and others at 32; zero or
            // negative counts become 1. For example, 100 on "BasicHit" gives 12.
            main.maxParticles = Mathf.Clamp(l.maxParticles, 1, id.StartsWith("Basic", StringComparison.Ordinal) ? 12 : 32);
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpace = l.space == 0 ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = ToMinMaxCurve(l.rate);
            // The multiplier scales the whole rate curve, so a constant 50 becomes 30 while a rate
            // of 10 stays 10.
            emission.rateOverTimeMultiplier = Mathf.Min(emission.rateOverTimeMultiplier, 30f);
            emission.rateOverDistance = ToMinMaxCurve(l.rateDistance);
            // Only bursts timed within the clamped duration are kept. Each count is the rounded
            // maximum clamped to 1..24, so 40.6 gives 24 and 0 gives 1. The minimum and the curve
            // mode are ignored.
            if (l.bursts != null)
            {
                List<ParticleSystem.Burst> bursts = new List<ParticleSystem.Burst>();
                foreach (Burst burst in l.bursts)
                    if (burst.time <= main.duration)
                        bursts.Add(new ParticleSystem.Burst(burst.time, (short)Mathf.Clamp(Mathf.RoundToInt(burst.count.maximum), 1, 24)));
                emission.SetBursts(bursts.ToArray());
            }

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = l.shape;
            if (l.shape)
            {
                shape.shapeType = (ParticleSystemShapeType)l.shapeType;
                shape.radius = l.radius;
                shape.angle = l.angle;
                shape.position = l.shapePosition;
                shape.rotation = l.shapeRotation;
                shape.scale = l.shapeScale;
            }
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = l.sizeOverLife;
            if (l.sizeOverLife) sizeOverLifetime.size = ToMinMaxCurve(l.sizeCurve);
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = l.colorOverLife;
            if (l.colorOverLife) color.color = ToMinMaxGradient(l.colorGradient);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = l.velocityEnabled;
            if (l.velocityEnabled)
            {
                vel.x = ToMinMaxCurve(l.velocityX); vel.y = ToMinMaxCurve(l.velocityY); vel.z = ToMinMaxCurve(l.velocityZ);
                vel.space = l.velocitySpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            }
            // Frames are laid out as a single horizontal strip of l.tiles columns.
            if (l.tiles > 1)
            {
                ParticleSystem.TextureSheetAnimationModule tex = ps.textureSheetAnimation;
                tex.enabled = true;
                tex.numTilesX = l.tiles;
                tex.numTilesY = 1;
                tex.frameOverTime = ToMinMaxCurve(l.frame);
                tex.startFrame = ToMinMaxCurve(l.startFrame);
            }
            // Unity adds this renderer together with the ParticleSystem.
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = Material(l);
            renderer.renderMode = (ParticleSystemRenderMode)l.renderMode;
            renderer.alignment = (ParticleSystemRenderSpace)l.alignment;
            renderer.velocityScale = l.velocityScale;
            renderer.lengthScale = l.lengthScale;
            // A mesh is only fetched for Mesh render mode, where an empty name leaves it null.
            if (renderer.renderMode == ParticleSystemRenderMode.Mesh) renderer.mesh = Mesh(l.mesh);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Materials are destroyed first while their renderers can still be found. Then cached
        /// textures, meshes and the storage with every template are destroyed. Object.Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        public void Dispose()
        {
            DestroyMaterials(storage);
            foreach (Texture2D texture in textures.Values) Object.Destroy(texture);
            foreach (Mesh mesh in meshes.Values) Object.Destroy(mesh);
            Object.Destroy(storage);
        }

        /// <summary>
        /// Includes inactive children, since everything under storage is inactive. Uses
        /// sharedMaterial so no per-renderer copy is created just to destroy it.
        /// </summary>
        private static void DestroyMaterials(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                if (renderer.sharedMaterial) Object.Destroy(renderer.sharedMaterial);
        }
    }
}
