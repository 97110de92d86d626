/*
 * Collects per-window diagnostic counters and timings for enumeration, presence polling,
 * discovery, craft loading, craft preparations and item-count queries, and formats them into two
 * invariant-culture log lines. Event hooks add to running totals and maxima; TickFrame closes each
 * frame, feeding the frame histogram and resetting the per-frame preparation tally. Preparations
 * and count queries are bracketed by Begin/End pairs that track nesting depth, and sub-step
 * timings gather in scratch fields that are folded into the totals only when the outermost
 * preparation ends. TryCloseWindow emits the summary once the caller reports a window of at least
 * WindowSeconds, stores the attribution line for TryCloseAttributionWindow, and resets everything.
 */
using System;
using System.Globalization;

namespace LocalCraftFromStoragePrime
{
    /// <summary>
    /// Keeps all state in plain fields with no locking, so every hook, TickFrame and the
    /// window-closing calls are expected to run on one thread.
    /// </summary>
    internal sealed class PerformanceCounters
    {
        /// <summary>
        /// Smallest window length, in seconds, that TryCloseWindow accepts before it reports and
        /// resets.
        /// </summary>
        internal const double WindowSeconds = 5.0;
        /// <summary>
        /// Frames strictly longer than this many milliseconds count as spikes in TickFrame.
        /// </summary>
        internal const double SpikeThresholdMs = 50.0;
        /// <summary>
        /// Must equal the number of CraftPathKind values and the length of CraftPathKindKeys,
        /// because KindList walks the counter arrays and indexes the key array with the same index.
        /// </summary>
        internal const int CraftPathKindCount = 10;
        /// <summary>
        /// Must equal the number of DiscoveryMissReason values and the length of DiscoveryMissKeys,
        /// which ReasonList indexes in step with _cacheMisses.
        /// </summary>
        internal const int DiscoveryMissReasonCount = 8;
        /// <summary>
        /// Ascending upper edges in milliseconds for the frame histogram. BucketIndex only compares
        /// against all but the final entry, so the repeated last value marks an overflow slot that
        /// collects every frame at or above the previous edge, and PercentileEdge reports that slot
        /// as the repeated value.
        /// </summary>
        private static readonly double[] FrameBucketEdges = new double[] { 5.0, 8.333333333333334, 11.11111111111111, 14.285714285714286, 16.666666666666668, 20.0, 25.0, 33.333333333333336, 50.0, 60.0, 80.0, 100.0, 150.0, 200.0, 300.0, 500.0, 1000.0, 2000.0, 5000.0, 5000.0 };

        /// <summary>
        /// Preparation-time histogram edges in milliseconds, laid out like the frame edges: the
        /// final repeated entry is the overflow slot for preparations at or above the previous
        /// edge.
        /// </summary>
        private static readonly double[] PreparationBucketEdges = new double[] { 1.0, 2.0, 3.0, 5.0, 7.0, 10.0, 15.0, 25.0, 50.0, 100.0, 500.0, 500.0 };

        /// <summary>
        /// Short labels printed by KindList, in CraftPathKind index order; the same order is
        /// spelled out in the legend of the attribution line.
        /// </summary>
        private static readonly string[] CraftPathKindKeys = new string[]
        {
            "rc",
            "rn",
            "rd",
            "br",
            "bn",
            "bd",
            "pl",
            "cs",
            "ba",
            "uk"
        };

        /// <summary>
        /// Labels printed by ReasonList, in DiscoveryMissReason index order, and repeated in the
        /// attribution line legend.
        /// </summary>
        private static readonly string[] DiscoveryMissKeys = new string[]
        {
            "nocache",
            "player",
            "station",
            "radius",
            "origin",
            "expired",
            "callback",
            "other"
        };

        /// <summary>
        /// These five arrays are indexed by EnumerateCaller cast to int and hold count, summed
        /// milliseconds, maximum milliseconds, summed returned items and largest single return for
        /// each caller.
        /// </summary>
        private readonly long[] _enumCounts = new long[3];
        private readonly double[] _enumMsTotal = new double[3];
        private readonly double[] _enumMsMax = new double[3];
        private readonly long[] _enumReturnedTotal = new long[3];
        private readonly int[] _enumReturnedMax = new int[3];
        /// <summary>
        /// Index 0 holds row builds and index 1 holds icon builds, as chosen in OnBuildUi and
        /// printed as buildRows and buildIcons.
        /// </summary>
        private readonly long[] _buildUiCalls = new long[2];
        private readonly double[] _buildUiTotal = new double[2];
        private readonly double[] _buildUiMax = new double[2];

        /// <summary>
        /// Presence polls are split by result: true, false, or failed when the reported result is
        /// null.
        /// </summary>
        private long _presencePolls;
        private double _presenceMsTotal;
        private double _presenceMsMax;
        private long _presenceTrue;
        private long _presenceFalse;
        private long _presenceFailed;

        /// <summary>
        /// Discovery hits carry only timing, while scans also record how many entries were
        /// eligible.
        /// </summary>
        private long _discoveryHits;
        private double _discoveryHitMsTotal;
        private double _discoveryHitMsMax;

        private long _discoveryScans;
        private double _discoveryScanMsTotal;
        private double _discoveryScanMsMax;
        private long _discoveryEligibleTotal;
        private int _discoveryEligibleMax;

        /// <summary>
        /// Craft loads also record how many inventories each load returned.
        /// </summary>
        private long _craftLoads;
        private double _craftLoadMsTotal;
        private double _craftLoadMsMax;
        private long _craftInventoriesTotal;
        private int _craftInventoriesMax;

        private long _hammerHits;
        private long _hammerCaptures;
        private double _hammerCaptureMsTotal;
        private double _hammerCaptureMsMax;

        /// <summary>
        /// Frame statistics fed by TickFrame; _maxFrameHadEnum belongs to the frame that currently
        /// holds _frameMsMax.
        /// </summary>
        private long _frames;
        private double _frameMsTotal;
        private double _frameMsMax;
        private bool _maxFrameHadEnum;
        private long _spikes;
        private long _spikesWithEnum;
        private long _enumFrames;

