/*
 * Attached to a grabbed body by the server. Hold sets the holder to phase 1, links the carry and
 * stuns the victim. Each tick, while the holder's profile reports a holding state, it renews the
 * stun and snaps the victim to the carry position; otherwise it cancels. ReleaseAttack restores
 * the victim, then either hits and launches it for a slam or throws it. Restore runs once,
 * whichever exit path is taken.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfInvincible.Flight;
namespace RiskOfInvincible.Combat {
    [DefaultExecutionOrder(650)]
    public sealed class GrabbedVictim : MonoBehaviour, IGrabOccupancy {
        private CharacterBody holder;
        private CharacterBody victim;
        private bool restored;
        private GrabVictimMotion motion;
        private CarryLink carry;
        private NetworkInstanceId carryId;
        private float stunRefresh;
        public CharacterBody Holder => holder;
        public void Hold(CharacterBody owner) { holder = owner; victim = GetComponent<CharacterBody>(); holder.SetBuffCount(GrabState.PhaseBuff.buffIndex,1); holder.GetComponent<PunchAudioRelay>()?.Emit(victim.corePosition, false, false, false);
            motion=new GrabVictimMotion(victim); motion.Hold(); carry=holder.GetComponent<CarryLink>();
            if(carry){ carry.Hold(victim); carryId=carry.VictimId; }
            if (victim.characterMotor) victim.GetComponent<SetStateOnHurt>()?.SetStun(2.5f); }
        private void FixedUpdate() {
            // A released grab waits for its deferred destroy; it must not snap or stun the thrown victim.
            if (restored) return;
            stunRefresh-=Time.fixedDeltaTime;
            if (!NetworkServer.active || !holder || !holder.healthComponent.alive || !victim || !victim.healthComponent.alive) { Cancel(); return; }
            bool held=false; foreach (var machine in holder.GetComponents<EntityStateMachine>()) if (holder.GetComponent<GrabSkillProfile>()?.HoldsDuring(machine.state)==true) held=true;
            if (!held) { Cancel(); return; }
            // The stun is renewed to 0.6 s every 0.4 s, so it does not lapse while the victim is
            // held.
            if (stunRefresh<=0 && victim.characterMotor) { victim.GetComponent<SetStateOnHurt>()?.SetStun(.6f); stunRefresh=.4f; }
            SnapToHand(); }
        private void LateUpdate() { if (!restored && holder && victim && victim.healthComponent.alive) SnapToHand(); }
        private void SnapToHand() {
            if (carry) motion.Position(carry.DesiredCore(victim));
        }
        public void ReleaseAttack(bool slam, Vector3? throwDirection = null) => ReleaseAttack(slam,throwDirection,null);
        internal void ReleaseAttack(bool slam, Vector3? throwDirection, Vector3? throwMomentum) {
            // A throw carrying momentum first snaps the victim to the carry position, so the throw
            // starts from there.
            if (!holder || !victim) { Cancel(); return; } if (throwMomentum.HasValue) SnapToHand();
            Restore();
            if (slam) {
                var origin = victim.corePosition;
                // Identical fixed blow for players and clone AI; no charge readback.
                if (MeleeCombat.Hit(holder,victim,4f,Vector3.down*(70f*CombatPhysics.Mass(victim)),false,true,0f,1.5f,false,true,1f,DamageSource.Primary)) holder.GetComponent<PunchAudioRelay>()?.Emit(origin, true, false, false);
                // Only a victim that survives the slam hit is launched.
                if (victim.healthComponent.alive) victim.gameObject.AddComponent<ThrownVictim>().Launch(holder,true);
            }
            else victim.gameObject.AddComponent<ThrownVictim>().Launch(holder,false,throwDirection,throwMomentum);
            Cancel();
        }
        public void Cancel() { Restore(); Destroy(this); }
        private void Restore() {
            // Runs once; OnDisable, OnDestroy and Cancel can all reach it, and later calls return
            // here.
            if (restored) return; restored = true;
            if(carry) carry.Release(carryId);
            // A cancelled holder might already be gone even though its child is disabled
            // in the same scene-unload tick. Absent means there is no state to restore.
            if (holder && NetworkServer.active) holder.SetBuffCount(GrabState.PhaseBuff.buffIndex, 0); motion?.Restore(); }
        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}
