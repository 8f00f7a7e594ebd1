// Stand-in for Unity's physics simulation (not Unity's code): after each fixed step it integrates the
// non-kinematic rigidbodies (forces, gravity, drag, constraints), sweeps their colliders into the others,
// stops them at contact and sends OnCollisionEnter/Exit and OnTriggerEnter/Stay/Exit.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

internal static class PhysicsSimulation
{
    const float Skin = 0.005f;
    static bool hooked;
    static Dictionary<(Collider, Collider), Collision> contacts = new();
    static HashSet<(Collider, Collider)> touching = new();

    internal static void Hook()
    {
        if (hooked) return;
        hooked = true;
        Engine.AfterFixedStep += Step;
    }

    static void Step()
    {
        float dt = Time.fixedDeltaTime;
        var colliders = Physics.Colliders();
        var bodies = new List<Rigidbody>();
        foreach (var go in Engine.Objects.ToArray())
            if (go && go.activeInHierarchy)
                foreach (var c in go.components)
                    if (c is Rigidbody rb && rb) bodies.Add(rb);
        var now = new Dictionary<(Collider, Collider), Collision>();
        foreach (var rb in bodies) if (rb) StepBody(rb, dt, colliders, now);

        // Only Enter and Exit are sent for collisions; Unity also sends OnCollisionStay each step
        // while a pair keeps touching.
        foreach (var pair in now)
            if (!contacts.ContainsKey(pair.Key)) SendCollision(pair.Key.Item1, pair.Key.Item2, pair.Value, "OnCollisionEnter");
        foreach (var pair in contacts)
            if (!now.ContainsKey(pair.Key) && Alive(pair.Key.Item1) && Alive(pair.Key.Item2))
                SendCollision(pair.Key.Item1, pair.Key.Item2, pair.Value, "OnCollisionExit");
        contacts = now;
        Triggers(Physics.Colliders());
    }

    static bool Alive(Collider c) => c && c.enabled && c.gameObject.activeInHierarchy;

    static bool BoundsOverlap(Bounds a, Bounds b, float margin = 0f)
    {
        Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
        return amin.x <= bmax.x + margin && amax.x + margin >= bmin.x && amin.y <= bmax.y + margin && amax.y + margin >= bmin.y
            && amin.z <= bmax.z + margin && amax.z + margin >= bmin.z;
    }

    static Vector3 Constrain(Vector3 v, RigidbodyConstraints c, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z) =>
        new((c & x) != 0 ? 0f : v.x, (c & y) != 0 ? 0f : v.y, (c & z) != 0 ? 0f : v.z);

    static void StepBody(Rigidbody rb, float dt, List<Collider> world, Dictionary<(Collider, Collider), Collision> now)
    {
        float m = Mathf.Max(rb.mass, 1e-6f);
        var v = rb.velocity + (rb.force / m + rb.acceleration) * dt + rb.impulse / m + rb.velocityChange;
        rb.force = rb.acceleration = rb.impulse = rb.velocityChange = Vector3.zero;
        if (rb.isKinematic) return;
        if (rb.useGravity) v += Physics.gravity * dt;
        v *= Mathf.Clamp01(1f - rb.drag * dt);
        var w = rb.angularVelocity * Mathf.Clamp01(1f - rb.angularDrag * dt);
        if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
        v = Constrain(v, rb.constraints, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
        w = Constrain(w, rb.constraints, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY, RigidbodyConstraints.FreezeRotationZ);

        var movers = rb.detectCollisions
            ? rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == rb).ToList()
            : new List<Collider>();
        // collisionDetectionMode and interpolation are never read: every body is swept along its
        // whole step whatever its mode.
        var remaining = v * dt;
        for (int iteration = 0; iteration < 4 && remaining.sqrMagnitude > 1e-12f; iteration++)
        {
            float dist = remaining.magnitude;
            var dir = remaining / dist;
            float best = float.PositiveInfinity;
            Collider hitMover = null, hitTarget = null;
            Vector3 hitPoint = default, hitNormal = default;
            foreach (var mover in movers)
            {
                var shape = mover.Shape;
                var swept = shape.Bounds; var end = shape.Moved(remaining).Bounds;
                var sweptBounds = new Bounds((Vector3.Min(swept.min, end.min) + Vector3.Max(swept.max, end.max)) * 0.5f, Vector3.Max(swept.max, end.max) - Vector3.Min(swept.min, end.min));
                foreach (var target in world)
                {
                    if (!target || target.isTrigger || target.attachedRigidbody == rb || !Physics.MayCollide(mover, target)) continue;
                    var targetShape = target.Shape;
                    if (!BoundsOverlap(sweptBounds, targetShape.Bounds, Skin * 2f)) continue;
                    if (Geo.Sweep(shape, dir, dist + Skin, targetShape, out var t, out var point, out var normal, out _) && t < best)
                    { best = t; hitMover = mover; hitTarget = target; hitPoint = point; hitNormal = normal; }
                }
            }
            if (hitTarget == null) { rb.position += remaining; break; }
            float move = Mathf.Max(best - Skin, 0f);
            rb.position += dir * move;
            // Only this body's velocity changes at contact. Unlike Unity, where both bodies take
            // the impulse and off-centre contacts add torque, the other rigidbody is not pushed
            // and no spin results.
            var other = hitTarget.attachedRigidbody;
            var relative = v - (other ? other.velocity : Vector3.zero);
            float into = Vector3.Dot(v, hitNormal);
            if (into < 0f)
            {
                v -= hitNormal * into;
                var tangent = Vector3.ProjectOnPlane(v, hitNormal);
                float friction = Friction(hitMover, hitTarget) * -into;
                v -= tangent.magnitude <= friction ? tangent : tangent.normalized * friction;
            }
            var key = (hitMover, hitTarget);
            if (!now.ContainsKey(key))
                now[key] = new Collision
                {
                    collider_ = hitTarget,
                    relativeVelocity_ = relative,
                    impulse_ = hitNormal * (-into * m),
                    contacts_ = new[] { new ContactPoint { point_ = hitPoint, normal_ = hitNormal } },
                };
            remaining = dir * (dist - move);
            float back = Vector3.Dot(remaining, hitNormal);
            if (back < 0f) remaining -= hitNormal * back;
        }
        rb.velocity = v;
        rb.angularVelocity = w;
        if (w.sqrMagnitude > 1e-12f) rb.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * rb.rotation;
    }