        /// <summary>
        /// Per-kind counters indexed through ClampKind, so an out-of-range kind lands in the
        /// Unknown slot.
        /// </summary>
        private readonly long[] _contextCounts = new long[CraftPathKindCount];
        private readonly long[] _preparationCounts = new long[CraftPathKindCount];
        private readonly long[] _cacheMisses = new long[DiscoveryMissReasonCount];
        /// <summary>
        /// Histogram slots match the edge arrays one to one, including the overflow slot at the
        /// end.
        /// </summary>
        private readonly long[] _frameBuckets = new long[FrameBucketEdges.Length];
        private readonly long[] _preparationBuckets = new long[PreparationBucketEdges.Length];
        /// <summary>
        /// Folded preparation statistics, updated only when the outermost preparation ends.
        /// </summary>
        private long _nestedActionChecks;
        private long _preparations;
        private long _framesWithPreparation;
        private long _maxPreparationsPerFrame;
        /// <summary>
        /// Preparations begun since the last TickFrame; it drives _framesWithPreparation and
        /// _maxPreparationsPerFrame.
        /// </summary>
        private int _preparationsThisFrame;
        private double _preparationMsTotal;
        private double _preparationMsMax;
        private long _displayFallbackPreparations;

        /// <summary>
        /// Per-segment times summed over completed preparations; residual is the part of each
        /// inclusive time that the discovery, load and adapter segments do not cover.
        /// </summary>
        private double _preparationDiscoveryMs;
        private double _preparationLoadMs;
        private double _preparationAdapterMs;
        private double _preparationMarkerMs;
        private double _preparationResidualMs;
        /// <summary>
        /// Container load outcomes; loadNull counts calls whose inventory did not load and overlaps
        /// the true, false and threw outcomes, which are mutually exclusive.
        /// </summary>
        private long _loadCalls;
        private long _loadNullInventories;
        private long _loadTrue;
        private long _loadFalse;
        private long _loadThrew;
        private long _markerReads;

        /// <summary>
        /// Query counters: every query is either a snapshot hit or a snapshot miss, and each miss
        /// is also classed exact or capped and any-quality or specific-quality.
        /// </summary>
        private long _queries;
        private long _queriesExact;
        private long _queriesCapped;
        private long _queriesAnyQuality;
        private long _queriesSpecificQuality;
        private long _queriesWorldMatch;
        private long _snapshotHits;
        private long _snapshotMiss;
        private long _sourcesVisited;
        private int _maxSourcesPerQuery;
        private long _stacksVisited;

        /// <summary>
        /// Discovery cache reuse and revalidation totals, with clamped entry counts from
        /// OnDiscoveryRevalidation.
        /// </summary>
        private long _cacheSameFrameReuses;
        private long _cacheRevalidations;
        private long _entriesRevalidated;
        private long _entriesDropped;
        private long _entriesMoved;

        /// <summary>
        /// Nesting depth of open preparations; hooks that feed the scratch fields do nothing while
        /// it is zero.
        /// </summary>
        private int _preparationDepth;
        /// <summary>
        /// Kind passed to the outermost BeginCraftPreparation, used when that preparation ends.
        /// </summary>
        private CraftPathKind _preparationKind;
        /// <summary>
        /// Scratch totals for the preparation in progress, cleared at its start and moved into the
        /// folded totals at its end.
        /// </summary>
        private double _scratchDiscoveryMs;
        private double _scratchLoadMs;
        private double _scratchAdapterMs;
        private double _scratchMarkerMs;
        private int _scratchLoadCalls;
        private int _scratchLoadNull;
        private int _scratchLoadTrue;
        private int _scratchLoadFalse;
        private int _scratchLoadThrew;
        private int _scratchMarkerReads;
        /// <summary>
        /// Open count-query depth; _scratchStacks only grows while it is above zero.
        /// </summary>
        private int _queryDepth;
        private long _scratchStacks;

        /// <summary>
        /// Attribution line held between TryCloseWindow and TryCloseAttributionWindow; empty means
        /// nothing to report.
        /// </summary>
        private string _pendingAttribution = string.Empty;

        /// <summary>
        /// A negative time is added as zero to the total and, because the maximum starts at zero,
        /// never becomes the maximum either.
        /// </summary>
        internal void OnBuildUi(bool rows, double elapsedMs)
        {
            int index = rows ? 0 : 1;
            _buildUiCalls[index]++;
            _buildUiTotal[index] += Math.Max(0.0, elapsedMs);
            _buildUiMax[index] = Math.Max(_buildUiMax[index], elapsedMs);
        }

        /// <summary>
        /// These accessors index the per-caller arrays directly, so the caller value must map to 0
        /// through 2.
        /// </summary>
        internal long EnumCount(EnumerateCaller caller)
        {
            return _enumCounts[(int)caller];
        }

        internal double EnumMsTotal(EnumerateCaller caller)
        {
            return _enumMsTotal[(int)caller];
        }

        internal double EnumMsMax(EnumerateCaller caller)
        {
            return _enumMsMax[(int)caller];
        }

        internal long EnumReturnedTotal(EnumerateCaller caller)
        {
            return _enumReturnedTotal[(int)caller];
        }

        internal int EnumReturnedMax(EnumerateCaller caller)
        {
            return _enumReturnedMax[(int)caller];
        }

