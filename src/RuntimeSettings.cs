/*
 * Holds one immutable snapshot of the plugin's settings together with the rules that normalize raw
 * values into it. The constructor clamps all four radii to 1–128 m, passes the keep counts through
 * InventoryKeepRules.NormalizeCount with their maxima, normalizes the button label and copies
 * container types into a case-insensitive set, so consumers receive values already in range.
 * ReserveFor resolves how many of an item to leave in storage, and Default supplies the values
 * used before configuration is read.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    internal sealed class RuntimeSettings
    {
        internal const bool DefaultEnabled = true;
        internal const bool DefaultShowMaterialQuantities = true;
        internal const bool DefaultCraftingFromStorage = true;
        internal const bool DefaultBuildingFromStorage = true;
        internal const bool DefaultDepositEnabled = true;
        internal const bool DefaultDepositFeedback = true;
        internal const bool DefaultWaitForNearbyContainers = false;
        internal const bool DefaultFireplaceFuelFromStorage = true;
        internal const bool DefaultSmelterFuelFromStorage = true;
        internal const bool DefaultSmelterOreFromStorage = true;
        internal const bool DefaultSmelterNonOreFromStorage = true;
        internal const bool DefaultUseContainerMarkers = true;
        internal const int DefaultKeepPortalMaterials = 0;
        internal const int DefaultKeepStonePortalMaterials = 0;
        internal const int DefaultKeepInventoryRows = 0;

        /// <summary>
        /// Every parameter after alwaysKeep is optional, defaulting to the Default constants, 64 m
        /// or the standard label, so callers can pass only the leading values.
        /// </summary>
        internal RuntimeSettings(
            bool enabled,
            bool craftingFromStorage,
            bool buildingFromStorage,
            float craftingDistance,
            float buildingDistance,
            IReadOnlyCollection<string> includedContainerTypes,
            IReadOnlyDictionary<string, int> reserves,
            bool depositEnabled,
            float depositRange,
            IReadOnlyCollection<string> alwaysKeep,
            bool depositFeedback = true,
            IReadOnlyCollection<string> alwaysSend = null,
            string depositButtonLabel = "Store Nearby",
            bool fireplaceFuelFromStorage = DefaultFireplaceFuelFromStorage,
            float refuelDistance = 64f,
            bool smelterFuelFromStorage = DefaultSmelterFuelFromStorage,
            bool smelterOreFromStorage = DefaultSmelterOreFromStorage,
            bool smelterNonOreFromStorage = DefaultSmelterNonOreFromStorage,
            bool useContainerMarkers = DefaultUseContainerMarkers,
            int keepPortalMaterials = DefaultKeepPortalMaterials,
            int keepInventoryRows = DefaultKeepInventoryRows,
            int keepStonePortalMaterials = DefaultKeepStonePortalMaterials,
            bool showMaterialQuantities = DefaultShowMaterialQuantities,
            bool waitForNearbyContainers = DefaultWaitForNearbyContainers)
        {
            ShowMaterialQuantities = showMaterialQuantities;
            WaitForNearbyContainers = waitForNearbyContainers;
            UseContainerMarkers = useContainerMarkers;
            KeepPortalMaterials = InventoryKeepRules.NormalizeCount(keepPortalMaterials, InventoryKeepRules.MaxPortalMaterials);
            KeepStonePortalMaterials = InventoryKeepRules.NormalizeCount(keepStonePortalMaterials, InventoryKeepRules.MaxPortalMaterials);
            KeepInventoryRows = InventoryKeepRules.NormalizeCount(keepInventoryRows, InventoryKeepRules.MaxInventoryRows);
            Enabled = enabled;
            CraftingFromStorage = craftingFromStorage;
            BuildingFromStorage = buildingFromStorage;
            CraftingDistance = NormalizeRadius(craftingDistance);
            BuildingDistance = NormalizeRadius(buildingDistance);
            // The OrdinalIgnoreCase set drops names differing only in case, so "Chests" and
            // "chests" count once, and the snapshot no longer depends on the caller's collection.
            IncludedContainerTypes = new System.Collections.Generic.HashSet<string>(includedContainerTypes, StringComparer.OrdinalIgnoreCase);
            // Stored as passed, so key matching follows the supplied dictionary's comparer;
            // reserves parsed from configuration use a case-insensitive one.
            Reserves = reserves;
            DepositEnabled = depositEnabled;
            DepositRange = NormalizeRadius(depositRange);
            AlwaysKeep = alwaysKeep;
            DepositFeedback = depositFeedback;
            // A null AlwaysSend becomes an empty array so consumers can enumerate it without a
            // null check.
            AlwaysSend = alwaysSend ?? Array.Empty<string>();
            DepositButtonLabel = DepositLabel.Normalize(depositButtonLabel);
            FireplaceFuelFromStorage = fireplaceFuelFromStorage;
            RefuelDistance = NormalizeRadius(refuelDistance);
            SmelterFuelFromStorage = smelterFuelFromStorage;
            SmelterOreFromStorage = smelterOreFromStorage;
            SmelterNonOreFromStorage = smelterNonOreFromStorage;
        }

        internal bool UseContainerMarkers { get; }
        internal int KeepPortalMaterials { get; }
        internal int KeepStonePortalMaterials { get; }
        internal int KeepInventoryRows { get; }
        internal bool Enabled { get; }
        internal bool ShowMaterialQuantities { get; }
        internal bool CraftingFromStorage { get; }
        internal bool BuildingFromStorage { get; }
        internal float CraftingDistance { get; }
        internal float BuildingDistance { get; }
        internal IReadOnlyCollection<string> IncludedContainerTypes { get; }
        internal IReadOnlyDictionary<string, int> Reserves { get; }
        internal bool DepositEnabled { get; }
        internal float DepositRange { get; }
        internal IReadOnlyCollection<string> AlwaysKeep { get; }
        internal bool DepositFeedback { get; }
        internal bool WaitForNearbyContainers { get; }
        internal IReadOnlyCollection<string> AlwaysSend { get; }
        internal string DepositButtonLabel { get; }
        internal bool FireplaceFuelFromStorage { get; }
        internal float RefuelDistance { get; }
        internal bool SmelterFuelFromStorage { get; }
        internal bool SmelterOreFromStorage { get; }
        internal bool SmelterNonOreFromStorage { get; }

        /// <summary>
        /// Tries the item's normalized name first, then the "*" wildcard, then returns 0, so a
        /// specific entry wins even when it is zero. Example: with wood:5 and *:1, an item
        /// normalizing to wood reserves 5 and any other item reserves 1; without the * entry, other
        /// items reserve 0.
        /// </summary>
        internal int ReserveFor(string itemName)
        {
            var normalized = StorageRules.NormalizeItemName(itemName);
            if (Reserves.TryGetValue(normalized, out var exactReserve))
                return exactReserve;
            return Reserves.TryGetValue("*", out var globalReserve) ? globalReserve : 0;
        }

        /// <summary>
        /// Non-finite input maps to the 64 m default, and anything else is clamped to 1–128, so -5
        /// gives 1, 32 stays 32 and 500 gives 128.
        /// </summary>
        internal static float NormalizeRadius(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 64f;
            return Math.Max(1f, Math.Min(128f, value));
        }

        /// <summary>
        /// Built once at type initialization: container types come from parsing "chests" with no
        /// warning callback, reserves from StorageRules.DefaultReserves, and omitted parameters
        /// fall back to the constructor's defaults.
        /// </summary>
        internal static RuntimeSettings Default { get; } = new RuntimeSettings(
            enabled: DefaultEnabled,
            craftingFromStorage: DefaultCraftingFromStorage,
            buildingFromStorage: DefaultBuildingFromStorage,
            craftingDistance: 64f,
            buildingDistance: 64f,
            includedContainerTypes: ContainerTypePolicy.Parse("chests", null),
            reserves: StorageRules.DefaultReserves,
            depositEnabled: DefaultDepositEnabled,
            depositRange: 64f,
            alwaysKeep: Array.Empty<string>(),
            alwaysSend: Array.Empty<string>(),
            depositButtonLabel: "Store Nearby",
            fireplaceFuelFromStorage: DefaultFireplaceFuelFromStorage,
            refuelDistance: 64f,
            smelterFuelFromStorage: DefaultSmelterFuelFromStorage,
            smelterOreFromStorage: DefaultSmelterOreFromStorage,
            smelterNonOreFromStorage: DefaultSmelterNonOreFromStorage,
            useContainerMarkers: DefaultUseContainerMarkers,
            keepPortalMaterials: DefaultKeepPortalMaterials,
            keepInventoryRows: DefaultKeepInventoryRows,
            keepStonePortalMaterials: DefaultKeepStonePortalMaterials,
            waitForNearbyContainers: DefaultWaitForNearbyContainers);
    }
}
