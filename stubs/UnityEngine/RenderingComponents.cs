// Stand-in for Unity's renderer components and camera (not Unity's code): renderers keep materials, property blocks
// and settings; skinned meshes bake by linear-blend skinning; cloth keeps its welded particles and settings; lines and
// trails keep their points (trails record the moving transform each frame); the camera projects with a perspective matrix.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    Material[] shared = Array.Empty<Material>();
    List<Material> instances = new();
    MaterialPropertyBlock block = new();

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

    public Material sharedMaterial
    {
        get => shared.Length > 0 ? shared[0] : null;
        set { if (shared.Length == 0) shared = new[] { value }; else shared[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

    // Reading material(s) gives this renderer its own copies, as Unity does; later reads return the same copies.
    public Material material { get => Instance(0); set => sharedMaterial = value; }
    public Material[] materials
    {
        get { for (int i = 0; i < shared.Length; i++) Instance(i); return (Material[])shared.Clone(); }
        set => sharedMaterials = value;
    }
    Material Instance(int slot)
    {
        if (slot >= shared.Length || !shared[slot]) return null;
        if (!instances.Contains(shared[slot]))
        {
            var copy = new Material(shared[slot]) { name = shared[slot].name + " (Instance)" };
            instances.Add(copy);
            shared[slot] = copy;
        }
        return shared[slot];
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties ?? new MaterialPropertyBlock());
    /// <summary>
    /// materialIndex is ignored in this stub, which keeps one block for the whole renderer, so a
    /// block set for any index replaces it for every material. Unity keeps a separate block for
    /// each material slot.
    /// </summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
    public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
    /// <summary>
    /// The index is ignored here too: the single renderer-wide block is copied out whatever slot is
    /// asked for.
    /// </summary>
    public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

    public Bounds bounds => WorldBounds();
    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);

    internal static Bounds Transformed(Bounds local, Matrix4x4 matrix)
    {
        Vector3 min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), max = -min;
        for (int i = 0; i < 8; i++)
        {
            var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var p = matrix.MultiplyPoint3x4(corner);
            min = Vector3.Min(min, p); max = Vector3.Max(max, p);
        }
        return new Bounds((min + max) * 0.5f, max - min);
    }
    internal static Bounds Enclosing(IEnumerable<Vector3> points, Vector3 fallback)
    {
        bool any = false;
        Vector3 min = default, max = default;
        foreach (var p in points) { if (!any) { min = max = p; any = true; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); } }
        return any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds(fallback, Vector3.zero);
    }

    internal override Component CloneComponent()
    {
        var copy = (Renderer)base.CloneComponent();
        copy.shared = (Material[])shared.Clone();
        copy.instances = new List<Material>();
        copy.block = new MaterialPropertyBlock();
        copy.block.CopyFrom(block);
        return copy;
    }
}

public sealed class MeshFilter : Component
{
    Mesh own;
    public Mesh sharedMesh { get; set; }
    // Reading mesh gives this filter its own copy of the shared mesh, as Unity does.
    public Mesh mesh
    {
        get
        {
            if (!sharedMesh) return null;
            if (sharedMesh != own) { own = (Mesh)Instantiate((Object)sharedMesh); own.name = sharedMesh.name + " Instance"; sharedMesh = own; }
            return own;
        }
        set => sharedMesh = value;
    }
}

public class MeshRenderer : Renderer
{
    internal override Bounds WorldBounds()
    {
        var filter = GetComponent<MeshFilter>();
        return filter && filter.sharedMesh ? Transformed(filter.sharedMesh.bounds, transform.localToWorldMatrix) : base.WorldBounds();
    }
}

public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

public class SkinnedMeshRenderer : Renderer
{
    Mesh mesh;
    Transform[] boneArray = Array.Empty<Transform>();

    public Mesh sharedMesh
    {
        get => mesh;
        set { mesh = value; if (value) localBounds = value.bounds; }
    }
    public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
    public Bounds localBounds { get; set; }
    public SkinQuality quality { get; set; }

    internal override Bounds WorldBounds() => Transformed(localBounds, (rootBone ? rootBone : transform).localToWorldMatrix);

