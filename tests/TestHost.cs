/*
 * Gives every test an isolated, freshly started environment. A module initializer points per-user
 * data and the BepInEx root at a per-process temp folder before any test runs. Start clears
 * whatever the last test left behind, loads the plug-in through Chainloader, optionally starts a
 * host, and loads content only on the first call, because contentLoaded is shared for the whole
 * process. Stop destroys the plug-in and steps once so that its teardown has run before the test
 * asserts anything. Because of this shared state, the assembly attribute turns off parallel test
 * runs. Png builds small image files for tests that need texture data on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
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
    /// <summary>
    /// A new GUID for each process keeps saved progress and config from one test run out of the
    /// next.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "roi-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is where the plug-in's per-user files land once XDG_DATA_HOME is redirected. The totem
    /// tests read their save files under it.
    /// </summary>
    public static string DataRoot => Path.Combine(Root, "data", "RiskOfInvincible");
    static bool contentLoaded;

    /// <summary>
    /// The module initializer runs when the test assembly loads, before any test or static field
    /// touches paths.
    /// </summary>
    [ModuleInitializer]
    internal static void PointPerUserDataAtTemp()
    {
        // LocalApplicationData resolves only to a folder that exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        // Config files written by the plug-in go under the temp root instead of a real install.
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
    }

    public static RiskOfInvinciblePlugin Start(bool host = true)
    {
        // A plug-in from the previous test may still exist. DestroyImmediate removes it now,
        // whereas Destroy would wait for the frame to end.
        foreach (var leftover in UnityEngine.Object.FindObjectsOfType<RiskOfInvinciblePlugin>())
            UnityEngine.Object.DestroyImmediate(leftover.gameObject);
        // The host is stopped first so that the start below always begins from a clean server.
        if (NetworkServer.active) NetworkManagerSystem.StopHostStandIn();
        Engine.Reset(keepPersistent: true);
        AkSoundEngine.ResetStandIn();
        LocalUserManager.ClearUsers();
        Input.HeldKeys.Clear();
        // Loader entries added by a test, such as the lobby scroll plugin, must not carry over
        // into the next one.
        Chainloader.PluginInfos.Clear();
        var plugin = (RiskOfInvinciblePlugin)Chainloader.Load(typeof(RiskOfInvinciblePlugin).Assembly.Location);
        // Start(false) skips the host for tests that need no server.
        if (host) NetworkManagerSystem.StartHostStandIn();
        // Content is loaded once per process, as at game start. Later starts reuse the catalogs,
        // which is why tests add their bodies and buffs only when they are missing.
        if (!contentLoaded) { ContentManager.LoadContent(); contentLoaded = true; }
        return plugin;
    }

    public static void Stop(RiskOfInvinciblePlugin plugin)
    {
        // Destroy is deferred to the end of the frame. The following step runs the plug-in's
        // shutdown before the caller checks that everything was undone.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Step();
    }

    // A small RGBA PNG of one colour, as a run writes its own private textures.
    public static byte[] Png(int w, int h, params byte[] rgba)
    {
        // Each scanline is one filter byte (left at 0) followed by 4 bytes per pixel. For w=2 and
        // h=1 that is 9 bytes: 0, then rgba twice. rgba is expected to hold exactly one pixel.
        var raw = new byte[h * (w * 4 + 1)];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) rgba.CopyTo(raw, y * (w * 4 + 1) + 1 + x * 4);
        // leaveOpen keeps z usable after the using block closes the compressor, which flushes the
        // zlib stream.
        var z = new MemoryStream(); using (var s = new ZLibStream(z, CompressionLevel.Fastest, true)) s.Write(raw);
        var o = new MemoryStream(); o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Reverses BitConverter's bytes so that chunk lengths and header sizes are written
        // big-endian.
        static byte[] BE(int v) { var b = BitConverter.GetBytes(v); Array.Reverse(b); return b; }
        void Chunk(string type, byte[] d)
        {
            // The checksum covers the chunk type and data but not the length. It is the standard
            // CRC-32: start from all ones, shift each byte in bit by bit with the reflected
            // polynomial, and invert at the end.
            var c = System.Text.Encoding.ASCII.GetBytes(type).Concat(d).ToArray(); uint crc = ~0u;
            foreach (var b in c) { crc ^= b; for (int k = 0; k < 8; k++) crc = crc >> 1 ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            o.Write(BE(d.Length)); o.Write(c); o.Write(BE((int)~crc));
        }
        // The IHDR data is width, height, then 8-bit depth, RGBA colour type, and default
        // compression, filter and interlace. IDAT carries the compressed rows, and an empty IEND
        // closes the file.
        Chunk("IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray()); Chunk("IDAT", z.ToArray()); Chunk("IEND", Array.Empty<byte>());
        return o.ToArray();
    }
}
