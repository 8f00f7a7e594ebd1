// Stand-in for the game's character body parts (not the game's code): body stats and buffs, input bank,
// direction, model locator, character model, hurt boxes, child locator, teams and buff catalog.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, ImmuneToExecutes = 16,
            SprintAnyDirection = 32, ResistantToAOE = 64, HasBackstabPassive = 128, HasBackstabImmunity = 256,
            OverheatImmune = 512, Void = 1024, ImmuneToVoidDeath = 2048, IgnoreItemUpdates = 4096, Devotion = 8192, IgnoreKnockup = 16384,
        }

        static readonly List<CharacterBody> instancesList = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new(instancesList);

        public string baseNameToken = "";
        public BodyIndex bodyIndex = (BodyIndex)(-1);
        public Color bodyColor = new Color(0f, 0f, 0f, 0f);
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public Transform coreTransform;
        public Transform aimOriginTransform;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseMaxShield, levelMaxShield;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public float level = 1f;
        public bool isBoss { get; set; }

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        bool statsDirty = true;

        bool sprinting;
        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting == value) return; sprinting = value; MarkAllStatsDirty(); RecalculateStats(); }
        }

        GameObject masterObject_;
        bool? playerControlled;
        public GameObject masterObject { get => masterObject_; set { masterObject_ = value; MarkAllStatsDirty(); } }
        public CharacterMaster master => masterObject_ ? masterObject_.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => masterObject_ ? masterObject_.GetComponent<Inventory>() : null;
        public bool isPlayerControlled
        {
            get => playerControlled ?? (masterObject_ && masterObject_.GetComponent("PlayerCharacterMasterController"));
            set => playerControlled = value;
        }

        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public HurtBox mainHurtBox { get { var group = hurtBoxGroup; return group ? group.mainHurtBox : null; } }
        public bool isChampion => hullClassification == HullClassification.BeetleQueen;
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition
        {
            get
            {
                var capsule = characterMotor ? characterMotor.capsuleCollider : GetComponent<CapsuleCollider>();
                if (!capsule) return transform.position;
                return capsule.transform.TransformPoint(capsule.center - Vector3.up * (capsule.height * 0.5f));
            }
        }
        public float radius
        {
            get
            {
                var capsule = characterMotor ? characterMotor.capsuleCollider : GetComponent<CapsuleCollider>();
                return capsule ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z)) : 1f;
            }
        }

        public event Action<GenericSkill> onSkillActivatedServer, onSkillActivatedAuthority;
        public static event Action<CharacterBody> onBodyStartGlobal, onBodyDestroyGlobal;


        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();
            modelLocator = GetComponent<ModelLocator>();
            skillLocator = GetComponent<SkillLocator>();
            characterDirection = GetComponent<CharacterDirection>();
            RecalculateStats();
        }

        void Start()
        {
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && !healthComponent.killed) healthComponent.health = maxHealth;
            var owner = master;
            if (owner) owner.OnBodyStart(this);
            onBodyStartGlobal?.Invoke(this);
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() => instancesList.Remove(this);
        void OnDestroy()
        {
            instancesList.Remove(this);
            var owner = master;
            if (owner) owner.OnBodyDestroyed(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        // Component references are looked up again when parts are added after Awake.
        internal void Refresh()
        {
            if (!healthComponent) healthComponent = GetComponent<HealthComponent>();
            if (!characterMotor) characterMotor = GetComponent<CharacterMotor>();
            if (!inputBank) inputBank = GetComponent<InputBankTest>();
            if (!teamComponent) teamComponent = GetComponent<TeamComponent>();
            if (!modelLocator) modelLocator = GetComponent<ModelLocator>();
            if (!skillLocator) skillLocator = GetComponent<SkillLocator>();
            if (!characterDirection) characterDirection = GetComponent<CharacterDirection>();
        }

        void FixedUpdate()
        {
            Refresh();
            float dt = Time.fixedDeltaTime;
            // Timed buffs count down on every instance here, not only on the server as in the
            // game.
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer > 0f) { timedBuffs[i] = timed; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>
        /// Stats come only from base values, per-level growth times (level - 1) and the sprint
        /// multiplier; unlike the game, items and buffs never change them here, so buff counts
        /// marking stats dirty has no effect on the numbers.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            float levelBonus = level - 1f;
            float oldMaxHealth = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levelBonus;
            maxShield = baseMaxShield + levelMaxShield * levelBonus;
            regen = baseRegen + levelRegen * levelBonus;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levelBonus) * (isSprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration * (moveSpeed / Mathf.Max(0.001f, baseMoveSpeed));
            jumpPower = baseJumpPower + levelJumpPower * levelBonus;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levelBonus;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levelBonus;
            crit = baseCrit + levelCrit * levelBonus;
            armor = baseArmor + levelArmor * levelBonus;
            // A larger maximum grants the difference, as the game does on level up.
            if (healthComponent && healthComponent.alive && oldMaxHealth > 0f && maxHealth > oldMaxHealth)
                healthComponent.health += maxHealth - oldMaxHealth;
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        public void OnSkillActivated(GenericSkill skill)
        {
            if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill);
            if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill);
        }

        // Buffs: one count per catalog index; timed buffs remove their stack when they run out.
        int[] buffs = Array.Empty<int>();
        struct TimedBuff { public BuffIndex buffIndex; public float timer; }
        readonly List<TimedBuff> timedBuffs = new();

        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        /// <summary>
        /// Unlike the game, which only lets the server change buff counts and warns on a client,
        /// this stub sets, adds and removes buffs on any side.
        /// </summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, Mathf.Max((int)buffType + 1, BuffCatalog.buffCount));
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack) newCount = Mathf.Min(newCount, 1);
            buffs[(int)buffType] = Mathf.Max(0, newCount);
            MarkAllStatsDirty();
        }
        public void AddBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) { if (GetBuffCount(buffType) > 0) SetBuffCount(buffType, GetBuffCount(buffType) - 1); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            if (buffType < 0) return;
            var def = BuffCatalog.GetBuffDef(buffType);
            if (def && !def.canStack && HasBuff(buffType))
            {
                // A non-stacking buff refreshes its timer instead of adding a stack.
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buffIndex == buffType) timedBuffs[i] = new TimedBuff { buffIndex = buffType, timer = Mathf.Max(timedBuffs[i].timer, duration) };
                return;
            }
            AddBuff(buffType);
            timedBuffs.Add(new TimedBuff { buffIndex = buffType, timer = duration });
        }
        public void AddTimedBuff(BuffDef buffDef, float duration) { if (buffDef) AddTimedBuff(buffDef.buffIndex, duration); }
        public void ClearTimedBuffs(BuffIndex buffType)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == buffType) { timedBuffs.RemoveAt(i); RemoveBuff(buffType); }
        }
        public void ClearTimedBuffs(BuffDef buffDef) { if (buffDef) ClearTimedBuffs(buffDef.buffIndex); }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        CharacterBody body;
        Vector3 aimDirection_ = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;

        public Vector3 aimDirection
        {
            get => aimDirection_;
            set => aimDirection_ = value.sqrMagnitude > 0f ? value.normalized : value;
        }
        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        void Awake() => body = GetComponent<CharacterBody>();
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 360f;
        float yaw_;

        public float yaw { get => yaw_; set { yaw_ = value; Apply(); } }
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw_, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) yaw = Quaternion.LookRotation(value, Vector3.up).eulerAngles.y;
            }
        }

        void Awake()
        {
            if (!targetTransform)
            {
                var locator = GetComponent<ModelLocator>();
                targetTransform = locator && locator.modelBaseTransform ? locator.modelBaseTransform : transform;
            }
            yaw_ = targetTransform.eulerAngles.y;
        }

        // The facing turns toward the move vector at turnSpeed degrees per second.
        void Update()
        {
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                float targetYaw = Quaternion.LookRotation(flat, Vector3.up).eulerAngles.y;
                float delta = Mathf.Repeat(targetYaw - yaw_ + 180f, 360f) - 180f;
                float step = turnSpeed * Time.deltaTime;
                yaw_ = Mathf.Abs(delta) <= step ? targetYaw : yaw_ + Mathf.Sign(delta) * step;
            }
            Apply();
        }

        void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw_, 0f);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] Transform _modelTransform;
        public Transform modelBaseTransform;
        public ChildLocator modelChildLocator { get; private set; }
        public bool autoUpdateModelTransform = true;
        public bool dontDetatchFromParent;
        public event Action<Transform> onModelChanged;

        public Transform modelTransform
        {
            get => _modelTransform;
            set
            {
                if (_modelTransform == value) return;
                _modelTransform = value;
                modelChildLocator = value ? value.GetComponent<ChildLocator>() : null;
                var model = value ? value.GetComponent<CharacterModel>() : null;
                if (model && !model.body) model.body = GetComponent<CharacterBody>();
                onModelChanged?.Invoke(value);
            }
        }

        void Awake()
        {
            modelChildLocator = _modelTransform ? _modelTransform.GetComponent<ChildLocator>() : null;
            var model = _modelTransform ? _modelTransform.GetComponent<CharacterModel>() : null;
            if (model && !model.body) model.body = GetComponent<CharacterBody>();
        }

        // The model base follows the body when the model is not attached as a child.
        void LateUpdate()
        {
            if (!autoUpdateModelTransform || !modelBaseTransform || modelBaseTransform.parent == transform) return;
            modelBaseTransform.SetPositionAndRotation(transform.position, modelBaseTransform.rotation);
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public int invisibilityCount;
        public bool forceUpdate;
        bool wasInvisible;

        void Awake()
        {
            if (!mainSkinnedMeshRenderer)
                foreach (var info in baseRendererInfos)
                    if (info.renderer is SkinnedMeshRenderer skinned) { mainSkinnedMeshRenderer = skinned; break; }
        }

        // Applies each renderer info's default material and shadow mode, and hides renderers while invisible.
        void LateUpdate()
        {
            bool invisible = invisibilityCount > 0;
            if (!forceUpdate && invisible == wasInvisible) return;
            forceUpdate = false;
            wasInvisible = invisible;
            foreach (var info in baseRendererInfos ?? Array.Empty<RendererInfo>())
            {
                if (!info.renderer) continue;
                if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
                info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
                info.renderer.enabled = !invisible;
            }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        public Collider collider { get; private set; }
        public Vector3 center => collider ? collider.bounds.center : transform.position;
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;

        void Awake() => collider = GetComponent<Collider>();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs.Length;
        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }
        public int FindChildIndex(Transform childTransform)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].transform == childTransform) return i;
            return -1;
        }
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        public T FindChildComponent<T>(string childName) { var child = FindChild(childName); return child ? child.GetComponent<T>() : default; }

        // Not in the game: the host stand-in fills the pairs the way a prefab's serialised list would.
        public void SetPairs(NameTransformPair[] pairs) => transformPairs = pairs ?? Array.Empty<NameTransformPair>();
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            var health = GetComponent<HealthComponent>();
            if (health && !health.alive) return;
            if (targetStateMachine) targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Pain);
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }

        void Awake() => body = GetComponent<CharacterBody>();
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB && teamA != TeamIndex.Neutral && teamB != TeamIndex.Neutral;
    }

    public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }

    public static class FriendlyFireManager
    {
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var victimTeam = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return friendlyFireMode != FriendlyFireMode.Off || attackerTeamIndex == TeamIndex.None || victimTeam != attackerTeamIndex;
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public bool canStack;
        public bool isHidden;
    }

    public static class BuffCatalog
    {
        static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        static readonly Dictionary<string, BuffIndex> nameToIndex = new();

        public static int buffCount => buffDefs.Length;
        public static BuffDef[] buffDefsReadOnly => (BuffDef[])buffDefs.Clone();
        public static event Action availability;

        // Assigns catalog indices in the given order, as the game does when content packs are collected.
        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            foreach (var old in buffDefs) if (old) old.buffIndex = BuffIndex.None;
            buffDefs = (newBuffDefs ?? Array.Empty<BuffDef>()).Where(d => d).Distinct().ToArray();
            nameToIndex.Clear();
            for (int i = 0; i < buffDefs.Length; i++)
            {
                buffDefs[i].buffIndex = (BuffIndex)i;
                if (!string.IsNullOrEmpty(buffDefs[i].name)) nameToIndex[buffDefs[i].name] = (BuffIndex)i;
            }
            availability?.Invoke();
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) => buffName != null && nameToIndex.TryGetValue(buffName, out var index) ? index : BuffIndex.None;
    }
}
