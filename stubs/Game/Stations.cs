// Stand-in for the game's working pieces: effect lists, containers, smelters and kilns, cooking stations, fermenters, crafting stations and fireplaces, each keeping its state in its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Makes each enabled effect at the place given, under baseParent when one is given.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // The variant argument is never read, so every enabled prefab is made. In the game an
        // effect can be limited to one variant, and it can also be attached to the parent or given
        // a random rotation.
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

// What the stations share: their view, the game's time, and a look at the user's inventory.
internal static class StationTools
{
    public static long NowTicks() => ZNet.instance ? ZNet.instance.GetTime().Ticks : (long)(Time.time * TimeSpan.TicksPerSecond);

    // Seconds since the time kept under key, which is set to now.
    public static float Elapsed(ZDO zdo, int key)
    {
        long now = NowTicks();
        long last = zdo.GetLong(key, 0L);
        zdo.Set(key, now);
        return last == 0L ? 0f : Mathf.Max(0f, (float)((now - last) / (double)TimeSpan.TicksPerSecond));
    }

    public static string PrefabName(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : "";

    public static ItemDrop.ItemData Find(Humanoid user, Func<string, bool> takes)
    {
        if (!user) return null;
        foreach (ItemDrop.ItemData item in user.GetInventory().GetAllItemsInGridOrder())
        {
            if (takes(PrefabName(item))) return item;
        }
        return null;
    }

    public static void Spawn(ItemDrop prefab, Vector3 at, Quaternion rotation, bool cheated)
    {
        if (!prefab) return;
        GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab.gameObject.name) : null;
        GameObject made = Object.Instantiate(source ? source : prefab.gameObject, at, rotation);
        if (made.TryGetComponent(out ItemDrop drop))
        {
            drop.m_itemData.m_worldLevel = Game.m_worldLevel;
            drop.m_itemData.m_cheated = cheated;
        }
    }
}

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    private const string c_items = "items";

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;

    [NonSerialized] private Inventory m_inventory;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private uint m_lastRevision = uint.MaxValue;
    [NonSerialized] private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview || m_nview.GetZDO() == null) return;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += OnDestroyed;
        Load();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(c_items, pkg.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        string data = zdo.GetString(c_items, "");
        m_lastRevision = zdo.DataRevision;
        if (data == "") return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }

    private void OnDestroyed()
    {
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_dropPrefab) ItemDrop.DropItem(item, 0, at, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    // Opens the chest: here there is no window, so opening only checks the ward and marks the chest in use.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private const string c_accumulator = "accTime";
    private const string c_bakeTimer = "bakeTimer";

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_produceEffects = new EffectList();

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += OnDestroyed;
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private void OnDestroyed()
    {
        if (m_nview.IsOwner()) DropAllItems();
    }

    private ZDO Zdo => m_nview.GetZDO();

    private int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued, 0);

    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from && conversion.m_from.gameObject.name == itemName) return conversion;
        }
        return null;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null) return;
        int queued = GetQueueSize();
        if (queued >= m_maxOre) return;
        Zdo.Set("item" + queued, name);
        Zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated) Zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || !m_fuelItem) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1) return;
        Zdo.Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private string RemoveOneOre()
    {
        int queued = GetQueueSize();
        if (queued <= 0) return "";
        string first = Zdo.GetString("item0", "");
        for (int i = 1; i < queued; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i, ""));
        Zdo.Set("item" + (queued - 1), "");
        Zdo.Set(ZDOVars.s_queued, queued - 1);
        return first;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsActive()
    {
        return m_nview.IsValid() && GetQueueSize() > 0 && (!m_fuelItem || GetFuel() > 0f);
    }

    // Each whole second since the last look: fuel burns and the first ore bakes; a baked ore becomes its product at the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float accumulator = Mathf.Min(3600f, Zdo.GetFloat(c_accumulator, 0f) + StationTools.Elapsed(Zdo, ZDOVars.s_startTime));
        while (accumulator >= 1f)
        {
            accumulator -= 1f;
            if (!IsActive()) continue;
            if (m_fuelItem) Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - m_fuelPerProduct / m_secPerProduct));
            float bake = Zdo.GetFloat(c_bakeTimer, 0f) + 1f;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                string ore = RemoveOneOre();
                Spawn(ore, 1);
            }
            Zdo.Set(c_bakeTimer, bake);
        }
        Zdo.Set(c_accumulator, accumulator);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || !conversion.m_to) return;
        m_produceEffects.Create(transform.position, transform.rotation, null, 1f);
        Transform at = m_outputPoint ? m_outputPoint : transform;
        bool cheated = Zdo.GetBool(ZDOVars.s_cheatedQueued) || Zdo.GetBool(ZDOVars.s_cheated);
        GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(conversion.m_to.gameObject.name) : null;
        GameObject made = Object.Instantiate(source ? source : conversion.m_to.gameObject, at.position, at.rotation);
        if (made.TryGetComponent(out ItemDrop drop))
        {
            drop.m_itemData.m_stack = stack;
            drop.m_itemData.m_worldLevel = Game.m_worldLevel;
            drop.m_itemData.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
        }
    }

    // Everything inside comes out as drops: the whole pieces of fuel left and the queued ore.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropAllItems()
    {
        Vector3 at = transform.position + Vector3.up;
        if (m_fuelItem)
        {
            int fuel = Mathf.FloorToInt(GetFuel());
            for (int i = 0; i < fuel; i++) StationTools.Spawn(m_fuelItem, at, Quaternion.identity, false);
            Zdo.Set(ZDOVars.s_fuel, 0f);
        }
        while (GetQueueSize() > 0)
        {
            ItemConversion conversion = GetItemConversion(RemoveOneOre());
            if (conversion != null) StationTools.Spawn(conversion.m_from, at, Quaternion.identity, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddOre()
    {
        return Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddFuel()
    {
        string fuelName = m_fuelItem ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuelName + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_AltPlace</b></color>] $piece_smelter_add");
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        return m_fuelItem ? OnHoverAddOre() + "\n" + OnHoverAddFuel() : OnHoverAddOre();
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    // Use puts in an ore the user carries; with alt, a piece of fuel.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        ItemDrop.ItemData item = alt
            ? StationTools.Find(user, name => m_fuelItem && name == m_fuelItem.gameObject.name)
            : StationTools.Find(user, name => GetItemConversion(name) != null);
        return item != null && UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        string name = StationTools.PrefabName(item);
        if (m_fuelItem && name == m_fuelItem.gameObject.name)
        {
            if (GetFuel() > m_maxFuel - 1) return false;
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (GetItemConversion(name) == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", name, item.m_cheated);
        return true;
    }
}

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;

    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private string[] m_slotVisuals = new string[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_slotVisuals = new string[m_slots.Length];
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateCooking", 1f, 1f);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from && conversion.m_from.gameObject.name == itemName) return conversion;
        }
        return null;
    }

    private ItemConversion MadeBy(string cooked)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_to && conversion.m_to.gameObject.name == cooked) return conversion;
        }
        return null;
    }

    private int FreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (Zdo.GetString("slot" + i, "") == "") return i;
        }
        return -1;
    }

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = FreeSlot();
        if (slot < 0) return;
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot, 0f);
        Zdo.Set("slotstatus" + slot, 0);
        Zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        // Only the item's name is kept for the slot and no model appears, whereas the game's
        // station shows the item's model at that slot.
        if (slot >= 0 && slot < m_slotVisuals.Length) m_slotVisuals[slot] = item;
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || !m_useFuel) return;
        float fuel = Zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > m_maxFuel - 1) return;
        Zdo.Set(ZDOVars.s_fuel, fuel + 1f);
    }

    // Seconds since the station last cooked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDeltaTime()
    {
        return StationTools.Elapsed(Zdo, ZDOVars.s_startTime);
    }

    private bool IsFireLit()
    {
        if (m_useFuel) return Zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        if (!m_requireFire) return true;
        if (m_fireCheckPoints == null || m_fireCheckPoints.Length == 0) return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning) != null;
        foreach (Transform point in m_fireCheckPoints)
        {
            if (point && EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning) != null) return true;
        }
        return false;
    }

    // Food on a lit station cooks: raw becomes cooked after its cook time, and cooked burns after twice that.
    private void UpdateCooking()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = GetDeltaTime();
        if (!IsFireLit()) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item == "") continue;
            int status = Zdo.GetInt("slotstatus" + i, 0);
            if (status == 2) continue;
            cooking = true;
            float time = Zdo.GetFloat("slot" + i, 0f) + dt;
            Zdo.Set("slot" + i, time);
            ItemConversion raw = status == 0 ? GetItemConversion(item) : null;
            ItemConversion done = status == 1 ? MadeBy(item) : null;
            if (raw != null && raw.m_to && time > raw.m_cookTime)
            {
                SetSlot(i, raw.m_to.gameObject.name, 1);
            }
            else if (done != null && m_overCookedItem && time > done.m_cookTime * 2f)
            {
                SetSlot(i, m_overCookedItem.gameObject.name, 2);
            }
        }
        if (m_useFuel && cooking)
        {
            Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, Zdo.GetFloat(ZDOVars.s_fuel, 0f) - dt / m_secPerFuel));
        }
    }

    private void SetSlot(int slot, string item, int status)
    {
        Zdo.Set("slot" + slot, item);
        Zdo.Set("slotstatus" + slot, status);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, item);
    }

    // Takes what is done off the station, as drops at its slots.
    private bool TakeDone()
    {
        bool took = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            int status = Zdo.GetInt("slotstatus" + i, 0);
            if (item == "" || status == 0) continue;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            Transform slot = m_slots[i] ? m_slots[i] : transform;
            if (prefab) StationTools.Spawn(prefab.GetComponent<ItemDrop>(), slot.position + Vector3.up * 0.2f, slot.rotation, Zdo.GetBool(ZDOVars.s_cheatedQueued + i));
            Zdo.Set("slot" + i, "");
            Zdo.Set("slot" + i, 0f);
            Zdo.Set("slotstatus" + i, 0);
            Zdo.Set(ZDOVars.s_cheatedQueued + i, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            took = true;
        }
        return took;
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        string text = m_name;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString("slot" + i, "");
            if (item == "") continue;
            int status = Zdo.GetInt("slotstatus" + i, 0);
            text += "\n" + item + (status == 0 ? " (cooking)" : status == 1 ? " (done)" : " (burnt)");
        }
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook");
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    // Use takes off what is done, or else puts on something raw the user carries.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (TakeDone()) return true;
        ItemDrop.ItemData raw = StationTools.Find(user, name => GetItemConversion(name) != null);
        return raw != null && UseItem(user, raw);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        string name = StationTools.PrefabName(item);
        if (m_useFuel && m_fuelItem && name == m_fuelItem.gameObject.name)
        {
            user.GetInventory().RemoveItem(item, 1);
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (GetItemConversion(name) == null || FreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", name, item.m_cheated);
        return true;
    }
}

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private ItemConversion GetItemConversion(int content)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from && conversion.m_from.gameObject.name.GetStableHashCode() == content) return conversion;
        }
        return null;
    }

    private bool Ready()
    {
        long start = Zdo.GetLong(ZDOVars.s_startTime, 0L);
        // Elapsed time alone decides when the batch is ready. The game's fermenter also needs
        // cover overhead and does not ferment while it is exposed.
        return Zdo.GetInt(ZDOVars.s_content, 0) != 0 && start != 0L
            && (StationTools.NowTicks() - start) / (double)TimeSpan.TicksPerSecond > m_fermentationDuration;
    }

    private void RPC_AddItem(long sender, int name, bool cheated)
    {
        if (!m_nview.IsOwner() || Zdo.GetInt(ZDOVars.s_content, 0) != 0 || GetItemConversion(name) == null) return;
        Zdo.Set(ZDOVars.s_content, name);
        Zdo.Set(ZDOVars.s_startTime, StationTools.NowTicks());
        Zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || !Ready()) return;
        ItemConversion conversion = GetItemConversion(Zdo.GetInt(ZDOVars.s_content, 0));
        bool cheated = Zdo.GetBool(ZDOVars.s_cheatedQueued);
        Zdo.Set(ZDOVars.s_content, 0);
        Zdo.Set(ZDOVars.s_startTime, 0L);
        Zdo.Set(ZDOVars.s_cheatedQueued, false);
        if (conversion == null) return;
        Transform at = m_outputPoint ? m_outputPoint : transform;
        for (int i = 0; i < conversion.m_producedItems; i++) StationTools.Spawn(conversion.m_to, at.position + Vector3.up * 0.2f, at.rotation, cheated);
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        ItemConversion conversion = GetItemConversion(Zdo.GetInt(ZDOVars.s_content, 0));
        string state = conversion == null ? " ( $piece_container_empty )"
            : Ready() ? " ( " + conversion.m_to.m_itemData.m_shared.m_name + ", $piece_fermenter_ready )"
            : " ( " + conversion.m_from.m_itemData.m_shared.m_name + ", $piece_fermenter_fermenting )";
        return Localization.instance.Localize(m_name + state + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    // Use taps a finished batch, or else fills an empty barrel with something the user carries.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (Ready())
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        ItemDrop.ItemData item = StationTools.Find(user, name => GetItemConversion(name.GetStableHashCode()) != null);
        return item != null && UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        int name = StationTools.PrefabName(item).GetStableHashCode();
        if (Zdo.GetInt(ZDOVars.s_content, 0) != 0 || GetItemConversion(name) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", name, item.m_cheated);
        return true;
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "Workbench";
    /// <summary>
    /// This field is never read here. In the game, a station with it set works only while a fire
    /// burns near it.
    /// </summary>
    public bool m_craftRequireFire;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    // Without station extensions, every station works at its first level.
    [NonSerialized] private int m_extensions;

    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? m_extensions : 0);
}

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    private const string c_lastTime = "lastTime";

    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    public bool IsBurning() => m_infiniteFuel || (m_nview && m_nview.IsValid() && GetFuel() > 0f);

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1f) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        UpdateFireplace();
    }

    private void UpdateFireplace()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            float dt = StationTools.Elapsed(m_nview.GetZDO(), c_lastTime.GetStableHashCode());
            if (!m_infiniteFuel && m_secPerFuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        }
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        string fuel = m_infiniteFuel ? "" : " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )";
        return Localization.instance.Localize(m_name + fuel + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName() => m_name;

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || m_infiniteFuel || !m_fuelItem) return false;
        ItemDrop.ItemData item = StationTools.Find(user, name => name == m_fuelItem.gameObject.name);
        return item != null && UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || !m_fuelItem || StationTools.PrefabName(item) != m_fuelItem.gameObject.name) return false;
        if (GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}
