/*
 * Builds the Store Nearby deposit policy from three sources: the items registered in ObjectDB, the
 * overrides table embedded in the assembly, and the AlwaysSend/AlwaysKeep settings. It also writes
 * the default item list to the BepInEx config folder. GetPolicy and Tick both use Registered,
 * which takes each item prefab once with facts that include the recipes producing it. They also
 * use Overrides, which reads the embedded table once. Static fields hold the cached policy with
 * the inputs it was built from, the last exported ObjectDB and the last warnings; Clear resets
 * them all so the next call rebuilds and re-reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

/// <summary>
/// The Store Nearby decisions of the items the game and mods registered (ObjectDB), pinned by the
/// shipped overrides, plus AlwaysSend/AlwaysKeep; and the exported item list.
/// </summary>
internal static class DepositItemCatalogue
{
    internal const string ExportFileName = Plugin.PluginGuid + ".deposit-items.md";
    internal const string OverridesResource = "deposit-overrides.tsv";
    /// <summary>
    /// The cached policy and the three inputs it was built from; _policyItems is -1 when there was
    /// no ObjectDB.
    /// </summary>
    private static DepositPolicy _policy;
    private static RuntimeSettings _policySettings;
    /// <summary>
    /// _exportedDb is the database whose item list was last written, so each ObjectDB is exported
    /// at most once.
    /// </summary>
    private static ObjectDB _policyDb, _exportedDb;
    private static int _policyItems = -1;
    private static string _warnings = string.Empty;
    private static IReadOnlyDictionary<string, DepositOverride> _overrides;

    internal static DepositPolicy GetPolicy(RuntimeSettings settings)
    {
        ObjectDB db = ObjectDB.instance;
        int items = db != null ? db.m_items.Count : -1;
        // The cache holds while the same settings object and the same ObjectDB are passed and the
        // item count is unchanged; items added to that ObjectDB raise the count and force a
        // rebuild.
        if (_policy != null && ReferenceEquals(settings, _policySettings) && ReferenceEquals(db, _policyDb) && items == _policyItems) return _policy;
        var registered = Registered(db);
        // A null AlwaysSend or AlwaysKeep counts as an empty list; each item's facts are handed
        // over as a lambda returning the facts read just now.
        _policy = new DepositPolicy(DepositList.Build(registered.Select(r => r.Facts), Overrides()),
            settings.AlwaysSend ?? Array.Empty<string>(), settings.AlwaysKeep ?? Array.Empty<string>(),
            registered.Select(r => (r.Identity, (Func<DepositItemFacts>)(() => r.Facts))));
        _policySettings = settings; _policyDb = db; _policyItems = items;
        // Warnings are only checked once an ObjectDB exists; before that the policy is built from
        // an empty item list.
        if (db != null) Warn(_policy);
        return _policy;
    }

    internal static DepositItemFacts ReadFacts(ItemIdentity identity, ItemDrop.ItemData item, ObjectDB db)
        => ReadFacts(identity, item, Producers(db));

    internal static void Tick(RuntimeSettings settings, bool exportEnabled)
    {
        ObjectDB db = ObjectDB.instance;
        // Export waits until it is enabled, an ObjectDB exists and a local player exists, and it
        // skips a database already written.
        if (!exportEnabled || db == null || Player.m_localPlayer == null || ReferenceEquals(db, _exportedDb)) return;
        // Marked before writing, so a write that fails is logged once and not retried for this
        // ObjectDB.
        _exportedDb = db;
        try
        {
            var rows = DepositList.Build(Registered(db).Select(r => r.Facts), Overrides());
            string path = Path.Combine(BepInEx.Paths.ConfigPath, ExportFileName);
            File.WriteAllText(path, DepositList.Write(
                $"{Plugin.PluginName} {Plugin.PluginVersion}: Store Nearby item list, {rows.Count} items loaded by the game and mods (default decisions, before AlwaysSend/AlwaysKeep)", rows));
            Plugin.Log?.LogInfo($"Store Nearby item list written to {path}.");
        }
        catch (Exception exception) { Plugin.Log?.LogWarning($"Could not write the Store Nearby item list: {exception.GetType().Name}: {exception.Message}"); }
    }

    internal static void Clear()
    {
        _policy = null; _policySettings = null; _policyDb = _exportedDb = null; _policyItems = -1;
        _warnings = string.Empty; _overrides = null;
    }

    // Each registered item once (first prefab of a name wins), with its facts.
    private static List<(ItemIdentity Identity, DepositItemFacts Facts)> Registered(ObjectDB db)
    {
        var result = new List<(ItemIdentity, DepositItemFacts)>();
        if (db == null) return result;
        var producers = Producers(db);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (GameObject prefab in db.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop?.m_itemData?.m_shared?.m_name;
            // Prefabs with no ItemDrop or an empty shared name are skipped before their name is
            // recorded; of two prefabs with the same object name only the first is kept.
            if (string.IsNullOrEmpty(name) || !seen.Add(prefab.name)) continue;
            var identity = new ItemIdentity(prefab.name, StorageRules.NormalizeItemName(name), Localize(name));
            result.Add((identity, ReadFacts(identity, drop.m_itemData, producers)));
        }
        return result;
    }

    private static DepositItemFacts ReadFacts(ItemIdentity identity, ItemDrop.ItemData item, Dictionary<string, List<string>> producers)
    {
        var shared = item.m_shared;
        // When no recipe makes the item, made stays null and the facts get an empty producer list.
        producers.TryGetValue(shared.m_name ?? string.Empty, out var made);
        // The localized name read at registration is reused; otherwise the shared name is
        // localized now.
        return new DepositItemFacts(identity.Prefab, identity.Key, identity.LocalizedName ?? Localize(shared.m_name), shared.m_itemType.ToString(),
            shared.m_questItem, shared.m_value, made, shared.m_food, shared.m_foodStamina, shared.m_foodEitr);
    }

    // Item name -> "recipe:STATION" for every recipe that makes it.
    private static Dictionary<string, List<string>> Producers(ObjectDB db)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (db == null) return result;
        foreach (Recipe recipe in db.m_recipes)
        {
            string name = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData?.m_shared?.m_name : null;
            if (string.IsNullOrEmpty(name)) continue;
            // A recipe with no crafting station gives the bare producer "recipe:".
            string producer = "recipe:" + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : string.Empty);
            if (!result.TryGetValue(name, out var list)) result[name] = list = new List<string>();
            // Several recipes at one station give that producer once.
            if (!list.Contains(producer)) list.Add(producer);
        }
        return result;
    }

    /// <summary>
    /// With no Localization instance, or a null result, the raw shared name is used.
    /// </summary>
    private static string Localize(string name) => Localization.instance?.Localize(name) ?? name;

    // The shipped overrides (the committed TSV, an embedded resource); none when it cannot be read.
    private static IReadOnlyDictionary<string, DepositOverride> Overrides()
    {
        // Read once; a failed read also caches an empty table, so the warning is logged once and
        // no override applies until Clear.
        if (_overrides != null) return _overrides;
        try
        {
            using Stream stream = typeof(DepositItemCatalogue).Assembly.GetManifestResourceStream(OverridesResource)
                ?? throw new FileNotFoundException("resource " + OverridesResource + " is missing");
            using var reader = new StreamReader(stream);
            _overrides = DepositOverride.Read(reader.ReadToEnd());
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning($"Store Nearby overrides unavailable: {exception.GetType().Name}: {exception.Message}");
            _overrides = new Dictionary<string, DepositOverride>();
        }
        return _overrides;
    }

    private static void Warn(DepositPolicy policy)
    {
        var lines = new List<string>();
        if (policy.UnknownTokens.Count > 0) lines.Add("AlwaysSend/AlwaysKeep name no known item or category: " + string.Join(", ", policy.UnknownTokens) + ".");
        if (policy.MultipleMatches.Count > 0) lines.Add("AlwaysSend/AlwaysKeep entries match several items: " + string.Join(", ", policy.MultipleMatches) + ".");
        if (policy.Conflicts.Count > 0) lines.Add("Entries in both AlwaysSend and AlwaysKeep are kept: " + string.Join(", ", policy.Conflicts) + ".");
        string text = string.Join("\n", lines);
        // Logged only when the set of warnings changes, so rebuilding an equal policy does not
        // repeat them.
        if (text == _warnings) return;
        _warnings = text;
        foreach (string line in lines) Plugin.Log?.LogWarning(line);
    }
}
