/*
 * Declares the controller's shared fields and wires it to components on the same GameObject. Awake
 * caches the body, motor, input bank, the flight machine named by FlightSystem.MachineName, all
 * state machines, the AI controller and the first IFlightMotorPolicy. Start adds presentation sync
 * and the movement-hit handler, and OnEnable resumes flight if the machine is already in
 * FlightActive. Helpers find the owning local user, detect incapacitation, resolve the strongest
 * skill mode and read movement axes.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Headstompers;
using HarmonyLib;
using KinematicCharacterController;
using R2API;
using RiskOfInvincible.Core;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace RiskOfInvincible.Flight
{
    public sealed partial class FlightController : MonoBehaviour
    {
        [SerializeField] private string profileKey;
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private EntityStateMachine machine;
        private EntityStateMachine[] skillMachines;
        private bool gravityOwned;
        private bool flightOwned;
        private bool hadAuthority;
        private FlightHoldGesture flightGesture;
        private bool waitForJumpRelease;
        private Vector3 lastPosition;
        private Vector3 observedVelocity;
        private Vector3 previousHeading;
        private bool sprintBoost;
        private bool dashCruise;
        private Vector3 dashCruiseDirection;
        private float boostEnd;
        private float boostDuration;
        private float boostStarted;
        private Vector3 flightFacing;
        private bool wasBackwardHeld;
        /// <summary>
        /// When set, a lab direction overrides steering, disables descend, and makes Update skip
        /// brake and jump input.
        /// </summary>
        public Vector3? LabDirection;
        public bool LabBoost;
        [SerializeField] public bool EndOnLanding;
        [SerializeField] public bool BrakeAtAnySpeed;
        [SerializeField] public bool DirectionalSteering;
        [SerializeField] public bool StopSprintWhenBoostEnds;
        private IFlightMotorPolicy motorPolicy;
        private FlightAiController aiController;
        private FlightPresentationSync presentation;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            machine = EntityStateMachine.FindByCustomName(gameObject, FlightSystem.MachineName);
            aiController = GetComponent<FlightAiController>();
            // Includes the flight machine itself; every loop over skillMachines skips it by
            // comparing with machine.
            skillMachines = GetComponents<EntityStateMachine>();
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                if (behaviour is IFlightMotorPolicy policy) { motorPolicy = policy; break; }
            lastPosition = transform.position;
        }

        private void Start()
        {
            presentation = GetComponent<FlightPresentationSync>();
            if (motor) motor.onMovementHit += OnMovementHit;
        }

        private void OnEnable()
        {
            if (machine && machine.state is FlightActive active) BeginFlight(active.Settings);
        }

        /// <summary>
        /// Returns null for AI or remote bodies, so input reads and focus checks are skipped for
        /// them.
        /// </summary>
        private LocalUser LocalOwner()
        {
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body) return user;
            return null;
        }

        private bool Incapacitated()
        {
            foreach (var skillMachine in skillMachines)
            {
                if (skillMachine == machine) continue;
                var state = skillMachine.state;
                // Stun, freeze or death on any non-flight machine counts as incapacitated.
                if (state is StunState || state is FrozenState || state is GenericCharacterDeath) return true;
            }
            return false;
        }

        private FlightSkillMode Mode()
        {
            var mode = FlightSkillMode.Continue;
            if (skillMachines == null) return mode;
            foreach (var skillMachine in skillMachines)
            {
                if (skillMachine == machine) continue;
                var resolved = FlightSkillPolicies.Resolve(skillMachine.state);
                // The highest enum value across all skill machines wins, so a single CancelFlight
                // overrides every Continue.
                if (resolved > mode) mode = resolved;
            }
            return mode;
        }

        private float ReadAxis(LocalUser user, int action)
        {
            var player = user.inputPlayer;
            if (player == null) return 0f;
            // Directional steering reads the raw axis without Rewired smoothing; the other mode
            // reads the smoothed axis.
            return DirectionalSteering ? player.GetAxisRaw(action) : player.GetAxis(action);
        }
    }
}
