/*
 * Throws a grabbed character through the air on the server and settles where it lands.
 * ThrownVictim.Launch wraps the victim in a GrabVictimMotion and launches it with a velocity from
 * the attacker's GrabSkillProfile. Each FixedUpdate then advances the flight, sweeps for contacts,
 * and ends the throw with a hit or a slam blast on world contact, or when time runs out.
 * GrabVictimMotion snapshots the victim's motor, rigidbody and AI state when it is built,
 * overrides them to hold or launch the victim, and puts the snapshot back in Restore. Two effect
 * components draw impact feedback: a hit pause with shake, and an expanding shockwave ring.
 */
using R2API;
using RiskOfInvincible.Core;
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>
/// Sits on the victim's own GameObject, because Launch reads the victim with
/// GetComponent&lt;CharacterBody&gt;; removing the component ends the throw and restores the
/// victim.
/// </summary>
public sealed class ThrownVictim : MonoBehaviour, IGrabOccupancy
{
    /// <summary>
    /// Health components already hit during this throw, kept across steps; Launch seeds it with the
    /// victim's own before any contact check runs.
    /// </summary>
    readonly HashSet<HealthComponent> struck = new();
    CharacterBody owner, victim;
    GrabVictimMotion motion;
    /// <summary>
    /// previous is the core position at the end of the last step, so previous→core is the segment
    /// swept each step; lastFlightVelocity keeps the flight velocity for the death impulse.
    /// </summary>
    Vector3 previous, lastFlightVelocity;
    /// <summary>
    /// Seconds since launch. Contacts in the first 0.06 s are ignored, so a surface the victim is
    /// touching as it leaves does not count as a landing.
    /// </summary>
    float age;
    /// <summary>
    /// worldHit latches true once any of three detectors sees world geometry. downwardSlam picks
    /// blast or hit on landing, and a 10 s or 3 s lifetime.
    /// </summary>
    bool worldHit, downwardSlam;

    public void Launch(CharacterBody attacker, bool slam = false, Vector3? throwDirection = null) => Launch(attacker, slam, throwDirection, null);
    /// <summary>
    /// The motion wrapper must exist before previous is read from it. Direction falls back to the
    /// attacker's aim, and a GrabSkillProfile is added to the attacker if it has none.
    /// </summary>
    internal void Launch(CharacterBody attacker, bool slam, Vector3? throwDirection, Vector3? throwMomentum)
    {
        downwardSlam = slam;
        owner = attacker;
        victim = GetComponent<CharacterBody>();
        motion = new(victim);
        previous = motion.CorePosition;
        struck.Add(victim.healthComponent);
        Vector3 direction = throwDirection ?? attacker.inputBank.aimDirection;
        var profile = attacker.GetComponent<GrabSkillProfile>() ?? attacker.gameObject.AddComponent<GrabSkillProfile>();
        Vector3 velocity = profile.ThrowVelocity(victim, slam, direction, throwMomentum);
        // The speed limit passed on is 180 or the throw's own speed, whichever is larger: a 250
        // m/s throw passes 250, a 90 m/s throw passes 180.
        motion.Launch(velocity, Mathf.Max(180f, velocity.magnitude));
        if (!slam && profile.SynchronizeThrow)
            profile.PrepareThrowPlayback(victim);
        // Seeded here so a victim that dies before its first step still has a flight velocity.
        lastFlightVelocity = motion.Velocity;
        // Only motor-driven victims are stunned, and only if they carry SetStateOnHurt.
        if (victim.characterMotor)
            victim.GetComponent<SetStateOnHurt>()?.SetStun(profile.ThrowStun);
        motion.Subscribe(MovementHit);
    }
    /// <summary>
    /// Called by the motor when a move collides; the shift builds a one-bit layer mask from the
    /// collider's layer and tests it against the world mask.
    /// </summary>
    void MovementHit(ref CharacterMotor.MovementHitInfo hit)
    {
        if (age > .06f && hit.hitCollider && ((LayerIndex.world.mask & (1 << hit.hitCollider.gameObject.layer)) != 0))
            worldHit = true;
    }
    /// <summary>
    /// Restore returns early on a second call, so running both OnDisable and OnDestroy restores the
    /// victim only once.
    /// </summary>
    void OnDestroy() { motion?.Unsubscribe(MovementHit); motion?.Restore(); }
    void OnDisable() { motion?.Unsubscribe(MovementHit); motion?.Restore(); }

