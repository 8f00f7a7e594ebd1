// Stand-in for the BepInEx chain loader (not BepInEx's code): loads a [BepInPlugin] class onto a manager object and lists loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }
    public BaseUnityPlugin Instance { get; set; }
    public string Location { get; set; }
    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}

public static class Chainloader
{
    static readonly ManualLogSource log = new("BepInEx");
    static GameObject manager;
    // Keyed by GUID; a test may add an entry of its own to stand for another installed plug-in.
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    // An assembly that is already loaded (say, referenced by the host) is used as it is rather than loaded twice.
    public static BaseUnityPlugin Load(string assemblyPath)
    {
        var name = AssemblyName.GetAssemblyName(assemblyPath).FullName;
        return Load(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name) ?? Assembly.LoadFrom(assemblyPath));
    }

    // Loads the assembly's one plug-in class; a plug-in that is already loaded and alive is returned as it is.
    public static BaseUnityPlugin Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)).ToArray();
        if (types.Length != 1) throw new InvalidOperationException($"Expected one [BepInPlugin] class in {assembly.GetName().Name}, found {types.Length}.");
        var metadata = types[0].GetCustomAttribute<BepInPlugin>();
        if (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance) return loaded.Instance;
        if (!manager) manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
        PluginInfos[metadata.GUID] = info;
        log.LogInfo($"Loading [{info}]");
        try { info.Instance = (BaseUnityPlugin)manager.AddComponent(types[0]); }
        catch { PluginInfos.Remove(metadata.GUID); throw; }
        return info.Instance;
    }
}
