// Stand-in of the game's items and inventories: item data with its shared data, and a grid of items.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // El ítem cae al suelo como objeto del mundo.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject("item", typeof(ItemDrop));
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    // Los datos de un ítem guardados en un ZDO (lo que lleva un soporte, un objeto en el suelo...).
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_customData.Clear();
        int n = zdo.GetInt("dataCount");
        for (int i = 0; i < n; i++)
            item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public float m_weight = 1f;
            public bool m_questItem;
            public string m_description = string.Empty;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
            public PieceTable m_buildPieces;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_equipDuration = 1f;
            public string m_dlc = string.Empty;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>
        /// Only the localized name and description come out. Quality level, crafting, world level,
        /// stack override and weight are ignored, where the game's tooltip lists the item's stats.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool includeWeight = true)
            => Localization.instance.Localize(item.m_shared.m_name + "\n" + item.m_shared.m_description);

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        // Lo que se lleva puesto: armadura, accesorios, armas y herramientas.
        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder: case ItemType.Utility: case ItemType.Trinket:
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft: case ItemType.Bow: case ItemType.Shield:
                case ItemType.Tool: case ItemType.Torch: case ItemType.Ammo:
                    return true;
                default:
                    return false;
            }
        }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => x + "," + y;
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored, while the game's inventory keeps it for its screen.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name)
                n += i.m_stack;
        return n;
    }
    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData i in m_inventory)
            w += i.m_shared.m_weight * i.m_stack;
        return w;
    }
    public bool IsTeleportable() => m_inventory.TrueForAll(i => i.m_shared.m_teleportable);

    // Las armas y herramientas buscan hueco desde arriba; el resto desde abajo.
    public bool TopFirst(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return true;
            default:
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    // Cabe si hay sitio en las pilas del mismo ítem o huecos libres.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
            stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
                room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    // A las pilas que haya y luego a huecos libres; false si no cabe entero.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
            return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0 || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality)
                continue;
            int moved = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += moved;
            left -= moved;
        }
        if (left > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0)
                return false;
            item.m_stack = left;
            AddItem(item, pos);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null)
            return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    // En una celda concreta: vacía, o la misma pila con sitio.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height))
            return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = amount == item.m_stack ? item : item.Clone();
            copy.m_stack = amount;
            return AddItem(copy, new Vector2i(x, y));
        }
        if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize)
            return false;
        there.m_stack += amount;
        Changed();
        return true;
    }

    // Un ítem nuevo del prefab con ese nombre en ObjectDB.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null)
            return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        Vector2i pos = FindEmptySlot(TopFirst(item));
        return pos.x >= 0 && AddItem(item, pos) ? item : null;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || amount > item.m_stack)
            return false;
        if (!AddItem(item.Clone(), amount, x, y))
            return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
            return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
            return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0 || i.m_shared.m_name != name)
                continue;
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
        }
    }

    // Sitio libre en las pilas existentes de ese ítem.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel)
                room += i.m_shared.m_maxStackSize - i.m_stack;
        return room;
    }

    // Todo lo de otro inventario a este: a la misma celda si está libre, si no donde quepa.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy, item.m_stack, item.m_gridPos.x, item.m_gridPos.y) || AddItem(copy))
                fromInventory.RemoveItem(item);
        }
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
    public void Changed(bool a, bool b) => Changed();
}
