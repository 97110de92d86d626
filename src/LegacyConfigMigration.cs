/*
 * Migrates retired entries that BepInEx keeps as orphaned lines from the config file onto the
 * entries currently bound, using the Retired table to decide how each old value moves. Apply
 * obtains the orphan dictionary and hands it to ApplyCore. ApplyCore stages new values per entry,
 * then sets them and drops the old lines under a single Save with SaveOnConfigSet turned off, and
 * it undoes both if the save throws. ComputeStoreNearby is a pure helper that turns the two old
 * Store Nearby lists into additions to the current ones. GetSavedKeys and HasSavedContainerTypes
 * give a caller the saved-key set and the explicitContainerTypes flag that Apply accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace LocalCraftFromStoragePrime
{
    // Migrates settings from older config layouts:
    //  - Renamed or moved entries are copied onto their current bindings while those still
    //    hold their defaults.
    //  - Legacy Store Nearby lists (IncludedItems/ExcludedItems) become additions to
    //    AlwaysSend/AlwaysKeep.
    //  - The old ship/cart flags are folded into ContainerTypes.
    // Old entries are removed together with the new values in a single save.
    internal static class LegacyConfigMigration
    {
        internal const bool Enabled = true;

        /// <summary>
        /// CopyValue and RenameKey rows both go through the per-entry loop in ApplyCore and differ
        /// only in that RenameKey skips the copy when the new key is already in savedKeys;
        /// StoreNearbyLists rows are handled together as a pair.
        /// </summary>
        internal enum Kind { CopyValue, RenameKey, StoreNearbyLists }

        // (old section, old key, new section, new key, how the value moves)
        internal static readonly (string OldSec, string OldKey, string NewSec, string NewKey, Kind Kind)[] Retired = new[]
        {
            ("01 - General", "IncludedContainerTypes", "01 - General", "ContainerTypes",  Kind.RenameKey),
            ("01 - General", "UseContainerMarkers",    "01 - General", "ContainerReserveSlot", Kind.RenameKey),
            ("05 - Diagnostics", "DebugLogging",                    "99 - Diagnostics",            "DebugLogging",                    Kind.CopyValue),
            ("05 - Diagnostics", "ExportDepositItemCatalogue",      "99 - Diagnostics",            "ExportDepositItemCatalogue",      Kind.CopyValue),
            ("05 - Diagnostics", "StoragePerformanceDiagnostics",   "99 - Diagnostics",            "StoragePerformanceDiagnostics",   Kind.CopyValue),
            ("04 - Store Nearby", "Enabled",        "05 - Store Nearby", "Enabled",        Kind.CopyValue),
            ("04 - Store Nearby", "ButtonLabel",    "05 - Store Nearby", "ButtonLabel",    Kind.CopyValue),
            ("04 - Store Nearby", "Distance",       "05 - Store Nearby", "Distance",       Kind.CopyValue),
            ("04 - Store Nearby", "AlwaysKeep",     "05 - Store Nearby", "AlwaysKeep",     Kind.CopyValue),
            ("04 - Store Nearby", "AlwaysSend",     "05 - Store Nearby", "AlwaysSend",     Kind.CopyValue),
            ("04 - Store Nearby", "FailureMessages","05 - Store Nearby", "FailureMessages",Kind.CopyValue),
            ("05 - Refuel from Storage", "Fireplace-class Fuel", "04 - Refuel from Storage", "Fireplace-class Fuel", Kind.CopyValue),
            ("05 - Refuel from Storage", "Smelter-class Fuel",   "04 - Refuel from Storage", "Smelter-class Fuel",   Kind.CopyValue),
            ("05 - Refuel from Storage", "Smelter-class Ore",    "04 - Refuel from Storage", "Smelter-class Ore",    Kind.CopyValue),
            ("05 - Refuel from Storage", "Smelter-class Non-Ore","04 - Refuel from Storage", "Smelter-class Non-Ore",Kind.CopyValue),
            ("05 - Refuel from Storage", "Distance",             "04 - Refuel from Storage", "Distance",             Kind.CopyValue),
            ("04 - Store Nearby", "IncludedItems", "05 - Store Nearby", "AlwaysSend", Kind.StoreNearbyLists),
            ("04 - Store Nearby", "ExcludedItems", "05 - Store Nearby", "AlwaysKeep", Kind.StoreNearbyLists),
        };

        /// <summary>
        /// Spells an old-list token with the old normalizer; used to match player tokens against
        /// the shipped defaults.
        /// </summary>
        static string OldKey(string token) => TrophyKey(StorageRules.NormalizeItemName(token));
        /// <summary>
        /// Spells a token with the current normalizer; used for de-duplication against the current
        /// lists.
        /// </summary>
        static string CurrentKey(string token) => TrophyKey(DepositClassifier.Normalize(token));

        // Old and current normalizers may spell the trophy family differently; both compare
        // as "trophies" here.
        static string TrophyKey(string key) =>
            string.Equals(key, "trophy", StringComparison.OrdinalIgnoreCase) ? "trophies" : key;

        static IEnumerable<string> Tokens(string value) => CommaSeparatedTokens.Read(value);

        /// <summary>
        /// Full replacement text for both current lists, plus summary lines for the log.
        /// </summary>
        internal readonly struct StoreNearbyResult
        {
            internal StoreNearbyResult(string send, string keep, IReadOnlyList<string> moved)
            {
                NewSend = send;
                NewKeep = keep;
                Moved = moved;
            }

            internal string NewSend { get; }
            internal string NewKeep { get; }
            internal IReadOnlyList<string> Moved { get; }
        }

        // Pure: works on the list values only, no ConfigFile instance.
        internal static StoreNearbyResult ComputeStoreNearby(string oldIncluded, string oldExcluded, string currentSend, string currentKeep)
        {
            var oldDefaults = Tokens(OldIncludedDefaults).ToArray();
            var oldUser = Tokens(oldIncluded).ToArray();

            // Normalized keys of what the player had on the old included list; used to find the
            // defaults they had removed.
            var oldUserKeys = new HashSet<string>(
                oldUser.Select(OldKey), StringComparer.OrdinalIgnoreCase);
            // Holds the default tokens exactly as spelled in OldIncludedDefaults; player tokens
            // are looked up in it by their OldKey.
            var defaultSet = new HashSet<string>(oldDefaults, StringComparer.OrdinalIgnoreCase);
            // Tokens already on either current list are never added again.
            var known = new HashSet<string>(
                Tokens(currentSend).Concat(Tokens(currentKeep)).Select(CurrentKey), StringComparer.Ordinal);

            // known.Add both tests and records the key, so a token lands at most once across both
            // new lists, and the first list to claim it wins; tokens that normalize to an empty
            // key are dropped.
            void Append(string token, List<string> target)
            {
                var key = CurrentKey(token);
                if (key.Length > 0 && known.Add(key)) target.Add(token);
            }

            var newSend = new List<string>();
            var newKeep = new List<string>();
            // Defaults the player removed from the old included list were kept back before.
            if (oldIncluded != null)
                foreach (var t in oldDefaults)
                    if (!oldUserKeys.Contains(t)) Append(t, newKeep);
            // Keep additions are appended before send additions, so a token on both old lists ends
            // up only in AlwaysKeep. Example, if the normalizers leave these names unchanged: an
            // old included list of "raspberries, trophy, honey" keys "trophy" as "trophies", so
            // the other ten defaults go to keep and "honey" goes to send.
            foreach (var t in Tokens(oldExcluded)) Append(t, newKeep);
            // Custom entries on the old included list are sent.
            foreach (var t in oldUser) if (!defaultSet.Contains(OldKey(t))) Append(t, newSend);

            var moved = new List<string>();
            if (newSend.Count > 0) moved.Add("AlwaysSend += " + string.Join(", ", newSend));
            if (newKeep.Count > 0) moved.Add("AlwaysKeep += " + string.Join(", ", newKeep));
            // When a list gets no additions, AppendText returns its current text as-is, so Stage
            // later sees no change for it.
            return new StoreNearbyResult(AppendText(currentSend, newSend), AppendText(currentKeep, newKeep), moved);
        }

        // Shipping default of the old IncludedItems list.
        internal const string OldIncludedDefaults =
            "raspberries, blueberries, cloudberries, vineberry, mushroomcommon, mushroomyellow, mushroomblue, jotunpuffs, magecap, smokepuff, pukeberries, trophies";

        // Copy only while the new entry still holds its default: a changed value means the player chose it.
        internal static bool ShouldCopyValue(string newSerialized, string defaultSerialized) =>
            string.Equals(newSerialized, defaultSerialized, StringComparison.Ordinal);

        /// <summary>
        /// Because GetSavedKeys includes bound entries, this returns true once ContainerTypes has
        /// been bound on config, as well as when either key was read from the file.
        /// </summary>
        internal static bool HasSavedContainerTypes(ConfigFile config)
            => GetSavedKeys(config).Any(key => key.Section == "01 - General" &&
                (key.Key == "ContainerTypes" || key.Key == "IncludedContainerTypes"));

        /// <summary>
        /// The orphan dictionary comes from readOrphans when given, else from BepInEx's non-public
        /// OrphanedEntries property via reflection; if it is absent or has another type, nothing
        /// changes. Any exception from ApplyCore, including a rethrown save failure, is logged
        /// instead of propagating.
        /// </summary>
        internal static void Apply(ConfigFile config, ManualLogSource log, bool explicitContainerTypes = true, Func<ConfigFile, object> readOrphans = null, ISet<ConfigDefinition> savedKeys = null)
        {
            try
            {
                var orphans = (readOrphans != null ? readOrphans(config)
                    : typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(config)) as IDictionary<ConfigDefinition, string>;
                if (orphans == null)
                {
                    log.LogWarning("Could not migrate old settings: unsupported BepInEx orphaned-entry shape; kept current settings and old entries.");
                    return;
                }

                ApplyCore(config, orphans, log, explicitContainerTypes, savedKeys);
            }
            catch (Exception ex)
            {
                log.LogWarning("Could not migrate old settings (" + ex.GetType().Name + ": " + ex.Message +
                               "). Settings may need reapplying; kept current settings and old entries.");
            }
        }

        // Keys of both the bound entries and the orphaned lines read from the file.
        internal static HashSet<ConfigDefinition> GetSavedKeys(ConfigFile config)
        {
            // Starts from the bound definitions; if the reflected orphan property is unavailable,
            // only those are returned.
            var keys = new HashSet<ConfigDefinition>(config.Keys);
            if (typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(config)
                is IDictionary<ConfigDefinition, string> orphans)
                keys.UnionWith(orphans.Keys);
            return keys;
        }

        static void ApplyCore(ConfigFile config, IDictionary<ConfigDefinition, string> orphans, ManualLogSource log, bool explicitContainerTypes, ISet<ConfigDefinition> savedKeys)
        {
            // ConfigFile is a dictionary of its bound entries, so this lookup finds targets of any
            // setting type.
            var boundEntries = (IDictionary<ConfigDefinition, ConfigEntryBase>)config;
            // keys = old definitions to remove, with their serialized values; writes = staged
            // entry changes, committed together and restored if the save fails.
            var keys = new Dictionary<ConfigDefinition, string>();
            var writes = new List<(ConfigEntryBase Entry, object Old, object New)>();
            // An entry with no staged write yields the default tuple, whose New is null, so its
            // live value is used.
            object PendingValue(ConfigEntryBase entry) =>
                writes.FirstOrDefault(w => ReferenceEquals(w.Entry, entry)).New ?? entry.BoxedValue;
            // Coalesce stages by entry: a later step sees the pending value, and a restore
            // returns to the original value.
            void Stage(ConfigEntryBase entry, object value)
            {
                // Restaging an entry replaces only New and keeps the first Old, so a restore
                // returns to the value before migration.
                var index = writes.FindIndex(write => ReferenceEquals(write.Entry, entry));
                if (index >= 0) { writes[index] = (entry, writes[index].Old, value); return; }
                // A first stage equal to the live value is not recorded at all.
                if (!Equals(entry.BoxedValue, value)) writes.Add((entry, entry.BoxedValue, value));
            }
            var moved = new List<string>();
            // Sections that received a copied value.
            var movedDestinations = new HashSet<string>(StringComparer.Ordinal);

            // This loop runs before the Store Nearby pair, so values copied into
            // AlwaysSend/AlwaysKeep here are the base that the list additions later append to.
            foreach (var retired in Retired.Where(r => r.Kind != Kind.StoreNearbyLists))
            {
                var oldDef = new ConfigDefinition(retired.OldSec, retired.OldKey);
                if (!orphans.TryGetValue(oldDef, out var oldValue)) continue;
                // With no current binding, the old line is not added to keys and therefore stays
                // in the file.
                if (!boundEntries.TryGetValue(new ConfigDefinition(retired.NewSec, retired.NewKey), out var target))
                {
                    log.LogWarning("Kept old setting '" + retired.OldKey + "': its replacement is unavailable.");
                    continue;
                }
                // A renamed key whose new name is already saved keeps the player's selection.
                if (retired.Kind == Kind.RenameKey &&
                    savedKeys != null && savedKeys.Contains(target.Definition))
                {
                    // The old line is removed without copying, leaving the saved new value in
                    // place.
                    keys.Add(oldDef, oldValue);
                    continue;
                }
                // Both sides are compared as serialized TOML text, so a current value that merely
                // equals the default counts as untouched and is overwritten.
                var defaultValue = TomlTypeConverter.ConvertToString(target.DefaultValue, target.SettingType);
                if (ShouldCopyValue(target.GetSerializedValue(), defaultValue))
                {
                    // If the old text cannot be parsed into the target type, the exception leaves
                    // ApplyCore before anything is set or saved.
                    Stage(target, TomlTypeConverter.ConvertToValue(oldValue, target.SettingType));
                    movedDestinations.Add(retired.NewSec);
                }
                // The old line is removed even when its value was not copied, because the current
                // value was changed by the player.
                keys.Add(oldDef, oldValue);
            }

            // Store Nearby pair: both new lists must resolve; pull both old if available.
            var aSend = Retired.Single(r => r.Kind == Kind.StoreNearbyLists && r.NewKey == "AlwaysSend");
            // Single throws unless Retired holds exactly one pair row per new key.
            var aKeep = Retired.Single(r => r.Kind == Kind.StoreNearbyLists && r.NewKey == "AlwaysKeep");
            var oldWhite = new ConfigDefinition(aSend.OldSec, aSend.OldKey);
            var oldBlack = new ConfigDefinition(aKeep.OldSec, aKeep.OldKey);
            bool hasWhite = orphans.TryGetValue(oldWhite, out var oldWhiteValue);
            bool hasBlack = orphans.TryGetValue(oldBlack, out var oldBlackValue);
            if (hasWhite || hasBlack)
            {
                // Both replacements must be string entries; otherwise both old lists are kept
                // untouched.
                if (config.TryGetEntry<string>(new ConfigDefinition(aSend.NewSec, aSend.NewKey), out var dstSend) &&
                    config.TryGetEntry<string>(new ConfigDefinition(aKeep.NewSec, aKeep.NewKey), out var dstKeep))
                {
                    var result = ComputeStoreNearby(
                        hasWhite ? TomlTypeConverter.ConvertToValue<string>(oldWhiteValue) : null,
                        hasBlack ? TomlTypeConverter.ConvertToValue<string>(oldBlackValue) : null,
                        (string)PendingValue(dstSend), (string)PendingValue(dstKeep));
                    Stage(dstSend, result.NewSend);
                    Stage(dstKeep, result.NewKeep);
                    moved.AddRange(result.Moved);
                    // Only old lines that existed are removed; a missing one was passed as null to
                    // ComputeStoreNearby.
                    if (hasWhite) keys.Add(oldWhite, oldWhiteValue);
                    if (hasBlack) keys.Add(oldBlack, oldBlackValue);
                }
                else
                    log.LogWarning("Kept old Store Nearby lists: both replacement lists must be available.");
            }

            // Old ship/cart flags: folded into ContainerTypes unless that was chosen explicitly.
            var incShip = new ConfigDefinition("01 - General", "IncludeShipContainers");
            var incCart = new ConfigDefinition("01 - General", "IncludeCartContainers");
            bool hasShip = orphans.TryGetValue(incShip, out var oldShip);
            bool hasCart = orphans.TryGetValue(incCart, out var oldCart);
            if ((hasShip || hasCart) &&
                config.TryGetEntry<string>(new ConfigDefinition("01 - General", "ContainerTypes"), out var dst))
            {
                // With an explicit container choice, the old flags are only removed and
                // ContainerTypes keeps its value, including one copied by the rename row.
                if (!explicitContainerTypes)
                {
                    // An absent flag counts as false; e.g. ships true and no cart line gives
                    // "chests, ships".
                    bool ship = hasShip && TomlTypeConverter.ConvertToValue<bool>(oldShip);
                    bool cart = hasCart && TomlTypeConverter.ConvertToValue<bool>(oldCart);
                    Stage(dst, "chests" + (ship ? ", ships" : "") + (cart ? ", carts" : ""));
                }
                if (hasShip) keys.Add(incShip, oldShip);
                if (hasCart) keys.Add(incCart, oldCart);
                // This summary is logged even when ContainerTypes was not restaged.
                moved.Add("Container selection replaced ship/cart settings");
            }

            // Every staged write comes with at least one old key, so an empty keys set means
            // nothing to commit and no save happens.
            if (keys.Count == 0) return;

            bool previousSaveOnConfigSet = config.SaveOnConfigSet;
            // Without this, each BoxedValue assignment below could save on its own, writing
            // partial results.
            config.SaveOnConfigSet = false;
            try
            {
                // Apply the new values and remove the old lines under one save.
                foreach (var write in writes) write.Entry.BoxedValue = write.New;
                // Removing keys from the live orphan dictionary is what makes Save omit the old
                // lines.
                foreach (var key in keys.Keys) orphans.Remove(key);
                config.Save();
            }
            catch
            {
                // Save failed: restore the orphans and any partially written entry values,
                // so the migration's outcome stays all-or-none.
                foreach (var pair in keys) orphans[pair.Key] = pair.Value;
                // Entries restore in staging order to the values they held before migration.
                foreach (var write in writes) write.Entry.BoxedValue = write.Old;
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the caller's setting is always restored.
                config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
            // Destinations are reported only after a successful save.
            foreach (var destination in movedDestinations)
                moved.Add("Settings moved to " + destination);
            log.LogInfo(moved.Count > 0
                ? "Moved old settings: " + string.Join("; ", moved) + ". Old entries removed."
                : "Removed unused old settings.");
        }

        /// <summary>
        /// Blank or whitespace-only text is replaced rather than prefixed; e.g. "wood" plus [honey,
        /// resin] gives "wood, honey, resin", while "  " gives "honey, resin".
        /// </summary>
        static string AppendText(string current, List<string> additions)
        {
            if (additions.Count == 0) return current;
            return (string.IsNullOrWhiteSpace(current) ? "" : current + ", ") + string.Join(", ", additions);
        }
    }
}
