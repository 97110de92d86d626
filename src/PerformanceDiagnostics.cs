/*
 * Two diagnostic subsystems share this code. PerformanceDiagnostics takes timestamps and results
 * from instrumented call sites and forwards them to a PerformanceCounters aggregator and to a
 * PreparationTrace that keeps the slowest outermost craft preparation. Its TickFrame, called once
 * per frame, measures frame intervals and logs a summary each time
 * PerformanceCounters.WindowSeconds has elapsed. StorageReadinessMonitor periodically samples
 * which eligible containers within deposit range are known but not yet instantiated, and Blocked
 * combines that snapshot with the wait setting and a console-driven preview flag. StorageTrace
 * writes capture-tagged single-line log events, and each event class is rate-limited by its own
 * StorageTraceBudget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace LocalCraftFromStoragePrime {
internal static class PerformanceDiagnostics
{
    /// <summary>
    /// Shared aggregator for every call site below, and the source of HammerCaptures. Its counts
    /// are cleared on each new baseline in TickFrame.
    /// </summary>
    internal static readonly PerformanceCounters Counters = new PerformanceCounters();
    private static readonly PreparationTrace PreparationTrace = new PreparationTrace();
    /// <summary>
    /// False until an enabled TickFrame has taken time and GC baselines. The first enabled tick
    /// after a disabled period only sets these baselines and measures no frame.
    /// </summary>
    private static bool _hasBaseline;
    private static float _lastFrameTime;
    private static float _windowStart;
    /// <summary>
    /// Set by OnEnumerate and consumed by the next TickFrame, so a slow frame can be tagged with
    /// whether an enumeration ran during it.
    /// </summary>
    private static bool _hadEnumSinceTick;
    /// <summary>
    /// GC collection counts per generation at the start of the current window. They are subtracted
    /// at window close to give per-window deltas.
    /// </summary>
    private static int _gc0Start, _gc1Start, _gc2Start;
    internal static bool Enabled {
        get { return Plugin.StoragePerfDiagnostics != null && Plugin.StoragePerfDiagnostics.Value; }
    }
    /// <summary>
    /// Returns 0 while disabled. Handlers that check start == 0 treat that value as "not timed" and
    /// record nothing, so a call started while disabled is not counted.
    /// </summary>
    internal static long Timestamp()
    {
        try { return Enabled ? Stopwatch.GetTimestamp() : 0L; }
        catch (Exception) { return 0L; }
    }
    /// <summary>
    /// Converts a tick difference to milliseconds. With a Frequency of 10,000,000 ticks per second,
    /// a difference of 25,000 ticks gives 2.5 ms.
    /// </summary>
    internal static double ElapsedMs(long start)
    {
        try { return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency; }
        catch (Exception) { return 0.0; }
    }

    internal static long HammerCaptures { get { return Counters.HammerCaptures; } }

    internal static void OnBuildUi(bool rows, long start)
    {
        if (!Enabled || start == 0L) return;
        Counters.OnBuildUi(rows, ElapsedMs(start));
    }
    internal static void OnEnumerate(EnumerateCaller caller, long start, int returned)
    {
        if (!Enabled) return;
        Counters.OnEnumerate(caller, ElapsedMs(start), returned);
        _hadEnumSinceTick = true;
    }
    internal static void OnPresence(long start, bool? result)
    {
        if (!Enabled) return;
        Counters.OnPresence(ElapsedMs(start), result);
    }
    internal static void OnDiscoveryHit(long start)
    {
        if (!Enabled) return;
        Counters.OnDiscoveryHit(ElapsedMs(start));
        PreparationTrace.Hit();
    }
    internal static void OnDiscoveryScan(long start, int eligible)
    {
        if (!Enabled) return;
        Counters.OnDiscoveryScan(ElapsedMs(start), eligible);
        PreparationTrace.Scan();
    }
    internal static void OnCraftLoad(long start, int inventories)
    {
        if (!Enabled) return;
        Counters.OnCraftLoad(ElapsedMs(start), inventories);
        PreparationTrace.Complete(inventories);
    }
    internal static void OnHammerCapture(long start)
    {
        if (!Enabled) return;
        Counters.OnHammerCapture(ElapsedMs(start));
    }
    internal static void OnHammerHit()
    {
        if (!Enabled) return;
        Counters.OnHammerHit();
    }
    internal static void OnContextCreated(CraftPathKind kind)
    {
        if (!Enabled) return;
        Counters.OnContextCreated(kind);
    }

    /// <summary>
    /// The returned flag must be passed to EndCraftPreparation so the trace depth stays balanced
    /// even if the toggle changes in between. GC count 0 is passed for nested calls because
    /// PreparationTrace.Begin reads it only for the outermost call.
    /// </summary>
    internal static bool BeginCraftPreparation(CraftPathKind kind)
    {
        if (!Enabled) return false;
        PreparationTrace.Begin(kind, Time.frameCount, PreparationTrace.IsPreparing ? 0 : GC.CollectionCount(0));
        Counters.BeginCraftPreparation(kind);
        return true;
    }
    /// <summary>
    /// Not gated on Enabled. Every tracked Begin has to reach PreparationTrace.End, or the nesting
    /// depth would never return to zero.
    /// </summary>
    internal static void EndCraftPreparation(bool tracked, long start)
    {
        if (!tracked) return;
        double ms = ElapsedMs(start);
        PreparationTrace.End(ms, GC.CollectionCount(0));
        Counters.EndCraftPreparation(ms);
    }
    internal static void OnDiscoveryInPreparation(long start)
    {
        if (!Enabled || start == 0L) return;
        double ms = ElapsedMs(start);
        Counters.OnDiscoveryInPreparation(ms);
        PreparationTrace.Discovery(ms);
    }
    internal static void OnContainerLoad(long start, bool delegateReturned, bool delegateSucceeded, bool inventoryLoaded)
    {
        if (!Enabled || start == 0L) return;
        double ms = ElapsedMs(start);
        Counters.OnContainerLoad(ms, delegateReturned, delegateSucceeded, inventoryLoaded);
        PreparationTrace.Load(ms, delegateReturned, delegateSucceeded, inventoryLoaded);
    }
    internal static void OnAdapterConstruction(long start)
    {
        if (!Enabled || start == 0L) return;
        double ms = ElapsedMs(start);
        Counters.OnAdapterConstruction(ms);
        PreparationTrace.Adapter(ms);
    }
    internal static void OnMarkerRead(long start)
    {
        if (!Enabled || start == 0L) return;
        double ms = ElapsedMs(start);
        Counters.OnMarkerRead(ms);
        PreparationTrace.Marker(ms);
    }
    internal static void OnSnapshotQuery()
    {
        if (!Enabled) return;
        Counters.OnSnapshotQuery();
    }
    internal static bool BeginCountQuery(bool exact, bool anyQuality, bool worldMatch)
    {
        if (!Enabled) return false;
        Counters.BeginCountQuery(exact, anyQuality, worldMatch);
        return true;
    }
    internal static void EndCountQuery(bool tracked, int sourcesVisited)
    {
        if (!Enabled || !tracked) return;
        Counters.EndCountQuery(sourcesVisited);
    }
    internal static void OnItemStackInspected()
    {
        // Ungated increment — count every stack inspection.
        Counters.OnItemStackInspected();
    }
    internal static void OnDiscoverySameFrameReuse()
    {
        if (!Enabled) return;
        Counters.OnDiscoverySameFrameReuse();
    }
    internal static void OnDiscoveryRevalidation(int entries, int dropped, int moved)
    {
        if (!Enabled) return;
        Counters.OnDiscoveryRevalidation(entries, dropped, moved);
        PreparationTrace.Revalidate();
    }
    internal static void OnDiscoveryCacheMiss(DiscoveryMissReason reason)
    {
        if (!Enabled) return;
        Counters.OnDiscoveryCacheMiss(reason);
        PreparationTrace.Miss(reason);
    }

    /// <summary>
    /// Per-frame driver. It reads real time, keeps or establishes baselines, records the interval
    /// since the previous tick, and closes a window once it has lasted long enough.
    /// </summary>
    internal static void TickFrame()
    {
        float now;
        try { now = Time.realtimeSinceStartup; }
        catch (Exception) { return; }
        // While disabled, times are kept current so that re-enabling does not count the whole
        // disabled span as one frame. The trace is reset only on the enabled-to-disabled
        // transition.
        if (!Enabled)
        {
            if (_hasBaseline) PreparationTrace.Reset();
            _hasBaseline = false;
            _lastFrameTime = now;
            _windowStart = now;
            _hadEnumSinceTick = false;
            return;
        }
        if (!_hasBaseline)
        {
            _hasBaseline = true;
            _lastFrameTime = now;
            _windowStart = now;
            _hadEnumSinceTick = false;
            _gc0Start = GC.CollectionCount(0);
            _gc1Start = GC.CollectionCount(1);
            _gc2Start = GC.CollectionCount(2);
            Counters.Reset();
            PreparationTrace.Reset();
            return;
        }
        double frameMs = (now - _lastFrameTime) * 1000.0;
        _lastFrameTime = now;
        bool hadEnum = _hadEnumSinceTick;
        _hadEnumSinceTick = false;
        // A negative interval is clamped to zero before it reaches the counters and the trace.
        if (frameMs < 0.0) frameMs = 0.0;
        Counters.TickFrame(frameMs, hadEnum);
        PreparationTrace.Tick(Time.frameCount, frameMs);
        // Spikes are logged on the frame they occur, independent of the window summary.
        if (frameMs > PerformanceCounters.SpikeThresholdMs)
            Plugin.Log.LogInfo(string.Format(
                "[PerfDiag] slow frame {0:0.0}ms enum={1}.",
                frameMs, hadEnum ? "yes" : "no"));
        double elapsed = now - _windowStart;
        if (elapsed >= PerformanceCounters.WindowSeconds)
        {
            int gc0 = GC.CollectionCount(0);
            int gc1 = GC.CollectionCount(1);
            int gc2 = GC.CollectionCount(2);
            string line;
            // TryCloseWindow decides whether a summary is emitted. The attribution and
            // preparation-trace lines are logged only alongside it.
            if (Counters.TryCloseWindow(elapsed, gc0 - _gc0Start, gc1 - _gc1Start, gc2 - _gc2Start, out line))
            {
                Plugin.Log.LogInfo(line);
                string attributionLine;
                if (Counters.TryCloseAttributionWindow(out attributionLine))
                    Plugin.Log.LogInfo(attributionLine);
                Plugin.Log.LogInfo(PreparationTrace.FormatWindow());
            }
            // The trace peak and the GC baselines roll over even when no line was emitted, so a
            // quiet window does not carry its peak into the next one.
            PreparationTrace.ClearWindow();
            _windowStart = now;
            _gc0Start = gc0; _gc1Start = gc1; _gc2Start = gc2;
        }
    }
}

/// <summary>
/// Keeps, for the current window, the slowest outermost craft preparation with a time breakdown,
/// and the worst frame interval together with the preparations completed in that interval.
/// </summary>
internal sealed class PreparationTrace
{
    /// <summary>
    /// Nesting counter. Only the Begin that raises it to 1 opens a sample, and only the End that
    /// returns it to 0 closes it. Nested calls add their timings to the outer sample.
    /// </summary>
    private int _depth;
    private int _gcStart;
    /// <summary>
    /// These three accumulate preparations finished since the last Tick and are zeroed by each
    /// Tick.
    /// </summary>
    private int _tickPreparations;
    private double _tickPreparationMs;
    private double _tickMaxPreparationMs;
    private PreparationTraceSample _scratch;
    private PreparationTraceSample _peak;
    private PreparationTickSample _worstTick;
    internal bool IsPreparing { get { return _depth > 0; } }
    internal bool HasPeak { get; private set; }
    internal bool HasTick { get; private set; }
    internal PreparationTraceSample Peak { get { return _peak; } }
    internal PreparationTickSample WorstTick { get { return _worstTick; } }
    internal void Begin(CraftPathKind kind, int frame, int gcCollections)
    {
        if (++_depth != 1) return;
        // Sources starts at -1 so a sample whose Complete was never called stays distinguishable
        // from one with zero sources.
        _scratch = new PreparationTraceSample { Kind = kind, Frame = frame, Sources = -1 };
        _gcStart = gcCollections;
    }
    internal void Discovery(double ms) { if (IsPreparing) _scratch.DiscoveryMs += Positive(ms); }
    internal void Adapter(double ms) { if (IsPreparing) _scratch.AdapterMs += Positive(ms); }
    internal void Marker(double ms) { if (IsPreparing) _scratch.MarkerMs += Positive(ms); }
    internal void Hit()
    { if (IsPreparing) _scratch.Hits += 1; }
    internal void Scan()
    { if (IsPreparing) _scratch.Scans += 1; }
    internal void Revalidate()
    { if (IsPreparing) _scratch.Revalidations += 1; }
    internal void Miss(DiscoveryMissReason reason)
    { if (IsPreparing) _scratch.MissMask |= 1 << (int)reason; }
    internal void Load(double ms, bool returned, bool succeeded, bool hasInventory)
    {
        if (!IsPreparing) return;
        // Negative timings are clamped before being summed and compared against the running
        // maximum.
        ms = Positive(ms); _scratch.LoadMs += ms; _scratch.MaxLoadMs = Math.Max(_scratch.MaxLoadMs, ms); _scratch.Loads += 1;
        if (!hasInventory) _scratch.LoadNull += 1;
        // Each load is classified once as threw, true or false, while a missing inventory is
        // counted separately and can overlap any of those.
        if (!returned) _scratch.LoadThrew += 1; else if (succeeded) _scratch.LoadTrue += 1; else _scratch.LoadFalse += 1;
    }
    /// <summary>
    /// Applied only at depth 1, so the source count is not written from inside a nested
    /// preparation.
    /// </summary>
    internal void Complete(int sources) { if (_depth == 1) { _scratch.Sources = sources; _scratch.Completed = true; } }
    internal void End(double ms, int gcCollections)
    {
        // An End without a matching Begin at depth 0 is ignored, and inner Ends only decrement the
        // depth.
        if (_depth == 0 || --_depth != 0) return;
        _scratch.Ms = Positive(ms); _scratch.GcCollections = Math.Max(0, gcCollections - _gcStart);
        // OtherMs is the time left after discovery, load and adapter. Marker time is not
        // subtracted. For example, Ms 10, discovery 3, load 4 and adapter 1 give 2, and any
        // overshoot is clamped to 0.
        _scratch.OtherMs = Positive(_scratch.Ms - _scratch.DiscoveryMs - _scratch.LoadMs - _scratch.AdapterMs);
        _tickPreparations += 1; _tickPreparationMs += _scratch.Ms; _tickMaxPreparationMs = Math.Max(_tickMaxPreparationMs, _scratch.Ms);
        // A later sample replaces the peak only if it is strictly slower, so ties keep the earlier
        // one. A replacement also arrives with HasNextTick false.
        if (!HasPeak || _scratch.Ms > _peak.Ms) { _peak = _scratch; HasPeak = true; }
        _scratch = default(PreparationTraceSample);
    }
    internal void Tick(int frame, double intervalMs)
    {
        intervalMs = Positive(intervalMs);
        // The first tick after a new peak stamps the interval of the frame in which that
        // preparation finished. Later ticks leave it alone until the peak changes.
        if (HasPeak && !_peak.HasNextTick) { _peak.NextTickFrame = frame; _peak.NextTickMs = intervalMs; _peak.HasNextTick = true; }
        // Captures the preparations accumulated since the previous tick together with the worst
        // interval, before they are zeroed below.
        if (!HasTick || intervalMs > _worstTick.IntervalMs)
        {
            _worstTick = new PreparationTickSample { Frame = frame, IntervalMs = intervalMs, Preparations = _tickPreparations,
                PreparationMs = _tickPreparationMs, MaxPreparationMs = _tickMaxPreparationMs }; HasTick = true;
        }
        _tickPreparations = 0; _tickPreparationMs = _tickMaxPreparationMs = 0.0;
    }
    internal string FormatWindow()
    {
        // Formatted with the invariant culture. When hasCall is 0, the peak fields are all default
        // values.
        return FormattableString.Invariant(
            $"[PerfDiag] prepTrace: schema=1 hasCall={(HasPeak ? 1 : 0)} callFrame={_peak.Frame} mode={_peak.Kind} completed={_peak.Completed} ms={_peak.Ms:F3} discMs={_peak.DiscoveryMs:F3} loadMs={_peak.LoadMs:F3} maxLoadMs={_peak.MaxLoadMs:F3} adapterMs={_peak.AdapterMs:F3} markerNestedMs={_peak.MarkerMs:F3} otherMs={_peak.OtherMs:F3} sources={_peak.Sources} loads={_peak.Loads} loadTrue={_peak.LoadTrue} loadFalse={_peak.LoadFalse} loadNull={_peak.LoadNull} loadThrew={_peak.LoadThrew} hits={_peak.Hits} scans={_peak.Scans} reval={_peak.Revalidations} missMask={_peak.MissMask} gcDuringCall={_peak.GcCollections} hasNextTick={_peak.HasNextTick} nextTickFrame={_peak.NextTickFrame} nextTickMs={_peak.NextTickMs:F3} | worstTickFrame={_worstTick.Frame} intervalMs={_worstTick.IntervalMs:F3} preps={_worstTick.Preparations} prepMs={_worstTick.PreparationMs:F3} maxPrepMs={_worstTick.MaxPreparationMs:F3}");
    }
    /// <summary>
    /// Leaves the depth and the in-progress sample intact, so a preparation spanning a window
    /// boundary still completes into the next window.
    /// </summary>
    internal void ClearWindow() { HasPeak = HasTick = false; _peak = default(PreparationTraceSample); _worstTick = default(PreparationTickSample); }
    /// <summary>
    /// Unlike ClearWindow, this also discards any in-progress preparation and its nesting depth.
    /// </summary>
    internal void Reset() { ClearWindow(); _depth = _gcStart = _tickPreparations = 0; _scratch = default(PreparationTraceSample); _tickPreparationMs = _tickMaxPreparationMs = 0.0; }
    private static double Positive(double ms) { return ms < 0.0 ? 0.0 : ms; }
}

internal static class StorageReadinessMonitor
{
    /// <summary>
    /// Minimum spacing between probes, in the units of ContainerAccessService.Now.
    /// </summary>
    internal const double SampleInterval = 1.0;
    private static double _next;
    private static double _heartbeat;
    /// <summary>
    /// The player and position of the last sample. A change in either invalidates Current before
    /// the next sample is due.
    /// </summary>
    private static Player _player;
    private static Vector3 _origin;
    private static bool _teleporting;
    private static bool _visible;
    private static string _lastSummary = string.Empty;
    /// <summary>
    /// Last logged detail text per chest id, so a nearby-record event is written only when a
    /// chest's detail changes or a sample is forced.
    /// </summary>
    private static readonly Dictionary<string, string> LastDetails = new Dictionary<string, string>();
    private static bool FeatureEnabled { get { return Plugin.Settings.Enabled && Plugin.Settings.DepositEnabled; } }
    internal static StorageReadinessSnapshot Current { get; private set; } = StorageReadinessSnapshot.Unknown("not sampled");
    /// <summary>
    /// True while deposits should wait: the preview is on, or the guard setting is on and the
    /// latest snapshot is KnownPending. Both require the feature to be enabled.
    /// </summary>
    internal static bool Blocked
    {
        get { return StorageReadinessProbe.ShouldBlock(FeatureEnabled, Plugin.Settings.WaitForNearbyContainers,
            Plugin.StorageLoadingPreview != null && Plugin.StorageLoadingPreview.Value, Current); }
    }

    internal static void RegisterPreviewCommand()
    {
        // Turning the preview on needs a local player, but turning it off only needs the config
        // entry. Any argument count other than one value prints the usage text.
        new Terminal.ConsoleCommand("lcfs_storage_preview", "[on|off] Preview the Store Nearby waiting state.", args =>
        {
            bool on = args.Length == 2 && string.Equals(args[1], "on", StringComparison.OrdinalIgnoreCase);
            bool off = args.Length == 2 && string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase);
            if (!on && !off) { args.Context.AddString("Usage: lcfs_storage_preview on|off"); return; }
            ConfigEntry<bool> entry = Plugin.StorageLoadingPreview;
            if (entry == null || (on && Player.m_localPlayer == null))
            {
                args.Context.AddString("Enter a world before previewing Store Nearby.");
                return;
            }
            entry.Value = on;
            StorageTrace.Event("presentation-preview", string.Format("enabled={0}", on));
            DepositButton.RefreshOperationState();
            args.Context.AddString(on
                ? "Store Nearby preview enabled. Sending is paused; use lcfs_storage_preview off to finish."
                : "Store Nearby preview disabled. No items were sent.");
        });
    }
    /// <summary>
    /// Samples readiness at most once per SampleInterval unless forced. When tracing, it also logs
    /// the summary on change or heartbeat and reports detail records that appeared, changed or
    /// left.
    /// </summary>
    internal static void Tick(bool force = false)
    {
        StorageTrace.Configure();
        Player localPlayer = Player.m_localPlayer;
        if (!FeatureEnabled || localPlayer == null)
        {
            // Reset clears _player, so this runs once per loss of the player rather than on every
            // tick.
            if (_player != null) Reset("player unavailable");
            return;
        }
        // With neither the wait guard nor tracing active, no probe is needed, and Current is left
        // Unknown so Blocked cannot wait on it.
        if (!Plugin.Settings.WaitForNearbyContainers && !StorageTrace.Enabled)
        {
            if (Current.Reason != "observation disabled") Current = StorageReadinessSnapshot.Unknown("observation disabled");
            return;
        }
        double now = ContainerAccessService.Now;
        // Switching player or moving more than one unit (squared distance over 1) immediately
        // marks the snapshot Unknown, even between samples, so Blocked does not act on stale data.
        // The reason check avoids replacing the snapshot on every frame.
        if((localPlayer!=_player||(localPlayer.transform.position-_origin).sqrMagnitude>1f)&&Current.Reason!="position changed")
            Current = StorageReadinessSnapshot.Unknown("position changed");
        if (!force && now < _next) return;
        _next = now + SampleInterval; _player = localPlayer;
        _origin = localPlayer.transform.position;
        bool teleporting = localPlayer.IsTeleporting(), visible = InventoryGui.IsVisible();
        if (StorageTrace.Enabled && (teleporting != _teleporting || visible != _visible))
            StorageTrace.Event("player-state", string.Format("teleporting={0} inventoryVisible={1}", teleporting, visible));
        _teleporting = teleporting; _visible = visible;
        // The probe is always timed, but the timing is recorded only when tracing is on.
        long probeStart = Stopwatch.GetTimestamp();
        Current = StorageReadinessProbe.Capture(new GameStorageReadinessSource(_origin, Plugin.Settings, StorageTrace.Enabled), Plugin.Settings.DepositRange);
        double probeMs = (Stopwatch.GetTimestamp() - probeStart) * 1000.0 / Stopwatch.Frequency;
        if (!StorageTrace.Enabled) return;
        StorageTrace.RecordProbe(probeMs);
        string summary = string.Format(
            "state={0} known={1} instantiated={2} pending={3} reason={4} guard={5} preview={6} teleporting={7} inventoryVisible={8}",
            Current.State, Current.Known, Current.Instantiated, Current.Pending, Current.Reason,
            Plugin.Settings.WaitForNearbyContainers, Plugin.StorageLoadingPreview != null && Plugin.StorageLoadingPreview.Value,
            teleporting, visible);
        // The readiness line is logged when forced, when the summary text changes, or once the
        // 10-unit heartbeat comes due.
        if (force || summary != _lastSummary || now >= _heartbeat)
        {
            StorageTrace.Event("readiness", FormattableString.Invariant(
                $"{summary} x={_origin.x:0.0} y={_origin.y:0.0} z={_origin.z:0.0} range={Plugin.Settings.DepositRange:0.0} probeMs={probeMs:0.00} scanned={Current.Scanned} detailsTruncated={Current.DetailsTruncated} detailsOmitted={Current.DetailsOmitted} pendingDetailsOmitted={Current.PendingDetailsOmitted} dropped={StorageTrace.Dropped} probes={StorageTrace.ProbeCount} avgProbeMs={StorageTrace.AverageProbeMs:0.00} maxProbeMs={StorageTrace.MaxProbeMs:0.00}"));
            _lastSummary = summary;
            _heartbeat = now + 10.0;
        }
        // A disappearance from the 64-record detail window is not proof that the
        // chest disappeared, so it carries its query and omission status.
        var present = new HashSet<string>();
        foreach (StorageReadinessRecord detail in Current.Details)
        {
            present.Add(detail.Id);
            string previous;
            if (force || !LastDetails.TryGetValue(detail.Id, out previous) || previous != detail.Detail)
                StorageTrace.Event("nearby-record", "chest=" + detail.Id + " " + detail.Detail);
            LastDetails[detail.Id] = detail.Detail;
        }
        var removed = new List<string>();
        // Removed ids are collected first because the dictionary cannot be modified while its keys
        // are being enumerated.
        foreach (string id in LastDetails.Keys) if (!present.Contains(id)) removed.Add(id);
        foreach (string id in removed)
        {
            StorageTrace.Event("record-left-detail-window", string.Format(
                "chest={0} queryUnknown={1} detailsTruncated={2}", id, Current.State == StorageReadinessState.Unknown,
                Current.DetailsTruncated));
            LastDetails.Remove(id);
        }
    }
    /// <summary>
    /// Returns the monitor to its never-sampled state so the next Tick probes at once. By default
    /// it also switches the preview off, logging a failure instead of throwing.
    /// </summary>
    internal static void Reset(string reason, bool clearPreview = true)
    {
        StorageTrace.Event("context-reset", reason);
        _next = _heartbeat = 0; _player = null; _lastSummary = string.Empty;
        Current = StorageReadinessSnapshot.Unknown(reason); LastDetails.Clear();
        _teleporting = _visible = false;
        if (clearPreview && Plugin.StorageLoadingPreview != null && Plugin.StorageLoadingPreview.Value)
        {
            try { Plugin.StorageLoadingPreview.Value = false; }
            catch (Exception exception) { StorageTrace.Event("preview-reset-failed", exception.GetType().Name); }
        }
    }
}

/// <summary>
/// One container observation from a readiness source. The boolean flags decide eligibility in
/// Capture, and Detail is the text logged for it.
/// </summary>
internal readonly struct StorageReadinessRecord
{
    internal readonly string Id, Detail;
    internal readonly float DistanceSquared;
    internal readonly bool Selected, PlayerBuilt, Active, ZoneLoaded, PrefabAvailable, Instantiated;
    internal StorageReadinessRecord(string id, float distanceSquared, bool selected, bool playerBuilt, bool active,
        bool zoneLoaded, bool prefabAvailable, bool instantiated, string detail)
        { Id = id; DistanceSquared = distanceSquared; Selected = selected; PlayerBuilt = playerBuilt; Active = active;
          ZoneLoaded = zoneLoaded; PrefabAvailable = prefabAvailable; Instantiated = instantiated; Detail = detail; }
}
internal sealed class StorageReadinessSnapshot
{
    internal readonly StorageReadinessState State;
    internal readonly int Known, Instantiated, Pending, Scanned;
    internal readonly IReadOnlyList<StorageReadinessRecord> Details;
    internal readonly string Reason;
    /// <summary>
    /// For example, Known 100 with 64 details gives DetailsTruncated true and DetailsOmitted 36.
    /// </summary>
    internal bool DetailsTruncated { get { return Known > Details.Count; } }
    internal int DetailsOmitted { get { return Math.Max(0, Known - Details.Count); } }
    /// <summary>
    /// Pending chests not listed in Details. With Pending 80 and 64 uninstantiated details, this is
    /// 16.
    /// </summary>
    internal int PendingDetailsOmitted { get { int count = 0; foreach (var detail in Details) if (!detail.Instantiated) count++; return Math.Max(0, Pending - count); } }
    internal StorageReadinessSnapshot(StorageReadinessState state, int known, int instantiated, int scanned,
        IReadOnlyList<StorageReadinessRecord> details, string reason = "")
    { State = state; Known = known; Instantiated = instantiated; Pending = known - instantiated; Scanned = scanned; Details = details; Reason = reason; }
    internal static StorageReadinessSnapshot Unknown(string reason)
    { return new StorageReadinessSnapshot(StorageReadinessState.Unknown, 0, 0, 0, Array.Empty<StorageReadinessRecord>(), reason); }
}
internal static class StorageReadinessProbe
{
    internal const int MaxRecords = 20000, MaxDetails = 64;
    internal const string WaitingText = "Nearby containers are loading.\nPlease wait.";

    /// <summary>
    /// Preview blocks whenever the feature is enabled. The guard blocks only for KnownPending, so
    /// an Unknown snapshot never blocks through the guard.
    /// </summary>
    internal static bool ShouldBlock(bool enabled, bool guard, bool preview, StorageReadinessSnapshot snapshot)
        { return enabled && (preview || (guard && snapshot.State == StorageReadinessState.KnownPending)); }

    /// <summary>
    /// Counts eligible containers within radius and how many are instantiated, and keeps up to
    /// MaxDetails records with pending ones first. Any failure returns Unknown instead of a partial
    /// count.
    /// </summary>
    internal static StorageReadinessSnapshot Capture(IStorageReadinessSource source, float radius)
    {
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f) return StorageReadinessSnapshot.Unknown("invalid radius");
        var pending = new List<StorageReadinessRecord>();
        var loaded = new List<StorageReadinessRecord>();
        var counted = new HashSet<string>(StringComparer.Ordinal);
        int known = 0, instantiated = 0, visited = 0;
        try
        {
            foreach (StorageReadinessRecord record in source.Read())
            {
                // Reading more than MaxRecords records gives Unknown, so an incomplete scan is
                // never reported as loaded.
                if (++visited > MaxRecords) return StorageReadinessSnapshot.Unknown("record limit");
                // Distance is compared squared against radius squared. counted.Add runs last, so
                // only a fully eligible record claims its id, and later duplicates of that id are
                // skipped.
                if (!(record.Selected && record.PlayerBuilt && record.Active && record.ZoneLoaded && record.PrefabAvailable &&
                    !float.IsNaN(record.DistanceSquared) && record.DistanceSquared >= 0f && record.DistanceSquared <= radius * radius && counted.Add(record.Id))) continue;
                known++; if (record.Instantiated) instantiated++;
                List<StorageReadinessRecord> target = record.Instantiated ? loaded : pending;
                // At most MaxDetails records are kept per list, although all eligible records are
                // still counted.
                if (target.Count < MaxDetails) target.Add(record);
            }
            // Pending records come first and loaded ones fill the remaining slots. With 70
            // pending, the list is already capped at 64, so Details holds 64 pending records and
            // no loaded ones.
            var details = new List<StorageReadinessRecord>(pending);
            foreach (StorageReadinessRecord record in loaded) { if (details.Count == MaxDetails) break; details.Add(record); }
            // known <= instantiated yields KnownLoaded, which includes the case where nothing
            // eligible was found.
            return new StorageReadinessSnapshot(known <= instantiated ? StorageReadinessState.KnownLoaded : StorageReadinessState.KnownPending,
                known, instantiated, visited, details.AsReadOnly());
        }
        catch (Exception exception) { return StorageReadinessSnapshot.Unknown(exception.GetType().Name + ": " + exception.Message); }
    }
}
internal static class StorageTrace
{
    /// <summary>
    /// An empty capture id means no capture is running. A fresh id is generated each time tracing
    /// is switched on.
    /// </summary>
    private static string _capture = string.Empty;
    private static double _started;
    /// <summary>
    /// Separate budgets keep the routine per-chest events from consuming the allowance of the
    /// important events listed in Event.
    /// </summary>
    private static StorageTraceBudget _budget = new StorageTraceBudget();
    private static StorageTraceBudget _importantBudget = new StorageTraceBudget();
    private static double _probeTotalMs;
    internal static bool Enabled { get { return Plugin.StorageReadinessDiagnostics != null && Plugin.StorageReadinessDiagnostics.Value; } }
    internal static long ProbeCount { get; private set; }
    internal static double MaxProbeMs { get; private set; }
    internal static double AverageProbeMs { get { return ProbeCount == 0 ? 0 : _probeTotalMs / ProbeCount; } }
    internal static long Dropped { get { return _budget.Dropped + _importantBudget.Dropped; } }
    /// <summary>
    /// Called every monitor Tick. It starts a capture with fresh budgets and probe statistics when
    /// enabled, and stops any running capture when disabled.
    /// </summary>
    internal static void Configure()
    {
        try
        {
            if (Enabled && _capture.Length == 0)
            {
                _capture = Guid.NewGuid().ToString("N"); _started = ContainerAccessService.Now;
                _budget = new StorageTraceBudget(); _importantBudget = new StorageTraceBudget();
                ProbeCount = 0; MaxProbeMs = _probeTotalMs = 0.0;
                // _capture is already set at this point, so the Event call here does not re-enter
                // Configure.
                Event("capture-start", string.Format("utc={0:O} version={1} build={2} knownRecordsAreNotServerTotals=true", DateTime.UtcNow, Plugin.PluginVersion, typeof(Plugin).Assembly.ManifestModule.ModuleVersionId));
            }
            else if (!Enabled) Stop("disabled");
        }
        catch { }
    }
    internal static void RecordProbe(double elapsedMs)
    {
        // NaN, infinite and negative timings are ignored so they cannot distort the average or the
        // maximum.
        if (!Enabled || double.IsNaN(elapsedMs) || double.IsInfinity(elapsedMs) || elapsedMs < 0.0) return;
        ProbeCount++; _probeTotalMs += elapsedMs; if (elapsedMs > MaxProbeMs) MaxProbeMs = elapsedMs;
    }
    internal static void Stop(string reason)
    {
        // The id is cleared before logging, so the stop line is written at most once per capture.
        // It bypasses the budgets.
        if (_capture.Length == 0) return; string capture = _capture; _capture = string.Empty;
        try
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[StorageTrace] capture={capture} t={ContainerAccessService.Now - _started:0.000} epoch={ContainerAccessService.SessionEpoch} event=capture-stop reason={StorageTraceBudget.SingleLine(reason)} dropped={Dropped} probes={ProbeCount} avgProbeMs={AverageProbeMs:0.00} maxProbeMs={MaxProbeMs:0.00}"));
        }
        catch { }
    }
    /// <summary>
    /// Starts a capture lazily if none is running, and drops the event if its budget for the
    /// current second is spent.
    /// </summary>
    internal static void Event(string name, string detail, long operation = 0)
    {
        if (!Enabled) return;
        try
        {
            if (_capture.Length == 0) Configure();
            double now = ContainerAccessService.Now;
            switch (name)
            {
                case "capture-start":
                case "context-reset":
                case "send-click":
                case "send-blocked":
                case "operation-start":
                case "deposit-outcome":
                case "operation-finish":
                    if (!_importantBudget.Allow(now)) return;
                    break;
                default:
                    if (!_budget.Allow(now)) return;
                    break;
            }
            // Long details are cut to 2000 characters plus a marker, then flattened to one line.
            if (detail.Length > 2000) detail = detail.Substring(0, 2000) + " [text truncated]";
            Plugin.Log.LogInfo(FormattableString.Invariant($"[StorageTrace] capture={_capture} t={now - _started:0.000} epoch={ContainerAccessService.SessionEpoch} op={operation} event={name} {StorageTraceBudget.SingleLine(detail)}"));
        }
        catch { }
    }
    /// <summary>
    /// Adds the chest's network object id, owner, revision and in-use values to the detail. If the
    /// view is missing or invalid, the chest is logged as invalid.
    /// </summary>
    internal static void Chest(string name, Container chest, long operation, string detail)
    {
        if (!Enabled) return;
        try
        {
            ZNetView view = ContainerApi.GetView(chest); ZDO z = view == null || !view.IsValid() ? null : view.GetZDO();
            Event(name, z == null ? "chest=invalid " + detail : string.Format(
                "chest={0} owner={1} revision={2} busy={3} localUse={4} {5}", z.m_uid, z.GetOwner(), z.DataRevision,
                z.GetInt(ZDOVars.s_inUse, 0), chest.IsInUse(), detail), operation);
        }
        catch (Exception exception) { Event("chest-observation-failed", exception.GetType().Name, operation); }
    }
}

/// <summary>
/// Fixed one-second window rate limiter. It allows EventsPerSecond events per window and counts the
/// rest as dropped.
/// </summary>
internal sealed class StorageTraceBudget
{
    internal const int EventsPerSecond = 160;
    /// <summary>
    /// Starting at negative infinity makes the first Allow open a window, because the difference is
    /// infinite.
    /// </summary>
    private double _window = double.NegativeInfinity;
    private int _used;
    internal long Dropped { get; private set; }
    internal bool Allow(double now)
    {
        // The window restarts after one second, and also when time moves backwards. For example,
        // the 161st event within one window is dropped and counted.
        if (now < _window || now - _window >= 1.0) { _window = now; _used = 0; }
        if (_used++ < EventsPerSecond) return true;
        Dropped++; return false;
    }
    /// <summary>
    /// Carriage returns and line feeds become spaces so each event stays on a single log line.
    /// </summary>
    internal static string SingleLine(string text)
    { return text.Replace('\r', ' ').Replace('\n', ' '); }
}
}
