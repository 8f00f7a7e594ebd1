// Stand-in for the game's damage model (not the game's code): health and death, damage info and types,
// damage reports, blast attacks, global damage events, damage over time, ragdolls and projectile markers.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Runs a simple combat model on one process. HealthComponent.TakeDamage scales a DamageInfo by
    /// crit and armor, takes the result from barrier, then shield, then health, and raises a
    /// DamageReport through GlobalEventManager's static events. When health reaches zero, Kill
    /// raises the death event once and switches the body's state machines. DotController keeps
    /// stacks for each victim and feeds them into TakeDamage on one shared timer. Forces go to a
    /// physics motor or to a non-kinematic rigid body. The ragdoll and the projectile classes
    /// mostly hold data. The events are static, so a handler stays attached across scenes until it
    /// is removed.
    /// </summary>
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, WeakPointHit = 16, Stun1s = 32,
        BypassBlock = 64, Freeze2s = 128, ApplyMercExpose = 256, IgniteOnHit = 512, ClayGoo = 1024, BleedOnHit = 2048,
        BypassOneShotProtection = 4096, SuperBleedOnCrit = 8192, PoisonOnHit = 16384, FruitOnHit = 32768, Silent = 65536,
        AOE = 131072, BonusToLowHealth = 262144, BlightOnHit = 524288, CrippleOnHit = 1048576, VoidDeath = 2097152,
        FallDamage = 4194304, LunarSecondaryRootOnHit = 8388608, OutOfBounds = 16777216, Nullify = 33554432, Shock5s = 67108864,
        GiveSkullOnKill = 134217728, DoT = 268435456, WeakOnHit = 536870912, Electrical = 1073741824, LunarRuin = 2147483648,
    }

    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32, DamageOverTime = 64 }

    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType type, DamageTypeExtended typeExtended, DamageSource damageSource)
        {
            damageType = type; damageTypeExtended = typeExtended; this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) { a.damageType &= b; return a; }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(damageType, damageTypeExtended, damageSource);
    }

    public enum DamageColorIndex : byte { Default, Bleed, Heal, Item, Fragile, Sniper, Poison, CritHeal, Luminous, WeakPoint, Void, SuperBleed, DeathMark, Count }

    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;
        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => mask.GetHashCode();
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public PhysForceFlags physForceFlags;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;

        public void ModifyDamageInfo(HurtBox.DamageModifier damageModifier)
        {
            switch (damageModifier)
            {
                case HurtBox.DamageModifier.Weak:
                    damageType |= DamageType.WeakPointHit;
                    break;
                case HurtBox.DamageModifier.SniperTarget:
                    if ((damageType.damageType & DamageType.WeakPointHit) != 0)
                    {
                        damage *= 1.5f;
                        damageType |= DamageType.WeakPointHit;
                        damageColorIndex = DamageColorIndex.Sniper;
                    }
                    break;
            }
        }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly DotController.DotIndex dotType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo.dotIndex;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody ? TeamComponent.GetObjectTeam(victimBody.gameObject) : TeamIndex.None;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body { get; private set; }
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public GameObject lastHitAttacker { get; private set; }
        public float lastHitTime { get; private set; } = float.NegativeInfinity;
        public float lastHealTime { get; private set; } = float.NegativeInfinity;
        public bool killed { get; private set; }
        public float timeSinceLastHit => Time.fixedTime - lastHitTime;
        DamageReport killReport;

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (body) { body.Refresh(); body.RecalculateStats(); }
            if (health <= 0f) { health = fullHealth; shield = fullShield; }
        }

        void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!alive || !body) return;
            // Regeneration heals over time; shields come back after seven seconds without a hit.
            if (body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
            // Here the shield comes back in full in a single step, whereas the game refills it
            // gradually once the seven-second delay has passed.
            if (timeSinceLastHit >= 7f && shield < fullShield) shield = fullShield;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * Time.fixedDeltaTime);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            if (nonRegen) lastHealTime = Time.fixedTime;
            return health - before;
        }

        // Damage goes through barrier, then shield, then health; reaching zero health kills the body.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            if (!alive || godMode) { damageInfo.rejected = true; return; }
            var attackerTeam = TeamComponent.GetObjectTeam(damageInfo.attacker);
            if (damageInfo.attacker && damageInfo.attacker != gameObject && !FriendlyFireManager.ShouldDirectHitProceed(this, attackerTeam))
            {
                damageInfo.rejected = true;
                return;
            }
            float before = combinedHealth;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            // Only the BypassArmor and NonLethal flags are read here. The game's TakeDamage also
            // acts on others, such as block bypass, one-shot protection and void death, and it
            // applies item effects, none of which this stub does.
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                amount *= body.armor >= 0f ? 100f / (100f + body.armor) : 2f - 100f / (100f - body.armor);
            amount = Mathf.Max(0f, amount);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) amount = Mathf.Min(amount, Mathf.Max(0f, combinedHealth - 1f));
            float remaining = amount;
            float fromBarrier = Mathf.Min(barrier, remaining); barrier -= fromBarrier; remaining -= fromBarrier;
            float fromShield = Mathf.Min(shield, remaining); shield -= fromShield; remaining -= fromShield;
            health = Mathf.Max(0f, health - remaining);
            lastHitTime = Time.fixedTime;
            if (damageInfo.attacker) lastHitAttacker = damageInfo.attacker;
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo, false, false);
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Kill(report);
        }

        void Kill(DamageReport report)
        {
            if (killed) return;
            killed = true;
            health = 0f; shield = 0f; barrier = 0f;
            killReport = report;
            GlobalEventManager.ServerCharacterDeath(report);
            if (body) OnBodyDeath(body);
            var master = body ? body.master : null;
            if (master) master.OnBodyDeath(body);
        }

        // The body's death: its "Body" machine enters the death state and the other machines idle.
        static void OnBodyDeath(CharacterBody body)
        {
            // The game takes the death state, and the machines to idle, from the body's
            // CharacterDeathBehavior. Here the state is always GenericCharacterDeath, and the
            // death machine is chosen only by the name "Body".
            var machines = body.GetComponents<EntityStateMachine>();
            foreach (var machine in machines)
            {
                if (!machine) continue;
                if (machine.customName == "Body") machine.SetNextState(new GenericCharacterDeath());
                else machine.SetNextState(new Idle());
            }
            if (body.characterMotor) body.characterMotor.moveDirection = Vector3.zero;
            if (body.inputBank) body.inputBank.moveVector = Vector3.zero;
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                attacker = killerOverride, inflictor = inflictorOverride, position = transform.position,
                damage = combinedHealth, damageType = damageType | DamageType.BypassArmor, procCoefficient = 0f,
            };
            float before = combinedHealth;
            health = 0f; shield = 0f; barrier = 0f;
            if (killerOverride) lastHitAttacker = killerOverride;
            lastHitTime = Time.fixedTime;
            var report = new DamageReport(info, this, before, before);
            GlobalEventManager.ServerDamageDealt(report);
            Kill(report);
        }

        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var info = PhysForceInfo.Create();
            info.force = damageInfo.force;
            info.flags = damageInfo.physForceFlags;
            if (alwaysApply) info.ignoreGroundStick = true;
            if (disableAirControlUntilCollision) info.disableAirControlUntilCollision = true;
            TakeDamageForce(info);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var info = PhysForceInfo.Create();
            info.force = force;
            info.ignoreGroundStick = alwaysApply;
            info.disableAirControlUntilCollision = disableAirControlUntilCollision;
            TakeDamageForce(info);
        }

        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
            if (forceInfo.force == Vector3.zero) return;
            var motor = GetComponent<IPhysMotor>();
            if (motor != null) motor.ApplyForceImpulse(forceInfo);
            else if (GetComponent<Rigidbody>() is Rigidbody rigid && rigid && !rigid.isKinematic)
                rigid.velocity = PhysForce.Apply(rigid.velocity, rigid.mass, forceInfo, body);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager instance_;
        public static GlobalEventManager instance
        {
            get
            {
                // The game keeps one in every scene; the stand-in makes it on first use.
                if (!instance_) instance_ = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return instance_;
            }
        }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageInfo, GameObject> onHitEnemyServer, onHitAllServer;

        void OnEnable() { if (!instance_) instance_ = this; }
        void OnDisable() { if (instance_ == this) instance_ = null; }

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);
        public static void ServerCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);
        public void OnCharacterDeath(DamageReport damageReport) => ServerCharacterDeath(damageReport);

        // Item procs live here in the game; the stand-in has no items and only reports the hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            onHitEnemyServer?.Invoke(damageInfo, victim);
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            if (damageInfo == null || damageInfo.procCoefficient <= 0f) return;
            onHitAllServer?.Invoke(damageInfo, hitObject);
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public float? totalDamage;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, Count }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public DamageColorIndex damageColorIndex;
        }

        class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float damagePerTick;
        }

        // Every dot ticks four times a second for a fifth of the attacker's damage, as bleed does in the game.
        static readonly DotDef standardDef = new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed };
        public static DotDef GetDotDef(DotIndex dotIndex) => dotIndex > DotIndex.None && dotIndex < DotIndex.Count ? standardDef : null;

        static readonly List<DotController> instancesList = new();
        public GameObject victimObject { get; private set; }
        readonly List<DotStack> stacks = new();
        float tickTimer;

        public static DotController FindDotController(GameObject victimObject) =>
            instancesList.FirstOrDefault(c => c && c.victimObject == victimObject);

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            var victim = inflictDotInfo.victimObject;
            if (!victim || inflictDotInfo.duration <= 0f) return;
            var health = victim.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            var def = GetDotDef(inflictDotInfo.dotIndex);
            if (def == null) return;
            var controller = FindDotController(victim);
            if (!controller) { controller = victim.AddComponent<DotController>(); controller.victimObject = victim; }
            var attackerBody = inflictDotInfo.attackerObject ? inflictDotInfo.attackerObject.GetComponent<CharacterBody>() : null;
            float perTick = (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * inflictDotInfo.damageMultiplier;
            if (inflictDotInfo.totalDamage.HasValue)
                perTick = inflictDotInfo.totalDamage.Value / Mathf.Max(1f, Mathf.Ceil(inflictDotInfo.duration / def.interval));
            controller.stacks.Add(new DotStack { dotIndex = inflictDotInfo.dotIndex, attackerObject = inflictDotInfo.attackerObject, timer = inflictDotInfo.duration, damagePerTick = perTick });
        }

        public bool HasDotActive(DotIndex dotIndex) => stacks.Any(s => s.dotIndex == dotIndex);

        void Awake() { if (!victimObject) victimObject = gameObject; instancesList.Add(this); }
        void OnDestroy() => instancesList.Remove(this);

        void FixedUpdate()
        {
            var health = victimObject ? victimObject.GetComponent<HealthComponent>() : null;
            if (!health || !health.alive) { stacks.Clear(); return; }
            tickTimer -= Time.fixedDeltaTime;
            bool tick = tickTimer <= 0f;
            if (tick) tickTimer += standardDef.interval;
            foreach (var stack in stacks.ToArray())
            {
                if (tick && health.alive && stack.damagePerTick > 0f)
                    health.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attackerObject, damage = stack.damagePerTick, position = health.transform.position,
                        damageColorIndex = standardDef.damageColorIndex, procCoefficient = 0f, dotIndex = stack.dotIndex,
                        damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.DamageOverTime),
                    });
                stack.timer -= Time.fixedDeltaTime;
                if (stack.timer <= 0f) stacks.Remove(stack);
            }
        }
    }

    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = Array.Empty<Transform>();
        public bool ragdollActive { get; private set; }

        // Bones become dynamic rigid bodies that carry the given force as a velocity change.
        public void BeginRagdoll(Vector3 force)
        {
            ragdollActive = true;
            var animator = GetComponent<Animator>();
            if (animator) animator.enabled = false;
            foreach (var bone in bones)
            {
                if (!bone) continue;
                var collider = bone.GetComponent<Collider>();
                if (collider) collider.enabled = true;
                var rigid = bone.GetComponent<Rigidbody>();
                if (!rigid) continue;
                rigid.isKinematic = false;
                rigid.velocity += force;
            }
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileCharacterController : MonoBehaviour
    {
        public float velocity;
        public float lifetime = 5f;
    }
}

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