    public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
    // Linear-blend skinning: each vertex moves by its weighted bones' (renderer space <- bone <- bind pose) matrices.
    public void BakeMesh(Mesh mesh, bool useScale)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (!this.mesh) return;
        var source = this.mesh;
        var vertices = source.vertices; var normals = source.normals; var weights = source.boneWeights; var bind = source.bindposes;
        var toRenderer = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        if (weights.Length == vertices.Length && boneArray.Length > 0)
        {
            var skin = new Matrix4x4?[boneArray.Length];
            for (int b = 0; b < boneArray.Length; b++)
                if (boneArray[b] && b < bind.Length) skin[b] = toRenderer * boneArray[b].localToWorldMatrix * bind[b];
            for (int i = 0; i < vertices.Length; i++)
            {
                var w = weights[i];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                float total = 0f;
                void Add(int bone, float amount)
                {
                    if (amount <= 0f || bone < 0 || bone >= skin.Length || skin[bone] == null) return;
                    var m = skin[bone].Value;
                    p += m.MultiplyPoint3x4(vertices[i]) * amount;
                    if (normals.Length > 0) n += m.MultiplyVector(normals[i]) * amount;
                    total += amount;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                if (total > 0f) { vertices[i] = p / total; if (normals.Length > 0) normals[i] = n.normalized; }
            }
        }
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = source.uv;
        mesh.colors = source.colors;
        mesh.subMeshCount = source.subMeshCount;
        for (int s = 0; s < source.subMeshCount; s++) mesh.SetIndices(source.GetIndices(s), source.GetTopology(s), s, false);
        mesh.RecalculateBounds();
    }

    internal override Component CloneComponent()
    {
        var copy = (SkinnedMeshRenderer)base.CloneComponent();
        copy.boneArray = (Transform[])boneArray.Clone();
        return copy;
    }
}

public struct ClothSkinningCoefficient
{
    public float maxDistance;
    public float collisionSphereDistance;
}

public struct ClothSphereColliderPair
{
    public SphereCollider first { get; set; }
    public SphereCollider second { get; set; }
    public ClothSphereColliderPair(SphereCollider a) { first = a; second = null; }
    public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
}

// Particles are the distinct positions of the skinned renderer's shared mesh (equal positions welded), in mesh space.
// The stand-in does not simulate: it keeps what it is given.
[RequireComponent(typeof(SkinnedMeshRenderer))]
public sealed class Cloth : Component
{
    Mesh source;
    Vector3[] particles = Array.Empty<Vector3>();
    Vector3[] particleNormals = Array.Empty<Vector3>();
    ClothSkinningCoefficient[] coefficientArray = Array.Empty<ClothSkinningCoefficient>();
    CapsuleCollider[] capsules = Array.Empty<CapsuleCollider>();
    ClothSphereColliderPair[] spheres = Array.Empty<ClothSphereColliderPair>();
    List<uint> virtualIndices = new();
    List<Vector3> virtualWeights = new();

    public bool enabled { get; set; } = true;
    public float stretchingStiffness { get; set; } = 1f;
    public float bendingStiffness { get; set; }
    public float damping { get; set; }
    public float friction { get; set; } = 0.5f;
    public bool useGravity { get; set; } = true;
    public bool useTethers { get; set; } = true;
    public float worldVelocityScale { get; set; } = 0.5f;
    public float worldAccelerationScale { get; set; } = 1f;
    public bool enableContinuousCollision { get; set; } = true;
    public float clothSolverFrequency { get; set; } = 120f;
    public float useVirtualParticles { get; set; } = 1f;
    public Vector3 externalAcceleration { get; set; }
    // Stand-in only: how many times ClearTransformMotion was called.
    public int ClearTransformMotionCount { get; private set; }

    void Sync()
    {
        var renderer = GetComponent<SkinnedMeshRenderer>();
        var mesh = renderer ? renderer.sharedMesh : null;
        if (ReferenceEquals(mesh, source) && (mesh || particles.Length == 0)) return;
        source = mesh;
        var positions = mesh ? mesh.vertices : Array.Empty<Vector3>();
        var normals = mesh ? mesh.normals : Array.Empty<Vector3>();
        var index = new Dictionary<Vector3, int>();
        var welded = new List<Vector3>();
        var normalSums = new List<Vector3>();
        for (int i = 0; i < positions.Length; i++)
        {
            if (!index.TryGetValue(positions[i], out var p)) { index[positions[i]] = p = welded.Count; welded.Add(positions[i]); normalSums.Add(Vector3.zero); }
            if (normals.Length == positions.Length) normalSums[p] += normals[i];
        }
        particles = welded.ToArray();
        particleNormals = normalSums.Select(n => n.normalized).ToArray();
        coefficientArray = Enumerable.Repeat(new ClothSkinningCoefficient { maxDistance = float.MaxValue, collisionSphereDistance = 0f }, particles.Length).ToArray();
    }

