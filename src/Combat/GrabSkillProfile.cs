/*
 * Per-character grab settings read by the grab states. They set which states keep a victim held
 * and which ones make a grab give way, the hammer and throw pose timings, the damage for targets
 * that cannot be grabbed, and the throw velocity. Subclasses override the virtual members; the
 * defaults give a plain, unsynchronised throw.
 */
using EntityStates;
using RoR2;
using RiskOfInvincible.Flight;
using UnityEngine;

namespace RiskOfInvincible.Combat {
    /// <summary>Character-owned grab behaviour.</summary>
    public class GrabSkillProfile : MonoBehaviour {
        internal const float DefaultNonGrabbableDamage = 4.5f;
        public virtual float NonGrabbableDamage => DefaultNonGrabbableDamage;
        public virtual bool HoldsDuring(EntityState state) => state is CrushingGrasp || state is GraspRelease;
        public virtual bool YieldsTo(EntityState state) => false;
        public virtual void BeginGrabDive() => MeleeCombat.Clip(gameObject, "ROI_GrabDive");
        public virtual bool AnimatedThrow => false;
        /// <summary>Start the authority clock, then recover and bridge it on clients.</summary>
        public virtual bool SynchronizeThrow => false;
        public virtual bool AiAutoThrows => false;
        public virtual float HammerContact => 0.25f;
        public virtual float HammerDuration => 0.6f;
        public virtual float ThrowRelease => 0.35f;
        public virtual float ThrowDuration => 0.65f;
        public virtual float ThrowStun => 1f;
        public virtual Vector3 CaptureThrowMomentum() => Vector3.zero;
        public virtual Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim, Vector3? momentum) => ThrowVelocity(victim, slam, aim);
        public virtual void PrepareThrowPlayback(CharacterBody victim) { }
        /// <summary>
        /// A slam sends the victim straight down at 70. Otherwise aim × 5000 plus 900 upward is
        /// divided by the victim's mass, and half the holder's motor velocity is added. The sum is
        /// clamped to length 70.
        /// </summary>
        public virtual Vector3 ThrowVelocity(CharacterBody victim, bool slam, Vector3 aim) {
            if (slam) return Vector3.down * 70f;
            var holder = GetComponent<CharacterBody>();
            var inherited = holder.characterMotor ? holder.characterMotor.velocity * 0.5f : Vector3.zero;
            return Vector3.ClampMagnitude((aim * 5000f + Vector3.up * 900f) / CombatPhysics.Mass(victim) + inherited, 70f);
        }
    }
}