        /// <summary>
        /// Read-only views of the current window's counters; they reset along with everything else
        /// in Reset.
        /// </summary>
        internal long PresencePolls { get { return _presencePolls; } }
        internal long DiscoveryHits { get { return _discoveryHits; } }
        internal long DiscoveryScans { get { return _discoveryScans; } }
        internal long CraftLoads { get { return _craftLoads; } }
        internal long HammerHits { get { return _hammerHits; } }
        internal long HammerCaptures { get { return _hammerCaptures; } }
        internal long Frames { get { return _frames; } }
        internal long Spikes { get { return _spikes; } }
        /// <summary>
        /// Kind-indexed reads do not go through ClampKind, so the kind must map to 0 through
        /// CraftPathKindCount minus 1.
        /// </summary>
        internal long ContextCount(CraftPathKind kind) { return _contextCounts[(int)kind]; }
        internal long PreparationCount(CraftPathKind kind) { return _preparationCounts[(int)kind]; }
        internal long NestedActionChecks { get { return _nestedActionChecks; } }
        internal long Preparations { get { return _preparations; } }
        internal long FramesWithPreparations { get { return _framesWithPreparation; } }
        internal long MaxPreparationsPerFrame { get { return _maxPreparationsPerFrame; } }
        internal double PreparationMsTotal { get { return _preparationMsTotal; } }
        internal double PreparationMsMax { get { return _preparationMsMax; } }
        internal long DisplayFallbackPreparations { get { return _displayFallbackPreparations; } }
        internal double PreparationDiscoveryMs { get { return _preparationDiscoveryMs; } }
        internal double PreparationLoadMs { get { return _preparationLoadMs; } }
        internal double PreparationAdapterMs { get { return _preparationAdapterMs; } }
        internal double PreparationMarkerMs { get { return _preparationMarkerMs; } }
        internal double PreparationResidualMs { get { return _preparationResidualMs; } }
        internal long LoadCalls { get { return _loadCalls; } }
        internal long LoadNullInventories { get { return _loadNullInventories; } }
        internal long LoadTrue { get { return _loadTrue; } }
        internal long LoadFalse { get { return _loadFalse; } }
        internal long LoadThrew { get { return _loadThrew; } }
        internal long MarkerReads { get { return _markerReads; } }
        internal long Queries { get { return _queries; } }
        internal long QueriesExact { get { return _queriesExact; } }
        internal long QueriesCapped { get { return _queriesCapped; } }
        internal long QueriesAnyQuality { get { return _queriesAnyQuality; } }
        internal long QueriesSpecificQuality { get { return _queriesSpecificQuality; } }
        internal long QueriesWorldMatch { get { return _queriesWorldMatch; } }
        internal long SnapshotHits { get { return _snapshotHits; } }
        internal long SnapshotMiss { get { return _snapshotMiss; } }
        internal long SourcesVisited { get { return _sourcesVisited; } }
        internal int MaxSourcesPerQuery { get { return _maxSourcesPerQuery; } }
        internal long StacksVisited { get { return _stacksVisited; } }
        internal long CacheSameFrameReuses { get { return _cacheSameFrameReuses; } }
        internal long CacheRevalidations { get { return _cacheRevalidations; } }
        internal long EntriesRevalidated { get { return _entriesRevalidated; } }
        internal long EntriesDropped { get { return _entriesDropped; } }
        internal long EntriesMoved { get { return _entriesMoved; } }

        /// <summary>
        /// The reason must map to 0 through DiscoveryMissReasonCount minus 1.
        /// </summary>
        internal long CacheMiss(DiscoveryMissReason reason)
        {
            return _cacheMisses[(int)reason];
        }

        /// <summary>
        /// Index 0 through FrameBucketLength minus 1; the last index is the overflow slot.
        /// </summary>
        internal long FrameBucketCount(int index)
        {
            return _frameBuckets[index];
        }

        internal long PreparationBucketCount(int index)
        {
            return _preparationBuckets[index];
        }

        /// <summary>
        /// Slot counts for callers that walk the histograms with FrameBucketCount and
        /// PreparationBucketCount.
        /// </summary>
        internal static int FrameBucketLength { get { return FrameBucketEdges.Length; } }
        internal static int PreparationBucketLength { get { return PreparationBucketEdges.Length; } }

        /// <summary>
        /// Returns a bucket edge rather than an interpolated value; see PercentileEdge.
        /// </summary>
        internal double FramePercentile(double percentile)
        {
            return PercentileEdge(_frameBuckets, FrameBucketEdges, percentile);
        }

        internal double PreparationPercentile(double percentile)
        {
            return PercentileEdge(_preparationBuckets, PreparationBucketEdges, percentile);
        }

        /// <summary>
        /// Negative time or item counts are clamped to zero before being added, so totals only
        /// grow.
        /// </summary>
        internal void OnEnumerate(EnumerateCaller caller, double elapsedMs, int returned)
        {
            if (elapsedMs < 0) { elapsedMs = 0; }
            if (returned < 0) { returned = 0; }
            int index = (int)caller;
            _enumCounts[index]++;
            _enumMsTotal[index] += elapsedMs;
            if (elapsedMs > _enumMsMax[index]) { _enumMsMax[index] = elapsedMs; }
            _enumReturnedTotal[index] += returned;
            if (returned > _enumReturnedMax[index]) { _enumReturnedMax[index] = returned; }
        }

        /// <summary>
        /// Null result counts as failed, so the three outcome counters sum to _presencePolls.
        /// </summary>
        internal void OnPresence(double elapsedMsInclusive, bool? result)
        {
            if (elapsedMsInclusive < 0) { elapsedMsInclusive = 0; }
            _presencePolls++;
            _presenceMsTotal += elapsedMsInclusive;
            if (elapsedMsInclusive > _presenceMsMax) { _presenceMsMax = elapsedMsInclusive; }
            if (result == true) { _presenceTrue++; }
            else if (result == false) { _presenceFalse++; }
            else { _presenceFailed++; }
        }

        /// <summary>
        /// Same clamp-and-accumulate pattern as the other timing hooks.
        /// </summary>
        internal void OnDiscoveryHit(double elapsedMsInclusive)
        {
            if (elapsedMsInclusive < 0) { elapsedMsInclusive = 0; }
            _discoveryHits++;
            _discoveryHitMsTotal += elapsedMsInclusive;
            if (elapsedMsInclusive > _discoveryHitMsMax) { _discoveryHitMsMax = elapsedMsInclusive; }
        }

