// Stand-in for the game's skill system (not the game's code): skill definitions and families, the
// per-body skill slots with stock and recharge, the skill locator and the skill catalog.
using System;
using System.Collections.Generic;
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
        public bool hideInCharacterSelect;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef => overrides.Count > 0 ? overrides[overrides.Count - 1].skillDef : baseSkill;
        public SkillFamily skillFamily { get => _skillFamily; set { _skillFamily = value; if (value && value.defaultSkillDef) SetBaseSkill(value.defaultSkillDef); } }
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public EntityStateMachine stateMachine { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; } = 1;
        public float rechargeStopwatch { get; set; }
        public float finalRechargeInterval => skillDef ? Mathf.Max(0f, skillDef.baseRechargeInterval) : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";
        public Sprite icon => skillDef ? skillDef.icon : null;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
        readonly struct Override
        {
            public readonly object source; public readonly SkillDef skillDef; public readonly SkillOverridePriority priority;
            public Override(object source, SkillDef skillDef, SkillOverridePriority priority) { this.source = source; this.skillDef = skillDef; this.priority = priority; }
        }
        readonly List<Override> overrides = new();

        void Awake() { if (!baseSkill && defaultSkillDef) SetBaseSkill(defaultSkillDef); }
        void Start() => ResolveStateMachine();

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            OnSkillChanged();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Any(o => o.source == source && o.skillDef == skillDef && o.priority == priority)) return;
            overrides.Add(new Override(source, skillDef, priority));
            var sorted = overrides.OrderBy(o => (int)o.priority).ToList();
            overrides.Clear(); overrides.AddRange(sorted);
            OnSkillChanged();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int index = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (index < 0) return;
            overrides.RemoveAt(index);
            OnSkillChanged();
        }

        void OnSkillChanged()
        {
            var def = skillDef;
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
        public void RemoveAllStocks() { stock = 0; rechargeStopwatch = 0f; }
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

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public GenericSkill FindSkill(string skillName)
        {
            foreach (var skill in Skills())
                if (skill && skill.skillName == skillName) return skill;
            return null;
        }

        public GenericSkill FindSkillByDef(SkillDef skillDef)
        {
            foreach (var skill in Skills())
                if (skill && skill.skillDef == skillDef) return skill;
            return null;
        }

        IEnumerable<GenericSkill> Skills() =>
            allSkills.Concat(new[] { primary, secondary, utility, special }).Concat(GetComponents<GenericSkill>()).Where(s => s).Distinct();

        public void ResetSkills() { foreach (var skill in Skills()) skill.Reset(); }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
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
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;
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
            public string unlockableName;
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
        public static IReadOnlyList<SkillDef> allSkillDefs => skillDefs;
        public static IReadOnlyList<SkillFamily> allSkillFamilies => skillFamilies;
        public static int skillCount => skillDefs.Length;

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

        public static SkillDef GetSkillDef(int skillDefIndex) => skillDefIndex >= 0 && skillDefIndex < skillDefs.Length ? skillDefs[skillDefIndex] : null;
        public static SkillDef FindSkillDef(string skillName) => skillDefs.FirstOrDefault(s => s.skillName == skillName);
        public static string GetSkillName(int skillDefIndex) => GetSkillDef(skillDefIndex)?.skillName;
    }
}
