/*
 * Immutable pairing of a candidate container with a squared distance value.
 */
using UnityEngine;

namespace LocalCraftFromStoragePrime;

/// <summary>A candidate container near the local player.</summary>
internal readonly struct NearbyContainer
{
    internal NearbyContainer(Container container, float distanceSquared) { Container = container; DistanceSquared = distanceSquared; }
    internal Container Container { get; }
    internal float DistanceSquared { get; }
}