        /// <summary>
        /// Negative eligible counts are treated as zero for both the total and the maximum.
        /// </summary>
        internal void OnDiscoveryScan(double elapsedMsInclusive, int eligible)
        {
            if (elapsedMsInclusive < 0) { elapsedMsInclusive = 0; }
            if (eligible < 0) { eligible = 0; }
            _discoveryScans++;
            _discoveryScanMsTotal += elapsedMsInclusive;
            if (elapsedMsInclusive > _discoveryScanMsMax) { _discoveryScanMsMax = elapsedMsInclusive; }
            _discoveryEligibleTotal += eligible;
            if (eligible > _discoveryEligibleMax) { _discoveryEligibleMax = eligible; }
        }

        /// <summary>
        /// Negative inventory counts are treated as zero.
        /// </summary>
        internal void OnCraftLoad(double elapsedMsInclusive, int inventories)
        {
            if (elapsedMsInclusive < 0) { elapsedMsInclusive = 0; }
            if (inventories < 0) { inventories = 0; }
            _craftLoads++;
            _craftLoadMsTotal += elapsedMsInclusive;
            if (elapsedMsInclusive > _craftLoadMsMax) { _craftLoadMsMax = elapsedMsInclusive; }
            _craftInventoriesTotal += inventories;
            if (inventories > _craftInventoriesMax) { _craftInventoriesMax = inventories; }
        }

        /// <summary>
        /// Only counts the hit; capture timing comes in separately through OnHammerCapture.
        /// </summary>
        internal void OnHammerHit()
        {
            _hammerHits++;
        }

        /// <summary>
        /// Same clamp-and-accumulate pattern as the other timing hooks.
        /// </summary>
        internal void OnHammerCapture(double elapsedMsInclusive)
        {
            if (elapsedMsInclusive < 0) { elapsedMsInclusive = 0; }
            _hammerCaptures++;
            _hammerCaptureMsTotal += elapsedMsInclusive;
            if (elapsedMsInclusive > _hammerCaptureMsMax) { _hammerCaptureMsMax = elapsedMsInclusive; }
        }

        /// <summary>
        /// Counts every context, nested or not; the two nested kinds are also tallied into
        /// _nestedActionChecks.
        /// </summary>
        internal void OnContextCreated(CraftPathKind kind)
        {
            int index = ClampKind(kind);
            _contextCounts[index]++;
            // Compares the raw kind, so an out-of-range value goes to Unknown in the per-kind
            // count but never adds to the nested count.
            if (kind == CraftPathKind.RecipeCheckNested || kind == CraftPathKind.BuildRequirementNested)
            {
                _nestedActionChecks++;
            }
        }

        /// <summary>
        /// Only the outermost Begin counts a preparation. For example, Begin, Begin, End, End gives
        /// depth 1, 2, 1, 0, and only the final End records a preparation, timed by the outermost
        /// elapsed value.
        /// </summary>
        internal void BeginCraftPreparation(CraftPathKind kind)
        {
            // Depth rises before the check so that every Begin, nested or not, must be matched by
            // an End.
            _preparationDepth++;
            if (_preparationDepth > 1)
            {
                return;
            }
            // Clears any scratch left over, so only sub-steps inside this preparation are
            // attributed to it.
            ClearPreparationScratch();
            _preparationKind = kind;
            // Counts the frame only for its first preparation; TickFrame zeroes
            // _preparationsThisFrame, so each frame is counted at most once.
            if (_preparationsThisFrame == 0)
            {
                _framesWithPreparation++;
            }
            _preparationsThisFrame++;
            if (_preparationsThisFrame > _maxPreparationsPerFrame)
            {
                _maxPreparationsPerFrame = _preparationsThisFrame;
            }
        }

        /// <summary>
        /// Discovery, load, adapter and marker hooks are ignored outside a preparation and
        /// otherwise add clamped time to the current scratch.
        /// </summary>
        internal void OnDiscoveryInPreparation(double elapsedMs)
        {
            if (_preparationDepth == 0) { return; }
            _scratchDiscoveryMs += Clamp(elapsedMs);
        }

        /// <summary>
        /// delegateReturned false is counted as threw; otherwise delegateSucceeded picks true or
        /// false. inventoryLoaded false is counted as null regardless of which of those three
        /// applied.
        /// </summary>
        internal void OnContainerLoad(double elapsedMs, bool delegateReturned, bool delegateSucceeded, bool inventoryLoaded)
        {
            if (_preparationDepth == 0) { return; }
            _scratchLoadMs += Clamp(elapsedMs);
            _scratchLoadCalls++;
            if (!inventoryLoaded) { _scratchLoadNull++; }
            if (!delegateReturned) { _scratchLoadThrew++; }
            else if (delegateSucceeded) { _scratchLoadTrue++; }
            else { _scratchLoadFalse++; }
        }

        /// <summary>
        /// Adapter time includes any marker reads made inside it, which is why residual subtracts
        /// adapter time but not marker time.
        /// </summary>
        internal void OnAdapterConstruction(double elapsedMs)
        {
            if (_preparationDepth == 0) { return; }
            _scratchAdapterMs += Clamp(elapsedMs);
        }

        /// <summary>
        /// Each call counts one marker read as well as its time.
        /// </summary>
        internal void OnMarkerRead(double elapsedMs)
        {
            if (_preparationDepth == 0) { return; }
            _scratchMarkerMs += Clamp(elapsedMs);
            _scratchMarkerReads++;
        }

