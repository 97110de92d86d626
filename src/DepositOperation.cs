/*
 * Runs a store-nearby pass that moves eligible items from the player's inventory into nearby
 * containers that already hold matching items, then reports the result. DepositOperation keeps its
 * progress in _containers and _index, so Step can return early when a chest hold is not available
 * and resume later at the same container. Eligible and Sendable decide per item what may leave,
 * and Sendable leaves portal materials at their keep floors. Finish gathers the totals into
 * DepositOutcome, and its Message turns them into one line for the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    /// <summary>
    /// Counters and flags gathered over one deposit pass; Step and Finish set them and Message
    /// reads them.
    /// </summary>
    internal sealed class DepositOutcome
    {
        internal bool Cancelled, TimedOut;
        internal int Moved, Checked, Unavailable;
        internal bool Matched, Remaining, RelevantAccessFailure, NoItems, HeldItem, Failed, KeepRequirementsUnavailable;

        /// <summary>
        /// Checks run in priority order and the first match wins. For example, Moved = 3 with
        /// Remaining and RelevantAccessFailure set gives 'Some storage was unavailable.', while
        /// Moved = 0, Checked = 2, Unavailable = 0 and Matched = false gives 'No available
        /// container holds these items.' A null result means no message is shown.
        /// </summary>
        internal string Message()
        {
            if (Cancelled) return null;
            if (KeepRequirementsUnavailable) return "Couldn't read portal materials. Check the log.";
            if (TimedOut) return Moved > 0
                ? "Some items were stored, but storage stopped responding."
                : "Storage did not respond. Try again.";
            if (Failed) return "Couldn't finish storing items. Check the log.";
            if (HeldItem) return "Finish moving the held item first.";
            if (NoItems) return "Nothing eligible to store.";
            if (Moved > 0) return Remaining && RelevantAccessFailure ? "Some storage was unavailable." : null;
            if (Unavailable > 0 || Checked == 0) return "No eligible storage.";
            if (!Matched) return "No available container holds these items.";
            return "No room in matching containers.";
        }
    }

    internal sealed class DepositOperation : StorageOperation
    {
        private readonly InventoryGui _gui;
        private readonly Inventory _source;
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
        private readonly DepositOutcome _outcome = new DepositOutcome();
        /// <summary>
        /// Caches each item's identity so that it is built, and its catalogue facts are read, once
        /// per pass.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, ItemIdentity> _identities = new Dictionary<ItemDrop.ItemData, ItemIdentity>();
        /// <summary>
        /// First decision text for each item, kept for the summary debug line in Finish.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, string> _decisionLog = new Dictionary<ItemDrop.ItemData, string>();
        private IReadOnlyList<NearbyContainer> _containers;
        /// <summary>
        /// Position in _containers; it persists across Step calls.
        /// </summary>
        private int _index;
        private DepositPolicy _policy;
        /// <summary>
        /// Keep floors by item name from PortalKeepRequirements; Sendable applies no floor while
        /// this is null.
        /// </summary>
        private IReadOnlyDictionary<string, long> _keepFloors;
        internal override StorageOperationKind Kind => StorageOperationKind.Deposit;

        internal DepositOperation(Player player, InventoryGui gui) : base(player)
        {
            _gui = gui;
            _source = player.GetInventory();
        }

        /// <summary>
        /// The operation stays valid only while the inventory screen is open and no container is
        /// open; otherwise it reports 'cancelled'.
        /// </summary>
        internal override string InvalidReason()
        {
            var reason = base.InvalidReason();
            return reason ?? (_gui != null && InventoryGui.IsVisible() && !_gui.IsContainerOpen() ? null : "cancelled");
        }
        internal override bool CanUse(Container chest)
        {
            // Distances are compared squared, which avoids a square root: with DepositRange 20, a
            // chest passes when its squared distance is at most 400.
            return chest != null
                && (chest.transform.position - Player.transform.position).sqrMagnitude <= Settings.DepositRange * Settings.DepositRange
                && ContainerEligibility.Check(Player, chest, Settings, out _);
        }
        /// <summary>
        /// Each call continues where the previous one stopped. Normal endings call
        /// ContainerAccessService.Finish, but a null chest hold makes it return without finishing.
        /// </summary>
        internal override void Step()
        {
            // While an item is being dragged, the inventory is left alone and the pass ends at
            // once.
            if (PatchContracts.DragItemField.GetValue(_gui) != null)
            {
                _outcome.HeldItem = true;
                ContainerAccessService.Finish("held item");
                return;
            }

            // Setup runs only on the first call, before discovery has filled _containers.
            if (_containers == null)
            {
                if (StorageTrace.Enabled)
                {
                    StorageTrace.Event(
                        "deposit-policy",
                        string.Format(
                            "range={0} keepRows={1} woodPortals={2} stonePortals={3} alwaysKeep={4} alwaysSend={5} markers={6}",
                            Settings.DepositRange,
                            Settings.KeepInventoryRows,
                            Settings.KeepPortalMaterials,
                            Settings.KeepStonePortalMaterials,
                            string.Join(",", Settings.AlwaysKeep),
                            string.Join(",", Settings.AlwaysSend),
                            Settings.UseContainerMarkers),
                        Id);
                }

                // The floors must be read before any item is judged, because Sendable consults
                // them. If they can't be read, the pass ends with KeepRequirementsUnavailable set.
                if (!PortalKeepRequirements.TryRead(
                    Settings.KeepPortalMaterials,
                    Settings.KeepStonePortalMaterials,
                    out _keepFloors,
                    out string keepRequirementError))
                {
                    _outcome.KeepRequirementsUnavailable = true;
                    Plugin.Log.LogWarning("Store Nearby could not read kept portal materials: " + keepRequirementError);
                    ContainerAccessService.Finish("portal materials unavailable");
                    return;
                }
                else if (Settings.KeepPortalMaterials > 0 || Settings.KeepStonePortalMaterials > 0)
                {
                    if (Plugin.DebugLogging?.Value ?? false)
                    {
                        var materials = new List<string> { "piece_workbench" };
                        if (Settings.KeepPortalMaterials > 0)
                            materials.Add($"{Settings.KeepPortalMaterials} portal_wood");
                        if (Settings.KeepStonePortalMaterials > 0)
                        {
                            materials.Add("piece_stonecutter");
                            materials.Add($"{Settings.KeepStonePortalMaterials} portal_stone");
                        }
                        var floorTexts = new List<string>();
                        foreach (var floor in _keepFloors)
                            floorTexts.Add($"{floor.Key}:{floor.Value}");
                        Plugin.Debug($"Deposit {Id} keep materials ({string.Join(" + ", materials)}): {string.Join(", ", floorTexts)}.");
                    }
                }

                // _items is fixed here, and Sendable checks eligibility and presence again each
                // time it is asked.
                foreach (var item in _source.GetAllItems())
                    if (Eligible(item)) _items.Add(item);
                if (!DepositTransfer.HasRemaining(_source, _items, Sendable))
                {
                    _outcome.NoItems = true;
                    ContainerAccessService.Finish("no items");
                    return;
                }
                // Each candidate that discovery skips counts toward Unavailable, which can steer
                // Message toward 'No eligible storage.'
                _containers = ContainerDiscovery.FindNearby(
                    Player,
                    Player.transform.position,
                    Settings.DepositRange,
                    Settings,
                    null,
                    reason =>
                    {
                        _outcome.Unavailable++;
                        Plugin.Debug($"Storage {Id}: skipped {reason}.");
                    },
                    () =>
                    {
                        StorageTrace.Event("discovery-failed", "nearby-container enumeration failed", Id);
                    });
            }

            // The loop stops as soon as nothing sendable remains, so later containers are not
            // opened.
            while (_index < _containers.Count && DepositTransfer.HasRemaining(_source, _items, Sendable))
            {
                var chest = _containers[_index].Container;
                // Each skipped chest still advances _index, so a resumed Step does not retry it.
                if (!CanUse(chest)) { _outcome.Unavailable++; _index++; continue; }
                var inventory = ContainerApi.LoadInventory(chest);
                if (inventory == null)
                {
                    if (StorageTrace.Enabled)
                        StorageTrace.Chest("candidate-skipped", chest, Id, "inventory unavailable");
                    _outcome.Unavailable++; _index++; continue;
                }
                var marker = ContainerPolicyApi.ReadMarker(inventory, Settings.UseContainerMarkers);
                if (!marker.CanDeposit)
                {
                    if (StorageTrace.Enabled)
                        StorageTrace.Chest("candidate-skipped", chest, Id, "marker excludes deposit");
                    _outcome.Unavailable++; _index++; continue;
                }
                // Only chests that already hold at least one still-sendable item are used; the
                // others count as checked without being held.
                bool localMatch = false;
                foreach (var item in _items)
                    if (Sendable(item) > 0 && DepositTransfer.HasMatchingContents(inventory, item.m_shared.m_name, marker)) localMatch = true;
                if (StorageTrace.Enabled)
                    StorageTrace.Chest(
                        "candidate-matching",
                        chest,
                        Id,
                        $"localMatch={localMatch} inventoryRecords={inventory.GetAllItems().Count}");
                if (!localMatch)
                {
                    _outcome.Checked++; _index++; continue;
                }

                var hold = ContainerAccessService.Acquire(this, chest);
                // Returns without advancing _index, so the next Step call tries this chest again.
                if (hold == null) return;
                _outcome.Checked++;
                var result = new DepositTransferResult();
                try
                {
                    foreach (var item in _items)
                    {
                        if (Sendable(item) == 0) continue;
                        DepositTransfer.MoveIntoAvailableSpace(
                            _source,
                            hold.Inventory,
                            item,
                            Settings.UseContainerMarkers,
                            () =>
                            {
                                // Checked during the move; if the chest leaves range or the hold
                                // lapses, StorageAbort stops the transfer.
                                if (!CanUse(chest) || !hold.Valid())
                                    throw new StorageAbort("held chest changed");
                            },
                            hold.Saved,
                            result,
                            Sendable);
                    }
                }
                finally
                {
                // This block runs even when a move aborts, so partial progress is counted and the
                // hold is released.
                if (StorageTrace.Enabled)
                        StorageTrace.Chest(
                            "candidate-moved",
                            chest,
                            Id,
                            $"units={result.Moved} matched={result.Matched}");
                    _outcome.Moved = StorageRules.SaturatingAdd(_outcome.Moved, result.Moved);
                    _outcome.Matched |= result.Matched;
                    try
                    {
                        foreach (var item in _items)
                            DepositTransfer.RemoveEmptySourceReference(_source, item);
                        // The chest is saved only when something changed and this client owns its
                        // network view.
                        if (result.Changed && hold.View != null && hold.View.IsValid() && hold.View.IsOwner())
                            ContainerApi.Save(chest);
                    }
                    finally { hold.Release(); Holds.Remove(hold); }
                }
                _index++;
            }
            ContainerAccessService.Finish("completed");
        }

        /// <summary>
        /// Called repeatedly through Sendable, so the identity is cached and only the first
        /// decision for each item is logged.
        /// </summary>
        private bool Eligible(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || string.IsNullOrWhiteSpace(item.m_shared.m_name)) return false;
            _policy ??= DepositItemCatalogue.GetPolicy(Settings);
            // Equipped items, quest items and items in kept rows are passed to the policy as
            // protected.
            var protectedItem = item.m_equipped || Player.IsItemEquiped(item)
                || item.m_shared.m_questItem
                || InventoryKeepRules.KeepsRow(item.m_gridPos.y, _source.GetHeight(), Settings.KeepInventoryRows);
            if (!_identities.TryGetValue(item, out var identity)) identity = PrepareIdentity(item);
            var decision = _policy.Decide(identity, protectedItem, null);
            var itemName = identity.Prefab ?? identity.Key;
            if ((Plugin.DebugLogging?.Value ?? false) || StorageTrace.Enabled)
            {
                if (!_decisionLog.ContainsKey(item))
                {
                    _decisionLog[item] = $"{itemName}: {decision.Decision} ({decision.Reason})";
                    if (StorageTrace.Enabled)
                        StorageTrace.Event("item-decision", _decisionLog[item], Id);
                }
            }

            return decision.Decision == DepositDecision.Send;
        }

        /// <summary>
        /// How many units may leave this stack after the portal keep floor.
        ///
        /// Only stacks at the current world level count toward the floor; older
        /// stacks may be sent whole.
        /// </summary>
        private int Sendable(ItemDrop.ItemData item)
        {
            // Items that have left the inventory or become ineligible yield 0.
            if (item?.m_shared == null || item.m_stack <= 0 || !_source.ContainsItem(item) || !Eligible(item))
                return 0;
            // If no floor applies, or the stack comes from an older world level, the whole stack
            // may go.
            if (_keepFloors == null || !_keepFloors.TryGetValue(item.m_shared.m_name, out long floor)
                || item.m_worldLevel < Game.m_worldLevel)
                return item.m_stack;

            // kept totals every current-level stack with the same name; for example, stacks of 30
            // and 20 give 50 for either stack, and SendableAmount weighs that total against the
            // floor.
            long kept = 0;
            foreach (var candidate in _source.GetAllItems())
            {
                if (candidate?.m_shared == null || candidate.m_stack <= 0) continue;
                if (candidate.m_shared.m_name != item.m_shared.m_name) continue;
                if (candidate.m_worldLevel < Game.m_worldLevel) continue;
                kept += candidate.m_stack;
            }
            return InventoryKeepRules.SendableAmount(item.m_stack, kept, floor);
        }

        /// <summary>
        /// Builds the identity from the drop prefab, the normalized name and the localized name. It
        /// then makes one Decide call with a factory that reads catalogue facts from ObjectDB,
        /// discards the result, and leaves later calls in Eligible to pass no factory.
        /// </summary>
        private ItemIdentity PrepareIdentity(ItemDrop.ItemData item)
        {
            var identity = new ItemIdentity(item.m_dropPrefab?.name,
                StorageRules.NormalizeItemName(item.m_shared.m_name),
                Localization.instance.Localize(item.m_shared.m_name));
            _policy.Decide(
                identity,
                false,
                () => DepositItemCatalogue.ReadFacts(identity, item, ObjectDB.instance));
            _identities[item] = identity;
            return identity;
        }
        internal override void Finish(StorageFinishReason reason)
        {
            base.Finish(reason);
            // Remaining is computed again after all moves, because Message depends on it.
            _outcome.Remaining = DepositTransfer.HasRemaining(_source, _items, Sendable);
            // A completed pass that moved nothing and left nothing behind is reported as having
            // nothing to store.
            if (reason.Category == StorageFinishCategory.Completed && _outcome.Moved == 0 && !_outcome.Remaining)
                _outcome.NoItems = true;
            if (_decisionLog.Count > 0)
                Plugin.Debug($"Deposit {Id} item decisions: {string.Join("; ", _decisionLog.Values)}.");
            _outcome.Cancelled = reason.Category == StorageFinishCategory.Cancelled;
            _outcome.TimedOut = reason.Category == StorageFinishCategory.Timeout;
            // Any other unfinished ending counts as an access failure, and also as Failed when its
            // category is Error.
            if (reason.Category != StorageFinishCategory.Completed && !_outcome.Cancelled && !_outcome.NoItems && !_outcome.HeldItem)
            {
                _outcome.Unavailable++;
                _outcome.RelevantAccessFailure = true;
                _outcome.Failed = reason.Category == StorageFinishCategory.Error;
            }
            Plugin.Debug($"Deposit {Id}: movedUnits={_outcome.Moved}, checkedChests={_outcome.Checked}, unavailableChests={_outcome.Unavailable}, matched={_outcome.Matched}, remaining={_outcome.Remaining}, reason={reason}.");
            if (StorageTrace.Enabled)
                StorageTrace.Event(
                    "deposit-outcome",
                    string.Format(
                        "movedUnits={0} checked={1} unavailable={2} matched={3} remaining={4} reason={5} message={6}",
                        _outcome.Moved,
                        _outcome.Checked,
                        _outcome.Unavailable,
                        _outcome.Matched,
                        _outcome.Remaining,
                        reason,
                        _outcome.Message() ?? "none"),
                    Id);
            var message = _outcome.Message();
            // Feedback appears only for the local player while the inventory screen is visible,
            // and only when DepositFeedback is on.
            if (Settings.DepositFeedback && message != null && Player == global::Player.m_localPlayer && InventoryGui.IsVisible())
                Player.Message(MessageHud.MessageType.Center, message);
        }
    }
}
