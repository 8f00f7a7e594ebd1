// Stand-in for the game's character motors and map zones (not the game's code): velocity, root motion,
// gravity granters, grounding and movement hits on the kinematic character motor; rigidbody motor; out-of-bounds zones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// PhysForce.Apply turns a force impulse into a velocity change, and both motors call it. Its
    /// flags choose whether mass divides the force, whether upward change is dropped for
    /// knockup-immune bodies, whether velocity resets first, and whether the push only tops
    /// velocity up to the force's size along its direction. CharacterMotor runs one step each
    /// physics tick on the authority side: it steers toward moveDirection, adds gravity unless the
    /// granter counts cancel it, slides the capsule, and raises hit and landing events. MapZone
    /// records each body's last safe position and teleports a body that crosses it back there or to
    /// an explicit destination.
    /// </summary>
    [Flags]
    public enum PhysForceFlags : ushort
    {
        none = 0, ignoreGroundStick = 1, disableAirControlUntilCollision = 2, massIsOne = 4, resetVelocity = 8, doNotExceed = 16, respectKnockupImmune = 32,
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public PhysForceFlags flags;

        public static PhysForceInfo Create() => new PhysForceInfo { force = Vector3.zero, flags = PhysForceFlags.none };

        bool Get(PhysForceFlags flag) => (flags & flag) != 0;
        void Set(PhysForceFlags flag, bool value) => flags = value ? flags | flag : flags & ~flag;
        public bool ignoreGroundStick { get => Get(PhysForceFlags.ignoreGroundStick); set => Set(PhysForceFlags.ignoreGroundStick, value); }
        public bool disableAirControlUntilCollision { get => Get(PhysForceFlags.disableAirControlUntilCollision); set => Set(PhysForceFlags.disableAirControlUntilCollision, value); }
        public bool massIsOne { get => Get(PhysForceFlags.massIsOne); set => Set(PhysForceFlags.massIsOne, value); }
        public bool resetVelocity { get => Get(PhysForceFlags.resetVelocity); set => Set(PhysForceFlags.resetVelocity, value); }
        public bool doNotExceed { get => Get(PhysForceFlags.doNotExceed); set => Set(PhysForceFlags.doNotExceed, value); }
        public bool respectKnockupImmune { get => Get(PhysForceFlags.respectKnockupImmune); set => Set(PhysForceFlags.respectKnockupImmune, value); }
    }

    public interface IPhysMotor
    {
        float mass { get; }
        Vector3 velocity { get; set; }
        Vector3 velocityAuthority { get; set; }
        void ApplyForceImpulse(in PhysForceInfo physForceInfo);
    }

    static class PhysForce
    {
        // The velocity change a force info asks for, shared by both motors.
        internal static Vector3 Apply(Vector3 velocity, float mass, in PhysForceInfo info, CharacterBody body)
        {
            var change = info.massIsOne ? info.force : info.force / Mathf.Max(0.0001f, mass);
            if (info.respectKnockupImmune && body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockup) != 0 && change.y > 0f) change.y = 0f;
            if (info.resetVelocity) velocity = Vector3.zero;
            if (!info.doNotExceed) return velocity + change;
            float size = change.magnitude;
            if (size < 1e-6f) return velocity;
            var direction = change / size;
            float along = Vector3.Dot(velocity, direction);
            return along >= size ? velocity : velocity + direction * (size - Mathf.Max(0f, along));
        }
    }

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() =>
            channeledAntiGravityGranterCount <= 0 && (antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0);
    }

    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;
        public bool CheckShouldUseFlight() => channeledFlightGranterCount > 0;
    }

    public class CharacterMotor : BaseCharacterController, IPhysMotor
    {
        public struct MovementHitInfo
        {
            public Vector3 velocity;
            public Collider hitCollider;
            public Vector3 hitNormal;
            public Vector3 hitPoint;
        }
        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);

        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
            public bool isValidForEffect;
            public bool ownerOnGround;
        }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        public event MovementHitDelegate onMovementHit;
        public event HitGroundDelegate onHitGroundServer, onHitGroundAuthority;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public float walkSpeedPenaltyCoefficient = 1f;
        public int jumpCount;
        public bool netIsGrounded;
        public float lastGroundedTime = float.NegativeInfinity;
        public bool useGravity { get; private set; } = true;
        public bool isFlying { get; private set; }

        CharacterGravityParameters gravityParameters_;
        CharacterFlightParameters flightParameters_;
        public CharacterGravityParameters gravityParameters
        {
            get => gravityParameters_;
            set { gravityParameters_ = value; useGravity = value.CheckShouldUseGravity(); }
        }
        public CharacterFlightParameters flightParameters
        {
            get => flightParameters_;
            set { flightParameters_ = value; isFlying = value.CheckShouldUseFlight(); }
        }

        CharacterBody body;
        NetworkIdentity networkIdentity;

        float IPhysMotor.mass => mass;
        Vector3 IPhysMotor.velocity { get => velocity; set => velocity = value; }
        public Vector3 velocityAuthority { get => velocity; set => velocity = value; }

        public CapsuleCollider capsuleCollider => Motor ? Motor.Capsule : GetComponent<CapsuleCollider>();
        public bool hasEffectiveAuthority => networkIdentity ? Util.HasEffectiveAuthority(networkIdentity) : true;
        public bool isGrounded => hasEffectiveAuthority ? Motor && Motor.GroundingStatus.IsStableOnGround : netIsGrounded;
        public float walkSpeed => (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
        public float acceleration => body ? body.acceleration : 80f;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            networkIdentity = GetComponent<NetworkIdentity>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
            SetupCharacterMotor(Motor);
            useGravity = gravityParameters_.CheckShouldUseGravity();
            isFlying = flightParameters_.CheckShouldUseFlight();
        }

        void Start()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!networkIdentity) networkIdentity = GetComponent<NetworkIdentity>();
        }

        // One simulation step: PreMove sets the velocity, then the capsule slides by velocity and root motion and probes the ground.
        void FixedUpdate()
        {
            if (!Motor) return;
            if (!body) body = GetComponent<CharacterBody>();
            if (!hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            bool wasGrounded = Motor.GroundingStatus.IsStableOnGround;
            PreMove(dt);
            // On stable ground the velocity follows the ground plane instead of pushing into it.
            if (wasGrounded && !Motor.MustUnground() && Motor.GroundingStatus.IsStableOnGround)
            {
                var normal = Motor.GroundingStatus.GroundNormal;
                if (normal.sqrMagnitude > 0.5f && Vector3.Dot(velocity, normal) < 0f) velocity -= normal * Vector3.Dot(velocity, normal);
            }
            var incoming = velocity;
            var displacement = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (displacement.sqrMagnitude > 1e-12f)
                Motor.MoveAndSlide(displacement, IsColliderValidForCollisions, OnMoveHit);
            // A body rising through the air does not land.
            if (wasGrounded || velocity.y <= 0.01f)
                Motor.ProbeGround(wasGrounded ? 0.3f : 0.1f, IsColliderValidForCollisions);
            bool grounded = Motor.GroundingStatus.IsStableOnGround;
            if (grounded)
            {
                if (velocity.y < 0f) velocity.y = 0f;
                lastGroundedTime = Time.fixedTime;
                jumpCount = 0;
            }
            netIsGrounded = grounded;
            if (grounded && !wasGrounded)
            {
                disableAirControlUntilCollision = false;
                var info = new HitGroundInfo { velocity = incoming, position = body ? body.footPosition : transform.position, isValidForEffect = true, ownerOnGround = true };
                onHitGroundAuthority?.Invoke(ref info);
                if (NetworkServer.active) onHitGroundServer?.Invoke(ref info);
            }
        }

        void OnMoveHit(Collider collider, Vector3 point, Vector3 normal)
        {
            var hit = new MovementHitInfo { velocity = velocity, hitCollider = collider, hitNormal = normal, hitPoint = point };
            onMovementHit?.Invoke(ref hit);
            disableAirControlUntilCollision = false;
            float into = Vector3.Dot(velocity, normal);
            if (into < 0f) velocity -= normal * into;
        }

        // Walk toward moveDirection with the body's acceleration (air control when airborne), then fall while gravity applies.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PreMove(float deltaTime)
        {
            if (!hasEffectiveAuthority) return;
            float accel = acceleration;
            if (!isFlying && !isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
            var target = moveDirection * walkSpeed;
            var current = velocity;
            if (!isFlying) { target.y = 0f; current.y = 0f; }
            current = Vector3.MoveTowards(current, target, accel * deltaTime);
            if (!isFlying) current.y = velocity.y;
            if (useGravity) current.y += Physics.gravity.y * deltaTime;
            velocity = current;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsColliderValidForCollisions(Collider coll) => coll && coll.enabled && !coll.isTrigger;

        public void ApplyForceImpulse(in PhysForceInfo physForceInfo)
        {
            if (!hasEffectiveAuthority) return;
            var before = velocity;
            velocity = PhysForce.Apply(velocity, mass, physForceInfo, body);
            if (physForceInfo.disableAirControlUntilCollision) disableAirControlUntilCollision = true;
            if (Motor && (physForceInfo.ignoreGroundStick || velocity.y - before.y > 0f) && velocity.y > 0f) Motor.ForceUnground();
        }

        public void Jump(float horizontalMultiplier, float verticalMultiplier, bool vault = false)
        {
            float power = (body ? body.jumpPower : 15f) * verticalMultiplier;
            var horizontal = new Vector3(moveDirection.x, 0f, moveDirection.z) * (walkSpeed * horizontalMultiplier);
            velocity = vault ? moveDirection * power : new Vector3(horizontal.x == 0f ? velocity.x : horizontal.x, power, horizontal.z == 0f ? velocity.z : horizontal.z);
            if (Motor) Motor.ForceUnground();
        }
    }

    public class RigidbodyMotor : MonoBehaviour, IPhysMotor
    {
        public Rigidbody rigid;
        public Vector3 moveVector;
        public bool canTakeImpactDamage = true;
        public event CharacterMotor.MovementHitDelegate onMovementHit;
        CharacterBody body;

        public float mass => rigid ? rigid.mass : 1f;
        public Vector3 velocity { get => rigid ? rigid.velocity : Vector3.zero; set { if (rigid) rigid.velocity = value; } }
        public Vector3 velocityAuthority { get => velocity; set => velocity = value; }

        void Awake()
        {
            if (!rigid) rigid = GetComponent<Rigidbody>();
            body = GetComponent<CharacterBody>();
        }

        // Steers the rigidbody's velocity toward moveVector times the body's speed.
        void FixedUpdate()
        {
            if (!rigid || rigid.isKinematic) return;
            float speed = body ? body.moveSpeed : 7f, accel = body ? body.acceleration : 80f;
            var target = moveVector * speed;
            rigid.velocity = Vector3.MoveTowards(rigid.velocity, new Vector3(target.x, rigid.useGravity ? rigid.velocity.y : target.y, target.z), accel * Time.fixedDeltaTime);
        }

        void OnCollisionEnter(Collision collision)
        {
            if (collision == null) return;
            var hit = new CharacterMotor.MovementHitInfo { velocity = collision.relativeVelocity, hitCollider = collision.collider };
            if (collision.contactCount > 0)
            {
                var contact = collision.GetContact(0);
                hit.hitNormal = contact.normal;
                hit.hitPoint = contact.point;
            }
            onMovementHit?.Invoke(ref hit);
        }

        public void ApplyForceImpulse(in PhysForceInfo physForceInfo)
        {
            if (rigid && !rigid.isKinematic) rigid.velocity = PhysForce.Apply(rigid.velocity, mass, physForceInfo, body);
        }
    }

    public class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }

        public TriggerType triggerType;
        public ZoneType zoneType;
        public Transform explicitDestination;
        public GameObject explicitSpawnEffectPrefab;

        // When the physics stand-in sends no trigger messages, the zone watches each body's collider itself.
        static bool triggerMessagesSeen;
        readonly HashSet<Collider> inside = new();
        readonly Dictionary<CharacterBody, Vector3> safePositions = new();

        void OnTriggerEnter(Collider other)
        {
            triggerMessagesSeen = true;
            if (!inside.Add(other)) return;
            if (triggerType == TriggerType.TriggerEnter) TryZoneStart(other);
        }

        void OnTriggerExit(Collider other)
        {
            triggerMessagesSeen = true;
            if (!inside.Remove(other)) return;
            if (triggerType == TriggerType.TriggerExit) TryZoneStart(other);
        }

        void FixedUpdate()
        {
            var volumes = GetComponents<Collider>().Where(c => c && c.enabled && c.isTrigger).ToArray();
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body) continue;
                var bodyCollider = body.GetComponent<Collider>();
                if (!bodyCollider) continue;
                var point = bodyCollider.bounds.center;
                bool within = volumes.Any(v => (v.ClosestPoint(point) - point).sqrMagnitude < 1e-6f);
                // The last place a body stood on the safe side of the zone is where it is brought back to.
                bool safe = within == (triggerType == TriggerType.TriggerExit);
                if (safe && body.characterMotor && body.characterMotor.isGrounded) safePositions[body] = body.transform.position;
                else if (safe && !safePositions.ContainsKey(body)) safePositions[body] = body.transform.position;
                if (triggerMessagesSeen) continue;
                if (within && inside.Add(bodyCollider)) { if (triggerType == TriggerType.TriggerEnter) TryZoneStart(bodyCollider); }
                else if (!within && inside.Remove(bodyCollider)) { if (triggerType == TriggerType.TriggerExit) TryZoneStart(bodyCollider); }
            }
            foreach (var gone in safePositions.Keys.Where(b => !b).ToList()) safePositions.Remove(gone);
            inside.RemoveWhere(c => !c);
        }

        // A body's collider crossed the zone: an out-of-bounds zone brings the body back to a safe point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryZoneStart(Collider other)
        {
            if (!other) return false;
            var body = other.GetComponent<CharacterBody>();
            if (!body) return false;
            var inventory = body.inventory;
            if (inventory && inventory.GetItemCount(DLC4Content.Items.IgnoreMapZonesUntilRemoval) > 0) return false;
            if (zoneType == ZoneType.KickOutPlayers && (!body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player)) return false;
            if (!Util.HasEffectiveAuthority(body.gameObject) && !NetworkServer.active) return false;
            TeleportBody(body);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TeleportBody(CharacterBody characterBody)
        {
            if (!characterBody) return;
            Vector3 destination;
            if (explicitDestination) destination = explicitDestination.position;
            else if (!safePositions.TryGetValue(characterBody, out destination))
            {
                var volume = GetComponent<Collider>();
                destination = volume ? volume.bounds.center : transform.position;
            }
            var motor = characterBody.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                if (motor.Motor) motor.Motor.SetPosition(destination, true);
                else characterBody.transform.position = destination;
            }
            else characterBody.transform.position = destination;
            if (explicitSpawnEffectPrefab) EffectManager.SimpleEffect(explicitSpawnEffectPrefab, destination, Quaternion.identity, true);
        }
    }
}