        /// <summary>
        /// Inner Ends only lower the depth and discard their elapsed time; the outermost End
        /// records the preparation, adds its scratch to the totals and clears it.
        /// </summary>
        internal void EndCraftPreparation(double elapsedMsInclusive)
        {
            // An End with no open preparation, for example after Reset cleared the depth
            // mid-preparation, is ignored.
            if (_preparationDepth == 0) { return; }
            _preparationDepth--;
            if (_preparationDepth > 0) { return; }

            // The per-kind slot uses ClampKind while the display-fallback check compares the raw
            // stored kind.
            double inclusive = Clamp(elapsedMsInclusive);
            int kind = ClampKind(_preparationKind);
            _preparationCounts[kind]++;
            _preparations++;
            _preparationMsTotal += inclusive;
            if (inclusive > _preparationMsMax) { _preparationMsMax = inclusive; }
            // For example, 6 ms fails 1, 2, 3 and 5 but is below 7, so it lands in slot 4; 600 ms
            // passes every checked edge and lands in the overflow slot 11.
            _preparationBuckets[BucketIndex(PreparationBucketEdges, inclusive)]++;
            // BuildDisplay preparations are also counted under displayFallbackPrep.
            if (_preparationKind == CraftPathKind.BuildDisplay) { _displayFallbackPreparations++; }

            _preparationDiscoveryMs += _scratchDiscoveryMs;
            _preparationLoadMs += _scratchLoadMs;
            _preparationAdapterMs += _scratchAdapterMs;
            _preparationMarkerMs += _scratchMarkerMs;
            _loadCalls += _scratchLoadCalls;
            _loadNullInventories += _scratchLoadNull;
            _loadTrue += _scratchLoadTrue;
            _loadFalse += _scratchLoadFalse;
            _loadThrew += _scratchLoadThrew;
            _markerReads += _scratchMarkerReads;
            // Residual is inclusive minus discovery, load and adapter time, clamped at zero. For
            // example, 10 ms inclusive with 2, 5 and 4 ms of segments gives minus 1 and adds 0,
            // while 10 ms with 2, 3 and 1 adds 4.
            _preparationResidualMs += Clamp(inclusive - _scratchDiscoveryMs - _scratchLoadMs - _scratchAdapterMs);
            // Clearing here keeps one preparation's scratch from leaking into the next.
            ClearPreparationScratch();
        }

        /// <summary>
        /// A query answered from the snapshot counts as a hit and opens no query scope, so stack
        /// inspections during it are not counted.
        /// </summary>
        internal void OnSnapshotQuery()
        {
            _queries++;
            _snapshotHits++;
        }

        /// <summary>
        /// A count query is a snapshot miss and is classed both exact or capped and any-quality or
        /// specific-quality; worldMatch is an extra flag counted only when set.
        /// </summary>
        internal void BeginCountQuery(bool exact, bool anyQuality, bool worldMatch)
        {
            _queries++;
            _snapshotMiss++;
            if (exact) { _queriesExact++; } else { _queriesCapped++; }
            if (anyQuality) { _queriesAnyQuality++; } else { _queriesSpecificQuality++; }
            if (worldMatch) { _queriesWorldMatch++; }
            // Resets the stack tally on every Begin, so stacks are counted from the most recent
            // Begin up to the next End.
            _scratchStacks = 0;
            _queryDepth++;
        }

        /// <summary>
        /// Adds the clamped source count and the stacks inspected since the last Begin; an End
        /// without an open query is ignored.
        /// </summary>
        internal void EndCountQuery(int sourcesVisited)
        {
            if (_queryDepth == 0) { return; }
            _queryDepth--;
            // Negative source counts add nothing and cannot become the per-query maximum.
            int visited = Math.Max(0, sourcesVisited);
            _sourcesVisited += visited;
            if (visited > _maxSourcesPerQuery) { _maxSourcesPerQuery = visited; }
            _stacksVisited += _scratchStacks;
            _scratchStacks = 0;
        }

        /// <summary>
        /// Stacks inspected outside an open count query are not counted.
        /// </summary>
        internal void OnItemStackInspected()
        {
            if (_queryDepth > 0) { _scratchStacks++; }
        }

        /// <summary>
        /// Counts cache reuses within a single frame; separate from revalidation.
        /// </summary>
        internal void OnDiscoverySameFrameReuse()
        {
            _cacheSameFrameReuses++;
        }

        /// <summary>
        /// Each call counts one revalidation; negative entry, dropped or moved counts are treated
        /// as zero.
        /// </summary>
        internal void OnDiscoveryRevalidation(int entries, int dropped, int moved)
        {
            _cacheRevalidations++;
            _entriesRevalidated += Math.Max(0, entries);
            _entriesDropped += Math.Max(0, dropped);
            _entriesMoved += Math.Max(0, moved);
        }

        /// <summary>
        /// Indexes without clamping, so the reason must map to 0 through DiscoveryMissReasonCount
        /// minus 1.
        /// </summary>
        internal void OnDiscoveryCacheMiss(DiscoveryMissReason reason)
        {
            _cacheMisses[(int)reason]++;
        }

        /// <summary>
        /// Call once at the end of each frame: it records the frame's time and enumeration flag and
        /// zeroes the per-frame preparation count that BeginCraftPreparation relies on.
        /// </summary>
        internal void TickFrame(double frameMs, bool hadEnum)
        {
            if (frameMs < 0) { frameMs = 0; }
            _frames++;
            _frameMsTotal += frameMs;
            // For example, 16 ms first falls below 16.67 and goes to slot 4, 60 ms is not below 60
            // and goes to slot 10, and anything of 5000 ms or more goes to overflow slot 19.
            _frameBuckets[BucketIndex(FrameBucketEdges, frameMs)]++;
            // Only a strictly longer frame replaces the maximum, so a tie keeps the earlier
            // frame's enumeration flag.
            if (frameMs > _frameMsMax)
            {
                _frameMsMax = frameMs;
                _maxFrameHadEnum = hadEnum;
            }
            if (hadEnum) { _enumFrames++; }
            // A frame of exactly SpikeThresholdMs is not a spike.
            if (frameMs > SpikeThresholdMs)
            {
                _spikes++;
                if (hadEnum) { _spikesWithEnum++; }
            }
            // Zeroed last so that preparations in the next frame start a fresh per-frame count.
            _preparationsThisFrame = 0;
        }

