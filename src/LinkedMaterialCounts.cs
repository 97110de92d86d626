/*
 * Counts materials that nearby containers can supply for a link context. CountAvailable is the
 * entry point. For BuildDisplay queries it answers from the hammer display snapshot when one is
 * available. Otherwise it sums per-container counts through CountAvailableIn over the context's
 * CountingInventories. Those are built once per context by LoadCountingInventories, which
 * discovers nearby containers and wraps each loadable inventory. ContextAllowsItem separately
 * reports whether an item name appears among the context's recipe or piece requirements.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime;

    internal static class LinkedMaterialCounts
    {
        /// <summary>
        /// A recipe takes precedence: when one is set, the piece is never consulted. For recipes
        /// the requirement's upgrader flag must also match the station's. With no station the flag
        /// counts as false, so upgrader-only resources never match.
        /// </summary>
        internal static bool ContextAllowsItem(MaterialLinkContext context, string itemName)
        {
            if (context.Recipe?.m_resources != null)
            {
                foreach (var requirement in context.Recipe.m_resources)
                {
                    if (MaterialRequirements.TryGetRequirementName(requirement, out var name) && name == itemName &&
                        requirement.m_upgraderResource == (context.Station?.m_upgrader ?? false))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (context.Piece?.m_resources != null)
            {
                foreach (var requirement in context.Piece.m_resources)
                {
                    if (MaterialRequirements.TryGetRequirementName(requirement, out var name) && name == itemName)
                    {
                        return true;
                    }
                }

                return false;
            }

            // A context with neither a recipe nor a piece allows no items.
            return false;
        }

        internal static int CountAvailable(MaterialLinkContext context, string itemName, int quality, bool matchWorldLevel, int stopAt = int.MaxValue)
        {
            // An inactive context, a missing player or an empty name counts as zero instead of
            // failing.
            if (!context.IsActive || context.Player == null || string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            // The snapshot only answers any-quality (-1), world-level-matching queries, and only
            // while it is available. Every other query falls through to live container counting.
            if (context.Mode == LinkMode.BuildDisplay && quality == -1 && matchWorldLevel)
            {
                var snapshot = context.DisplaySnapshot;
                if (snapshot.Available)
                {
                    PerformanceDiagnostics.OnSnapshotQuery();
                    return Math.Min(snapshot.Count(itemName), stopAt);
                }
            }

            // The query counts as exact only when no stop limit was given.
            return CountAvailableIn(context.CountingInventories, itemName, quality, matchWorldLevel, stopAt, stopAt == int.MaxValue);
        }

        internal static IReadOnlyList<ContainerMaterialSource> LoadCountingInventories(MaterialLinkContext context)
        {
            long started = PerformanceDiagnostics.Timestamp();
            // The flag BeginCraftPreparation returns is handed back in finally, so preparation
            // timing is closed even if discovery or loading throws.
            bool preparation = PerformanceDiagnostics.BeginCraftPreparation(context.PathKind);
            var sources = new List<ContainerMaterialSource>();
            try
            {
                long discoveryStarted = PerformanceDiagnostics.Timestamp();
                var containers = FindNearbyContainers(context);
                PerformanceDiagnostics.OnDiscoveryInPreparation(discoveryStarted);
                foreach (var nearby in containers)
                {
                    // Entries with no container, or whose inventory can't be loaded, are skipped,
                    // so sources.Count can be smaller than the number discovered.
                    if (nearby.Container == null)
                    {
                        continue;
                    }

                    var inventory = ContainerApi.LoadInventory(nearby.Container);
                    if (inventory == null)
                    {
                        continue;
                    }

                    long adapterStarted = PerformanceDiagnostics.Timestamp();
                    var source = new ContainerMaterialSource(inventory, Plugin.Settings);
                    PerformanceDiagnostics.OnAdapterConstruction(adapterStarted);
                    sources.Add(source);
                }

                PerformanceDiagnostics.OnCraftLoad(started, sources.Count);
                return sources;
            }
            finally
            {
                PerformanceDiagnostics.EndCraftPreparation(preparation, started);
            }
        }

        internal static int CountAvailableIn(IReadOnlyList<ContainerMaterialSource> inventories, string itemName, int quality, bool matchWorldLevel, int stopAt, bool? exact = null)
        {
            int total = 0;
            int examined = 0;
            bool counting = PerformanceDiagnostics.BeginCountQuery(exact ?? stopAt == int.MaxValue, quality < 0, matchWorldLevel);
            try
            {
                // The configured reserve is looked up once per item and skipped when there are no
                // inventories. Each container's policy then turns it into that container's
                // effective reserve.
                int reserve = inventories.Count > 0 ? Plugin.Settings.ReserveFor(itemName) : 0;
                foreach (var inventory in inventories)
                {
                    examined++;
                    int available = StorageRules.AvailableAfterReserve(
                        inventory.Count(itemName, quality, matchWorldLevel),
                        inventory.Policy.EffectiveReserve(reserve));
                    // Stops early once the limit is reached and returns the limit itself. Example:
                    // with stopAt 5, a first container adding 3 and a second adding 4 gives a
                    // total of 7, which is at least 5, so 5 is returned and no further container
                    // is examined.
                    total = StorageRules.SaturatingAdd(total, available);
                    if (total >= stopAt)
                    {
                        return stopAt;
                    }
                }

                return total;
            }
            finally
            {
                PerformanceDiagnostics.EndCountQuery(counting, examined);
            }
        }

        private static IReadOnlyList<NearbyContainer> FindNearbyContainers(MaterialLinkContext context)
        {
            var settings = Plugin.Settings;
            float distance = context.FeatureDistance(settings);
            // Cached discovery may be reused only for recipe requirement checks or displays, and
            // only while no scope that needs fresh sources is open.
            bool reuseCached = context.Recipe != null
                && (context.Mode == LinkMode.RequirementCheck || context.Mode == LinkMode.RequirementDisplay)
                && !MaterialLinkScope.RequiresFreshSources;

            // Placement, and build requirement checks flagged for fresh build sources, go through
            // FindForAction. Every other mode uses FindNearby, which for non-recipe contexts also
            // gets reuseCached false.
            if (context.Mode != LinkMode.Placement &&
                (context.Mode != LinkMode.BuildRequirement || !context.RequiresFreshBuildSources))
            {
                return ContainerDiscovery.FindNearby(context.Player, context.Origin, distance, settings, context.Station, null, null, reuseCached);
            }

            return ContainerDiscovery.FindForAction(context.Player, context.Origin, distance, settings, context.Station);
        }
    }
