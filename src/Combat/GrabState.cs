/*
 * Runs the grab skill as two entity states and shares its phase through a hidden stacking buff. On
 * the authority, CrushingGrasp picks a target and steers toward it with root motion. The server
 * confirms contact, either directly or from a client report checked by GrabContactRules. A
 * confirmed grab attaches a GrabbedVictim (phase 1) or deals damage (phase 3), and a late dive
 * becomes phase 2. Once a target is held, input or clone AI moves to GraspRelease. That state lets
 * the victim go at once, at hammer contact, or at the throw release time.
 */
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfInvincible.Flight;
namespace RiskOfInvincible.Combat {
    /// <summary>Registered rather than RecalculateStats-managed so clients can read the authority's value.</summary>
    public static class GrabState {
        // 0 dive, 1 held, 2 missed, 3 struck a non-grabbable target.
        private static BuffDef phaseBuff;
        private static bool registered;
        /// <summary>
        /// PhaseBuff creates the definition lazily, so it can be read before Register runs. The
        /// registered flag means repeated Register calls add it to content only once.
        /// </summary>
        public static BuffDef PhaseBuff { get {
            // canStack lets the stack count carry the phase number 0–3, and isHidden keeps it off
            // the buff display.
            if (!phaseBuff) { phaseBuff = ScriptableObject.CreateInstance<BuffDef>(); phaseBuff.name = "ROI_GrabPhase"; phaseBuff.canStack = true; phaseBuff.isHidden = true; }
            return phaseBuff; } }
        public static void Register(ContentPack content) { if (registered) return; content.buffDefs.Add(new[] { PhaseBuff }); registered = true; }
    }

    /// <summary>Building-block grab: client may witness into the remote hull; the server accepts only intent-sized errors.</summary>
    public sealed class CrushingGrasp : BaseSkillState, IFlightSkillPolicy {
        private CharacterBody reachTarget;
        private NetworkInstanceId reachId;
        private Vector3 initialDirection;
        /// <summary>
        /// Shared by every instance in the process. Each authority entry takes the next value, so a
        /// contact report left over from an earlier dive fails the attempt check in
        /// ConfirmClientContact.
        /// </summary>
        private static uint nextAttempt;
        private uint attempt;
        private Vector3 startCore;
        /// <summary>
        /// Points from the motor core to the closest point on the target when that point is more
        /// than about 0.03 away (squared 0.001). Otherwise it falls back to the aim captured on
        /// entry. It is used as the knockback direction for non-grabbable hits.
        /// </summary>
        public Vector3 DiveDirection => reachTarget && GrabContactGeometry.TryClosest(reachTarget,MotorCore,out _,out var point) && (point-MotorCore).sqrMagnitude>.001f ? (point-MotorCore).normalized : initialDirection;
        private Vector3 coreOffset;
        private Vector3 entryVelocity;
        private float nextContactSend;
        private bool resumedMomentum;
        /// <summary>
        /// Negative means not yet held. It is set to fixedAge on the first tick that phase 1 is
        /// seen.
        /// </summary>
        private float heldAt = -1;
        private float speed;
        /// <summary>
        /// True while this state holds one anti-gravity granter count on the motor. ReleaseGravity
        /// removes that count once and clears the flag.
        /// </summary>
        private bool gravityOwned;
        private bool missed;
        public int PresentationPhase {
            get {
                var phase = characterBody.GetBuffCount(GrabState.PhaseBuff);
                // A buff count of 0 with a live carried victim reads as held, so presentation can
                // report phase 1 from the CarryLink alone.
                return phase == 0 && GetComponent<CarryLink>()?.HasLiveVictim == true ? 1 : phase;
            }
        }
        public FlightSkillMode FlightMode => PresentationPhase == 0 ? FlightSkillMode.SkillControlsMovement : FlightSkillMode.Continue;

