// Stand-in for the game's character masters, minion ownership, inventories and item catalog (not the game's code).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    // The persistent controller of a body: spawns it from bodyPrefab and owns its inventory and team.
    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new(instancesList);

        public GameObject bodyPrefab;
        public bool spawnOnStart;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Neutral;
        public GameObject bodyInstanceObject { get; private set; }
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDeath;
        public event Action<CharacterBody> onBodyDestroyed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                var team = bodyInstanceObject ? bodyInstanceObject.GetComponent<TeamComponent>() : null;
                if (team) team.teamIndex = value;
            }
        }

        // Runtime links are not part of a prefab: a copy starts without a body or listeners.
        internal override Component CloneComponent()
        {
            var copy = (CharacterMaster)base.CloneComponent();
            copy.bodyInstanceObject = null;
            copy.onBodyStart = copy.onBodyDeath = copy.onBodyDestroyed = null;
            return copy;
        }
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() => instancesList.Remove(this);
        void Start() { if (spawnOnStart && !bodyInstanceObject && bodyPrefab) SpawnBody(transform.position, transform.rotation); }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            // Uses a plain Instantiate with no server check or network spawn. The game's SpawnBody
            // runs only on an active server and spawns the body over the network.
            var bodyObject = Instantiate(bodyPrefab, position, rotation);
            AttachBody(bodyObject);
            return bodyObject.GetComponent<CharacterBody>();
        }

        // Links an existing body object to this master (what SpawnBody does after instantiating).
        public void AttachBody(GameObject bodyObject)
        {
            bodyInstanceObject = bodyObject;
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body) return;
            body.masterObject = gameObject;
            var team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = _teamIndex;
        }

        public void OnBodyStart(CharacterBody body)
        {
            if (!body) return;
            bodyInstanceObject = body.gameObject;
            onBodyStart?.Invoke(body);
        }

        public void OnBodyDeath(CharacterBody body) { if (body) onBodyDeath?.Invoke(body); }

        public void OnBodyDestroyed(CharacterBody body)
        {
            if (body && body.gameObject == bodyInstanceObject) bodyInstanceObject = null;
            onBodyDestroyed?.Invoke(body);
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        /// <summary>
        /// Only stores the owner. The game's version also moves the minion into its owner's minion
        /// group.
        /// </summary>
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public class ItemDef : ScriptableObject
    {
        ItemIndex _itemIndex = ItemIndex.None;
        /// <summary>
        /// Reading an unassigned index registers the def on the spot. In the game, indices are
        /// assigned when the item catalog is built.
        /// </summary>
        public ItemIndex itemIndex { get => _itemIndex == ItemIndex.None ? ItemCatalog.Register(this) : _itemIndex; set => _itemIndex = value; }
        public string descriptionToken = "";
        public ItemTier tier = ItemTier.NoTier;
        public bool hidden;
    }

    public static class ItemCatalog
    {
        static readonly List<ItemDef> itemDefs = new();

        // Assigns indices in the given order, as the game does when content packs are collected.
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            foreach (var old in itemDefs) if (old) old.itemIndex = ItemIndex.None;
            itemDefs.Clear();
            foreach (var def in (newItemDefs ?? Array.Empty<ItemDef>()).Where(d => d).Distinct()) Register(def);
        }

        // An item not yet in the catalog gets the next index when first used.
        internal static ItemIndex Register(ItemDef def)
        {
            int index = itemDefs.IndexOf(def);
            if (index < 0) { index = itemDefs.Count; itemDefs.Add(def); }
            def.itemIndex = (ItemIndex)index;
            return (ItemIndex)index;
        }
    }

    // Item stacks per catalog index.
    public class Inventory : MonoBehaviour
    {
        Dictionary<ItemIndex, int> permanent = new();
        public event Action onInventoryChanged;

        // A copy of an inventory keeps its stacks but not the original's storage or listeners.
        internal override Component CloneComponent()
        {
            var copy = (Inventory)base.CloneComponent();
            copy.permanent = new(permanent);
            copy.onInventoryChanged = null;
            return copy;
        }
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;

        public int GetItemCount(ItemIndex itemIndex) => Count(permanent, itemIndex);
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, count);
        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, -count);
        public void RemoveItem(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItem(itemDef.itemIndex, count); }
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, count);
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) GiveItemPermanent(itemDef.itemIndex, count); }
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, -count);
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count); }

        static int Count(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex) => stacks.TryGetValue(itemIndex, out var n) ? n : 0;

        void Change(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex, int delta)
        {
            // Has no server check, so changes apply anywhere. The game's inventory changes run
            // only on an active server and log a warning when called on a client.
            if (itemIndex < 0 || delta == 0) return;
            int count = Mathf.Max(0, Count(stacks, itemIndex) + delta);
            if (count == 0) stacks.Remove(itemIndex); else stacks[itemIndex] = count;
            if (delta > 0) onServerItemGiven?.Invoke(this, itemIndex, delta);
            onInventoryChanged?.Invoke();
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.MarkAllStatsDirty();
        }
    }

    // The expansion's content that src reads; created with the game's own content.
    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef IgnoreMapZonesUntilRemoval = Create("IgnoreMapZonesUntilRemoval");
        }

        static ItemDef Create(string name)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.hidden = true;
            return def;
        }

        internal static ItemDef[] itemDefs => new[] { Items.IgnoreMapZonesUntilRemoval };
    }
}
