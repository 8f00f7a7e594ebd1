using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RiskOfInvincible.Tests;

public class MeleeTests
{
    /// <summary>
    /// Barrage is turned off for this state.
    /// </summary>
    public class Assault : MeleeAttackState { protected override bool Barrage => false; }

    public class Dive : DiveAttackState
    {
        /// <summary>
        /// Later keyed by body with ToDictionary, so a body that impacted twice would make that
        /// test throw.
        /// </summary>
        public static readonly List<(CharacterBody body, Vector3 point, bool ground, float age)> Impacts = new();
        public static readonly Dictionary<CharacterBody, float> Exits = new();
        public float Altitude => altitude;
        /// <summary>
        /// Records the age at exit before the base state cleans up.
        /// </summary>
        public override void OnExit() { Exits[characterBody] = fixedAge; base.OnExit(); }
        /// <summary>
        /// Replaces the base impact with a record of who hit, where, whether it touched ground and
        /// at what age, then returns the body to its main state.
        /// </summary>
        protected override void FinishImpact(Vector3 point, bool groundContact = true)
        {
            impacted = true;
            Impacts.Add((characterBody, point, groundContact, fixedAge));
            outer.SetNextStateToMain();
        }
    }

    public class Presenter : MonoBehaviour, ICombatPresentation
    {
        public List<(CharacterBody, float, bool)> Hits = new();
        public float Paused;
        /// <summary>
        /// Triples melee damage. With the 12 per coefficient implied by the 48-damage crit hit in
        /// HitDealsDamageThroughTheGameWithCritSourceAndPresentation, a coefficient of 1 that crits
        /// deals 12 × 3 × 2 = 72.
        /// </summary>
        public float MeleeMultiplier => 3f;
        public void Hit(CharacterBody target, float coefficient, bool stun) => Hits.Add((target, coefficient, stun));
        public void PlaySkillClip(string name) { }
        public void PauseImpact(float seconds) => Paused = seconds;
    }

    public class Cue : MonoBehaviour, IMeleeTargetPresentation
    {
        public CharacterBody[] Bodies;
        public Color SelectedColor => new(1, 0, 0, 1);
        public Color CandidateColor => new(0, 0, 1, 1);
        /// <summary>
        /// The first body is always the selected one; all of them are candidates.
        /// </summary>
        public void CollectMeleeTargets(List<CharacterBody> candidates, out CharacterBody selected)
        {
            candidates.AddRange(Bodies);
            selected = Bodies[0];
        }
    }

    /// <summary>
    /// Filters spawned effects by catalog index. The first check skips entries whose objects were
    /// destroyed.
    /// </summary>
    static GameObject[] Spawned(string name) => EffectManager.spawnedEffects
        .Where(e => e && e.GetComponent<EffectComponent>().effectIndex == EffectCatalog.FindEffectIndex(name)).ToArray();

    static GameObject Wall(Vector3 at, Vector3 size)
    {
        // On the world layer so motors, line-of-sight checks and dives treat it as ground or wall.
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        wall.transform.position = at;
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }

    static CharacterBody Body(string name, Vector3 at, TeamIndex team = TeamIndex.Monster, bool master = false)
    {
        var body = HostStandIn.SpawnBody(name, at, team, master || team != TeamIndex.Player);
        // Zero crit and 1000 health keep the damage numbers exact.
        body.baseCrit = 0f;
        body.baseMaxHealth = 1000f;
        body.RecalculateStats();
        // Non-player bodies always get a master, but its AI runs only when master is asked for, so
        // plain enemies stand still.
        if (body.master) body.master.GetComponent<RoR2.CharacterAI.BaseAI>().enabled = master;
        return body;
    }

    static CharacterBody Fighter<T>(Vector3 at, string machine = "Weapon", bool master = false) where T : EntityState
    {
        var body = Body("ROI_MeleeFighter", at, TeamIndex.Player, master);
        body.gameObject.AddComponent<PunchAudioRelay>();
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        // The state under test fires from the primary slot on the named machine. A zero recharge
        // lets it fire again at once.
        skill.activationState = new SerializableEntityStateType(typeof(T));
        skill.activationStateMachineName = machine;
        skill.baseRechargeInterval = 0f;
        body.skillLocator.primary.SetBaseSkill(skill);
        body.inputBank.aimDirection = Vector3.forward;
        return body;
    }