        public override void OnEnter() {
            base.OnEnter();
            // Only the authority picks the target and captures the aim, start core and attempt
            // number. Other peers get them through OnDeserialize and resolve the target by network
            // id.
            if (isAuthority) { reachTarget = GrabContactGeometry.Target(characterBody, MeleeCombat.GrabRange); reachId = reachTarget ? reachTarget.GetComponent<NetworkIdentity>().netId : default; initialDirection = inputBank.aimDirection.normalized; startCore = characterBody.corePosition; attempt = ++nextAttempt; }
            // Offset of the core from the root, so MotorCore can rebuild the core from the motor's
            // transient position.
            coreOffset = characterBody.corePosition - transform.position;
            entryVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            ResolveTarget();
            GetComponent<GrabSkillProfile>()?.BeginGrabDive();
        }
        private void ResolveTarget() {
            // Returns early if the target is already resolved or no target id was chosen (value
            // 0).
            if (reachTarget || reachId.Value == 0) return;
            var source = NetworkServer.active ? NetworkServer.FindLocalObject(reachId) : ClientScene.FindLocalObject(reachId);
            reachTarget = source ? source.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// The write order must match OnDeserialize exactly: id, direction, attempt, start core.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(reachId); writer.Write(initialDirection); writer.Write(attempt); writer.Write(startCore); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); reachId = reader.ReadNetworkId(); initialDirection = reader.ReadVector3(); attempt = reader.ReadUInt32(); startCore = reader.ReadVector3(); }
        private Vector3 MotorCore => characterMotor ? characterMotor.Motor.TransientPosition + coreOffset : characterBody.corePosition;
        internal void ConfirmClientContact(NetworkInstanceId target,uint requestAttempt,Vector3 witness)
        {
            // Runs only on the server, and the report must name this dive's target and attempt.
            if (!NetworkServer.active||target!=reachId||requestAttempt!=attempt) return;
            var flight=GetComponent<RiskOfInvincible.Flight.FlightController>(); var core=characterBody.corePosition;
            // The speed passed in is at least 42, so Plausible's tolerance is at least 42 × 0.3 =
            // 12.6, up to its cap of 18.
            var plausible=GrabContactRules.Plausible(new System.Numerics.Vector3(witness.x,witness.y,witness.z),new System.Numerics.Vector3(core.x,core.y,core.z),new System.Numerics.Vector3(startCore.x,startCore.y,startCore.z),fixedAge,Mathf.Max(42f,(flight?flight.Velocity.magnitude:entryVelocity.magnitude)));
            // A witness point is rejected if world geometry lies between it and the start core.
            // Otherwise it goes through the same checks as a local contact, plus the remote
            // catch-up allowance.
            if (!plausible || Physics.Linecast(startCore,witness,LayerIndex.world.mask)) return; TryConfirm(witness,true);
        }
        private bool TryConfirm(Vector3 witness,bool remoteWitness=false) {
            // Contact needs a live holder on the server, no phase already set, and an age inside
            // the contact window, so a second confirmation after phase is set is refused.
            if (!NetworkServer.active || !characterBody.healthComponent || !characterBody.healthComponent.alive || characterBody.GetBuffCount(GrabState.PhaseBuff)>0 || !GrabContactRules.Window(fixedAge)) return false;
            // If the profile yields to the current state of any state machine on this body,
            // nothing is confirmed.
            foreach (var machine in characterBody.GetComponents<EntityStateMachine>()) if (GetComponent<GrabSkillProfile>()?.YieldsTo(machine.state)==true) return false;
            ResolveTarget();
            if (!MeleeCombat.AimEnemy(characterBody,reachTarget)||!GrabContactGeometry.TryClosest(reachTarget,witness,out var hit,out var point)) return false;
            // Witness and server capsules may not perfectly agree.
            var catchUp = remoteWitness ? Mathf.Clamp(CombatPhysics.Velocity(reachTarget).magnitude*.25f,.3f,3f) : 0;
            // With radius 1 and the target above, tolerance is 1 + 1.75 + 1 = 3.75.
            var tolerance = Mathf.Max(.5f,characterBody.radius)+1.75f+catchUp;
            if ((point-witness).sqrMagnitude>tolerance*tolerance) return false;
            // A grabbable target gets a GrabbedVictim, which sets phase 1 on the holder. Any other
            // target takes the profile's damage with knockback along the dive, and phase 3 is set
            // whether or not that hit lands.
            if (MeleeCombat.CanGrab(reachTarget)) reachTarget.gameObject.AddComponent<GrabbedVictim>().Hold(characterBody);
            else { var damage = GetComponent<GrabSkillProfile>()?.NonGrabbableDamage ?? GrabSkillProfile.DefaultNonGrabbableDamage; if (MeleeCombat.HitHurtBox(characterBody,hit,point,damage,DiveDirection*120f,DamageSource.Secondary)) GetComponent<PunchAudioRelay>()?.Emit(point, false, false, false);
                characterBody.SetBuffCount(GrabState.PhaseBuff.buffIndex,3); }
            return true;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            ResolveTarget();
            int phase = PresentationPhase;
            // A state the profile yields to ends this tick with gravity released and no steering,
            // contact or phase work.
            foreach (var machine in characterBody.GetComponents<EntityStateMachine>()) if (GetComponent<GrabSkillProfile>()?.YieldsTo(machine.state)==true) {
                    ReleaseGravity(); return;
                }
            bool seeking = phase==0 && fixedAge<GrabContactRules.LungeDuration && reachTarget;
            if (isAuthority && seeking) {
                // Adds the anti-gravity count only once per hold; the flag guards against stacking
                // on later ticks.
                if (!gravityOwned) { var gravity = characterMotor.gravityParameters; gravity.channeledAntiGravityGranterCount++; characterMotor.gravityParameters = gravity; gravityOwned = true; }
                characterMotor.Motor.ForceUnground();
                var core = MotorCore;
                // Clears motor velocity and input so that only the root motion set below moves the
                // body.
                characterMotor.moveDirection = characterMotor.rootMotion = characterMotor.velocity = Vector3.zero;
                if (GrabContactGeometry.TryClosest(reachTarget,core,out var _,out var point)) {
                    // Speed rises toward 42 at 220 per second, so it reaches 42 after about 0.19
                    // s.
                    var direction = point-core; speed = Mathf.MoveTowards(speed, 42f, 220f*Time.fixedDeltaTime);
                    var witnessLead = Vector3.ClampMagnitude(CombatPhysics.Velocity(reachTarget)*.1f,1.2f);
                    // Aims slightly ahead of a moving target, by 0.1 s of its velocity capped at
                    // 1.2. The step is limited so the core stops radius + 0.85 short of the
                    // closest point.
                    characterMotor.rootMotion = (direction + witnessLead).normalized * Mathf.Min(speed*Time.fixedDeltaTime,Mathf.Max(0,direction.magnitude-characterBody.radius-.85f));
                }
            }
            // Within radius + 1.75 of the target, the authority reports contact at most once every
            // 0.08 s. A host confirms directly, while a client sends its motor core as the
            // witness, along with the target id and attempt.
            if (isAuthority && phase==0 && reachTarget && GrabContactRules.Window(fixedAge) && fixedAge>=nextContactSend && GrabContactGeometry.TryClosest(reachTarget,MotorCore,out _,out var contactPoint) && Vector3.Distance(contactPoint,MotorCore)<=characterBody.radius+1.75f)
            {
                nextContactSend=fixedAge+.08f; if (NetworkServer.active) TryConfirm(MotorCore); else GrabContactNetwork.Send(characterBody,reachId,attempt,MotorCore);
            }
            if (gravityOwned && !seeking) ReleaseGravity();
            if (NetworkServer.active && phase==0) {
                // In phase 0 the server tries contact from the current core every tick. If that
                // fails at or past 1.2 s, the phase becomes 2 (missed).
                if (!TryConfirm(characterBody.corePosition) && GrabContactRules.Missed(characterBody.GetBuffCount(GrabState.PhaseBuff),fixedAge)) characterBody.SetBuffCount(GrabState.PhaseBuff.buffIndex,2);
                // Re-reads the phase so a contact confirmed this tick is acted on at once.
                phase = characterBody.GetBuffCount(GrabState.PhaseBuff);
            }
            // Phases 2 and 3 end the skill. The missed flag makes OnExit refund a stock for phase
            // 2 only.
            if (phase>=2) { missed=phase==2; if (isAuthority) outer.SetNextStateToMain(); return; }
            if (phase!=1) return;
            // On the first held tick, the authority drops the root motion, restores the velocity
            // it entered with and releases the gravity hold.
            if (isAuthority && !resumedMomentum) {
                resumedMomentum=true;
                characterMotor.rootMotion=Vector3.zero; characterMotor.velocity=entryVelocity; ReleaseGravity();
            } if (heldAt<0) heldAt=fixedAge;
            var bindings = GetComponent<SkillInputOverride>();
            // Input is ignored for 0.12 s after the hold begins. Releasing secondary (with no
            // override) throws, primary slams, and a clone AI with AiAutoThrows throws after 0.35
            // s.
            bool slam = fixedAge > heldAt+.12f && (inputBank.skill1.down || bindings?.Primary==true);
            bool autoThrow = isAuthority && fixedAge>heldAt+.35f && GetComponent<GrabSkillProfile>()?.AiAutoThrows==true && SurvivorCloneAi.Brain(characterBody);
            bool release = fixedAge > heldAt+.12f && !inputBank.skill2.down && bindings?.Secondary!=true || slam || autoThrow;
            if (isAuthority && release) outer.SetNextState(new GraspRelease { Slam = slam, ThrowDirection = inputBank.aimDirection.normalized });
        }

        private void ReleaseGravity() { if (!gravityOwned || !characterMotor) return; var gravity=characterMotor.gravityParameters; gravity.channeledAntiGravityGranterCount--; characterMotor.gravityParameters=gravity; gravityOwned=false; }
        public override InterruptPriority GetMinimumInterruptPriority () => InterruptPriority.PrioritySkill;
        /// <summary>
        /// Gravity is always released, and a missed dive refunds one stock on the authority. The
        /// server clears phases 2 and 3 but leaves phase 1 for GrabbedVictim to clear.
        /// </summary>
        public override void OnExit() { ReleaseGravity(); if (isAuthority && missed && activatorSkillSlot) activatorSkillSlot.AddOneStock(); if (NetworkServer.active && characterBody.GetBuffCount(GrabState.PhaseBuff)>=2) characterBody.SetBuffCount(GrabState.PhaseBuff.buffIndex,0); base.OnExit(); }
    }

