// Stand-in for a few of the game's own entity states that src names (not the game's code): the
// headstompers item states, the commando dodges and the loader's ground slam, with plain movement.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EntityStates.Headstompers
{
    // Runs on a machine on (or under) a body; FindForBody returns the live state tied to that body.
    public class BaseHeadstompersState : EntityState
    {
        static readonly List<BaseHeadstompersState> instancesList = new();
        protected CharacterBody body;
        protected CharacterMotor bodyMotor => body ? body.characterMotor : null;
        protected bool isGrounded => bodyMotor && bodyMotor.isGrounded;

        public static BaseHeadstompersState FindForBody(CharacterBody body)
        {
            if (!body) return null;
            foreach (var state in instancesList)
                if (state.body == body) return state;
            return null;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            body = gameObject.GetComponentInParent<CharacterBody>();
            instancesList.Add(this);
        }

        public override void OnExit()
        {
            instancesList.Remove(this);
            base.OnExit();
        }
    }

    public class HeadstompersIdle : BaseHeadstompersState { }

    // Drives the body down, faster each step, until it lands; then cools down.
    public class HeadstompersFall : BaseHeadstompersState
    {
        public static float initialFallSpeed = 20f;
        public static float accelerationY = 100f;
        public static float maxFallSpeed = 80f;
        public static float maxFallDuration = 10f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority || !bodyMotor) return;
            bodyMotor.Motor.ForceUnground();
            var velocity = bodyMotor.velocity;
            velocity.y = Mathf.Min(velocity.y, -initialFallSpeed);
            bodyMotor.velocity = velocity;
        }

        /// <summary>
        /// Only moves the body, whereas the game's fall state also sets off a blast that damages
        /// enemies where it lands.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (!bodyMotor || isGrounded && fixedAge > 0.05f || fixedAge >= maxFallDuration)
            {
                outer.SetNextState(new HeadstompersCooldown());
                return;
            }
            var velocity = bodyMotor.velocity;
            velocity.y = Mathf.Max(velocity.y - accelerationY * Time.fixedDeltaTime, -maxFallSpeed);
            bodyMotor.velocity = velocity;
        }
    }

    public class HeadstompersCooldown : BaseHeadstompersState
    {
        public static float baseDuration = 10f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= baseDuration) outer.SetNextState(new HeadstompersIdle());
        }
    }
}

namespace EntityStates.Commando
{
    // A short roll along the move input (or facing), moved by root motion.
    public class DodgeState : BaseState
    {
        public static float duration = 0.4f;
        public static float initialSpeedCoefficient = 5f;
        public static float finalSpeedCoefficient = 2.5f;
        Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            var move = inputBank ? Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up) : Vector3.zero;
            direction = move.sqrMagnitude > 1e-4f ? move.normalized : characterDirection ? characterDirection.forward : transform.forward;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                float speed = moveSpeedStat * Mathf.Lerp(initialSpeedCoefficient, finalSpeedCoefficient, fixedAge / duration);
                characterMotor.rootMotion += direction * speed * Time.fixedDeltaTime;
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class CombatDodge : DodgeState { }
}

namespace EntityStates.Loader
{
    // Slams straight down until grounded.
    public class GroundSlam : BaseState
    {
        public static GameObject blastEffectPrefab;
        public static float verticalAcceleration = 100f;

        /// <summary>
        /// Only pulls the body down until it lands; blastEffectPrefab is never used, whereas the
        /// game's ground slam deals a blast on landing.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor) return;
            if (characterMotor.isGrounded && fixedAge > 0.05f) { outer.SetNextStateToMain(); return; }
            var velocity = characterMotor.velocity;
            velocity.y -= verticalAcceleration * Time.fixedDeltaTime;
            characterMotor.velocity = velocity;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
