// Stand-in for Unity's Mesh (not Unity's code): keeps vertex channels, sub-mesh indices, skin weights and bind poses,
// copies arrays in and out as Unity does, checks lengths and index ranges, and recalculates normals, tangents and bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

public struct BoneWeight : IEquatable<BoneWeight>
{
    int b0, b1, b2, b3;
    float w0, w1, w2, w3;
    public int boneIndex0 { get => b0; set => b0 = value; }
    public int boneIndex1 { get => b1; set => b1 = value; }
    public int boneIndex2 { get => b2; set => b2 = value; }
    public int boneIndex3 { get => b3; set => b3 = value; }
    public float weight0 { get => w0; set => w0 = value; }
    public float weight1 { get => w1; set => w1 = value; }
    public float weight2 { get => w2; set => w2 = value; }
    public float weight3 { get => w3; set => w3 = value; }
    public bool Equals(BoneWeight o) => b0 == o.b0 && b1 == o.b1 && b2 == o.b2 && b3 == o.b3 && w0 == o.w0 && w1 == o.w1 && w2 == o.w2 && w3 == o.w3;
    public override bool Equals(object o) => o is BoneWeight w && Equals(w);
    public override int GetHashCode() => b0 ^ (b1 << 4) ^ (b2 << 8) ^ (b3 << 12) ^ w0.GetHashCode();
    public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
    public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
}

public sealed class Mesh : Object
{
    Vector3[] positions = Array.Empty<Vector3>();
    Vector3[] normalChannel;
    Vector4[] tangentChannel;
    Color[] colorChannel;
    Vector2[][] uvChannels = new Vector2[8][];
    BoneWeight[] weightChannel;
    Matrix4x4[] bindposeArray = Array.Empty<Matrix4x4>();
    List<(int[] indices, MeshTopology topology)> subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
    bool readable = true;

    public Mesh() { }

    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public bool isReadable => readable;
    public int vertexCount => positions.Length;
    // Stand-in only: whether MarkDynamic was called.
    public bool IsDynamic { get; private set; }

    bool CanRead(string channel)
    {
        if (readable) return true;
        Debug.LogError("Not allowed to access " + channel + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
        return false;
    }

    static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();

    // A channel must be empty (removes it) or as long as the vertex array.
    bool Fits(int length, string channel)
    {
        if (length == 0 || length == positions.Length) return true;
        Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
        return false;
    }

    static T[] Resized<T>(T[] channel, int length)
    {
        if (channel == null) return null;
        var resized = new T[length];
        Array.Copy(channel, resized, Math.Min(length, channel.Length));
        return resized;
    }

    void AssignVertices(Vector3[] value)
    {
        value ??= Array.Empty<Vector3>();
        if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
        {
            Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with the 16 bit index format.");
            return;
        }
        int highest = subMeshes.SelectMany(s => s.indices).DefaultIfEmpty(-1).Max();
        if (highest >= value.Length)
        {
            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
            return;
        }
        if (value.Length != positions.Length)
        {
            // Unity keeps one vertex buffer: the other channels follow the new vertex count.
            normalChannel = Resized(normalChannel, value.Length);
            tangentChannel = Resized(tangentChannel, value.Length);
            colorChannel = Resized(colorChannel, value.Length);
            weightChannel = Resized(weightChannel, value.Length);
            for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = Resized(uvChannels[i], value.Length);
        }
        positions = (Vector3[])value.Clone();
    }

    public Vector3[] vertices { get => CanRead("vertices") ? Copy(positions) : Array.Empty<Vector3>(); set => AssignVertices(value); }
    public Vector3[] normals
    {
        get => CanRead("normals") ? Copy(normalChannel) : Array.Empty<Vector3>();
        set { value ??= Array.Empty<Vector3>(); if (Fits(value.Length, "normals")) normalChannel = value.Length == 0 ? null : (Vector3[])value.Clone(); }
    }
    public Vector4[] tangents
    {
        get => CanRead("tangents") ? Copy(tangentChannel) : Array.Empty<Vector4>();
        set { value ??= Array.Empty<Vector4>(); if (Fits(value.Length, "tangents")) tangentChannel = value.Length == 0 ? null : (Vector4[])value.Clone(); }
    }
    public Color[] colors
    {
        get => CanRead("colors") ? Copy(colorChannel) : Array.Empty<Color>();
        set { value ??= Array.Empty<Color>(); if (Fits(value.Length, "colors")) colorChannel = value.Length == 0 ? null : (Color[])value.Clone(); }
    }
    public Color32[] colors32
    {
        get => CanRead("colors") ? Copy(colorChannel).Select(c => (Color32)c).ToArray() : Array.Empty<Color32>();
        set => colors = value?.Select(c => (Color)c).ToArray();
    }
    public BoneWeight[] boneWeights
    {
        get => CanRead("boneWeights") ? Copy(weightChannel) : Array.Empty<BoneWeight>();
        set { value ??= Array.Empty<BoneWeight>(); if (Fits(value.Length, "boneWeights")) weightChannel = value.Length == 0 ? null : (BoneWeight[])value.Clone(); }
    }
    public Matrix4x4[] bindposes { get => Copy(bindposeArray); set => bindposeArray = Copy(value); }

    Vector2[] GetUV(int channel) => CanRead("uv") ? Copy(uvChannels[channel]) : Array.Empty<Vector2>();
    void SetUV(int channel, Vector2[] value)
    {
        value ??= Array.Empty<Vector2>();
        if (Fits(value.Length, channel == 0 ? "uv" : "uv" + (channel + 1))) uvChannels[channel] = value.Length == 0 ? null : (Vector2[])value.Clone();
    }
    public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
    public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
    public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
    public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
    public void SetNormals(Vector3[] inNormals) => normals = inNormals;
    public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
    public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
    public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
    public void SetColors(Color[] inColors) => colors = inColors;
    public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => SetUV(Channel(channel), uvs?.ToArray());
    public void SetUVs(int channel, Vector2[] uvs) => SetUV(Channel(channel), uvs);
    static int Channel(int channel) => channel >= 0 && channel < 8 ? channel : throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");

    public int subMeshCount
    {
        get => subMeshes.Count;
        set
        {
            if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
            while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
            while (subMeshes.Count < value) subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
        }
    }

    // All triangle sub-meshes one after the other; setting it leaves a single sub-mesh.
    public int[] triangles
    {
        get => CanRead("triangles") ? subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray() : Array.Empty<int>();
        set
        {
            if (!ValidIndices(value ??= Array.Empty<int>(), MeshTopology.Triangles)) return;
            subMeshes = new() { ((int[])value.Clone(), MeshTopology.Triangles) };
            RecalculateBounds();
        }
    }

    bool ValidIndices(int[] indices, MeshTopology topology)
    {
        int per = topology switch { MeshTopology.Triangles => 3, MeshTopology.Quads => 4, MeshTopology.Lines => 2, _ => 1 };
        if (indices.Length % per != 0)
        {
            Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of " + per + ".");
            return false;
        }
        if (indices.Any(i => i < 0 || i >= positions.Length))
        {
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + positions.Length);
            return false;
        }
        return true;
    }