        /// <summary>
        /// Looks only at enumeration, presence, discovery, craft-load and hammer counters; a window
        /// with only frames, preparations, queries or UI builds does not count as active.
        /// </summary>
        internal bool HasActivity
        {
            get
            {
                return _enumCounts[0] + _enumCounts[1] + _enumCounts[2] > 0
                    || _presencePolls > 0
                    || _discoveryHits > 0
                    || _discoveryScans > 0
                    || _craftLoads > 0
                    || _hammerHits > 0
                    || _hammerCaptures > 0;
            }
        }

        /// <summary>
        /// Zeroes every counter, histogram, depth and scratch field but leaves _pendingAttribution
        /// alone, so TryCloseWindow can reset after building the attribution line without losing
        /// it.
        /// </summary>
        internal void Reset()
        {
            Array.Clear(_buildUiCalls, 0, 2);
            Array.Clear(_buildUiTotal, 0, 2);
            Array.Clear(_buildUiMax, 0, 2);
            Array.Clear(_enumCounts, 0, _enumCounts.Length);
            Array.Clear(_enumMsTotal, 0, _enumMsTotal.Length);
            Array.Clear(_enumMsMax, 0, _enumMsMax.Length);
            Array.Clear(_enumReturnedTotal, 0, _enumReturnedTotal.Length);
            Array.Clear(_enumReturnedMax, 0, _enumReturnedMax.Length);
            _presencePolls = 0;
            _presenceMsTotal = 0;
            _presenceMsMax = 0;
            _presenceTrue = 0;
            _presenceFalse = 0;
            _presenceFailed = 0;
            _discoveryHits = 0;
            _discoveryHitMsTotal = 0;
            _discoveryHitMsMax = 0;
            _discoveryScans = 0;
            _discoveryScanMsTotal = 0;
            _discoveryScanMsMax = 0;
            _discoveryEligibleTotal = 0;
            _discoveryEligibleMax = 0;
            _craftLoads = 0;
            _craftLoadMsTotal = 0;
            _craftLoadMsMax = 0;
            _craftInventoriesTotal = 0;
            _craftInventoriesMax = 0;
            _hammerHits = 0;
            _hammerCaptures = 0;
            _hammerCaptureMsTotal = 0;
            _hammerCaptureMsMax = 0;
            _frames = 0;
            _frameMsTotal = 0;
            _frameMsMax = 0;
            _maxFrameHadEnum = false;
            _spikes = 0;
            _spikesWithEnum = 0;
            _enumFrames = 0;
            Array.Clear(_contextCounts, 0, _contextCounts.Length);
            Array.Clear(_preparationCounts, 0, _preparationCounts.Length);
            Array.Clear(_cacheMisses, 0, _cacheMisses.Length);
            Array.Clear(_frameBuckets, 0, _frameBuckets.Length);
            Array.Clear(_preparationBuckets, 0, _preparationBuckets.Length);
            _nestedActionChecks = 0;
            _preparations = 0;
            _framesWithPreparation = 0;
            _maxPreparationsPerFrame = 0;
            _preparationsThisFrame = 0;
            _preparationMsTotal = 0;
            _preparationMsMax = 0;
            _displayFallbackPreparations = 0;
            _preparationDiscoveryMs = 0;
            _preparationLoadMs = 0;
            _preparationAdapterMs = 0;
            _preparationMarkerMs = 0;
            _preparationResidualMs = 0;
            _loadCalls = 0;
            _loadNullInventories = 0;
            _loadTrue = 0;
            _loadFalse = 0;
            _loadThrew = 0;
            _markerReads = 0;
            _queries = 0;
            _queriesExact = 0;
            _queriesCapped = 0;
            _queriesAnyQuality = 0;
            _queriesSpecificQuality = 0;
            _queriesWorldMatch = 0;
            _snapshotHits = 0;
            _snapshotMiss = 0;
            _sourcesVisited = 0;
            _maxSourcesPerQuery = 0;
            _stacksVisited = 0;
            _cacheSameFrameReuses = 0;
            _cacheRevalidations = 0;
            _entriesRevalidated = 0;
            _entriesDropped = 0;
            _entriesMoved = 0;
            // Forgetting open preparations and queries makes their later End calls no-ops instead
            // of recording partial data in the new window.
            _preparationDepth = 0;
            _preparationKind = CraftPathKind.Unknown;
            _queryDepth = 0;
            _scratchStacks = 0;
            ClearPreparationScratch();
        }

        /// <summary>
        /// Only the preparation scratch; _scratchStacks belongs to count queries and is reset
        /// separately.
        /// </summary>
        private void ClearPreparationScratch()
        {
            _scratchDiscoveryMs = 0;
            _scratchLoadMs = 0;
            _scratchAdapterMs = 0;
            _scratchMarkerMs = 0;
            _scratchLoadCalls = 0;
            _scratchLoadNull = 0;
            _scratchLoadTrue = 0;
            _scratchLoadFalse = 0;
            _scratchLoadThrew = 0;
            _scratchMarkerReads = 0;
        }

        /// <summary>
        /// Turns negative times into zero and passes everything else through unchanged.
        /// </summary>
        private static double Clamp(double value)
        {
            return value < 0 ? 0 : value;
        }

        /// <summary>
        /// Maps any kind outside the counter range to Unknown so per-kind writes stay inside the
        /// arrays.
        /// </summary>
        private static int ClampKind(CraftPathKind kind)
        {
            int index = (int)kind;
            return index >= 0 && index < CraftPathKindCount ? index : (int)CraftPathKind.Unknown;
        }

        /// <summary>
        /// Returns the first slot whose edge is strictly greater than the value, checking every
        /// edge except the last; a value at or above the second-to-last edge falls through to the
        /// overflow slot.
        /// </summary>
        private static int BucketIndex(double[] edges, double value)
        {
            for (int index = 0; index < edges.Length - 1; index++)
            {
                if (value < edges[index])
                {
                    return index;
                }
            }
            return edges.Length - 1;
        }

