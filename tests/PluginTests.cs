using System.IO;
using BepInEx.Logging;
using RiskOfInvincible.Core;
using Xunit;

namespace RiskOfInvincible.Tests;

public class PluginTests
{
    static string Logical(string path) => Path.Combine(TestHost.DataRoot, path);

    [Fact]
    public void AssetMapMountsPrivateFoldersAndRefusesEscapes()
    {
        var packageDirectory = Path.GetDirectoryName(typeof(RiskOfInvinciblePlugin).Assembly.Location);
        var map = Path.Combine(packageDirectory, "asset-map.json");
        try
        {
            File.WriteAllText(map, """
                {"mounts":[{"logical":"PrivateAudio/Sfx","relative":"packaged/sfx"},
                           {"logical":"PrivateAudio/Sfx/Punch","relative":"packaged/punch"}]}
                """);
            var plugin = TestHost.Start();
            Assert.Equal(Path.Combine(packageDirectory, "packaged", "punch", "a.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/Punch/a.wav")));
            Assert.Equal(Path.Combine(packageDirectory, "packaged", "sfx", "Wind", "b.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/Wind/b.wav")));
            Assert.Equal(Logical("PrivateAudio/Other/c.wav"), PackAssets.Resolve(Logical("PrivateAudio/Other/c.wav")));
            Assert.Equal("/tmp/elsewhere.wav", PackAssets.Resolve("/tmp/elsewhere.wav"));
            TestHost.Stop(plugin);
            Assert.Contains(ManualLogSource.Lines, line => line.Contains("shut down"));
            Assert.Equal(Logical("PrivateAudio/Sfx/a.wav"), PackAssets.Resolve(Logical("PrivateAudio/Sfx/a.wav")));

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
            PackAssets.Clear();
        }
    }
}
