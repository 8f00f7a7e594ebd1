// The host's part: loads the built plug-in through the loader stand-in as the game would, starts
// the host, collects the game's content, runs a few seconds of frames, then destroys the
// plug-in's object so that its shutdown runs.
using Console = System.Console;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;

var plugin = Chainloader.Load(typeof(RiskOfInvincible.RiskOfInvinciblePlugin).Assembly.Location);
NetworkManagerSystem.StartHostStandIn();
ContentManager.LoadContent();
foreach (var type in ContentManager.entityStateTypes.Where(t => t.Namespace?.StartsWith("RiskOfInvincible") == true))
    Console.WriteLine($"state {type.Name}: index {(int)EntityStateCatalog.GetStateIndex(type)}");
Console.WriteLine($"buff ROI_GrabPhase: index {(int)BuffCatalog.FindBuffIndex("ROI_GrabPhase")}");
foreach (var name in new[] { "ROI_RushImpact", "ROI_ViltrumiteShockwave", "ROI_CorpseLaunch" })
    Console.WriteLine($"effect {name}: index {(int)EffectCatalog.FindEffectIndex(name)}");
Engine.Run(3f);
UnityEngine.Object.Destroy(plugin.gameObject);
Engine.Step();
int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.Contains("riskofinvincible")));
Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:F2} s of game time; methods still patched by the plug-in: {patched}.");
