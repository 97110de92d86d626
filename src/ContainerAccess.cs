/*
 * Serializes inventory-changing storage work: at most one StorageOperation is current, and Tick
 * revalidates it and its holds before stepping it, finishing it on any failure or exception.
 * Acquire is called repeatedly for a chest. It drives a ContainerAccessAttempt through request,
 * reply and ownership checks, and returns null until the chest can be loaded and held. A Channel
 * per chest keeps wire state that outlives an operation: outstanding open requests, the attempt a
 * reply is routed to, and a pending manual open. ManualRequest and Reply gate vanilla open
 * requests and replies, returning false when they take one over, and TickManual completes or
 * expires manual opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

/// <summary>Wall-clock progress tracking for an access request or release.</summary>
internal sealed class ContainerAccessAttempt
{
    /// <summary>
    /// Times are seconds as passed in by callers. _started anchors the 5-second total limit, and it
    /// also anchors the 2-second acquisition limit when no request was ever made.
    /// </summary>
    readonly double _started;
    /// <summary>
    /// Each non-terminal Observe updates this, so Observe must run at least every half second or
    /// the attempt aborts with a scheduling gap.
    /// </summary>
    double _lastTick;
    /// <summary>
    /// Stays null until Request succeeds, which also makes Request one-shot per attempt.
    /// </summary>
    double? _requested;
    /// <summary>
    /// Records a positive reply only; Observe promotes the attempt to Ready once the chest owner is
    /// also the local peer.
    /// </summary>
    bool _granted;
    internal AccessPhase Phase { get; private set; }
    internal long ExpectedOwner { get; private set; }
    internal string Reason { get; private set; } = "";
    internal ContainerAccessAttempt(double now) => _started = _lastTick = now;
    /// <summary>
    /// Fails for an unowned chest (owner 0), for a second call, or once the attempt has left Idle.
    /// On success, the owner asked becomes ExpectedOwner for later reply and ownership checks.
    /// </summary>
    internal bool Request(double now, long owner)
    {
        if (owner == 0 || _requested != null || Phase != AccessPhase.Idle) return false;
        ExpectedOwner = owner;
        _requested = now;
        return true;
    }
    /// <summary>
    /// Replies arriving after the attempt left Idle are ignored; a denial aborts at once, while a
    /// grant still waits for ownership.
    /// </summary>
    internal void Reply(bool granted)
    {
        if (Phase != AccessPhase.Idle) return;
        if (!granted) Cancel("access denied");
        else _granted = true;
    }
    internal void LocalReady() { if (Phase == AccessPhase.Idle) Phase = AccessPhase.Ready; }
    internal void Hold() { if (Phase == AccessPhase.Ready) Phase = AccessPhase.Held; }
    /// <summary>
    /// An aborted attempt stays aborted so its reason survives, whereas Cancel overrides every
    /// phase, Released included.
    /// </summary>
    internal void Release() { if (Phase != AccessPhase.Aborted) Phase = AccessPhase.Released; }
    internal void Cancel(string reason) { Phase = AccessPhase.Aborted; Reason = reason; }
    internal AccessPhase Observe(double now, long owner, long localPeer)
    {
        // Terminal phases are sticky. The checks below run in priority order and at most one
        // applies per call: a gap over 0.5 s aborts even a held attempt, then the 5 s total limit
        // applies, then the 2 s reply wait. Example: started at 10.0, requested at 10.1 and still
        // Idle when observed at 12.1 gives 2.0 ≥ 2, so acquisition timeout.
        if (Phase is AccessPhase.Released or AccessPhase.Aborted) return Phase;
        if (now - _lastTick > .5d) Cancel("scheduling gap");
        else if (now - _started >= 5d) Cancel("operation timeout");
        else if (Phase == AccessPhase.Idle && now - (_requested ?? _started) >= 2d) Cancel("acquisition timeout");
        else if (Phase is AccessPhase.Ready or AccessPhase.Held && owner != localPeer) Cancel("ownership lost");
        else if (Phase == AccessPhase.Idle && _granted && owner == localPeer) Phase = AccessPhase.Ready;
        else if (_requested != null && owner is not 0 && owner != ExpectedOwner && owner != localPeer) Cancel("ownership changed");
        _lastTick = now;
        return Phase;
    }
}

/// <summary>Owns exactly one inventory-mutating storage operation and its per-chest wire state.</summary>
internal static class ContainerAccessService
{
    /// <summary>
    /// Per-chest wire state on top of the base tracker, which supplies Owner, PendingReplies,
    /// Request, Reply and CanForget. Waiting is the attempt replies are routed to, and
    /// ManualPlayer/ManualUntil describe a manual open awaiting ownership.
    /// </summary>
    sealed class Channel : OpenReplyTracker
    {
        internal ContainerAccessAttempt? Waiting;
        internal Player? ManualPlayer;
        internal double ManualUntil;
        internal bool Live => LiveAt(Now);
        /// <summary>
        /// True when nothing local waits on this channel; Prune passes it to CanForget when
        /// deciding removal.
        /// </summary>
        internal bool Idle => Waiting == null && ManualPlayer == null;
    }
    /// <summary>
    /// Entries are created on demand by Acquire or ManualRequest and removed by Prune or Reset.
    /// </summary>
    static readonly Dictionary<Container, Channel> Channels = new();
    /// <summary>
    /// Only ever increments, giving each started operation a distinct Id within the process.
    /// </summary>
    static long _next;
    /// <summary>
    /// True only while Send is inside InvokeRPC; ManualRequest passes calls through while it is
    /// set, so the service's own requests are not taken as manual opens.
    /// </summary>
    static bool _sending;
    /// <summary>
    /// Monotonic seconds derived from Stopwatch ticks, so wall-clock changes do not affect the
    /// timeouts.
    /// </summary>
    internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    internal static long SessionEpoch { get; private set; }
    internal static StorageOperation? Current { get; private set; }
    internal static bool Busy => Current != null;
    internal static bool HasPending(Container chest) => Channels.TryGetValue(chest, out var channel) && channel.PendingReplies > 0;
    internal static bool OwnHold(Container chest) => Current?.Holds.Any(h => h.Chest == chest) == true;
    /// <summary>
    /// Refuses while another operation is current; otherwise assigns the next Id and ticks once, so
    /// the first step runs inside this call.
    /// </summary>
    internal static bool Start(StorageOperation operation)
    {
        if (Busy) return false;
        operation.Id = ++_next;
        Current = operation;
        Plugin.Debug($"Storage {operation.Id}: start {operation.Kind}.");
        if (StorageTrace.Enabled) StorageTrace.Event("operation-start", $"kind={operation.Kind}", operation.Id);
        Tick();
        return true;
    }
    internal static void Tick()
    {
        // Manual opens are serviced on every tick, even when no operation is running.
        TickManual();
        var operation = Current;
        if (operation == null) return;
        try
        {
            // The operation and each existing hold are revalidated before every Step. A thrown
            // StorageAbort supplies its message as the finish reason; any other exception finishes
            // with "exception".
            if (operation.InvalidReason() is string invalid) { Finish(invalid); return; }
            foreach (var hold in operation.Holds) if (!hold.Valid()) { Finish("held chest changed"); return; }
            operation.Step();
        }
        catch (Exception ex) { Plugin.Log.LogError($"Storage {operation.Id}: {ex.GetType().Name}: {ex.Message}"); Finish(ex is StorageAbort a ? a.Message : "exception"); }
    }
    internal static void Finish(StorageFinishReason reason)
    {
        var operation = Current;
        if (operation == null) return;
        // Current is cleared first, so a Finish reached again from operation.Finish or the refresh
        // calls returns early.
        Current = null;
        // Waiting attempts on every channel are aborted and detached, but the channels stay for
        // replies still outstanding.
        foreach (var channel in Channels.Values) { channel.Waiting?.Cancel(reason.Detail); channel.Waiting = null; }
        operation.Finish(reason);
        Plugin.Debug($"Storage {operation.Id}: finish reason={reason}, elapsedMs={(Now - operation.Started) * 1000d:0.0}.");
        if (StorageTrace.Enabled) StorageTrace.Event("operation-finish", $"reason={reason} elapsedMs={(Now - operation.Started) * 1000d:0.0}", operation.Id);
        HammerMaterialReader.Invalidate();
        ContainerDiscovery.ClearCache();
        DepositButton.RefreshOperationState();
    }
    internal static void Reset(string reason)
    {
        // Unlike Finish, also advances SessionEpoch and drops every channel, discarding
        // outstanding request and manual-open state.
        Finish(reason);
        ++SessionEpoch;
        StorageReadinessMonitor.Reset(reason, true);
        PaymentOperation.RetryRecovery();
        Channels.Clear();
        ContainerDiscovery.ClearCache();
        HammerMaterialReader.Clear();
    }
    /// <summary>Move one chest into the current release/load/validate/mutate critical section.</summary>
    internal static ContainerHold? Acquire(StorageOperation operation, Container chest)
    {
        if (!operation.CanUse(chest)) throw new StorageAbort("access changed");
        // A chest in use that this client has not opened belongs to someone else; a plain
        // exception here makes Tick finish with "exception".
        if (chest.IsInUse() && !ContainerApi.IsLocallyOpen(chest)) throw new InvalidOperationException("Chest access changed.");
        var view = ContainerApi.GetView(chest)!;
        Channels.TryGetValue(chest, out var channel);
        if (channel?.ManualPlayer != null) throw new StorageAbort("manual open pending");
        // A new attempt starts only when the target chest changes, so repeated calls continue one
        // attempt. If the local peer already owns the chest and no replies are outstanding, the
        // attempt is Ready at once and no request is sent.
        if (operation.WaitingChest != chest)
        {
            operation.WaitingChest = chest;
            operation.Waiting = new ContainerAccessAttempt(Now);
            if (!HasPending(chest) && view.IsOwner()) operation.Waiting.LocalReady();
        }
        var waiting = operation.Waiting!;
        var owner = view.GetZDO().GetOwner();
        // Request succeeds at most once per attempt and never for owner 0. An unowned chest
        // therefore sends nothing and ends in an acquisition timeout 2 s after the attempt
        // started.
        if (waiting.Phase == AccessPhase.Idle && waiting.Request(Now, owner))
        {
            channel ??= Channels[chest] = new Channel();
            channel.Waiting = waiting;
            // A live request already sent to this same owner is adopted instead of sending a
            // duplicate; its reply reaches this attempt through channel.Waiting.
            if (channel.Live && channel.Owner == owner)
            {
                Plugin.Debug($"Storage {operation.Id}: adopt outstanding request chest={view.GetZDO().m_uid} owner={owner}.");
                if (StorageTrace.Enabled) StorageTrace.Chest("access-coalesced", chest, operation.Id, $"expectedOwner={owner} outstanding={channel.PendingReplies}");
            }
            else { channel.Request(Now, owner); Plugin.Debug($"Storage {operation.Id}: request chest={view.GetZDO().m_uid} owner={owner} revision={view.GetZDO().DataRevision} outstanding={channel.PendingReplies}."); 
            if (StorageTrace.Enabled) StorageTrace.Chest("access-request", chest, operation.Id, $"expectedOwner={owner} outstanding={channel.PendingReplies}");
            Send(view, owner, operation.Player.GetPlayerID()); }
        }
        var access = waiting.Observe(Now, view.GetZDO().GetOwner(), ZNet.GetUID());
        if (access == AccessPhase.Aborted) {
            if (StorageTrace.Enabled) StorageTrace.Chest("access-aborted", chest, operation.Id, $"reason={waiting.Reason} expectedOwner={waiting.ExpectedOwner}");
            throw new StorageAbort(waiting.Reason);
        }
        // Null means still pending; a later call for the same chest continues the same attempt.
        if (access != AccessPhase.Ready) return null;
        if (!operation.CanUse(chest)) throw new StorageAbort("access changed");
        var inventory = ContainerApi.LoadInventory(chest) ?? throw new StorageAbort("load unavailable");
        var hold = new ContainerHold(chest, view, inventory, waiting, operation.Id);
        // The hold joins Holds before Establish, so Tick's hold check and OwnHold include it even
        // if a later check throws.
        operation.Holds.Add(hold);
        hold.Establish();
        // Clearing these makes the next Acquire, even for the same chest, begin a fresh attempt.
        operation.WaitingChest = null; operation.Waiting = null;
        if (!operation.CanUse(chest) || !hold.Valid()) throw new StorageAbort("hold invalid");
        if (StorageTrace.Enabled) StorageTrace.Chest("access-held", chest, operation.Id, $"localOwner={view.IsOwner()} phase={waiting.Phase}");
        return hold;
    }
    static void Send(ZNetView view, long owner, long player)
    {
        // An unowned chest has no peer to ask, so nothing is sent.
        if (owner == 0) return;
        _sending = true;
        try { view.InvokeRPC(owner, "RPC_RequestOpen", player); }
        finally { _sending = false; }
    }
    /// <summary>Single manual-open gate; deferred replies never become manual authority after 2 seconds.</summary>
    internal static bool ManualRequest(ZNetView view, string method)
    {
        // Returns true to let the call proceed and false when it is taken over. Only
        // RPC_RequestOpen on a Container that already has a channel, or is held by the current
        // operation, is taken over.
        if (_sending || method != "RPC_RequestOpen") return true;
        var chest = view.GetComponent<Container>();
        if (chest == null) return true;
        if (!Channels.TryGetValue(chest, out var channel)) {
            if (!OwnHold(chest)) return true;
            channel = Channels[chest] = new Channel();
        }
        var player = Player.m_localPlayer;
        // With no local player, a taken-over request is simply dropped.
        if (player == null) return false;
        // A manual open wins over storage work: an operation holding or waiting on this chest is
        // finished.
        if (OwnHold(chest) || Current?.WaitingChest == chest) Finish("manual open");
        channel.ManualPlayer = player; channel.ManualUntil = Now + 2d; channel.Waiting = null;
        var owner = view.GetZDO().GetOwner();
        // A request is sent only when another peer owns the chest and no live request to that
        // owner exists. If the local peer owns it, TickManual below can open it in this same call.
        if (!view.IsOwner() && owner != 0L && (!channel.Live || channel.Owner != owner)) { channel.Request(Now, owner); Send(view, owner, player.GetPlayerID()); }
        TickManual();
        return false;
    }
    internal static bool Reply(Container chest, long sender, bool granted)
    {
        if (StorageTrace.Enabled)
        {
            // The vanilla RPC_OpenRespons(bool) wire contains only the boolean. Keep an explicit marker
            // so traces cannot fabricate a causal request/response chest correlation from absent data.
            StorageTrace.Chest("open-reply", chest, Current?.Id ?? 0L, $"sender={sender} granted={granted} note=observed-during-operation-not-a-wire-request-id");
        }
        // Replies for chests without a channel pass through; otherwise the reply is consumed and
        // false is returned.
        if (!Channels.TryGetValue(chest, out var channel)) return true;
        channel.Reply();
        // A reply from anyone but the attempt's ExpectedOwner is not applied; with no waiting
        // attempt, any sender's reply reaches the manual-open branch.
        if (channel.Waiting != null && sender != channel.Waiting.ExpectedOwner)
            Plugin.Debug($"Ignored mismatched open reply sender={sender} expected={channel.Waiting.ExpectedOwner} outstanding={channel.PendingReplies}.");
        else
        {
            Plugin.Debug($"Storage reply: chest={ContainerApi.GetView(chest)?.GetZDO()?.m_uid} sender={sender} granted={granted} outstanding={channel.PendingReplies}.");
            channel.Waiting?.Reply(granted);
            // A denial ends a pending manual open with the in-use message. A grant is left to
            // TickManual, which opens the chest once the local view owns it.
            if (!granted && channel.ManualPlayer != null) { channel.ManualPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); channel.ManualPlayer = null; }
        }
        TickManual(); Prune(chest, channel);
        return false;
    }
    static void TickManual()
    {
        // Iterates a snapshot because Prune removes entries during the loop.
        foreach (var pair in Channels.ToArray())
        {
            var chest = pair.Key; var channel = pair.Value; var player = channel.ManualPlayer;
            var destroyed = Destroyed(chest);
            if (player != null)
            {
                // The manual open is dropped if any of these holds: the chest is gone, the local
                // player changed, is dead or is teleporting, the 2 s window passed, or the player
                // is over 5 m away (25 is that distance squared).
                if (destroyed || player != Player.m_localPlayer || Now > channel.ManualUntil || player.IsDead() || player.IsTeleporting() || (player.transform.position - chest.transform.position).sqrMagnitude > 25f) channel.ManualPlayer = null;
                else if (ContainerApi.GetView(chest)?.IsOwner() == true)
                {
                    // The GUI opens only if container access passes and, for chests that check
                    // guard stones, private-area access also passes; the manual request is cleared
                    // either way.
                    if (ContainerApi.CanAccess(chest, player.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0, false))) InventoryGui.instance.Show(chest, 1);
                    channel.ManualPlayer = null;
                }
            }
            Prune(chest, channel, destroyed);
        }
    }
    /// <summary>
    /// Uses Unity's overloaded equality, under which a destroyed Container compares equal to null.
    /// </summary>
    static bool Destroyed(Container chest) => chest == null;
    /// <summary>
    /// Destroyed chests are always removed; otherwise the tracker's CanForget decides, given
    /// whether nothing local is waiting.
    /// </summary>
    static void Prune(Container chest, Channel channel, bool destroyed = false) { if (destroyed || channel.CanForget(channel.Idle)) Channels.Remove(chest); }
    /// <summary>
    /// Drops every pending manual open without touching waiting attempts or outstanding requests.
    /// </summary>
    internal static void CancelManual() { foreach (var channel in Channels.Values) channel.ManualPlayer = null; }
}