    public Vector3[] vertices { get { Sync(); return (Vector3[])particles.Clone(); } }
    public Vector3[] normals { get { Sync(); return (Vector3[])particleNormals.Clone(); } }
    public ClothSkinningCoefficient[] coefficients
    {
        get { Sync(); return (ClothSkinningCoefficient[])coefficientArray.Clone(); }
        set
        {
            Sync();
            if (value == null || value.Length != particles.Length) { Debug.LogError("Number of coefficients must match number of vertices!"); return; }
            coefficientArray = (ClothSkinningCoefficient[])value.Clone();
        }
    }
    public CapsuleCollider[] capsuleColliders { get => (CapsuleCollider[])capsules.Clone(); set => capsules = (CapsuleCollider[])(value ?? Array.Empty<CapsuleCollider>()).Clone(); }
    public ClothSphereColliderPair[] sphereColliders { get => (ClothSphereColliderPair[])spheres.Clone(); set => spheres = (ClothSphereColliderPair[])(value ?? Array.Empty<ClothSphereColliderPair>()).Clone(); }

    public void ClearTransformMotion() => ClearTransformMotionCount++;

    public void SetVirtualParticleIndices(List<uint> indicesIn)
    {
        if (indicesIn == null || indicesIn.Count % 4 != 0) { Debug.LogError("Virtual particle indices must come in groups of four."); return; }
        virtualIndices = new List<uint>(indicesIn);
    }
    public void GetVirtualParticleIndices(List<uint> indicesOutList) { indicesOutList.Clear(); indicesOutList.AddRange(virtualIndices); }
    public void SetVirtualParticleWeights(List<Vector3> weights) => virtualWeights = new List<Vector3>(weights ?? new List<Vector3>());

    internal override Component CloneComponent()
    {
        var copy = (Cloth)base.CloneComponent();
        copy.particles = (Vector3[])particles.Clone();
        copy.particleNormals = (Vector3[])particleNormals.Clone();
        copy.coefficientArray = (ClothSkinningCoefficient[])coefficientArray.Clone();
        copy.virtualIndices = new List<uint>(virtualIndices);
        copy.virtualWeights = new List<Vector3>(virtualWeights);
        copy.ClearTransformMotionCount = 0;
        return copy;
    }
}

public enum LineAlignment { View = 0, TransformZ = 1, Local = 1 }

// Width and colour shared by lines and trails (a stand-in base; Unity declares them on each): a width curve times
// a multiplier, and a colour gradient.
public abstract class LineLookRenderer : Renderer
{
    AnimationCurve curve = new(new Keyframe(0f, 1f));
    Gradient gradient = new();

    public LineAlignment alignment { get; set; }
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get => new(curve.keys); set => curve = new AnimationCurve((value ?? new AnimationCurve(new Keyframe(0f, 1f))).keys); }
    public float startWidth { get => curve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
    public float endWidth { get => curve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
    void SetWidths(float start, float end)
    {
        if (widthMultiplier == 0f) widthMultiplier = 1f;
        curve = AnimationCurve.Linear(0f, start / widthMultiplier, 1f, end / widthMultiplier);
    }
    public Gradient colorGradient { get => gradient.Copy(); set => gradient = (value ?? new Gradient()).Copy(); }
    public Color startColor { get => gradient.Evaluate(0f); set => SetColors(value, endColor); }
    public Color endColor { get => gradient.Evaluate(1f); set => SetColors(startColor, value); }
    void SetColors(Color start, Color end)
    {
        gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
    }

    internal override Component CloneComponent()
    {
        var copy = (LineLookRenderer)base.CloneComponent();
        copy.curve = new AnimationCurve(curve.keys);
        copy.gradient = gradient.Copy();
        return copy;
    }
}

public class LineRenderer : LineLookRenderer
{
    Vector3[] points = { Vector3.zero, Vector3.forward };

    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }

    public int positionCount
    {
        get => points.Length;
        set { if (value < 0) value = 0; Array.Resize(ref points, value); }
    }
    public void SetPosition(int index, Vector3 position)
    {
        if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
        points[index] = position;
    }
    public Vector3 GetPosition(int index)
    {
        if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
        return points[index];
    }

    internal override Bounds WorldBounds() =>
        Enclosing(points.Select(p => useWorldSpace ? p : transform.TransformPoint(p)), transform.position);

    internal override Component CloneComponent()
    {
        var copy = (LineRenderer)base.CloneComponent();
        copy.points = (Vector3[])points.Clone();
        return copy;
    }
}

