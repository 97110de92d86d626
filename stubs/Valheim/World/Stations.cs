// Stand-in for Valheim's Fireplace, Smelter, Switch and CookingStation (not the real game code): stations whose fuel and ore queue live in their ZDO and grow by RPC.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Switch.Interact hands the callback a null item, so Smelter.AddFuel and OnAddOre here always take
/// their branch for nothing picked.
/// </summary>
public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;
    public float m_holdRepeatInterval = 0.2f;
    public float m_lastUseTime = float.MinValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }
}

/// <summary>
/// Fuel only ever rises in this stub because nothing burns it over m_secPerFuel, unlike Valheim's
/// Fireplace, which uses up fuel over time.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public bool m_infiniteFuel, m_canRefill = true, m_canTurnOff;
    public float m_holdRepeatInterval = 0.2f;
    public float m_lastUseTime = float.MinValue;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    // Adds one carried fuel item; a fire that can be turned off toggles on a plain press while it has fuel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        if (m_nview == null || !m_nview.IsValid() || m_infiniteFuel || !m_canRefill) return false;
        float fuel = GetFuel();
        if (m_canTurnOff && !hold && !alt && fuel > 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_state, !m_nview.GetZDO().GetBool(ZDOVars.s_state));
            return true;
        }
        string name = m_fuelItem.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        if (inventory == null || !inventory.HaveItem(name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + name);
            return false;
        }
        if (Mathf.CeilToInt(fuel) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", name));
            return false;
        }
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", name));
        inventory.RemoveItem(name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
    }
}

/// <summary>
/// Queued ore is never smelted and fuel is never spent in this stub, unlike Valheim's Smelter,
/// which turns queued items into output over time while burning fuel.
/// </summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addWoodSwitch, m_addOreSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20, m_maxOre = 10;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public float m_addedOreTime;
    public bool m_animating;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addWoodSwitch != null) m_addWoodSwitch.m_onUse = OnAddFuel;
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public string GetQueuedOre(int slot) => m_nview.GetZDO().GetString("item" + slot);
    public void SetAnimation(bool active) => m_animating = active;

    bool IsItemAllowed(string prefabName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == prefabName);

    ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (var c in m_conversion)
        {
            var item = c.m_from != null ? inventory.GetItem(c.m_from.m_itemData.m_shared.m_name) : null;
            if (item != null) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        AddFuel(m_nview, m_fuelItem, GetFuel(), m_maxFuel, user, item);

    // A station's fuel switch: takes one carried fuel item (the picked one, or any carried) when there is room.
    public static bool AddFuel(ZNetView nview, ItemDrop fuelItem, float fuel, int maxFuel, Humanoid user, ItemDrop.ItemData item)
    {
        string name = fuelItem.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        if (item != null && item.m_shared.m_name != name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (item == null && !inventory.HaveItem(name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + name);
            return false;
        }
        if (fuel > maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + name);
        if (item != null) inventory.RemoveItem(item, 1);
        else inventory.RemoveItem(name, 1);
        nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        var inventory = user.GetInventory();
        item = item ?? FindCookableItem(inventory);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        m_addedOreTime = Time.time;
        if (m_addOreAnimationDuration > 0f) SetAnimation(true);
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    // Queues one item by prefab name: ZDO "queued" count and "itemN" names.
    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        int n = GetQueueSize();
        m_nview.GetZDO().Set("item" + n, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, n + 1);
    }
}

/// <summary>
/// Only the fuel switch exists here. Valheim's CookingStation also cooks items placed on its slots.
/// </summary>
public class CookingStation : MonoBehaviour
{
    public string m_name = "Cooking station";
    public Switch m_addFuelSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        Smelter.AddFuel(m_nview, m_fuelItem, GetFuel(), m_maxFuel, user, item);

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }
}
