/*
 * Moves one item from a nearby chest into a station as a container-access operation. Step finds a
 * chest the target can pick from and waits for a hold on it. Transfer then runs SupplyHandoff: it
 * re-checks, claims the station's ownership if unowned, removes one item, re-validates, sends and
 * shows feedback. Finish returns a debited item when no send was attempted, trying the chest, then
 * the player's inventory, then a drop, and queues the restore for retry if it fails. Finish also
 * shows the outcome message and the target's missing message after a no-stock finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

sealed class SupplyPaymentOperation : StorageOperation
{
    readonly SupplyTarget _target;
    readonly Vector3 _origin;
    readonly float _radius;
    /// <summary>
    /// Chosen by FindSource on the first Step and reused on later Steps while the hold is pending.
    /// </summary>
    Container? _source;
    bool _noStock;
    /// <summary>
    /// Set just before the target's Send, so a Send that throws still counts as attempted and no
    /// refund follows.
    /// </summary>
    bool _sendAttempted;
    bool _finished;
    /// <summary>
    /// True only when the handoff returned "dispatched"; read by SupplyAction.TryStart and by
    /// Finish.
    /// </summary>
    internal bool DispatchReturned { get; private set; }
    /// <summary>
    /// The chest hold and a clone of the item as it was before removal, both kept for restoring the
    /// debit.
    /// </summary>
    ContainerHold? _debitHold;
    ItemDrop.ItemData? _debitedItem;
    /// <summary>
    /// Number of items taken from the chest and not yet returned. It stays above zero after a
    /// delivery, so Finish pairs it with _sendAttempted and DispatchReturned.
    /// </summary>
    int _remaining;
    internal override StorageOperationKind Kind => StorageOperationKind.Supply;
    internal SupplyPaymentOperation(Player player, SupplyTarget target, Vector3 origin, float radius) : base(player)
    { _target = target; _origin = origin; _radius = radius; }
    /// <summary>
    /// A chest is usable when it passes container eligibility and BuildActionRules accepts its
    /// squared distance from the station origin against the radius.
    /// </summary>
    internal override bool CanUse(Container? chest)
        => chest != null && ContainerEligibility.Check(Player, chest, Settings, out _) && BuildActionRules.SourceEligible(
            (chest.transform.position - _origin).sqrMagnitude, null, _radius, false);
    /// <summary>
    /// Adds two checks to the base ones: a lost station, and the player displaced from the origin
    /// beyond the radius.
    /// </summary>
    internal override string? InvalidReason()
    {
        if (base.InvalidReason() is { } reason) return reason;
        if (_target.Station == null) return "station lost";
        if (BuildActionRules.IsPlayerDisplaced((Player.transform.position - _origin).sqrMagnitude, _radius))
            return "moved away";
        return null;
    }
    /// <summary>
    /// When no chest is found, the operation ends with insufficient stock and _noStock is set for
    /// the missing message. A null hold returns without finishing, so the same source is retried on
    /// the next Step.
    /// </summary>
    internal override void Step()
    {
        if (_source == null) { _source = FindSource(); if (_source == null) { _noStock = true; ContainerAccessService.Finish("insufficient stock"); return; } }
        var hold = ContainerAccessService.Acquire(this, _source); if (hold == null) return;
        ContainerAccessService.Finish(Transfer(hold));
    }
    /// <summary>
    /// Takes the first discovered chest, in discovery order, whose loaded inventory the target can
    /// pick from.
    /// </summary>
    Container? FindSource()
    {
        using var suppressed = MaterialLinkScope.Enter(null);
        foreach (var found in ContainerDiscovery.FindForAction(Player, _origin, _radius, Settings))
        {
            var inventory = ContainerApi.LoadInventory(found.Container);
            if (inventory != null && _target.Pick(new ContainerMaterialSource(inventory, Settings), Settings) != null)
                return found.Container;
        }
        return null;
    }
    string Transfer(ContainerHold hold)
    {
        // Everything is re-validated because the hold may be granted several Steps after the chest
        // was found.
        if (InvalidReason() != null || !hold.Valid() || !CanUse(hold.Chest)) return "action changed";
        if (!_target.CanReceive()) return "station changed";
        ItemDrop.ItemData? measured = null;
        var name = string.Empty;
        var prefab = string.Empty;
        var diagnostic = $"Storage {Id}: supply target={_target.GetType().Name} stage=preparing";
        var debitCheated = false;
        // Prepare and debit run inside a MaterialLinkScope entered with null; ready, send and
        // feedback run after it is disposed.
        var status = SupplyHandoff.Run<ZNetView>(() => MaterialLinkScope.Enter(null), () =>
        {
            var phase = "checking-carried";
            try
            {
                // An item the player already carries cancels the transfer, matching the interact
                // prefixes' fallback to the game.
                if (Player.GetInventory() is not { } carried || _target.Carried(carried))
                    return (null, "item carried");
                phase = "selecting-stock";
                measured = _target.Pick(new ContainerMaterialSource(hold.Inventory, Settings), Settings);
                if (measured == null) return (null, "stock changed");
                name = measured.m_shared.m_name; prefab = measured.m_dropPrefab != null ? measured.m_dropPrefab.name : string.Empty; debitCheated = measured.m_cheated;
                diagnostic += $" item={name} prefab={prefab} amount=1";
                phase = "resolving-station";
                var resolvedStation = _target.Station;
                var resolvedStationView = resolvedStation == null ? null : SupplyTarget.View(resolvedStation);
                if (resolvedStationView == null)
                    return (null, "station lost");
                // An unowned station view is claimed before sending; validity, ownership and room
                // are then checked again.
                var claimed = !resolvedStationView.HasOwner();
                phase = "preparing-owner";
                if (claimed) resolvedStationView.ClaimOwnership();
                if (!resolvedStationView.IsValid() || !resolvedStationView.HasOwner() || !_target.CanReceive())
                    return (null, "station changed");
                diagnostic = $@"Storage {Id}: supply target={_target.GetType().Name} uid={resolvedStationView.GetZDO().m_uid} " +
                    $"preparedOwner={resolvedStationView.GetZDO().GetOwner()} claimed={claimed} item={name} prefab={prefab} amount=1";
                Plugin.Debug(diagnostic + " stage=prepared-before-debit.");
                return (resolvedStationView, string.Empty);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"{diagnostic} phase={phase} failed before debit: {error}");
                throw;
            }
        }, view =>
        {
            _debitHold = hold;
            // The item is cloned before removal, so restores and logs keep its data whatever
            // RemoveItem does to the stack object.
            _debitedItem = measured!.Clone();
            var oldStack = measured.m_stack;
            try { return hold.Inventory.RemoveItem(measured, 1); }
            finally
            {
                // Counts what actually left the chest, even if RemoveItem throws. Example:
                // removing one from a stack of 5 leaves 4, giving 1; a stack of 1 that vanished
                // gives 1 - 0 = 1; a throw before any change gives 5 - 5 = 0.
                _remaining = Math.Max(0, oldStack - (hold.Inventory.ContainsItem(measured) ? measured.m_stack : 0));
                if (_remaining > 0) hold.Saved();
            }
        }, view =>
        {
            // Re-checks the station, hold and operation after the debit; throwing here leaves
            // _sendAttempted false, so Finish restores the item.
            if (view == null || !view.IsValid() || !view.HasOwner() || InvalidReason() != null || !hold.Valid() || !CanUse(hold.Chest) || !_target.CanReceive())
            {
                Plugin.Log.LogError($"{diagnostic} changed after debit before any send; not delivered, restoring observed debit.");
                throw new InvalidOperationException("Prepared station lost before dispatch.");
            }
            Plugin.Debug($"{diagnostic} stage=dispatch-attempt owner={view.GetZDO().GetOwner()}.");
        }, view =>
        {
            _sendAttempted = true;
            _target.Send(view, prefab, debitCheated);
        }, view => _target.ShowFeedback(Player, name), _ => { },
        error => Plugin.Log.LogError($"{diagnostic} dispatch failed after debit; delivery uncertain, no retry/refund: {error}"),
        error => Plugin.Log.LogWarning($"{diagnostic} feedback failed after dispatch: {error}"));
        // Any other status is a reason string from the handoff or from this method, and it leaves
        // DispatchReturned false.
        DispatchReturned = status == "dispatched";
        if (DispatchReturned) Plugin.Debug($"{diagnostic} stage=rpc-returned; no delivery acknowledgement.");
        return status;
    }
    /// <summary>
    /// Runs once. A _remaining above zero means an item left the chest, and it is restored only
    /// when no send was attempted. If the restore throws, RestoreDebit is queued on the shared
    /// recovery queue bound to the original session, and base.Finish still runs.
    /// </summary>
    internal override void Finish(StorageFinishReason reason)
    {
        if (_finished) return;
        _finished = true;
        var failed = _remaining > 0;
        try { if (!_sendAttempted && failed) RestoreDebit(); }
        catch (Exception ex)
        {
            // Queue the restore for retry and always release below.
            RecoveryQueue.Shared.Add(() => IsOriginalSession, RestoreDebit, () =>
                Plugin.Log.LogError($"Storage {Id}: session ended with unresolved supply compensation: {Outstanding()}."),
                (failure, attempts) => Plugin.Log.LogError($"Storage {Id}: supply compensation retry {attempts} failed; outstanding: {Outstanding()}. {failure.Message}"));
            Plugin.Log.LogError($"Storage {Id}: supply compensation pending; outstanding: {Outstanding()}. {ex.Message}");
        }
        finally { base.Finish(reason); }
        // Shown only when an item was debited and the dispatch did not return. It reports
        // uncertain delivery after a send attempt; otherwise it reports returned or pending,
        // depending on what the restore left.
        if (failed && !DispatchReturned && Player == Player.m_localPlayer)
        {
            Player.Message(MessageHud.MessageType.Center, _sendAttempted
                ? "Supply delivery is uncertain. Check the log."
                : _remaining == 0 ? "Supply stopped before sending; item returned." : "Supply stopped; item recovery is pending. Check the log.");
        }
        // The gate limits the missing-stock message to once per held input on the same station.
        if (_noStock && Player == Player.m_localPlayer && SupplyAction.Messages.TryShowMissing()) Player.Message(MessageHud.MessageType.Center, _target.MissingMessage);
    }
    string Outstanding() => $"{_remaining}x {_debitedItem?.m_shared?.m_name ?? "unknown item"}";
    /// <summary>
    /// Restores in order: the original chest if the hold is still held, valid and usable; then the
    /// player's inventory; then a drop one unit above the player. It refuses to act for another
    /// session, so a queued retry fails instead of restoring to a different player.
    /// </summary>
    void RestoreDebit()
    {
        if (_remaining <= 0) return;
        if (!IsOriginalSession)
            throw new InvalidOperationException("Supply compensation belongs to a different session/player.");
        if (_debitHold != null && Holds.Contains(_debitHold) && _debitHold.Valid() && CanUse(_debitHold.Chest))
            RestoreTo(_debitHold.Inventory, true);
        if (_remaining > 0) RestoreTo(Player.GetInventory(), false);
        if (_remaining > 0)
        {
            var drop = _debitedItem!.Clone(); drop.m_stack = _remaining;
            if (!ItemDrop.DropItem(drop, _remaining, Player.transform.position + Vector3.up, Quaternion.identity)) throw new InvalidOperationException("Could not create supply compensation drop.");
            _remaining = 0;
            Plugin.Log.LogWarning($"Storage {Id}: supply compensation dropped beside player.");
        }
    }
    /// <summary>
    /// Success is measured by the rise in matching-type stack totals, not by the add call. Example:
    /// with _remaining 1, 4 matching before and 5 after leaves 0, while no change leaves 1 for the
    /// next fallback. The chest is saved even when the add throws.
    /// </summary>
    void RestoreTo(Inventory inventory, bool storage)
    {
        var copy = _debitedItem!.Clone();
        copy.m_stack = _remaining;
        int Count() => inventory.GetAllItems().Where(i => i?.m_shared != null && i.IsSameType(copy)).Sum(i => i.m_stack);
        var before = Count();
        try
        {
            if (storage) ContainerRefundPlacement.Restore(inventory, copy, Settings); else inventory.AddItem(copy);
        }
        finally { _remaining = Math.Max(0, _remaining - Math.Max(0, Count() - before)); if (storage) _debitHold!.Saved(); }
    }
}
