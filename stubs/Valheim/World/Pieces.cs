// Stand-in for Valheim's Piece (with Requirement), PieceTable and PrivateArea (not the real game code): buildable pieces, the hammer's piece list and wards.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public long m_creator;

    // The creator lives in the ZDO once the piece is in the world.
    public long GetCreator()
    {
        var view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : m_creator;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class PieceTable : MonoBehaviour
{
    public List<Piece> m_pieces = new List<Piece>();
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public int m_selectedPiece = -1;

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
    public void SetSelected(int index) => m_selectedPiece = index;
    public bool SetSelected(Piece piece) => (m_selectedPiece = m_pieces.IndexOf(piece)) >= 0;
}

// A ward: inside m_radius only its creator and the permitted players have access while it is enabled (a ghost or prefab, whose ZNetView has no ZDO, counts for nothing).
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    void Awake() { m_permitted = new List<long>(m_permitted); m_allAreas.Add(this); }
    void OnDestroy() => m_allAreas.Remove(this);

    public bool HaveAccess(long playerID)
    {
        var piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == playerID || m_permitted.Contains(playerID);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        m_allAreas.RemoveAll(a => a == null);
        foreach (var area in m_allAreas)
            if (area.m_enabled && area.isActiveAndEnabled && area.GetComponent<ZNetView>()?.IsValid() != false && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && !area.HaveAccess(playerID))
                return false;
        return true;
    }
}
