using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiskOfInvincible.Tests;

// The host's part in the tests: a fresh scene, the plug-in loaded through the loader stand-in,
// the host started and the game's content collected once per process, as at the game's start.
static class TestHost
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "roi-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataRoot => Path.Combine(Root, "data", "RiskOfInvincible");
    static bool contentLoaded;

    [ModuleInitializer]
    internal static void PointPerUserDataAtTemp()
    {
        // LocalApplicationData resolves only to a folder that exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
    }

    public static RiskOfInvinciblePlugin Start(bool host = true)
    {
        foreach (var leftover in UnityEngine.Object.FindObjectsOfType<RiskOfInvinciblePlugin>())
            UnityEngine.Object.DestroyImmediate(leftover.gameObject);
        if (NetworkServer.active) NetworkManagerSystem.StopHostStandIn();
        Engine.Reset(keepPersistent: true);
        AkSoundEngine.ResetStandIn();
        LocalUserManager.ClearUsers();
        Input.HeldKeys.Clear();
        Chainloader.PluginInfos.Clear();
        var plugin = (RiskOfInvinciblePlugin)Chainloader.Load(typeof(RiskOfInvinciblePlugin).Assembly.Location);
        if (host) NetworkManagerSystem.StartHostStandIn();
        if (!contentLoaded) { ContentManager.LoadContent(); contentLoaded = true; }
        return plugin;
    }

    public static void Stop(RiskOfInvinciblePlugin plugin)
    {
        UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Step();
    }
}
