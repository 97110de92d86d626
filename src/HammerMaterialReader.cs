/*
 * Produces the snapshot of materials held in eligible containers near the player, used by the
 * Hammer UI. GetOrRefresh returns an unavailable snapshot when there is no player or the feature
 * is off. Otherwise it asks HammerSnapshotCache, which reuses its snapshot while the key and
 * time-to-live still hold and otherwise runs Capture. Capture scans loaded containers within
 * BuildingDistance, filters them with ContainerEligibility, and sums their build totals.
 * Invalidate drops the cached snapshot. Clear also forgets the player, so the next call starts
 * over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

internal static class HammerMaterialReader
{
    private static readonly HammerSnapshotCache _cache = new HammerSnapshotCache();
    /// <summary>
    /// Last Player object seen. A different object empties the cache before use.
    /// </summary>
    private static Player _player;

    internal static HammerMaterialSnapshot GetOrRefresh( Player player, RuntimeSettings settings )
    {
        float now = UnityEngine.Time.unscaledTime;
        if( player == null )
            return HammerMaterialSnapshot.Unavailable( now );
        if( settings == null || !settings.Enabled || !settings.BuildingFromStorage )
            return HammerMaterialSnapshot.Unavailable( now );
        if( !object.ReferenceEquals( player, _player ) )
        {
            _cache.Clear();
            _player = player;
        }
        long sessionEpoch = ContainerAccessService.SessionEpoch;
        int playerId = (int)player.GetPlayerID();
        int worldLevel = Game.m_worldLevel;
        bool diagOn = PerformanceDiagnostics.Enabled;
        // Capture counter sampled before the cache call, so a hit can be told apart from a fresh
        // capture afterwards.
        long capturesBeforeRefresh = diagOn ? PerformanceDiagnostics.HammerCaptures : 0L;
        HammerMaterialSnapshot snapshot = _cache.GetOrRefresh(
            now,
            sessionEpoch,
            playerId,
            settings,
            worldLevel,
            delegate
            {
                // Capture timing is recorded whether capture succeeds or throws. A thrown
                // exception becomes an unavailable snapshot, which the cache stores and reuses
                // like any other until it expires.
                long t = diagOn ? PerformanceDiagnostics.Timestamp() : 0L;
                try
                {
                    HammerMaterialSnapshot captured = Capture( player, settings, now );
                    if( diagOn )
                        PerformanceDiagnostics.OnHammerCapture( t );
                    return captured;
                }
                catch( Exception ex )
                {
                    if( diagOn )
                        PerformanceDiagnostics.OnHammerCapture( t );
                    Plugin.Debug( "Hammer snapshot capture failed: " + ex.GetType().Name + ": " + ex.Message );
                    return HammerMaterialSnapshot.Unavailable( now );
                }
            } );
        // Callers always receive a non-null snapshot.
        if( snapshot == null )
            snapshot = HammerMaterialSnapshot.Unavailable( now );
        // Cache hit if the capture counter did not change.
        if( diagOn && PerformanceDiagnostics.HammerCaptures == capturesBeforeRefresh )
            PerformanceDiagnostics.OnHammerHit();
        return snapshot;
    }

    internal static void Invalidate()
    {
        _cache.Invalidate();
    }

    internal static void Clear()
    {
        _cache.Clear();
        _player = null;
    }

    private static HammerMaterialSnapshot Capture( Player player, RuntimeSettings settings, float sampleTime )
    {
        Vector3 playerPosition = player.transform.position;
        float buildingRadius = settings.BuildingDistance;
        // Squared distances avoid square roots; a radius of 20 compares against 400.
        float radiusSquared = buildingRadius * buildingRadius;
        var totals = new BuildMaterialTotals();
        IEnumerable<Container> containers = PerformanceDiagnostics.Enabled
            ? ContainerDiscovery.EnumerateTimed( EnumerateCaller.Capture )
            : ContainerDiscovery.EnumerateLoaded();
        foreach( Container container in containers )
        {
            if( container == null )
                continue;
            Vector3 delta = container.transform.position - playerPosition;
            if( delta.sqrMagnitude > radiusSquared )
                continue;
            if( !ContainerEligibility.Check( player, container, settings, out ZNetView _ ) )
                continue;
            // Null inventory is not a failure; the container contributes zero.
            Inventory inventory = ContainerApi.LoadInventory( container );
            // A container whose inventory does not load is skipped rather than failing the whole
            // capture.
            if( inventory == null )
                continue;
            new ContainerMaterialSource( inventory, settings ).AddBuildTotals( totals, settings );
        }
        return HammerMaterialSnapshot.FromTotals( totals, sampleTime );
    }
}

/// <summary>
/// Pairs a totals table with an availability flag and the unscaled time it was taken. Count returns
/// 0 when unavailable, so callers can read it without checking Available first.
/// </summary>
internal sealed class HammerMaterialSnapshot
{
    private readonly BuildMaterialTotals _totals;

    private HammerMaterialSnapshot( BuildMaterialTotals totals, bool available, float sampleTime )
    {
        _totals = totals;
        Available = available;
        SampleTime = sampleTime;
    }

    internal static HammerMaterialSnapshot FromTotals( BuildMaterialTotals totals, float sampleTime )
    {
        return new HammerMaterialSnapshot( totals, true, sampleTime );
    }

    internal static HammerMaterialSnapshot Unavailable( float sampleTime )
    {
        // Unavailable snapshots carry an empty table of their own.
        return new HammerMaterialSnapshot( new BuildMaterialTotals(), false, sampleTime );
    }

    internal int Count( string name )
    {
        if( !Available )
            return 0;
        return _totals.Count( name );
    }

    internal bool Available { get; }
    internal float SampleTime { get; }
}

// Snapshot cache keyed by session epoch, player, settings and world level, with a short TTL.
internal sealed class HammerSnapshotCache
{
    /// <summary>
    /// Seconds of unscaled time a snapshot stays reusable.
    /// </summary>
    internal const float TimeToLive = 0.25f;
    /// <summary>
    /// Starts invalidated, so the first call always captures.
    /// </summary>
    private bool _invalidated = true;
    private HammerMaterialSnapshot _current;
    private float _expiry;
    private long _epoch;
    private int _player;
    /// <summary>
    /// Settings are compared by reference: a new settings object forces a recapture even if its
    /// values match.
    /// </summary>
    private object _settings;
    private int _world;

    internal HammerMaterialSnapshot GetOrRefresh( float now, long sessionEpoch, int playerId,
        object settingsToken, int worldLevel, Func<HammerMaterialSnapshot> capture )
    {
        // Reuse needs every key field to match and the time to be strictly before expiry.
        bool reusable = !_invalidated && _current != null && _epoch == sessionEpoch
            && _player == playerId && _settings == settingsToken && _world == worldLevel
            && now < _expiry;
        if( reusable )
            return _current;

        HammerMaterialSnapshot captured = capture();
        // When capture yields null, the previous snapshot is returned only if the key fields still
        // match; the expiry and invalidated flag are not consulted here. After Invalidate that
        // snapshot is null.
        if( captured == null )
            return _epoch == sessionEpoch && _player == playerId && _settings == settingsToken &&
                _world == worldLevel ? _current : null;
        _current = captured;
        // Example: captured at now 10.0 gives expiry 10.25. A call at 10.2 reuses the snapshot,
        // while one at 10.25 recaptures.
        _expiry = now + TimeToLive;
        _epoch = sessionEpoch;
        _player = playerId;
        _settings = settingsToken;
        _world = worldLevel;
        _invalidated = false;
        return captured;
    }

    internal void Invalidate()
    {
        _invalidated = true;
        _current = null;
    }

    /// <summary>
    /// Same effect as Invalidate here. HammerMaterialReader.Clear also forgets its player.
    /// </summary>
    internal void Clear()
    {
        Invalidate();
    }
}
