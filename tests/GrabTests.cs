/*
 * Integration tests for the grab skill. Grabber builds a player body whose secondary skill enters
 * CrushingGrasp on the Weapon machine. The tests press or release skill inputs, step the engine,
 * and read the grab phase as the PhaseBuff count: a hold shows as 1, and a boss strike reaches 3.
 * Held runs a grab up to phase 1 for the carry, throw, slam and pass-through tests. Record
 * collects server damage reports so that exact damage values can be compared, which depends on
 * Body zeroing crit. Network tests either copy state onto a client-owned body or send a Witness
 * message as the owning client.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfInvincible.Tests;

public class GrabTests
{
    /// <summary>
    /// Places the carried victim at this object's position plus Offset, with an identity carry
    /// frame. Adding it to the grabber must move the victim to exactly that point.
    /// </summary>
    public class Hand : MonoBehaviour, ICarryPresentation
    {
        public Vector3 Offset;
        public Quaternion CarryFrameRotation => Quaternion.identity;
        public Vector3 CarryPosition(CharacterBody victim) => transform.position + Offset;
    }

    class Witness : MessageBase
    {
        /// <summary>
        /// Written in the order owner, target, attempt, core; whoever handles the message reads it
        /// in that order.
        /// </summary>
        public NetworkInstanceId Owner, Target;
        public uint Attempt;
        public Vector3 Core;
        public override void Serialize(NetworkWriter writer) { writer.Write(Owner); writer.Write(Target); writer.Write(Attempt); writer.Write(Core); }
    }

    /// <summary>
    /// Only non-player bodies are given masters, so enemies have a BaseAI the grab can switch off.
    /// Zero crit keeps damage values exact, and 1000 health keeps victims alive through every hit.
    /// </summary>
    static CharacterBody Body(string name, Vector3 at, TeamIndex team = TeamIndex.Monster)
    {
        var body = HostStandIn.SpawnBody(name, at, team, team != TeamIndex.Player);
        body.baseCrit = 0f;
        body.baseMaxHealth = 1000f;
        body.RecalculateStats();
        return body;
    }

    static CharacterBody Grabber(Vector3 at)
    {
        var body = Body("ROI_Grabber", at, TeamIndex.Player);
        foreach (var part in new[] { typeof(CarryLink), typeof(PunchAudioRelay), typeof(GrabSkillProfile), typeof(DashCollisionGuard), typeof(SkillInputOverride) })
            body.gameObject.AddComponent(part);
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        skill.activationState = new SerializableEntityStateType(typeof(CrushingGrasp));
        skill.activationStateMachineName = "Weapon";
        // The 30 s recharge is longer than any test runs, so a stock of 0 or 1 shows whether the
        // charge was spent or given back.
        skill.baseRechargeInterval = 30f;
        body.skillLocator.secondary.SetBaseSkill(skill);
        body.inputBank.aimDirection = Vector3.forward;
        return body;
    }

    static int Phase(CharacterBody body) => body.GetBuffCount(GrabState.PhaseBuff);
    static EntityState Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state;

    static void Floor() => Wall(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));

    static GameObject Wall(Vector3 at, Vector3 size)
    {
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        wall.transform.position = at;
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }

    static List<DamageReport> Record()
    {
        var reports = new List<DamageReport>();
        GlobalEventManager.onServerDamageDealt += reports.Add;
        return reports;
    }

    /// <summary>
    /// One step lets the new victim register before the skill is pressed. Then up to 60 steps (1.2
    /// s) are allowed to reach phase 1, and the assert fails the test if the hold never happens.
    /// </summary>
    static CharacterBody Held(CharacterBody grabber, Vector3 at)
    {
        var victim = Body("ROI_GrabVictim", at);
        Engine.Step(0.02f);
        grabber.inputBank.skill2.PushState(true);
        for (int i = 0; i < 60 && Phase(grabber) != 1; i++) Engine.Step(0.02f);
        Assert.Equal(1, Phase(grabber));
        return victim;
    }

    [Fact]
    public void GrabDivesAtTheBestEnemyAndHoldsItOrStrikesABossOrMisses()
    {
        var plugin = TestHost.Start();
        Floor();
        var grabber = Grabber(new Vector3(0, 0.92f, 0));
        // The nearer enemy is 10 ahead, and a second one is 13 ahead and slightly aside. Each
        // grabber stands 50 apart from the others, so it sees only its own enemy, and the misser
        // has none.
        var victim = Body("ROI_GrabVictim", new Vector3(0, 0.92f, 10));
        Body("ROI_GrabFarther", new Vector3(1, 0.92f, 13));
        var striker = Grabber(new Vector3(50, 0.92f, 0));
        var boss = Body("ROI_GrabBoss", new Vector3(50, 0.92f, 8));
        boss.isBoss = true;
        var misser = Grabber(new Vector3(100, 0.92f, 0));
        var reports = Record();
        Engine.Run(0.1f);
        foreach (var g in new[] { grabber, striker, misser }) g.inputBank.skill2.PushState(true);
        var steps = new List<float>();
        var last = grabber.transform.position;
        int struck = 0;
        while (Phase(grabber) == 0 && steps.Count < 60)
        {
            Engine.Step(0.02f);
            // Records the distance moved in each step. The largest step must stay at or below 42 ×
            // 0.02 = 0.84 and must exceed 0.8, so the dive nears 42 units per second without
            // passing it.
            steps.Add(Vector3.Distance(last, last = grabber.transform.position));
            struck = Mathf.Max(struck, Phase(striker));
        }
        Assert.Equal(1, Phase(grabber));
        Assert.True(steps.Max() <= 42f * 0.02f + 0.001f && steps.Max() > 0.8f);
        // The dive must stop 1 to 2.3 from the victim's surface, measured as core distance minus
        // radius.
        Assert.InRange(Vector3.Distance(grabber.corePosition, victim.corePosition) - victim.radius, 1f, 2.3f);
        Assert.NotNull(victim.GetComponent<GrabbedVictim>());
        Assert.False(victim.master.GetComponent<BaseAI>().enabled);
        Engine.Step(0.02f);
        Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(victim.gameObject, "Body").state);
        // The striker must reach phase 3 during the loop. The boss must not be held and must take
        // 54 damage.
        Assert.Equal(3, struck);
        Assert.Null(boss.GetComponent<GrabbedVictim>());
        Assert.Contains(reports, r => (r.victim, r.damageDealt) == (boss.healthComponent, 54f));
        // After the button is released and 1.3 s pass, the misser must have left CrushingGrasp, be
        // at phase 0 and have its charge back. The striker's charge must stay spent.
        misser.inputBank.skill2.PushState(false);
        Engine.Run(1.3f);
        Assert.IsNotType<CrushingGrasp>(Weapon(misser));
        Assert.Equal((0, 1, 0), (Phase(misser), misser.skillLocator.secondary.stock, striker.skillLocator.secondary.stock));
        Assert.IsType<CrushingGrasp>(Weapon(grabber));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void CarryHoldsTheVictimAtTheHandWithoutCollisionAndReachesAClientCopy()
    {
        var plugin = TestHost.Start();
        Floor();
        var grabber = Grabber(new Vector3(0, 0.92f, 0));
        var victim = Held(grabber, new Vector3(0, 0.92f, 6));
        Engine.Run(0.1f);
        var core = grabber.corePosition;
        // The victim is held at the grabber's core plus 1.7 to the right and 0.35 up, with
        // collision between the two capsules ignored.
        Assert.True(Vector3.Distance(core + grabber.transform.right * 1.7f + Vector3.up * 0.35f, victim.corePosition) < 0.01f);
        var capsules = new[] { grabber, victim }.Select(b => b.GetComponent<CapsuleCollider>()).ToArray();
        Assert.True(Physics.GetIgnoreCollision(capsules[0], capsules[1]));
        // The near face of this thin wall is 1.4 to the right, and the victim must be pulled in to
        // 0.7 along right.
        var wall = Wall(core + grabber.transform.right * 1.5f, new Vector3(0.2f, 4, 4));
        Engine.Run(0.1f);
        Assert.Equal(0.7f, Vector3.Dot(grabber.transform.right, victim.corePosition - core), 2);
        Object.DestroyImmediate(wall);
        grabber.gameObject.AddComponent<Hand>().Offset = new Vector3(0, 3, 1);
        Engine.Run(0.1f);
        Assert.True(Vector3.Distance(grabber.transform.position + new Vector3(0, 3, 1), victim.corePosition) < 0.01f);

        var copy = Grabber(new Vector3(20, 0.92f, 0));
        copy.GetComponent<NetworkIdentity>().AssignClientAuthority(NetworkServer.AddLoopbackClient());
        // The client-owned copy must show the held victim. Its own PhaseBuff count stays 0, yet
        // its CrushingGrasp reports PresentationPhase 1.
        NetworkSerialization.Copy(grabber.gameObject, copy.gameObject, true);
        var link = copy.GetComponent<CarryLink>();
        Assert.True(link.IsHolding(victim) && link.HasLiveVictim);
        Assert.Equal((0, 1), (Phase(copy), Assert.IsType<CrushingGrasp>(Weapon(copy)).PresentationPhase));
        grabber.inputBank.skill2.PushState(false);
        Engine.Run(0.1f);
        // After the release, copying only CarryLink must clear the copy's victim.
        NetworkSerialization.Copy(grabber.GetComponent<CarryLink>(), link, false);
        Assert.False(link.HasVictim);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void ThrowLaunchesTheVictimAlongTheAimThroughEnemiesIntoTheWorld()
    {
        var plugin = TestHost.Start();
        Floor();
        var grabber = Grabber(new Vector3(0, 0.92f, 0));
        var victim = Held(grabber, new Vector3(0, 0.92f, 6));
        Engine.Run(0.2f);
        var start = victim.corePosition;
        // One enemy sits 1.2 aside and 5 ahead on the throw line, and a wall stands 16 ahead with
        // its face at 15.5.
        var passed = Body("ROI_GrabPassed", start + new Vector3(1.2f, 0, 5));
        Wall(start + new Vector3(0, 0, 16), new Vector3(20, 20, 1));
        var reports = Record();
        var capsules = new[] { grabber, victim }.Select(b => b.GetComponent<CapsuleCollider>()).ToArray();
        grabber.inputBank.skill2.PushState(false);
        while (!victim.GetComponent<ThrownVictim>()) Engine.Step(0.02f);
        Assert.IsType<GraspRelease>(Weapon(grabber));
        Assert.Null(victim.GetComponent<GrabbedVictim>());
        // The throw velocity must match ThrowVelocity's default of (0, 9, 50), within tolerance on
        // y.
        Assert.Equal(50f, victim.characterMotor.velocity.z, 1);
        Assert.InRange(victim.characterMotor.velocity.y, 8.5f, 9f);
        // Collision between holder and victim must still be ignored 0.1 s after the throw and must
        // be restored by 0.3 s.
        Engine.Run(0.1f);
        Assert.True(Physics.GetIgnoreCollision(capsules[0], capsules[1]));
        Engine.Run(0.2f);
        Assert.False(Physics.GetIgnoreCollision(capsules[0], capsules[1]));
        for (int i = 0; i < 100 && victim.GetComponent<ThrownVictim>(); i++) Engine.Step(0.02f);
        // Exactly two hits of 42 are expected: first on the enemy the victim passes through, then
        // on the victim itself at the wall. The victim must travel more than 14 forward and get
        // its AI back.
        Assert.Equal(new[] { (passed.healthComponent, 42f), (victim.healthComponent, 42f) }, reports.Select(r => (r.victim, r.damageDealt)));
        Assert.True(victim.corePosition.z > start.z + 14f);
        Assert.True(victim.master.GetComponent<BaseAI>().enabled);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void SlamStrikesTheHeldVictimDownAndItsLandingBlastsNearbyEnemies()
    {
        var plugin = TestHost.Start();
        Floor();
        var grabber = Grabber(new Vector3(0, 0.92f, 0));
        var victim = Held(grabber, new Vector3(0, 0.92f, 6));
        Engine.Run(0.2f);
        var near = Body("ROI_GrabNear", victim.corePosition + new Vector3(3, 0, 0));
        var far = Body("ROI_GrabFar", victim.corePosition + new Vector3(-9, 0, 0));
        var reports = Record();
        // Pressing primary while holding must turn the release into a slam, and no damage may land
        // before ThrownVictim appears.
        grabber.inputBank.skill1.PushState(true);
        while (Weapon(grabber) is CrushingGrasp) Engine.Step(0.02f);
        Assert.True(Assert.IsType<GraspRelease>(Weapon(grabber)).Slam);
        Assert.Empty(reports);
        while (!victim.GetComponent<ThrownVictim>()) Engine.Step(0.02f);
        // One hit of 48 lands on the victim at the strike. After landing at standing height, the
        // enemy 3 away takes 48 and the one 9 away is untouched.
        Assert.Equal((victim.healthComponent, 48f), (reports.Single().victim, reports[0].damageDealt));
        for (int i = 0; i < 50 && victim.GetComponent<ThrownVictim>(); i++) Engine.Step(0.02f);
        Assert.Equal(0.92f, victim.corePosition.y, 2);
        Assert.Equal(new[] { (victim.healthComponent, 48f), (near.healthComponent, 48f) }, reports.Select(r => (r.victim, r.damageDealt)));
        Assert.Equal(far.maxHealth, far.healthComponent.health);

        // A body without a grab profile slams with the base profile's timing.
        var bare = Body("ROI_GrabBare", new Vector3(50, 0.92f, 0), TeamIndex.Player);
        var pinned = Body("ROI_GrabPinned", new Vector3(50, 0.92f, 3));
        // bare holds pinned directly, without a grab or a GrabSkillProfile. Within 0.7 s the slam
        // must hit for 48 and the state must end.
        pinned.gameObject.AddComponent<GrabbedVictim>().Hold(bare);
        EntityStateMachine.FindByCustomName(bare.gameObject, "Weapon").SetNextState(new GraspRelease { Slam = true });
        reports.Clear();
        Engine.Run(0.7f);
        Assert.Equal((pinned.healthComponent, 48f), (reports.First().victim, reports[0].damageDealt));
        Assert.IsNotType<GraspRelease>(Weapon(bare));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void ClientContactIsConfirmedOnlyFromTheOwnerForTheAttemptWhenPlausible()
    {
        var plugin = TestHost.Start();
        Floor();
        var grabber = Grabber(new Vector3(0, 0.92f, 0));
        var victim = Body("ROI_GrabVictim", new Vector3(0, 0.92f, 10));
        Engine.Step(0.02f);
        grabber.inputBank.skill2.PushState(true);
        while (Weapon(grabber) is not CrushingGrasp) Engine.Step(0.02f);
        var owner = NetworkServer.AddLoopbackClient();
        var id = grabber.GetComponent<NetworkIdentity>();
        // Once CrushingGrasp is active, authority passes to a loopback client, which stands for
        // the owning client.
        id.AssignClientAuthority(owner);
        var writer = new NetworkWriter();
        // The serialized state starts with the target's netId, then a vector this test skips, then
        // the attempt number the Witness must repeat.
        Weapon(grabber).OnSerialize(writer);
        var reader = new NetworkReader(writer);
        Assert.Equal(victim.GetComponent<NetworkIdentity>().netId, reader.ReadNetworkId());
        reader.ReadVector3();
        uint attempt = reader.ReadUInt32();
        Engine.Run(0.06f, 0.02f);
        // The reported core is 1.5 short of the victim, inside the distance the server accepts.
        var witness = new Vector3(0, 0.92f, 8.5f);
        bool Confirmed(NetworkConnection from, uint tried)
        {
            from.Send(27955, new Witness { Owner = id.netId, Target = victim.GetComponent<NetworkIdentity>().netId, Attempt = tried, Core = witness });
            return Phase(grabber) == 1;
        }
        // Each of these must be rejected: a non-owner connection, the wrong attempt, the grabber
        // moved 5 back, and a wall between grabber and victim. Only the plain owner report for the
        // current attempt holds the victim.
        Assert.False(Confirmed(NetworkServer.AddLoopbackClient(), attempt));
        Assert.False(Confirmed(owner, attempt + 1));
        var at = grabber.transform.position;
        grabber.characterMotor.Motor.SetPosition(at - new Vector3(0, 0, 5));
        Assert.False(Confirmed(owner, attempt));
        grabber.characterMotor.Motor.SetPosition(at);
        var wall = Wall(new Vector3(0, 1, 4), new Vector3(4, 4, 0.5f));
        Assert.False(Confirmed(owner, attempt));
        Object.DestroyImmediate(wall);
        Assert.True(Confirmed(owner, attempt));
        Assert.Equal(grabber, victim.GetComponent<GrabbedVictim>().Holder);
        TestHost.Stop(plugin);
        // TestHost.Stop must remove the handler for the Witness message id.
        Assert.False(NetworkServer.handlers.ContainsKey(27955));
    }

    static void Move(CharacterBody body, Vector3 step, int steps)
    {
        // rootMotion is set again before every step, so each step moves the body by step unless a
        // collision stops it.
        for (int i = 0; i < steps; i++) { body.characterMotor.rootMotion = step; Engine.Step(0.02f); }
    }

    [Fact]
    public void DashPassesThroughHostileBodiesWhileFlaggedAndCollidesAgainWhenCleared()
    {
        var plugin = TestHost.Start();
        Floor();
        var mover = Grabber(new Vector3(0, 0.92f, 0));
        var enemy = Body("ROI_GrabEnemy", new Vector3(0, 0.92f, 4));
        enemy.master.GetComponent<BaseAI>().enabled = false;
        var guard = mover.GetComponent<DashCollisionGuard>();
        guard.BypassEnemies = true;
        // With the bypass on, 30 × 0.3 = 9 carries the mover past the enemy at z 4 to z 9. With it
        // off, moving back must stop at z 5 against the enemy.
        Move(mover, Vector3.forward * 0.3f, 30);
        Assert.Equal(9f, mover.transform.position.z, 1);
        guard.BypassEnemies = false;
        Move(mover, Vector3.back * 0.3f, 30);
        Assert.Equal(5f, mover.transform.position.z, 1);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void PassThroughAppliesOnlyBetweenHostileTeamsFromEitherSideAndNeverToTheHeldVictim()
    {
        var plugin = TestHost.Start();
        var mover = Grabber(new Vector3(0, 0.92f, 0));
        var guard = mover.GetComponent<DashCollisionGuard>();
        var enemy = Body("ROI_GrabEnemy", new Vector3(0, 0.92f, -4));
        var ally = Body("ROI_GrabAlly", new Vector3(4, 0.92f, 0), TeamIndex.Player);
        var neutral = Body("ROI_GrabNeutral", new Vector3(-4, 0.92f, 0), TeamIndex.Neutral);
        // Reports whether from's motor would collide with to's capsule.
        bool Blocks(CharacterBody from, CharacterBody to) => from.characterMotor.IsColliderValidForCollisions(to.GetComponent<CapsuleCollider>());
        Assert.True(Blocks(mover, enemy));
        guard.BypassEnemies = true;
        // The bypass must drop only the hostile enemy; the ally and the neutral body still block.
        Assert.Equal((false, true, true), (Blocks(mover, enemy), Blocks(mover, ally), Blocks(mover, neutral)));
        guard.BypassEnemies = false;
        // Any non-null Launch must make the enemy pass-through in both directions while the ally
        // still blocks.
        guard.Launch = new object();
        Assert.False(Blocks(mover, enemy));
        Assert.False(Blocks(enemy, mover));
        Assert.True(Blocks(ally, mover));
        guard.Launch = null;
        Assert.True(Blocks(enemy, mover));
        // Held needs a floor to grab from. The held victim must never block the mover, or be
        // blocked by it, in either direction.
        Floor();
        var victim = Held(mover, new Vector3(0, 0.92f, 10));
        Assert.False(Blocks(mover, victim) || Blocks(victim, mover));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void ThrowVelocityScalesWithMassAddsHalfTheHoldersVelocityAndCapsAt70()
    {
        var plugin = TestHost.Start();
        var holder = Grabber(new Vector3(0, 50, 0));
        var profile = holder.GetComponent<GrabSkillProfile>();
        var victim = Body("ROI_GrabVictim", new Vector3(0, 50, 5));
        // The default throw is (0, 9, 50) and the slam is (0, −70, 0). Half of the holder's
        // velocity (10 → 5) is added. A victim mass of 50 lifts the magnitude to the 70 cap.
        Assert.Equal(new Vector3(0, 9, 50), profile.ThrowVelocity(victim, false, Vector3.forward));
        Assert.Equal(new Vector3(0, -70, 0), profile.ThrowVelocity(victim, true, Vector3.forward));
        holder.characterMotor.velocity = new Vector3(10, 0, 0);
        Assert.Equal(new Vector3(5, 9, 50), profile.ThrowVelocity(victim, false, Vector3.forward));
        victim.characterMotor.mass = 50f;
        Assert.Equal(70f, profile.ThrowVelocity(victim, false, Vector3.forward).magnitude, 3);
        TestHost.Stop(plugin);
    }
}