    public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
    {
        if (submesh < 0 || submesh >= subMeshes.Count)
        {
            Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
            return;
        }
        // baseVertex is added into the stored indices, so GetIndices hands back the shifted
        // values, whereas Unity keeps the base vertex per sub-mesh and applies it on read only
        // when asked.
        var shifted = (indices ?? Array.Empty<int>()).Select(i => i + baseVertex).ToArray();
        if (!ValidIndices(shifted, topology)) return;
        subMeshes[submesh] = (shifted, topology);
        if (calculateBounds) RecalculateBounds();
    }
    public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
        SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

    public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0);
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, 0);
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
    public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, true, 0);
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, 0);
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

    int[] SubMesh(int submesh)
    {
        if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
        return subMeshes[submesh].indices;
    }
    public int[] GetTriangles(int submesh) => subMeshes.Count > submesh && submesh >= 0 && subMeshes[submesh].topology != MeshTopology.Triangles ? Array.Empty<int>() : (int[])SubMesh(submesh).Clone();
    public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
    public int[] GetIndices(int submesh) => (int[])SubMesh(submesh).Clone();
    public MeshTopology GetTopology(int submesh) { SubMesh(submesh); return subMeshes[submesh].topology; }

    public void MarkDynamic() => IsDynamic = true;

    public void Clear() => Clear(true);
    /// <summary>
    /// keepVertexLayout is ignored and every channel is dropped either way, whereas Unity keeps the
    /// vertex attribute layout when it is true.
    /// </summary>
    public void Clear(bool keepVertexLayout)
    {
        positions = Array.Empty<Vector3>();
        normalChannel = null; tangentChannel = null; colorChannel = null; weightChannel = null;
        uvChannels = new Vector2[8][];
        subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
        bounds = default;
    }

    public void RecalculateBounds()
    {
        if (positions.Length == 0) { bounds = default; return; }
        Vector3 min = positions[0], max = positions[0];
        foreach (var p in positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Area-weighted face normals summed per vertex; split vertices are not merged, as in Unity.
    public void RecalculateNormals()
    {
        var sum = new Vector3[positions.Length];
        foreach (var (indices, topology) in subMeshes)
        {
            if (topology != MeshTopology.Triangles) continue;
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                sum[a] += face; sum[b] += face; sum[c] += face;
            }
        }
        normalChannel = sum.Select(n => n.normalized).ToArray();
    }

    // Per-triangle UV derivatives summed per vertex, made orthogonal to the normal; w carries the handedness.
    public void RecalculateTangents()
    {
        int n = positions.Length;
        var uvs = uvChannels[0];
        var normalsNow = normalChannel ?? new Vector3[n];
        var tan = new Vector3[n];
        var bit = new Vector3[n];
        if (uvs != null)
            foreach (var (indices, topology) in subMeshes)
            {
                if (topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                    Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * d2.y - e2 * d1.y) * r;
                    var tdir = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            }
        var result = new Vector4[n];
        for (int i = 0; i < n; i++)
        {
            var normal = normalsNow[i];
            var t = (tan[i] - normal * Vector3.Dot(normal, tan[i])).normalized;
            if (t == Vector3.zero) t = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
            result[i] = new Vector4(t.x, t.y, t.z, w);
        }
        tangentChannel = result;
    }

    internal override Object CloneAsset()
    {
        var copy = (Mesh)base.CloneAsset();
        copy.positions = (Vector3[])positions.Clone();
        copy.normalChannel = (Vector3[])normalChannel?.Clone();
        copy.tangentChannel = (Vector4[])tangentChannel?.Clone();
        copy.colorChannel = (Color[])colorChannel?.Clone();
        copy.weightChannel = (BoneWeight[])weightChannel?.Clone();
        copy.uvChannels = uvChannels.Select(c => (Vector2[])c?.Clone()).ToArray();
        copy.bindposeArray = (Matrix4x4[])bindposeArray.Clone();
        copy.subMeshes = subMeshes.Select(s => ((int[])s.indices.Clone(), s.topology)).ToList();
        return copy;
    }
}
