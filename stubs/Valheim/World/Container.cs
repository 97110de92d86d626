// Stand-in for Valheim's Container and TombStone (not the real game code): a chest whose inventory lives in its ZDO, with access rules and the open request over RPC.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public byte[] m_lastData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_inUse = false;
        m_lastRevision = uint.MaxValue;
        m_lastData = null;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // Valheim's Container also registers the take-all RPCs and keeps polling its ZDO for
        // changes; this stub registers only the open pair and loads once here, so a later ZDO
        // change is read only when Load is called again.
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
    }

    void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // Reads the ZDO's items into the inventory when the ZDO changed since the last load or save and its items differ.
    public bool Load()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        // Valheim keeps a container's items as a base64 string and leaves the inventory alone when
        // that string is empty; this stub stores a byte array, and a missing array still reaches
        // Inventory.Load, which empties the inventory.
        var data = zdo.GetByteArray(ZDOVars.s_items);
        if (m_lastData != null && data != null && data.AsSpan().SequenceEqual(m_lastData)) return false;
        m_loading = true;
        try { m_inventory.Load(data); }
        finally { m_loading = false; }
        m_lastData = data;
        return true;
    }

    public void Save()
    {
        var zdo = m_nview.GetZDO();
        m_lastData = m_inventory.Save();
        zdo.Set(ZDOVars.s_items, m_lastData);
        m_lastRevision = zdo.DataRevision;
    }

    // Private chests open only for their creator.
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece == null || m_piece.GetCreator() == playerID;

    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // The game's open request: the chest's owner answers with RPC_OpenResponse.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        long playerID = character is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerID) || m_checkGuardStone && !PrivateArea.CheckAccess(transform.position))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool busy = (IsInUse() || m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1) && uid != ZNet.GetUID();
        if (!m_nview.IsOwner() || busy || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted) player.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else if ((player.transform.position - transform.position).sqrMagnitude <= 100f && InventoryGui.instance != null)
            InventoryGui.instance.Show(this, 1);
    }
}

// A player's grave: a container the plug-in never uses.
public class TombStone : MonoBehaviour { }
