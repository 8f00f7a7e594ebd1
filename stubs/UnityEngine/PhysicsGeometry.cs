// Stand-in for Unity's physics (not Unity's code): world-space shape geometry (spheres, capsules, oriented boxes)
// behind the colliders, the queries, the rigidbody stepping and the character motor.
using System;

namespace UnityEngine;

// A collider in world space: an oriented box, or a capsule (segment a-b swept by radius; a sphere when a == b).
internal struct Shape
{
    public bool box;
    public Vector3 a, b;
    public float radius;
    public Vector3 center, half;
    public Quaternion rotation;

    public static Shape Capsule(Vector3 a, Vector3 b, float radius) =>
        new() { a = a, b = b, radius = Mathf.Abs(radius), center = (a + b) * 0.5f, rotation = Quaternion.identity };
    public static Shape Sphere(Vector3 center, float radius) => Capsule(center, center, radius);
    public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
        new() { box = true, center = center, rotation = rotation, half = Geo.Abs(half), a = center, b = center };

    public Shape Moved(Vector3 delta)
    {
        var s = this;
        s.a += delta; s.b += delta; s.center += delta;
        return s;
    }

    public Vector3 Axis(int i) => rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
    public Vector3 Local(Vector3 p) => Quaternion.Inverse(rotation) * (p - center);
    public Vector3 World(Vector3 local) => center + rotation * local;

    public Bounds Bounds
    {
        get
        {
            if (!box)
            {
                var r = new Vector3(radius, radius, radius);
                var min = Vector3.Min(a, b) - r; var max = Vector3.Max(a, b) + r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
            Vector3 x = Axis(0), y = Axis(1), z = Axis(2);
            var extents = Geo.Abs(x) * half.x + Geo.Abs(y) * half.y + Geo.Abs(z) * half.z;
            return new Bounds(center, extents * 2f);
        }
    }

    // The closest point of the solid shape: the point itself when it is inside.
    public Vector3 ClosestPoint(Vector3 p)
    {
        if (box)
        {
            var l = Local(p);
            return World(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
        }
        var s = Geo.ClosestOnSegment(a, b, p);
        var d = p - s;
        return d.sqrMagnitude <= radius * radius ? p : s + d * (radius / d.magnitude);
    }

    public bool Contains(Vector3 p, float tolerance = 0f)
    {
        if (box)
        {
            var l = Local(p);
            return Mathf.Abs(l.x) <= half.x + tolerance && Mathf.Abs(l.y) <= half.y + tolerance && Mathf.Abs(l.z) <= half.z + tolerance;
        }
        float r = radius + tolerance;
        return (p - Geo.ClosestOnSegment(a, b, p)).sqrMagnitude <= r * r;
    }

    // The outward normal at a point on (or near) the surface.
    public Vector3 SurfaceNormal(Vector3 p)
    {
        if (box)
        {
            var l = Local(p);
            int axis = 0; float best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float ratio = Mathf.Abs(l[i]) - half[i];
                if (ratio > best) { best = ratio; axis = i; }
            }
            return Axis(axis) * (l[axis] < 0f ? -1f : 1f);
        }
        var d = p - Geo.ClosestOnSegment(a, b, p);
        return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
    }
}

internal static class Geo
{
    public const float Epsilon = 1e-5f;

    public static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    public static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

    public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p) => a + (b - a) * SegmentParameter(a, b, p);
    public static float SegmentParameter(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        float len = Vector3.Dot(ab, ab);
        return len < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
    }

