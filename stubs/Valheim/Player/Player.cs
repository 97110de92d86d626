// Stand-in for Valheim's Player (not the real game code): the local player, its crafting and building requirements and the hammer's placement.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, MoreSpace }

    public static Player m_localPlayer;
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;
    public readonly Skills m_skills = new Skills();
    // Placement: the host moves the ghost, sets m_placeInput for one press and m_placementBlocked for an obstructed spot.
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_placeInput, m_placementBlocked;
    public float m_lastToolUseTime;
    public int m_buildRemoveDebt;
    public float m_buildStamina = 10f, m_placeDurability = 1f;

    protected virtual void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool NoCostCheat() => m_noPlacementCost;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1) => m_skills.RaiseSkill(skill, value);

    public CraftingStation GetCurrentCraftingStation()
    {
        // When no station is set, this stub falls back to the nearest registered station within
        // its use distance; the game's Player returns only the station it has stored as current.
        if (m_currentStation != null) return m_currentStation;
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (var station in CraftingStation.m_allStations)
        {
            if (station == null) continue;
            float d = Vector3.Distance(station.transform.position, transform.position);
            if (d <= station.m_useDistance && d < bestDistance) { best = station; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null &&
            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (m_noPlacementCost) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild ? m_inventory.CountItems(name) < req.m_amount : !m_inventory.HaveItem(name)) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation != null)
        {
            var station = GetCurrentCraftingStation();
            // Only the station name is matched and Recipe.m_minStationLevel is not checked here;
            // the game also requires the station to reach the recipe's level.
            if (station == null || station.m_name != recipe.m_craftingStation.m_name) return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && m_noPlacementCost) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            // Every listed resource is required here, because Recipe.m_requireOnlyOneIngredient is
            // ignored; the game accepts a recipe with that flag when any one of its resources is
            // present.
            if (discover ? !m_inventory.HaveItem(name) : m_inventory.CountItems(name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int left = req.GetAmount(qualityLevel) * multiplier;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            foreach (var item in m_inventory.GetAllItems().ToArray())
            {
                if (left <= 0) break;
                if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
                int take = Mathf.Min(left, item.m_stack);
                m_inventory.RemoveItem(item, take);
                left -= take;
            }
        }
    }

    public PieceTable GetBuildTool() => m_rightItem?.m_shared.m_buildPieces;
    public Piece GetSelectedPiece() => GetBuildTool()?.GetSelectedPiece();
    public bool InPlaceMode() => GetBuildTool() != null;
    public float GetBuildStamina() => m_buildStamina;
    public float GetPlaceDurability(ItemDrop.ItemData tool) => m_placeDurability;

    protected virtual void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacementGhost(false);
        UpdatePlacement(true, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = InPlaceMode() ? GetSelectedPiece() : null;
        if (piece == null)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Object.Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = piece.gameObject.name;
        }
        m_placementStatus = m_placementBlocked ? PlacementStatus.MoreSpace
            : piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null
                ? PlacementStatus.NoBuildZone : PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        bool place = m_placeInput;
        m_placeInput = false;
        if (!takeInput || !place || !InPlaceMode() || IsDead() || Hud.IsPieceSelectionVisible()) return;
        var piece = GetSelectedPiece();
        var tool = GetRightItem();
        if (piece == null || !HaveStamina(tool.m_shared.m_attack.m_attackStamina)) return;
        if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) { Message(MessageHud.MessageType.Center, "$msg_broken"); return; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
        if (!TryPlacePiece(piece)) return;
        Hud.instance?.m_buildUi?.AddRecentPiece(piece);
        m_lastToolUseTime = Time.time;
        UseStamina(GetBuildStamina());
        var table = GetBuildTool();
        if (table.m_skill != Skills.SkillType.None)
        {
            if (m_buildRemoveDebt > 0) m_buildRemoveDebt--;
            else RaiseSkill(table.m_skill, 1f);
        }
        if (tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool) * Game.m_durabilityRate;
        tool.m_shared.m_buildEffect?.Create(transform.position, Quaternion.identity, null, 1f, -1, GetZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool isFree)
    {
        GameObject placed = Object.Instantiate<GameObject>(piece.gameObject, pos, rot);
        placed.name = piece.gameObject.name;
        if (!placed.activeSelf) placed.SetActive(true);
        var created = placed.GetComponent<Piece>();
        if (created != null) created.SetCreator(GetPlayerID());
    }
}
