/*
 * Checks plugin start-up and shutdown from outside: the asset map that redirects logical data
 * paths into package folders, and the content catalogs, Harmony patches and flight behaviour that
 * exist only while the plugin runs. The map is read when the host starts, so asset-map.json is
 * written beside the plugin assembly first and deleted in a finally block. Shutdown is checked by
 * seeing each registration undone: paths resolve to themselves again, patch owners vanish and a
 * hovering body starts to fall.
 */
using System.IO;
using System.Linq;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Flight;
using RoR2;
using UnityEngine;
using BepInEx.Logging;
using RiskOfInvincible.Core;
using Xunit;

namespace RiskOfInvincible.Tests;

public class PluginTests
{
    /// <summary>
    /// Logical paths are absolute paths under the host's data root; Resolve maps those under a
    /// mount and returns any other path unchanged.
    /// </summary>
    static string Logical(string path) => Path.Combine(TestHost.DataRoot, path);

    [Fact]
    public void AssetMapMountsPrivateFoldersAndRefusesEscapes()
    {
        var packageDirectory = Path.GetDirectoryName(typeof(RiskOfInvinciblePlugin).Assembly.Location);
        var map = Path.Combine(packageDirectory, "asset-map.json");
        try
        {
            // Two mounts, one logical prefix nested inside the other.
            File.WriteAllText(map, """
                {"mounts":[{"logical":"PrivateAudio/Sfx","relative":"packaged/sfx"},
                           {"logical":"PrivateAudio/Sfx/Punch","relative":"packaged/punch"}]}
                """);
            var plugin = TestHost.Start();
            // The longer prefix Sfx/Punch wins over Sfx.
            Assert.Equal(Path.Combine(packageDirectory, "packaged", "punch", "a.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/Punch/a.wav")));
            // A path below a mount keeps its remainder: Sfx/Wind/b.wav lands in packaged/sfx/Wind.
            Assert.Equal(Path.Combine(packageDirectory, "packaged", "sfx", "Wind", "b.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/Wind/b.wav")));
            Assert.Equal(Logical("PrivateAudio/Other/c.wav"), PackAssets.Resolve(Logical("PrivateAudio/Other/c.wav")));
            Assert.Equal("/tmp/elsewhere.wav", PackAssets.Resolve("/tmp/elsewhere.wav"));
            TestHost.Stop(plugin);
            // Stop logs a shutdown line and drops the mounts, so the next Resolve gives the
            // logical path back.
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("shut down"));
            Assert.Equal(Logical("PrivateAudio/Sfx/a.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/a.wav")));

            // A relative path that climbs out of the package, or a logical path with a parent
            // step, makes Start log an InvalidDataException through Unity's log and mount nothing.
            foreach (var bad in new[] { """{"logical":"PrivateAudio/Sfx","relative":"../outside"}""",
                                        """{"logical":"PrivateAudio/../Sfx","relative":"packaged/sfx"}""" })
            {
                File.WriteAllText(map, "{\"mounts\":[" + bad + "]}");
                UnityEngine.Debug.Messages.Clear();
                var refused = TestHost.Start();
                Assert.Contains(UnityEngine.Debug.Messages, line => line.Contains(nameof(InvalidDataException)));
                Assert.Equal(Logical("PrivateAudio/Sfx/a.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/a.wav")));
                TestHost.Stop(refused);
            }
        }
        finally
        {
            File.Delete(map);
            // Clears any mounts left behind so later tests resolve paths unmapped.
            PackAssets.Clear();
        }
    }
}

public class StartTests
{
    /// <summary>
    /// Distinct Harmony owner ids containing riskofinvincible across every patched method; empty
    /// once the plugin has unpatched.
    /// </summary>
    static string[] PluginPatchOwners() => HarmonyLib.Harmony.GetAllPatchedMethods()
        .SelectMany(method => HarmonyLib.Harmony.GetPatchInfo(method).Owners)
        .Where(owner => owner.Contains("riskofinvincible")).Distinct().ToArray();

    [Fact]
    public void StartCollectsContentAndPatchesTheGameUntilShutdown()
    {
        var plugin = TestHost.Start();
        foreach (var state in new[] { typeof(FlightOff), typeof(FlightActive), typeof(CrushingGrasp), typeof(GraspRelease) })
            Assert.NotEqual(EntityStateIndex.Invalid, EntityStateCatalog.GetStateIndex(state));
        Assert.NotEqual(BuffIndex.None, BuffCatalog.FindBuffIndex("ROI_GrabPhase"));
        foreach (var effect in new[] { "ROI_RushImpact", "ROI_ViltrumiteShockwave", "ROI_CorpseLaunch" })
            Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndex(effect));
        // Start patches under five distinct owner ids.
        Assert.Equal(5, PluginPatchOwners().Length);

        // While flying, the flight controller moves the body and the game's own PreMove is skipped:
        // gravity never pulls the hovering body down.
        var body = HostStandIn.SpawnBody("ROI_StartBody", new Vector3(0, 20, 0), TeamIndex.Player);
        FlightSystem.Attach(body.gameObject, new FlightProfile(plugin.Config, "Start", 40, 20, 30, 40, 0, 1));
        Engine.Step();
        var flight = body.GetComponent<FlightController>();
        Assert.True(flight.RequestFlight(true));
        Engine.Run(1f);
        Assert.True(flight.IsFlying);
        // After a second of hovering the body stays within 0.5 of its start height.
        Assert.InRange(body.transform.position.y, 19.5f, 20.5f);

        TestHost.Stop(plugin);
        // Stop removes every patch and ends flight; without flight the body drops more than one
        // unit within half a second.
        Assert.Empty(PluginPatchOwners());
        Assert.False(flight.IsFlying);
        Engine.Run(0.5f);
        Assert.True(body.transform.position.y < 19f);
    }
}
