/*
 * Pays for a build or a craft out of storage, then performs the game action, but only while the
 * player's placement or crafting selection still matches what was captured when the operation was
 * created. Build operations capture the ghost, tool and piece up front, recheck them before
 * running, then debit, place the piece and apply the tool-use effects inside a
 * PlacementActionScope. Craft operations snapshot the player's inventory, run the game's craft
 * call, and restore the snapshot when the craft consumed nothing after a debit or threw.
 * PlacementActionScope chains nested scopes per thread through their predecessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LocalCraftFromStoragePrime;

internal sealed class BuildPaymentOperation : PaymentOperation {
    private readonly Piece _piece;
    private readonly ItemDrop.ItemData _tool;
    private readonly Vector3 _position;
    private readonly Quaternion _rotation;
    /// <summary>
    /// May be null when no ghost existed at construction; then the captured position is zero and
    /// the rotation identity, so sameGhost and samePrefab can never match.
    /// </summary>
    private readonly GameObject? _ghost;
    /// <summary>
    /// The ghost name is kept separately so a replacement ghost of the same prefab can still count
    /// as the same placement.
    /// </summary>
    private readonly string? _ghostName;
    private readonly string _pieceName;

    internal override StorageOperationKind Kind => StorageOperationKind.Build;
    internal override bool UsesLivePlayerRange => true;

    internal BuildPaymentOperation(MaterialLinkContext context)
        : base(context, 0, 1) {
        _piece = context.Piece!;
        _tool = PaymentGameAccess.RightItem(Player!)!;
        _ghost = PaymentGameAccess.PlacementGhost(Player!);
        _ghostName = _ghost != null ? _ghost.name : null;
        _pieceName = _piece.m_name;
        _position = _ghost != null ? _ghost.transform.position : Vector3.zero;
        _rotation = _ghost != null ? _ghost.transform.rotation : Quaternion.identity;
    }

    /// <summary>
    /// Missing ghosts get infinite distance and angle, so no tolerance can accept them; acceptance
    /// also requires the same player. The debug line is written for every rejection, and for
    /// acceptances only when logAccepted is set.
    /// </summary>
    internal bool SamePlacement(Player player, string phase = "pending", bool logAccepted = false) {
        GameObject? current = PaymentGameAccess.PlacementGhost(player);
        float distance = current != null
            ? (current.transform.position - _position).sqrMagnitude
            : float.PositiveInfinity;
        float angle = current != null
            ? Quaternion.Angle(current.transform.rotation, _rotation)
            : float.PositiveInfinity;
        bool sameGhost = current != null && current == _ghost;
        bool samePrefab = current != null && _ghostName is not null && current.name == _ghostName;
        bool samePiece = SamePieceComponent(current);
        bool accepted = player == Player && BuildActionRules.SamePlacement(
            sameGhost, samePrefab, samePiece, distance, angle);
        if (!accepted || logAccepted) {
            if (Plugin.DebugLogging?.Value == true) {
                // Distance holds a squared length, so it is square-rooted for the log; a
                // sqrMagnitude of 0.25 prints as 0.5000m.
                Plugin.Debug(
                    $"Storage {Id}: placement {phase} piece={_piece.name} " +
                    $"accepted={accepted} sameGhost={sameGhost} samePrefab={samePrefab} samePiece={samePiece} " +
                    $"ghost={(current != null ? current.name : "missing")} expected={_ghostName ?? "missing"} " +
                    $"ghostPiece={(current != null ? GhostPieceName(current) : "missing")} " +
                    $"expectedPiece={_pieceName ?? "missing"} " +
                    $"distance={Mathf.Sqrt(distance):F4}m angle={angle:F3}deg " +
                    $"limit={BuildActionRules.PlacementDistanceTolerance:F2}m/{BuildActionRules.PlacementAngleTolerance:F1}deg " +
                    $"from={_position.ToString("F3")} to={(current != null ? current.transform.position.ToString("F3") : "missing")} " +
                    $"status={PaymentGameAccess.PlacementStatus(player)}.");
            }
        }
        return accepted;
    }

    /// <summary>
    /// Matches by reference, by Unity equality, or by piece name through BuildActionRules; any
    /// exception from the component lookup counts as no match.
    /// </summary>
    private bool SamePieceComponent(GameObject? ghost) {
        if (ghost == null || _piece == null)
            return false;
        try {
            var ghostPiece = ghost.GetComponent<Piece>();
            if (ghostPiece == null)
                return false;
            return ReferenceEquals(ghostPiece, _piece)
                || ghostPiece == _piece
                || BuildActionRules.SamePieceName(ghostPiece.m_name, _pieceName);
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// Used only in the log line: "missing" when the ghost has no Piece, "unavailable" when the
    /// lookup throws.
    /// </summary>
    private static string GhostPieceName(GameObject ghost) {
        try {
            var piece = ghost.GetComponent<Piece>();
            return piece != null ? piece.m_name : "missing";
        }
        catch {
            return "unavailable";
        }
    }

    /// <summary>
    /// Both the placement and the exact captured piece must match; otherwise the operation is
    /// marked cancelled.
    /// </summary>
    internal bool CheckPlacement(Player player, Piece? piece) {
        if (SamePlacement(player, "recalculated", true) && piece == _piece)
            return true;
        Rejected = "cancelled";
        return false;
    }

    /// <summary>
    /// A reason from the base class wins; otherwise every captured condition must still hold (place
    /// mode, selected piece, same tool instance, placement, no open piece selection, inventory or
    /// menu, enough attack stamina, and remaining durability for tools that use it), and any
    /// failure gives "cancelled".
    /// </summary>
    internal override string? InvalidReason() {
        string? reason = base.InvalidReason();
        if (reason is null &&
            (Player!.InPlaceMode() &&
             MaterialLinkContextFactory.SelectedPiece(Player!) == _piece &&
             ReferenceEquals(PaymentGameAccess.RightItem(Player!), _tool) &&
             SamePlacement(Player!, logAccepted: false) &&
             !Hud.IsPieceSelectionVisible() &&
             !InventoryGui.IsVisible() &&
             !Menu.IsVisible() &&
             Player!.HaveStamina(_tool!.m_shared.m_attack.m_attackStamina) &&
             (!_tool.m_shared.m_useDurability || _tool.m_durability > 0f))) {
            return null;
        }
        return reason ?? "cancelled";
    }

    protected override void Execute() {
        // Both scopes stay open for the whole method and are disposed in reverse order on return
        // or exception.
        using var _ = MaterialLinkScope.Enter(Context, false);
        using var action = PlacementActionScope.Enter(Player!);
        action.CheckedPiece = _piece;
        // The requirement check runs before Debit, so a failed check never debits; ??= keeps any
        // reason already set.
        if (!Player!.HaveRequirements(_piece, Player.RequirementMode.CanBuild) ||
            !Debit()) {
            Rejected ??= "action changed";
            return;
        }
        try {
            if (!Player.TryPlacePiece(_piece)) {
                Rejected ??= "placement rejected";
                Plugin.Debug(
                    $"Storage {Id}: build refused piece={_piece.name} " +
                    $"reason={Rejected} status={PaymentGameAccess.PlacementStatus(Player)}.");
                return;
            }
            // Consumed becomes true only after the piece is placed, so an exception from
            // CompleteBuild is logged as leaving the payment taken.
            Consumed = true;
            CompleteBuild();
        }
        catch {
            if (Consumed)
                Plugin.Log.LogError(
                    $"Storage {Id}: placement output started before an exception; " +
                    $"payment retained, world effects were not rolled back.");
            throw;
        }
    }

    /// <summary>
    /// Applies the effects of a successful placement: recent-piece entry, tool-use time, build
    /// stamina, skill progress, durability loss and the build effect.
    /// </summary>
    private void CompleteBuild() {
        Hud.instance.m_buildUi.AddRecentPiece(Player!.GetSelectedPiece()!);
        PaymentGameAccess.SetLastToolUseTime(Player!, Time.time);
        Player.UseStamina(PaymentGameAccess.BuildStamina(Player));
        var tool = Player.GetBuildTool();
        if (tool.m_skill != Skills.SkillType.None) {
            if (tool.m_skill == Skills.SkillType.Crafting)
                Game.instance.IncrementPlayerStat(PlayerStatType.RaiseSkillElementalMagicBuild, 1f);
            // Outstanding debt absorbs the skill gain: a debt of 2 drops to 1 and no skill is
            // raised this time.
            if (PaymentGameAccess.BuildRemoveDebt(Player) > 0) {
                PaymentGameAccess.SetBuildRemoveDebt(
                    Player, PaymentGameAccess.BuildRemoveDebt(Player) - 1);
            } else {
                Player.RaiseSkill(tool.m_skill, 1f);
                if (tool.m_skill == Skills.SkillType.Crafting)
                    Game.instance.IncrementPlayerStat(PlayerStatType.RaiseSkillElementalMagicUse, 1f);
            }
        }
        if (_tool!.m_shared.m_useDurability) {
            // Loss is the placement durability scaled by the global durability rate.
            _tool.m_durability -= PaymentGameAccess.PlaceDurability(Player, _tool)
                * Game.m_durabilityRate;
        }
        _tool.m_shared.m_buildEffect.Create(
            Player.transform.position, Quaternion.identity, null, 1f, -1, Player.GetZDOID());
    }
}

/// <summary>
/// Tracks the active placement on the current thread; each new scope remembers the previous one and
/// restores it on dispose, so nested scopes must be disposed innermost first.
/// </summary>
internal sealed class PlacementActionScope : IDisposable {
    [ThreadStatic]
    private static PlacementActionScope? _current;

    private readonly PlacementActionScope? _previous;
    private bool _disposed;

    private PlacementActionScope(Player player) {
        _previous = _current;
        Player = player;
        _current = this;
    }

    internal Player Player { get; }
    internal Piece? CheckedPiece { get; set; }
    internal static PlacementActionScope? Current => _current;
    internal static PlacementActionScope Enter(Player player) => new(player);

    public void Dispose() {
        // A second Dispose is ignored so it cannot restore a stale predecessor.
        if (_disposed)
            return;
        _disposed = true;
        _current = _previous;
    }
}

internal sealed class PlacementState : IDisposable {
    internal PlacementState(PlacementActionScope action, MaterialLinkScope link) {
        Action = action;
        Link = link;
    }
    internal PlacementActionScope Action { get; }
    internal MaterialLinkScope Link { get; }
    /// <summary>
    /// Releases the link scope first, then the action scope.
    /// </summary>
    public void Dispose() {
        Link?.Dispose();
        Action?.Dispose();
    }
}

internal sealed class CraftPaymentOperation : PaymentOperation {
    private readonly InventoryGui _gui;
    private readonly Recipe _recipe;
    private readonly ItemDrop.ItemData? _upgrade;
    private readonly int _quality;
    private readonly int _quantity;
    private readonly int _variant;
    private readonly CraftingStation? _station;

    internal override StorageOperationKind Kind => StorageOperationKind.Craft;

    /// <summary>
    /// The base receives the upgrade item's quality plus one: a fresh craft passes 1, upgrading a
    /// quality-2 item passes 3.
    /// </summary>
    internal CraftPaymentOperation(MaterialLinkContext context, InventoryGui gui)
        : base(context,
            (PaymentGameAccess.CraftUpgradeItem(gui)?.m_quality ?? 0) + 1,
            PaymentGameAccess.CraftQuantity(gui)) {
        _gui = gui;
        _recipe = context.Recipe!;
        _station = context.Station;
        _upgrade = PaymentGameAccess.CraftUpgradeItem(gui);
        _quality = _upgrade?.m_quality ?? 0;
        _quantity = PaymentGameAccess.CraftQuantity(gui);
        _variant = PaymentGameAccess.CraftVariant(gui);
    }

    /// <summary>
    /// Valid only while the inventory is open at the same station with the same recipe, upgrade
    /// item (still in the inventory at its captured quality), quantity and variant.
    /// </summary>
    internal override string? InvalidReason() {
        var reason = base.InvalidReason();
        return reason ?? (
            _gui != null &&
            InventoryGui.IsVisible() &&
            Player!.GetCurrentCraftingStation() == _station &&
            PaymentGameAccess.CraftRecipe(_gui) == _recipe &&
            MaterialLinkContextFactory.ForSelectedRecipe(Player!, LinkMode.Consumption)?.Recipe == _recipe &&
            PaymentGameAccess.CraftUpgradeItem(_gui) == _upgrade &&
            (_upgrade is null || (Player!.GetInventory().ContainsItem(_upgrade) && _upgrade.m_quality == _quality)) &&
            PaymentGameAccess.CraftQuantity(_gui) == _quantity &&
            PaymentGameAccess.CraftVariant(_gui) == _variant
                ? null
                : "cancelled");
    }

    protected override void Execute() {
        // The snapshot is taken before crafting so it reflects the inventory prior to any game
        // changes.
        var inventory = new PlayerInventorySnapshot(Player!);
        try {
            using (var _ = MaterialLinkScope.Enter(Context, false))
                PaymentGameAccess.Craft(_gui, Player!);
            // Storage was charged but the craft consumed nothing, so the player state and
            // inventory are rolled back.
            if (!Consumed && Debited) {
                PlayerRestored();
                inventory.Restore();
            }
            if (!Consumed)
                Rejected ??= "craft rejected";
        }
        catch {
            // On an exception nothing counts as consumed, and the player and inventory are rolled
            // back before rethrowing.
            Consumed = false;
            PlayerRestored();
            inventory.Restore();
            throw;
        }
    }
}

/// <summary>
/// Records each inventory item reference with its stack size and equipped flag.
/// </summary>
internal sealed class PlayerInventorySnapshot {
    private readonly Player _player;
    private readonly List<(ItemDrop.ItemData Item, int Stack, bool Equipped)> _items;

    internal PlayerInventorySnapshot(Player player) {
        _player = player;
        _items = player.GetInventory().GetAllItems()
            .Select(i => (i, i.m_stack, player.IsItemEquiped(i)))
            .ToList();
    }

    internal void Restore() {
        var all = _player.GetInventory().GetAllItems();
        // Items absent from the snapshot are found before the list is cleared, because the clear
        // empties it.
        var added = all.Where(i => !_items.Any(x => ReferenceEquals(x.Item, i))).ToList();
        all.Clear();
        // Snapshot items return at their saved stack sizes, so items removed during the craft come
        // back too.
        foreach (var item in _items) {
            item.Item.m_stack = item.Stack;
            all.Add(item.Item);
        }
        foreach (var item in added) {
            Attempt(() => _player.UnequipItem(item, true), "unequip");
        }
        Attempt(() => PaymentGameAccess.NotifyInventoryChanged(_player.GetInventory()), "change notification");
        // Only items equipped at snapshot time and no longer equipped are re-equipped.
        foreach (var item in _items.Where(item => item.Equipped && !_player.IsItemEquiped(item.Item))) {
            Attempt(() => _player.EquipItem(item.Item, false), "re-equip");
        }
    }

    /// <summary>
    /// Each restore step logs and swallows its own failure so later steps still run.
    /// </summary>
    private static void Attempt(Action action, string step) {
        try {
            action();
        }
        catch (Exception error) {
            Plugin.Log.LogWarning(
                $"Inventory restore {step} failed: {error.GetType().Name}: {error.Message}");
        }
    }
}
