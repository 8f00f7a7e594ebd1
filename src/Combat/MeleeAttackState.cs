/*
 * Runs a held-primary melee attack: it picks a target, keeps that target's contact point and
 * clearance current each fixed tick, steers the body toward it, and lands punches on a timer.
 * Subclasses choose the variant through overrides: Barrage hands timing to TickBarrage,
 * AnimationDriven hands it to StepAnimationChain, and YieldMovement gives movement back to other
 * code. While the body is airborne on the authority with a target, the state holds exactly one
 * anti-gravity granter count, tracked by gravityOwned, and returns it when yielding, when the
 * condition ends, or in OnExit. Movement is only written on the authority, and punch damage is
 * only applied where a server is active.
 */
using System.Collections.Generic;
using EntityStates;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    /// <summary>
    /// As an IFlightSkillPolicy it reports through FlightMode whether flight movement should pause
    /// for the skill; that depends only on whether a target is held.
    /// </summary>
    public abstract class MeleeAttackState : BaseSkillState, IFlightSkillPolicy
    {
        protected CharacterBody target;
        /// <summary>
        /// nextPunch is the fixedAge at which the next timed punch fires; interval is recomputed
        /// every tick from attack speed.
        /// </summary>
        protected float nextPunch, interval;
        /// <summary>
        /// Set to nextPunch on entry and to a short window after each punch.
        /// </summary>
        protected float approachUntil;
        /// <summary>
        /// Ramps toward 60 at 320 per second while an approach step runs, and drops to 0 whenever
        /// the approach conditions fail.
        /// </summary>
        private float approachSpeed;
        /// <summary>
        /// True while this state has added one to channeledAntiGravityGranterCount, so each
        /// increment is paired with exactly one decrement.
        /// </summary>
        private bool gravityOwned;
        protected int combo;
        /// <summary>
        /// Origin for the barrage's 24-unit approach leash; it is reset whenever a new or
        /// replacement target is taken.
        /// </summary>
        protected Vector3 startPosition;

        protected abstract bool Barrage { get; }
        protected virtual bool YieldMovement => false;
        protected virtual void TickBarrage() { }
        protected virtual bool AnimationDriven => false;
        // Anim-driven assaults: called every tick in place of the fixed punch timer.
        protected virtual void StepAnimationChain() { }
        /// <summary>
        /// Coefficient for ordinary timed punches; FinisherDamage replaces it on every fourth
        /// punch.
        /// </summary>
        protected virtual float PunchDamage => 1.1f;
        protected virtual float FinisherDamage => 2.5f;
        protected virtual bool AimAtHurtBoxes => false;
        /// <summary>
        /// Clearance at or below which the body counts as in stable contact; beyond it, scheduled
        /// punches are held back.
        /// </summary>
        protected virtual float ContactReach => 3.2f;
        protected virtual bool FollowMovingTarget => false;
        /// <summary>
        /// Written by AcquireTarget in aim mode or by UpdateTargetPoint otherwise; clearance is raw
        /// distance to the point, minus the target radius when hurtboxes are not used, and infinity
        /// when aim finds nothing.
        /// </summary>
        protected Vector3 TargetPoint { get; private set; }
        protected float TargetClearance { get; private set; }
        protected virtual bool RetargetFromAim => false;
        /// <summary>
        /// Steers vertical speed near contact; it is reset while yielding and whenever there is no
        /// target on the authority.
        /// </summary>
        protected FlightAltitudeHold ContactAltitude = new FlightAltitudeHold();
        /// <summary>
        /// Returns the target's physics velocity, or with FollowMovingTarget the larger of that and
        /// a velocity sampled from per-tick core movement. A jump of 5 units or more in one tick
        /// zeroes the sample; otherwise, for example, 0.2 units in a 0.02 s tick gives 10 per
        /// second, blended 45% into the previous estimate. A new target restarts the sample at
        /// zero.
        /// </summary>
        Vector3 TargetVelocity()
        {
            Vector3 rootVelocity = CombatPhysics.Velocity(target);
            if (!FollowMovingTarget) return rootVelocity;
            Vector3 current = target.corePosition;
            if (sampledTarget == target)
            {
                Vector3 displacement = current - sampledPosition;
                sampledVelocity = displacement.sqrMagnitude < 25f
                    ? Vector3.Lerp(sampledVelocity, displacement / Time.fixedDeltaTime, 0.45f)
                    : Vector3.zero;
            }
            else sampledVelocity = Vector3.zero;
            sampledTarget = target;
            sampledPosition = current;
            return sampledVelocity.sqrMagnitude > rootVelocity.sqrMagnitude ? sampledVelocity : rootVelocity;
        }
        /// <summary>
        /// Previous tick's target and core position for TargetVelocity; clearing sampledTarget
        /// forces the next sample to restart at zero.
        /// </summary>
        CharacterBody sampledTarget;
        Vector3 sampledPosition, sampledVelocity;

        public FlightSkillMode FlightMode
        {
            get
            {
                return target ? FlightSkillMode.SkillControlsMovement : FlightSkillMode.Continue;
            }
        }

        /// <summary>
        /// Range is 18 for barrage and 16 otherwise. Only the aim path sets TargetPoint and
        /// TargetClearance here; the other paths leave them for UpdateTargetPoint.
        /// </summary>
        void AcquireTarget()
        {
            float range = Barrage ? MeleeCombat.BarrageRange : MeleeCombat.AssaultRange;
            if (RetargetFromAim)
            {
                target = GrabContactGeometry.AimTarget(characterBody, range, out HurtBox _, out Vector3 point);
                TargetPoint = point;
                TargetClearance = target ? Vector3.Distance(characterBody.corePosition, point) : float.PositiveInfinity;
                return;
            }
            target = AimAtHurtBoxes
                ? GrabContactGeometry.Target(characterBody, range)
                : MeleeCombat.Target(characterBody, range);
        }

        /// <summary>
        /// Returns false when the target is no longer an enemy combatant, has no reachable hurtbox,
        /// lies beyond 23 (barrage) or 21 units, or is hidden by world geometry; that last check is
        /// skipped for hurtbox aiming. The point and clearance are written before the range test,
        /// so a target picked at 16 units keeps being tracked until it passes 21.
        /// </summary>
        bool UpdateTargetPoint()
        {
            if (!MeleeCombat.AimEnemy(characterBody, target)) return false;
            Vector3 point = target.corePosition;
            if (AimAtHurtBoxes && !GrabContactGeometry.TryClosest(target, characterBody.corePosition, out HurtBox _, out point, true))
                return false;
            float distance = Vector3.Distance(characterBody.corePosition, point);
            TargetPoint = point;
            TargetClearance = distance - (AimAtHurtBoxes ? 0f : target.radius);
            return distance <= (Barrage ? 23f : 21f)
                && (AimAtHurtBoxes || !Physics.Linecast(characterBody.corePosition, point, LayerIndex.world.mask));
        }

        /// <summary>
        /// A target already more than 2.5 units clear delays the first punch to 0.35 s so the
        /// approach can close; otherwise the delay is 0.12 divided by attack speed, for example
        /// 0.06 s at attack speed 2. Aim mode skips UpdateTargetPoint because AcquireTarget has
        /// already set the point.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            startPosition = transform.position;
            AcquireTarget();
            if (!RetargetFromAim) UpdateTargetPoint();
            nextPunch = target && TargetClearance > 2.5f ? 0.35f : 0.12f / attackSpeedStat;
            approachUntil = nextPunch;
            MeleeCombat.Clip(gameObject, Barrage ? "ROI_BlueBarrage" : "GTG_attack_A");
        }

        /// <summary>
        /// Each tick runs in order: yield check, retargeting, gravity ownership, authority
        /// movement, punch hold-back, then the animation, barrage or timed-punch branch.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Yielding returns any held gravity count and exits early, so no retargeting, movement
            // or end check runs that tick.
            if (YieldMovement)
            {
                ContactAltitude.Reset();
                if (gravityOwned)
                {
                    CharacterGravityParameters yieldGravity = characterMotor.gravityParameters;
                    yieldGravity.channeledAntiGravityGranterCount--;
                    characterMotor.gravityParameters = yieldGravity;
                    gravityOwned = false;
                }
                return;
            }
            // For example, attack speed 1 gives 0.34 s between punches and 2 gives 0.17 s; the 0.1
            // floor limits the interval to 3.4 s.
            interval = 0.34f / Mathf.Max(0.1f, attackSpeedStat);
            // In aim mode only the authority re-picks, and it does so every tick.
            if (RetargetFromAim && isAuthority)
            {
                CharacterBody oldTarget = target;
                AcquireTarget();
                // This is a continuing approach, not a new commitment. A genuinely new
                // target may legitimately reset the carriage origin.
                if (target != oldTarget) startPosition = transform.position;
            }
            else if (!RetargetFromAim && !UpdateTargetPoint())
            {
                AcquireTarget(); // a dying/stale mark is released, not chased or used to pull
                // When the replacement also fails validation, a hurtbox-aimed target is dropped,
                // while a body-aimed one is kept and retried next tick.
                if (target && !UpdateTargetPoint() && AimAtHurtBoxes) target = null;
                startPosition = transform.position;
            }
            FlightController flight = GetComponent<FlightController>();
            bool airborne = flight?.IsFlying ?? false;
            bool descending = airborne && flight.DescendHeld;
            bool braking = airborne && flight.IsBraking;
            bool ownGravity = isAuthority && airborne && target;
            // The count changes by exactly one at each transition, which keeps it balanced with
            // the release in OnExit.
            if (ownGravity != gravityOwned)
            {
                CharacterGravityParameters gravityParameters = characterMotor.gravityParameters;
                gravityParameters.channeledAntiGravityGranterCount += ownGravity ? 1 : -1;
                characterMotor.gravityParameters = gravityParameters;
                gravityOwned = ownGravity;
            }
            // All movement below needs authority, a motor and a target.
            if (isAuthority && characterMotor && target)
            {
                // Preserve the shared vertical-pad convention: neutral hover without
                // exaggerating a flight-calibrated climb/descent into a pad.
                Vector3 restVelocity = airborne ? Vector3.zero : Vector3.up * characterMotor.velocity.y;
                // Velocity decays toward rest at 300 units per second squared, about 6 per 0.02 s
                // tick; on the ground only the vertical part is kept, so falling and jumps
                // continue.
                characterMotor.velocity = Vector3.MoveTowards(characterMotor.velocity,
                    restVelocity, 300f * Time.fixedDeltaTime);
                // Skill state takes ownership from ordinary flight movement; keep an
                // already-held, animated jump arc from latching as a transient ceiling.
                if (airborne) characterMotor.Motor.ForceUnground(0.1f);
                // Braking adds another 200 units per second squared of decay and cancels sprint.
                if (braking)
                {
                    characterMotor.velocity = Vector3.MoveTowards(characterMotor.velocity, Vector3.zero, 200f * Time.fixedDeltaTime);
                    characterBody.isSprinting = false;
                }
                // Holding descend lowers the body at 65% of flight cruise speed through root
                // motion.
                if (descending && !braking)
                    characterMotor.rootMotion += Vector3.down * flight.Settings.Cruise * 0.65f * Time.fixedDeltaTime;

                Vector3 to = TargetPoint - characterBody.corePosition;
                Vector3 targetVelocity = TargetVelocity();
                // stableContact and tracksMovingTarget choose between flat and vertical approach
                // below.
                bool stableContact = TargetClearance <= ContactReach;
                // Vertical offset plus 0.12 s of target vertical speed, capped at one unit: with
                // to.y at 1.0 and the target rising at 5 per second, 1.0 + 0.6 = 1.6 exceeds 1.35,
                // so the target is tracked vertically.
                bool tracksMovingTarget = FollowMovingTarget && airborne
                    && Mathf.Abs(to.y + Mathf.Clamp(targetVelocity.y * 0.12f, -1f, 1f)) > 1.35f;
                Vector3 playerVelocity = characterMotor.velocity;
                // The last argument is true when the body is grounded, not in stable contact,
                // tracking vertically, descending or braking; the returned vertical speed replaces
                // the motor's.
                playerVelocity.y = ContactAltitude.Step(characterMotor.Motor.TransientPosition.y,
                    playerVelocity.y, Mathf.Abs(playerVelocity.y),
                    !airborne || !stableContact || tracksMovingTarget || descending || braking);
                characterMotor.velocity = playerVelocity;
                if (!braking)
                {
                    // Flattened aim gives the camera forward; looking straight up or down falls
                    // back to the body's facing.
                    Vector3 axis = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
                    if (axis.sqrMagnitude < 0.01f) axis = characterDirection.forward;
                    Vector3 cameraRight = Vector3.Cross(Vector3.up, axis).normalized;
                    // For the local user driving this body, the raw horizontal input axis replaces
                    // the projected move vector, and it is zero while UI is focused.
                    float lateral = Vector3.Dot(inputBank.moveVector, cameraRight);
                    foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                        if (user.cachedBody == characterBody && user.inputPlayer != null)
                        { lateral = user.isUIFocused ? 0f : user.inputPlayer.GetAxis(RewiredConsts.Action.MoveHorizontal); break; }
                    // Side control follows an enemy's on-screen lateral position: pulling
                    // the camera right swings the body right. This deliberately contradicts
                    // real space when the target is animating back toward the player.
                    Vector3 flatToTarget = Vector3.ProjectOnPlane(to, Vector3.up).normalized;
                    // The strafe axis is perpendicular to the flat direction to the target, then
                    // flipped to agree with camera right, so positive input always moves toward
                    // screen right.
                    Vector3 strafeAxis = flatToTarget.sqrMagnitude > 0.01f
                        ? Vector3.Cross(Vector3.up, flatToTarget) : cameraRight;
                    if (Vector3.Dot(strafeAxis, cameraRight) < 0f) strafeAxis = -strafeAxis;
                    // In flight, strafing is at least 65% of cruise speed.
                    float lateralSpeed = airborne ? Mathf.Max(characterBody.moveSpeed, flight.Settings.Cruise * 0.65f)
                        : characterBody.moveSpeed;
                    characterMotor.rootMotion += strafeAxis * Mathf.Clamp(lateral, -1f, 1f)
                        * lateralSpeed * Time.fixedDeltaTime;
                }
                // Approach only runs when not braking, more than 1.5 units clear, within 24 units
                // of startPosition for barrage, and with a clear line unless hurtboxes are used.
                if (!braking && TargetClearance > 1.5f && (!Barrage || (transform.position - startPosition).magnitude < 24f)
                    && (AimAtHurtBoxes || !Physics.Linecast(characterBody.corePosition, TargetPoint, LayerIndex.world.mask)))
                {
                    // On the contact plane, approach and lead are flattened to horizontal:
                    // grounded, descending, or in stable contact without vertical tracking.
                    bool onContactPlane = (characterMotor.isGrounded && !airborne) || descending
                        || (stableContact && !tracksMovingTarget);
                    if (onContactPlane) to = Vector3.ProjectOnPlane(to, Vector3.up);
                    // Arrival is measured to the contact point, less the body radius when not aiming at hurtboxes.
                    float gap = to.magnitude - (AimAtHurtBoxes ? 0f : target.radius);
                    // Lead is 0.18 s of target motion, capped at 2 units below; it bends the
                    // direction but does not lengthen the step.
                    Vector3 lead = targetVelocity * 0.18f;
                    if (onContactPlane) lead.y = 0f;
                    // Moving targets need continuous tracking, but not much more approach
                    // speed.
                    approachSpeed = Mathf.MoveTowards(approachSpeed, 60f, 320f * Time.fixedDeltaTime);
                    // Step length is the smaller of the gap minus a 1.3-unit standoff and
                    // approachSpeed times the tick; a gap of 5 at speed 60 and 0.02 s gives
                    // min(3.7, 1.2) = 1.2 units.
                    characterMotor.rootMotion += (to + Vector3.ClampMagnitude(lead, 2f)).normalized *
                        Mathf.Min(Mathf.Max(0f, gap - 1.3f), approachSpeed * Time.fixedDeltaTime);
                }
                else approachSpeed = 0f;
            }
            else { ContactAltitude.Reset(); sampledTarget = null; }
            // Contact pacing never survives a live relocating target: while the target is
            // out of reach, an already scheduled impact is held back.
            if (target && TargetClearance > ContactReach)
                nextPunch = Mathf.Max(nextPunch, fixedAge + 0.04f);

            // Animation-driven states skip the release check, the barrage branch and the 20 s
            // limit below.
            if (AnimationDriven)
            {
                StepAnimationChain();
                return;
            }
            // After a 0.15 s grace period, the authority returns to the main state once primary is
            // released and no SkillInputOverride holds Primary.
            if (isAuthority && fixedAge > 0.15f && !inputBank.skill1.down
                && !(GetComponent<SkillInputOverride>()?.Primary ?? false))
            { outer.SetNextStateToMain(); return; }

            // Barrage timing belongs to TickBarrage; this branch only enforces the 20 s cap.
            if (Barrage)
            {
                TickBarrage();
                if (isAuthority && fixedAge > 20f) outer.SetNextStateToMain();
                return;
            }
            if (fixedAge < nextPunch) return;
            combo++;
            if (NetworkServer.active)
            {
                // Combo 4, 8, 12 and so on is a finisher, with the finisher coefficient and push
                // 160 instead of 20.
                bool finish = combo % 4 == 0;
                float dmg = finish ? FinisherDamage : PunchDamage;
                Vector3 dir = target ? (target.corePosition - characterBody.corePosition).normalized
                    : inputBank.aimDirection;
                // The capsule reaches 2.8 units from the core with radius 1.5; a fresh struck set
                // per punch lets each punch hit a health component once.
                MeleeCombat.Sweep(characterBody, characterBody.corePosition,
                    characterBody.corePosition + dir * 2.8f, 1.5f, dmg,
                    new HashSet<HealthComponent>(), finish ? 160f : 20f, true, DamageSource.Primary);
            }
            // Clips alternate by combo parity.
            MeleeCombat.Clip(gameObject, combo % 2 == 0 ? "GTG_attack_B" : "GTG_attack_A");
            // Adding to the schedule, not to fixedAge, keeps the cadence fixed even when a tick
            // lands late.
            nextPunch += interval;
            approachUntil = fixedAge + Mathf.Min(0.15f, interval * 0.7f);
            // After a punch, release or more than 20 s alive ends the state on the authority.
            if (isAuthority && ((!inputBank.skill1.down && !(GetComponent<SkillInputOverride>()?.Primary ?? false)) || fixedAge > 20f))
                outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        /// <summary>
        /// Releases the held gravity count so the body does not keep anti-gravity after the skill
        /// ends.
        /// </summary>
        public override void OnExit()
        {
            if (gravityOwned && characterMotor)
            {
                CharacterGravityParameters gravityParameters = characterMotor.gravityParameters;
                gravityParameters.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = gravityParameters;
                gravityOwned = false;
            }
            base.OnExit();
        }
    }
}
