/*
 * Static helpers that find points on a character's hurtbox colliders and check world line of sight
 * to them, using only queries and never changing physics state. Surface returns the exact closest
 * point on primitive and convex shapes, and a bounds point for other shapes. ClearPath accepts a
 * line that touches only the target's own world-layer colliders. TryClosest, Target, AimTarget and
 * Targetable build on these to rank the hurtboxes of one body, or of enemy bodies around an owner.
 * Closest falls back to a point on the target's radius. Every ClearPath call shares one static hit
 * buffer.
 */
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>Computes both sides of an exact capsule/card contact without physics-state mutation.</summary>
public static class GrabContactGeometry
{
    /// <summary>
    /// A fixed 32-slot RaycastNonAlloc buffer; a full buffer counts as blocked, because hits beyond
    /// it cannot be checked.
    /// </summary>
    private static readonly RaycastHit[] obstructions = new RaycastHit[32];

    /// <summary>
    /// The hurtbox must belong to the given health component, and it and its collider must be
    /// enabled and active.
    /// </summary>
    public static bool Valid(HurtBox? hurt, HealthComponent? health)
    {
        return hurt && health && hurt!.healthComponent == health && hurt!.isActiveAndEnabled &&
            hurt!.collider && hurt!.collider!.enabled && hurt!.collider!.gameObject.activeInHierarchy;
    }

    public static Vector3 Surface(Collider shape, Vector3 from)
    {
        // Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders; any
        // other collider uses its axis-aligned bounds.
        return shape is BoxCollider || shape is SphereCollider || shape is CapsuleCollider ||
            (shape is MeshCollider mesh && mesh.convex) ? shape.ClosestPoint(from) :
            shape.bounds.ClosestPoint(from);
    }

