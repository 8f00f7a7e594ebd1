// Stand-in for the Kinematic Character Controller package as the game uses it (not that package's code): a motor
// that holds the character's capsule, position and grounding, with collide-and-slide and ground-probe helpers
// that the game's CharacterMotor stand-in calls each fixed step.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Collider GroundCollider;
        public Vector3 GroundPoint;
    }

    // The game's character controllers (RoR2.CharacterMotor) derive from this and reach their motor through Motor.
    public abstract class BaseCharacterController : MonoBehaviour
    {
        KinematicCharacterMotor motor;
        public KinematicCharacterMotor Motor
        {
            get => motor ? motor : motor = GetComponent<KinematicCharacterMotor>();
            set => motor = value;
        }

        public void SetupCharacterMotor(KinematicCharacterMotor motor)
        {
            Motor = motor;
            if (motor) motor.CharacterController = this;
        }
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public BaseCharacterController CharacterController;
        public bool playerCharacter;
        public LayerMask CollidableLayers = -1;
        public float MaxStableSlopeAngle = 60f;
        public float GroundDetectionExtraDistance;
        public Vector3 BaseVelocity;
        public CharacterGroundingReport GroundingStatus;
        public const float CollisionOffset = 0.01f;
        public const int MaxMovementIterations = 4;
        float mustUngroundUntil = float.NegativeInfinity;

        public KinematicCharacterMotor() => PhysicsSimulation.Hook();

        void Awake()
        {
            EnsureCapsule();
            if (!CharacterController) CharacterController = GetComponent<BaseCharacterController>();
            if (CharacterController) CharacterController.SetupCharacterMotor(this);
        }

        CapsuleCollider EnsureCapsule()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
            return Capsule;
        }

        /// <summary>
        /// This stub reads the transform position directly, while the real motor keeps a separate
        /// transient position that its simulation updates before writing it back.
        /// </summary>
        public Vector3 TransientPosition => transform.position;
        public Vector3 CharacterUp => transform.rotation * Vector3.up;
        /// <summary>
        /// This stub returns BaseVelocity alone, while the real motor also adds the velocity of a
        /// rigidbody the character stands on.
        /// </summary>
        public Vector3 Velocity => BaseVelocity;
        public float CapsuleRadius => EnsureCapsule().radius;
        public float CapsuleHeight => EnsureCapsule().height;

        /// <summary>
        /// This stub ignores bypassInterpolation and only moves the transform, while the real motor
        /// also resets its simulation and interpolation positions.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true) =>
            transform.SetPositionAndRotation(position, rotation);

        // Leaves the ground now and keeps the ground probe from grounding again for the given time.
        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundUntil = Time.time + time;
            GroundingStatus = new CharacterGroundingReport { GroundNormal = CharacterUp };
        }
        public bool MustUnground() => Time.time < mustUngroundUntil;

        public bool IsStableOnNormal(Vector3 normal) => Vector3.Angle(CharacterUp, normal) <= MaxStableSlopeAngle;

        // Colliders the capsule may run into: enabled, not triggers, in CollidableLayers and the layer matrix,
        // not its own (this object or its children), not ignored with Physics.IgnoreCollision.
        List<Collider> Obstacles(Bounds sweep)
        {
            var capsule = EnsureCapsule();
            var result = new List<Collider>();
            foreach (var c in Physics.Colliders())
            {
                if (c.isTrigger || c == capsule || c.transform.IsChildOf(transform)) continue;
                if ((CollidableLayers & (1 << c.gameObject.layer)) == 0 || !Physics.MayCollide(capsule, c)) continue;
                var b = c.bounds;
                if (b.min.x > sweep.max.x || b.max.x < sweep.min.x || b.min.y > sweep.max.y || b.max.y < sweep.min.y || b.min.z > sweep.max.z || b.max.z < sweep.min.z) continue;
                result.Add(c);
            }
            return result;
        }

        static Bounds Swept(Shape shape, Vector3 displacement, float margin)
        {
            Bounds a = shape.Bounds, b = shape.Moved(displacement).Bounds;
            var min = Vector3.Min(a.min, b.min) - Vector3.one * margin;
            var max = Vector3.Max(a.max, b.max) + Vector3.one * margin;
            return new Bounds((min + max) * 0.5f, max - min);
        }

        bool FirstHit(Vector3 displacement, Func<Collider, bool> isColliderValid, Dictionary<Collider, bool> validity,
            out float distance, out Collider hitCollider, out Vector3 point, out Vector3 normal)
        {
            distance = float.PositiveInfinity; hitCollider = null; point = normal = Vector3.zero;
            float length = displacement.magnitude;
            if (length < 1e-6f) return false;
            var dir = displacement / length;
            var shape = EnsureCapsule().Shape;
            foreach (var c in Obstacles(Swept(shape, displacement, CollisionOffset * 2f)))
            {
                if (!Geo.Sweep(shape, dir, length + CollisionOffset, c.Shape, out var t, out var p, out var n, out _) || t >= distance) continue;
                if (isColliderValid != null)
                {
                    if (!validity.TryGetValue(c, out var valid)) validity[c] = valid = isColliderValid(c);
                    if (!valid) continue;
                }
                distance = t; hitCollider = c; point = p; normal = n;
            }
            return hitCollider != null;
        }

        // Pushes the capsule out of blocking colliders it overlaps (e.g. after SetPosition into a wall).
        void Depenetrate(Func<Collider, bool> isColliderValid, Dictionary<Collider, bool> validity)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                bool moved = false;
                var shape = EnsureCapsule().Shape;
                foreach (var c in Obstacles(Swept(shape, Vector3.zero, CollisionOffset)))
                {
                    if (!Geo.Penetration(shape, c.Shape, out var push)) continue;
                    if (isColliderValid != null)
                    {
                        if (!validity.TryGetValue(c, out var valid)) validity[c] = valid = isColliderValid(c);
                        if (!valid) continue;
                    }
                    var step = push + push.normalized * CollisionOffset;
                    transform.position += step;
                    shape = shape.Moved(step);
                    moved = true;
                }
                if (!moved) break;
            }
        }

        // Moves the capsule by a displacement with collide-and-slide; returns the displacement actually made.
        // isColliderValid decides, per collider met, whether it blocks; onHit(collider, point, normal) reports each blocking hit.
        public Vector3 MoveAndSlide(Vector3 displacement, Func<Collider, bool> isColliderValid = null, Action<Collider, Vector3, Vector3> onHit = null)
        {
            var start = transform.position;
            var validity = new Dictionary<Collider, bool>();
            Depenetrate(isColliderValid, validity);
            var remaining = displacement;
            for (int i = 0; i < MaxMovementIterations && remaining.sqrMagnitude > 1e-10f; i++)
            {
                if (!FirstHit(remaining, isColliderValid, validity, out var t, out var hit, out var point, out var normal))
                {
                    transform.position += remaining;
                    break;
                }
                float length = remaining.magnitude;
                var dir = remaining / length;
                float move = Mathf.Max(t - CollisionOffset, 0f);
                transform.position += dir * move;
                onHit?.Invoke(hit, point, normal);
                remaining = dir * (length - move);
                float into = Vector3.Dot(remaining, normal);
                if (into < 0f) remaining -= normal * into;
                // Sliding on a wall does not climb it: a steep hit keeps the slide from gaining height.
                if (!IsStableOnNormal(normal))
                {
                    float up = Vector3.Dot(remaining, CharacterUp);
                    if (up > 0f && Vector3.Dot(displacement, CharacterUp) <= 0f) remaining -= CharacterUp * up;
                }
            }
            return transform.position - start;
        }

        // Probes the ground under the capsule and updates GroundingStatus.
        // Stable ground found within probeDistance snaps the capsule onto it. Returns GroundingStatus.IsStableOnGround.
        public bool ProbeGround(float probeDistance = 0.1f, Func<Collider, bool> isColliderValid = null)
        {
            var report = new CharacterGroundingReport { GroundNormal = CharacterUp };
            if (!MustUnground())
            {
                var down = -CharacterUp * (Mathf.Max(probeDistance, 0f) + GroundDetectionExtraDistance + CollisionOffset);
                if (FirstHit(down, isColliderValid, new Dictionary<Collider, bool>(), out var t, out var hit, out var point, out var normal))
                {
                    report.FoundAnyGround = true;
                    report.IsStableOnGround = IsStableOnNormal(normal);
                    report.GroundNormal = normal;
                    report.GroundCollider = hit;
                    report.GroundPoint = point;
                    if (report.IsStableOnGround) transform.position += -CharacterUp * Mathf.Max(t - CollisionOffset, 0f);
                }
            }
            GroundingStatus = report;
            return report.IsStableOnGround;
        }
    }
}
