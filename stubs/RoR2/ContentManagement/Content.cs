// Stand-in for the game's content management (not the game's code): content packs, their providers and
// the content manager that collects them and hands their entries to the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly Func<TAsset, string> nameProvider;
        readonly List<TAsset> assets = new();

        public NamedAssetCollection(Func<TAsset, string> nameProvider) { this.nameProvider = nameProvider; }

        public int Length => assets.Count;
        public int Count => assets.Count;
        public TAsset this[int i] => assets[i];

        public void Add(TAsset[] newAssets)
        {
            foreach (var asset in newAssets ?? Array.Empty<TAsset>())
            {
                if (asset == null || asset is UnityEngine.Object o && !o) throw new ArgumentException("Cannot add a null asset to a content pack.");
                var name = nameProvider(asset);
                if (assets.Contains(asset)) throw new ArgumentException("Asset " + name + " is already in this collection.");
                if (assets.Any(a => nameProvider(a) == name)) throw new ArgumentException("An asset named " + name + " is already in this collection.");
                assets.Add(asset);
            }
        }

        public void CopyFrom(NamedAssetCollection<TAsset> other) { assets.Clear(); assets.AddRange(other.assets); }
        public TAsset Find(string assetName) => assets.FirstOrDefault(a => nameProvider(a) == assetName);
        public bool Contains(TAsset asset) => assets.Contains(asset);
        public TAsset[] ToArray() => assets.ToArray();
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        static string ObjectName(UnityEngine.Object o) => o ? o.name : "";
        static string GameObjectName(GameObject o) => o ? o.name : "";
        static string TypeName(Type t) => t?.FullName ?? "";

        public string identifier = "";
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new(GameObjectName);
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new(GameObjectName);
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new(GameObjectName);
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new(GameObjectName);
        public readonly NamedAssetCollection<SkillDef> skillDefs = new(ObjectName);
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new(ObjectName);
        public readonly NamedAssetCollection<ItemDef> itemDefs = new(ObjectName);
        public readonly NamedAssetCollection<BuffDef> buffDefs = new(ObjectName);
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new(ObjectName);
        public readonly NamedAssetCollection<GameEndingDef> gameEndingDefs = new(ObjectName);
        public readonly NamedAssetCollection<EffectDef> effectDefs = new(e => e?.prefabName ?? "");
        public readonly NamedAssetCollection<Type> entityStateTypes = new(TypeName);
    }

    public readonly struct ReadOnlyContentPack
    {
        readonly ContentPack src;
        public ReadOnlyContentPack(ContentPack contentPackToWrap) { src = contentPackToWrap; }
        public string identifier => src?.identifier;
        public IReadOnlyList<GameObject> bodyPrefabs => src.bodyPrefabs.ToArray();
        public IReadOnlyList<GameObject> masterPrefabs => src.masterPrefabs.ToArray();
        public IReadOnlyList<GameObject> projectilePrefabs => src.projectilePrefabs.ToArray();
        public IReadOnlyList<GameObject> networkedObjectPrefabs => src.networkedObjectPrefabs.ToArray();
        public IReadOnlyList<SkillDef> skillDefs => src.skillDefs.ToArray();
        public IReadOnlyList<SkillFamily> skillFamilies => src.skillFamilies.ToArray();
        public IReadOnlyList<ItemDef> itemDefs => src.itemDefs.ToArray();
        public IReadOnlyList<BuffDef> buffDefs => src.buffDefs.ToArray();
        public IReadOnlyList<SurvivorDef> survivorDefs => src.survivorDefs.ToArray();
        public IReadOnlyList<GameEndingDef> gameEndingDefs => src.gameEndingDefs.ToArray();
        public IReadOnlyList<EffectDef> effectDefs => src.effectDefs.ToArray();
        public IReadOnlyList<Type> entityStateTypes => src.entityStateTypes.ToArray();
        public static implicit operator ReadOnlyContentPack(ContentPack contentPack) => new(contentPack);
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        public readonly IProgress<float> progressReceiver;
        public LoadStaticContentAsyncArgs(IProgress<float> progressReceiver) { this.progressReceiver = progressReceiver; }
    }

    public class GetContentPackAsyncArgs
    {
        public readonly IProgress<float> progressReceiver;
        public readonly ContentPack output;
        public readonly int retriesRemaining;
        public GetContentPackAsyncArgs(IProgress<float> progressReceiver, ContentPack output, int retriesRemaining = 0)
        { this.progressReceiver = progressReceiver; this.output = output; this.retriesRemaining = retriesRemaining; }
    }

    public class FinalizeAsyncArgs
    {
        public readonly IProgress<float> progressReceiver;
        public readonly ReadOnlyContentPack[] peerLoadInfos;
        public readonly ReadOnlyContentPack finalContentPack;
        public FinalizeAsyncArgs(IProgress<float> progressReceiver, ReadOnlyContentPack[] peerLoadInfos, ReadOnlyContentPack finalContentPack)
        { this.progressReceiver = progressReceiver; this.peerLoadInfos = peerLoadInfos; this.finalContentPack = finalContentPack; }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static event Action<ReadOnlyContentPack[]> onContentPacksAssigned;

        static ContentPack[] packs = Array.Empty<ContentPack>();
        public static ReadOnlyContentPack[] allLoadedContentPacks => packs.Select(p => new ReadOnlyContentPack(p)).ToArray();
        public static GameObject[] bodyPrefabs { get; private set; } = Array.Empty<GameObject>();
        public static GameObject[] masterPrefabs { get; private set; } = Array.Empty<GameObject>();
        public static GameObject[] projectilePrefabs { get; private set; } = Array.Empty<GameObject>();
        public static GameObject[] networkedObjectPrefabs { get; private set; } = Array.Empty<GameObject>();
        public static SkillDef[] skillDefs { get; private set; } = Array.Empty<SkillDef>();
        public static SkillFamily[] skillFamilies { get; private set; } = Array.Empty<SkillFamily>();
        public static ItemDef[] itemDefs { get; private set; } = Array.Empty<ItemDef>();
        public static BuffDef[] buffDefs { get; private set; } = Array.Empty<BuffDef>();
        public static SurvivorDef[] survivorDefs { get; private set; } = Array.Empty<SurvivorDef>();
        public static GameEndingDef[] gameEndingDefs { get; private set; } = Array.Empty<GameEndingDef>();
        public static EffectDef[] effectDefs { get; private set; } = Array.Empty<EffectDef>();
        public static Type[] entityStateTypes { get; private set; } = Array.Empty<Type>();

        // Not in the game: the host's one call that does the game's content loading at start.
        // Raises collectContentPackProviders, runs each provider's three steps to completion, then
        // hands the collected entries (the game's own content first) to the catalogs.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(provider => { if (provider != null && !providers.Contains(provider)) providers.Add(provider); });
            // Every args object here gets a null progress receiver, unlike the game, which passes
            // a working one. A provider that reports progress through it throws, and since Drain
            // catches nothing, that exception stops LoadContent.
            foreach (var provider in providers) Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs(null)));
            var loaded = new List<ContentPack> { GameContent() };
            foreach (var provider in providers)
            {
                var output = new ContentPack { identifier = provider.identifier };
                Drain(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(null, output)));
                if (string.IsNullOrEmpty(output.identifier)) output.identifier = provider.identifier;
                loaded.Add(output);
            }
            packs = loaded.ToArray();
            Assign();
            var readOnly = allLoadedContentPacks;
            for (int i = 0; i < providers.Count; i++)
                Drain(providers[i].FinalizeAsync(new FinalizeAsyncArgs(null, readOnly, readOnly[i + 1])));
            onContentPacksAssigned?.Invoke(readOnly);
        }

        /// <summary>
        /// The game's base pack also carries its bodies, masters, projectiles, skills, buffs,
        /// survivors and effects. Here it holds only DLC4Content.itemDefs and the concrete
        /// EntityState subclasses from the assembly that defines EntityState.
        /// </summary>
        static ContentPack GameContent()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.itemDefs.Add(DLC4Content.itemDefs);
            pack.entityStateTypes.Add(typeof(EntityState).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(EntityState)) && !t.IsAbstract).ToArray());
            return pack;
        }

        static void Assign()
        {
            bodyPrefabs = packs.SelectMany(p => p.bodyPrefabs).ToArray();
            masterPrefabs = packs.SelectMany(p => p.masterPrefabs).ToArray();
            projectilePrefabs = packs.SelectMany(p => p.projectilePrefabs).ToArray();
            networkedObjectPrefabs = packs.SelectMany(p => p.networkedObjectPrefabs).ToArray();
            skillDefs = packs.SelectMany(p => p.skillDefs).ToArray();
            skillFamilies = packs.SelectMany(p => p.skillFamilies).ToArray();
            itemDefs = packs.SelectMany(p => p.itemDefs).ToArray();
            buffDefs = packs.SelectMany(p => p.buffDefs).ToArray();
            survivorDefs = packs.SelectMany(p => p.survivorDefs).ToArray();
            gameEndingDefs = packs.SelectMany(p => p.gameEndingDefs).ToArray();
            effectDefs = packs.SelectMany(p => p.effectDefs).ToArray();
            entityStateTypes = packs.SelectMany(p => p.entityStateTypes).ToArray();

            // Only entity states, skills, items, buffs, effects, bodies and survivors reach
            // catalogs here. Masters, projectiles and networked object prefabs are only gathered,
            // whereas the game also registers them in its master and projectile catalogs and with
            // the networking layer. Game endings are numbered in pack order rather than going
            // through a catalog.
            EntityStateCatalog.SetStateTypes(entityStateTypes);
            SkillCatalog.SetSkillDefs(skillDefs);
            SkillCatalog.SetSkillFamilies(skillFamilies);
            ItemCatalog.SetItemDefs(itemDefs);
            for (int i = 0; i < gameEndingDefs.Length; i++) gameEndingDefs[i].gameEndingIndex = i;
            BuffCatalog.SetBuffDefs(buffDefs);
            EffectCatalog.SetEffectDefs(effectDefs);
            BodyCatalog.SetBodyPrefabs(bodyPrefabs);
            SurvivorCatalog.SetSurvivorDefs(survivorDefs);
        }

        /// <summary>
        /// Runs a coroutine to its end in one call, stepping into nested IEnumerators. Any other
        /// yielded value, such as a wait instruction, is skipped at once, unlike Unity's coroutine
        /// runner, which honours these across frames.
        /// </summary>
        static void Drain(IEnumerator routine)
        {
            if (routine == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}
