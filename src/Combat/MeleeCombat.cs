/*
 * Chooses melee targets and resolves melee damage for the combat states. Target scoring and the
 * eligibility filters run anywhere, while Hit, HitHurtBox, Sweep and Blast return false without
 * effect unless a server is active. All of them funnel into HitCore, which builds the DamageInfo,
 * applies damage and hit events, an optional execute, the death impulse, and then stun and bleed
 * on survivors. When the owner has an ICombatPresentation, it scales melee damage and takes over
 * hit visuals and skill clips.
 */
using System.Collections.Generic;
using RiskOfInvincible.Core;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat
{
    // Melee targeting and server-side hit resolution helpers.
    public static class MeleeCombat
    {
        /// <summary>
        /// Acquisition ranges; checks add the candidate's radius to them.
        /// </summary>
        public const float AssaultRange = 16f, BarrageRange = 18f, GrabRange = 14f;

        /// <summary>
        /// Returns the best-scoring Targetable body, or null if there is none. Score is distance
        /// plus five times (1 - aim dot), so a body 10 units straight ahead scores 10 and beats one
        /// 8 units away at 90 degrees, which scores 13.
        /// </summary>
        public static CharacterBody Target(CharacterBody owner, float range)
        {
            CharacterBody best = null;
            float bestScore = float.MaxValue;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!Targetable(owner, candidate, range)) continue;
                Vector3 delta = candidate.corePosition - owner.corePosition;
                float dist = delta.magnitude;
                // Magnet: distance plus a penalty for looking away from the candidate.
                float aim = Vector3.Dot(owner.inputBank.aimDirection, delta.normalized);
                float score = dist + (1f - aim) * 5f;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Both bodies need team components, and the neutral team never counts as an enemy.
        /// </summary>
        public static bool Enemy(CharacterBody owner, CharacterBody target, bool includeDead = false)
        {
            // A dead body remains on the instance list and retains its team until cleanup.
            // Callers must opt into executing the final frame; assault never targets a corpse.
            return target && target != owner && target.healthComponent &&
                   (includeDead || target.healthComponent.alive) &&
                   target.teamComponent && owner.teamComponent &&
                   target.teamComponent.teamIndex != owner.teamComponent.teamIndex &&
                   target.teamComponent.teamIndex != TeamIndex.Neutral;
        }

        /// <summary>
        /// Projectile detection searches parents as well, so a body under any projectile component
        /// is excluded.
        /// </summary>
        public static bool Combatant(CharacterBody target)
        {
            if (!target) return false;
            // Projectile bodies are not targetable combatants.
            bool projectile = target.GetComponentInParent<RoR2.Projectile.ProjectileController>()
                || target.GetComponentInParent<RoR2.Projectile.ProjectileDamage>()
                || target.GetComponentInParent<RoR2.Projectile.ProjectileCharacterController>();
            return MeleeTargetPolicy.Combatant(projectile, target.master, target.isBoss,
                target.isChampion, target.isPlayerControlled);
        }

        /// <summary>
        /// Requires a live enemy that is a combatant; dead bodies always fail here.
        /// </summary>
        public static bool AimEnemy(CharacterBody owner, CharacterBody target)
            => owner && Enemy(owner, target) && Combatant(target);

        /// <summary>
        /// Accepts targets within range plus radius, with aim dot at least 0.05 (just under 90
        /// degrees), and no world geometry between the cores.
        /// </summary>
        public static bool Targetable(CharacterBody owner, CharacterBody target, float range)
        {
            if (!AimEnemy(owner, target)) return false;
            Vector3 delta = target.corePosition - owner.corePosition;
            return delta.magnitude <= range + target.radius &&
                   Vector3.Dot(owner.inputBank.aimDirection, delta.normalized) >= 0.05f &&
                   !Physics.Linecast(owner.corePosition, target.corePosition,
                       LayerIndex.world.mask);
        }

        /// <summary>
        /// Excludes bosses, champions, player-controlled bodies, dead bodies and any target on
        /// which an IGrabOccupancy component is found.
        /// </summary>
        public static bool CanGrab(CharacterBody target) =>
            Combatant(target) && target.healthComponent && target.healthComponent.alive &&
            !target.isChampion && !target.isBoss &&
            !target.isPlayerControlled && ComponentPolicies.Find<IGrabOccupancy>(target.gameObject) == null;

        // Shared single-target contact path: damage with attacker/inflictor and source
        // attribution, the live-health execute, then the impulse last.
        public static bool Hit(CharacterBody owner, CharacterBody target, float coefficient,
            Vector3 force, bool stun = false, bool melee = true, float executeThreshold = 0f,
            float stunDuration = 1.5f, bool bleed = false, bool resetForce = false,
            float procCoefficient = 1f, DamageSource source = default)
        {
            // A whole-body hit uses the target's core as the hit point and passes no hurtbox.
            return HitCore(owner, target, coefficient, force, stun, melee, executeThreshold,
                stunDuration, bleed, resetForce, procCoefficient, source,
                target ? target.corePosition : default(Vector3), null);
        }

        // Exact-body grapple contact. Point and inflicted HurtBox are forwarded into DamageInfo.
        public static bool HitHurtBox(CharacterBody owner, HurtBox hurt, Vector3 point,
            float coefficient, Vector3 force, DamageSource source = default)
        {
            // Defaults the proc coefficient to 1.
            return HitHurtBox(owner, hurt, point, coefficient, force, source, 1f);
        }

        public static bool HitHurtBox(CharacterBody owner, HurtBox hurt, Vector3 point,
            float coefficient, Vector3 force, DamageSource source, float procCoefficient)
        {
            // Returns false for a missing hurtbox or one that fails GrabContactGeometry.Valid;
            // otherwise it forwards the exact point and hurtbox.
            return hurt && GrabContactGeometry.Valid(hurt, hurt.healthComponent) &&
                HitCore(owner, hurt.healthComponent.body, coefficient, force, false, true, 0f,
                    1.5f, false, false, procCoefficient, source, point, hurt);
        }

        /// <summary>
        /// Dead enemies are accepted only so they can take the death impulse; the result is true
        /// only when the damage was not rejected.
        /// </summary>
        static bool HitCore(CharacterBody owner, CharacterBody target, float coefficient,
            Vector3 force, bool stun, bool melee, float executeThreshold, float stunDuration,
            bool bleed, bool resetForce, float procCoefficient, DamageSource source,
            Vector3 point, HurtBox hurt)
        {
            // Server-only.
            if (!NetworkServer.active || !Enemy(owner, target, true)) return false;
            // A corpse gets the knock and nothing else, and this counts as a miss.
            if (!target.healthComponent.alive)
            {
                CombatPhysics.DeathImpulse(target, force);
                return false;
            }
            ICombatPresentation presentation = ComponentPolicies.Find<ICombatPresentation>(owner.gameObject);
            // Checked on health before the hit: with a threshold of 0.2, a target at 15% is killed
            // if it survives the damage.
            bool execute = executeThreshold > 0f && target.healthComponent.combinedHealthFraction <= executeThreshold &&
                           (target.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) == 0;
            DamageInfo info = new DamageInfo
            {
                attacker = owner.gameObject, inflictor = owner.gameObject,
                damage = owner.damage * coefficient * (melee && presentation != null ? presentation.MeleeMultiplier : 1f),
                crit = owner.RollCrit(),
                position = point, inflictedHurtbox = hurt,
                // Bosses and champions keep physics-listener behavior but receive no push.
                force = target.isBoss || target.isChampion ? Vector3.zero : force,
                procCoefficient = procCoefficient,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageSource = source }
            };
            info.physForceFlags = (PhysForceFlags)35;
            if (resetForce) info.physForceFlags |= (PhysForceFlags)8;
            // The hurtbox's damage modifier is applied before TakeDamage.
            if (hurt) info.ModifyDamageInfo(hurt.damageModifier);
            target.healthComponent.TakeDamage(info);
            // Hit events fire even when the damage is rejected.
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            // The execute is credited to the owner and only runs on a target that is still alive.
            if (execute && !info.rejected && target.healthComponent.alive)
                target.healthComponent.Suicide(owner.gameObject, owner.gameObject, DamageType.Generic);
            // The impulse uses info.force, which is already zero for bosses and champions.
            if (!info.rejected)
                CombatPhysics.DeathImpulse(target, info.force);
            // Stun skips bosses and champions; bleed lasts 3 s at a multiplier of 1.
            if (!info.rejected && target.healthComponent.alive)
            {
                if (stun && !target.isBoss && !target.isChampion)
                    target.GetComponent<SetStateOnHurt>()?.SetStun(stunDuration);
                if (bleed)
                {
                    InflictDotInfo dot = new InflictDotInfo
                    {
                        victimObject = target.gameObject, attackerObject = owner.gameObject,
                        dotIndex = DotController.DotIndex.Bleed, duration = 3f, damageMultiplier = 1f
                    };
                    DotController.InflictDot(ref dot);
                }
            }

            // Visuals run even on rejected hits; without a presentation, the impact effect appears
            // only if it is loaded.
            if (presentation != null) presentation.Hit(target, coefficient, stun);
            else if (CombatEffects.Impact)
                CombatEffects.Spawn(CombatEffects.Impact, new EffectData { origin = point, scale = 0.6f }, true);
            return !info.rejected;
        }

        /// <summary>
        /// A caller-owned struck set carries across calls, so each health component is hit at most
        /// once per set even when several of its hurtboxes overlap.
        /// </summary>
        public static bool Sweep(CharacterBody owner, Vector3 from, Vector3 to, float radius,
            float coefficient, HashSet<HealthComponent> struck, float push, bool punchAudio = false,
            DamageSource source = default)
        {
            // Authority-gated: clients play optimistic visuals; the server resolves hits.
            if (!NetworkServer.active) return false;
            // A degenerate segment falls back to aim direction for push.
            Vector3 dir = (to - from).sqrMagnitude > 0.001f ? (to - from).normalized : owner.inputBank.aimDirection;
            bool audible = false, landed = false;
            foreach (Collider c in Physics.OverlapCapsule(from, to, radius,
                LayerIndex.entityPrecise.mask))
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                HealthComponent hc = hb ? hb.healthComponent : null;
                if (!hc || !Enemy(owner, hc.body, true) ||
                    Physics.Linecast(owner.corePosition, c.transform.position, LayerIndex.world.mask) || !struck.Add(hc))
                    continue;
                // landed reports any living enemy reached, whether or not its damage was accepted.
                landed |= hc.alive;
                // Punch audio plays once per sweep, at the first accepted hit.
                if (Hit(owner, hc.body, coefficient, dir * push, false, true, 0f, 1.5f, false, false,
                    source: source) && punchAudio && !audible)
                {
                    owner.GetComponent<PunchAudioRelay>()?.Emit(hc.body.corePosition,
                        false, false, false);
                    audible = true;
                }
            }
            return landed;
        }

        public static bool Blast(CharacterBody owner, Vector3 origin, float radius,
            float coefficient, float push, bool ultimate = false, CharacterBody exclude = null)
        {
            if (!NetworkServer.active) return false;
            bool landed = false;
            // Iterates over a copy so the hit consequences cannot modify the collection being
            // walked.
            List<CharacterBody> bodies = new List<CharacterBody>(CharacterBody.readOnlyInstancesList);
            // Consequences may add/remove bodies while an observer callback runs.
            foreach (CharacterBody b in bodies)
            {
                if (b == exclude || !Enemy(owner, b, true)) continue;
                Vector3 delta = b.corePosition - origin;
                if (delta.magnitude > radius + b.radius) continue;
                // The line of sight starts 0.2 units up, so floor contact at the origin does not
                // block it.
                if (Physics.Linecast(origin + Vector3.up * 0.2f, b.corePosition,
                    LayerIndex.world.mask)) continue;
                // Undamped full-radius impulse becomes an unpredictable launch at far-edge targets.
                float falloff = Mathf.Lerp(0.3f, 1f, 1f - Mathf.Clamp01(delta.magnitude / radius));
                Vector3 impulse = (delta.normalized + Vector3.up * 0.5f) * (push * falloff);
                // Passing melee false means the presentation's melee multiplier does not apply.
                landed |= Hit(owner, b, coefficient, impulse, false, false);
            }
            // The shockwave is spawned whether or not anything was hit; genericFloat marks the
            // ultimate variant.
            if (CombatEffects.Shockwave)
                CombatEffects.Spawn(CombatEffects.Shockwave, new EffectData
                {
                    origin = origin, scale = radius, genericFloat = ultimate ? 1f : 0f
                }, true);
            return landed;
        }

        /// <summary>
        /// Does nothing when the body has no ICombatPresentation.
        /// </summary>
        public static void Clip(GameObject body, string name)
        {
            ComponentPolicies.Find<ICombatPresentation>(body)?.PlaySkillClip(name);
        }
    }

}
