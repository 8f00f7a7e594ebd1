// Stand-in for the game's skill system (not the game's code): skill definitions and families, the
// per-body skill slots with stock and recharge, the skill locator and the skill catalog.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    // One skill slot on a body: stock, recharge and execution of its skill's activation state.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName = "";
        [SerializeField] private SkillFamily _skillFamily;
        public SkillDef baseSkill { get; private set; }
        /// <summary>
        /// Returns only the base skill. The game's slot returns an active skill override ahead of
        /// the base skill, and this stub has no override to return.
        /// </summary>
        public SkillDef skillDef => baseSkill;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public EntityStateMachine stateMachine { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; } = 1;
        public float rechargeStopwatch { get; set; }
        /// <summary>
        /// Uses the base interval alone. The game scales it by the body's cooldown multiplier,
        /// subtracts a flat reduction and floors the result at half a second, so cooldown bonuses
        /// have no effect here.
        /// </summary>
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval) : 0f;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";
        public Sprite icon => skillDef ? skillDef.icon : null;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        void Awake() { if (!baseSkill && defaultSkillDef) SetBaseSkill(defaultSkillDef); }
        void Start() => ResolveStateMachine();

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            OnSkillChanged();
        }

        void OnSkillChanged()
        {
            var def = skillDef;
            // Takes only baseMaxStock. The game adds extra stock granted by the body, which this
            // stub never applies.
            maxStock = def ? Mathf.Max(0, def.baseMaxStock) : 0;
            stock = def && def.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
            rechargeStopwatch = 0f;
            ResolveStateMachine();
        }

        void ResolveStateMachine()
        {
            var def = skillDef;
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
        }

        void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);

        public void RunRecharge(float dt)
        {
            var def = skillDef;
            if (!def || stock >= maxStock) return;
            if (def.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state?.GetType() == def.activationState.stateType) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }

        public void RestockSteplike()
        {
            var def = skillDef;
            if (!def) return;
            stock = Mathf.Min(maxStock, stock + Mathf.Max(1, def.rechargeStock));
            rechargeStopwatch = 0f;
        }

        public void Reset() { stock = maxStock; rechargeStopwatch = 0f; }
        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);
        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        internal void ResolveMachineIfMissing() { if (!stateMachine) ResolveStateMachine(); }
    }

    // The body's four named skill slots.
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public GenericSkill[] allSkills = Array.Empty<GenericSkill>();

        void Awake() { if (allSkills.Length == 0) allSkills = GetComponents<GenericSkill>(); }

        public GenericSkill GetSkill(SkillSlot skillSlot) => skillSlot switch
        {
            SkillSlot.Primary => primary,
            SkillSlot.Secondary => secondary,
            SkillSlot.Utility => utility,
            SkillSlot.Special => special,
            _ => null,
        };
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool mustKeyPress;
        public bool autoHandleLuminousShot;
        public int skillIndex { get; internal set; } = -1;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            skillSlot.ResolveMachineIfMissing();
            return IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
                && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(ref activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = InstantiateNextState(skillSlot);
            if (state == null || !skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public int catalogIndex { get; internal set; } = -1;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }

    public static class SkillCatalog
    {
        static SkillDef[] skillDefs = Array.Empty<SkillDef>();
        static SkillFamily[] skillFamilies = Array.Empty<SkillFamily>();

        public static void SetSkillDefs(SkillDef[] newSkillDefs)
        {
            skillDefs = newSkillDefs.Where(s => s).Distinct().ToArray();
            for (int i = 0; i < skillDefs.Length; i++) skillDefs[i].skillIndex = i;
        }

        public static void SetSkillFamilies(SkillFamily[] newSkillFamilies)
        {
            skillFamilies = newSkillFamilies.Where(s => s).Distinct().ToArray();
            for (int i = 0; i < skillFamilies.Length; i++) skillFamilies[i].catalogIndex = i;
        }
    }
}
