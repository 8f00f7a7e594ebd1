// Stand-in for the BepInEx loader's plug-in base and attributes (not BepInEx's code): metadata, config, log, paths, input.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Set up before Awake, so the plug-in can bind its config there.
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " derives from BaseUnityPlugin but has no [BepInPlugin] attribute.");
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

public static class Paths
{
    static string root;
    // Defaults to ./BepInEx under the current directory; hosts and tests may point it elsewhere.
    public static string BepInExRootPath { get => root ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); set => root = value; }
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

public interface IInputSystem
{
    bool GetKey(KeyCode key);
}

public static class UnityInput
{
    /// <summary>
    /// This stub always uses Unity's legacy Input manager, whereas BepInEx picks an input backend
    /// to match what the game uses.
    /// </summary>
    public static IInputSystem Current { get; } = new LegacyInput();
    sealed class LegacyInput : IInputSystem
    {
        public bool GetKey(KeyCode key) => Input.GetKey(key);
    }
}
