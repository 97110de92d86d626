/*
 * Turns a comma-separated selection of container group names or prefab ids into a set of prefab
 * ids, and decides whether a container root may be used. Parse expands group tokens into their
 * members, keeps individually approved ids, and reports unknown tokens together with whether they
 * are forbidden. Allows then requires the prefab to be approved, not forbidden, and present in
 * that parsed selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalCraftFromStoragePrime;

static class ContainerTypePolicy
{
    /// <summary>
    /// Matches the Chests group, since group lookup ignores case.
    /// </summary>
    internal const string DefaultSelection = "chests";
    static readonly Dictionary<string, string[]> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Chests"] = new[] { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_chest_grausten" },
        ["Personal"] = new[] { "piece_chest_private" },
        ["Ships"] = new[] { "Karve", "VikingShip", "VikingShip_Ashlands" },
        ["Carts"] = new[] { "Cart", "Sled" },
        ["Barrel"] = new[] { "piece_chest_barrel" },
        ["Wardrobe"] = new[] { "piece_chest_warderobe" },
        ["Pots"] = new[] { "piece_pot1", "piece_pot1_red", "piece_pot1_cracked", "piece_pot2", "piece_pot2_red", "piece_pot2_cracked", "piece_pot3", "piece_pot3_red", "piece_pot3_cracked" }
    };
    /// <summary>
    /// Flat lookup of every group member, mapping any casing of an id to its canonical spelling;
    /// Add would throw during type initialization if one id appeared in two groups.
    /// </summary>
    static readonly Dictionary<string, string> Approved = BuildApproved();
    static Dictionary<string, string> BuildApproved()
    {
        var approved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var members in Groups.Values) foreach (var member in members) approved.Add(member, member);
        return approved;
    }
    internal static bool IsForbidden(string id) => id.StartsWith("TreasureChest_", StringComparison.OrdinalIgnoreCase) || id.StartsWith("shipwreck_", StringComparison.OrdinalIgnoreCase) || id.Equals("Player_tombstone", StringComparison.OrdinalIgnoreCase) || id.Equals("Trailership", StringComparison.OrdinalIgnoreCase) || id.Equals("incinerator", StringComparison.OrdinalIgnoreCase) || id.Equals("piece_chest_treasure", StringComparison.OrdinalIgnoreCase) || id.Equals("piece_gift1", StringComparison.OrdinalIgnoreCase) || id.Equals("piece_gift2", StringComparison.OrdinalIgnoreCase) || id.Equals("piece_gift3", StringComparison.OrdinalIgnoreCase);
    internal static IReadOnlyCollection<string> Parse(string? text, Action<string, bool>? reportInvalid = null)
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in CommaSeparatedTokens.Read(text))
        {
            // Group names are tried before ids. For example, "chests, piece_chest_private" selects
            // the four chest prefabs plus the private chest, while forbidden and unknown tokens
            // add nothing.
            if (Groups.TryGetValue(token, out var members)) selected.UnionWith(members);
            else if (Approved.TryGetValue(token, out var id)) selected.Add(id);
            else reportInvalid?.Invoke(token, IsForbidden(token));
        }
        return selected;
    }
    internal static bool Allows(string rootPrefab, long creator, bool associatedRoot, bool tombstone, IReadOnlyCollection<string> selected) =>
        associatedRoot && !tombstone && creator != 0 && rootPrefab != null && !IsForbidden(rootPrefab) && Approved.ContainsKey(rootPrefab) && selected.Contains(rootPrefab, StringComparer.OrdinalIgnoreCase);
}
