using System.IO;
using EntityStates;
using RiskOfInvincible.Flight;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using N = System.Numerics.Vector3;

namespace RiskOfInvincible.Tests;

public class FlightTests
{
    /// <summary>
    /// A skill state whose flight mode a test can set directly.
    /// </summary>
    sealed class Policy : EntityState, IFlightSkillPolicy { public FlightSkillMode FlightMode { get; set; } }
    /// <summary>
    /// A subclass of DodgeState. The policy lookup resolves it to Continue while DodgeState itself
    /// resolves to SkillControlsMovement, so the lookup matches exact types.
    /// </summary>
    sealed class Roll : EntityStates.Commando.DodgeState { }

    static GameObject Block(Vector3 at, Vector3 size)
    {
        var block = new GameObject("Block") { layer = LayerIndex.world.intVal };
        block.AddComponent<BoxCollider>().size = size;
        block.transform.position = at;
        return block;
    }

    /// <summary>
    /// Lays a 400-unit floor with its top at height 0 and spawns the body one unit above it, owned
    /// by the local connection. It links a fresh user to the body's master so player input reaches
    /// it. Flight gets a maximum of 40, a cruise of 20 and a takeoff speed of 6, all stored under
    /// this name in the config. It then runs 0.3 s so the body settles before the test reads the
    /// flight machine.
    /// </summary>
    static (CharacterBody, FlightController, EntityStateMachine, Player) Flyer(RiskOfInvinciblePlugin plugin, string name)
    {
        Block(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
        var body = HostStandIn.SpawnBody("ROI_" + name, new Vector3(0, 1, 0), TeamIndex.Player, true, true);
        body.GetComponent<NetworkIdentity>().AssignClientAuthority(NetworkServer.localConnection);
        var player = ReInput.players.GetPlayer(0);
        player.ClearInput();
        NetworkUser.CreateStandIn(LocalUserManager.AddUser(new UserProfile(), player)).masterObject = body.master.gameObject;
        FlightSystem.Attach(body.gameObject, new FlightProfile(plugin.Config, name, 40, 20, 60, 60, 6, 1));
        Engine.Run(0.3f);
        return (body, body.GetComponent<FlightController>(), EntityStateMachine.FindByCustomName(body.gameObject, FlightSystem.MachineName), player);
    }

    /// <summary>
    /// The first push makes the press. The second, after a 0.02 s step, keeps the button held for
    /// the rest of the time, and then the release is stepped so the next call starts from a
    /// released button.
    /// </summary>
    static void HoldJump(CharacterBody body, float seconds)
    {
        body.inputBank.jump.PushState(true);
        Engine.Step(0.02f);
        body.inputBank.jump.PushState(true);
        Engine.Run(seconds - 0.02f);
        body.inputBank.jump.PushState(false);
        Engine.Step();
    }

    /// <summary>
    /// The move vector is set only for positive input, so a negative axis value brakes without
    /// steering. The Rewired axis is set as well, since the brake is read from the player's input.
    /// </summary>
    static void Move(CharacterBody body, Player player, Vector3 aim, float forward, bool sprint = false)
    {
        body.inputBank.aimDirection = aim;
        body.inputBank.moveVector = forward > 0 ? aim : Vector3.zero;
        body.inputBank.sprint.PushState(sprint);
        player.SetAxis(RewiredConsts.Action.MoveVertical, forward);
    }

    /// <summary>
    /// While flying and free to move the motor holds two granters, and it holds zero when flight
    /// has released the motor.
    /// </summary>
    static int Granters(CharacterMotor motor) =>
        motor.gravityParameters.channeledAntiGravityGranterCount + motor.flightParameters.channeledFlightGranterCount;

    [Fact]
    public void HoldJumpTakesOffFliesToCruiseBrakesAndLands()
    {
        var plugin = TestHost.Start();
        var (body, flight, machine, player) = Flyer(plugin, "Job");
        var motor = body.characterMotor;
        body.baseJumpCount = 2;
        body.MarkAllStatsDirty();
        // 0.2 s of jump is just a jump, but 0.35 s below starts flight, so the takeoff hold falls
        // between the two.
        HoldJump(body, 0.2f);
        Assert.Equal(1, motor.jumpCount);
        Assert.False(flight.IsFlying);
        Engine.Run(3.5f);
        Assert.True(motor.isGrounded);

        HoldJump(body, 0.35f);
        Assert.True(flight.IsFlying);
        Assert.Equal(40, ((FlightActive)machine.state).Settings.Maximum);
        Assert.Equal(2, Granters(motor));
        Engine.Run(0.5f);
        float height = body.transform.position.y;
        // A short jump press while flying neither adds a jump nor changes height.
        HoldJump(body, 0.1f);
        Engine.Run(1f);
        Assert.Equal(1, motor.jumpCount);
        Assert.Equal(height, body.transform.position.y, 1);

        Move(body, player, Vector3.right, 1);
        Engine.Run(1.5f);
        // At cruise the velocity is exactly 20 along the aim, half the maximum, which is the
        // FastFlight band.
        Assert.True(motor.velocity == new Vector3(20, 0, 0));
        Assert.Equal(FlightPose.FastFlight, flight.Pose);
        // Sprinting lifts speed to the 40 maximum and banks the body by more than 10 degrees while
        // it turns from x toward z.
        Move(body, player, Vector3.forward, 1, true);
        Engine.Run(0.3f);
        Assert.True(Mathf.Abs(flight.BankAngle) > 10);
        Engine.Run(1.5f);
        Assert.True(motor.velocity == new Vector3(0, 0, 40));
        Assert.Equal(FlightPose.MaximumSpeed, flight.Pose);
        Move(body, player, new Vector3(0, 0.6f, 0.8f), 1, true);
        Engine.Run(0.2f);
        Assert.True(flight.PitchBankAngle > 3);

        // The latch is read in Update: here a short frame sees the press before a fixed step does.
        Move(body, player, Vector3.forward, -1);
        // Braking shows after a 0.001 s frame, before any fixed step, and it halts the body from
        // 40 within 0.25 s.
        Engine.Step(0.001f);
        Assert.True(flight.IsBraking);
        Engine.Run(0.25f);
        Assert.True(motor.velocity == Vector3.zero);
        Move(body, player, Vector3.forward, 0);
        height = body.transform.position.y;
        // Holding LeftControl descends more than three units in half a second.
        UnityEngine.Input.HeldKeys.Add(KeyCode.LeftControl);
        Engine.Run(0.5f);
        UnityEngine.Input.HeldKeys.Clear();
        Assert.True(body.transform.position.y < height - 3);

        // A long jump hold while flying turns flight off and releases both granters.
        HoldJump(body, 0.35f);
        Assert.IsType<FlightOff>(machine.state);
        Assert.False(flight.IsFlying);
        Assert.Equal(0, Granters(motor));
        Engine.Run(5f);
        Assert.True(motor.isGrounded);

        var config = plugin.Config.ConfigFilePath;
        Assert.Contains("[Flight Job]", File.ReadAllText(config));
        // Doubling TakeoffSpeed in the saved config and restarting must change the speed the next
        // takeoff uses.
        File.WriteAllText(config, File.ReadAllText(config).Replace("TakeoffSpeed = 6", "TakeoffSpeed = 12"));
        plugin = TestHost.Start();
        (body, flight, _, _) = Flyer(plugin, "Job");
        Assert.True(flight.RequestFlight(true));
        Engine.Run(0.03f);
        Assert.Equal(12, flight.Settings.Takeoff);
        // After 0.03 s of takeoff the vertical speed is between 9 and 12.
        Assert.InRange(body.characterMotor.velocity.y, 9, 12);
        TestHost.Stop(plugin);
    }

    static void Near(N expected, N actual) => Assert.True(N.Distance(expected, actual) < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void SteeringTurnsAtCappedRatesWithoutAddingMomentum()
    {
        // In one 0.1 s step, velocity 10 along x turns 0.38 rad toward z, or 0.56 rad with the
        // flag set, and keeps its speed of 10.
        Near(new N(10 * Mathf.Cos(0.38f), 0, 10 * Mathf.Sin(0.38f)), FlightMath.SteerStep(new N(10, 0, 0), N.UnitZ, 10, 10, 10, 0.1f));
        Near(new N(10 * Mathf.Cos(0.56f), 0, 10 * Mathf.Sin(0.56f)), FlightMath.SteerStep(new N(10, 0, 0), N.UnitZ, 10, 10, 10, 0.1f, true));
        // A short target of 0.5 slows 10 to 8, two units per 0.1 s at rate 20. A reversed target
        // slows from 10 to 5 without turning.
        Near(new N(8, 0, 0), FlightMath.SteerStep(new N(10, 0, 0), new N(0.5f, 0, 0), 10, 10, 20, 0.1f));
        Near(new N(5, 0, 0), FlightMath.SteerStep(new N(10, 0, 0), -N.UnitX, 10, 10, 50, 0.1f));
        Near(new N(12, 0, 0), FlightMath.DirectionalStep(new N(20, 0, 0), -N.UnitX, 20, 10, 10, 0.05f));
        Near(new N(0.5f, 4, 0), FlightMath.DirectionalStep(new N(0, 8, 0), N.UnitX, 10, 10, 10, 0.05f));
        // A turn at full speed keeps the length at 20, so steering adds no momentum.
        Assert.Equal(20, FlightMath.DirectionalStep(new N(20, 0, 0), new N(0.6f, 0.8f, 0), 20, 100, 1, 1).Length(), 3);
        Near(new N(1, -1, 0.5f), FlightMath.DirectionalInput(new N(1, 0.05f, 0), N.UnitZ, 1, 0.5f, false, true));
        Near(new N(0.6f, 0.8f, 0), FlightMath.DirectionalInput(new N(0.6f, 0.8f, 0), N.UnitZ, 1, 0, false, false));
        Near(new N(1, 0.05f, 0), FlightMath.DirectionalInput(new N(1, 0.05f, 0), N.UnitZ, 1, 0, true, false));
        // The descent flag flips upward motion downward.
        Near(new N(0, -1.4f, 0), FlightMath.ApplyDescent(new N(0, 1.4f, 0), true));
        // Values inside the deadzone become 0, and values outside it pass through unchanged.
        Assert.Equal(0, FlightMath.FilterInput(0.05f, FlightMath.DefaultInputDeadzone));
        Assert.Equal(-0.5f, FlightMath.FilterInput(-0.5f, FlightMath.DefaultInputDeadzone));
    }

    [Fact]
    public void HardBrakeLatchesOnlyOnAFreshPressNearMaximum()
    {
        // Braking at 200 per second for 0.1 s takes 30 down to 10 and takes 10 to zero, never past
        // it.
        Near(new N(10, 0, 0), FlightMath.HardBrake(new N(30, 0, 0), 200, 0.1f));
        Near(N.Zero, FlightMath.HardBrake(new N(10, 0, 0), 200, 0.1f));
        // A fresh press near full speed (0.95) latches, and the same press at 0.5 does not. A
        // press that was already held does not latch either. Once latched it holds down to 0.1 of
        // full speed and clears on release.
        Assert.True(FlightMath.BrakeLatch(false, true, false, 0.95f));
        Assert.False(FlightMath.BrakeLatch(false, true, false, 0.5f));
        Assert.False(FlightMath.BrakeLatch(false, true, true, 0.95f));
        Assert.True(FlightMath.BrakeLatch(true, true, true, 0.1f));
        Assert.False(FlightMath.BrakeLatch(true, false, true, 1f));
    }

    [Fact]
    public void PoseFollowsSpeedAgainstMaximum()
    {
        // Not flying gives Grounded, and the combat flag gives CombatFlight. A speed of 20 out of
        // 40 is the lowest FastFlight value, 36 out of 40 reaches MaximumSpeed, and NaN falls back
        // to SlowFlight.
        Assert.Equal(FlightPose.Grounded, FlightMath.Pose(false, true, 30, 40));
        Assert.Equal(FlightPose.CombatFlight, FlightMath.Pose(true, true, 30, 40));
        Assert.Equal(FlightPose.Hovering, FlightMath.Pose(true, false, 0.3f, 0.2f));
        Assert.Equal(FlightPose.SlowFlight, FlightMath.Pose(true, false, 19.9f, 40));
        Assert.Equal(FlightPose.FastFlight, FlightMath.Pose(true, false, 20, 40));
        Assert.Equal(FlightPose.MaximumSpeed, FlightMath.Pose(true, false, 36, 40));
        Assert.Equal(FlightPose.SlowFlight, FlightMath.Pose(true, false, float.NaN, 40));
    }

    [Fact]
    public void ImpactsCarryClosingSpeedAndMomentumAndLandingEndsFlight()
    {
        // Moving along the normal, away from the surface, closes at 0. Twice the maximum speed
        // gives a momentum multiplier of 2, and a negative third argument leaves it at 1.
        Assert.Equal(0, FlightMath.ClosingSpeed(new N(10, 0, 0), N.UnitX));
        Assert.Equal(2, FlightMath.MomentumMultiplier(80, 40, 1));
        Assert.Equal(1, FlightMath.MomentumMultiplier(20, 40, -1));
        var plugin = TestHost.Start();
        var (body, flight, machine, player) = Flyer(plugin, "Impact");
        // A wall whose near face is at x 10, in the path of the body cruising along x.
        Block(new Vector3(10.5f, 5, 0), new Vector3(1, 20, 20));
        var impacts = new System.Collections.Generic.List<FlightImpact>();
        flight.MovementImpact += impacts.Add;
        Assert.True(flight.RequestFlight(true));
        Move(body, player, Vector3.right, 1);
        Engine.Run(1.5f);
        var wall = impacts[0];
        Assert.True(wall.Normal == Vector3.left);
        // The wall is struck at the cruise speed of 20, and the damage multiplier comes out at
        // 1.25.
        Assert.Equal(20, wall.ClosingSpeed, 2);
        Assert.Equal(1.25f, wall.DamageMultiplier, 3);
        Assert.True(flight.IsFlying);
        // With EndOnLanding set, descending onto the floor ends flight.
        flight.EndOnLanding = true;
        Move(body, player, Vector3.right, 0);
        UnityEngine.Input.HeldKeys.Add(KeyCode.LeftControl);
        Engine.Run(0.5f);
        UnityEngine.Input.HeldKeys.Clear();
        Assert.IsType<FlightOff>(machine.state);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void SpeedBoostFadesAndMultipliersScaleMaximum()
    {
        // Boosts are capped at 1.5, or at 1 when the second argument is 0.5. A boost halfway
        // through its fade gives 1.25, and a fade value outside 0 to 1 is clamped.
        Assert.Equal(1.5f, FlightMath.ClampSpeedBoost(2));
        Assert.Equal(1, FlightMath.ClampSpeedBoost(2, 0.5f));
        Assert.Equal(1.25f, FlightMath.SpeedBoost(1.5f, 0.5f, 1));
        Assert.Equal(1.5f, FlightMath.SpeedBoost(1.5f, 2, 1));
        Assert.Equal(1, FlightMath.SpeedBoost(1.5f, -1, 1));
        // Returns 14/7 = 2 when unflagged, 1 with the flag, 0 for a negative speed, and 1 for a
        // zero base.
        Assert.Equal(1, FlightMath.MovementMultiplier(10.5f, 7, true, 1.5f));
        Assert.Equal(2, FlightMath.MovementMultiplier(14, 7, false, 1.5f));
        Assert.Equal(0, FlightMath.MovementMultiplier(-1, 7, false, 1.5f));
        Assert.Equal(1, FlightMath.MovementMultiplier(5, 0, false, 1.5f));
        var plugin = TestHost.Start();
        var (_, flight, _, _) = Flyer(plugin, "Boost");
        flight.RequestFlight(true);
        Engine.Run(0.05f);
        // A requested boost of 3 is capped to 1.5, lifting the maximum from 40 to 60. It fades to
        // 50 by 0.5 s and is gone by 1.1 s.
        flight.BoostSpeed(3, 1);
        Assert.Equal(60, flight.MaximumSpeed, 2);
        Engine.Run(0.5f);
        Assert.Equal(50, flight.MaximumSpeed, 0);
        Engine.Run(0.6f);
        flight.SpeedMultiplier = 0.5f;
        Assert.Equal(20, flight.MaximumSpeed, 2);
        // A NaN multiplier is ignored and the maximum goes back to 40.
        flight.SpeedMultiplier = float.NaN;
        Assert.Equal(40, flight.MaximumSpeed, 2);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void SettingsAreValidatedLocallyAndFromPeers()
    {
        var wild = new FlightSettings { Maximum = 200, Cruise = 300, Acceleration = 0, Braking = float.NaN, Takeoff = -1, MomentumBonus = float.PositiveInfinity };
        // Validation caps Maximum at 150 and Cruise at Maximum. It raises Acceleration 0 and
        // Braking NaN to 1, and sets the negative Takeoff and infinite MomentumBonus to 0.
        var valid = wild.Validated();
        Assert.Equal((150f, 150f, 1f, 1f, 0f, 0f), (valid.Maximum, valid.Cruise, valid.Acceleration, valid.Braking, valid.Takeoff, valid.MomentumBonus));
        Assert.Equal(30, new FlightSettings { Maximum = 30, Cruise = 45 }.Validated().Cruise);
        // A NaN maximum still yields a cruise of 1.
        Assert.Equal(1, new FlightSettings { Maximum = float.NaN, Cruise = 20 }.Validated().Cruise);
        var writer = new NetworkWriter();
        wild.Write(writer);
        // Reading the unvalidated settings from the wire returns the validated values, so a peer's
        // bad values are corrected on read.
        Assert.Equal(valid, FlightSettings.Read(new NetworkReader(writer)));
    }

    [Fact]
    public void SkillPoliciesStunAndDeathDecideFlight()
    {
        var plugin = TestHost.Start();
        Assert.Equal(FlightSkillMode.SkillControlsMovement, FlightSkillPolicies.Resolve(new EntityStates.Commando.DodgeState()));
        Assert.Equal(FlightSkillMode.Continue, FlightSkillPolicies.Resolve(new Roll()));
        Assert.Equal(FlightSkillMode.Continue, FlightSkillPolicies.Resolve(null));
        var (body, flight, machine, _) = Flyer(plugin, "Policy");
        var motor = body.characterMotor;
        var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
        flight.RequestFlight(true);
        Engine.Run(0.1f);
        // A skill that controls movement keeps flight on but releases both granters, and returning
        // to Idle gives them back.
        weapon.SetNextState(new Policy { FlightMode = FlightSkillMode.SkillControlsMovement });
        Engine.Run(0.1f);
        Assert.True(flight.IsFlying);
        Assert.Equal(0, Granters(motor));
        weapon.SetNextState(new Idle());
        Engine.Run(0.1f);
        Assert.Equal(2, Granters(motor));
        // A stun likewise keeps flight on with the motor released.
        EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new StunState());
        Engine.Run(0.1f);
        Assert.True(flight.IsFlying);
        Assert.Equal(0, Granters(motor));
        Engine.Run(0.5f);
        // CancelFlight ends flight, and RequestFlight is refused while that skill state runs.
        // After Idle it is accepted again.
        weapon.SetNextState(new Policy { FlightMode = FlightSkillMode.CancelFlight });
        Engine.Run(0.1f);
        Assert.False(flight.IsFlying);
        Assert.IsType<FlightOff>(machine.state);
        Assert.False(flight.RequestFlight(true));
        weapon.SetNextState(new Idle());
        Engine.Run(0.1f);
        Assert.True(flight.RequestFlight(true));
        Engine.Run(0.1f);
        // Death ends flight and releases both granters.
        body.healthComponent.Suicide();
        Engine.Run(0.1f);
        Assert.False(flight.IsFlying);
        Assert.Equal(0, Granters(motor));
        TestHost.Stop(plugin);
    }
}
