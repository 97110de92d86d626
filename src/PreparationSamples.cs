/*
 * Two plain structs of counters, frame numbers, flags and millisecond timings, one laid out as a
 * single preparation's trace and one as a tick summary; neither computes anything.
 */
namespace LocalCraftFromStoragePrime;

internal struct PreparationTraceSample
{
    internal CraftPathKind Kind;
    internal int Frame, Sources, Loads, LoadNull, LoadThrew, LoadTrue, LoadFalse, Hits, Scans, Revalidations, GcCollections, NextTickFrame, MissMask;
    internal double Ms, DiscoveryMs, LoadMs, MaxLoadMs, AdapterMs, MarkerMs, OtherMs, NextTickMs;
    internal bool Completed, HasNextTick;
}

internal struct PreparationTickSample
{
    internal int Frame, Preparations;
    internal double IntervalMs, PreparationMs, MaxPreparationMs;
}