// Records the transform's world position at the end of each frame while emitting (points at least minVertexDistance
// apart) and drops points older than time.
public class TrailRenderer : LineLookRenderer
{
    static readonly List<TrailRenderer> live = new();
    static TrailRenderer() => Engine.EndOfFrame += Tick;

    List<(Vector3 position, float born)> points = new();
    bool hadPoints;

    public TrailRenderer() => live.Add(this);

    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = 0.1f;
    public bool emitting { get; set; } = true;
    public bool autodestruct { get; set; }

    public int positionCount => points.Count;
    public Vector3 GetPosition(int index) => points[index].position;
    public void SetPosition(int index, Vector3 position) => points[index] = (position, points[index].born);
    public void AddPosition(Vector3 position) { points.Add((position, Time.time)); hadPoints = true; }
    public void Clear() => points.Clear();

    static void Tick()
    {
        live.RemoveAll(t => !t);
        foreach (var trail in live.ToArray())
        {
            if (!trail.enabled || !trail.gameObject.activeInHierarchy) continue;
            trail.points.RemoveAll(p => Time.time - p.born > trail.time);
            var here = trail.transform.position;
            if (trail.emitting && (trail.points.Count == 0 || Vector3.Distance(trail.points[trail.points.Count - 1].position, here) >= trail.minVertexDistance))
                trail.AddPosition(here);
            if (trail.autodestruct && trail.hadPoints && trail.points.Count == 0) Destroy(trail.gameObject);
        }
    }

    internal override Bounds WorldBounds() => Enclosing(points.Select(p => p.position), transform.position);

    internal override Component CloneComponent()
    {
        var copy = (TrailRenderer)base.CloneComponent();
        copy.points = new List<(Vector3, float)>();
        copy.hadPoints = false;
        live.Add(copy);
        return copy;
    }
}

// Projects with Unity's conventions: camera space looks down -z, the projection is OpenGL-style, screen pixels start
// at the bottom left and cover Screen.width x Screen.height (or the target texture).
public sealed class Camera : Behaviour
{
    float? aspectOverride;
    Matrix4x4? projectionOverride;

    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float depth { get; set; }
    public RenderTexture targetTexture { get; set; }
    public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
    public float aspect { get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectOverride = value; }

    public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    /// <summary>
    /// Settable in this stub. In Unity, Camera.current is read-only and set by the engine only
    /// while a camera is rendering.
    /// </summary>
    public static Camera current { get; set; }

    public Matrix4x4 worldToCameraMatrix =>
        Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

    public Matrix4x4 projectionMatrix
    {
        get
        {
            if (projectionOverride.HasValue) return projectionOverride.Value;
            float n = nearClipPlane, f = farClipPlane;
            var m = new Matrix4x4();
            if (orthographic)
            {
                m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize;
                m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
            }
            else
            {
                float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = cot / aspect; m.m11 = cot;
                m.m22 = (f + n) / (n - f); m.m23 = 2f * f * n / (n - f); m.m32 = -1f;
            }
            return m;
        }
        set => projectionOverride = value;
    }

    // Normalised device x, y (-1..1) and the distance in front of the camera.
    Vector3 Project(Vector3 world)
    {
        var view = worldToCameraMatrix.MultiplyPoint3x4(world);
        var p = projectionMatrix;
        float x = p.m00 * view.x + p.m01 * view.y + p.m02 * view.z + p.m03;
        float y = p.m10 * view.x + p.m11 * view.y + p.m12 * view.z + p.m13;
        float w = p.m30 * view.x + p.m31 * view.y + p.m32 * view.z + p.m33;
        if (Mathf.Abs(w) < 1e-7f) w = w < 0f ? -1e-7f : 1e-7f;
        return new Vector3(x / w, y / w, -view.z);
    }

    public Vector3 WorldToViewportPoint(Vector3 position) { var ndc = Project(position); return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, ndc.z); }
    public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
}
