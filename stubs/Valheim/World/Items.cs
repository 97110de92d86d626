// Stand-in for Valheim's ItemDrop (with ItemData and SharedData) and Inventory (not the real game code): items as stacks on a real grid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A clone shares the prefab's ItemData until it wakes: give it its own.
    void Awake() => m_itemData = m_itemData.Clone();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        if (item.m_dropPrefab == null) go.transform.position = position;
        var drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon ||
            m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_questItem;
            public int m_value;
            public float m_food, m_foodStamina, m_foodEitr;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public Attack m_attack = new Attack();
            public EffectList m_buildEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
    }
}

// A grid of item stacks. GetAllItems() is the live list.
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public bool m_temporary;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public Inventory(bool temporary) : this("Temporary", null, 8, 4) => m_temporary = temporary;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot(true).x >= 0;

    // Equipment fills from the top row; other items fill the rows below first and the top row last.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : (r + 1) % m_height;
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    static bool TopFirst(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material &&
        item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy;

    bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    // Fills stacks of the same item first, then empty slots; adds nothing and returns false when not all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        var stacks = m_inventory.Where(i => i != item && i.IsSameType(item) && i.m_stack < max).ToList();
        int room = stacks.Sum(i => max - i.m_stack) + (m_width * m_height - m_inventory.Count) * max;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var stack in stacks)
        {
            int n = Math.Min(left, max - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            var slot = FindEmptySlot(TopFirst(item));
            var placed = left <= max ? item : item.Clone();
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed(false, false);
        return true;
    }

    // The game's craft form: a new item from ObjectDB's prefab (by prefab name).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevel;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed(false, false);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));

    // Moves up to amount of item into slot (x, y): an empty slot or a stack of the same item.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var target = GetItemAt(x, y);
        if (target == item) return false;
        if (target == null)
        {
            var moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            moved.m_equipped = false;
            m_inventory.Add(moved);
        }
        else if (target.IsSameType(item))
        {
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0) return false;
            target.m_stack += amount;
        }
        else return false;
        fromInventory.RemoveItem(item, amount);
        Changed(false, false);
        return true;
    }

    // True when an item that these requirements would use is cheated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCheated(Piece.Requirement[] resources, int qualityLevel = 1, bool matchWorldLevel = true)
    {
        foreach (var req in resources)
            if (req?.m_resItem != null && req.GetAmount(qualityLevel) > 0 &&
                m_inventory.Any(i => i.m_cheated && Matches(i, req.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel))) return true;
        return false;
    }

    /// <summary>
    /// Valheim's Inventory recomputes its total weight when it changes; this stub keeps no weight,
    /// ignores both flags and only runs m_onChanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool updateWeight, bool updateSlots) => m_onChanged?.Invoke();

    // Own format: count, then per item prefab name (or item name), stack, quality, variant, grid x/y, durability, world level, cheated, crafter id and name.
    public byte[] Save()
    {
        var memory = new MemoryStream();
        using (var w = new BinaryWriter(memory))
        {
            w.Write(m_inventory.Count);
            foreach (var i in m_inventory)
            {
                w.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name);
                w.Write(i.m_stack); w.Write(i.m_quality); w.Write(i.m_variant);
                w.Write(i.m_gridPos.x); w.Write(i.m_gridPos.y);
                w.Write(i.m_durability); w.Write(i.m_worldLevel); w.Write(i.m_cheated);
                w.Write(i.m_crafterID); w.Write(i.m_crafterName ?? "");
            }
        }
        return memory.ToArray();
    }

    // Replaces the contents (same list) with the saved items; items ObjectDB does not know are dropped.
    public void Load(byte[] data)
    {
        m_inventory.Clear();
        var db = ObjectDB.instance;
        if (data != null && data.Length > 0)
            using (var r = new BinaryReader(new MemoryStream(data)))
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var key = r.ReadString();
                    var prefab = db == null ? null : db.GetItemPrefab(key) ?? db.m_items.FirstOrDefault(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == key);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    var item = drop != null ? drop.m_itemData.Clone() : new ItemDrop.ItemData();
                    item.m_dropPrefab = prefab;
                    item.m_stack = r.ReadInt32(); item.m_quality = r.ReadInt32(); item.m_variant = r.ReadInt32();
                    item.m_gridPos = new Vector2i(r.ReadInt32(), r.ReadInt32());
                    item.m_durability = r.ReadSingle(); item.m_worldLevel = r.ReadInt32(); item.m_cheated = r.ReadBoolean();
                    item.m_crafterID = r.ReadInt64(); item.m_crafterName = r.ReadString();
                    item.m_equipped = false;
                    if (drop != null) m_inventory.Add(item);
                }
        Changed(false, false);
    }
}