        /// <summary>
        /// Finds the smallest bucket whose cumulative count reaches the nearest-rank position and
        /// returns that bucket's edge, so the result is an upper-edge estimate limited to the
        /// bucket resolution.
        /// </summary>
        private double PercentileEdge(long[] buckets, double[] edges, double percentile)
        {
            long total = 0;
            for (int index = 0; index < buckets.Length; index++)
            {
                total += buckets[index];
            }
            // An empty histogram reports zero, as the attribution legend states.
            if (total == 0)
            {
                return 0;
            }

            // The percentile is clamped to 0 through 1 before ranking. For example, with 10
            // samples 0.95 gives rank ceil(9.5) = 10, the last sample, and 0.50 gives rank 5.
            double rank = Math.Ceiling(total * Math.Clamp(percentile, 0.0, 1.0));
            // A percentile of zero would give rank 0; lifting it to 1 returns the edge of the
            // first non-empty bucket instead of the first bucket.
            if (rank < 1.0)
            {
                rank = 1.0;
            }

            // For example, counts 3, 5, 2 with rank 5 reach 3 in the first bucket and 8 in the
            // second, so the second bucket's edge is returned.
            long cumulative = 0;
            for (int index = 0; index < buckets.Length; index++)
            {
                cumulative += buckets[index];
                if (cumulative >= rank)
                {
                    return edges[index];
                }
            }
            return edges[edges.Length - 1];
        }


        /// <summary>
        /// windowSeconds is the caller-measured window length and the gc values are
        /// collection-count deltas that are only printed. Returns true with the summary text when a
        /// window is reported.
        /// </summary>
        internal bool TryCloseWindow(
            double windowSeconds,
            int gc0Delta,
            int gc1Delta,
            int gc2Delta,
            out string summary)
        {
            summary = string.Empty;

            // Three outcomes: below WindowSeconds keeps accumulating; a long enough window without
            // frames or activity is discarded; otherwise it is reported.
            if (windowSeconds < WindowSeconds || (_frames <= 0 || !HasActivity))
            {
                // Any earlier attribution line is dropped on every false return, so
                // TryCloseAttributionWindow must be called after a true return and before the next
                // TryCloseWindow call.
                _pendingAttribution = string.Empty;
                // A short window keeps its counters, while a long but idle window is reset here.
                if (windowSeconds >= WindowSeconds)
                {
                    Reset();
                }
                return false;
            }

            double avgFrame = _frames > 0 ? _frameMsTotal / _frames : 0.0;

            // Invariant culture keeps decimal points fixed for log parsing; the argument list must
            // stay in step with the numbered placeholders, 0 through 48.
            summary = string.Format(
                CultureInfo.InvariantCulture,
                "[PerfDiag] backend=registry {0:0.0}s window: frames={1} avgFrame={2:0.0}ms maxFrame={3:0.0}ms(maxEnum={4}) spikes>50ms={5}(enum={6}) enumFrames={7} "
                + "| enum presence={8} total={9:0.00}ms max={10:0.00}ms returned={11}(max{12}) "
                + "| enum scan={13} total={14:0.00}ms max={15:0.00}ms returned={16}(max{17}) "
                + "| enum capture={18} total={19:0.00}ms max={20:0.00}ms returned={21}(max{22}) "
                + "| presence(incl.)={23} total={24:0.00}ms max={25:0.00}ms true={26} false={27} failed={28} "
                + "| discovery hits={29} total={30:0.00}ms max={31:0.00}ms "
                + "scans(incl.)={32} total={33:0.00}ms max={34:0.00}ms eligible={35}(max{36}) "
                + "| craftLoad(incl.)={37} total={38:0.00}ms max={39:0.00}ms inv={40}(max{41}) "
                + "| hammer hits={42} captures(incl.)={43} total={44:0.00}ms max={45:0.00}ms "
                + "| gc0=+{46} gc1=+{47} gc2=+{48} "
                + "(Timers are elapsed wall time including GC/descheduling; frame intervals also include render/other work. Do not sum inclusive timings.)",
                windowSeconds,
                _frames,
                avgFrame,
                _frameMsMax,
                _maxFrameHadEnum ? "yes" : "no",
                _spikes,
                _spikesWithEnum,
                _enumFrames,
                _enumCounts[(int)EnumerateCaller.Presence],
                _enumMsTotal[(int)EnumerateCaller.Presence],
                _enumMsMax[(int)EnumerateCaller.Presence],
                _enumReturnedTotal[(int)EnumerateCaller.Presence],
                _enumReturnedMax[(int)EnumerateCaller.Presence],
                _enumCounts[(int)EnumerateCaller.DiscoveryScan],
                _enumMsTotal[(int)EnumerateCaller.DiscoveryScan],
                _enumMsMax[(int)EnumerateCaller.DiscoveryScan],
                _enumReturnedTotal[(int)EnumerateCaller.DiscoveryScan],
                _enumReturnedMax[(int)EnumerateCaller.DiscoveryScan],
                _enumCounts[(int)EnumerateCaller.Capture],
                _enumMsTotal[(int)EnumerateCaller.Capture],
                _enumMsMax[(int)EnumerateCaller.Capture],
                _enumReturnedTotal[(int)EnumerateCaller.Capture],
                _enumReturnedMax[(int)EnumerateCaller.Capture],
                _presencePolls,
                _presenceMsTotal,
                _presenceMsMax,
                _presenceTrue,
                _presenceFalse,
                _presenceFailed,
                _discoveryHits,
                _discoveryHitMsTotal,
                _discoveryHitMsMax,
                _discoveryScans,
                _discoveryScanMsTotal,
                _discoveryScanMsMax,
                _discoveryEligibleTotal,
                _discoveryEligibleMax,
                _craftLoads,
                _craftLoadMsTotal,
                _craftLoadMsMax,
                _craftInventoriesTotal,
                _craftInventoriesMax,
                _hammerHits,
                _hammerCaptures,
                _hammerCaptureMsTotal,
                _hammerCaptureMsMax,
                gc0Delta,
                gc1Delta,
                gc2Delta);

            // Row and icon build totals are appended as a separate segment of the same summary.
            summary += string.Format(
                CultureInfo.InvariantCulture,
                " | buildRows(incl.)={0} total={1:0.00}ms max={2:0.00}ms buildIcons(excl.capture)={3} total={4:0.00}ms max={5:0.00}ms (mod UI only; deferred canvas work excluded)",
                _buildUiCalls[0], _buildUiTotal[0], _buildUiMax[0],
                _buildUiCalls[1], _buildUiTotal[1], _buildUiMax[1]);

            // Built before Reset because it reads the counters that Reset clears.
            _pendingAttribution = BuildAttributionLine();

            // Clears the counters for the next window while keeping the stored attribution line.
            Reset();
            return true;
        }

