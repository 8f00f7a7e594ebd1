// The host's part: loads the built plug-in through the loader stand-in as the game would,
// runs a few seconds of frames, then destroys the plug-in's object so that its shutdown runs.
using System;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

var plugin = Chainloader.Load(typeof(RiskOfInvincible.RiskOfInvinciblePlugin).Assembly.Location);
Engine.Run(3f);
UnityEngine.Object.Destroy(plugin.gameObject);
Engine.Step();
Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:F2} s of game time; {ManualLogSource.Lines.Length} log lines.");
