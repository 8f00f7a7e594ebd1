/*
 * Holds the flight controller's speed modifiers and sprint-launch entry points. BoostSpeed stores
 * a peak, duration and end time that TemporaryBoost turns into a multiplier for MaximumSpeed and
 * the StepMotor target. Sprint and dash-cruise flags set here are later read and cleared by
 * StepMotor and BeginFlight. FixedUpdate writes the lean angles.
 */
using BepInEx.Configuration;
using RiskOfInvincible.Core;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace RiskOfInvincible.Flight
{
    public sealed partial class FlightController : MonoBehaviour
    {
        public float SpeedMultiplier { get; set; } = 1;
        [SerializeField] public float BrakeActivationSpeedRatio = 0.9f;
        [SerializeField] public float SteeringResponsiveness = 1f;
        [SerializeField] public float HardBrakeDuration = 0.2f;
        private float boostPeak = 1f;
        public float FacingTurnSpeed = 540f;
        public bool UseBoostAimTurn = true;
        public float MovementInputDeadzone = FlightMath.DefaultInputDeadzone;
        private readonly FlightAltitudeHold altitudeHold = new();

        public void StopSprint()
        {
            sprintBoost = dashCruise = false;
            if(body)body.isSprinting = false;
        }

        // Multiplicative & time-limited (no free additive leftover). 1.5x cap.
        private float TemporaryBoost => FlightMath.SpeedBoost(boostPeak, boostEnd - Time.time, boostDuration);

        /// <summary>
        /// Each call replaces any running boost rather than stacking with it.
        /// </summary>
        public void BoostSpeed(float multiplier, float seconds, float ceiling = 1.5f)
        {
            boostPeak = FlightMath.ClampSpeedBoost(multiplier, ceiling);
            // The duration is floored at 0.05 s. A call with seconds of 0 or less still gets a
            // window: boostEnd = now + 0.05.
            boostDuration = Mathf.Max(0.05f, seconds);
            boostEnd = Time.time + boostDuration;
        }

        public void LaunchCruise(Vector3 heading)
        {
            dashCruise = true; dashCruiseDirection = heading.normalized;
            LaunchSprint(true);
            // If the body is already flying with authority, the heading is applied at MaximumSpeed
            // right away and the flag is cleared. Otherwise dashCruise stays set, and BeginFlight
            // applies the heading when flight starts.
            if(motor&&IsFlying){motor.velocity=dashCruiseDirection*MaximumSpeed;dashCruise=false;}
        }

        // True only when braking is genuinely engaged (full stop / hard brake latch).
        public bool IsBraking { get; private set; }

        // Lean values (degrees). BankAngle is turning (yaw) lean for horizontal turns;
        // PitchBankAngle is vertical pitch lean.
        public float PitchBankAngle { get; private set; }
        public float BankAngle { get; private set; }
    }

    public sealed partial class FlightController : MonoBehaviour
    {
        public void LaunchSprint(bool engageFlight)
        {
            // boostStarted sets the grace periods in StepMotor. A sprint re-press ends the boost
            // only after 0.2 s, and zero intent ends it only after 0.5 s.
            sprintBoost = true; boostStarted = Time.time; body.isSprinting = true;
            if (engageFlight) RequestFlight(true);
        }
    }
}
