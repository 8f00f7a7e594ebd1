/*
 * Builds an AI's skill drivers in order. The constructor removes the existing drivers, each Skill
 * call adds one, and Finish appends the pursue and follow drivers and hands the full list to
 * BaseAI, so Finish must be called last. Brain and Enemy are server-side helpers that return null
 * when there is no usable AI or target.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    // Replaces a master's skill drivers with a priority-ordered set: the added
    // skills first, then pursuing the current enemy, then following the leader.
    public sealed class SurvivorCloneAi
    {
        readonly GameObject master;
        public SurvivorCloneAi(GameObject master)
        {
            this.master = master;
            // DestroyImmediate keeps the removed drivers out of the GetComponents call in Finish.
            // A deferred Destroy would still list them during this frame.
            foreach (var driver in master.GetComponents<AISkillDriver>())
                Object.DestroyImmediate(driver);
        }

        public void Skill(string name, SkillSlot slot, float minRange, float maxRange,
            SkillDef required = null, float maxHealth = float.PositiveInfinity, bool hold = false)
        {
            var driver = Add(name, slot, minRange, maxRange, AISkillDriver.TargetType.CurrentEnemy);
            driver.requiredSkill = required;
            driver.maxUserHealthFraction = maxHealth;
            driver.requireSkillReady = true;
            driver.selectionRequiresTargetLoS = true;
            driver.activationRequiresTargetLoS = true;
            // Held skills keep the button down. Tapped skills must release the button for one
            // sample between presses.
            driver.buttonPressType = hold ? AISkillDriver.ButtonPressType.Hold : AISkillDriver.ButtonPressType.TapContinuous;
            driver.buttonEnsureReleasedForOneSample = !hold;
        }

        public void Finish()
        {
            Add("Pursue enemy", SkillSlot.None, 0, float.PositiveInfinity,
                AISkillDriver.TargetType.CurrentEnemy);
            // Following the leader applies only at 6 or more units away, and the body sprints
            // while doing it.
            var returning = Add("Follow leader", SkillSlot.None, 6, float.PositiveInfinity,
                AISkillDriver.TargetType.CurrentLeader);
            returning.shouldSprint = true;
            // GetComponents returns the drivers in the order they were added, and that order sets
            // their priority.
            master.GetComponent<BaseAI>().ReplaceSkillDrivers(master.GetComponents<AISkillDriver>());
        }

        AISkillDriver Add(string name, SkillSlot slot, float minRange, float maxRange,
            AISkillDriver.TargetType target)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.minDistance = minRange;
            driver.maxDistance = maxRange;
            driver.moveTargetType = target;
            // Skill drivers stop moving to use their skill; movement-only drivers chase their
            // target.
            driver.movementType = slot == SkillSlot.None ? AISkillDriver.MovementType.ChaseMoveTarget :
                AISkillDriver.MovementType.Stop;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.moveInputScale = 1f;
            driver.driverUpdateTimerOverride = 0.15f;
            return driver;
        }

        public static BaseAI Brain(CharacterBody body)
        {
            // Returns null on clients, for player-controlled bodies, for bodies without a master,
            // and when the AI is missing or inactive.
            if (!NetworkServer.active || !body || body.isPlayerControlled || !body.master)
                return null;
            var ai = body.master.GetComponent<BaseAI>();
            return ai && ai.isActiveAndEnabled ? ai : null;
        }

        public static CharacterBody Enemy(CharacterBody body, BaseAI brain)
        {
            var enemy = brain ? brain.currentEnemy?.characterBody : null;
            return MeleeCombat.AimEnemy(body, enemy) ? enemy : null;
        }
    }
}
