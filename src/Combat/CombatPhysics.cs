/*
 * Server-side melee physics: mass and velocity lookup, knockback impulses, and capsule sweeps for
 * dashes, punches, pushes and thrown bodies. Contacts is the shared sweep; it filters overlapping
 * hurt boxes, finds a surface point on the path, checks line of sight and records each accepted
 * health component in the caller's struck set, so a set hits each target once. Impulse and
 * SonicPush never move bosses, champions or player-controlled bodies, while Dash and throws still
 * pass force through HitHurtBox. Every method that applies hits or forces returns early on
 * clients.
 */
using System.Collections.Generic;
using R2API;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    public static class CombatPhysics
    {
        /// <summary>
        /// One accepted hit: the hurt box and the surface point on the swept path.
        /// </summary>
        private readonly struct Contact
        {
            internal readonly HurtBox HurtBox;
            internal readonly Vector3 Point;
            internal CharacterBody Body { get { return HurtBox.healthComponent.body; } }
            internal Contact(HurtBox hurtBox, Vector3 point) { HurtBox = hurtBox; Point = point; }
        }
        /// <summary>
        /// A null body counts as mass 100; otherwise the physics motor's mass, else the
        /// Rigidbody's, else 100, never below 1, so divisions by mass stay finite.
        /// </summary>
        public static float Mass(CharacterBody body)
        {
            if (!body) return 100F;
            IPhysMotor motor = body.GetComponent<IPhysMotor>();
            return Mathf.Max(1F, motor != null ? motor.mass : body.GetComponent<Rigidbody>()?.mass ?? 100F);
        }
        public static Vector3 Velocity(CharacterBody body)
        {
            if (!body) return Vector3.zero;
            IPhysMotor motor = body.GetComponent<IPhysMotor>();
            return motor != null ? motor.velocity : body.GetComponent<Rigidbody>()?.velocity ?? Vector3.zero;
        }
        private static bool Movable(CharacterBody body)
        {
            // Only these bodies are moved by Impulse, get corpse launches, or are stunned by
            // sweeps.
            return body && !body.isBoss && !body.isChampion && !body.isPlayerControlled;
        }
        /// <summary>
        /// Only for movable bodies that are already dead, with a non-trivial impulse and a
        /// registered effect. The impulse becomes a velocity capped at 70, e.g. 3500 on mass 100
        /// gives 35; a networked effect carries its direction and speed.
        /// </summary>
        public static void DeathImpulse(CharacterBody body, Vector3 impulse)
        {
            if (!NetworkServer.active || !Movable(body) || !body.healthComponent || body.healthComponent.alive || impulse.sqrMagnitude < 0.001F || !CombatEffects.CorpseLaunch) return;
            Vector3 velocity = Vector3.ClampMagnitude(impulse / Mass(body), 70F);
            EffectData data = new EffectData { origin = body.corePosition, rotation = Quaternion.LookRotation(velocity.normalized), genericFloat = velocity.magnitude };
            data.SetNetworkedObjectReference(body.gameObject); CombatEffects.Spawn(CombatEffects.CorpseLaunch, data, true);
        }
        public static void Impulse(CharacterBody body, Vector3 impulse, bool reset = false, float maximumSpeed = 70F)
        {
            if (!NetworkServer.active || !Movable(body) || !body.healthComponent) return;
            PhysForceInfo force = PhysForceInfo.Create();
            // Capping the force at mass times maximumSpeed limits the velocity change, e.g. 7000
            // for mass 100 at the default 70.
            force.force = Vector3.ClampMagnitude(impulse, Mass(body) * maximumSpeed);
            force.massIsOne = false; force.ignoreGroundStick = true; force.disableAirControlUntilCollision = true; force.respectKnockupImmune = true;
            force.resetVelocity = reset; force.doNotExceed = false;
            body.healthComponent.TakeDamageForce(force);
            // Passes the capped force, which launches a corpse only if the hit has already killed
            // the body.
            DeathImpulse(body, force.force);
        }

        /// <summary>
        /// Lazy iterator: struck is updated as each contact is reached, so a target already in the
        /// set, or added by an earlier contact, is skipped.
        /// </summary>
        private static IEnumerable<Contact> Contacts(CharacterBody owner,
            Vector3 from, Vector3 to, float radius, HashSet<HealthComponent> struck,
            bool requireSightFromStart = false)
        {
            Collider[] hits = Physics.OverlapCapsule(from, to, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                HurtBox hurtBox = hits[i].GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !MeleeCombat.Enemy(owner, health.body, true) || !MeleeCombat.Combatant(health.body)
                    || !GrabContactGeometry.Valid(hurtBox, health) || struck.Contains(health)) continue;
                // The point is refined in three steps: nearest path point to the collider center,
                // the collider surface nearest that, then the path point nearest the surface.
                Vector3 candidate = Closest(from, to, hits[i].bounds.center);
                Vector3 surface = GrabContactGeometry.Surface(hits[i], candidate);
                candidate = Closest(from, to, surface);
                // Punches check sight from the sweep start, so hits cannot pass through walls
                // between the fist's origin and the target; others check from the nearest path
                // point.
                Vector3 blockingFrom = requireSightFromStart ? from : candidate;
                if (!GrabContactGeometry.ClearPath(blockingFrom, surface, health.body)) continue;
                // Added before yielding, so a caller that skips the contact still leaves the
                // target marked as struck.
                struck.Add(health);
                yield return new Contact(hurtBox, surface);
            }
        }
        /// <summary>
        /// Projects onto the segment and clamps to its ends, e.g. from (0,0,0) to (10,0,0) maps
        /// (4,3,0) to (4,0,0) and (-2,1,0) to from; the 0.0001 floor makes a zero-length segment
        /// return from.
        /// </summary>
        public static Vector3 Closest(Vector3 from, Vector3 to, Vector3 point)
        { Vector3 d = to - from; return from + d * Mathf.Clamp01(Vector3.Dot(point - from, d) / Mathf.Max(0.0001F, d.sqrMagnitude)); }
        public static void PushContacts(CharacterBody owner, Vector3 from, Vector3 to,
            HashSet<HealthComponent> struck, float speed)
        {
            if (!NetworkServer.active) return;
            // When the endpoints coincide, the owner's aim gives the heading.
            Vector3 heading = (to - from).sqrMagnitude > 0.001F ? (to - from).normalized : owner.inputBank.aimDirection;
            foreach (Contact contact in Contacts(owner, from, to, 1.8F, struck))
            {
                CharacterBody body = contact.Body;
                // A body this owner is carrying is not pushed, though Contacts has already
                // recorded it as struck.
                if (owner.GetComponent<CarryLink>()?.IsHolding(body) == true) continue;
                Vector3 side = Vector3.ProjectOnPlane(body.corePosition - owner.corePosition, heading).normalized;
                if (side.sqrMagnitude < 0.001F) side = Vector3.Cross(heading, Vector3.up).normalized;
                // Per unit of mass the push is 8 forward, 16 sideways, 4 up, about 18.3, scaled by
                // speed/40 within 0.5 to 1.5; speed 40 gives factor 1.
                Impulse(body, (heading * 8F + side * 16F + Vector3.up * 4F) * Mass(body) * Mathf.Clamp(speed / 40F, 0.5F, 1.5F));
            }
        }
        public static void Dash(CharacterBody owner, Vector3 from, Vector3 to, HashSet<HealthComponent> struck)
        { Dash(owner, from, to, struck, 3F); }
        public static void Dash(CharacterBody owner, Vector3 from, Vector3 to,
            HashSet<HealthComponent> struck, float damageCoefficient)
        { Dash(owner, from, to, struck, damageCoefficient, Velocity(owner).magnitude); }
        public static void Dash(CharacterBody owner, Vector3 from, Vector3 to,
            HashSet<HealthComponent> struck, float damageCoefficient, float speed)
        {
            if (!NetworkServer.active) return;
            // Falls back to the aim direction for a near-zero path, then normalizes.
            Vector3 heading = to - from; if (heading.sqrMagnitude < 0.001F) heading = owner.inputBank.aimDirection; heading.Normalize();
            // Speed scales force around 45: speed 45 gives 1, speed 10 is clamped to 0.35, and 90
            // is clamped to 1.35.
            float multiplier = Mathf.Clamp(speed / 45F, 0.35F, 1.35F);
            Vector3 horizontal = Vector3.Cross(Vector3.up, heading).normalized;
            // For a nearly vertical heading the cross product vanishes, so the owner's right is
            // used.
            if (horizontal.sqrMagnitude < 0.01F) horizontal = owner.transform.right;
            foreach (Contact contact in Contacts(owner, from, to, 1.8F, struck))
            {
                // Sends each target to whichever side of the path line its contact point lies on.
                CharacterBody body = contact.Body; float side = Vector3.Dot(contact.Point - Closest(from, to, contact.Point), horizontal) >= 0F ? 1F : -1F;
                // At multiplier 1 the force is about 29.8 times 120, near 3578; it is then capped
                // at mass times 42, e.g. 2100 for mass 50.
                Vector3 force = (heading * 18F + horizontal * side * 22F + Vector3.up * 9F) * (120F * multiplier);
                MeleeCombat.HitHurtBox(owner, contact.HurtBox, contact.Point,
                    damageCoefficient, Vector3.ClampMagnitude(force, Mass(body) * 42F), DamageSource.Utility);
                // Only movable targets that survive the hit get a 0.35 s stun.
                if (Movable(body) && body.healthComponent.alive) body.GetComponent<SetStateOnHurt>()?.SetStun(0.35F);
            }
        }
        public static bool PunchSweep(CharacterBody owner, Vector3 origin, Vector3 aim,
            float length, float radius, float damageCoefficient, float push, HashSet<HealthComponent> struck,
            out Vector3 impact)
        {
            // impact stays at origin when nothing is hit.
            impact = origin;
            if (!NetworkServer.active) return false;
            aim = aim.normalized;
            bool any = false;
            foreach (Contact contact in Contacts(owner, origin, origin + aim * length,
                radius, struck, true))
            {
                if (MeleeCombat.HitHurtBox(owner, contact.HurtBox, contact.Point,
                    damageCoefficient, aim * push, DamageSource.Primary))
                { if (!any) impact = contact.Point; any = true; }
            }
            return any;
        }
        /// <summary>
        /// Scans all bodies directly instead of using Contacts, so no struck set applies and each
        /// call can push the same target again.
        /// </summary>
        public static void SonicPush(CharacterBody owner, Vector3 origin)
        {
            if (!NetworkServer.active) return;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!MeleeCombat.Enemy(owner, body, true) || !Movable(body) || owner.GetComponent<CarryLink>()?.IsHolding(body) == true) continue;
                Vector3 offset = body.corePosition - origin; float distance = offset.magnitude;
                if (distance > 8F + body.radius
                    || Physics.Linecast(origin, body.corePosition, LayerIndex.world.mask)) continue;
                Vector3 away = offset.sqrMagnitude > 0.001F ? offset.normalized : owner.inputBank.aimDirection;
                // Strength falls from 1 at the origin to 0.25 at 8 units, e.g. 0.625 at 4; impulse
                // per unit mass is 8 away and 3 up.
                float multiplier = Mathf.Lerp(1F, 0.25F, Mathf.Clamp01(distance / 8F));
                Impulse(body, (away * 8F + Vector3.up * 3F) * (Mass(body) * multiplier));
            }
        }
        public static void ThrowContacts(CharacterBody owner, CharacterBody thrown, Vector3 from, Vector3 to,
            HashSet<HealthComponent> struck)
        {
            if (!NetworkServer.active) return;
            Vector3 path = to - from;
            // With no path, the thrown body's own velocity gives the direction.
            Vector3 forward = path.sqrMagnitude > 0.001F ? path.normalized : Velocity(thrown).normalized;
            foreach (Contact contact in Contacts(owner, from, to,
                thrown.radius + 0.5F, struck))
            {
                CharacterBody body = contact.Body;
                float closing = Vector3.Dot(Velocity(thrown) - Velocity(body), forward);
                // Only targets the thrown body is closing on faster than 1 unit per second are
                // hit.
                if (closing <= 1F) continue;
                // Unmovable targets count as mass 1000000, so the transfer depends almost only on
                // the thrown mass. Transfer gives 1.25 times min(speed, 70) divided by the sum of
                // inverse masses, capped at target mass times 35; e.g. 100 and 100 at closing
                // speed 20 gives 1250.
                float response = CollisionImpulseMath.Transfer(Mass(thrown), Movable(body) ? Mass(body) : 1000000F, closing);
                // The thrown body recoils by the same amount opposite its path.
                Impulse(thrown, -forward * response);
                MeleeCombat.HitHurtBox(owner, contact.HurtBox, contact.Point,
                    3.5F, forward * response + Vector3.up * Mathf.Min(response * 0.15F, Mass(body) * 5F), DamageSource.NoneSpecified);
                if (Movable(body) && body.healthComponent.alive) body.GetComponent<SetStateOnHurt>()?.SetStun(0.4F);
            }
        }
    }
}
