// Stand-in for Unity's physics queries (not Unity's code): rays, lines, sphere and capsule casts, overlaps and
// closest points against the enabled colliders of active objects, filtered by layer mask and trigger flag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    internal Collider collider_;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => collider_;
    /// <summary>
    /// This stub always gives the collider's own Transform, unlike Unity, which gives the attached
    /// Rigidbody's Transform when there is one and the collider's only when there is none.
    /// </summary>
    public Transform transform => collider_ ? collider_.transform : null;
    public Rigidbody rigidbody => collider_ ? collider_.attachedRigidbody : null;
}

public struct LayerMask
{
    int mask;
    public int value { get => mask; set => mask = value; }
    public static implicit operator int(LayerMask mask) => mask.mask;
    public static implicit operator LayerMask(int intVal) => new() { mask = intVal };

    // Layer names; the game's layers (RoR2.LayerIndex) name theirs here as well.
    internal static readonly string[] names = new string[32];
    static LayerMask()
    {
        names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        RoR2.LayerIndex.NameLayers();
    }
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public override string ToString() => mask.ToString();
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;

    static Physics() => RoR2.LayerIndex.NameLayers();

    // ---- collider registry: every enabled collider on an active object ----
    internal static List<Collider> Colliders()
    {
        var list = new List<Collider>();
        foreach (var go in Engine.Objects.ToArray())
        {
            if (!go || !go.activeInHierarchy) continue;
            foreach (var c in go.components)
                if (c is Collider col && col && col.enabled) list.Add(col);
        }
        return list;
    }

    static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
    internal static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q) =>
        (layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || HitsTriggers(q));
    static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) => Colliders().Where(c => Passes(c, layerMask, q));

    // ---- ignored pairs and the layer collision matrix (used by the rigidbody step, triggers and the character motor) ----
    static readonly HashSet<(int, int)> ignoredPairs = new();
    static readonly bool[,] ignoredLayers = new bool[32, 32];
    static (int, int) Key(Collider a, Collider b)
    {
        int x = a.GetInstanceID(), y = b.GetInstanceID();
        return x < y ? (x, y) : (y, x);
    }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (!collider1 || !collider2) return;
        if (ignore) ignoredPairs.Add(Key(collider1, collider2)); else ignoredPairs.Remove(Key(collider1, collider2));
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        collider1 && collider2 && ignoredPairs.Contains(Key(collider1, collider2));
    public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { ignoredLayers[layer1, layer2] = ignore; ignoredLayers[layer2, layer1] = ignore; }
    public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

    // Whether two colliders may touch in the simulation (not the queries): layers, ignored pairs, enabled state.
    internal static bool MayCollide(Collider a, Collider b) =>
        a && b && a != b && !GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) && !GetIgnoreCollision(a, b);

    // ---- casts ----
    static Vector3 Dir(Vector3 direction) => direction.normalized;

    // One collider against a moving shape; all = true reports starting overlaps the way the *All casts do.
    internal static bool CastOne(Collider c, in Shape mover, Vector3 direction, float maxDistance, out RaycastHit hit, out bool startOverlap, bool all = false)
    {
        hit = default;
        var dir = Dir(direction);
        if (dir == Vector3.zero) { startOverlap = false; return false; }
        var target = c.Shape;
        bool found;
        if (!mover.box && mover.radius <= 0f && (mover.b - mover.a).sqrMagnitude < 1e-12f)
        {
            startOverlap = false;
            if (target.box)
            {
                found = Geo.RayBox(mover.a, dir, target, target.half, out var t, out var n) && t <= maxDistance;
                if (found) hit = new RaycastHit { collider_ = c, point = mover.a + dir * t, normal = n, distance = t };
            }
            else
            {
                found = Geo.RayCapsule(mover.a, dir, target.a, target.b, target.radius, out var t) && t <= maxDistance;
                if (found) { var p = mover.a + dir * t; hit = new RaycastHit { collider_ = c, point = p, normal = target.SurfaceNormal(p), distance = t }; }
            }
            return found;
        }
        found = Geo.Sweep(mover, dir, maxDistance, target, out var dist, out var point, out var normal, out startOverlap);
        if (found) hit = new RaycastHit { collider_ = c, point = point, normal = normal, distance = dist };
        else if (startOverlap && all) { hit = new RaycastHit { collider_ = c, point = Vector3.zero, normal = -dir, distance = 0f }; return true; }
        return found;
    }

    /// <summary>
    /// This stub sorts the hits by distance, nearest first, so every *All and *NonAlloc query built
    /// on it returns ordered results; Unity leaves the order of these results undefined.
    /// </summary>
    static RaycastHit[] CastAll(Shape mover, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
        Candidates(layerMask, q).Select(c => CastOne(c, mover, direction, maxDistance, out var h, out _, true) ? h : (RaycastHit?)null)
            .Where(h => h.HasValue).Select(h => h.Value).OrderBy(h => h.distance).ToArray();

    static bool CastFirst(Shape mover, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
    {
        hitInfo = default;
        bool any = false;
        foreach (var c in Candidates(layerMask, q))
            if (CastOne(c, mover, direction, maxDistance, out var h, out _) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
        return any;
    }

    /// <summary>
    /// The input comes sorted nearest first, so a results buffer that is too small keeps the
    /// nearest hits and drops the farther ones; Unity's NonAlloc queries give no such ordering
    /// guarantee.
    /// </summary>
    static int Fill(RaycastHit[] all, RaycastHit[] results)
    {
        int n = Math.Min(all.Length, results.Length);
        Array.Copy(all, results, n);
        return n;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CastFirst(Shape.Sphere(origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CastAll(Shape.Sphere(origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = end - start;
        hitInfo = default;
        return d.sqrMagnitude > 1e-12f && Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
    }

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CastFirst(Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CastAll(Shape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
    public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        CastFirst(Shape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

    // ---- overlaps ----
    static Collider[] OverlapShape(Shape shape, int layerMask, QueryTriggerInteraction q) =>
        Candidates(layerMask, q).Where(c => Geo.Overlap(shape, c.Shape)).ToArray();

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapShape(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

    // The closest point of a collider placed at the given pose.
    public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
    {
        var t = collider.transform;
        var local = Quaternion.Inverse(rotation) * (point - position);
        return position + rotation * (Quaternion.Inverse(t.rotation) * (collider.ClosestPoint(t.position + t.rotation * local) - t.position));
    }
}
