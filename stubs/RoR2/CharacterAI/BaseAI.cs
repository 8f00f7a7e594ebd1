// Stand-in for the game's character AI (not the game's code): a brain on the master that picks targets,
// chooses the first skill driver whose conditions hold and writes its movement, aim and buttons to the body's input bank.
using System;
using System.Linq;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// On the server each physics tick, BaseAI finds its master's current body, takes its leader
    /// from the minion owner and picks the nearest visible enemy when attention runs out. Every 0.2
    /// seconds, or at a driver's own interval, it picks the first AISkillDriver whose health,
    /// ground, skill, distance and sight conditions hold. The chosen driver becomes a move vector,
    /// an aim direction and at most one skill button press on the body's input bank. With no
    /// driver, every button is released and movement stops.
    /// </summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public bool shouldSprint;
        public ButtonPressType buttonPressType;
        public bool buttonEnsureReleasedForOneSample;
        public float driverUpdateTimerOverride = -1f;
        public bool resetCurrentEnemyOnNextDriverSelection;
        public bool noRepeat;
        public int timesSelected { get; internal set; }
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            readonly BaseAI owner;
            GameObject _gameObject;
            public Target(BaseAI owner) { this.owner = owner; }
            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public HurtBox bestHurtBox { get; private set; }
            public bool hasLoS { get; internal set; }
            public float lastSeenTime { get; internal set; } = float.NegativeInfinity;
            public GameObject gameObject
            {
                get => _gameObject ? _gameObject : null;
                set
                {
                    if (_gameObject == value) return;
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = characterBody ? characterBody.healthComponent : value ? value.GetComponent<HealthComponent>() : null;
                    bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
                    hasLoS = false;
                }
            }
            public bool isAlive => gameObject && (!healthComponent || healthComponent.alive);
            public void Reset() => gameObject = null;
            public bool GetBullseyePosition(out Vector3 position)
            {
                position = characterBody ? characterBody.corePosition : gameObject ? gameObject.transform.position : Vector3.zero;
                return gameObject;
            }
        }

        public bool fullVision;
        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public CharacterMaster master { get; protected set; }
        public CharacterBody body { get; protected set; }
        public Transform bodyTransform { get; protected set; }
        public InputBankTest bodyInputBank { get; protected set; }
        public CharacterMotor bodyCharacterMotor { get; protected set; }
        public HealthComponent bodyHealthComponent { get; protected set; }
        public SkillLocator bodySkillLocator { get; protected set; }
        public AISkillDriver[] skillDrivers { get; set; } = Array.Empty<AISkillDriver>();
        public AISkillDriver selectedSkilldriver { get; private set; }
        public string selectedSkilldriverName => selectedSkilldriver ? selectedSkilldriver.customName : null;
        public Target currentEnemy;
        public Target leader;
        public Target customTarget;
        float skillDriverUpdateTimer;
        bool lastPress;
        bool releaseOneSample;

        protected virtual void Awake()
        {
            master = GetComponent<CharacterMaster>();
            currentEnemy = new Target(this);
            leader = new Target(this);
            customTarget = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
        }

        public void ReplaceSkillDrivers(AISkillDriver[] newSkillDrivers)
        {
            skillDrivers = (newSkillDrivers ?? Array.Empty<AISkillDriver>()).Where(d => d).ToArray();
            selectedSkilldriver = null;
            skillDriverUpdateTimer = 0f;
        }

        void ResolveBody()
        {
            var current = master ? master.GetBody() : null;
            if (current != body) selectedSkilldriver = null;
            body = current;
            bodyTransform = current ? current.transform : null;
            if (!current) { bodyInputBank = null; bodyCharacterMotor = null; bodyHealthComponent = null; bodySkillLocator = null; return; }
            if (!bodyInputBank || bodyInputBank.gameObject != current.gameObject) bodyInputBank = current.GetComponent<InputBankTest>();
            if (!bodyCharacterMotor || bodyCharacterMotor.gameObject != current.gameObject) bodyCharacterMotor = current.GetComponent<CharacterMotor>();
            if (!bodyHealthComponent || bodyHealthComponent.gameObject != current.gameObject) bodyHealthComponent = current.GetComponent<HealthComponent>();
            if (!bodySkillLocator || bodySkillLocator.gameObject != current.gameObject) bodySkillLocator = current.GetComponent<SkillLocator>();
        }

        protected virtual void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            ResolveBody();
            if (!body || !bodyInputBank || !bodyHealthComponent || !bodyHealthComponent.alive) return;
            float dt = Time.fixedDeltaTime;
            UpdateTargets(dt);
            skillDriverUpdateTimer -= dt;
            if (skillDriverUpdateTimer <= 0f || selectedSkilldriver == null || !selectedSkilldriver)
            {
                var previous = selectedSkilldriver;
                selectedSkilldriver = EvaluateSkillDrivers();
                skillDriverUpdateTimer = selectedSkilldriver && selectedSkilldriver.driverUpdateTimerOverride >= 0f ? selectedSkilldriver.driverUpdateTimerOverride : 0.2f;
                if (selectedSkilldriver && selectedSkilldriver != previous)
                {
                    selectedSkilldriver.timesSelected++;
                    releaseOneSample = selectedSkilldriver.buttonEnsureReleasedForOneSample;
                    if (selectedSkilldriver.resetCurrentEnemyOnNextDriverSelection) { currentEnemy.Reset(); UpdateTargets(0f); }
                }
            }
            ApplyDriver(selectedSkilldriver);
        }

        void UpdateTargets(float dt)
        {
            var ownership = master.minionOwnership;
            var ownerBody = ownership && ownership.ownerMaster ? ownership.ownerMaster.GetBodyObject() : null;
            if (ownerBody) leader.gameObject = ownerBody;
            else if (!leader.isAlive) leader.Reset();
            enemyAttention -= dt;
            if (!currentEnemy.isAlive || enemyAttention <= 0f || !IsEnemy(currentEnemy.characterBody))
            {
                var found = FindEnemy();
                if (found || !currentEnemy.isAlive) currentEnemy.gameObject = found ? found.gameObject : null;
                enemyAttention = enemyAttentionDuration;
            }
            foreach (var target in new[] { currentEnemy, leader, customTarget })
                if (target.GetBullseyePosition(out var position))
                {
                    target.hasLoS = !Physics.Linecast(body.corePosition, position, LayerIndex.world.mask);
                    if (target.hasLoS) target.lastSeenTime = Time.fixedTime;
                }
        }

        bool IsEnemy(CharacterBody other)
        {
            if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) return false;
            var ourTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            var theirTeam = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
            return TeamManager.IsTeamEnemy(ourTeam, theirTeam);
        }

        CharacterBody FindEnemy()
        {
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!IsEnemy(candidate)) continue;
                float distance = (candidate.corePosition - body.corePosition).sqrMagnitude;
                if (distance >= bestDistance) continue;
                if (!fullVision && Physics.Linecast(body.corePosition, candidate.corePosition, LayerIndex.world.mask)) continue;
                best = candidate; bestDistance = distance;
            }
            return best;
        }

        Target TargetFor(AISkillDriver driver) => driver.moveTargetType switch
        {
            AISkillDriver.TargetType.CurrentEnemy => currentEnemy,
            AISkillDriver.TargetType.CurrentLeader => leader,
            AISkillDriver.TargetType.Custom => customTarget,
            _ => null,
        };

        // The first driver, in order, whose conditions all hold.
        AISkillDriver EvaluateSkillDrivers()
        {
            float healthFraction = bodyHealthComponent.combinedHealthFraction;
            foreach (var driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (driver.noRepeat && driver == selectedSkilldriver) continue;
                if (driver.maxTimesSelected >= 0 && driver.timesSelected >= driver.maxTimesSelected) continue;
                if (healthFraction < driver.minUserHealthFraction || healthFraction > driver.maxUserHealthFraction) continue;
                if (driver.selectionRequiresOnGround && !(bodyCharacterMotor && bodyCharacterMotor.isGrounded)) continue;
                if (driver.skillSlot != SkillSlot.None)
                {
                    var skill = bodySkillLocator ? bodySkillLocator.GetSkill(driver.skillSlot) : null;
                    if (!skill) continue;
                    if (driver.requiredSkill && skill.skillDef != driver.requiredSkill) continue;
                    if (driver.requireSkillReady && !skill.IsReady()) continue;
                }
                var target = TargetFor(driver);
                if (target == null || !target.GetBullseyePosition(out var position)) continue;
                if (target.healthComponent)
                {
                    float targetFraction = target.healthComponent.combinedHealthFraction;
                    if (targetFraction < driver.minTargetHealthFraction || targetFraction > driver.maxTargetHealthFraction) continue;
                }
                float distance = (position - body.corePosition).magnitude;
                if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                if (driver.selectionRequiresTargetLoS && !target.hasLoS) continue;
                return driver;
            }
            return null;
        }

        void ApplyDriver(AISkillDriver driver)
        {
            var move = Vector3.zero;
            bool press = false, sprint = false;
            if (driver)
            {
                var target = TargetFor(driver);
                var toTarget = target != null && target.GetBullseyePosition(out var position) ? position - body.corePosition : Vector3.zero;
                // Movement heads straight along the flat direction to the target, through any
                // obstacle in the way, unlike the game's AI, which steers along its navigation
                // node graph.
                var flat = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized;
                move = driver.movementType switch
                {
                    AISkillDriver.MovementType.ChaseMoveTarget => flat,
                    AISkillDriver.MovementType.FleeMoveTarget => -flat,
                    AISkillDriver.MovementType.StrafeMovetarget => Vector3.Cross(Vector3.up, flat),
                    _ => Vector3.zero,
                } * driver.moveInputScale;
                var aim = driver.aimType switch
                {
                    AISkillDriver.AimType.AtMoveTarget => toTarget,
                    AISkillDriver.AimType.AtCurrentEnemy => currentEnemy.GetBullseyePosition(out var e) ? e - body.corePosition : Vector3.zero,
                    AISkillDriver.AimType.AtCurrentLeader => leader.GetBullseyePosition(out var l) ? l - body.corePosition : Vector3.zero,
                    AISkillDriver.AimType.MoveDirection => move,
                    _ => Vector3.zero,
                };
                if (aim.sqrMagnitude > 1e-6f) bodyInputBank.aimDirection = aim.normalized;
                sprint = driver.shouldSprint && move.sqrMagnitude > 0f;
                if (driver.skillSlot != SkillSlot.None && (!driver.activationRequiresTargetLoS || (target != null && target.hasLoS)))
                {
                    press = driver.buttonPressType switch
                    {
                        AISkillDriver.ButtonPressType.Hold => true,
                        AISkillDriver.ButtonPressType.TapContinuous => !lastPress,
                        _ => false,
                    };
                    if (releaseOneSample) { press = false; releaseOneSample = false; }
                }
            }
            lastPress = press;
            bodyInputBank.moveVector = move;
            var slot = driver ? driver.skillSlot : SkillSlot.None;
            bodyInputBank.skill1.PushState(press && slot == SkillSlot.Primary);
            bodyInputBank.skill2.PushState(press && slot == SkillSlot.Secondary);
            bodyInputBank.skill3.PushState(press && slot == SkillSlot.Utility);
            bodyInputBank.skill4.PushState(press && slot == SkillSlot.Special);
            bodyInputBank.sprint.PushState(sprint);
            // The jump button is always released here, so AI bodies never jump in this stub,
            // unlike the game's AI, which jumps where its navigation path calls for it.
            bodyInputBank.jump.PushState(false);
        }
    }
}
