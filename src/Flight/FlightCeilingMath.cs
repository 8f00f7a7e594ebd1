/*
 * Geometric tests that decide whether a point sits above a trigger's ceiling, within an allowed
 * extra height, or well inside it. Boxes are tested in local axis-aligned coordinates and spheres
 * against their top surface. Margins shrink the volume horizontally and lower the ceiling
 * threshold.
 */
using System;
using System.Numerics;

namespace RiskOfInvincible.Flight;

public static class FlightCeilingMath
{
    /// Vertical containment may use customized limits, while the downward margin
    /// prevents a foot point still inside the trigger from counting as above it.
    public static bool AboveCeiling(
        Vector3 point, Vector3 minimum, Vector3 maximum,
        Vector3 margin, float extra)
    {
        // For example, with maximum.Y 10, margin.Y 1.5 and extra 5, Y must lie in [8.5, 15].
        return extra > 0f &&
            point.Y >= maximum.Y - margin.Y && point.Y <= maximum.Y + extra &&
            point.X >= minimum.X + margin.X && point.X <= maximum.X - margin.X &&
            point.Z >= minimum.Z + margin.Z && point.Z <= maximum.Z - margin.Z;
    }

    public static bool FullyInside(
        Vector3 point, Vector3 minimum, Vector3 maximum, Vector3 margin)
    {
        // The strict < on the top edge leaves the threshold point to AboveCeiling, so the two
        // tests do not overlap there.
        return point.X >= minimum.X + margin.X && point.X <= maximum.X - margin.X &&
            point.Y >= minimum.Y + margin.Y && point.Y < maximum.Y - margin.Y &&
            point.Z >= minimum.Z + margin.Z && point.Z <= maximum.Z - margin.Z;
    }

    public static bool AboveSphereCeiling(
        Vector3 point, Vector3 center, float radius, Vector3 margin, float extra)
    {
        if (extra <= 0f || radius <= 0f)
            return false;
        var offset = point - center;
        float horizontal = offset.X * offset.X + offset.Z * offset.Z;
        float usableRadius = radius - Math.Max(margin.X, margin.Z);
        if (usableRadius <= 0f || horizontal > usableRadius * usableRadius)
            return false;
        // This is the height of the sphere's surface above the centre at this horizontal offset.
        // With radius 10 and horizontal distance 6 it is sqrt(100 − 36) = 8, so offset.Y must lie
        // in [8 − margin.Y, 8 + extra].
        float surfaceHeight = (float)Math.Sqrt(Math.Max(
            0f, radius * radius - horizontal));
        return offset.Y >= surfaceHeight - margin.Y &&
            offset.Y <= surfaceHeight + extra;
    }

    public static bool FullyInsideSphere(
        Vector3 point, Vector3 center, float radius, Vector3 margin)
    {
        // The largest margin shrinks the radius on every axis, and a non-positive result means
        // nothing counts as inside.
        float usableRadius = radius - Math.Max(
            margin.Y, Math.Max(margin.X, margin.Z));
        return usableRadius > 0f &&
            Vector3.DistanceSquared(point, center) < usableRadius * usableRadius;
    }
}
