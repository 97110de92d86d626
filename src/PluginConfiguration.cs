/*
 * Declares the plugin's BepInEx configuration entries and turns their values into an immutable
 * RuntimeSettings snapshot exposed as Current. The constructor leaves Current at the built-in
 * defaults, and Bind must run before ReadSettings, which reads every entry Bind creates.
 * ReadSettings can be called again whenever settings change; IsReservesEntry lets the caller tell
 * whether the reserve list itself changed, so reserve parsing can be skipped otherwise. Distance
 * entries use a nested range type that clamps invalid or out-of-range radii with the same rule
 * RuntimeSettings applies.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    internal sealed class PluginConfiguration
    {
        internal const string DiagnosticsSection = "99 - Diagnostics";
        /// <summary>
        /// Appended to both the AlwaysKeep and AlwaysSend descriptions so both list the same
        /// accepted token forms and category names.
        /// </summary>
        private const string KeepSendAdditions = " Accepts comma-separated item names, prefab IDs, item keys, and category names. Categories: berries, mushrooms, produce, meat, fish, ingredients, seeds, eggs, trophies, valuables, boss items, materials, food, meads, ammo, gear, keys, quest items, fireworks, misc.";
        private readonly ConfigFile _config;
        private ConfigEntry<bool> _waitForNearbyContainers;
        private ConfigEntry<bool> _useContainerMarkers;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _showMaterialQuantities;
        private ConfigEntry<bool> _craftingFromStorage;
        private ConfigEntry<bool> _buildingFromStorage;
        private ConfigEntry<float> _craftingDistance;
        private ConfigEntry<float> _buildingDistance;
        private ConfigEntry<string> _includedContainerTypes;
        private ConfigEntry<string> _reserves;
        private ConfigEntry<bool> _depositEnabled;
        private ConfigEntry<float> _depositRange;
        private ConfigEntry<string> _alwaysKeep;
        private ConfigEntry<bool> _depositFeedback;
        private ConfigEntry<int> _keepPortalMaterials;
        private ConfigEntry<int> _keepStonePortalMaterials;
        private ConfigEntry<int> _keepInventoryRows;
        private ConfigEntry<string> _alwaysSend;
        private ConfigEntry<string> _depositButtonLabel;
        private ConfigEntry<bool> _refuelFireplaceFuel;
        private ConfigEntry<bool> _refuelSmelterFuel;
        private ConfigEntry<bool> _refuelSmelterOre;
        private ConfigEntry<bool> _refuelSmelterNonOre;
        private ConfigEntry<float> _refuelDistance;
        /// <summary>
        /// Starts empty and case-insensitive so that ReadSettings(false) before any reserve parse
        /// yields no reserves rather than null; afterwards it holds the last parse result, reused
        /// whenever reserves are not reparsed.
        /// </summary>
        private IReadOnlyDictionary<string, int> _parsedReserves = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Appended to every distance description; the 64 m it names matches the default each
        /// distance entry is bound with.
        /// </summary>
        private static readonly string DistanceWarning = " Stay at or below 64 m; above that containers may be unavailable or buggy.";

        /// <summary>
        /// Current starts as RuntimeSettings.Default so readers get usable values before Bind and
        /// ReadSettings have run.
        /// </summary>
        internal PluginConfiguration(ConfigFile config)
        {
            _config = config;
            Current = RuntimeSettings.Default;
        }

        internal RuntimeSettings Current { get; private set; }
        internal ConfigEntry<bool> DebugLogging { get; private set; }
        internal ConfigEntry<bool> ExportDepositCatalogue { get; private set; }
        internal ConfigEntry<bool> StoragePerfDiagnostics { get; private set; }
        internal ConfigEntry<bool> StorageReadinessDiagnostics { get; private set; }
        internal ConfigEntry<bool> StorageLoadingPreview { get; private set; }
        /// <summary>
        /// Compares by reference against the bound entry, so it is true only for this instance's
        /// ReserveItems entry and false before Bind, while _reserves is still null; the result fits
        /// ReadSettings' reparseReserves argument.
        /// </summary>
        internal bool IsReservesEntry(SettingChangedEventArgs args)
        {
            return ReferenceEquals(args.ChangedSetting, _reserves);
        }

        internal void Bind()
        {
            // Saved keys and the container-types flag are read before the first Bind call, so they
            // describe the file as loaded rather than entries this method adds; both go to the
            // migration at the end.
            var existingKeys = LegacyConfigMigration.GetSavedKeys(_config);
            var containerTypesSaved = LegacyConfigMigration.HasSavedContainerTypes(_config);
            _enabled = _config.Bind("01 - General", "Enabled", RuntimeSettings.DefaultEnabled, "Main switch for enabling/disabling crafting, building, refueling, and Store Nearby.");
            _includedContainerTypes = _config.Bind(
                "01 - General",
                "ContainerTypes",
                "chests",
                "Choose which storage container types the mod will access. Supported aliases: " +
                "chests, personal (your personal chest), ships, carts, barrel, wardrobe, pots" +
                ". Supports game prefab IDs (like piece_chest_wood for a wooden chest).");
            _useContainerMarkers = _config.Bind("01 - General", "ContainerReserveSlot", RuntimeSettings.DefaultUseContainerMarkers, "Use Wood Arrows in a storage container’s top-right slot: 1 arrow excludes the container from all mod features, and 2–100 arrows will reserve that many of each item in that container (overriding ReserveItems).");
            _reserves = _config.Bind(
                "01 - General",
                "ReserveItems",
                "",
                "Set the minimum quantity of each item to leave in storage containers. Example: *:1,wood:5 means nothing can be drawn down below 1, and wood can't go below 5. Variable names can be found by enabling log: ExportDepositItemCatalogue.");
            _craftingFromStorage = _config.Bind("02 - Craft from Storage", "Enabled", RuntimeSettings.DefaultCraftingFromStorage, "Use materials from nearby storage containers when crafting.");
            // RadiusRange both shows the 1–128 range in the description and, through its Clamp
            // override, replaces a loaded or assigned value that is outside that range or not
            // finite.
            _craftingDistance = _config.Bind("02 - Craft from Storage", "Distance", 64f, new ConfigDescription(
                "Storage search distance in meters from the player when crafting." + DistanceWarning,
                new RadiusRange("Craft from Storage Distance")));
            _buildingFromStorage = _config.Bind("03 - Build from Storage", "Enabled", RuntimeSettings.DefaultBuildingFromStorage, "Use materials from nearby storage containers when building with the Hammer.");
            _buildingDistance = _config.Bind("03 - Build from Storage", "Distance", 64f, new ConfigDescription(
                "Storage search distance in meters from the player when building with the Hammer." + DistanceWarning,
                new RadiusRange("Build from Storage Distance")));
            _refuelFireplaceFuel = _config.Bind("04 - Refuel from Storage", "Fireplace-class Fuel", RuntimeSettings.DefaultFireplaceFuelFromStorage, "Add wood, resin, and coal from nearby storage containers to campfires, bonfires, hearths, torches, sconces, and braziers.");
            _refuelSmelterFuel = _config.Bind("04 - Refuel from Storage", "Smelter-class Fuel", RuntimeSettings.DefaultSmelterFuelFromStorage, "Add coal, sap, or ice from nearby storage containers to processing stations, and wood to charcoal kilns.");
            _refuelSmelterOre = _config.Bind("04 - Refuel from Storage", "Smelter-class Ore", RuntimeSettings.DefaultSmelterOreFromStorage, "Add metal ore, metal scraps, and Petrified Tissue from nearby storage containers to smelters and blast furnaces.");
            _refuelSmelterNonOre = _config.Bind("04 - Refuel from Storage", "Smelter-class Non-Ore", RuntimeSettings.DefaultSmelterNonOreFromStorage, "Add non-ore processing inputs and fuel for stone ovens and frost foundries from nearby storage containers. Includes flax, barley, oats, oat seeds, and soft tissue for spinning wheels, windmills, and eitr refineries, plus wood for stone ovens and Liquid Frost for frost foundries.");
            _refuelDistance = _config.Bind("04 - Refuel from Storage", "Distance", 64f, new ConfigDescription(
                "Storage search distance in meters from the player when refueling." + DistanceWarning,
                new RadiusRange("Refuel from Storage Distance")));
            _depositEnabled = _config.Bind("05 - Store Nearby", "Enabled", RuntimeSettings.DefaultDepositEnabled, "Show the \"Store Nearby\" button in the player inventory.");
            // The character limit in the description comes from DepositLabel.MaxLength, formatted
            // with the invariant culture; RuntimeSettings still runs the stored text through
            // DepositLabel.Normalize.
            _depositButtonLabel = _config.Bind("05 - Store Nearby", "ButtonLabel", "Store Nearby", string.Format(System.Globalization.CultureInfo.InvariantCulture, "Set the \"Store Nearby\" button text (up to {0} characters). Leave it blank for a square button with no text.", DepositLabel.MaxLength));
            _depositRange = _config.Bind("05 - Store Nearby", "Distance", 64f, new ConfigDescription(
                "Search distance in meters from the player when using Store Nearby." + DistanceWarning,
                new RadiusRange("Store Nearby Distance")));
            _alwaysKeep = _config.Bind(
                "05 - Store Nearby",
                "AlwaysKeep",
                "",
                "Keep these items or categories in your inventory when using Store Nearby. Example: \"honey\" because you like to eat it rather than store it. AlwaysKeep takes priority over AlwaysSend." + KeepSendAdditions);
            _alwaysSend = _config.Bind(
                "05 - Store Nearby",
                "AlwaysSend",
                "",
                "Send these items or categories to nearby storage containers when using Store Nearby, even if normally kept. Example: food, gear. AlwaysKeep takes priority over AlwaysSend. Equipped items, kept inventory rows, quest items, and kept portal materials stay in your inventory." + KeepSendAdditions);
            // BepInEx keeps these counts within 0 and the InventoryKeepRules maxima, and
            // RuntimeSettings normalizes them again against the same maxima, so the snapshot stays
            // in range whatever values it is built from.
            _keepInventoryRows = _config.Bind("05 - Store Nearby", "KeepInventoryRows", RuntimeSettings.DefaultKeepInventoryRows, new ConfigDescription("Keep items in the top row plus this many additional inventory rows when using Store Nearby.", new AcceptableValueRange<int>(0, InventoryKeepRules.MaxInventoryRows)));
            _keepPortalMaterials = _config.Bind("05 - Store Nearby", "KeepPortalMaterials", RuntimeSettings.DefaultKeepPortalMaterials, new ConfigDescription("Keep materials for one workbench plus the selected number of wooden portals when using Store Nearby.", new AcceptableValueRange<int>(0, InventoryKeepRules.MaxPortalMaterials)));
            _keepStonePortalMaterials = _config.Bind("05 - Store Nearby", "KeepStonePortalMaterials", RuntimeSettings.DefaultKeepStonePortalMaterials, new ConfigDescription("Keep materials for the selected number of stone portals plus one workbench and one stonecutter. Both portal keeps share one workbench.", new AcceptableValueRange<int>(0, InventoryKeepRules.MaxPortalMaterials)));
            _depositFeedback = _config.Bind("05 - Store Nearby", "FailureMessages", RuntimeSettings.DefaultDepositFeedback, "Explain why a Store Nearby click was unsuccessful.");
            _showMaterialQuantities = _config.Bind(
                DiagnosticsSection,
                "ShowMaterialQuantities",
                RuntimeSettings.DefaultShowMaterialQuantities,
                "Show required/available material quantities in crafting tooltips, including usable nearby storage. Toggle for display troubleshooting.");
            // This and the other diagnostic switches exposed as properties are not copied into
            // RuntimeSettings, so their Value is read live wherever used; ShowMaterialQuantities
            // and WaitForNearbyContainers are the diagnostics entries that are copied into the
            // snapshot.
            DebugLogging = _config.Bind(
                DiagnosticsSection,
                "DebugLogging",
                false,
                "Log container searches, item counts, item transfers, and Store Nearby decisions. Debug messages appear in Player.log. To include them in BepInEx/LogOutput.log, add Debug to [Logging.Disk] LogLevels in BepInEx/config/BepInEx.cfg and enable disk logging.");
            _waitForNearbyContainers = _config.Bind(
                DiagnosticsSection,
                "WaitForNearbyContainers",
                RuntimeSettings.DefaultWaitForNearbyContainers,
                "Experimental: pause Store Nearby while known nearby containers are still appearing. Added to investigate reported failures after portal travel. Enable explicitly for testing; it does not detect every lag-related failure.");
            StorageReadinessDiagnostics = _config.Bind(
                DiagnosticsSection,
                "StorageReadinessDiagnostics",
                false,
                "Record nearby container loading and Store Nearby attempts in the BepInEx log. Look for [StorageTrace] lines.");
            StorageLoadingPreview = _config.Bind(
                DiagnosticsSection,
                "StorageLoadingPreview",
                false,
                "Test the disabled Store Nearby button and waiting message. Added to investigate reported container-loading delays after portal travel; this preview pauses sending without simulating lag. Switch it off to resume. It resets when restarting or leaving a world.");
            // Forced off right after binding, so a preview left on in the file never survives a
            // restart; only a change made while the game runs switches it on.
            StorageLoadingPreview.Value = false;
            ExportDepositCatalogue = _config.Bind(
                DiagnosticsSection,
                "ExportDepositItemCatalogue",
                false,
                "Create an item list that can be used in ReserveItems and Store Nearby. Includes item names, item keys, prefab IDs, and default Store Nearby decisions for items loaded by the game and installed mods. Created after entering a world and saved to BepInEx/config/TalsaTix.valheim.localcraftfromstorageprime.deposit-items.md.");
            StoragePerfDiagnostics = _config.Bind(
                DiagnosticsSection,
                "StoragePerformanceDiagnostics",
                false,
                "Log how long storage operations take and the time between game frames. Use these timings to investigate slowdowns or stuttering. Summaries appear in BepInEx/LogOutput.log without enabling DebugLogging.");
            // Runs after every entry is bound, using the saved-key information captured before
            // binding began.
            LegacyConfigMigration.Apply(_config, Plugin.Log, containerTypesSaved, null, existingKeys);
        }

        /// <summary>
        /// Builds a fresh snapshot from the current entry values and replaces Current in one
        /// assignment, so code holding an earlier snapshot keeps consistent old values. With
        /// reparseReserves false, the previously parsed reserves are reused and their warnings are
        /// not logged again; container types, AlwaysKeep and AlwaysSend are reparsed on every call,
        /// so container type warnings repeat each time.
        /// </summary>
        internal void ReadSettings(bool reparseReserves = true)
        {
            if (reparseReserves)
            {
                var invalidReserveEntries = new System.Collections.Generic.List<string>();
                // Invalid entries are collected through the list's Add callback during parsing and
                // logged afterwards, one warning each.
                _parsedReserves = StorageRules.ParseReserves(_reserves.Value, invalidReserveEntries.Add);
                foreach (var entry in invalidReserveEntries)
                    Plugin.Log.LogWarning($"Ignored invalid reserve entry '{entry}'. Use Item, Item:Count, or *:Count. Item counts may be zero; wildcard counts must be above zero.");
            }

            // Arguments are positional and must follow the constructor's parameter order, where
            // keep-inventory-rows sits between the wooden and stone portal counts.
            Current = new RuntimeSettings(
                _enabled.Value,
                _craftingFromStorage.Value,
                _buildingFromStorage.Value,
                _craftingDistance.Value,
                _buildingDistance.Value,
                ContainerTypePolicy.Parse(_includedContainerTypes.Value, (token, forbidden) => Plugin.Log.LogWarning($"Ignored container type '{token}': " + (forbidden ? "permanently forbidden" : "unsupported") + " entry.")),
                _parsedReserves,
                _depositEnabled.Value,
                _depositRange.Value,
                DepositPolicy.ParseTokens(_alwaysKeep.Value),
                _depositFeedback.Value,
                DepositPolicy.ParseTokens(_alwaysSend.Value),
                _depositButtonLabel.Value,
                _refuelFireplaceFuel.Value,
                _refuelDistance.Value,
                _refuelSmelterFuel.Value,
                _refuelSmelterOre.Value,
                _refuelSmelterNonOre.Value,
                _useContainerMarkers.Value,
                _keepPortalMaterials.Value,
                _keepInventoryRows.Value,
                _keepStonePortalMaterials.Value,
                _showMaterialQuantities.Value,
                _waitForNearbyContainers.Value);
        }

        /// <summary>
        /// Range constraint for distance entries whose Clamp sends every value through
        /// RuntimeSettings.NormalizeRadius, so the stored config value and the snapshot radius
        /// agree; the setting name is used only in the warning text.
        /// </summary>
        private sealed class RadiusRange : AcceptableValueRange<float>
        {
            private readonly string _setting;

            internal RadiusRange(string setting) : base(1f, 128f)
            {
                _setting = setting;
            }

            public override object Clamp(object value)
            {
                var number = (float)value;
                // NaN or infinity cannot be clamped into range, so it is reported and
                // NormalizeRadius turns it into 64; finite values are clamped silently, e.g. 200
                // becomes 128 and 0.5 becomes 1.
                if (float.IsNaN(number) || float.IsInfinity(number))
                {
                    Plugin.Log.LogWarning(FormattableString.Invariant(
                        $"{_setting} must be a finite number from 1 to 128. Using 64 meters."));
                }

                return RuntimeSettings.NormalizeRadius(number);
            }
        }
    }
}
