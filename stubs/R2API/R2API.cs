// Stand-in for R2API's public API as the core uses it (not R2API's code): plugin GUIDs, LanguageAPI
// and PrefabAPI.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class R2API
    {
        public const string PluginGUID = "com.bepis.r2api";
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = R2API.PluginGUID + ".language";
        // Tokens added per language ("" = every language), as R2API keeps them.
        public static readonly Dictionary<string, Dictionary<string, string>> Tokens = new(StringComparer.OrdinalIgnoreCase);

        public static void Add(string key, string value) => Add(key, value, "");
        // Text without a language serves every language that has none of its own; it goes to English,
        // the game's fallback.
        public static void Add(string key, string value, string language)
        {
            if (key == null) return;
            language ??= "";
            if (!Tokens.TryGetValue(language, out var table)) Tokens[language] = table = new Dictionary<string, string>();
            table[key] = value;
            RoR2.Language.SetString(key, value, language.Length == 0 ? null : language);
        }
        public static void Add(Dictionary<string, string> tokenDictionary) { foreach (var p in tokenDictionary) Add(p.Key, p.Value); }
        public static void Add(Dictionary<string, string> tokenDictionary, string language) { foreach (var p in tokenDictionary) Add(p.Key, p.Value, language); }
    }

    public static class PrefabAPI
    {
        public const string PluginGUID = R2API.PluginGUID + ".prefab";
        static GameObject parent;
        public static readonly List<GameObject> NetworkedPrefabs = new();

        // Clones live under one inactive holder, so they stay asleep like prefabs.
        static Transform Holder()
        {
            if (!parent)
            {
                parent = new GameObject("ModdedPrefabsParent");
                parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(parent);
            }
            return parent.transform;
        }

        public static GameObject InstantiateClone(this GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork)
        {
            var clone = UnityEngine.Object.Instantiate(g, Holder(), false);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        /// <summary>
        /// Only adds the prefab to NetworkedPrefabs; unlike R2API, no network asset id is given and
        /// nothing is registered with the networking layer.
        /// </summary>
        public static void RegisterNetworkPrefab(GameObject prefab) { if (prefab && !NetworkedPrefabs.Contains(prefab)) NetworkedPrefabs.Add(prefab); }
    }
}

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class R2APISubmoduleDependency : Attribute
    {
        public string[] SubmoduleNames { get; }
        public R2APISubmoduleDependency(params string[] submoduleName) => SubmoduleNames = submoduleName;
    }

    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