    /// <summary>
    /// Physics collision path for rigidbody victims, using the same age and world-layer test as
    /// MovementHit.
    /// </summary>
    void OnCollisionEnter(Collision collision)
    {
        if (age > .06f && collision.collider && ((LayerIndex.world.mask & (1 << collision.collider.gameObject.layer)) != 0))
            worldHit = true;
    }

    /// <summary>
    /// Order matters: guards first, then the step, then contact sweeps and the landing test on the
    /// new segment, and last the update of previous.
    /// </summary>
    void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        // Losing server authority, the attacker or the victim removes the component, and OnDestroy
        // then restores the victim.
        if (!NetworkServer.active || !owner || !victim)
        {
            Destroy(this);
            return;
        }
        // A victim that dies in flight gets momentum equal to its last velocity times its mass,
        // with no landing hit.
        if (!victim.healthComponent.alive)
        {
            CombatPhysics.DeathImpulse(victim, lastFlightVelocity * CombatPhysics.Mass(victim));
            Destroy(this);
            return;
        }
        // StepManual only moves victims with neither motor nor rigidbody, and returns true when
        // its sphere cast meets world; |= keeps an earlier hit latched.
        worldHit |= motion.StepManual(Time.fixedDeltaTime);
        lastFlightVelocity = motion.Velocity;
        var core = motion.CorePosition;
        CombatPhysics.ThrowContacts(owner, victim, previous, core, struck);
        // && binds tighter than ||, so the motor's grounded flag counts only after 0.12 s. The
        // linecast catches world geometry the step segment passed through between callbacks.
        bool grounded = worldHit || Physics.Linecast(previous, core, out _, LayerIndex.world.mask) || age > .12f && motion.Grounded;
        // Updated only after the contact sweep and linecast have both used the old value.
        previous = core;
        if (grounded)
        {
            // Creature impact already produced direct contact. The slam alone produces its landing blast.
            if (downwardSlam)
                MeleeCombat.Blast(owner, core, 6f, 4f, 500f, false, victim);
            else
                MeleeCombat.Hit(owner, victim, 3.5f, Vector3.zero, false, true, 0f, 1.5f, false, false, 1f, DamageSource.NoneSpecified);
            // Runs after the landing hit and uses the velocity from before impact.
            CombatPhysics.DeathImpulse(victim, lastFlightVelocity * CombatPhysics.Mass(victim));
            Destroy(this);
        }
        else if (age >= (downwardSlam ? 10f : 3f))
            Destroy(this);
    }
}
/// <summary>
/// Drives a victim in one of three modes, always checked in this order: CharacterMotor, then
/// Rigidbody, then the transform moved by hand.
/// </summary>
public sealed class GrabVictimMotion
{
    readonly CharacterBody body;
    readonly CharacterMotor motor;
    readonly RigidbodyMotor rigidMotor;
    readonly Rigidbody rigid;
    readonly BaseAI[] brains;
    readonly bool[] brainEnabled;
    /// <summary>
    /// Snapshot taken in the constructor and written back by Restore.
    /// </summary>
    readonly bool airControlDisabled, rigidEnabled, kinematic, gravity, impactDamage;
    readonly RigidbodyConstraints constraints;
    readonly CollisionDetectionMode collisionMode;
    /// <summary>
    /// Fixed core-to-transform offset used to turn core positions into transform positions:
    /// transform at (0,0,0) with core at (0,1,0) gives (0,1,0), so Position((5,1,5)) puts the
    /// transform at (5,0,5).
    /// </summary>
    readonly Vector3 coreOffset;
    /// <summary>
    /// gravityOwned makes sure Restore takes away the anti-gravity count only if Hold added it;
    /// zoneDeferralOwned does the same for the map-zone item.
    /// </summary>
    bool gravityOwned, restored, zoneDeferralOwned;
    Inventory zoneInventory;
    Vector3 manualVelocity;