    // Closest points between segments p1-q1 and p2-q2.
    public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        float s, t;
        if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
        if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else
            {
                float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            }
        }
        c1 = p1 + d1 * s; c2 = p2 + d2 * t;
    }

    // Distance between two solid shapes (<= 0 when they touch or overlap), with the closest points.
    public static float Distance(in Shape s1, in Shape s2, out Vector3 p1, out Vector3 p2)
    {
        if (!s1.box && !s2.box)
        {
            SegmentSegment(s1.a, s1.b, s2.a, s2.b, out var c1, out var c2);
            var d = c2 - c1; float len = d.magnitude;
            var n = len > 1e-9f ? d / len : Vector3.up;
            p1 = c1 + n * s1.radius; p2 = c2 - n * s2.radius;
            return len - s1.radius - s2.radius;
        }
        if (!s1.box) return RoundToBox(s1, s2, out p1, out p2);
        if (!s2.box) return RoundToBox(s2, s1, out p2, out p1);
        if (BoxesOverlap(s1, s2)) { p1 = p2 = s1.center; return -1f; }
        p1 = s1.center; p2 = s2.ClosestPoint(p1);
        for (int i = 0; i < 48; i++)
        {
            var next1 = s1.ClosestPoint(p2);
            var next2 = s2.ClosestPoint(next1);
            bool done = (next1 - p1).sqrMagnitude < 1e-14f && (next2 - p2).sqrMagnitude < 1e-14f;
            p1 = next1; p2 = next2;
            if (done) break;
        }
        return (p2 - p1).magnitude;
    }

    static float RoundToBox(in Shape round, in Shape box, out Vector3 pr, out Vector3 pb)
    {
        // Distance from the segment to the box is convex along the segment: golden-section search.
        Vector3 a = round.a, b = round.b;
        float lo = 0f, hi = 1f;
        if ((b - a).sqrMagnitude > 1e-12f)
        {
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = Gap(box, a + (b - a) * x1), f2 = Gap(box, a + (b - a) * x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Gap(box, a + (b - a) * x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Gap(box, a + (b - a) * x2); }
            }
        }
        float s = (lo + hi) * 0.5f;
        foreach (var end in new[] { 0f, 1f })
            if (Gap(box, a + (b - a) * end) < Gap(box, a + (b - a) * s)) s = end;
        var p = a + (b - a) * s;
        pb = box.ClosestPoint(p);
        var d = pb - p; float len = d.magnitude;
        if (len < 1e-7f) { pr = p; return -round.radius - Depth(box, p); }
        pr = p + d / len * round.radius;
        return len - round.radius;
    }

    static float Gap(in Shape box, Vector3 p) => (box.ClosestPoint(p) - p).sqrMagnitude;

    // How deep a point lies inside a box (distance to its nearest face).
    static float Depth(in Shape box, Vector3 p)
    {
        var l = box.Local(p);
        return Mathf.Min(box.half.x - Mathf.Abs(l.x), Mathf.Min(box.half.y - Mathf.Abs(l.y), box.half.z - Mathf.Abs(l.z)));
    }

    // Separating-axis test of two oriented boxes.
    public static bool BoxesOverlap(in Shape boxA, in Shape boxB)
    {
        Shape A = boxA, B = boxB;
        var ax = new[] { A.Axis(0), A.Axis(1), A.Axis(2) };
        var bx = new[] { B.Axis(0), B.Axis(1), B.Axis(2) };
        var t = B.center - A.center;
        bool Separated(Vector3 l)
        {
            if (l.sqrMagnitude < 1e-10f) return false;
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++) { ra += A.half[i] * Mathf.Abs(Vector3.Dot(ax[i], l)); rb += B.half[i] * Mathf.Abs(Vector3.Dot(bx[i], l)); }
            return Mathf.Abs(Vector3.Dot(t, l)) > ra + rb + 1e-6f;
        }
        for (int i = 0; i < 3; i++) if (Separated(ax[i]) || Separated(bx[i])) return false;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                if (Separated(Vector3.Cross(ax[i], bx[j]))) return false;
        return true;
    }

    // The smallest push that takes a round mover out of a target (false when apart or not resolvable).
    public static bool Penetration(in Shape mover, in Shape target, out Vector3 push)
    {
        push = Vector3.zero;
        if (mover.box) return false;
        float dist = Distance(mover, target, out var pm, out var pt);
        if (dist >= 0f) return false;
        if (!target.box)
        {
            SegmentSegment(mover.a, mover.b, target.a, target.b, out var c1, out var c2);
            var n = c1 - c2;
            n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            push = n * -dist;
            return true;
        }
        // pm is the mover's surface point toward the box; its segment point is pm minus the radius toward pt.
        var p = ClosestOnSegment(mover.a, mover.b, target.ClosestPoint(mover.center));
        var q = target.ClosestPoint(p);
        if ((q - p).sqrMagnitude > 1e-12f && !target.Contains(p))
        {
            push = (p - q).normalized * (mover.radius - (p - q).magnitude);
            return true;
        }
        var l = target.Local(p);
        int axis = 0; float least = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float room = target.half[i] - Mathf.Abs(l[i]);
            if (room < least) { least = room; axis = i; }
        }
        push = target.Axis(axis) * ((l[axis] < 0f ? -1f : 1f) * (least + mover.radius));
        return true;
    }

    public static bool Overlap(in Shape s1, in Shape s2) => Distance(s1, s2, out _, out _) <= 0f;

    // Entry distance of a ray (unit direction) into a capsule; false when it misses or starts inside.
    public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
    {
        t = float.PositiveInfinity;
        if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude < r * r) return false;
        bool found = false;
        float best = float.PositiveInfinity;
        void Sphere(Vector3 c)
        {
            var oc = o - c;
            float bb = Vector3.Dot(d, oc), cc = Vector3.Dot(oc, oc) - r * r, h = bb * bb - cc;
            if (h < 0f) return;
            float entry = -bb - Mathf.Sqrt(h);
            if (entry >= 0f && entry < best) { best = entry; found = true; }
        }
        Sphere(a);
        if ((b - a).sqrMagnitude > 1e-12f)
        {
            Sphere(b);
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
            float h = qb * qb - qa * qc;
            if (qa > 1e-9f && h >= 0f)
            {
                float entry = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + entry * bard;
                if (entry >= 0f && y >= 0f && y <= baba && entry < best) { best = entry; found = true; }
            }
        }
        t = best;
        return found;
    }

    // Entry distance of a ray into an oriented box (with extra half extents), and the face normal.
    public static bool RayBox(Vector3 o, Vector3 d, in Shape box, Vector3 half, out float t, out Vector3 normal)
    {
        t = 0f; normal = Vector3.zero;
        var lo = box.Local(o); var ld = Quaternion.Inverse(box.rotation) * d;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 1f;
        bool inside = true;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(lo[i]) > half[i]) inside = false;
            if (Mathf.Abs(ld[i]) < 1e-9f)
            {
                if (Mathf.Abs(lo[i]) > half[i]) return false;
                continue;
            }
            float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
            float s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
            if (t2 < tmax) tmax = t2;
            if (tmin > tmax) return false;
        }
        if (inside || axis < 0 || tmin < 0f) return false;
        t = tmin;
        normal = box.Axis(axis) * sign;
        return true;
    }

    // Entry distance of a sphere of radius R swept from o along unit d into a shape (false if it starts overlapping).
    public static bool SphereSweep(Vector3 o, float R, Vector3 d, in Shape s, out float t)
    {
        if (!s.box) return RayCapsule(o, d, s.a, s.b, s.radius + R, out t);
        t = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < 3; i++)
        {
            var half = s.half; half[i] += R;
            if (RayBox(o, d, s, half, out var ti, out _) && ti < t) { t = ti; found = true; }
        }
        if (R > 0f)
        {
            for (int axis = 0; axis < 3; axis++)
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        int i1 = (axis + 1) % 3, i2 = (axis + 2) % 3;
                        var from = Vector3.zero; from[axis] = -s.half[axis]; from[i1] = sx * s.half[i1]; from[i2] = sy * s.half[i2];
                        var to = from; to[axis] = s.half[axis];
                        if (RayCapsule(o, d, s.World(from), s.World(to), R, out var ti) && ti < t) { t = ti; found = true; }
                    }
        }
        return found;
    }

    // Sweeps a shape along unit direction d up to maxDistance against a target by conservative advancement.
    // Returns false on a miss; startOverlap is set (and false returned) when they overlap at the start.
    public static bool Sweep(in Shape mover, Vector3 d, float maxDistance, in Shape target, out float t, out Vector3 point, out Vector3 normal, out bool startOverlap)
    {
        t = 0f; point = normal = Vector3.zero; startOverlap = false;
        if (!mover.box && (mover.b - mover.a).sqrMagnitude < 1e-12f)
        {
            if (Distance(mover, target, out _, out _) <= 0f) { startOverlap = true; return false; }
            if (!SphereSweep(mover.a, mover.radius, d, target, out t) || t > maxDistance) return false;
            var c = mover.a + d * t;
            point = target.ClosestPoint(c);
            var n = c - point;
            normal = n.sqrMagnitude > 1e-10f ? n.normalized : target.SurfaceNormal(point);
            return true;
        }
        float previous = 0f;
        for (int i = 0; i < 96; i++)
        {
            float dist = Distance(mover.Moved(d * t), target, out var pm, out var pt);
            if (dist <= 1e-4f)
            {
                if (i == 0) { startOverlap = true; return false; }
                if (dist < -1e-3f) { t = previous; Distance(mover.Moved(d * t), target, out pm, out pt); }
                point = pt;
                // A touching round mover takes the normal from the contact toward its core segment (rounded at edges).
                var at = mover.Moved(d * t);
                var n = at.box ? pm - pt : ClosestOnSegment(at.a, at.b, pt) - pt;
                normal = n.sqrMagnitude > 1e-10f ? n.normalized : target.SurfaceNormal(pt);
                return true;
            }
            var sep = (pm - pt).normalized;
            float closing = -Vector3.Dot(d, sep);
            if (closing <= 1e-6f) return false;
            previous = t;
            t += dist / closing;
            if (t > maxDistance) return false;
        }
        return false;
    }
}
