/*
 * Finds the loaded containers near a point that pass the eligibility check, sorted nearest first,
 * and keeps the last result briefly so repeated queries can skip a full scan. FindNearby compares
 * the new query with the stored player, station, settings, radius, origin and age. On a hit it
 * either returns the stored list as is or, at most once per frame, rechecks each stored entry
 * through RefreshCachedContainerEntries; on a miss it runs Scan and stores the new query.
 * FindForAction always scans and does not store its result, and AnyWithinRange only reports
 * whether any loaded container lies in range. All of them read containers from ContainerRegistry,
 * and ClearCache drops the stored query so the next FindNearby call scans again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal static class ContainerDiscovery
    {
        /// <summary>
        /// The fields below describe the query whose result is held in _cachedContainers. Every
        /// caller of this static class shares them.
        /// </summary>
        private static Player _cachedPlayer;
        private static CraftingStation _cachedStation;
        private static RuntimeSettings _cachedSettings;
        private static Vector3 _cachedOrigin;
        private static float _cachedRadius;
        private static float _cacheTime;
        private static List<NearbyContainer> _cachedContainers;
        /// <summary>
        /// _checkedFrame is the frame in which the stored entries were last scanned or rechecked,
        /// and _lastQueryFrame is the frame of the last hit or scan; -1 means none yet.
        /// </summary>
        private static int _checkedFrame = -1;
        private static int _lastQueryFrame = -1;

        /// <summary>
        /// Resets every stored field so the next FindNearby call misses, because CachedQueryMatches
        /// first requires a non-null list. ContainerHold.Release and a failed Scan both call this.
        /// </summary>
        internal static void ClearCache()
        {
            _cachedPlayer = null;
            _cachedStation = null;
            _cachedSettings = null;
            _cachedContainers = null;
            _cachedRadius = 0f;
            _cacheTime = 0f;
            _checkedFrame = _lastQueryFrame = -1;
        }

        /// <summary>
        /// ContainerRegistry.Snapshot builds a new list on each call, so callers can iterate it
        /// while the registry changes.
        /// </summary>
        internal static IReadOnlyList<Container> EnumerateLoaded()
        {
            return ContainerRegistry.Snapshot();
        }

        /// <summary>
        /// Times EnumerateLoaded for the diagnostics. If enumeration throws, the call is still
        /// reported with a count of 0 and the original exception is rethrown.
        /// </summary>
        internal static IReadOnlyList<Container> EnumerateTimed(EnumerateCaller caller)
        {
            long start = StopwatchTimestamp();
            IReadOnlyList<Container> result;
            try
            {
                result = EnumerateLoaded();
            }
            catch
            {
                PerformanceDiagnostics.OnEnumerate(caller, start, 0);
                throw;
            }

            PerformanceDiagnostics.OnEnumerate(caller, start, result.Count);
            return result;
        }

        /// <summary>
        /// Returns 0 if reading the timestamp throws, so timing cannot make enumeration fail.
        /// </summary>
        private static long StopwatchTimestamp()
        {
            try
            {
                return Stopwatch.GetTimestamp();
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Returns true at the first non-null loaded container within range of origin, false if
        /// there is none, and null if anything in the search throws. Eligibility is not checked
        /// here. Example: range 4 gives a limit of 16, so a container offset by (3,0,3) has a
        /// squared distance of 18 and does not count.
        /// </summary>
        internal static bool? AnyWithinRange(Vector3 origin, float range)
        {
            long started = PerformanceDiagnostics.Timestamp();
            try
            {
                bool? returned;
                // Comparing squared distances avoids taking a square root for each container.
                float limit = range * range;
                var containers = PerformanceDiagnostics.Enabled
                    ? EnumerateTimed(EnumerateCaller.Presence)
                    : EnumerateLoaded();
                foreach (Container container in containers)
                {
                    if (container == null)
                    {
                        continue;
                    }

                    if ((container.transform.position - origin).sqrMagnitude <= limit)
                    {
                        returned = true;
                        PerformanceDiagnostics.OnPresence(started, returned);
                        return returned;
                    }
                }

                returned = false;
                PerformanceDiagnostics.OnPresence(started, returned);
                return returned;
            }
            catch (Exception error)
            {
                Plugin.Debug("Presence discovery failed: " + error.GetType().Name + ": " + error.Message);
                PerformanceDiagnostics.OnPresence(started, null);
                return null;
            }
        }

        /// <summary>
        /// On a hit, the caller receives the stored list object itself. Passing either callback
        /// forces a fresh scan. reuseEligibility skips the once-per-frame recheck of stored
        /// entries.
        /// </summary>
        internal static IReadOnlyList<NearbyContainer> FindNearby(
            Player player,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            CraftingStation station = null,
            Action<string> onRejected = null,
            Action onDiscoveryFailed = null,
            bool reuseEligibility = false)
        {
            float now = Time.realtimeSinceStartup;
            long scanStarted = PerformanceDiagnostics.Timestamp();
            // The callbacks only fire during a scan, so providing either one turns off reuse of
            // the stored result.
            bool callbacksPresent = onRejected != null || onDiscoveryFailed != null;
            if (!callbacksPresent && CachedQueryMatches(player, station, origin, radius, settings, now))
            {
                int frame = Time.frameCount;
                // repeatedQuery is used only for diagnostics. It marks a second hit within the
                // same frame.
                bool repeatedQuery = frame == _lastQueryFrame;
                _lastQueryFrame = frame;
                // Stored entries are rechecked at most once per frame. Example: after a scan in
                // frame 99, the first hit in frame 100 rechecks and sets _checkedFrame to 100, and
                // a second hit in frame 100 returns the list untouched.
                if (reuseEligibility || frame == _checkedFrame)
                {
                    if (repeatedQuery)
                    {
                        PerformanceDiagnostics.OnDiscoverySameFrameReuse();
                    }
                    PerformanceDiagnostics.OnDiscoveryHit(scanStarted);
                    return _cachedContainers;
                }

                _checkedFrame = frame;
                // The refresh returns the same list when nothing changed, and a new filtered or
                // resorted list otherwise.
                _cachedContainers = RefreshCachedContainerEntries(
                    player,
                    origin,
                    radius,
                    settings,
                    _cachedContainers);
                PerformanceDiagnostics.OnDiscoveryHit(scanStarted);
                return _cachedContainers;
            }

            // Reached when the cache is empty, when any part of the query differs, when the result
            // has expired, or when callbacks are present.
            RecordCacheMiss(player, station, origin, radius, settings, now, callbacksPresent);

            var containers = Scan(player, origin, radius, settings, station, onRejected, out bool failed, onDiscoveryFailed);
            _cachedPlayer = player;
            _cachedStation = station;
            _cachedSettings = settings;
            _cachedOrigin = origin;
            _cachedRadius = radius;
            _cacheTime = now;
            _checkedFrame = Time.frameCount;
            _lastQueryFrame = Time.frameCount;
            // A failed scan returns an empty list. Storing null instead keeps that empty result
            // from being served as a hit later.
            _cachedContainers = failed ? null : containers;
            PerformanceDiagnostics.OnDiscoveryScan(scanStarted, containers.Count);
            Plugin.Debug(string.Format("Found {0} eligible containers within {1:0.#}m.", containers.Count, radius));
            return containers;
        }

        /// <summary>
        /// Requires a stored result, the same player and station, the same settings instance, a
        /// radius within 0.01, an origin moved by at most 1 unit (squared distance at most 1), and
        /// an age of at most 0.25 seconds. Example: an origin shift of (0.6,0,0.6) gives 0.72 and
        /// still matches, while (0.8,0,0.8) gives 1.28 and misses.
        /// </summary>
        private static bool CachedQueryMatches(
            Player player,
            CraftingStation station,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            float now)
        {
            return _cachedContainers != null
                && _cachedPlayer == player
                && _cachedStation == station
                && ReferenceEquals(_cachedSettings, settings)
                && Math.Abs(_cachedRadius - radius) < 0.01f
                && (_cachedOrigin - origin).sqrMagnitude <= 1f
                && now - _cacheTime <= 0.25f;
        }

        /// <summary>
        /// Rechecks each stored entry against the current origin, radius and eligibility. A new
        /// list is built only from the first entry that is dropped or whose distance changed; if
        /// nothing changed, the original list comes back and nothing is allocated. Containers that
        /// entered range since the last scan are not added here and appear only after the next full
        /// scan.
        /// </summary>
        private static List<NearbyContainer> RefreshCachedContainerEntries(
            Player player,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            List<NearbyContainer> cachedEntries)
        {
            List<NearbyContainer> materialized = null;
            float limit = radius * radius;
            bool needsSort = false;
            bool instrument = PerformanceDiagnostics.Enabled;
            int eligibilityChecks = 0;
            int rejected = 0;
            int moved = 0;
            for (int index = 0; index < cachedEntries.Count; index++)
            {
                NearbyContainer entry = cachedEntries[index];
                Container container = entry.Container;
                // A destroyed container gets infinite distance, so it fails the range test.
                float distance = container != null ? (container.transform.position - origin).sqrMagnitude : float.PositiveInfinity;
                bool retains = container != null
                    && distance <= limit
                    && ContainerEligibility.Check(player, container, settings, out _);
                // Any exact change in squared distance counts. Even a slight movement of the
                // container or the origin therefore causes a copy and a resort.
                bool refreshedOrder = retains && distance != entry.DistanceSquared;
                needsSort |= refreshedOrder;
                if (instrument)
                {
                    eligibilityChecks++;
                    if (!retains)
                    {
                        rejected++;
                    }
                    if (refreshedOrder)
                    {
                        moved++;
                    }
                }
                // On the first change, every earlier entry was kept unchanged, so those entries
                // are copied over before this one is handled.
                if ((!retains || refreshedOrder) && materialized == null)
                {
                    materialized = new List<NearbyContainer>(cachedEntries.Count);
                    for (int previous = 0; previous < index; previous++)
                    {
                        materialized.Add(cachedEntries[previous]);
                    }
                }
                // Until the first change, materialized is null and nothing is added; the original
                // list still holds those entries.
                if (retains && container != null)
                {
                    materialized?.Add(refreshedOrder ? new NearbyContainer(container, distance) : entry);
                }
            }
            // Dropping entries keeps the existing order, so only a distance change needs a sort.
            if (materialized != null && needsSort)
            {
                SortByDistance(materialized);
            }
            if (instrument)
            {
                PerformanceDiagnostics.OnDiscoveryRevalidation(eligibilityChecks, rejected, moved);
            }
            return materialized ?? cachedEntries;
        }

        /// <summary>
        /// Checks the same conditions in the same order as CachedQueryMatches and records the first
        /// one that fails. It returns early when diagnostics are off, so the reason is only worked
        /// out when it will be recorded.
        /// </summary>
        private static void RecordCacheMiss(
            Player player,
            CraftingStation station,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            float now,
            bool callbacksPresent)
        {
            if (!PerformanceDiagnostics.Enabled)
            {
                return;
            }

            DiscoveryMissReason reason = callbacksPresent ? DiscoveryMissReason.CallbackDiagnostics
                : _cachedContainers == null ? DiscoveryMissReason.NoCachedResult
                : _cachedPlayer != player ? DiscoveryMissReason.PlayerChanged
                : _cachedStation != station ? DiscoveryMissReason.StationChanged
                : !ReferenceEquals(_cachedSettings, settings) ? DiscoveryMissReason.SettingsChanged
                : Math.Abs(_cachedRadius - radius) >= 0.01f ? DiscoveryMissReason.RadiusChanged
                : (_cachedOrigin - origin).sqrMagnitude > 1f ? DiscoveryMissReason.OriginChanged
                : now - _cacheTime > 0.25f ? DiscoveryMissReason.TimeExpired
                : DiscoveryMissReason.SettingsChanged;
            PerformanceDiagnostics.OnDiscoveryCacheMiss(reason);
        }

        /// <summary>
        /// Always scans and never touches the stored query, so the result reflects eligibility at
        /// the moment of the call. Rejection reasons are not reported, and an enumeration failure
        /// yields an empty list.
        /// </summary>
        internal static IReadOnlyList<NearbyContainer> FindForAction(
            Player player,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            CraftingStation station = null)
        {
            long started = PerformanceDiagnostics.Timestamp();
            var containers = Scan(player, origin, radius, settings, station, null, out _);
            PerformanceDiagnostics.OnDiscoveryScan(started, containers.Count);
            return containers;
        }

        /// <summary>
        /// Keeps the non-null loaded containers within radius that pass ContainerEligibility.Check,
        /// which reports each rejection to onRejected, and returns them sorted. If enumeration
        /// throws, it logs a warning, clears the cache, sets failed, calls onDiscoveryFailed and
        /// returns an empty list.
        /// </summary>
        private static List<NearbyContainer> Scan(
            Player player,
            Vector3 origin,
            float radius,
            RuntimeSettings settings,
            CraftingStation station,
            Action<string> onRejected,
            out bool failed,
            Action onDiscoveryFailed = null)
        {
            failed = false;
            var results = new List<NearbyContainer>();
            float limit = radius * radius;
            IReadOnlyList<Container> loaded;
            try
            {
                loaded = PerformanceDiagnostics.Enabled
                    ? EnumerateTimed(EnumerateCaller.DiscoveryScan)
                    : EnumerateLoaded();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not discover nearby containers: " + error.GetType().Name + ": " + error.Message);
                ClearCache();
                failed = true;
                onDiscoveryFailed?.Invoke();
                return results;
            }

            foreach (Container container in loaded)
            {
                if (container == null) continue;
                float distance = (container.transform.position - origin).sqrMagnitude;
                if (distance > limit) continue;

                if (!ContainerEligibility.Check(player, container, settings, out _, onRejected)) continue;

                results.Add(new NearbyContainer(container, distance));
            }

            SortByDistance(results);
            return results;
        }

        /// <summary>
        /// Sorts ascending by squared distance and breaks ties by instance ID. Containers at equal
        /// distance therefore come out in the same order on every scan.
        /// </summary>
        private static void SortByDistance(List<NearbyContainer> containers)
        {
            containers.Sort(delegate(NearbyContainer left, NearbyContainer right)
            {
                int order = left.DistanceSquared.CompareTo(right.DistanceSquared);
                return order != 0 ? order : left.Container.GetInstanceID().CompareTo(right.Container.GetInstanceID());
            });
        }
    }
}