    public static bool ClearPath(Vector3 from, Vector3 to, CharacterBody target)
    {
        if (!Physics.Linecast(from, to, out var first, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return true;
        }
        // If the first hit is not the target's own collider, the path is blocked before the full
        // cast runs.
        if (!BelongsTo(first.collider, target))
        {
            return false;
        }
        var delta = to - from;
        var count = Physics.RaycastNonAlloc(from, delta.normalized, obstructions, delta.magnitude,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        if (count == obstructions.Length)
        {
            return false;
        }
        for (var index = 0; index < count; index++)
        {
            if (obstructions[index].collider && !BelongsTo(obstructions[index].collider, target))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A collider belongs to the target through its HurtBox's health component or through its
    /// parent CharacterBody.
    /// </summary>
    private static bool BelongsTo(Collider shape, CharacterBody target)
    {
        if (!shape || !target)
        {
            return false;
        }
        var hurt = shape.GetComponentInParent<HurtBox>();
        return hurt && hurt!.healthComponent == target.healthComponent ||
            shape.GetComponentInParent<CharacterBody>() == target;
    }

    public static bool TryClosest(CharacterBody target, Vector3 from, out HurtBox? hurt,
        out Vector3 point, bool visible = true)
    {
        return TryClosest(target, from, out hurt, out point, visible, float.PositiveInfinity);
    }

    private static bool TryClosest(CharacterBody target, Vector3 from, out HurtBox? hurt,
        out Vector3 point, bool visible, float maxDistanceSquared)
    {
        hurt = null;
        point = default;
        if (!target || !target.healthComponent)
        {
            return false;
        }
        var nearest = float.PositiveInfinity;
        HurtBox? best = null;
        var bestPoint = default(Vector3);
        void Consider(HurtBox? candidate)
        {
            if (!Valid(candidate, target.healthComponent))
            {
                return;
            }
            var candidatePoint = Surface(candidate!.collider!, from);
            var distance = (candidatePoint - from).sqrMagnitude;
            // maxDistanceSquared drops far boxes and visible adds a ClearPath test. The strict
            // comparison keeps the first of two equal boxes, and the main hurtbox is considered
            // first.
            if (distance > maxDistanceSquared || distance >= nearest ||
                visible && !ClearPath(from, candidatePoint, target))
            {
                return;
            }
            nearest = distance;
            best = candidate;
            bestPoint = candidatePoint;
        }
        Consider(target.mainHurtBox);
        var boxes = target.hurtBoxGroup ? target.hurtBoxGroup!.hurtBoxes : null;
        if (boxes != null)
        {
            foreach (var hurtBox in boxes)
            {
                if (hurtBox != target.mainHurtBox)
                {
                    Consider(hurtBox);
                }
            }
        }
        hurt = best;
        point = bestPoint;
        return best;
    }

    /// <summary>
    /// Scores each targetable body as distance plus 5 × (1 − aim alignment). Example: a body 10
    /// units straight ahead scores 10, and one 6 units away at 90° scores 11, so the first wins.
    /// </summary>
    public static CharacterBody? Target(CharacterBody owner, float range)
    {
        if (!owner || !owner.inputBank)
        {
            return null;
        }
        CharacterBody? best = null;
        var bestScore = float.PositiveInfinity;
        foreach (var candidate in CharacterBody.readOnlyInstancesList)
        {
            if (!Targetable(owner, candidate, range, out var point))
            {
                continue;
            }
            var offset = point - owner.corePosition;
            var distance = offset.magnitude;
            var alignment = distance <= 0.001f ? 1f :
                Vector3.Dot(owner.inputBank!.aimDirection, offset / distance);
            var score = distance + (1f - alignment) * 5f;
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// For each enemy hurtbox, it samples the surface nearest the aim line at the depth of the box
    /// center, clamped to 0..range. If that point is out of range, it retries from the origin.
    /// Points out of range or more than about 54.5° off aim (cos 0.58) are rejected. The score is
    /// the distance off the aim ray plus a quarter of the distance. Example: a point 8 ahead and 2
    /// to the side scores 2 + 8.25 × 0.25 ≈ 4.06.
    /// </summary>
    public static CharacterBody? AimTarget(CharacterBody owner, float range, out HurtBox? hurt,
        out Vector3 point)
    {
        hurt = null;
        point = default;
        if (!owner || !owner.inputBank)
        {
            return null;
        }
        var origin = owner.corePosition;
        var aim = owner.inputBank!.aimDirection.normalized;
        var rangeSquared = range * range;
        var bestScore = float.PositiveInfinity;
        CharacterBody? best = null;
        HurtBox? bestHurt = null;
        var bestPoint = default(Vector3);
        void Consider(CharacterBody candidate, HurtBox? box)
        {
            if (!Valid(box, candidate.healthComponent))
            {
                return;
            }
            var shape = box!.collider!;
            var bounds = shape.bounds;
            // A cheap bounds check that drops boxes out of range before any closest-point work.
            if (bounds.SqrDistance(origin) > rangeSquared)
            {
                return;
            }
            var lane = origin + aim * Mathf.Clamp(Vector3.Dot(bounds.center - origin, aim), 0f, range);
            var candidatePoint = Surface(shape, lane);
            var offset = candidatePoint - origin;
            var distance = offset.magnitude;
            if (distance > range)
            {
                candidatePoint = Surface(shape, origin);
                offset = candidatePoint - origin;
                distance = offset.magnitude;
            }
            var forward = Vector3.Dot(offset, aim);
            if (distance > range || forward < distance * 0.58f)
            {
                return;
            }
            var score = Mathf.Sqrt(Mathf.Max(0f, offset.sqrMagnitude - forward * forward)) +
                distance * 0.25f;
            // ClearPath runs last because it casts rays.
            if (score >= bestScore || !ClearPath(origin, candidatePoint, candidate))
            {
                return;
            }
            best = candidate;
            bestHurt = box;
            bestPoint = candidatePoint;
            bestScore = score;
        }
        foreach (var candidate in CharacterBody.readOnlyInstancesList)
        {
            if (!MeleeCombat.AimEnemy(owner, candidate))
            {
                continue;
            }
            Consider(candidate, candidate.mainHurtBox);
            var boxes = candidate.hurtBoxGroup ? candidate.hurtBoxGroup!.hurtBoxes : null;
            if (boxes != null)
            {
                foreach (var box in boxes)
                {
                    if (box != candidate.mainHurtBox)
                    {
                        Consider(candidate, box);
                    }
                }
            }
        }
        hurt = bestHurt;
        point = bestPoint;
        return best;
    }

    /// <summary>
    /// Needs an enemy with a visible hurtbox point within range. The dot of the aim direction with
    /// the unit offset must be at least 0.05, which is roughly within 87° when the aim has unit
    /// length. A distance of 0.001 or less counts as aligned.
    /// </summary>
    public static bool Targetable(CharacterBody owner, CharacterBody candidate, float range,
        out Vector3 point)
    {
        point = default;
        if (!owner || !owner.inputBank || !MeleeCombat.AimEnemy(owner, candidate) ||
            !TryClosest(candidate, owner.corePosition, out var _, out point, true, range * range))
        {
            return false;
        }
        var offset = point - owner.corePosition;
        var distance = offset.magnitude;
        return distance <= range && (distance <= 0.001f ||
            Vector3.Dot(owner.inputBank!.aimDirection, offset / distance) >= 0.05f);
    }

    /// <summary>
    /// Ignores visibility. If no hurtbox qualifies, it returns the point toward from on the sphere
    /// of the target's radius, or from itself when it lies inside that sphere.
    /// </summary>
    public static Vector3 Closest(CharacterBody target, Vector3 from)
    {
        return TryClosest(target, from, out _, out var point, false) ? point : target.corePosition +
            Vector3.ClampMagnitude(from - target.corePosition, Mathf.Max(0f, target.radius));
    }
}