    static List<DamageReport> Record()
    {
        var reports = new List<DamageReport>();
        // Captures every server damage report from here on.
        GlobalEventManager.onServerDamageDealt += reports.Add;
        return reports;
    }

    [Fact]
    public void AssaultClosesInAndPunchesInCadenceUntilReleased()
    {
        var plugin = TestHost.Start();
        Wall(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        var fighter = Fighter<Assault>(new Vector3(0, 0.92f, 0));
        // Attack speed 2 sets the punch cadence checked below.
        fighter.baseAttackSpeed = 2f;
        fighter.RecalculateStats();
        var enemy = Body("ROI_MeleeEnemy", new Vector3(0, 0.92f, 7));
        var reports = Record();
        var times = new List<float>();
        GlobalEventManager.onServerDamageDealt += r => times.Add(Time.fixedTime);
        Engine.Run(0.2f);
        fighter.inputBank.skill1.PushState(true);
        Engine.Run(1.2f);
        var weapon = EntityStateMachine.FindByCustomName(fighter.gameObject, "Weapon");
        Assert.IsType<Assault>(weapon.state);
        // The fighter closes the 7-unit gap and stops 1.2 to 1.45 from the enemy's surface.
        Assert.InRange(Vector3.Distance(fighter.corePosition, enemy.corePosition) - enemy.radius, 1.2f, 1.45f);
        Assert.True(reports.Count >= 5);
        Assert.All(reports, r => Assert.Equal(fighter.gameObject, r.attacker));
        // The fourth punch is heavier: 30 against 13.2, which is 2.5 and 1.1 times a base of 12.
        Assert.Equal(new[] { 13.2f, 13.2f, 13.2f, 30f, 13.2f }, reports.Take(5).Select(r => (float)System.Math.Round(r.damageDealt, 2)));
        // Hits land about .17 s apart, within one 0.02 step either way.
        for (int i = 1; i < times.Count; i++) Assert.Equal(0.17f, times[i] - times[i - 1], 0.021f);
        // Waits for the next hit so the release comes right after a punch.
        for (int n = reports.Count; reports.Count == n;) Engine.Step(0.02f);
        fighter.inputBank.skill1.PushState(false);
        Engine.Run(0.05f);
        Assert.IsNotType<Assault>(weapon.state);
        int count = reports.Count;
        Engine.Run(0.5f);
        // No damage lands after release, so no punch is left pending.
        Assert.Equal(count, reports.Count);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void AssaultInFlightHoldsTheBodyAndOneAntiGravityCount()
    {
        var plugin = TestHost.Start();
        // A 3 by 3 platform whose top is at y = 9, with the enemy standing on it.
        Wall(new Vector3(0, 8.5f, 6), new Vector3(3, 1, 3));
        var fighter = Fighter<Assault>(new Vector3(0, 10, 0));
        var enemy = Body("ROI_MeleeEnemy", new Vector3(0, 9.92f, 6));
        FlightSystem.Attach(fighter.gameObject, new FlightProfile(plugin.Config, "Melee", 40, 20, 30, 40, 0, 1));
        Engine.Step();
        var flight = fighter.GetComponent<FlightController>();
        Assert.True(flight.RequestFlight(true));
        Engine.Run(0.3f);
        var motor = fighter.characterMotor;
        fighter.inputBank.skill1.PushState(true);
        Engine.Run(0.8f);
        Assert.True(flight.IsFlying);
        // While the assault runs in flight, one anti-gravity count is held and no flight count.
        Assert.Equal((1, 0), (motor.gravityParameters.channeledAntiGravityGranterCount, motor.flightParameters.channeledFlightGranterCount));
        // The body holds its height instead of falling or rising.
        Assert.InRange(fighter.corePosition.y, 9.5f, 10.5f);
        Assert.True(enemy.healthComponent.health < enemy.maxHealth);
        fighter.inputBank.skill1.PushState(false);
        Engine.Run(0.05f);
        // After release both counts are back to 1.
        Assert.Equal((1, 1), (motor.gravityParameters.channeledAntiGravityGranterCount, motor.flightParameters.channeledFlightGranterCount));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void HitDealsDamageThroughTheGameWithCritSourceAndPresentation()
    {
        var plugin = TestHost.Start();
        EffectManager.spawnedEffects.Clear();
        var owner = Body("ROI_MeleeFighter", Vector3.zero, TeamIndex.Player);
        owner.baseCrit = 100f;
        owner.RecalculateStats();
        var enemy = Body("ROI_MeleeEnemy", new Vector3(0, 0, 3));
        var reports = Record();
        // A crit at coefficient 2 deals 2 × 2 × 12 = 48, with the owner as attacker and inflictor
        // and the given damage source.
        Assert.True(MeleeCombat.Hit(owner, enemy, 2f, Vector3.forward * 100f, source: DamageSource.Secondary));
        var report = reports.Single();
        Assert.Equal((owner.gameObject, owner.gameObject, true, DamageSource.Secondary, 48f),
            (report.attacker, report.damageInfo.inflictor, report.damageInfo.crit, report.damageInfo.damageType.damageSource, report.damageDealt));
        // A force of 100 along z leaves the enemy moving at 1 along z.
        Assert.Equal(1f, enemy.characterMotor.velocity.z, 3);
        Assert.Equal(enemy.corePosition, Assert.Single(Spawned("ROI_RushImpact")).GetComponent<EffectComponent>().effectData.origin);

        var presenter = owner.gameObject.AddComponent<Presenter>();
        // With a presenter, damage is scaled by its multiplier: 1 × 3 × crit 2 × 12 = 72.
        Assert.True(MeleeCombat.Hit(owner, enemy, 1f, Vector3.zero, stun: true));
        Assert.Equal(72f, reports[1].damageDealt);
        Assert.Equal((enemy, 1f, true), Assert.Single(presenter.Hits));
        // Still one impact effect, so the presenter's Hit replaces the default impact effect.
        Assert.Single(Spawned("ROI_RushImpact"));
        // One step lets the stun reach the body state machine.
        Engine.Step();
        Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(enemy.gameObject, "Body").state);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void HitRulesExecuteBossPushCorpseAndBlastFalloff()
    {
        var plugin = TestHost.Start();
        EffectManager.spawnedEffects.Clear();
        var owner = Body("ROI_MeleeFighter", Vector3.zero, TeamIndex.Player);
        var low = Body("ROI_MeleeLow", new Vector3(0, 0, 3));
        var immune = Body("ROI_MeleeImmune", new Vector3(3, 0, 0));
        immune.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
        // 150 of 1000 health is exactly the .15 execute threshold.
        low.healthComponent.health = immune.healthComponent.health = 150f;
        MeleeCombat.Hit(owner, low, 0.1f, Vector3.zero, executeThreshold: 0.15f);
        MeleeCombat.Hit(owner, immune, 0.1f, Vector3.zero, executeThreshold: 0.15f, bleed: true);
        Assert.False(low.healthComponent.alive);
        Assert.True(immune.healthComponent.alive);
        // The immune body survives the execute but still gets the bleed.
        Assert.True(DotController.FindDotController(immune.gameObject).HasDotActive(DotController.DotIndex.Bleed));

        var reports = Record();
        // A hit on a corpse returns false and deals no damage, but it still spawns a launch effect
        // rooted on the corpse.
        Assert.False(MeleeCombat.Hit(owner, low, 1f, Vector3.forward * 1000f));
        Assert.Empty(reports);
        Assert.Equal(low.gameObject, Assert.Single(Spawned("ROI_CorpseLaunch")).GetComponent<EffectComponent>().effectData.rootObject);

        var boss = Body("ROI_MeleeBoss", new Vector3(-3, 0, 0));
        boss.isBoss = true;
        Assert.True(MeleeCombat.Hit(owner, boss, 1f, Vector3.forward * 1000f, stun: true));
        // A boss takes no force and is not stunned.
        Assert.Equal(Vector3.zero, boss.characterMotor.velocity);
        Engine.Step();
        Assert.IsNotType<StunState>(EntityStateMachine.FindByCustomName(boss.gameObject, "Body").state);

        var origin = new Vector3(50, 0, 0);
        var near = Body("ROI_MeleeNear", origin + new Vector3(2, 0, 0));
        var far = Body("ROI_MeleeFar", origin + new Vector3(8, 0, 0));
        var skipped = Body("ROI_MeleeSkipped", origin + new Vector3(0, 0, 3));
        var walled = Body("ROI_MeleeWalled", origin + new Vector3(0, 0, -6));
        // The wall sits between the origin and the walled body, so the blast's line of sight stops
        // there. The skipped body is excluded by argument.
        Wall(origin + new Vector3(0, 0, -3), new Vector3(4, 4, 0.5f));
        reports.Clear();
        Assert.True(MeleeCombat.Blast(owner, origin, 10f, 1f, 1000f, exclude: skipped));
        Assert.Equal(new[] { far.healthComponent, near.healthComponent }, reports.Select(r => r.victim).OrderBy(v => v.name));
        // Both the near body at 2 and the far one at 8 are pushed along x; 8.6 and 4.4 lie on a
        // line losing .7 per unit of distance.
        Assert.Equal(8.6f, near.characterMotor.velocity.x, 2);
        Assert.Equal(4.4f, far.characterMotor.velocity.x, 2);
        var wave = Assert.Single(Spawned("ROI_ViltrumiteShockwave")).GetComponent<EffectComponent>().effectData;
        // The shockwave's scale carries the blast radius of 10.
        Assert.Equal((origin, 10f), (wave.origin, wave.scale));

        // A sweep reaches a body through whichever of its hurt boxes the world leaves in view.
        var hidden = Body("ROI_MeleeHidden", new Vector3(0, 0, -40));
        var side = new GameObject("SideHurtBox") { layer = LayerIndex.entityPrecise.intVal };
        side.transform.SetParent(hidden.transform, false);
        side.transform.localPosition = new Vector3(2, 0, 0);
        side.AddComponent<SphereCollider>().radius = 0.5f;
        side.AddComponent<HurtBox>().healthComponent = hidden.healthComponent;
        Wall(new Vector3(0, 0, -38), new Vector3(1, 4, 0.5f));
        reports.Clear();
        Assert.True(MeleeCombat.Sweep(owner, new Vector3(0, 0, -30), hidden.corePosition, 2.5f, 1f, new HashSet<HealthComponent>(), 0f));
        Assert.Equal(hidden.healthComponent, reports.Single().victim);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void DiveAcceleratesToTheGroundBelowAndReachesAClientCopy()
    {
        var plugin = TestHost.Start();
        Dive.Impacts.Clear();
        Wall(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        // The dive runs on the Body machine, starting 20.91 above ground at x = 5.
        var fighter = Fighter<Dive>(new Vector3(5, 20.91f, 0), "Body");
        var motor = fighter.characterMotor;
        var body = EntityStateMachine.FindByCustomName(fighter.gameObject, "Body");
        fighter.inputBank.skill1.PushState(true);
        while (body.state is not Dive) Engine.Step(0.02f);
        // The dive holds one anti-gravity count while it lasts.
        Assert.Equal(1, motor.gravityParameters.channeledAntiGravityGranterCount);
        var copy = Body("ROI_MeleeCopy", new Vector3(0, 20.91f, 0), TeamIndex.Player);
        // The copy gets client authority through a loopback client, like a remote player's body.
        copy.GetComponent<UnityEngine.Networking.NetworkIdentity>().AssignClientAuthority(UnityEngine.Networking.NetworkServer.AddLoopbackClient());
        UnityEngine.Networking.NetworkSerialization.Copy(fighter.GetComponent<NetworkStateMachine>(), copy.GetComponent<NetworkStateMachine>(), true);
        var remote = Assert.IsType<Dive>(EntityStateMachine.FindByCustomName(copy.gameObject, "Body").state);
        // The copy keeps the original's target below x = 5 rather than its own spot, so its
        // direction runs from its own feet toward (5, 0, 0).
        Assert.Equal((true, ((Dive)body.state).Altitude, (new Vector3(5, 0, 0) - copy.footPosition).normalized), (remote.IsAirborne, remote.Altitude, remote.DiveDirection));
        var speeds = new List<float>();
        while (Dive.Impacts.Count == 0 && speeds.Count < 100) { Engine.Step(0.02f); speeds.Add(motor.velocity.magnitude); }
        Assert.True(speeds.Count > 10);
        // Speed grows by 3.6 per 0.02 step, 180 per second squared. The first and last samples are
        // skipped.
        for (int i = 1; i < speeds.Count - 1; i++) Assert.Equal(3.6f, speeds[i] - speeds[i - 1], 2);
        var impact = Assert.Single(Dive.Impacts);
        Assert.True(impact.ground);
        // The impact lands within .1 of the point straight below the start.
        Assert.True(Vector3.Distance(new Vector3(5, 0, 0), impact.point) < 0.1f);
        Engine.Step(0.02f);
        // The anti-gravity count is released one step after impact.
        Assert.Equal(0, motor.gravityParameters.channeledAntiGravityGranterCount);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void DiveFollowsMoveInputStopsAtEnemiesStompsAndLeavesWithoutGround()
    {
        var plugin = TestHost.Start();
        Dive.Impacts.Clear();
        Wall(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        var ahead = Fighter<Dive>(new Vector3(0, 10.91f, 0), "Body");
        ahead.inputBank.moveVector = Vector3.forward;
        var onto = Fighter<Dive>(new Vector3(20, 10.91f, 0), "Body");
        // A unit block whose top is at y = 3, with an enemy standing on it beside the second
        // fighter's path.
        Wall(new Vector3(21.05f, 2.5f, 0), Vector3.one);
        Body("ROI_MeleeEnemy", new Vector3(21.05f, 3.92f, 0));
        var stomp = Fighter<Dive>(new Vector3(40, 0.92f, 0), "Body");
        // At x = 400 this fighter is past the 200-wide ground, so nothing lies below it.
        var nowhere = Fighter<Dive>(new Vector3(400, 10.91f, 0), "Body");
        Engine.Run(0.2f);
        Assert.True(stomp.characterMotor.isGrounded);
        foreach (var fighter in new[] { ahead, onto, stomp, nowhere }) fighter.inputBank.skill1.PushState(true);
        Engine.Step(0.02f);
        // The button is held for one step only, so the dive goes on without held input.
        foreach (var fighter in new[] { ahead, onto, stomp, nowhere }) fighter.inputBank.skill1.PushState(false);
        Engine.Run(1f);
        var impacts = Dive.Impacts.ToDictionary(i => i.body);
        // Forward input carries the dive about 8 ahead before it lands.
        Assert.True(Vector3.Distance(new Vector3(0, 0, 8), impacts[ahead].point) < 1.6f && impacts[ahead].ground);
        // Hitting the enemy ends the dive above the ground, without ground contact.
        Assert.False(impacts[onto].ground);
        Assert.True(impacts[onto].point.y > 3f && impacts[onto].point.x > 20.5f);
        // A grounded fighter stomps in place at an age of .4.
        Assert.Equal(0.4f, impacts[stomp].age, 0.011f);
        Assert.True(Vector3.Distance(new Vector3(40, 0, 0), impacts[stomp].point) < 0.01f);
        Assert.False(impacts.ContainsKey(nowhere));
        // With no ground below, the dive exits within .03 s without an impact and drops its
        // anti-gravity.
        Assert.True(Dive.Exits[nowhere] < 0.03f);
        Assert.Equal(0, nowhere.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void EffectsSpawnFromTheCatalogWithTheirData()
    {
        var plugin = TestHost.Start();
        EffectManager.spawnedEffects.Clear();
        var target = Body("ROI_MeleeEnemy", new Vector3(0, 50, 0));
        var presenter = target.gameObject.AddComponent<Presenter>();
        var data = new EffectData { origin = new Vector3(1, 2, 3), genericFloat = 0.1f };
        data.SetNetworkedObjectReference(target.gameObject);
        // genericFloat on an impact whose object is the target sets the target presenter's pause
        // to .1.
        CombatEffects.Spawn(CombatEffects.Impact, data, true);
        CombatEffects.Spawn(CombatEffects.Shockwave, new EffectData { origin = new Vector3(10, 0, 0), scale = 10f }, true);
        CombatEffects.Spawn(CombatEffects.Shockwave, new EffectData { origin = new Vector3(30, 0, 0), scale = 10f, genericFloat = 1f }, true);
        // Four steps of 1/32 s give the effects time to spawn their shakes and debris.
        Engine.Run(0.125f, 0.125f / 4);
        Assert.Equal(0.1f, presenter.Paused);
        // The three effects start three shakes with amplitudes .12, .25 and .9.
        Assert.Equal(new[] { 0.12f, 0.25f, 0.9f }, ShakeEmitter.readOnlyInstancesList.Select(e => e.wave.amplitude).OrderBy(a => a));
        var waves = Spawned("ROI_ViltrumiteShockwave");
        Assert.Equal(2, waves.Length);
        // For scale 10 the ring's first point is at (5, .12, 0).
        Assert.Equal(new Vector3(5, 0.12f, 0), waves[0].GetComponent<LineRenderer>().GetPosition(0));
        Assert.Null(waves[0].transform.Find("MeteorDebris"));
        // Only the shockwave with genericFloat 1 gets debris, 48 particles of it.
        Assert.Equal(48, waves[1].transform.Find("MeteorDebris").GetComponent<ParticleSystem>().particleCount);

        var missing = new GameObject("ROI_MeleeMissing");
        Debug.Messages.Clear();
        CombatEffects.Spawn(missing, new EffectData(), true);
        CombatEffects.Spawn(missing, new EffectData(), true);
        // An effect missing from the catalog logs once by name, even when spawned twice.
        Assert.Single(Debug.Messages, m => m.Contains("ROI_MeleeMissing"));
        // The missing effect spawns nothing, so only the three earlier effects count.
        Assert.Equal(3, EffectManager.spawnedEffects.Count);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void TargetCueDrawsBracketsForTheLocalUsersBody()
    {
        var plugin = TestHost.Start();
        var user = LocalUserManager.AddUser(new UserProfile());
        var fighter = HostStandIn.SpawnBody("ROI_MeleeFighter", Vector3.zero, TeamIndex.Player, true, true);
        fighter.inputBank.aimDirection = Vector3.forward;
        // The network user's master is the fighter's, so the fighter counts as the local user's
        // body.
        var networkUser = NetworkUser.CreateStandIn(user);
        networkUser.masterObject = fighter.master.gameObject;
        var rig = new GameObject("Rig").AddComponent<CameraRigController>();
        (rig.sceneCam, rig.localUserViewer, rig.target) = (new GameObject("Cam").AddComponent<Camera>(), user, fighter.gameObject);
        var targets = new[] { Body("ROI_MeleeA", new Vector3(2, 0, 8)), Body("ROI_MeleeB", new Vector3(-3, 1, 10)) };
        fighter.gameObject.AddComponent<Cue>().Bodies = targets;
        fighter.gameObject.AddComponent<MeleeTargetIndicator>();
        Engine.Run(0.2f);
        // Only draw calls from the current frame count, one bracket per target.
        var drawn = GUI.Calls.Where(c => c.frame == Time.frameCount && c.kind == "DrawTexture").ToArray();
        Assert.Equal(2, drawn.Length);
        for (int i = 0; i < 2; i++)
        {
            var anchor = rig.sceneCam.WorldToScreenPoint(targets[i].corePosition);
            Assert.Equal(anchor.x, drawn[i].rect.center.x, 2);
            // GUI y runs downward, so the screen y is flipped against Screen.height.
            Assert.Equal(Screen.height - anchor.y, drawn[i].rect.center.y, 2);
        }
        // The selected body is drawn in SelectedColor and the other in CandidateColor.
        Assert.Equal((new Color(1, 0, 0, 1), new Color(0, 0, 1, 1)), (drawn[0].color, drawn[1].color));

        user.isUIFocused = true;
        GUI.Calls.Clear();
        Engine.Run(0.2f);
        // With UI focus the indicator draws nothing.
        Assert.Empty(GUI.Calls);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void CloneAiReplacesDriversAndPursuesThenPunches()
    {
        var plugin = TestHost.Start();
        Wall(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        var clone = Fighter<Assault>(new Vector3(0, 0.92f, 0), master: true);
        var brain = clone.master.GetComponent<RoR2.CharacterAI.BaseAI>();
        // A driver added before the AI is set up must be gone afterwards.
        clone.master.gameObject.AddComponent<RoR2.CharacterAI.AISkillDriver>().customName = "Old";
        var enemy = Body("ROI_MeleeEnemy", new Vector3(0, 0.92f, 12));
        var ai = new SurvivorCloneAi(clone.master.gameObject);
        ai.Skill("Punch", SkillSlot.Primary, 0, 4, hold: true);
        ai.Skill("Dash", SkillSlot.Utility, 0, 30);
        ai.Finish();
        // Finish puts the declared skills first, then Pursue enemy and Follow leader.
        Assert.Equal(new[] { "Punch", "Dash", "Pursue enemy", "Follow leader" }, brain.skillDrivers.Select(d => d.customName));
        Engine.Run(0.3f);
        // The enemy starts 12 away, past the 4 given to Punch, so pursuit is picked first.
        Assert.Equal("Pursue enemy", brain.selectedSkilldriverName);
        Engine.Run(3f);
        Assert.Equal("Punch", brain.selectedSkilldriverName);
        Assert.True(enemy.healthComponent.health < enemy.maxHealth);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void TargetingScoresAimAndSkipsWallsFriendsNeutralsProjectilesAndCorpses()
    {
        var plugin = TestHost.Start();
        var owner = Fighter<Assault>(Vector3.zero);
        var ahead = Body("ROI_MeleeAhead", new Vector3(0, 0, 14));
        var side = Body("ROI_MeleeSide", new Vector3(10.78f, 0, 2.2f));
        Body("ROI_MeleeFar", new Vector3(0, 0, 16.6f));
        Body("ROI_MeleeBehind", new Vector3(0, 0, -2));
        Body("ROI_MeleeFriend", new Vector3(0, 0, 2), TeamIndex.Player, true);
        Body("ROI_MeleeNeutral", new Vector3(1, 0, 2), TeamIndex.Neutral);
        Body("ROI_MeleeProjectile", new Vector3(-1, 0, 3)).gameObject.AddComponent<RoR2.Projectile.ProjectileController>();
        Body("ROI_MeleeCorpse", new Vector3(0, 0, 4)).healthComponent.Suicide();
        Body("ROI_MeleeWalled", new Vector3(-3, 0, 6));
        Wall(new Vector3(-2, 0, 4), new Vector3(1.5f, 4, 0.5f));
        // Ahead at 14 wins over side at about 11 and 78 degrees off aim. Far at 16.6 is out of
        // range, and the rest are behind, friendly, neutral, projectiles, dead or walled off.
        Assert.Equal(ahead, MeleeCombat.Target(owner, 16f));
        ahead.teamComponent.teamIndex = TeamIndex.Player;
        // With ahead turned friendly, the side body is the only valid target left.
        Assert.Equal(side, MeleeCombat.Target(owner, 16f));
        side.teamComponent.teamIndex = TeamIndex.Neutral;
        // Neutral bodies are never targets, so nothing is returned.
        Assert.Null(MeleeCombat.Target(owner, 16f));
        TestHost.Stop(plugin);
    }
}