    public bool Manual => !motor && !rigid;
    public Vector3 Velocity => motor ? motor.velocity : rigid ? rigid.velocity : manualVelocity;
    public bool Grounded => motor && motor.isGrounded;
    public Vector3 CorePosition => (motor ? motor.Motor.TransientPosition : rigid ? rigid.position : body.transform.position) + coreOffset;
    /// <summary>
    /// Building the wrapper already suppresses the victim: AI brains are turned off with their
    /// prior state recorded, the four skill inputs are pushed false, and the Weapon state machine
    /// is sent to its main state.
    /// </summary>
    public GrabVictimMotion(CharacterBody target)
    {
        body = target;
        motor = target.characterMotor;
        rigidMotor = target.GetComponent<RigidbodyMotor>();
        coreOffset = target.corePosition - target.transform.position;
        // Prefers the RigidbodyMotor's rigidbody and falls back to a Rigidbody on the body itself.
        rigid = rigidMotor && rigidMotor.rigid ? rigidMotor.rigid : target.GetComponent<Rigidbody>();
        airControlDisabled = motor && motor.disableAirControlUntilCollision;
        rigidEnabled = rigidMotor && rigidMotor.enabled;
        impactDamage = rigidMotor && rigidMotor.canTakeImpactDamage;
        if (rigid)
        {
            kinematic = rigid.isKinematic;
            gravity = rigid.useGravity;
            constraints = rigid.constraints;
            collisionMode = rigid.collisionDetectionMode;
        }
        // Bodies without a master get an empty array, so the brain loops here and in Restore do
        // nothing.
        brains = target.master ? target.master.GetComponents<BaseAI>() : System.Array.Empty<BaseAI>();
        brainEnabled = new bool[brains.Length];
        for (int index = 0; index < brains.Length; index++)
        {
            brainEnabled[index] = brains[index].enabled;
            brains[index].enabled = false;
        }
        if (target.inputBank)
        {
            target.inputBank.skill1.PushState(false);
            target.inputBank.skill2.PushState(false);
            target.inputBank.skill3.PushState(false);
            target.inputBank.skill4.PushState(false);
        }
        foreach (var machine in target.GetComponents<EntityStateMachine>())
            if (machine.customName == "Weapon")
                machine.SetNextStateToMain();
    }
    /// <summary>
    /// Suspends the victim for callers that then steer it with Position: a motor gets one more
    /// anti-gravity granter and is ungrounded, and a rigidbody is made kinematic with gravity off.
    /// </summary>
    public void Hold()
    {
        DeferMapZones();
        if (motor)
        {
            var gravityParameters = motor.gravityParameters;
            gravityParameters.channeledAntiGravityGranterCount++;
            motor.gravityParameters = gravityParameters;
            gravityOwned = true;
            motor.disableAirControlUntilCollision = true;
            motor.Motor.ForceUnground();
        }
        else if (rigid)
        {
            if (rigidMotor)
            {
                rigidMotor.enabled = false;
                rigidMotor.canTakeImpactDamage = false;
                rigidMotor.moveVector = Vector3.zero;
            }
            // Velocities are cleared only while the body is still dynamic, before it is switched
            // to kinematic.
            if (!rigid.isKinematic)
            {
                rigid.velocity = Vector3.zero;
                rigid.angularVelocity = Vector3.zero;
            }
            rigid.isKinematic = true;
            rigid.useGravity = false;
        }
    }
    /// <summary>
    /// Clears the motor's velocity, root motion and move direction so it carries no motion of its
    /// own into the new position, then clears the input move vector.
    /// </summary>
    public void Position(Vector3 core)
    {
        var location = core - coreOffset;
        if (motor)
        {
            motor.velocity = motor.rootMotion = motor.moveDirection = Vector3.zero;
            motor.Motor.ForceUnground();
            motor.Motor.SetPosition(location, true);
        }
        else if (rigid)
            rigid.position = location;
        else
            body.transform.position = location;
        if (body.inputBank)
            body.inputBank.moveVector = Vector3.zero;
    }
    /// <summary>
    /// A motor gets momentum, velocity times mass, through CombatPhysics.Impulse. A rigidbody
    /// becomes dynamic with gravity, rotation frozen and continuous collision. A hand-moved body
    /// stores the velocity for StepManual.
    /// </summary>
    public void Launch(Vector3 velocity, float maximumSpeed = 180f)
    {
        DeferMapZones();
        if (motor)
        {
            motor.disableAirControlUntilCollision = true;
            motor.Motor.ForceUnground();
            CombatPhysics.Impulse(body, velocity * CombatPhysics.Mass(body), true, maximumSpeed);
        }
        else if (rigid)
        {
            if (rigidMotor)
            {
                rigidMotor.enabled = false;
                rigidMotor.canTakeImpactDamage = false;
                rigidMotor.moveVector = Vector3.zero;
            }
            rigid.isKinematic = false;
            rigid.useGravity = true;
            rigid.constraints = RigidbodyConstraints.FreezeRotation;
            rigid.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rigid.velocity = velocity;
            rigid.angularVelocity = Vector3.zero;
        }
        else
            manualVelocity = velocity;
    }
    /// <summary>
    /// Adds gravity to the velocity first and then moves. A sphere cast of at least 0.2 radius
    /// along the step stops the body 0.05 short of any world hit: a 1.0 m step hitting at 0.4 moves
    /// 0.35.
    /// </summary>
    public bool StepManual(float dt)
    {
        if (!Manual)
            return false;
        manualVelocity += Physics.gravity * dt;
        Vector3 current = CorePosition;
        Vector3 movement = manualVelocity * dt;
        float castRadius = Mathf.Max(.2f, body.radius);
        var movementDirection = movement.normalized; float movementDistance = movement.magnitude;
        if (Physics.SphereCast(current, castRadius, movementDirection, out var hit, movementDistance, LayerIndex.world.mask))
        {
            Position(current + movement.normalized * Mathf.Max(0f, hit.distance - .05f));
            return true;
        }
        Position(current + movement);
        return false;
    }
    /// <summary>
    /// Does nothing for a rigidbody without a RigidbodyMotor or for a hand-moved body, so those
    /// rely on the other detectors.
    /// </summary>
    public void Subscribe(CharacterMotor.MovementHitDelegate callback)
    {
        if (motor) motor.onMovementHit += callback;
        else if (rigidMotor) rigidMotor.onMovementHit += callback;
    }
    public void Unsubscribe(CharacterMotor.MovementHitDelegate callback)
    {
        if (motor) motor.onMovementHit -= callback;
        else if (rigidMotor) rigidMotor.onMovementHit -= callback;
    }
    /// <summary>
    /// Runs at most once. The rigidbody motor and AI brains come back on only if the victim is
    /// alive and they were on before, and the map-zone item is removed only if this instance gave
    /// it.
    /// </summary>
    public void Restore()
    {
        if (restored)
            return;
        restored = true;
        if (motor)
        {
            if (gravityOwned)
            {
                var gravityParameters = motor.gravityParameters;
                gravityParameters.channeledAntiGravityGranterCount--;
                motor.gravityParameters = gravityParameters;
                gravityOwned = false;
            }
            motor.disableAirControlUntilCollision = airControlDisabled;
        }
        if (rigid)
        {
            rigid.collisionDetectionMode = collisionMode;
            rigid.constraints = constraints;
            rigid.useGravity = gravity;
            rigid.isKinematic = kinematic;
        }
        bool alive = body && body.healthComponent && body.healthComponent.alive;
        if (rigidMotor)
        {
            rigidMotor.canTakeImpactDamage = impactDamage;
            rigidMotor.enabled = alive && rigidEnabled;
        }
        for (int index = 0; index < brains.Length; index++)
            if (brains[index])
                brains[index].enabled = alive && brainEnabled[index];
        if (zoneDeferralOwned && zoneInventory)
        {
            zoneDeferralOwned = false;
            zoneInventory.RemoveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval);
        }
    }

    /// <summary>
    /// Gives the item at most once and remembers the inventory so Restore removes it from the same
    /// one; it skips bodies without an inventory or when the item is not loaded.
    /// </summary>
    void DeferMapZones()
    {
        if (zoneDeferralOwned || !body.inventory || !DLC4Content.Items.IgnoreMapZonesUntilRemoval)
            return;
        zoneInventory = body.inventory;
        zoneDeferralOwned = true;
        zoneInventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval);
    }
}