        /// <summary>
        /// Hands out the stored line once and clears it, so a second call returns false until the
        /// next reported window.
        /// </summary>
        internal bool TryCloseAttributionWindow(out string line)
        {
            line = _pendingAttribution;
            _pendingAttribution = string.Empty;
            return line.Length > 0;
        }

        /// <summary>
        /// Formats the preparation, query, cache and histogram counters with their percentile
        /// estimates; its placeholders, 0 through 42, must stay in order with the arguments.
        /// </summary>
        private string BuildAttributionLine()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "[PerfDiag] attr: frames={0} ctx={1} prep={2} nested={3} framesWithPrep={4} maxPrepPerFrame={5} prepTotal={6} "
                + "| discoverMs={7:0.00} loadCalls={8} loadNull={9} loadTrue={10} loadFalse={11} loadMs={12:0.00} "
                + "adapterMs={13:0.00} markerReads={14} markerMs={15:0.00} residualMs={16:0.00} "
                + "| queries={17} exact={18} capped={19} anyQuality={20} quality={21} worldMatch={22} "
                + "snapshotHits={23} snapshotMiss={24} displayFallbackPrep={25} "
                + "sourcesVisited={26} maxSourcesPerQuery={27} stacksVisited={28} "
                + "| cacheSameFrame={29} cacheRevalidated={30} entriesRevalidated={31} entriesDropped={32} entriesMoved={33} "
                + "miss={34} "
                + "| frameHist={35} p50={36:0.00}ms p95={37:0.00}ms p99={38:0.00}ms "
                + "| prepHist={39} prepP50={40:0.00}ms prepP95={41:0.00}ms prepP99={42:0.00}ms "
                + "(ctx/prep keys rc,rn,rd,br,bn,bd,pl,cs,ba,uk; miss keys nocache,player,station,radius,origin,expired,callback,other; "
                + "p50/p95/p99 are bucket-upper-edge estimates from per-frame samples with precision equal to the bucket width, not percentiles of "
                + "five-second means, and are 0.00ms when that histogram has no samples; discoverMs/loadMs/adapterMs are exclusive segments "
                + "inside craftLoad(incl.) with markerMs nested inside adapterMs, so they never sum exactly and residualMs is the unattributed "
                + "remainder of the inclusive timer; markerReads equals containers prepared inside a preparation, "
                + "stacksVisited is counted only while diagnostics are on, queries equals snapshotHits plus snapshotMiss (exact plus capped), "
                + "and snapshotHits/snapshotMiss split queries by whether the display snapshot answered them, which is not the discovery cache "
                + "misses in miss=)",
                _frames,
                KindList(_contextCounts),
                KindList(_preparationCounts),
                _nestedActionChecks,
                _framesWithPreparation,
                _maxPreparationsPerFrame,
                _preparations,
                _preparationDiscoveryMs,
                _loadCalls,
                _loadNullInventories,
                _loadTrue,
                _loadFalse,
                _preparationLoadMs,
                _preparationAdapterMs,
                _markerReads,
                _preparationMarkerMs,
                _preparationResidualMs,
                _queries,
                _queriesExact,
                _queriesCapped,
                _queriesAnyQuality,
                _queriesSpecificQuality,
                _queriesWorldMatch,
                _snapshotHits,
                _snapshotMiss,
                _displayFallbackPreparations,
                _sourcesVisited,
                _maxSourcesPerQuery,
                _stacksVisited,
                _cacheSameFrameReuses,
                _cacheRevalidations,
                _entriesRevalidated,
                _entriesDropped,
                _entriesMoved,
                ReasonList(),
                BucketList(_frameBuckets),
                PercentileEdge(_frameBuckets, FrameBucketEdges, 0.50),
                PercentileEdge(_frameBuckets, FrameBucketEdges, 0.95),
                PercentileEdge(_frameBuckets, FrameBucketEdges, 0.99),
                BucketList(_preparationBuckets),
                PercentileEdge(_preparationBuckets, PreparationBucketEdges, 0.50),
                PercentileEdge(_preparationBuckets, PreparationBucketEdges, 0.95),
                PercentileEdge(_preparationBuckets, PreparationBucketEdges, 0.99));
        }

        /// <summary>
        /// Writes "key:count" pairs separated by commas using CraftPathKindKeys, so the counts
        /// array must not be longer than the key array.
        /// </summary>
        private static string KindList(long[] counts)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(counts.Length * 7);
            for (int index = 0; index < counts.Length; index++)
            {
                if (index > 0) { builder.Append(','); }
                builder.Append(CraftPathKindKeys[index]).Append(':').Append(counts[index].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same format as KindList, pairing _cacheMisses with DiscoveryMissKeys by index.
        /// </summary>
        private string ReasonList()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(88);
            for (int index = 0; index < _cacheMisses.Length; index++)
            {
                if (index > 0) { builder.Append(','); }
                builder.Append(DiscoveryMissKeys[index]).Append(':').Append(_cacheMisses[index].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes raw slot counts in edge order, separated by commas, with the overflow slot last.
        /// </summary>
        private static string BucketList(long[] buckets)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(buckets.Length * 5);
            for (int index = 0; index < buckets.Length; index++)
            {
                if (index > 0) { builder.Append(','); }
                builder.Append(buckets[index].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

    }
}
