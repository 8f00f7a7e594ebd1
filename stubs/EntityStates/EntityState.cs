// Stand-in for the game's EntityStates base classes (not the game's code): entity states, the skill
// and character-main states, death, stun and freeze, with the plain behaviour the stand-in needs.
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        public SerializableEntityStateType(string typeName) { _typeName = ""; this.typeName = typeName; }
        public SerializableEntityStateType(Type stateType) { _typeName = ""; this.stateType = stateType; }
        public string typeName
        {
            get => _typeName;
            set => stateType = Resolve(value);
        }
        public Type stateType
        {
            get => Resolve(_typeName);
            set => _typeName = value != null && value.IsSubclassOf(typeof(EntityState)) ? value.AssemblyQualifiedName : "";
        }

        static readonly System.Collections.Generic.Dictionary<string, Type> resolved = new();
        static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (resolved.TryGetValue(name, out var type)) return type;
            try { type = Type.GetType(name); } catch (Exception) { type = null; }
            type ??= EntityStateCatalog.FindStateType(name);
            if (type != null && !type.IsSubclassOf(typeof(EntityState))) type = null;
            if (type != null) resolved[name] = type;
            return type;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float age { get; set; }
        protected float fixedAge { get; set; }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual void Update() => age += Time.deltaTime;
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        // As the body's motor does: an object without a network identity is its own authority.
        protected bool isAuthority => !outer.networkIdentity || Util.HasEffectiveAuthority(outer.networkIdentity);
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected Component GetComponent(Type type) => outer.GetComponent(type);
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        protected RigidbodyMotor rigidbodyMotor => outer.commonComponents.rigidbodyMotor;
        protected Rigidbody rigidbody => outer.commonComponents.rigidbody;
        protected HealthComponent healthComponent => outer.commonComponents.healthComponent;
        protected InputBankTest inputBank => outer.commonComponents.inputBank;
        protected ModelLocator modelLocator => outer.commonComponents.modelLocator;
        protected SkillLocator skillLocator => outer.commonComponents.skillLocator;
        protected TeamComponent teamComponent => outer.commonComponents.teamComponent;
    }

    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            critStat = characterBody.crit;
            moveSpeedStat = characterBody.moveSpeed;
        }

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    // The body's main state: reads the input bank each fixed step, moves, sprints, jumps and fires skills.
    public class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        protected bool sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived = inputBank.sprint.down;
        }

        protected virtual void PerformInputs()
        {
            if (inputBank && skillLocator)
            {
                HandleSkill(skillLocator.primary, inputBank.skill1);
                HandleSkill(skillLocator.secondary, inputBank.skill2);
                HandleSkill(skillLocator.utility, inputBank.skill3);
                HandleSkill(skillLocator.special, inputBank.skill4);
            }
            if (characterDirection) characterDirection.moveVector = moveVector;
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterBody)
            {
                if (moveVector.sqrMagnitude < 0.0001f) characterBody.isSprinting = false;
                else if (sprintInputReceived) characterBody.isSprinting = true;
            }
            ProcessJump(false);
        }

        static void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && (skill.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ProcessJump(bool ignoreRequirements = false)
        {
            if (!characterMotor || !characterBody || !jumpInputReceived) return;
            if (!ignoreRequirements && !characterMotor.isGrounded && characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            if (characterMotor.isGrounded) characterMotor.jumpCount = 0;
            characterMotor.Jump(1f, 1f);
            characterMotor.jumpCount++;
            jumpInputReceived = false;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        /// <summary>
        /// Only stops movement and sprinting, whereas the game's death state also handles the death
        /// animation and the model and later removes the body.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = stunDuration;
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero; }
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= freezeDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
