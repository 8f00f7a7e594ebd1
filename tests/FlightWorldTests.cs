/*
 * Integration tests for flight in a simulated world. FlightSystem.Attach gives a body a
 * FlightController, Engine.Run or Engine.Step advances time, and the assertions then read
 * positions, speeds and flags. Each test is bracketed by TestHost.Start and TestHost.Stop.
 * FlightSystem's settings are static, so each test that depends on EnableAiFlight or
 * ExtraFlightHeight sets it itself, and the ceiling tests put ExtraFlightHeight back to 1000. AI
 * tests pair a minion with an owner's master and treat FollowPoint as the spot the minion should
 * hold. Ceiling tests place trigger MapZone volumes and check whether a lifted body stays put or
 * is moved. Presentation tests replicate state through NetworkSerialization.Copy or through raw
 * client messages.
 */
using EntityStates;
using RiskOfInvincible.Flight;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using N = System.Numerics.Vector3;

namespace RiskOfInvincible.Tests;

public class FlightWorldTests
{
    /// <summary>
    /// Reports ProtectFlightCeiling as true. When this state is put on the Weapon machine of a body
    /// that is not flying, the test expects the ceiling zone to leave that body where it is, as it
    /// would a flying one.
    /// </summary>
    sealed class Glide : EntityState, IFlightCeilingPolicy { public bool ProtectFlightCeiling => true; }

    // A client's presentation update for the body it owns.
    sealed class Packet : MessageBase
    {
        public NetworkInstanceId Body;
        public uint Sequence;
        public Vector3 Aim = Vector3.forward;
        public float Bank;
        /// <summary>
        /// Only Serialize is overridden because the test only sends this message. The fields are
        /// written in the order the receiver must read them. Velocity is fixed at (1, 2, 3), the
        /// value after Aim at zero, normalized speed at 0.5, the value after Bank at 4, and both
        /// flags at true; the test reads these back as Velocity, NormalizedSpeed, PitchBankAngle,
        /// IsBraking and PresentationSprinting.
        /// </summary>
        public override void Serialize(NetworkWriter w)
        {
            w.Write(Body); w.Write(Sequence); w.Write(new Vector3(1, 2, 3)); w.Write(Aim); w.Write(Vector3.zero);
            w.Write(0.5f); w.Write(Bank); w.Write(4f); w.Write(true); w.Write(true);
        }
    }

