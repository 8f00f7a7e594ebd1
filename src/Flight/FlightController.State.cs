/*
 * Tracks flight state and applies it. Properties choose between a remote presentation snapshot,
 * local input and observed motion, and derive speed limits from body stats, skill multiplier and
 * boost. Update handles brake latching and jump-hold input; LateUpdate turns the facing toward the
 * aim. RequestFlight only queues FlightActive on the flight machine with a profile snapshot.
 * BeginFlight and EndFlight set IsFlying and take or return the motor's anti-gravity and flight
 * granter counts through OwnMotor.
 */
using System;
using RiskOfInvincible.Core;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace RiskOfInvincible.Flight
{
    public sealed partial class FlightController : MonoBehaviour
    {
        public bool IsFlying { get; private set; }
        /// <summary>
        /// A snapshot counts only once presentation sync has received one; before that, local
        /// values are used.
        /// </summary>
        private bool RemotePresentation => presentation && presentation.HasSnapshot;
        /// <summary>
        /// Order of preference: synced snapshot, then the input bank, then transform.forward when
        /// no input bank exists.
        /// </summary>
        public Vector3 AimDirection => RemotePresentation ? presentation.Aim : input ? input.aimDirection : transform.forward;
        public Vector3 MoveDirection => RemotePresentation ? presentation.Move : input ? input.moveVector : Vector3.zero;
        public bool PresentationSprinting => RemotePresentation ? presentation.Sprinting
            : body && body.isSprinting;
        public bool LookPoseAllowed => Mode() == FlightSkillMode.Continue && !Incapacitated();
        // Deliberately does not mutate EntityStateMachine state and does not require
        // hasEffectiveAuthority.
        public bool ControlsMovement =>
            IsFlying && Mode() == FlightSkillMode.Continue;

        /// <summary>
        /// False off-authority, when not flying, and under lab control, so descent only ever comes
        /// from the local owner's focused keyboard or pad.
        /// </summary>
        public bool DescendHeld
        {
            get
            {
                if (!IsFlying || !motor || !motor.hasEffectiveAuthority
                    || LabDirection.HasValue) return false;
                var user = LocalOwner();
                return user != null && !user.isUIFocused && Application.isFocused
                    && FlightSystem.DescendPressed();
            }
        }

        /// <summary>
        /// Falls back to 3 when the profile key matches no profile.
        /// </summary>
        internal float AiCombatDistance =>
            FlightSystem.FindProfile(profileKey)?.AiCombatDistance ?? 3f;
    }
}

namespace RiskOfInvincible.Flight
{
    public sealed partial class FlightController : MonoBehaviour
    {
        public FlightSettings Settings { get; private set; }
        /// <summary>
        /// The baseline is base speed plus per-level growth from level 1. For example, base 7 plus
        /// 1.4 per level at level 3 gives 9.8. FlightMath compares this with the current moveSpeed,
        /// accounting for sprinting.
        /// </summary>
        public float MovementSpeedMultiplier => body
            ? FlightMath.MovementMultiplier(
                body.moveSpeed,
                body.baseMoveSpeed + body.levelMoveSpeed * Mathf.Max(0f, body.level - 1f),
                body.isSprinting, body.sprintingSpeedMultiplier)
            : 1f;
        private float SkillSpeedMultiplier
        {
            get
            {
                var f = SpeedMultiplier;
                // NaN or infinity reads as 1; anything else is clamped to [0,1], so
                // SpeedMultiplier can only slow flight. For example, 1.5 reads as 1.
                return float.IsNaN(f) || float.IsInfinity(f) ? 1f : Mathf.Clamp01(f);
            }
        }
        public float NormalMaximumSpeed => Settings.Maximum * MovementSpeedMultiplier * SkillSpeedMultiplier;
        public float MaximumSpeed => NormalMaximumSpeed * TemporaryBoost;
        public FlightPose Pose { get; private set; }
        /// <summary>
        /// The authority reads the motor, remote copies with a snapshot use the synced velocity,
        /// and others use the position-based estimate from FixedUpdate.
        /// </summary>
        public Vector3 Velocity => motor && motor.hasEffectiveAuthority
            ? motor.velocity : RemotePresentation ? presentation.Velocity : observedVelocity;

        public float NormalizedSpeed => IsFlying
            ? RemotePresentation ? presentation.Speed
                : Mathf.Clamp01(Velocity.magnitude / Mathf.Max(0.1f, MaximumSpeed)) : 0f;
        public bool InCombat { get; private set; }
        public event Action<FlightImpact> MovementImpact;
        public event Action<FlightPose> PoseChanged;
        public void Configure(string value) => profileKey = value;

