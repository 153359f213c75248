// Stand-in for the game's items: ItemDrop with its ItemData and SharedData, the Inventory grid, ObjectDB and recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            Trophy,
            Ammo,
            AmmoNonEquipable,
            Fish
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_food;
            public bool m_isDrink;
            public float m_hoverOffset;
            public float m_scaleByQuality;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // Items of higher quality are drawn larger by their kind's scale per quality level.
        public Vector3 GetScale()
        {
            float scale = 1f + (m_quality - 1) * m_shared.m_scaleByQuality;
            return new Vector3(scale, scale, scale);
        }

        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        // The item's own values, after the hash of its prefab's name.
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_worldLevel);
            pkg.Write(m_cheated);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        // Reads what Save wrote into itemData and gives the prefab's hash; the prefab and shared data are for the caller to set.
        public static int Load(ZPackage pkg, ItemData itemData, Version.Item version)
        {
            int prefab = pkg.ReadInt();
            itemData.m_stack = pkg.ReadInt();
            itemData.m_durability = pkg.ReadSingle();
            itemData.m_quality = pkg.ReadInt();
            itemData.m_variant = pkg.ReadInt();
            itemData.m_worldLevel = pkg.ReadInt();
            itemData.m_cheated = pkg.ReadBool();
            itemData.m_crafterID = pkg.ReadLong();
            itemData.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            itemData.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                itemData.m_customData[key] = pkg.ReadString();
            }
            return prefab;
        }

        // Gives the item its prefab and shared data from ObjectDB by the prefab's hash; false when no such item is known.
        internal bool Resolve(int prefab)
        {
            GameObject found = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!found || !found.TryGetComponent(out ItemDrop drop)) return false;
            m_dropPrefab = found;
            m_shared = drop.m_itemData.m_shared;
            return true;
        }
    }

    private static List<ItemDrop> s_instances = new List<ItemDrop>();

    internal static List<ItemDrop> Instances => s_instances;

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (!m_nview || m_nview.GetZDO() == null) return;
        s_instances.Add(this);
        if (m_nview.GetZDO().GetInt(c_stack, 0) > 0) Load();
    }

    // A new drop keeps what its maker set on it after Awake.
    private void Start()
    {
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetInt(c_stack, 0) <= 0) Save();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private const string c_stack = "stack";

    // The item's values kept in its ZDO, so a loaded world gives the same item back.
    internal void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(c_stack, m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_cheated, m_itemData.m_cheated);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("dataCount", m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i, pair.Value);
            i++;
        }
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(c_stack, m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_cheated = zdo.GetBool(ZDOVars.s_cheated, m_itemData.m_cheated);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
        int count = zdo.GetInt("dataCount", 0);
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
        }
    }

    // Puts an item on the ground as its own drop; a positive amount sets how many of it lie there.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject made = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = made.GetComponent<ItemDrop>();
        ItemData data = item.Clone();
        data.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) data.m_stack = amount;
        drop.m_itemData = data;
        drop.Save();
        return drop;
    }

    // A drop that stands as a built piece.
    public bool IsPiece() => GetComponent<Piece>() != null;

    public string GetHoverText()
    {
        string name = GetHoverName();
        if (m_itemData.m_stack > 1) name += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public float GetHoverOffset() => m_itemData.m_shared.m_hoverOffset;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && user.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

public partial class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // Called after every change to what the inventory holds.
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        return m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) return item;
        }
        return null;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
            && a.m_shared.m_maxStackSize > 1;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = default;
        return false;
    }

    private int EmptySlots() => m_width * m_height - m_inventory.Count;

    // Whether the whole stack (or the item's own) fits, in partial stacks of the same item and empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (Stacks(held, item)) room += Math.Max(0, held.m_shared.m_maxStackSize - held.m_stack);
        }
        room += EmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    // Adds the item: first onto partial stacks of the same item, the rest as the item itself in the first empty slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (left <= 0) break;
            if (!Stacks(held, item)) continue;
            int moved = Math.Min(left, held.m_shared.m_maxStackSize - held.m_stack);
            if (moved <= 0) continue;
            held.m_stack += moved;
            left -= moved;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        bool first = true;
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData placed = first ? item : item.Clone();
            first = false;
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        // This stub writes no format version first and names each item's prefab by its stable
        // hash, while the game's Inventory.Save writes a version number and the prefab's name as a
        // string.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            item.Save(pkg);
        }
    }

    // Replaces the contents with what Save wrote; items of kinds ObjectDB does not know are left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()) };
            int prefab = ItemDrop.ItemData.Load(pkg, item, default);
            if (item.Resolve(prefab)) m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class Recipe : Object
{
    /// <summary>
    /// Recipe in this stub derives straight from UnityEngine.Object; in the game it is a
    /// ScriptableObject.
    /// </summary>
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item && item.name.GetStableHashCode() == hash) return item;
        }
        return null;
    }
}
