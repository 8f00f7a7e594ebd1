using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiskOfInvincible.Tests;

// The host's part in the tests: a fresh engine, the plug-in loaded through the loader stand-in.
static class TestHost
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "roi-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataRoot => Path.Combine(Root, "data", "RiskOfInvincible");

    [ModuleInitializer]
    internal static void PointPerUserDataAtTemp()
    {
        // LocalApplicationData resolves only to a folder that exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
    }

    public static RiskOfInvinciblePlugin Start()
    {
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        return (RiskOfInvinciblePlugin)Chainloader.Load(typeof(RiskOfInvinciblePlugin).Assembly.Location);
    }

    public static void Stop(RiskOfInvinciblePlugin plugin)
    {
        UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Step();
    }
}
