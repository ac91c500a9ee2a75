// Stand-in for the game's stations (global namespace): switches, fires, smelters, cooking stations
// and shield generators take one item from the user and add it, keeping fuel in the ZDO.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A station's input point; using it, with or without an item, calls the station.</summary>
public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}
static class StationFuel
{
    public static float Get(ZNetView view) => view.GetZDO().GetFloat(ZDOVars.s_fuel);
    public static void Add(ZNetView view, float max) => view.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(Get(view) + 1f, 0f, max));
    public static ItemDrop.ItemData Carried(Humanoid user, ItemDrop prefab) => prefab == null ? null : user.GetInventory().GetItem(prefab.m_itemData.m_shared.m_name);
}
/// <summary>
/// Fuel here never burns down over time, unlike the game's fire, so the stored value only rises as
/// fuel is added.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f, m_startFuel = 1f, m_holdRepeatInterval = 0.2f;
    public bool m_canRefill = true, m_infiniteFuel, m_canTurnOff;
    public ItemDrop m_fuelItem;
    float m_lastUseTime;
    ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", sender => { if (m_nview.IsOwner()) StationFuel.Add(m_nview, m_maxFuel); });
    }
    public float GetFuel() => StationFuel.Get(m_nview);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) { if (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval) return false; m_lastUseTime = Time.time; }
        if (!m_canRefill || m_infiniteFuel) return false;
        ItemDrop.ItemData fuel = StationFuel.Carried(user, m_fuelItem);
        return fuel != null && UseItem(user, fuel);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || Mathf.CeilToInt(GetFuel()) >= m_maxFuel) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true) => StationFuel.Carried(player, m_fuelItem) != null && Mathf.CeilToInt(GetFuel()) < m_maxFuel;
}
/// <summary>
/// Ore only queues here: no update loop burns fuel or turns queued ore into products, as the game's
/// smelter does.
/// </summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public Switch m_addWoodSwitch, m_addOreSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public float m_maxFuel = 20f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addWoodSwitch != null) m_addWoodSwitch.m_onUse = OnAddFuel;
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
        m_nview.Register("RPC_AddFuel", sender => { if (m_nview.IsOwner()) StationFuel.Add(m_nview, m_maxFuel); });
        m_nview.Register<string>("RPC_AddOre", (sender, name) => { if (m_nview.IsOwner()) { int n = GetQueueSize(); m_nview.GetZDO().Set("queued" + n, name); m_nview.GetZDO().Set("queued", n + 1); } });
    }
    float GetFuel() => StationFuel.Get(m_nview);
    int GetQueueSize() => m_nview.GetZDO().GetInt("queued");
    public string GetQueuedOre(int index) => m_nview.GetZDO().GetString("queued" + index);
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        item = item ?? StationFuel.Carried(user, m_fuelItem);
        if (item == null || !user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? m_conversion.Select(c => StationFuel.Carried(user, c.m_from)).FirstOrDefault(i => i != null);
        if (item == null || !m_conversion.Any(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) || GetQueueSize() >= m_maxOre) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage = true) =>
        switchRef == m_addWoodSwitch ? StationFuel.Carried(player, m_fuelItem) != null && GetFuel() <= m_maxFuel - 1f
        : switchRef == m_addOreSwitch && GetQueueSize() < m_maxOre && m_conversion.Any(c => StationFuel.Carried(player, c.m_from) != null);
}
public class CookingStation : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_useFuel = true, m_requireFire;
    public int m_slots = 3;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFoodSwitch != null) m_addFoodSwitch.m_onUse = (sw, user, item) => item == null ? OnInteract(user) : OnUseItem(sw, user, item);
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        m_nview.Register("RPC_AddFuel", sender => { if (m_nview.IsOwner()) StationFuel.Add(m_nview, m_maxFuel); });
        m_nview.Register<string>("RPC_AddItem", (sender, name) => { int slot = GetFreeSlot(); if (slot >= 0 && m_nview.IsOwner()) { m_nview.GetZDO().Set("slot" + slot, name); m_nview.GetZDO().Set("slottime" + slot, 0f); } });
    }
    /// <summary>Cooks the items in the slots; each turns into its product after its cook time.</summary>
    void Update()
    {
        // Cooking here never draws on the station's fuel, even when m_useFuel is set, whereas the
        // game's fuel-using stations burn fuel while cooking. A finished item also stays done here
        // instead of going on to burn.
        if (m_nview == null || !m_nview.IsOwner() || m_requireFire && !IsFireLit()) return;
        for (int i = 0; i < m_slots; i++)
        {
            ItemConversion c = m_conversion.FirstOrDefault(x => x.m_from.name == GetSlot(i));
            if (c == null) continue;
            float time = m_nview.GetZDO().GetFloat("slottime" + i) + Time.deltaTime;
            m_nview.GetZDO().Set("slottime" + i, time);
            if (time >= c.m_cookTime) m_nview.GetZDO().Set("slot" + i, c.m_to.name);
        }
    }
    public string GetSlot(int index) => m_nview.GetZDO().GetString("slot" + index);
    float GetFuel() => StationFuel.Get(m_nview);
    int GetFreeSlot() { for (int i = 0; i < m_slots; i++) if (GetSlot(i) == "") return i; return -1; }
    bool HaveDoneItem() => Enumerable.Range(0, m_slots).Any(i => m_conversion.Any(c => c.m_to.name == GetSlot(i)));
    bool IsFireLit() => FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Any(f => Vector3.Distance(f.transform.position, transform.position) < 2f && f.GetFuel() > 0f);
    [MethodImpl(MethodImplOptions.NoInlining)]
    ItemDrop.ItemData FindCookableItem(Inventory inventory) => m_conversion.Select(c => inventory.GetItem(c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || m_fuelItem == null || item != null && item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        item = item ?? StationFuel.Carried(user, m_fuelItem);
        if (item == null || !user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    /// <summary>Takes a finished item out, or puts the first cookable carried item in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slots; i++)
        {
            ItemConversion done = m_conversion.FirstOrDefault(c => c.m_to.name == GetSlot(i));
            if (done == null) continue;
            m_nview.GetZDO().Set("slot" + i, "");
            user.GetInventory().AddItem(done.m_to.gameObject, 1);
            return true;
        }
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        return item != null && OnUseItem(null, user, item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnUseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFreeSlot() < 0 || m_requireFire && !IsFireLit() || !m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage = true) =>
        switchRef == m_addFuelSwitch ? StationFuel.Carried(player, m_fuelItem) != null && GetFuel() <= m_maxFuel - 1f
        : GetFreeSlot() >= 0 && FindCookableItem(player.GetInventory()) != null;
}
public class ShieldGenerator : MonoBehaviour
{
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public float m_maxFuel = 10f;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuel;
        m_nview.Register("RPC_AddFuel", sender => { if (m_nview.IsOwner()) StationFuel.Add(m_nview, m_maxFuel); });
    }
    float GetFuel() => StationFuel.Get(m_nview);
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? m_fuelItems.Select(f => StationFuel.Carried(user, f)).FirstOrDefault(i => i != null);
        if (item == null || !m_fuelItems.Any(f => f.m_itemData.m_shared.m_name == item.m_shared.m_name) || GetFuel() > m_maxFuel - 1f) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseItems(Player player, bool sendErrorMessage = true) => GetFuel() <= m_maxFuel - 1f && m_fuelItems.Any(f => StationFuel.Carried(player, f) != null);
}