/// <summary>
/// Reads genericFloat as a pause length: zero or less does nothing, any positive value pauses the
/// referenced target's presentation, and 0.05 or more also adds a short shake.
/// </summary>
public sealed class ViltrumiteImpactFeedback : MonoBehaviour
{
    void Start()
    {
        var data = GetComponent<EffectComponent>().effectData;
        if (data.genericFloat <= 0f)
            return;
        var target = data.ResolveNetworkedObjectReference();
        if (target)
            ComponentPolicies.Find<ICombatPresentation>(target)?.PauseImpact(data.genericFloat);
        if (data.genericFloat >= .05f)
            ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = .12f, frequency = 35f }, .15f, 12f, true);
    }
}

/// <summary>
/// The effect's scale sets the final ring radius, and a genericFloat above 0.5 selects the larger
/// ultimate form.
/// </summary>
public sealed class ViltrumiteShockwave : MonoBehaviour
{
    /// <summary>
    /// Built once, on the first ultimate effect, and shared by every later effect.
    /// </summary>
    static GameObject silentSlam;
    LineRenderer ring;
    LineRenderer echo;
    float age, radius;
    bool ultimate;
    void Start()
    {
        var data = GetComponent<EffectComponent>().effectData;
        radius = data.scale;
        ultimate = data.genericFloat > .5f;
        if (ultimate)
        {
            // The meteor slam's ordinary location cue, without its sound.
            var slam = EntityStates.Loader.GroundSlam.blastEffectPrefab;
            if (slam && !silentSlam)
            {
                // The cloned prefab has its sound names cleared and its AkEvent components taken
                // off, keeping only the visuals.
                silentSlam = PrefabAPI.InstantiateClone(slam, "ROI_SilentMeteorSlam", false);
                foreach (var stock in silentSlam.GetComponentsInChildren<EffectComponent>(true))
                    stock.soundName = "";
                foreach (var sound in silentSlam.GetComponentsInChildren<AkEvent>(true))
                {
                    sound.enabled = false;
                    Destroy(sound);
                }
            }
            if (silentSlam)
            {
                var marker = Instantiate(silentSlam, transform.position, Quaternion.identity);
                var markerEffect = marker.GetComponent<EffectComponent>();
                if (markerEffect) markerEffect.effectData = new EffectData { origin = transform.position, scale = radius };
                // The marker is destroyed after 8 seconds.
                Destroy(marker, 8f);
            }
            var replay = new GameObject("MeteorPressureEcho");
            replay.transform.SetParent(transform, false);
            echo = replay.AddComponent<LineRenderer>();
            echo.sharedMaterial = CombatEffects.Material;
            echo.useWorldSpace = false; echo.loop = true; echo.positionCount = 64;
            echo.startColor = echo.endColor = new Color(1f, .92f, .7f, .65f);
            var debris = new GameObject("MeteorDebris");
            debris.transform.SetParent(transform, false);
            var particles = debris.AddComponent<ParticleSystem>();
            // Cleared and stopped before setup because Unity rejects changes to the main module's
            // duration while a system is playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = false; main.duration = .1f; main.startLifetime = .65f;
            // Debris speed follows the radius but is held to 20.
            main.startSpeed = Mathf.Min(radius, 20f); main.startSize = .2f;
            main.gravityModifier = 1.5f; main.startColor = new Color(1f, .65f, .22f, .75f);
            main.maxParticles = 64;
            var emission = particles.emission;
            emission.rateOverTime = 0f; emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 48) });
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = .6f;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = CombatEffects.Material;
            particles.Play();
        }
        ring = gameObject.AddComponent<LineRenderer>();
        ring.sharedMaterial = CombatEffects.Material;
        ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 64;
        ring.startColor = ring.endColor = new Color(1f, .7f, .2f, .7f);
        ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = ultimate ? .9f : Mathf.Min(.6f, radius * .025f), frequency = ultimate ? 12f : 20f }, ultimate ? .5f : .3f, radius * 1.5f, true);
    }
    /// <summary>
    /// Growing the radius with the square root spreads the ring fast at first; width fades linearly
    /// over 0.5 s. With radius 10 at 0.125 s, reveal is 0.25, so the ring radius is 5 and the
    /// normal width is 0.225. The echo ring waits 0.12 s, then grows over 0.65 s.
    /// </summary>
    void Update()
    {
        if (!ring)
            return;
        age += Time.deltaTime;
        float reveal = Mathf.Clamp01(age / .5f);
        float r = radius * Mathf.Sqrt(reveal);
        ring.widthMultiplier = (ultimate ? .65f : .3f) * (1f - reveal);
        float replayReveal = Mathf.Clamp01((age - .12f) / .65f);
        if (echo) echo.widthMultiplier = age < .12f ? 0f : .35f * (1f - replayReveal);
        for (int index = 0; index < 64; index++)
        {
            float angle = index * Mathf.PI * 2f / 64f;
            ring.SetPosition(index, new Vector3(Mathf.Cos(angle) * r, .12f, Mathf.Sin(angle) * r));
            if (echo) echo.SetPosition(index, new Vector3(Mathf.Cos(angle) * radius * Mathf.Sqrt(replayReveal), .3f, Mathf.Sin(angle) * radius * Mathf.Sqrt(replayReveal)));
        }
    }
}
