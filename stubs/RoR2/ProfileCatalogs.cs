// Stand-in for the game's body and survivor catalogs (RoR2; not the game's code): indices are assigned when the
// host (ContentManager.LoadContent) hands over the loaded prefabs and survivor defs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public enum SurvivorIndex { None = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken = "";
        public string descriptionToken = "";
        public string outroFlavorToken = "";
        public string mainEndingEscapeFailureFlavorToken = "";
        public Color primaryColor = Color.white;
        public float desiredSortPosition;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
        string cachedName_;

        // The game keeps the name the def had when registered.
        public string cachedName { get => cachedName_ ?? name; set => cachedName_ = value; }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs_ = Array.Empty<GameObject>();
        static CharacterBody[] bodyComponents = Array.Empty<CharacterBody>();
        static readonly Dictionary<string, BodyIndex> nameToIndex = new();

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs_;
        public static IEnumerable<CharacterBody> allBodyPrefabBodyBodyComponents => bodyComponents;
        public static int bodyCount => bodyPrefabs_.Length;
        public static event Action onBodyCatalogChanged;

        // Stand-in setter (the game builds it from the content packs): index = position in the array.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs_ = newBodyPrefabs != null ? (GameObject[])newBodyPrefabs.Clone() : Array.Empty<GameObject>();
            bodyComponents = new CharacterBody[bodyPrefabs_.Length];
            nameToIndex.Clear();
            for (var i = 0; i < bodyPrefabs_.Length; i++)
            {
                var prefab = bodyPrefabs_[i];
                if (!prefab) continue;
                var body = prefab.GetComponent<CharacterBody>();
                bodyComponents[i] = body;
                if (body) body.bodyIndex = (BodyIndex)i;
                if (!nameToIndex.ContainsKey(prefab.name)) nameToIndex[prefab.name] = (BodyIndex)i;
            }
            Stats.PerBodyStatDef.RegisterBodies();
            onBodyCatalogChanged?.Invoke();
        }

        static bool Valid(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs_.Length;

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => Valid(bodyIndex) ? bodyPrefabs_[(int)bodyIndex] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) => Valid(bodyIndex) ? bodyComponents[(int)bodyIndex] : null;

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName) =>
            bodyName != null && nameToIndex.TryGetValue(bodyName, out var index) ? index : BodyIndex.None;

        public static BodyIndex FindBodyIndexCaseInsensitive(string bodyName)
        {
            if (bodyName == null) return BodyIndex.None;
            foreach (var pair in nameToIndex) if (string.Equals(pair.Key, bodyName, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return BodyIndex.None;
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            var body = bodyObject.GetComponent<CharacterBody>();
            return body ? FindBodyIndex(body) : BodyIndex.None;
        }

        public static BodyIndex FindBodyIndex(CharacterBody characterBody) => characterBody ? characterBody.bodyIndex : BodyIndex.None;

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static GameObject FindBodyPrefab(CharacterBody characterBody) => GetBodyPrefab(FindBodyIndex(characterBody));
        public static GameObject FindBodyPrefab(GameObject characterBodyObject) => GetBodyPrefab(FindBodyIndex(characterBodyObject));
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        static readonly Dictionary<BodyIndex, SurvivorIndex> bodyToSurvivor = new();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs
        {
            get
            {
                var ordered = (SurvivorDef[])survivorDefs.Clone();
                Array.Sort(ordered, (a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
                return ordered;
            }
        }
        public static int survivorCount => survivorDefs.Length;
        public static int endingSurvivorIndex => survivorDefs.Length;
        public static event Action onSurvivorCatalogChanged;

        // Stand-in setter (the game builds it from the content packs): index = position in the array.
        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs)
        {
            survivorDefs = newSurvivorDefs != null ? (SurvivorDef[])newSurvivorDefs.Clone() : Array.Empty<SurvivorDef>();
            bodyToSurvivor.Clear();
            for (var i = 0; i < survivorDefs.Length; i++)
            {
                var def = survivorDefs[i];
                if (!def) continue;
                def.survivorIndex = (SurvivorIndex)i;
                def.cachedName = def.name;
                var bodyIndex = BodyCatalog.FindBodyIndex(def.bodyPrefab);
                if (bodyIndex != BodyIndex.None && !bodyToSurvivor.ContainsKey(bodyIndex)) bodyToSurvivor[bodyIndex] = (SurvivorIndex)i;
            }
            onSurvivorCatalogChanged?.Invoke();
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) =>
            (int)survivorIndex >= 0 && (int)survivorIndex < survivorDefs.Length ? survivorDefs[(int)survivorIndex] : null;

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            if (bodyToSurvivor.TryGetValue(bodyIndex, out var index)) return index;
            // Bodies registered after the survivors: match by prefab.
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            for (var i = 0; i < survivorDefs.Length; i++)
                if (prefab && survivorDefs[i] && survivorDefs[i].bodyPrefab == prefab) return (SurvivorIndex)i;
            return SurvivorIndex.None;
        }

        public static BodyIndex GetBodyIndexFromSurvivorIndex(SurvivorIndex survivorIndex)
        {
            var def = GetSurvivorDef(survivorIndex);
            return def ? BodyCatalog.FindBodyIndex(def.bodyPrefab) : BodyIndex.None;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject characterBodyObject)
        {
            if (!characterBodyObject) return null;
            foreach (var def in survivorDefs) if (def && def.bodyPrefab == characterBodyObject) return def;
            return GetSurvivorDef(GetSurvivorIndexFromBodyIndex(BodyCatalog.FindBodyIndex(characterBodyObject)));
        }

        public static SurvivorDef FindSurvivorDef(string survivorName)
        {
            foreach (var def in survivorDefs) if (def && def.cachedName == survivorName) return def;
            return null;
        }

        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            var def = FindSurvivorDef(survivorName);
            return def ? def.survivorIndex : SurvivorIndex.None;
        }
    }
}