    /// <summary>
    /// Solid world-layer box centred on the given position. For example, a box of height 8 at y 4
    /// spans y 0 to 8, and the floor box at y −0.5 with height 1 has its top face at y 0.
    /// </summary>
    static GameObject Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("Box") { layer = LayerIndex.world.intVal };
        box.AddComponent<BoxCollider>().size = size;
        box.transform.position = at;
        return box;
    }

    /// <summary>
    /// Builds a trigger collider of type T on the character-hull-only layer. The shape callback
    /// sizes it, and then a MapZone is added to the same object and returned so callers can set its
    /// fields.
    /// </summary>
    static MapZone Zone<T>(Vector3 at, System.Action<T> shape) where T : Collider
    {
        var zone = new GameObject("Zone") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
        zone.transform.position = at;
        var volume = zone.AddComponent<T>();
        volume.isTrigger = true;
        shape(volume);
        return zone.AddComponent<MapZone>();
    }

    /// <summary>
    /// Spawns a player-team body and attaches a flight profile to it. The master and player flags
    /// are passed on to SpawnBody. A player body also gets client authority over the server's local
    /// connection.
    /// </summary>
    static CharacterBody Flyer(RiskOfInvinciblePlugin plugin, Vector3 at, bool master = false, bool player = false)
    {
        var body = HostStandIn.SpawnBody("ROI_Wing", at, TeamIndex.Player, master, player);
        if (player) body.GetComponent<NetworkIdentity>().AssignClientAuthority(NetworkServer.localConnection);
        FlightSystem.Attach(body.gameObject, new FlightProfile(plugin.Config, "Wing", 40, 20, 60, 60, 6, 1));
        return body;
    }

    /// <summary>
    /// A Flyer with a master, whose minion owner is set to the owner's master. For a player minion
    /// a BaseAI is also added to that master. The who-may-fly test expects such a minion to stay
    /// grounded even when AI flight is on.
    /// </summary>
    static CharacterBody Minion(RiskOfInvinciblePlugin plugin, CharacterBody owner, Vector3 at, bool player = false)
    {
        var ai = Flyer(plugin, at, true, player);
        if (player) ai.master.gameObject.AddComponent<BaseAI>();
        ai.master.minionOwnership.SetOwner(owner.master);
        return ai;
    }

    static FlightController Fly(CharacterBody body) => body.GetComponent<FlightController>();
    static float Dist(CharacterBody a, Vector3 b) => Vector3.Distance(a.corePosition, b);
    /// <summary>
    /// The point a following AI is expected to settle near: 4 back on x and 1.5 up from the owner's
    /// core. The assertions accept a distance of 3 to 3.2 from this point rather than an exact
    /// arrival.
    /// </summary>
    static Vector3 FollowPoint(CharacterBody owner) => owner.corePosition + new Vector3(-4, 1.5f, 0);

    /// <summary>
    /// Lays a 600 × 600 floor with its top at y 0. Then it spawns the owner with a master and the
    /// player flag at x 40, aiming along +x, so FollowPoint lies behind the owner's aim.
    /// </summary>
    static CharacterBody Owner()
    {
        Box(new Vector3(0, -0.5f, 0), new Vector3(600, 1, 600));
        var owner = HostStandIn.SpawnBody("ROI_Owner", new Vector3(40, 1, 0), TeamIndex.Player, true, true);
        owner.inputBank.aimDirection = Vector3.right;
        return owner;
    }

    [Fact]
    public void AiFollowsOwnerAttacksEnemyRegroupsAndDetours()
    {
        var plugin = TestHost.Start();
        FlightSystem.EnableAiFlight.Value = true;
        var owner = Owner();
        var ai = Minion(plugin, owner, new Vector3(0, 1, 0));
        // After 4 s the minion must be airborne and holding about 3 from the follow point.
        Engine.Run(4f);
        Assert.True(Fly(ai).IsFlying);
        Assert.InRange(Dist(ai, FollowPoint(owner)), 3f, 3.2f);

        // Places an enemy 20 along z from the owner. The AI is expected to move from the follow
        // point to within 3.5–3.7 of the enemy's core.
        var enemy = HostStandIn.SpawnBody("ROI_Foe", new Vector3(40, 1, 20), TeamIndex.Monster, true);
        Engine.Run(3f);
        Assert.InRange(Dist(ai, enemy.corePosition), 3.5f, 3.7f);

        // The owner moves 100 away from the enemy, behind a wall: the AI leaves the enemy and climbs over unboosted.
        Box(new Vector3(80, 4, 0), new Vector3(2, 8, 200));
        owner.characterMotor.Motor.SetPosition(new Vector3(140, 1, 0));
        // The wall spans x 79–81 and y 0–8. boosted records any sprint while the AI is in the
        // strip x 70–79 below y 8, just before the wall. top records the highest y reached. To
        // pass, the AI must not sprint on the approach and must climb above 8.
        bool boosted = false;
        float top = 0;
        // 300 steps of 0.02 s give 6 s to travel from near the enemy to the owner's new position
        // at x 140.
        for (int i = 0; i < 300; i++)
        {
            Engine.Step(0.02f);
            if (ai.corePosition.x is > 70 and < 79 && ai.corePosition.y < 8) boosted |= ai.isSprinting;
            top = Mathf.Max(top, ai.corePosition.y);
        }
        Assert.False(boosted);
        Assert.True(top > 8);
        Assert.InRange(Dist(ai, FollowPoint(owner)), 3f, 3.2f);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void AiRegroupingOverAWallSlidesOffItsTopEdge()
    {
        var plugin = TestHost.Start();
        FlightSystem.EnableAiFlight.Value = true;
        var owner = Owner();
        var ai = HostStandIn.SpawnBody("ROI_Drone", new Vector3(40, 1, -30), TeamIndex.Player, true);
        // A drone with its own profile numbers starts 30 off to the side. The owner then moves
        // behind a wall 12 tall and 400 long at x 100, and after 20 s the drone must be holding
        // the follow point on the far side.
        FlightSystem.Attach(ai.gameObject, new FlightProfile(plugin.Config, "Drone", 32, 16, 60, 50, 6, 1));
        ai.master.minionOwnership.SetOwner(owner.master);
        Box(new Vector3(100, 6, 0), new Vector3(2, 12, 400));
        owner.characterMotor.Motor.SetPosition(new Vector3(160, 1, 0));
        Engine.Run(20f);
        Assert.InRange(Dist(ai, FollowPoint(owner)), 3f, 3.2f);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void AiGoalAndApproachRulesAndWhoMayFly()
    {
        // With the first two flags true, a value above 80 in either of the last two arguments
        // gives Follow, while 80 in both still gives Attack. With only the second flag false the
        // result is Attack at any distance. With both flags false it is Hold.
        Assert.Equal(FlightAiGoal.Follow, FlightAiMath.Goal(true, true, 81, 0));
        Assert.Equal(FlightAiGoal.Follow, FlightAiMath.Goal(true, true, 10, 81));
        Assert.Equal(FlightAiGoal.Attack, FlightAiMath.Goal(true, true, 80, 80));
        Assert.Equal(FlightAiGoal.Attack, FlightAiMath.Goal(true, false, 0, 0));
        Assert.Equal(FlightAiGoal.Hold, FlightAiMath.Goal(false, false, 0, 0));
        // The expected components fit √(2 × 20 × (distance − 3)) × 0.65 divided by a speed
        // argument. At distance 10, 2 × 20 × 7 = 280, divided by 20. At distance 30, 2 × 20 × 27 =
        // 1080, divided by 40. Only the far case boosts, and only while the last flag is true.
        var near = FlightAiMath.Approach(new N(10, 0, 0), 3, 20, 40, 20, true);
        Assert.Equal(Mathf.Sqrt(280) * 0.65f / 20, near.Direction.X, 4);
        Assert.False(near.Boost);
        var far = FlightAiMath.Approach(new N(0, 0, 30), 3, 20, 40, 20, true);
        Assert.Equal(Mathf.Sqrt(1080) * 0.65f / 40, far.Direction.Z, 4);
        Assert.True(far.Boost);
        Assert.False(FlightAiMath.Approach(new N(0, 0, 30), 3, 20, 40, 20, false).Boost);
        // With the fifth argument 0, the expected root becomes √14, which is 2 × 7 with no factor
        // of 20.
        Assert.Equal(Mathf.Sqrt(14) * 0.65f / 20, FlightAiMath.Approach(new N(10, 0, 0), 3, 20, 40, 0, true).Direction.X, 4);
        // Both a distance of 3.1 against the 3 passed in and a NaN offset must return the default
        // result: no direction and no boost.
        Assert.Equal(default, FlightAiMath.Approach(new N(3.1f, 0, 0), 3, 20, 40, 20, true));
        Assert.Equal(default, FlightAiMath.Approach(new N(float.NaN, 0, 0), 3, 20, 40, 20, true));

        var plugin = TestHost.Start();
        var owner = Owner();
        // AI flight is off while the bodies are created, so the minion must stay down. Turning the
        // setting on must then let the same minion fly, while the player minion and the ownerless
        // flyer stay grounded.
        FlightSystem.EnableAiFlight.Value = false;
        var ai = Minion(plugin, owner, new Vector3(0, 1, 0));
        var player = Minion(plugin, owner, new Vector3(0, 1, 10), true);
        var alone = Flyer(plugin, new Vector3(0, 1, -10), true);
        Engine.Run(1f);
        Assert.False(Fly(ai).IsFlying);
        FlightSystem.EnableAiFlight.Value = true;
        Engine.Run(1f);
        Assert.True(Fly(ai).IsFlying);
        Assert.False(Fly(player).IsFlying);
        Assert.False(Fly(alone).IsFlying);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void CeilingLetsFlightClimbWithinTheBandAndHandsBackBeyondItOrWithoutFlight()
    {
        var plugin = TestHost.Start();
        Box(new Vector3(0, -0.5f, 0), new Vector3(600, 1, 600));
        // The trigger box spans y 0 to 20 and x −50 to 50 around the flyer.
        Zone<BoxCollider>(new Vector3(0, 10, 0), box => box.size = new Vector3(100, 20, 100));
        FlightSystem.ExtraFlightHeight.Value = 10;
        var body = Flyer(plugin, Vector3.up);
        var flight = Fly(body);
        Engine.Run(0.2f);
        flight.RequestFlight(true);
        flight.LabDirection = Vector3.up;
        Engine.Run(1.2f);
        flight.LabDirection = Vector3.zero;
        Engine.Run(0.5f);
        // With ExtraFlightHeight at 10, the climb and hover must end between y 22 and 30.
        Assert.InRange(body.corePosition.y, 22, 30);
        flight.LabDirection = Vector3.up;
        // Climbing for another 0.5 s must leave the body below y 2, moved back to the ground.
        Engine.Run(0.5f);
        Assert.True(body.corePosition.y < 2);

        Engine.Run(1.2f);
        Assert.True(body.corePosition.y > 22);
        // Once the body is above 22 again, dropping the flight request must bring it below 2
        // within two 0.02 s steps.
        flight.RequestFlight(false);
        Engine.Step(0.02f);
        Engine.Step(0.02f);
        Assert.True(body.corePosition.y < 2);
        // ExtraFlightHeight is static and would otherwise stay at 10 for whatever test runs next.
        FlightSystem.ExtraFlightHeight.Value = 1000;
        TestHost.Stop(plugin);
    }

    [Fact]
    public void CeilingFollowsSphereCapsAndLeavesOtherCasesToTheZone()
    {
        var plugin = TestHost.Start();
        FlightSystem.ExtraFlightHeight.Value = 10;
        Box(new Vector3(0, -0.5f, 0), new Vector3(2000, 1, 2000));
        // Each case sits 100 further along x, so each body is inside only its own zone. The zone
        // is either a sphere of radius 25 centred at y −5 or a 40 × 20 × 40 box spanning y 0 to
        // 20, whose explicitDestination may be set. The body gets 0.2 s to settle before flight is
        // requested.
        CharacterBody Case(float x, bool fly, bool sphere = false, Transform to = null)
        {
            if (sphere) Zone<SphereCollider>(new Vector3(x, -5, 0), s => s.radius = 25);
            else Zone<BoxCollider>(new Vector3(x, 10, 0), b => b.size = new Vector3(40, 20, 40)).explicitDestination = to;
            var body = Flyer(plugin, new Vector3(x, 1, 0));
            Engine.Run(0.2f);
            if (fly) Fly(body).RequestFlight(true);
            return body;
        }
        // Moves the body 5 aside to the given height; 5 is returned while the zone lets it be, 0 once sent back.
        float Lift(CharacterBody body, float y)
        {
            // Rounding x to the nearest 100 recovers the case's centre. The return value is
            // therefore the offset from the starting spot: 5 if the body is left in place, 0 if it
            // was moved back.
            var x = Mathf.Round(body.corePosition.x / 100) * 100;
            body.characterMotor.Motor.SetPosition(new Vector3(x + 5, y, 0));
            Engine.Run(0.3f);
            return body.corePosition.x - x;
        }
        var capped = Case(0, true, true);
        // At 5 to the side, the sphere's surface is at −5 + √(25² − 5²) ≈ 19.5. With the extra 10,
        // a height of 24 must be kept and a height of 36 must be moved back.
        Assert.Equal(5, Lift(capped, 24), 1);
        Assert.Equal(0, Lift(capped, 36), 1);
        var destination = new GameObject("Destination").transform;
        destination.position = new Vector3(100, 1, 15);
        var sent = Case(100, true, to: destination);
        Lift(sent, 24);
        // With explicitDestination set, the body must end at the destination's z of 15 instead of
        // at the case centre.
        Assert.Equal(15, sent.corePosition.z, 1);
        // The same lift without flight is moved back.
        Assert.Equal(0, Lift(Case(200, false), 24), 1);
        var glide = Case(300, false);
        EntityStateMachine.FindByCustomName(glide.gameObject, "Weapon").SetNextState(new Glide());
        // Not flying, but with Glide on the Weapon machine, this body must stay at 24.
        Assert.Equal(5, Lift(glide, 24), 1);
        // This body flies to 24, comes down to 10 inside the box, and then stops flying. One
        // second later it must still be 5 to the side, so a body within the zone's own height is
        // not moved back.
        var back = Case(400, true);
        Lift(back, 24);
        Lift(back, 10);
        Fly(back).RequestFlight(false);
        Engine.Run(1f);
        Assert.Equal(5, back.corePosition.x - 400, 1);
        FlightSystem.ExtraFlightHeight.Value = 0;
        // With ExtraFlightHeight at 0, even a flying body at 24 is moved back.
        Assert.Equal(0, Lift(Case(500, true), 24), 1);
        FlightSystem.ExtraFlightHeight.Value = 1000;
        TestHost.Stop(plugin);
    }

    [Fact]
    public void PresentationReachesCopiesAndOwnedClientUpdatesAreAccepted()
    {
        var plugin = TestHost.Start();
        var host = Flyer(plugin, new Vector3(0, 20, 0));
        var remote = Flyer(plugin, new Vector3(10, 20, 0));
        // remote is given to a loopback client so it stands for a body owned by a client rather
        // than by the host.
        var conn = NetworkServer.AddLoopbackClient();
        remote.GetComponent<NetworkIdentity>().AssignClientAuthority(conn);
        var flight = Fly(host);
        var aim = new Vector3(0.6f, 0, 0.8f);
        host.inputBank.aimDirection = aim;
        flight.RequestFlight(true);
        flight.LabDirection = aim;
        Engine.Run(0.5f);
        var sync = remote.GetComponent<FlightPresentationSync>();
        var copy = Fly(remote);
        // Copies the host's state into remote. The copy must then mirror flying, aim, velocity and
        // a normalized speed of 0.5.
        NetworkSerialization.Copy(host.gameObject, remote.gameObject, true);
        Assert.True(sync.HasSnapshot && copy.IsFlying && copy.AimDirection == aim && copy.Velocity == flight.Velocity);
        Assert.Equal(0.5f, copy.NormalizedSpeed, 3);
        // After 0.6 s with no fresh state, the snapshot must be gone and the copy's velocity must
        // have dropped below 1.
        Engine.Run(0.6f);
        Assert.False(sync.HasSnapshot);
        Assert.True(copy.Velocity.magnitude < 1);

        // Sends a Packet for remote's netId over the given connection, then steps once so the
        // server handles it.
        void Send(NetworkConnection from, uint sequence, float bank, Vector3 aim)
        {
            from.Send(27954, new Packet { Body = sync.netId, Sequence = sequence, Bank = bank, Aim = aim });
            Engine.Step(0.02f);
        }
        Send(conn, 1000, 5, Vector3.forward);
        Assert.True(copy.Velocity == new Vector3(1, 2, 3) && copy.AimDirection == Vector3.forward && copy.IsBraking && copy.PresentationSprinting);
        Assert.Equal((0.5f, 5f, 4f), (copy.NormalizedSpeed, copy.BankAngle, copy.PitchBankAngle));
        // Three packets must be ignored, so the bank angle stays at 5: 1001 from another client,
        // 1002 with a zero aim, and 999, which is older than 1000. Sequence 1003 is then accepted
        // even though 1001 and 1002 never applied, so gaps in the owner's sequence are allowed.
        Send(NetworkServer.AddLoopbackClient(), 1001, 6, Vector3.forward);
        Send(conn, 1002, 7, Vector3.zero);
        Send(conn, 999, 8, Vector3.forward);
        Assert.Equal(5, copy.BankAngle);
        Send(conn, 1003, 9, Vector3.forward);
        Assert.Equal(9, copy.BankAngle);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void LookPoseLeansHoverAroundTheCoreAndResolveReplacesOnlyPitch()
    {
        var plugin = TestHost.Start();
        var body = Flyer(plugin, new Vector3(0, 20, 0));
        var flight = Fly(body);
        var model = body.modelLocator.modelTransform;
        // One step places the model. The core is then recorded in the model's local space so the
        // test can later check that leaning left it in place.
        Engine.Step();
        var core = model.InverseTransformPoint(body.corePosition);
        flight.RequestFlight(true);
        // This aim is pitched 30° up. After a second, the wrapper (the model's parent) must face
        // exactly along it, and the core must stay within 0.01 of its recorded spot, so the lean
        // pivots about the core.
        body.inputBank.aimDirection = new Vector3(0, 0.5f, Mathf.Sqrt(0.75f));
        Engine.Run(1f);
        var wrapper = model.parent;
        Assert.True(wrapper.localRotation * Vector3.forward == new Vector3(0, 0.5f, Mathf.Sqrt(0.75f)));
        Assert.True((model.TransformPoint(core) - body.corePosition).magnitude < 0.01f);
        flight.LabDirection = Vector3.forward;
        // Boosting forward must push normalized speed above 0.65, and at that speed the wrapper
        // must return to identity.
        flight.LabBoost = true;
        Engine.Run(1.5f);
        Assert.True(flight.NormalizedSpeed > 0.65f);
        Assert.Equal(0, Quaternion.Angle(wrapper.localRotation, Quaternion.identity), 1);
        flight.LabDirection = Vector3.zero;
        Engine.Run(1f);
        // Given Euler(10, 40, 5), Resolve must return Euler(−30, 40, 5). Yaw and roll are kept,
        // and pitch is replaced by the aim's 30° upward tilt, which is −30 about x in Unity's
        // convention.
        var resolved = FlightLookPose.Resolve(flight, body.transform, Quaternion.Euler(10, 40, 5));
        Assert.Equal(0, Quaternion.Angle(resolved, Quaternion.Euler(-30, 40, 5)), 1);
        Engine.Run(0.1f);
        Assert.True(wrapper.localRotation == Quaternion.identity);
        TestHost.Stop(plugin);
    }
}