    /// <summary>
    /// Only dynamic friction is used, averaged as in Unity's default combine. Nothing here stands
    /// for Unity's static friction, which holds bodies still before sliding starts.
    /// </summary>
    static float Friction(Collider a, Collider b) =>
        ((a.sharedMaterial ? a.sharedMaterial.dynamicFriction : 0.6f) + (b.sharedMaterial ? b.sharedMaterial.dynamicFriction : 0.6f)) * 0.5f;

    // The record seen from the rigidbody's side goes to its objects; the other side gets the mirrored record.
    static void SendCollision(Collider mover, Collider target, Collision collision, string message)
    {
        Notify(mover, message, collision);
        var c = collision.contacts_.Length > 0 ? collision.contacts_[0] : default;
        Notify(target, message, new Collision
        {
            collider_ = mover,
            relativeVelocity_ = -collision.relativeVelocity_,
            impulse_ = -collision.impulse_,
            contacts_ = new[] { new ContactPoint { point_ = c.point_, normal_ = -c.normal_ } },
        });
    }

    // Unity sends physics messages to the collider's object and to its rigidbody's object, disabled scripts included.
    static void Notify(Collider c, string message, object argument)
    {
        if (!c) return;
        var targets = new List<GameObject> { c.gameObject };
        var rb = c.attachedRigidbody;
        if (rb && rb.gameObject != c.gameObject) targets.Add(rb.gameObject);
        foreach (var go in targets)
            foreach (var b in go.components.ToArray().OfType<MonoBehaviour>())
                Engine.Send(b, message, argument);
    }

    // Trigger pairs: a trigger overlapping another collider where one side moves (a rigidbody or a character motor).
    static void Triggers(List<Collider> all)
    {
        var moving = new Dictionary<Collider, bool>();
        bool Moving(Collider c)
        {
            if (!moving.TryGetValue(c, out var value))
                moving[c] = value = c.attachedRigidbody || c.GetComponentInParent<KinematicCharacterController.KinematicCharacterMotor>();
            return value;
        }
        var now = new HashSet<(Collider, Collider)>();
        var shapes = all.ToDictionary(c => c, c => c.Shape);
        foreach (var trigger in all)
        {
            if (!trigger.isTrigger) continue;
            var ts = shapes[trigger];
            var tb = ts.Bounds;
            foreach (var other in all)
            {
                if (other == trigger || (other.isTrigger && other.GetInstanceID() < trigger.GetInstanceID())) continue;
                if (!Moving(trigger) && !Moving(other)) continue;
                var ra = trigger.attachedRigidbody;
                if (ra && ra == other.attachedRigidbody) continue;
                if (!Physics.MayCollide(trigger, other)) continue;
                var os = shapes[other];
                if (!BoundsOverlap(tb, os.Bounds) || !Geo.Overlap(ts, os)) continue;
                now.Add((trigger, other));
            }
        }
        foreach (var (trigger, other) in now)
        {
            string message = touching.Contains((trigger, other)) ? "OnTriggerStay" : "OnTriggerEnter";
            Notify(trigger, message, other);
            Notify(other, message, trigger);
        }
        foreach (var (trigger, other) in touching)
            if (!now.Contains((trigger, other)) && Alive(trigger) && Alive(other))
            {
                Notify(trigger, "OnTriggerExit", other);
                Notify(other, "OnTriggerExit", trigger);
            }
        touching = now;
    }
}
