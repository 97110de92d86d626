using UnityEngine;
using System;
namespace LocalCraftFromStoragePrime;

// Trims each comma-separated field and skips empty ones, so leading, trailing
// or doubled commas are harmless.
internal static class CommaSeparatedTokens
{
    /// <summary>
    /// A null string reads as empty and yields nothing. For example, " a,,b ," yields "a" and then
    /// "b".
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> Read(string text)
    {
        foreach (var raw in (text ?? "").Split(','))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length > 0)
                yield return trimmed;
        }
    }
}

// A wood arrow stack in the marker cell excludes the container (one arrow)
// or sets its reserve (more than one).
internal enum ContainerMarkerState
{
    Unavailable,
    Ordinary,
    Excluded,
    Reserve,
}

/// <summary>
/// This is resolved per container from its marker cell. Available is false only when the container
/// has no cells at all.
/// </summary>
internal readonly struct ContainerMarkerPolicy
{
    private ContainerMarkerPolicy(
        ContainerMarkerState state,
        int reserve,
        int x,
        int y,
        bool useMarkers = true)
    {
        UseMarkers = useMarkers;
        State = state;
        Reserve = reserve;
        MarkerX = x;
        MarkerY = y;
    }

    internal bool UseMarkers { get; }
    internal ContainerMarkerState State { get; }
    internal int Reserve { get; }
    internal int MarkerX { get; }
    internal int MarkerY { get; }
    internal bool Available => State != ContainerMarkerState.Unavailable;
    internal bool Excluded => State == ContainerMarkerState.Excluded;
    internal bool HasMarker => State == ContainerMarkerState.Excluded || State == ContainerMarkerState.Reserve;
    internal bool CanWithdraw => Available && !Excluded;
    /// <summary>
    /// Deposits use the same gate as withdrawals, so an excluded or unavailable container takes
    /// neither.
    /// </summary>
    internal bool CanDeposit => CanWithdraw;

    // Containers without a reserve marker keep the global reserve. A reserve
    // marker replaces that global reserve for its container.
    internal int EffectiveReserve(int globalReserve) =>
        State == ContainerMarkerState.Reserve ? Reserve : globalReserve;

    // The exact marker cell may be protected without making the whole chest
    // unavailable. Any adjacent position remains an ordinary deposit target.
    internal bool IsProtectedPosition(int x, int y) => HasMarker && x == MarkerX && y == MarkerY;

    // A wood arrow is never deposited into the marker cell, so a deposit
    // cannot create a marker.
    internal bool CanCreateStack(string prefab, int x, int y) =>
        CanDeposit && !IsProtectedPosition(x, y) && (!IsWoodArrow(prefab) || x != MarkerX || y != MarkerY);
    internal static bool IsWoodArrow(string prefab) => string.Equals(prefab, "ArrowWood", StringComparison.Ordinal);
    internal static bool TryMarkerPosition(int width, int height, out int x, out int y)
    {
        // The marker cell is the right-most slot of the first row.
        x = width > 0 ? width - 1 : -1;
        y = 0;
        // The marker cell is (width - 1, 0). A container with zero width or zero height has no
        // marker cell and resolves as Unavailable at (-1, -1).
        return width > 0 && height > 0;
    }

    internal static ContainerMarkerPolicy Resolve(
        int width,
        int height,
        string cornerPrefab,
        int cornerStack,
        bool useMarkers = true)
    {
        if (!TryMarkerPosition(width, height, out var x, out var y))
            return new ContainerMarkerPolicy(
                ContainerMarkerState.Unavailable,
                0,
                -1,
                -1,
                true);
        // Disabled markers, any other prefab or an empty stack all leave the container Ordinary.
        // For example, 1 wood arrow excludes the container, and 50 give it a reserve of 50.
        var markerless = !useMarkers || !IsWoodArrow(cornerPrefab) || cornerStack <= 0;
        var marker = markerless
            ? ContainerMarkerState.Ordinary
            : cornerStack == 1
                ? ContainerMarkerState.Excluded
                : ContainerMarkerState.Reserve;
        // Only the Reserve state stores the stack size. Excluded and Ordinary carry 0, so
        // EffectiveReserve falls back to the global value.
        return new ContainerMarkerPolicy(
            marker,
            marker == ContainerMarkerState.Reserve ? cornerStack : 0,
            x,
            y,
            useMarkers);
    }
}