    public sealed class GraspRelease : BaseSkillState {
        public bool Slam; public Vector3 ThrowDirection; public bool AnimatedThrow { get; private set; }
        private bool released;
        /// <summary>
        /// Attack speed, at least 0.1. It scales PoseAge, so at attack speed 2 a HammerContact of
        /// 0.25 is reached at fixedAge 0.125.
        /// </summary>
        private float rate;
        private Run.FixedTimeStamp throwStarted = Run.FixedTimeStamp.negativeInfinity;
        private Vector3 throwMomentum;
        private GrabSkillProfile profile;
        public float PoseAge => fixedAge * rate;
        public float ThrowPoseAge { get {
            var local = Mathf.Max(age,fixedAge);
            // On a non-authority peer, a synchronised animated throw follows the authority's start
            // stamp. It is never behind local age and at most 0.35 ahead; every other case uses
            // local age.
            if (!AnimatedThrow || !profile || !profile.SynchronizeThrow || isAuthority || throwStarted.isInfinity) return local;
            var estimate = throwStarted.timeSince;
            return float.IsFinite(estimate)?Mathf.Clamp(estimate,local,local+.35f):local;
        } }
        public override void OnEnter() { base.OnEnter(); rate = Mathf.Max(.1f,attackSpeedStat);
            // A default profile is added when none exists, so its timings always apply. Slams are
            // never animated throws.
            profile=GetComponent<GrabSkillProfile>() ?? gameObject.AddComponent<GrabSkillProfile>(); AnimatedThrow=!Slam && profile && profile.AnimatedThrow;
            // Falls back to the current aim when the stored direction is near zero or non-finite.
            if (AnimatedThrow) { ThrowDirection=ThrowDirection.sqrMagnitude>.001f && float.IsFinite(ThrowDirection.sqrMagnitude)?ThrowDirection.normalized:inputBank.aimDirection.normalized;
                if (isAuthority && profile.SynchronizeThrow) { throwStarted=Run.FixedTimeStamp.now; throwMomentum=profile.CaptureThrowMomentum(); } }
            // A plain throw lets go at once, while slams and animated throws wait for their pose
            // time in FixedUpdate.
            if (!Slam && !AnimatedThrow) ReleaseVictim(); }
        private void ReleaseVictim() {
            if (released) return; released = true;
            // The server releases every GrabbedVictim whose holder is this body.
            if (NetworkServer.active) foreach (var grab in Object.FindObjectsOfType<GrabbedVictim>()) if (grab.Holder == characterBody) grab.ReleaseAttack(Slam,AnimatedThrow?ThrowDirection:(Vector3?)null,AnimatedThrow&&profile.SynchronizeThrow?throwMomentum:(Vector3?)null);
            // A client running a synchronised throw ends its held presentation and prepares
            // playback for the body that was shown.
            if (!NetworkServer.active && AnimatedThrow && profile.SynchronizeThrow) {
                var carry=GetComponent<CarryLink>(); var displayed=carry ? carry.EndHeldPresentation() : null;
                if (displayed) profile.PrepareThrowPlayback(displayed); } }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // A slam lets go at HammerContact on scaled pose age, and an animated throw lets go at
            // ThrowRelease on ThrowPoseAge.
            if (Slam ? PoseAge>=profile.HammerContact : AnimatedThrow && ThrowPoseAge >= profile.ThrowRelease) ReleaseVictim();
            // A slam ends at HammerDuration on pose age, an animated throw at ThrowDuration on
            // fixedAge, and a plain throw after 0.2 s.
            if (isAuthority && (Slam ? PoseAge>=profile.HammerDuration : AnimatedThrow? fixedAge>=profile.ThrowDuration : fixedAge>.2f)) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Throw fields are written only when not slamming, and OnDeserialize reads them under the
        /// same condition and order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Slam); if(!Slam){ writer.Write(ThrowDirection); Run.FixedTimeStamp.Serialize(writer,throwStarted); writer.Write(throwMomentum);} }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Slam = reader.ReadBoolean(); if(!Slam){ ThrowDirection=reader.ReadVector3(); throwStarted=Run.FixedTimeStamp.Deserialize(reader); throwMomentum=reader.ReadVector3();} }
        public override InterruptPriority GetMinimumInterruptPriority () => InterruptPriority.PrioritySkill;
    }
}
