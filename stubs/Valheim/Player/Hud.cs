// Stand-in for Valheim's Hud, BuildUi, BuildUiPieceButton, MessageHud and Menu (not the real game code): the build menu and requirement rows as plain UI data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // Shown texts, in order; the host drains and prints them.
    public readonly List<string> m_shown = new List<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_shown.Add(amount > 1 ? text + " x" + amount : text);
    }
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public GameObject[] m_requirementItems;

    // Builds the build menu (inactive until opened) and five requirement rows.
    void Awake()
    {
        instance = this;
        var menu = new GameObject("BuildUi", typeof(RectTransform));
        menu.transform.SetParent(transform, false);
        menu.SetActive(false);
        m_buildUi = menu.AddComponent<BuildUi>();
        m_requirementItems = new GameObject[5];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = InventoryGui.CreateRequirementRow("req" + i, transform);
        }
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeInHierarchy;

    public void TogglePieceSelection()
    {
        var menu = m_buildUi.gameObject;
        menu.SetActive(!menu.activeSelf);
        var player = Player.m_localPlayer;
        if (!menu.activeSelf || player == null || player.GetBuildTool() == null) return;
        m_buildUi.UpdatePieceButtons();
        UpdatePieceBuildStatusAll(player.GetBuildTool().m_pieces, player);
    }

    /// <summary>
    /// Valheim's Hud update also drives the rest of the HUD, such as health and food; this stub's
    /// update only refreshes the open build menu's buttons and the selected piece's requirement
    /// rows.
    /// </summary>
    void Update()
    {
        var player = Player.m_localPlayer;
        var table = player != null ? player.GetBuildTool() : null;
        if (table == null) return;
        if (IsPieceSelectionVisible()) UpdatePieceBuildStatus(table.m_pieces, player);
        var piece = player.GetSelectedPiece();
        if (piece != null) SetupPieceInfo(piece);
    }

    /// <summary>
    /// Valheim's version also fills in the piece's name, description and station; this stub touches
    /// only the requirement rows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        // Row i shows requirement i; a requirement that is not shown, and the rows past the end, are hidden.
        var player = Player.m_localPlayer;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var req = piece != null && player != null && i < piece.m_resources.Length ? piece.m_resources[i] : null;
            if (req == null || !InventoryGui.SetupRequirement(m_requirementItems[i].transform, req, player, false, 0))
                InventoryGui.HideRequirement(m_requirementItems[i].transform);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceBuildStatus(List<Piece> pieces, Player player)
    {
        foreach (var button in m_buildUi.m_pieceButtons)
            if (button.Piece != null && pieces.Contains(button.Piece)) button.UpdateRequirements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceBuildStatusAll(List<Piece> pieces, Player player) => UpdatePieceBuildStatus(pieces, player);
}

public class BuildUi : MonoBehaviour
{
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public BuildUiPieceButton m_specialPieceButton;
    public readonly List<Piece> m_recentPieces = new List<Piece>();

    // One button per piece of the held build tool.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceButtons()
    {
        var table = Player.m_localPlayer != null ? Player.m_localPlayer.GetBuildTool() : null;
        var pieces = table != null ? table.m_pieces : new List<Piece>();
        while (m_pieceButtons.Count < pieces.Count)
        {
            var go = new GameObject("piece" + m_pieceButtons.Count, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var button = go.AddComponent<BuildUiPieceButton>();
            button.m_icon = go.AddComponent<Image>();
            m_pieceButtons.Add(button);
        }
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            m_pieceButtons[i].Piece = i < pieces.Count ? pieces[i] : null;
            m_pieceButtons[i].gameObject.SetActive(i < pieces.Count);
            m_pieceButtons[i].UpdateRequirements();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (var button in m_pieceButtons) button.UpdateRequirements();
    }

    public void AddRecentPiece(Piece piece)
    {
        m_recentPieces.Remove(piece);
        m_recentPieces.Insert(0, piece);
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public static readonly Color m_missingColor = new Color(1f, 0f, 1f, 0.5f);
    public Image m_icon;
    public Piece Piece { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequirements()
    {
        var player = Player.m_localPlayer;
        if (m_icon == null || Piece == null || player == null) return;
        m_icon.color = player.HaveRequirements(Piece, Player.RequirementMode.CanBuild) ? Color.white : m_missingColor;
    }
}
