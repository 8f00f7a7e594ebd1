/*
 * Exercises the rule classes with plain numbers: totem kill curves and the per-profile progress
 * store on disk, sound delay, gain and mix by distance, flyby and jump-hold gates, altitude hold,
 * ceiling limits and grab contact checks. Vectors are System.Numerics ones, so none of these needs
 * the game host or a running engine. Gates and holds keep state between calls, so each assert
 * depends on the calls before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Totems;
using Xunit;

namespace RiskOfInvincible.Tests;

// The pure rules that the jobs rest on, one group each.
public class RulesTests
{
    [Fact]
    public void TotemCurveMapsKillsToLevels()
    {
        // Goal 15000: level 1 needs 55 kills and level 50 the whole goal; 54 kills is still level
        // 0.
        Assert.Equal(55UL, TotemProgressRules.RequiredTotal(1, 15000));
        Assert.Equal(15000UL, TotemProgressRules.RequiredTotal(50, 15000));
        Assert.Equal(0, TotemProgressRules.Level(54, 15000));
        Assert.Equal(1, TotemProgressRules.Level(55, 15000));
        // Levels cap at 50 even for the largest count.
        Assert.Equal(50, TotemProgressRules.Level(ulong.MaxValue, 15000));
        // 100 kills is 45 past level 1's 55, out of the 65 between level 1 and level 2, so level 2
        // needs 120.
        Assert.Equal(45f / 65f, TotemProgressRules.Progress(100, 15000), 4);
        Assert.Equal(1f, TotemProgressRules.Progress(15000, 15000));
        // A goal of 100 ends at the same level-50 total as a goal of 3000.
        Assert.Equal(TotemProgressRules.RequiredTotal(50, 3000), TotemProgressRules.RequiredTotal(50, 100));
        // EquippedLevel gives 0 when the flag is false and caps at 50 when it is true.
        Assert.Equal(0, TotemProgressRules.EquippedLevel(7, false));
        Assert.Equal(50, TotemProgressRules.EquippedLevel(70, true));
        // A body registered with 1000 defaults to 3000; migration swaps a legacy 30000 for that
        // default when the last argument is 0, keeps it when it is 1, and keeps 20000 even with 0.
        TotemProgressRules.RegisterMasteryTarget("ROI_RulesBody", 1000);
        Assert.Equal(3000, TotemProgressRules.DefaultMasteryKillsForBody("ROI_RulesBody"));
        Assert.Equal(3000, TotemProgressRules.MigrateLegacyGoal("ROI_RulesBody", 30000, 0));
        Assert.Equal(30000, TotemProgressRules.MigrateLegacyGoal("ROI_RulesBody", 30000, 1));
        Assert.Equal(20000, TotemProgressRules.MigrateLegacyGoal("ROI_RulesBody", 20000, 0));
    }

    [Fact]
    public void TotemStoreSavesRecoversAndResets()
    {
        // A fresh folder per run, so no earlier file can be recovered or reused.
        var directory = Path.Combine(Path.GetTempPath(), "roi-store-" + System.Guid.NewGuid().ToString("N"));
        // The profile path is reduced to the lowercase id "player".
        var store = new TotemProgressStore(directory, "Profiles\\Player.xml");
        Assert.Equal("player", store.ProfileId);
        // Observing sets the baseline at 100, and the delta of 20 brings the total to 120.
        store.ObserveNative("ROI_TestBody", 100);
        store.CreditNativeDelta("ROI_TestBody", 20, 120);
        store.Save();
        // Save keeps a .bak copy beside the file, and the profile id does not appear in the file
        // name.
        Assert.True(File.Exists(store.FilePath) && File.Exists(store.FilePath + ".bak"));
        Assert.DoesNotContain("player", Path.GetFileName(store.FilePath));

        // Growth of the game's counter while the mod was away is imported once per session.
        var reloaded = new TotemProgressStore(directory, "player");
        // In the reloaded store the game counter reads 150 and the store reports 150; a later 160
        // in the same session leaves it at 150.
        Assert.Equal(150UL, reloaded.ObserveNative("ROI_TestBody", 150));
        Assert.Equal(150UL, reloaded.ObserveNative("ROI_TestBody", 160));

        // Corrupting the main file makes the next store fall back to the backup, which still holds
        // 120.
        File.WriteAllText(store.FilePath, "<broken");
        var recovered = new TotemProgressStore(directory, "player");
        Assert.True(recovered.RecoveredBackup);
        Assert.Equal(120UL, recovered.Total("ROI_TestBody"));
        // A reset key applies only once: the second call with the same key returns false, and the
        // total is then 0.
        Assert.True(recovered.Reset("player:season", new Dictionary<string, ulong>()));
        Assert.False(recovered.Reset("player:season", new Dictionary<string, ulong>()));
        Assert.Equal(0UL, recovered.Total("ROI_TestBody"));

        // With both files broken the constructor throws and leaves the main file as it found it.
        File.WriteAllText(store.FilePath + ".bak", "<broken");
        Assert.Throws<InvalidDataException>(() => new TotemProgressStore(directory, "player"));
        Assert.Equal("<broken", File.ReadAllText(store.FilePath));
        // CommandoBody is rejected, while the ROI_ bodies above are accepted.
        Assert.Throws<System.ArgumentException>(() => store.ObserveNative("CommandoBody", 1));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void SoundPropagationDelaysAndSplitsByDistance()
    {
        // At 10 units there is no delay, at 355 the delay is 1 s, and gain halves at 180.
        Assert.Equal(0f, SoundPropagationMath.Delay(10));
        Assert.Equal(1f, SoundPropagationMath.Delay(355), 4);
        Assert.Equal(0.5f, SoundPropagationMath.Gain(180), 4);
        // A NaN distance yields gain 0 rather than NaN.
        Assert.Equal(0f, SoundPropagationMath.Gain(float.NaN));
        // At 200 the mix is all overhead; at 400 the three weights still sum to 1, shared between
        // overhead and distant.
        var (close, overhead, distant) = SoundPropagationMath.Weights(200);
        Assert.Equal((0f, 1f, 0f), (close, overhead, distant));
        (close, overhead, distant) = SoundPropagationMath.Weights(400);
        Assert.Equal(1f, close + overhead + distant, 4);
        Assert.True(distant > 0f && overhead > 0f);
    }

    [Fact]
    public void FlybyGatePassesOnceUntilRearmed()
    {
        Assert.False(FlightFlybyRules.Eligible(1, true, false, false, true, true, 1f, 20f));
        Assert.False(FlightFlybyRules.Eligible(2, true, false, false, true, true, 0.8f, 20f));
        Assert.True(FlightFlybyRules.Eligible(2, true, false, false, true, true, 0.9f, 12f));
        var gate = new FlybyPassGate();
        // Stepping from x = -5 to 5 at height 1 crosses x = 0 and counts once, at (0, 1, 0);
        // crossing straight back does not count again.
        Assert.False(gate.Step(new Vector3(-5, 1, 0), 0f, true, 100f));
        Assert.True(gate.Step(new Vector3(5, 1, 0), 0.1f, true, 100f));
        Assert.Equal(new Vector3(0, 1, 0), gate.Crossing);
        Assert.False(gate.Step(new Vector3(-5, 1, 0), 0.2f, true, 100f));
        // A pass farther than the radius never counts.
        var wide = new FlybyPassGate();
        wide.Step(new Vector3(-5, 4, 0), 0f, true, 100f);
        Assert.False(wide.Step(new Vector3(5, 4, 0), 0.1f, true, 100f));
        // A teleport-sized jump is rejected.
        var jump = new FlybyPassGate();
        jump.Step(new Vector3(-50, 0, 0), 0f, true, 10f);
        // With 10 as the last argument, 100 units in 0.1 s is refused, where the first gate with
        // 100 accepted 10 units in 0.1 s.
        Assert.False(jump.Step(new Vector3(50, 0, 0), 0.1f, true, 10f));
    }

    [Fact]
    public void JumpHoldFiresOnceAfterTheDelay()
    {
        // Holding 0.2 then 0.1 reaches the 0.3 delay and fires; further holding does not fire
        // again, and release rearms. After a release the first held step does not fire even though
        // its 0.1 exceeds a 0.05 delay; the next one does.
        var gesture = new FlightHoldGesture();
        Assert.False(gesture.Step(true, 0.2f, 0.3f));
        Assert.True(gesture.Step(true, 0.1f, 0.3f));
        Assert.False(gesture.Step(true, 1f, 0.3f));
        Assert.False(gesture.Step(false, 0.1f, 0.3f));
        Assert.False(gesture.Step(true, 0.1f, 0.05f));
        Assert.True(gesture.Step(true, 0.05f, 0.05f));
        gesture.Step(false, 0f, 0.3f);
        // After suppression, even 5 s of holding does not fire until a release.
        gesture.SuppressUntilRelease();
        Assert.False(gesture.Step(true, 5f, 0.3f));
    }

    [Fact]
    public void AltitudeHoldAnchorsAndReleases()
    {
        // The first step anchors at height 10 and returns 0; sitting 0.05 below the anchor returns
        // 0.5 upward.
        var hold = new FlightAltitudeHold();
        Assert.Equal(0f, hold.Step(10f, -3f, 0f, false));
        Assert.True(hold.Anchored);
        Assert.Equal(0.5f, hold.Step(9.95f, -3f, 0f, false), 4);
        Assert.Equal(-0.75f, hold.Step(11f, 0f, 0.5f, false));
        // At 8 with -4 passed in, the hold returns -4 and drops the anchor; with the last flag
        // true it returns the passed 2 unchanged.
        Assert.Equal(-4f, hold.Step(8f, -4f, 0f, false));
        Assert.False(hold.Anchored);
        Assert.Equal(2f, hold.Step(8f, 2f, 0f, true));
        Assert.Equal(1f, hold.Step(8f, 1f, 0.5f, false));
        Assert.False(hold.Anchored);
    }

    [Fact]
    public void CeilingBandAndSphereCap()
    {
        // The box spans y 0 to 100 with a margin of 2 on each axis; the last argument sets a band
        // above the top.
        var margin = new Vector3(2, 2, 2);
        Vector3 min = new(-50, 0, -50), max = new(50, 100, 50);
        // 98 lies within the margin below the top and 130 at the top of the 30 band; 131 is past
        // it.
        Assert.True(FlightCeilingMath.AboveCeiling(new Vector3(0, 98, 0), min, max, margin, 30));
        Assert.True(FlightCeilingMath.AboveCeiling(new Vector3(0, 130, 0), min, max, margin, 30));
        Assert.False(FlightCeilingMath.AboveCeiling(new Vector3(0, 131, 0), min, max, margin, 30));
        // x = 49 is inside the side margin, so 110 does not count there; a band of 0 rejects 110
        // too.
        Assert.False(FlightCeilingMath.AboveCeiling(new Vector3(49, 110, 0), min, max, margin, 30));
        Assert.False(FlightCeilingMath.AboveCeiling(new Vector3(0, 110, 0), min, max, margin, 0));
        // Fully inside needs the margin clear: y 50 passes, y 98 does not.
        Assert.True(FlightCeilingMath.FullyInside(new Vector3(0, 50, 0), min, max, margin));
        Assert.False(FlightCeilingMath.FullyInside(new Vector3(0, 98, 0), min, max, margin));
        // (6, 9, 0) is about 10.8 from the centre, past radius 10 but within 10 + 5; (6, 14, 0) is
        // about 15.2, beyond it. (9, 0, 0) leaves less than the margin of 2 to radius 10.
        Assert.True(FlightCeilingMath.AboveSphereCeiling(new Vector3(6, 9, 0), Vector3.Zero, 10, Vector3.Zero, 5));
        Assert.False(FlightCeilingMath.AboveSphereCeiling(new Vector3(6, 14, 0), Vector3.Zero, 10, Vector3.Zero, 5));
        Assert.False(FlightCeilingMath.FullyInsideSphere(new Vector3(9, 0, 0), Vector3.Zero, 10, margin));
    }

    [Fact]
    public void GrabContactWindowAndPlausibility()
    {
        // The window opens above 0.05, since 0.06 passes, and still holds at 1.2; NaN lies outside
        // it.
        Assert.False(GrabContactRules.Window(0.05f));
        Assert.True(GrabContactRules.Window(0.06f) && GrabContactRules.Window(1.2f));
        Assert.False(GrabContactRules.Window(float.NaN));
        Assert.True(GrabContactRules.Missed(0, 1.2f));
        Assert.False(GrabContactRules.Missed(1, 2f));
        var start = Vector3.Zero;
        // From the same start, moving from 20 to 25 is plausible while 20 to 34 is not; neither is
        // a contact staying at 26, nor one at the start with 0.01.
        Assert.True(GrabContactRules.Plausible(new Vector3(20, 0, 0), new Vector3(25, 0, 0), start, 0.3f, 42f));
        Assert.False(GrabContactRules.Plausible(new Vector3(20, 0, 0), new Vector3(34, 0, 0), start, 0.3f, 42f));
        Assert.False(GrabContactRules.Plausible(new Vector3(26, 0, 0), new Vector3(26, 0, 0), start, 0.3f, 42f));
        Assert.False(GrabContactRules.Plausible(Vector3.Zero, Vector3.Zero, start, 0.01f, 42f));
    }
}