        private void Update()
        {
            bool wasBraking = IsBraking;
            // Reset before the early exits, so off-authority and unfocused frames leave IsBraking
            // as the synced value or false.
            IsBraking = RemotePresentation && presentation.Braking;
            if (!motor || !motor.hasEffectiveAuthority || !body
                || !body.healthComponent || !body.healthComponent.alive) return;
            var user = LocalOwner();
            if (user == null) return;
            // While unfocused, a held jump is suppressed until released, so returning focus does
            // not complete a half-done hold.
            if (user.isUIFocused || !Application.isFocused)
            {
                flightGesture.SuppressUntilRelease();
                return;
            }
            if (LabDirection.HasValue) return;
            bool backwardHeld = ReadAxis(user, RewiredConsts.Action.MoveVertical) < -0.1f;
            // BrakeAtAnySpeed brakes as long as back is held. Otherwise FlightMath latches braking
            // using the previous state, the back-input edge and the normalized speed against
            // BrakeActivationSpeedRatio.
            IsBraking = IsFlying && (BrakeAtAnySpeed
                ? backwardHeld
                : FlightMath.BrakeLatch(wasBraking, backwardHeld, wasBackwardHeld,
                    NormalizedSpeed, BrakeActivationSpeedRatio));
            wasBackwardHeld = backwardHeld;
            // Braking ends any sprint boost in the same frame, before StepMotor runs.
            if (IsBraking) { sprintBoost = false; body.isSprinting = false; }
            HandleJumpInput(input.jump.down, Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (!IsFlying || !body || !body.characterDirection || !input) return;
            var direction = body.characterDirection;
            var aim = Vector3.ProjectOnPlane(AimDirection, Vector3.up);
            if (aim.sqrMagnitude < 1e-3f) return;
            if (flightFacing.sqrMagnitude < 1e-3f) flightFacing = direction.forward;
            // The facing turns at most FacingTurnSpeed degrees per second; at 540 and 60 fps, that
            // is 9° per frame. A magnitude delta of 0 keeps its length.
            flightFacing = Vector3.RotateTowards(
                flightFacing, aim.normalized,
                FacingTurnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
            direction.forward = flightFacing;
            direction.moveVector = aim.normalized;
        }

        public void SuppressJumpUntilRelease()
        {
            flightGesture.SuppressUntilRelease();
            waitForJumpRelease = true;
        }
        public void HandleJumpInput(bool jumpDown, float dt)
        {
            // Releasing jump clears the release wait set by CancelFlight or
            // SuppressJumpUntilRelease.
            if (!jumpDown) waitForJumpRelease = false;
            // A completed hold toggles flight, unless a release is still pending from a cancel.
            if (flightGesture.Step(jumpDown, dt, FlightSystem.HoldDelay.Value)
                && !waitForJumpRelease) RequestFlight(!IsFlying);
        }
        public bool RequestFlight(bool enabled)
        {
            // Checks run in order: authority and liveness first. A disable request always returns
            // the machine to main, even when not flying.
            if (!motor || !motor.hasEffectiveAuthority || !machine
                || !body.healthComponent || !body.healthComponent.alive) return false;
            if (!enabled) { machine.SetNextStateToMain(); return true; }
            if (IsFlying) return true;
            // Equipment/skills that reserve the body veto flight.
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                if (behaviour is IFlightResourceGate gate && !gate.CanActivateFlight) return false;
            var profile = FlightSystem.FindProfile(profileKey);
            if (profile == null || waitForJumpRelease || Mode() == FlightSkillMode.CancelFlight
                || Incapacitated()) return false;
            // The profile is snapshotted, so later profile edits do not change a flight already
            // under way.
            machine.SetNextState(new FlightActive { Settings = profile.Snapshot() });
            return true;
        }

        public void BeginFlight(FlightSettings settings)
        {
            Settings = settings; IsFlying = true;
            // The facing starts from the body's current direction, so LateUpdate turns smoothly
            // from there.
            flightFacing = body.characterDirection ? body.characterDirection.forward : transform.forward;
            if (motor && motor.hasEffectiveAuthority)
            {
                // Takeoff is added only from the ground, so starting flight mid-air keeps the
                // current momentum.
                if (motor.isGrounded) motor.velocity += Vector3.up * settings.Takeoff;
                if (dashCruise) { motor.velocity = dashCruiseDirection * MaximumSpeed; dashCruise = false; }
                motor.Motor.ForceUnground();
                OwnMotor(true);
            }

            CoreDiagnostics.Record($"FLIGHT_BEGIN body={name} authority={motor && motor.hasEffectiveAuthority} max={settings.Maximum}");
        }

        public void EndFlight()
        {
            altitudeHold.Reset();
            // The boost is also cleared, so a later flight starts without leftover speed.
            OwnMotor(false); IsFlying = false; sprintBoost = IsBraking = dashCruise = false;
            boostEnd = 0f; boostPeak = 1f;
        }

        private void CancelFlight()
        {
            // Set before ending, so a jump still held after death or a cancel cannot immediately
            // restart flight.
            waitForJumpRelease = true;
            EndFlight();
            machine.SetNextStateToMain();
        }

        /// <summary>
        /// The two ownership flags make acquire and release idempotent, so this controller adds at
        /// most one to each granter count. The parameters are read, changed and assigned back
        /// together.
        /// </summary>
        private void OwnMotor(bool acquire)
        {
            if (!motor) return;
            var g = motor.gravityParameters; var f = motor.flightParameters;
            if (acquire && !gravityOwned) { g.channeledAntiGravityGranterCount++; gravityOwned = true; }
            if (acquire && !flightOwned) { f.channeledFlightGranterCount++; flightOwned = true; }
            if (!acquire && gravityOwned) { g.channeledAntiGravityGranterCount--; gravityOwned = false; }
            if (!acquire && flightOwned) { f.channeledFlightGranterCount--; flightOwned = false; }
            motor.gravityParameters = g; motor.flightParameters = f;
        }

    }
}
