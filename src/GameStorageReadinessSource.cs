/*
 * Yields a readiness record for each container near the player that matches an allowed container
 * type and lies within the deposit range of a given origin. Read turns the configured type names
 * into a lookup keyed by stable hash, queries the sector objects around the reference position,
 * then filters them by that lookup and by squared distance. Each record reports zone loading,
 * active area, prefab lookup and instantiation, plus an optional details line.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    internal sealed class GameStorageReadinessSource : IStorageReadinessSource
    {
        private readonly UnityEngine.Vector3 _origin;
        private readonly RuntimeSettings _settings;
        private readonly bool _details;

        internal GameStorageReadinessSource(
            UnityEngine.Vector3 origin,
            RuntimeSettings settings,
            bool details = false)
        {
            _origin = origin;
            _settings = settings;
            _details = details;
        }

        /// <summary>
        /// Because the body uses yield, nothing here runs and neither exception is thrown until
        /// enumeration starts, so callers must catch around the enumeration, not just the call.
        /// </summary>
        public IEnumerable<StorageReadinessRecord> Read()
        {
            if (ZNet.instance == null ||
                ZNetScene.instance == null ||
                ZDOMan.instance == null ||
                ZoneSystem.instance == null)
            {
                throw new InvalidOperationException("world unavailable");
            }

            // A later type name with the same stable hash replaces an earlier one.
            var selected = new System.Collections.Generic.Dictionary<int, string>();
            foreach (var type in _settings.IncludedContainerTypes)
            {
                if (ContainerTypePolicy.Allows(type, 1, true, false, _settings.IncludedContainerTypes))
                    selected[type.GetStableHashCode()] = type;
            }
            if (selected.Count == 0)
                yield break;

            var reference = ZNet.instance.GetReferencePosition();
            var simulation = ZNet.instance.GetSyncedSimulationDistance();
            var sectorObjects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(reference),
                new SimulationDistance(
                    simulation.NearSimulationDistance,
                    0,
                    simulation.IsClassic),
                sectorObjects,
                null);
            // The limit applies to the whole sector list before filtering, so a crowded area fails
            // even when few records are containers.
            if (sectorObjects.Count > StorageReadinessProbe.MaxRecords)
                throw new InvalidOperationException("sector record limit");

            foreach (var record in sectorObjects)
            {
                if (!selected.TryGetValue(record.GetPrefab(), out var type))
                    continue;

                var position = record.GetPosition();
                // Squared distance avoids a square root per record: with a range of 64 the bound
                // is 4096, so a container 50 m away (2500) is kept and one 70 m away (4900) is
                // skipped.
                var distance = (position - _origin).sqrMagnitude;
                if (distance > _settings.DepositRange * _settings.DepositRange)
                    continue;

                var instantiated = ZNetScene.instance.FindInstance(record) != null;
                yield return new StorageReadinessRecord(
                    record.m_uid.ToString(),
                    distance,
                    true,
                    record.GetLong(ZDOVars.s_creator, 0) != 0,
                    ZNetScene.InActiveArea(position, reference),
                    ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(position)),
                    ZNetScene.instance.GetPrefab(record.GetPrefab()) != null,
                    instantiated,
                    _details
                        ? FormattableString.Invariant(
                            $"prefab={type} distance={Math.Sqrt(distance):0.0} owner={record.GetOwner()} revision={record.DataRevision} busy={record.GetInt(ZDOVars.s_inUse, 0)} instance={instantiated}")
                        : string.Empty);
            }
        }
    }
}
