/*
 * Pays a crafting or building cost from the player's inventory and nearby containers, holding
 * every container it will draw from before anything is removed. Step plans once: it finds
 * candidate containers, works out what the player lacks, aborts if the sources cannot cover it
 * after reserves, and acquires the containers the plan uses one by one, returning while an acquire
 * is pending and resuming at _index on the next Step. Execute, supplied by a subclass, runs once
 * all holds are re-checked. Debit must succeed before CreateIrreversibleOutput, which marks the
 * payment consumed. Finish then commits the ledger of removals, or otherwise gives each removal
 * back, queueing a retry if that throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace LocalCraftFromStoragePrime;

abstract internal class PaymentOperation : StorageOperation
{
    /// <summary>
    /// Shared link context: origin, station, mode, recipe or piece and the feature distance all
    /// come from here.
    /// </summary>
    internal readonly MaterialLinkContext Context;
    /// <summary>
    /// The full cost, built from Resources with the upgrader flag, quality and multiplier; nothing
    /// the player carries is subtracted here.
    /// </summary>
    internal readonly IReadOnlyList<MaterialAmount> Required;
    /// <summary>
    /// Null until the first Step plans; that null is what makes planning run only once.
    /// </summary>
    List<NearbyContainer> _sources;
    /// <summary>
    /// Containers the plan actually draws from, in acquisition order; _index is the next one still
    /// to acquire.
    /// </summary>
    List<Container> _acquire;
    int _index;
    /// <summary>
    /// Debited makes Debit run at most once, and Consumed selects commit over compensation in
    /// Finish.
    /// </summary>
    internal bool Debited, Consumed, Cheated;
    /// <summary>
    /// Reason Debit gives when it refuses; Step uses it as the finish message when nothing was
    /// consumed.
    /// </summary>
    protected string Rejected;
    /// <summary>
    /// Every removal is recorded here with its amount so Finish can commit it or give it back.
    /// </summary>
    readonly PaymentLedger<DebitSource> _ledger = new();

    protected abstract void Execute();

    /// <summary>
    /// A recipe, when present, takes precedence over the piece's requirement list.
    /// </summary>
    internal Piece.Requirement[] Resources => Context.Recipe
        ? Context.Recipe.m_resources
        : Context.Piece.m_resources;

    protected PaymentOperation(MaterialLinkContext context, int quality, int multiplier) : base(context.Player)
    {
        Context = context;
        Required = MaterialRequirements.CreateForOperation(
            Resources,
            Context.Station?.m_upgrader == true,
            quality,
            multiplier);
    }

    // Placement is the central-station exception: its stock continues to follow
    // the live player, while its eligibility and exit remain anchored to the
    // authorised placement origin.
    internal virtual bool UsesLivePlayerRange => false;

    /// <summary>
    /// A chest qualifies if it passes the shared eligibility check and BuildActionRules accepts its
    /// squared distance from the origin, plus its squared distance from the live player when
    /// UsesLivePlayerRange is true.
    /// </summary>
    internal override bool CanUse(Container chest)
    {
        if (chest == null || !ContainerEligibility.Check(Player, chest, Settings, out _))
            return false;
        var sourceDistance = (chest.transform.position - Context.Origin).sqrMagnitude;
        float? playerDistance = UsesLivePlayerRange
            ? (chest.transform.position - Player.transform.position).sqrMagnitude
            : null;
        return BuildActionRules.SourceEligible(
            sourceDistance,
            playerDistance,
            Context.FeatureDistance(Settings),
            UsesLivePlayerRange);
    }

    internal override string InvalidReason()
    {
        var reason = base.InvalidReason();
        if (reason != null) return reason;
        // Besides the base reasons, the action counts as changed when the station has moved or the
        // player has been displaced from the origin relative to the feature distance.
        return StationMoved() || BuildActionRules.IsPlayerDisplaced(
            (Player.transform.position - Context.Origin).sqrMagnitude,
            Context.FeatureDistance(Settings))
            ? "origin changed"
            : null;
    }

    bool StationMoved()
    {
        var station = Context.Station;
        var origin = Context.StationOrigin;
        // The reference test comes first: with no station or no recorded station origin there is
        // nothing to compare, so it cannot have moved.
        if (station is null || !origin.HasValue) return false;

        // A destroyed Unity object can be non-null in managed code. Support Unity's
        // overloaded comparison before touching any transform on it.
        if (station == null) return true;
        try
        {
            return BuildActionRules.IsStationDisplaced(
                (station.transform.position - origin.Value).sqrMagnitude);
        }
        catch
        {
            // Any failure while reading the station's position is treated as a move, which
            // invalidates the action.
            return true;
        }
    }

    override internal void Step()
    {
        if (_sources == null)
        {
            var distance = Context.FeatureDistance(Settings);
            // Placement uses the action-specific search; every other mode uses the general nearby
            // search, both with the same origin, distance and station.
            _sources = (Context.Mode == LinkMode.Placement
                    ? ContainerDiscovery.FindForAction(
                        Player,
                        Context.Origin,
                        distance,
                        Settings,
                        Context.Station)
                    : ContainerDiscovery.FindNearby(
                        Player,
                        Context.Origin,
                        distance,
                        Settings,
                        Context.Station))
                .ToList();
            IReadOnlyList<MaterialAmount> shortfalls;
            // Shortfalls are the parts of Required the player's own inventory does not hold.
            using (MaterialLinkScope.Enter(null))
                shortfalls = StorageRules.CalculateShortfalls(
                Required,
                key => Player.GetInventory().CountItems(key.Name, key.Quality));
            var inventories = _sources.Select(s => new ContainerMaterialSource(ContainerApi.LoadInventory(s.Container), Settings)).ToList();
            // Fails before any chest is acquired when the containers together cannot cover the
            // shortfall without dipping into their reserves.
            if (!StorageRules.CanCoverShortfalls(
                    shortfalls,
                    inventories.Count,
                    (i, key) => inventories[i].Count(key.Name, key.Quality),
                    (i, key) => inventories[i].Reserve(key.Name, Settings)))
                throw new StorageAbort("insufficient stock");
            var steps = StorageRules.PlanWithdrawals(
                shortfalls,
                inventories.Count,
                (i, key) => inventories[i].Count(key.Name, key.Quality),
                (i, key) => inventories[i].Reserve(key.Name, Settings));
            // Only containers that appear in a planned step are acquired, each once, sorted by ZDO
            // user ID then ID, so every operation takes the same containers in the same order.
            _acquire = steps.Select(s => _sources[s.SourceIndex].Container)
                .Distinct()
                .OrderBy(c => ContainerApi.GetView(c).GetZDO().m_uid.UserID)
                .ThenBy(c => ContainerApi.GetView(c).GetZDO().m_uid.ID)
                .ToList();
        }

        while (_index < _acquire.Count)
        {
            // A null result means the hold is not granted yet; Step returns and retries the same
            // index on its next call.
            if (ContainerAccessService.Acquire(this, _acquire[_index]) == null) return;
            _index++;
        }

        // Everything is re-checked once all holds are in place, since the origin, the player or a
        // chest may have changed while acquiring.
        if (InvalidReason() != null || Holds.Any(h =>
                !h.Valid() || !CanUse(h.Chest)))
            throw new StorageAbort("action changed");
        // Executing points at this operation only while Execute runs; the finally clears it even
        // when Execute throws.
        PaymentAction.Executing = this;
        try { Execute(); } finally { PaymentAction.Executing = null; }
        ContainerAccessService.Finish(Consumed ? "completed" : Rejected ?? "action rejected");
    }

    internal bool Debit()
    {
        if (Debited)
            return true;
        if (InvalidReason() != null || Holds.Any(h =>
                !h.Valid() || !CanUse(h.Chest)))
        {
            Rejected = "action changed";
            return false;
        }

        // Narrows the discovered containers to those actually held, keeping discovery order;
        // containers that were never acquired drop out.
        var sources = _sources
            .Select(s => Holds.FirstOrDefault(h => h.Chest == s.Container))
            .Where(h => h != null)
            .ToList();
        // Index 0 is the player. Containers follow in validated order.
        var inventories = new List<Inventory> { Player.GetInventory() };
        inventories.AddRange(sources.Select(h => h.Inventory));
        var containerSources = sources
            .Select(h => new ContainerMaterialSource(h.Inventory, Settings))
            .ToList();
        // With nothing counted as already held, this is the whole requirement, to be withdrawn
        // from the player first in index terms and then from the held containers.
        IReadOnlyList<MaterialAmount> required = StorageRules.CalculateShortfalls(Required,
            _ => 0);
        using (MaterialLinkScope.Enter(null))
        {
            // The player is source 0 with no reserve; each container source is offset by one and
            // keeps its reserve.
            var steps = StorageRules.PlanWithdrawals(
                required,
                inventories.Count,
                (i, key) => i == 0
                    ? inventories[i].CountItems(key.Name, key.Quality)
                    : containerSources[i - 1].Count(key.Name, key.Quality),
                (i, key) => i == 0
                    ? 0
                    : containerSources[i - 1].Reserve(key.Name, Settings));
            // A non-empty requirement with no plan means the held stock no longer covers it, so
            // nothing is removed.
            if (required.Count > 0 && steps.Count == 0)
            {
                Rejected = "stock changed";
                return false;
            }
            Cheated = Player.GetInventory().ItemCheated(Resources);
            foreach (var step in steps)
            {
                var inventory = inventories[step.SourceIndex];
                var source = step.SourceIndex == 0 ? null : sources[step.SourceIndex - 1];
                var remaining = step.Amount;
                // Iterates over a snapshot because RemoveItem can drop items from the live list.
                foreach (var item in inventory.GetAllItems().ToArray())
                {
                    if (remaining == 0) break;
                    // Skips items a container source refuses, items of another name, items below
                    // the game's world level, and, when the key's quality is zero or more, items
                    // of any other quality.
                    if (item?.m_shared == null || item.m_stack <= 0) continue;
                    if (step.SourceIndex > 0 && !containerSources[step.SourceIndex - 1].Allows(item))
                        continue;
                    if (item.m_shared.m_name != step.Key.Name
                        || item.m_worldLevel < Game.m_worldLevel)
                        continue;
                    if (step.Key.Quality >= 0
                        && item.m_quality != step.Key.Quality)
                        continue;
                    var amount = Math.Min(remaining, item.m_stack);
                    var debit = new DebitSource(
                        inventory,
                        source,
                        item);
                    // The removed count is read back in finally, so a throwing RemoveItem still
                    // records what actually left. Example: a stack of 10 asked for 4 leaves 6, so
                    // 4 is recorded; a stack of 3 asked for 3 disappears, so all 3 are recorded.
                    var before = item.m_stack;
                    var removed = 0;
                    try { inventory.RemoveItem(item, amount); }
                    finally
                    {
                        removed = inventory.ContainsItem(item)
                            ? before - item.m_stack
                            : before;
                        debit.Remaining = removed;
                        _ledger.Record(debit, removed);
                        source?.Saved();
                    }
                    Cheated |= item.m_cheated;
                    remaining -= removed;
                }
                // Removals already recorded stay in the ledger, so the abort leads Finish to give
                // them back.
                if (remaining != 0) throw new StorageAbort("debit changed");
            }
        }
        // Saves every held chest, not only those that were drawn from, and marks each hold saved.
        foreach (var hold in Holds)
        {
            ContainerApi.Save(hold.Chest);
            hold.Saved();
        }
        Debited = true;
        Plugin.Debug($"Storage {Id}: escrow debited sources={inventories.Count} materials={required.Count}.");
        return true;
    }

    bool _playerRestored;

    protected void PlayerRestored() => _playerRestored = true;

    /// <summary>
    /// Refuses to produce output unpaid, and marks the payment consumed before the ledger creates
    /// the output.
    /// </summary>
    internal TOutput CreateIrreversibleOutput<TOutput>(Func<TOutput> createOutput)
    {
        if (!Debited)
            throw new InvalidOperationException("Placement reached output without payment.");
        Consumed = true;
        return _ledger.CommitBefore(createOutput);
    }

    /// <summary>
    /// On failure to commit or compensate, the work is handed to the shared recovery queue, which
    /// retries only while this operation's original session lasts and logs once it is abandoned;
    /// base Finish always runs.
    /// </summary>
    internal override void Finish(StorageFinishReason reason)
    {
        try
        {
            if (Consumed)
                _ledger.Commit();
            else
                _ledger.Compensate(Restore);
        }
        catch (Exception e)
        {
            Recovery.Add(() => IsOriginalSession, () => _ledger.Compensate(Restore), () =>
                Plugin.Log.LogError($"Storage {Id}: session ended with unresolved compensation; automatic retry stopped. Outstanding: {Outstanding()}"),
                (failure, attempts) => Plugin.Log.LogError($"Storage {Id}: compensation retry {attempts} failed; outstanding: {Outstanding()}. {failure.Message}"));
            Plugin.Log.LogError($"Storage {Id}: compensation pending; retain this session. {e.Message}");
        }
        finally { base.Finish(reason); }
        // Only an unconsumed payment shows a message, and only to the local player.
        var message = Consumed ? null : MessageFor(reason);
        if (message != null && Player == Player.m_localPlayer)
            Player.Message(MessageHud.MessageType.Center, message);
    }

    internal static string MessageFor(StorageFinishReason reason) => PaymentMessages.For(reason);

    void Restore(DebitSource source, int amount)
    {
        // RemovePiece may already have consumed/destroyed these exact materials.
        // Once the player clone has been opened/closed, re-adding their snapshot
        // would duplicate them. Allow only an explicitly closed original hold.
        if (_playerRestored && source.Hold == null)
        {
            source.Remaining = 0;
            return;
        }
        if (source.Remaining <= 0)
            return;
        if (!IsOriginalSession)
            throw new InvalidOperationException("Compensation belongs to a different session/player.");
        // Player debits go back to their own inventory; container debits only while their hold is
        // still held and valid.
        var inventory = source.Hold == null
            ? source.Inventory
            : Holds.Contains(source.Hold) && source.Hold.Valid()
                ? source.Inventory
                : null;
        if (inventory != null)
            RestoreTo(inventory, source, source.Hold != null);
        // Whatever the source could not take goes to the local player's inventory, then any
        // remainder is dropped one unit up from the player, or from the origin when there is no
        // player.
        if (source.Remaining > 0 && Player != null && Player == Player.m_localPlayer)
            RestoreTo(Player.GetInventory(), source, false);
        if (source.Remaining > 0)
        {
            var clone = source.Item.Clone();
            clone.m_stack = source.Remaining;
            if (ItemDrop.DropItem(clone, source.Remaining, (Player != null
                    ? Player.transform.position
                    : Context.Origin) + Vector3.up, Quaternion.identity) == null)
                throw new InvalidOperationException("Could not create compensation drop.");
            source.Remaining = 0;
            Plugin.Log.LogWarning($"Storage {Id}: original source unavailable/full; compensation dropped beside player.");
        }
    }

    /// <summary>
    /// Counts how many matching items the inventory gains rather than trusting the add call; the
    /// count runs in finally so a partial add still reduces Remaining. Example: Remaining 5, 2
    /// present before and 6 after gives 4 restored and 1 still owed.
    /// </summary>
    void RestoreTo(Inventory inventory, DebitSource source, bool storage)
    {
        var clone = source.Item.Clone();
        clone.m_stack = source.Remaining;
        int Present() => inventory.GetAllItems()
            .Where(i => i != null && i.m_shared != null && i.IsSameType(clone))
            .Sum(i => i.m_stack);
        var before = Present();
        try
        {
            if (storage)
                ContainerRefundPlacement.Restore(inventory, clone,
                    Settings);
            else
                inventory.AddItem(clone);
        }
        finally
        {
            var restored = Math.Max(0, Present() - before);
            source.Remaining = Math.Max(0, source.Remaining - restored);
            if (ReferenceEquals(inventory, source.Hold?.Inventory))
                source.Hold.Saved();
        }
    }

    /// <summary>
    /// Lists every entry still owed as amount and item name for the error logs.
    /// </summary>
    string Outstanding() => _ledger.Describe((s, _) =>
        $"{s.Remaining}x {s.Item?.m_shared?.m_name ?? "unknown item"}");

    /// <summary>
    /// Item is a clone taken at debit time, used as the template for anything given back; Remaining
    /// is the amount still owed.
    /// </summary>
    sealed class DebitSource
    {
        internal readonly Inventory Inventory;
        internal readonly ContainerHold Hold;
        internal readonly ItemDrop.ItemData Item;
        internal int Remaining;
        internal DebitSource(Inventory inventory, ContainerHold hold, ItemDrop.ItemData item)
        { Inventory = inventory; Hold = hold; Item = item.Clone(); }
    }

    /// <summary>
    /// One queue shared by all payment operations; the plugin ticks it each frame through
    /// RetryRecovery.
    /// </summary>
    static RecoveryQueue Recovery => RecoveryQueue.Shared;
    internal static void RetryRecovery() => Recovery.Tick();
}
