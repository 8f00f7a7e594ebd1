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
        public string displayNameToken = "";
        public string descriptionToken = "";
        public Color primaryColor = Color.white;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
        string cachedName_;

        // The game keeps the name the def had when registered.
        public string cachedName { get => cachedName_ ?? name; set => cachedName_ = value; }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs_ = Array.Empty<GameObject>();
        static readonly Dictionary<string, BodyIndex> nameToIndex = new();

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs_;
        public static int bodyCount => bodyPrefabs_.Length;
        public static event Action onBodyCatalogChanged;

        // Stand-in setter (the game builds it from the content packs): index = position in the array.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs_ = newBodyPrefabs != null ? (GameObject[])newBodyPrefabs.Clone() : Array.Empty<GameObject>();
            nameToIndex.Clear();
            for (var i = 0; i < bodyPrefabs_.Length; i++)
            {
                var prefab = bodyPrefabs_[i];
                if (!prefab) continue;
                var body = prefab.GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
                if (!nameToIndex.ContainsKey(prefab.name)) nameToIndex[prefab.name] = (BodyIndex)i;
            }
            Stats.PerBodyStatDef.RegisterBodies();
            onBodyCatalogChanged?.Invoke();
        }

        static bool Valid(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs_.Length;

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => Valid(bodyIndex) ? bodyPrefabs_[(int)bodyIndex] : null;

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName) =>
            bodyName != null && nameToIndex.TryGetValue(bodyName, out var index) ? index : BodyIndex.None;

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            var body = bodyObject.GetComponent<CharacterBody>();
            return body ? FindBodyIndex(body) : BodyIndex.None;
        }

        public static BodyIndex FindBodyIndex(CharacterBody characterBody) => characterBody ? characterBody.bodyIndex : BodyIndex.None;

    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();

        public static event Action onSurvivorCatalogChanged;

        // Stand-in setter (the game builds it from the content packs): index = position in the array.
        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs)
        {
            survivorDefs = newSurvivorDefs != null ? (SurvivorDef[])newSurvivorDefs.Clone() : Array.Empty<SurvivorDef>();
            for (var i = 0; i < survivorDefs.Length; i++)
            {
                var def = survivorDefs[i];
                if (!def) continue;
                def.survivorIndex = (SurvivorIndex)i;
                def.cachedName = def.name;
            }
            onSurvivorCatalogChanged?.Invoke();
        }
    }
}
