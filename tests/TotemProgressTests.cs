/*
 * Tests the persistent per-body kill totals behind totems, the levels earned from them, and how
 * equipped levels reach the host as buff stacks. Begin adds a test body, buff, mastery target and
 * totem to the shared catalogs and registry only once, and resets the goal each time. SignIn seeds
 * a profile's native per-body stat, and Kill applies kills through a delta stat sheet, as a run
 * does. The save store writes a main file and a .bak copy on a background task, so the tests poll
 * the disk. Further tests cover recovery from damaged copies, one-shot resets by label, and the
 * host rejecting level messages that are foreign, out of range or stale.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RiskOfInvincible.Totems;
using RoR2;
using RoR2.Networking;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfInvincible.Tests;

public class TotemProgressTests
{
    const string Body = "ROI_TotemTestBody";
    /// <summary>
    /// The message id used both by Pref messages sent to the host and by the filter that picks sent
    /// messages out of the client's traffic.
    /// </summary>
    const short Msg = 0x6D31;
    /// <summary>
    /// The config lives under the test root, so each run starts from the default goal.
    /// </summary>
    static readonly ConfigFile Cfg = new(Path.Combine(TestHost.Root, "totem.cfg"), true);
    static readonly ConfigEntry<int> Goal = Cfg.Bind("Totem Progression", "TotemTestMasteryKills", 15000);
    static readonly BuffDef Buff = MakeBuff();
    /// <summary>
    /// A single shared totem, because the registry keeps it across tests once Begin has registered
    /// it.
    /// </summary>
    static readonly Totem It = new();

    // The survivor's part: its totem, keyed by its body, with equip state kept here.
    sealed class Totem : TotemEntry
    {
        readonly HashSet<UserProfile> on = new();
        public override string Name => "Test Totem";
        public override string CharacterName => "Test";
        public override string BodyName => Body;
        public override string MasteryName => "Mastery";
        public override string MasteryDescription => "";
        public override ConfigEntry<int> MasteryKills => Goal;
        public override Texture2D Artwork => null;
        public override BuffDef LevelBuff => Buff;
        /// <summary>
        /// Level is derived from saved kills and the goal. With the 15000 goal, 55 kills give level
        /// 1 and 15000 give level 50.
        /// </summary>
        public override int Level(UserProfile profile) => EarnedLevel(profile);
        /// <summary>
        /// The kill total comes from the plug-in's persistent store, not from the game's stat
        /// sheet, so it survives restarts.
        /// </summary>
        public override ulong Kills(UserProfile profile) => PersistentTotemProgress.Kills(profile, Body);
        public override bool Equipped(UserProfile profile) => on.Contains(profile);
        public override void SetEquipped(UserProfile profile, bool equipped) { if (equipped) on.Add(profile); else on.Remove(profile); }
        public override string PrimaryBonus(int level) => "";
        public override string SecondaryBonus(int level) => "";
        public override string UpgradeText(int level) => "";
    }

    /// <summary>
    /// Writes the fields in the order the host reads them: network user id, body name, level byte.
    /// The client check below reads them back in the same order.
    /// </summary>
    sealed class Pref(NetworkInstanceId user, string body, byte level) : MessageBase
    {
        public override void Serialize(NetworkWriter writer) { writer.Write(user); writer.Write(body); writer.Write(level); }
    }

    static BuffDef MakeBuff()
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = "ROI_TotemTestLevel";
        buff.canStack = true;
        return buff;
    }

    // Content is collected once per process: the survivor's body and buff join the catalogs there.
    static RiskOfInvinciblePlugin Begin()
    {
        var plugin = TestHost.Start();
        // Catalogs persist across tests because content loads once, so the body and buff are added
        // only on the first call.
        if (BodyCatalog.FindBodyIndex(Body) < 0)
        {
            var prefab = HostStandIn.SpawnBody(Body, Vector3.zero, TeamIndex.Player).gameObject.InstantiateClone(Body, false);
            BodyCatalog.SetBodyPrefabs(BodyCatalog.allBodyPrefabs.Append(prefab).ToArray());
        }
        if (Buff.buffIndex < 0) BuffCatalog.SetBuffDefs(BuffCatalog.buffDefsReadOnly.Append(Buff).ToArray());
        // The registry also outlives plug-in restarts, so the mastery target and totem are
        // registered once.
        if (!TotemRegistry.TryGet(Body, out _))
        {
            TotemProgressRules.RegisterMasteryTarget(Body, 1000);
            TotemRegistry.Register(It);
        }
        // KillsRaiseTheLevelAndLegacyGoalsMigrateOnce changes the goal, so every test resets it.
        Goal.Value = 15000;
        return plugin;
    }

    static LocalUser SignIn(string name, ulong native = 0)
    {
        // The file name keys the store file. canSave lets the profile be treated as a saving
        // profile.
        var profile = new UserProfile { fileName = name + ".xml", canSave = true };
        // Seeds the game's own per-body kill count, called "native" in the saved file.
        profile.statSheet.PushStatValue(Def, native);
        return LocalUserManager.AddUser(profile);
    }

    static StatDef Def => PerBodyStatDef.killsAs.FindStatDef(Body);

    static void Kill(UserProfile profile, ulong kills)
    {
        // Going through ApplyDeltaStatSheet, with both the per-body and total kill counts, is what
        // the plug-in's stat hook counts.
        var delta = StatSheet.New();
        delta.PushStatValue(Def, kills);
        delta.PushStatValue(StatDef.totalKills, kills);
        profile.ApplyDeltaStatSheet(delta);
    }

    static string Saved(string profile) =>
        TotemProgressStore.PathFor(Path.Combine(TestHost.DataRoot, "Progression", "Totems"), profile);

    // The store is written on a background task: waits until both copies hold the text.
    static string WaitSaved(string profile, string text)
    {
        var path = Saved(profile);
        // Waits up to 100 × 50 ms, about 5 seconds, for both the main file and its .bak copy to
        // contain the text. The asserts below then require the two copies to be identical.
        for (var i = 0; i < 100 && !new[] { path, path + ".bak" }.All(p => File.Exists(p) && File.ReadAllText(p).Contains(text)); i++)
            Thread.Sleep(50);
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bak"));
        Assert.Contains(text, File.ReadAllText(path));
        return File.ReadAllText(path);
    }

    static CharacterBody Spawn(NetworkUser user)
    {
        // The body is spawned with a master, and pointing the network user at that master lets the
        // host find the body to buff.
        var body = HostStandIn.SpawnBody(Body, Vector3.zero, TeamIndex.Player, true, true);
        user.masterObject = body.masterObject;
        return body;
    }

    [Fact]
    public void StatHookKillsAreSavedAndReadBackAfterRestart()
    {
        var plugin = Begin();
        var profile = SignIn("keep", 40).userProfile;
        Engine.Step();
        // Pushing straight to the sheet raises native but not the total. The 40 seeded plus 60
        // through the hook give 100, while native climbs 40+5+60 = 105.
        profile.statSheet.PushStatValue(Def, 5ul);
        Kill(profile, 60);
        Assert.Equal(100ul, It.Kills(profile));

        // Run end flushes at once; the two-second poll saves what changed outside the hook.
        profile.statSheet.PushStatValue(Def, 5ul);
        // Starting a run and destroying it triggers the immediate end-of-run flush. Native is 110
        // by then after the second direct push of 5.
        var run = new GameObject("Run").AddComponent<Run>();
        Engine.Step();
        Object.Destroy(run.gameObject);
        Engine.Step();
        Assert.Contains("total=\"100\" native=\"110\"", WaitSaved("keep", "native=\"110\""));
        profile.statSheet.PushStatValue(Def, 5ul);
        // With no run ending, the two-second poll still saves the change made outside the hook:
        // native becomes 115 while the total stays at 100.
        Engine.Run(2f);
        WaitSaved("keep", "native=\"115\"");

        TestHost.Stop(plugin);
        plugin = Begin();
        // Signing in again with native equal to the saved value adds nothing, so the total read
        // back is still 100.
        profile = SignIn("keep", 115).userProfile;
        Assert.Equal(100ul, It.Kills(profile));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void KillsRaiseTheLevelAndLegacyGoalsMigrateOnce()
    {
        var plugin = Begin();
        var profile = SignIn("level").userProfile;
        Kill(profile, 54);
        // 54 kills are one short of level 1 at 55. One more reaches it, and 55 + 14944 = 14999 is
        // one short of level 50 at the 15000 goal.
        Assert.Equal(0, It.EarnedLevel(profile));
        Kill(profile, 1);
        Assert.Equal(1, It.EarnedLevel(profile));
        Kill(profile, 14944);
        Assert.Equal(49, It.EarnedLevel(profile));
        Kill(profile, 1);
        Assert.Equal(50, It.EarnedLevel(profile));

        Goal.Value = 30000;
        // The first migration rewrites the 30000 goal to 3000. Running it again leaves a 30000
        // goal alone, so the step happens only once.
        TotemMasteryTargets.Migrate(Cfg, Goal);
        Assert.Equal(3000, Goal.Value);
        Goal.Value = 30000;
        TotemMasteryTargets.Migrate(Cfg, Goal);
        Assert.Equal(30000, Goal.Value);
        // With the goal at 30000, the same 15000 kills now earn level 34.
        Assert.Equal(34, It.EarnedLevel(profile));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void EquippedLevelsReachTheHostOnlyWhenChanged()
    {
        var plugin = Begin();
        var applied = 0;
        System.Action count = () => applied++;
        TotemSynchronization.ServerLevelsApplied += count;
        var local = SignIn("sync");
        Kill(local.userProfile, 120);
        It.SetEquipped(local.userProfile, true);
        // The host's own player has 120 kills, which is level 2, so the equipped totem gives its
        // body two buff stacks within a few polls.
        var host = Spawn(NetworkUser.CreateStandIn(local));
        Engine.Run(0.3f);
        Assert.Equal(2, host.GetBuffCount(Buff));
        Assert.True(applied > 0);
        TotemSynchronization.ServerLevelsApplied -= count;
        It.SetEquipped(local.userProfile, false);
        Engine.Run(0.3f);
        Assert.Equal(0, host.GetBuffCount(Buff));

        var conn = NetworkServer.AddLoopbackClient();
        var remote = NetworkUser.CreateStandIn(null, conn);
        var body = Spawn(remote);
        // The loopback connection owns this user, so its level message is applied as soon as it is
        // sent, and it is still there after the host has polled.
        conn.Send(Msg, new Pref(remote.netId, Body, 7));
        Assert.Equal(7, body.GetBuffCount(Buff));
        Engine.Run(0.3f);
        Assert.Equal(7, body.GetBuffCount(Buff));

        // This process as a client of another host: its player's level goes out once per change.
        var mine = SignIn("client");
        Kill(mine.userProfile, 55);
        It.SetEquipped(mine.userProfile, true);
        var link = NetworkServer.AddLoopbackClient();
        var player = NetworkUser.CreateStandIn(mine, link);
        // From here this process acts as a client. Equipping and then unequipping with 55 kills,
        // which is level 1, should send exactly two messages carrying 1 and 0, even though a
        // second of polling passes after each change.
        NetworkManagerSystem.StartClientStandIn(link);
        Engine.Run(1f);
        It.SetEquipped(mine.userProfile, false);
        Engine.Run(1f);
        // Each sent message starts with a nonzero length and the message id, followed by Pref's
        // fields. Only this player's messages for this body are kept.
        var sent = link.sentMessages.Select(bytes => new NetworkReader(bytes))
            .Where(r => r.ReadUInt16() > 0 && r.ReadInt16() == Msg && r.ReadNetworkId() == player.netId && r.ReadString() == Body)
            .Select(r => (int)r.ReadByte());
        Assert.Equal(new[] { 1, 0 }, sent);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void DamagedCopiesAreRecoveredOrKeptAndResetsRunOncePerLabel()
    {
        var plugin = Begin();
        Kill(SignIn("mend").userProfile, 70);
        TestHost.Stop(plugin);
        var path = Saved("mend");
        // Only the main copy is damaged, so loading restores the 70 kills from .bak, logs
        // "Recovered", and rewrites the main file.
        File.WriteAllText(path, "<broken");
        plugin = Begin();
        Assert.Equal(70ul, It.Kills(SignIn("mend").userProfile));
        TestHost.Stop(plugin);
        Assert.Contains("total=\"70\"", File.ReadAllText(path));
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("Recovered"));

        File.WriteAllText(path, "<broken");
        // With both copies unreadable, the profile starts from zero and counts new kills. The
        // damaged files are left exactly as they were, even after the poll and shutdown, and a
        // load failure is logged.
        File.WriteAllText(path + ".bak", "junk");
        plugin = Begin();
        var profile = SignIn("mend").userProfile;
        Kill(profile, 3);
        Engine.Run(2.5f);
        Assert.Equal(3ul, It.Kills(profile));
        TestHost.Stop(plugin);
        Assert.Equal(("<broken", "junk"), (File.ReadAllText(path), File.ReadAllText(path + ".bak")));
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("could not be loaded"));

        plugin = Begin();
        profile = SignIn("wipe").userProfile;
        Kill(profile, 70);
        var reset = plugin.Config.Bind("Totem Persistence", "ResetRequest", "");
        // A request whose action is not a wipe does nothing, so the 70 kills stay.
        reset.Value = "other:one";
        Engine.Step();
        Assert.Equal(70ul, It.Kills(profile));
        // Surrounding spaces and letter case are ignored. The wipe runs on the next poll, and
        // later kills count normally because the label "one" is not applied twice.
        reset.Value = " WIPE:one ";
        Engine.Run(2.1f);
        Assert.Equal(0ul, It.Kills(profile));
        Kill(profile, 5);
        Engine.Run(2.1f);
        Assert.Equal(5ul, It.Kills(profile));
        TestHost.Stop(plugin);
        plugin = Begin();
        // After a restart with the same label still in the config and native at 70+5 = 75, the
        // wipe is not run again, so the 5 later kills remain.
        profile = SignIn("wipe", 75).userProfile;
        Engine.Run(2.1f);
        Assert.Equal(5ul, It.Kills(profile));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void HostDropsForeignOrOutOfRangeLevelsAndDepartedUsers()
    {
        var plugin = Begin();
        var conn = NetworkServer.AddLoopbackClient();
        var other = NetworkServer.AddLoopbackClient();
        var user = NetworkUser.CreateStandIn(null, conn);
        var body = Spawn(user);
        conn.Send(Msg, new Pref(user.netId, Body, 7));
        // A level for this user sent over a connection that does not own it is ignored. So is 51,
        // which is above the top level of 50, so the count stays 7 until 50 is accepted.
        other.Send(Msg, new Pref(user.netId, Body, 9));
        conn.Send(Msg, new Pref(user.netId, Body, 51));
        Assert.Equal(7, body.GetBuffCount(Buff));
        conn.Send(Msg, new Pref(user.netId, Body, 50));
        Assert.Equal(50, body.GetBuffCount(Buff));
        // Deactivating and reactivating the network user counts as a departure. The host drops the
        // level it held for the user, and the buff is cleared on the next poll.
        user.gameObject.SetActive(false);
        user.gameObject.SetActive(true);
        Engine.Run(0.3f);
        Assert.Equal(0, body.GetBuffCount(Buff));
        TestHost.Stop(plugin);
    }
}
