/*
 * Runs the per-tick flight physics. FixedUpdate runs on every copy of the body. Copies without
 * authority estimate velocity from position changes and latch braking. Every copy tracks combat,
 * lean and pose, and the authority cancels flight on death or cancel modes. StepMotor returns
 * whether it wrote motor.velocity. It exits early when not flying, dead, incapacitated or under
 * skill control, releasing the motor where needed. Otherwise it turns player, AI or lab direction
 * into a target speed and steps velocity through FlightMath, with altitude hold on the vertical
 * part. Movement hits may end flight on landing and raise MovementImpact.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.Headstompers;
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Flight
{
    public sealed partial class FlightController : MonoBehaviour
    {
        private void FixedUpdate()
        {
            if (!motor) return;
            bool simulator = motor.hasEffectiveAuthority;
            if (!simulator)
            {
                // Backward means the move vector points against the horizontal aim, with a dot
                // product below -0.1.
                bool backwardHeld = Vector3.Dot(MoveDirection,
                    Vector3.ProjectOnPlane(AimDirection, Vector3.up).normalized) < -0.1f;
                // Without a snapshot, the latch uses a fixed 0.9 speed ratio, not
                // BrakeActivationSpeedRatio as Update does.
                IsBraking = IsFlying && (RemotePresentation
                    ? presentation.Braking
                    : FlightMath.BrakeLatch(IsBraking, backwardHeld, wasBackwardHeld, NormalizedSpeed, 0.9f));
                wasBackwardHeld = backwardHeld;
                // The 1e-3 floor guards against a zero timestep. The Lerp moves the estimate 30%
                // toward each new sample, smoothing jitter from network position updates.
                var sampled = (transform.position - lastPosition)
                    / Mathf.Max(1e-3f, Time.fixedDeltaTime);
                observedVelocity = Vector3.Lerp(observedVelocity, sampled, 0.3f);
            }
            lastPosition = transform.position;
            // On the tick authority is lost, the motor's granter counts are released once, so a
            // body that is no longer simulated stops holding anti-gravity.
            if (hadAuthority && !simulator) OwnMotor(false);
            hadAuthority = simulator;

            // Combat is any skill machine other than the flight machine running a BaseSkillState.
            InCombat = false;
            foreach (var skillMachine in skillMachines)
                if (skillMachine != machine && skillMachine.state is BaseSkillState) { InCombat = true; break; }

            if (simulator && IsFlying)
            {
                // When the body dies mid-flight, finish cleanly instead of forcing a landing
                // update while the corpse keeps falling through it.
                if (!body.healthComponent || !body.healthComponent.alive ||
                    Mode() == FlightSkillMode.CancelFlight || BaseHeadstompersState.FindForBody(body) is HeadstompersFall) CancelFlight();
            }
            var heading = Velocity.normalized; var previous = Vector3.ProjectOnPlane(previousHeading, Vector3.up);
            var level = Vector3.ProjectOnPlane(heading, Vector3.up);
            // A heading is inherited motion, not player command: resting flight and landing
            // must be able to settle level instead of freezing the last steering input.
            bool intentionalTurn = IsFlying && !IsBraking && Velocity.magnitude > 7f
                && previousHeading.sqrMagnitude > 0.5f;
            // Bank is the yaw rate in degrees per second scaled by 0.23 and clamped to ±42. For
            // example, a 1° turn in one 0.02 s tick gives 50°/s × 0.23 = 11.5°.
            float bank = intentionalTurn && previous.sqrMagnitude > 1e-2f
                && level.sqrMagnitude > 1e-2f
                ? Mathf.Clamp(Vector3.SignedAngle(previous, level, Vector3.up)
                    / Time.fixedDeltaTime * 0.23f, -42f, 42f) : 0f;
            // Pitch is the change in climb angle per second scaled by 0.12 and clamped to ±18. For
            // example, heading.y going from 0 to 0.05 is about 2.87°; over a 0.02 s tick that
            // gives about 143°/s × 0.12 ≈ 17.2°.
            float pitch = !intentionalTurn ? 0f : Mathf.Clamp(
                (Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f))
                 - Mathf.Asin(Mathf.Clamp(previousHeading.y, -1f, 1f)))
                * Mathf.Rad2Deg / Time.fixedDeltaTime * 0.12f, -18f, 18f);
            // The blend factor 1 - exp(-7·dt) is about 0.13 at a 0.02 s tick and keeps smoothing
            // independent of tick rate. Remote copies take the synced lean directly.
            BankAngle = RemotePresentation ? presentation.Bank
                : Mathf.Lerp(BankAngle, bank, 1f - Mathf.Exp(-7f * Time.fixedDeltaTime));
            PitchBankAngle = RemotePresentation ? presentation.Pitch
                : Mathf.Lerp(PitchBankAngle, pitch, 1f - Mathf.Exp(-7f * Time.fixedDeltaTime));
            // Stored after use, so the next tick measures its turn against this tick's heading.
            previousHeading = heading;
            var pose = FlightMath.Pose(IsFlying, InCombat, Velocity.magnitude, MaximumSpeed);
            // Listeners hear only real pose transitions, not every tick.
            if (pose != Pose) { Pose = pose; PoseChanged?.Invoke(pose); }
        }

        public bool StepMotor(float dt)
        {
            FlightAiCommand aiCommand = default;
            // The AI is queried before the flying check, so TryCommand runs every call even when
            // the result is discarded.
            bool autonomous = aiController && aiController.TryCommand(this, dt, out aiCommand);
            if (!IsFlying || !motor.hasEffectiveAuthority) return false;
            if (BaseHeadstompersState.FindForBody(body) is HeadstompersFall) { CancelFlight(); return false; }
            if (!body.healthComponent || !body.healthComponent.alive) { CancelFlight(); return false; }
            // While stunned or frozen, the motor is released but IsFlying stays true, so normal
            // gravity applies until the incapacity ends. The altitude hold is reset so it does not
            // resume toward a stale height.
            if (Incapacitated()) { altitudeHold.Reset(); OwnMotor(false); return false; }
            var mode = Mode();
            if (mode == FlightSkillMode.CancelFlight) { CancelFlight(); return false; }
            if (mode == FlightSkillMode.SkillControlsMovement) { altitudeHold.Reset(); OwnMotor(false); return false; }
            // OwnMotor is guarded by ownership flags, so calling it every step increments the
            // counts only once.
            OwnMotor(true);

            var user = LocalOwner();
            bool focused = user != null && !user.isUIFocused && Application.isFocused;
            bool descend = DescendHeld;

            // Braking skips all steering. Deceleration is MaximumSpeed / HardBrakeDuration,
            // floored at 200. With a maximum of 40 and a 0.2 s duration, that is 200; with 60, it
            // is 300.
            if (IsBraking)
            {
                altitudeHold.Reset();
                dashCruise = false;
                motor.Motor.ForceUnground();
                sprintBoost = false; body.isSprinting = false;
                // Full stop keeps the direct decay: arrest all momentum in ~0.2 s.
                motor.velocity = Unity(FlightMath.HardBrake(
                    Numeric(motor.velocity),
                    Mathf.Max(200f, MaximumSpeed / Mathf.Max(0.05f, HardBrakeDuration)), dt));
                return true;
            }

            // Ungrounding every step keeps ground probing from reattaching the flying body.
            motor.Motor.ForceUnground();
            // Default is aim-directed free flight: face the aim and steer there.
            var aimInput = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);
            // With directional steering and aim nearly straight up or down, the horizontal aim is
            // unusable. It then falls back to the current facing or transform.forward.
            bool verticalAim = DirectionalSteering && aimInput.sqrMagnitude < 1e-3f;
            aimInput.Normalize();
            if (verticalAim || aimInput.sqrMagnitude < 1e-2f)
                aimInput = flightFacing.sqrMagnitude > 1e-2f ? flightFacing : transform.forward;
            // Cross(up, aim) is the horizontal right-hand direction of the aim in Unity's
            // coordinates, used for strafing.
            var aimRight = Vector3.Cross(Vector3.up, aimInput);

            // Axes read zero when the window or UI has focus, so typing never steers.
            float forward = FlightMath.FilterInput(focused ? ReadAxis(user, RewiredConsts.Action.MoveVertical) : 0f, MovementInputDeadzone);
            float strafe = FlightMath.FilterInput(focused ? ReadAxis(user, RewiredConsts.Action.MoveHorizontal) : 0f, MovementInputDeadzone);
            // The 0.2 s grace stops the press that started the sprint boost from also cancelling
            // it.
            if (sprintBoost && input.sprint.justPressed && Time.time > boostStarted + 0.2f)
            { sprintBoost = false; body.isSprinting = false; }
            bool boostAimTurn = UseBoostAimTurn && forward > 0.1f && (body.isSprinting || sprintBoost);
            if (DirectionalSteering) boostAimTurn &= strafe == 0f && !descend;
            var aim = input.aimDirection.normalized;

            // Directional steering builds direction from aim, right and descend in FlightMath.
            // Otherwise the full 3D aim is scaled by the forward input, then descent is applied.
            System.Numerics.Vector3 direction = DirectionalSteering
                ? FlightMath.DirectionalInput(Numeric(aim), Numeric(aimRight), forward, strafe, boostAimTurn, descend)
                : FlightMath.ApplyDescent(
                    Numeric(aim * forward + aimRight * strafe), descend);
            // An AI command also cancels any player sprint boost or dash cruise, and drives
            // sprinting from its Boost flag.
            if (autonomous)
            {
                // The AI command overrides the local input for this single step.
                direction = aiCommand.Direction;
                boostAimTurn = false;
                sprintBoost = dashCruise = false;
                body.isSprinting = aiCommand.Boost;
            }
            // A lab direction wins over both player and AI input.
            if (LabDirection.HasValue) direction = Numeric(LabDirection.Value);

            // Stop the sprint boost when held input resolves to zero intent.
            if (sprintBoost && direction.LengthSquared() < 1e-3f && Time.time > boostStarted + 0.5f)
            { sprintBoost = false; if (StopSprintWhenBoostEnds) body.isSprinting = false; }
            // isSprinting is reasserted each step because other code can clear it while the boost
            // is active.
            if (sprintBoost) body.isSprinting = true;

            float speedMultiplier = MovementSpeedMultiplier;
            // Floored at 1, so slowing effects lower the target speed but not acceleration or
            // braking, while speed-ups raise all three.
            float externalMultiplier = Mathf.Max(1f, speedMultiplier);
            float target = LabDirection.HasValue ? (LabBoost ? Settings.Maximum : Settings.Cruise)
                : (body.isSprinting || sprintBoost ? Settings.Maximum : Settings.Cruise);
            // For example: Maximum 40, movement multiplier 1.2, skill multiplier 1 and no boost
            // give a target of 48.
            target *= speedMultiplier * SkillSpeedMultiplier * TemporaryBoost;
            float acceleration = Settings.Acceleration * externalMultiplier;
            float braking = Settings.Braking * externalMultiplier;
            var current = motor.velocity;
            float currentSpeed = current.magnitude;
            // A motor policy found in Awake may reshape acceleration, and below, the resulting
            // velocity.
            if (motorPolicy != null)
                acceleration = motorPolicy.Acceleration(currentSpeed, MaximumSpeed, acceleration);

            Vector3 velocity = Unity(DirectionalSteering && !boostAimTurn
                ? FlightMath.DirectionalStep(Numeric(current), direction, target, acceleration, braking, dt)
                : FlightMath.SteerStep(Numeric(current), direction, target, acceleration, braking, dt, boostAimTurn,
                    SteeringResponsiveness));
            if (motorPolicy != null)
                velocity = motorPolicy.ConstrainVelocity(current, velocity, target);
            // The speed passed to the altitude hold is the vertical speed under directional
            // steering, or the full speed otherwise, taking the larger of before and after.
            float steeredSpeed = DirectionalSteering
                ? Mathf.Max(Mathf.Abs(current.y), Mathf.Abs(velocity.y))
                : Mathf.Max(currentSpeed, velocity.magnitude);
            // Under directional steering only a nonzero vertical command counts as lift; otherwise
            // any nonzero direction does. Without it, the altitude hold can keep height.
            bool liftCommand = DirectionalSteering ? direction.Y != 0f : direction.LengthSquared() > 1e-6f;
            velocity.y = altitudeHold.Step(motor.Motor.TransientPosition.y,
                velocity.y, steeredSpeed, liftCommand);
            motor.velocity = velocity;
            return true;
        }

        private void OnMovementHit(ref CharacterMotor.MovementHitInfo hit)
        {
            // Only the simulating copy reacts to hits, so remote copies neither end flight nor
            // raise impacts.
            if (!IsFlying || !motor.hasEffectiveAuthority) return;
            bool continuous = skillMachines != null && skillMachines.Any(skillMachine =>
                skillMachine.state is IFlightLandingPolicy policy && policy.KeepFlightOnLanding);
            // Landing means a surface with normal.y above 0.65 (flatter than about 49°) hit while
            // descending faster than 1 unit/s. Any skill state whose policy sets
            // KeepFlightOnLanding suppresses it.
            if (EndOnLanding && !continuous && hit.hitNormal.y > 0.65f && hit.velocity.y < -1f) RequestFlight(false);
            float closing = FlightMath.ClosingSpeed(Numeric(hit.velocity),
                Numeric(hit.hitNormal));
            MovementImpact?.Invoke(new FlightImpact {
                Collider = hit.hitCollider, Point = hit.hitPoint, Normal = hit.hitNormal,
                IncomingVelocity = hit.velocity, ClosingSpeed = closing,
                DamageMultiplier = FlightMath.MomentumMultiplier(closing, MaximumSpeed, Settings.MomentumBonus)
            });
        }

        /// <summary>
        /// Lets other code score an arbitrary hit the same way as OnMovementHit, normalising the
        /// normal first.
        /// </summary>
        public float MomentumDamageMultiplier(Vector3 incomingVelocity, Vector3 hitNormal) =>
            FlightMath.MomentumMultiplier(
                FlightMath.ClosingSpeed(Numeric(incomingVelocity), Numeric(hitNormal.normalized)),
                MaximumSpeed, Settings.MomentumBonus);

        /// <summary>
        /// Converts to System.Numerics vectors for FlightMath calls and back.
        /// </summary>
        private static System.Numerics.Vector3 Numeric(Vector3 v) => new(v.x, v.y, v.z);
        private static Vector3 Unity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

        /// <summary>
        /// Disabling or destroying ends flight, so the granter counts are always released. Destroy
        /// also unsubscribes the hit handler.
        /// </summary>
        private void OnDisable() => EndFlight();
        private void OnDestroy()
        {
            if (motor) motor.onMovementHit -= OnMovementHit;
            EndFlight();
        }
    }
}
