/*
 * Pure arithmetic for finding and covering material shortfalls. Requirements are keyed by item
 * name and quality, summed per key, and compared with what is carried to give shortfalls.
 * PlanWithdrawals then greedily assigns each shortfall to sources in index order, honoring
 * reserves, and returns a complete plan or nothing. ParseReserves and NormalizeItemName read
 * item:count reserve settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LocalCraftFromStoragePrime;

/// <summary>One material identity, made of item name and quality.</summary>
internal readonly struct MaterialKey : IEquatable<MaterialKey>
{
    internal MaterialKey(string name, int quality) { Name = name; Quality = quality; }
    internal string Name { get; }
    internal int Quality { get; }
    /// <summary>
    /// Names compare ordinally and case-sensitively, so names that differ only in case are distinct
    /// keys.
    /// </summary>
    public bool Equals(MaterialKey other) => Quality == other.Quality && Name == other.Name;
    public override bool Equals(object? obj) => obj is MaterialKey other && Equals(other);
    public override int GetHashCode() => Name.GetHashCode() * 397 ^ Quality;
}

/// <summary>A positive quantity of one exact material identity.</summary>
internal readonly struct MaterialAmount
{
    internal MaterialAmount(string name, int quality, int amount) { Key = new MaterialKey(name, quality); Amount = amount; }
    internal MaterialAmount(MaterialKey key, int amount) { Key = key; Amount = amount; }
    internal MaterialKey Key { get; }
    internal string Name => Key.Name;
    internal int Quality => Key.Quality;
    internal int Amount { get; }
}

/// <summary>One atomic source operation in a withdrawal plan.</summary>
internal readonly struct WithdrawalStep
{
    internal WithdrawalStep(int sourceIndex, MaterialKey key, int amount) { SourceIndex = sourceIndex; Key = key; Amount = amount; }
    internal int SourceIndex { get; }
    internal MaterialKey Key { get; }
    internal int Amount { get; }
}

internal static class StorageRules
{
    internal const string DefaultReservePolicy = "";
    /// <summary>
    /// The default policy is empty, so this is an empty dictionary.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, int> DefaultReserves = ParseReserves(DefaultReservePolicy);

    /// <summary>Highest count found over qualities 1 to <paramref name="maxQuality"/>.</summary>
    internal static int MaxQualityCount(int maxQuality, Func<int, int> countAtQuality)
    {
        // Qualities below 1 are never scanned, so a maxQuality under 1 yields 0.
        var result = 0;
        for (var quality = 1; quality <= maxQuality; quality++) result = Math.Max(result, countAtQuality(quality));
        return result;
    }

    /// <summary>Add two values, clamping the result to the int range.</summary>
    internal static int SaturatingAdd(int left, int right)
    {
        // Summing in long avoids overflow; for example, int.MaxValue + 1 clamps to int.MaxValue.
        var total = (long)left + right;
        return total > int.MaxValue ? int.MaxValue : total < int.MinValue ? int.MinValue : (int)total;
    }

    /// <summary>
    /// Negative reserves count as zero: 10 items with a reserve of 3 leave 7, and with a reserve of
    /// 15 leave 0.
    /// </summary>
    internal static int AvailableAfterReserve(int itemCount, int reserve) => Math.Max(0, itemCount - Math.Max(0, reserve));
    /// <summary>
    /// A negative carried count is treated as zero, and a surplus yields 0.
    /// </summary>
    internal static int MissingFromInventory(int required, int inventoryCount) => Math.Max(0, required - Math.Max(0, inventoryCount));

    /// <summary>Aggregate before subtraction so one item cannot satisfy two recipe/upgrade requirements.</summary>
    internal static IReadOnlyList<MaterialAmount> CalculateShortfalls(IEnumerable<MaterialAmount> requirements, Func<MaterialKey, int> countCarried)
    {
        var required = new Dictionary<MaterialKey, int>();
        // Non-positive amounts are skipped and duplicates are summed: two needs of 5 wood against
        // 8 carried give one shortfall of 2, not zero twice.
        foreach (var requirement in requirements) if (requirement.Amount > 0)
            { required.TryGetValue(requirement.Key, out var current); required[requirement.Key] = SaturatingAdd(current, requirement.Amount); }
        var shortfalls = new List<MaterialAmount>(required.Count);
        foreach (var entry in required)
        {
            var missing = MissingFromInventory(entry.Value, countCarried(entry.Key));
            if (missing > 0) shortfalls.Add(new MaterialAmount(entry.Key, missing));
        }
        return shortfalls;
    }

    /// <summary>Greedy plan of <c>(source,item,quality)</c> steps; returns no steps unless every shortfall is covered.</summary>
    internal static IReadOnlyList<WithdrawalStep> PlanWithdrawals(IReadOnlyList<MaterialAmount> needs, int sourceCount, Func<int, MaterialKey, int> countAtSource, Func<int, MaterialKey, int> reserveFor)
    {
        var steps = new List<WithdrawalStep>();
        // Remembers what earlier needs already took from each source and key, so repeated keys in
        // needs cannot draw the same items twice.
        var committed = new Dictionary<(int, MaterialKey), int>();
        foreach (var need in needs)
        {
            var remaining = need.Amount;
            // Sources are drained in index order. Needing 7 with source 0 holding 5 and reserving
            // 1, then source 1 holding 10, gives steps of 4 and 3.
            for (var source = 0; source < sourceCount && remaining > 0; source++)
            {
                committed.TryGetValue((source, need.Key), out var alreadyTaken);
                var available = Math.Max(0, AvailableAfterReserve(countAtSource(source, need.Key), reserveFor(source, need.Key)) - alreadyTaken);
                var take = Math.Min(remaining, available);
                if (take <= 0) continue;
                steps.Add(new WithdrawalStep(source, need.Key, take));
                committed[(source, need.Key)] = alreadyTaken + take;
                remaining -= take;
            }
            // A single uncovered need discards the whole plan, making the result all-or-nothing.
            if (remaining > 0) return Array.Empty<WithdrawalStep>();
        }
        return steps;
    }

    internal static bool CanCoverShortfalls(IReadOnlyList<MaterialAmount> needs, int sourceCount, Func<int, MaterialKey, int> countAtSource, Func<int, MaterialKey, int> reserveFor)
        => needs.Count == 0 || PlanWithdrawals(needs, sourceCount, countAtSource, reserveFor).Count > 0;
    /// <summary>Overload whose reserve does not depend on the source.</summary>
    internal static IReadOnlyList<WithdrawalStep> PlanWithdrawals(IReadOnlyList<MaterialAmount> needs, int sourceCount, Func<int, MaterialKey, int> countAtSource, Func<MaterialKey, int> reserveFor)
        => PlanWithdrawals(needs, sourceCount, countAtSource, (_, key) => reserveFor(key));
    /// <summary>Overload whose reserve does not depend on the source.</summary>
    internal static bool CanCoverShortfalls(IReadOnlyList<MaterialAmount> needs, int sourceCount, Func<int, MaterialKey, int> countAtSource, Func<MaterialKey, int> reserveFor)
        => CanCoverShortfalls(needs, sourceCount, countAtSource, (_, key) => reserveFor(key));

    /// <summary>Strip a localized-name prefix, retaining the exact requested item name otherwise.</summary>
    internal static string NormalizeItemName(string itemName)
    {
        // Null becomes empty; the prefix test ignores case and drops exactly the six characters of
        // "$item_".
        var value = (itemName ?? string.Empty).Trim();
        return value.StartsWith("$item_", StringComparison.OrdinalIgnoreCase) ? value.Substring(6) : value;
    }

    /// <summary>Parse comma-separated <c>item:count</c> reserve entries.</summary>
    internal static IReadOnlyDictionary<string, int> ParseReserves(string? text, Action<string>? reportInvalidEntry = null)
    {
        var reserves = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return reserves;
        foreach (var rawEntry in CommaSeparatedTokens.Read(text))
        {
            var parts = rawEntry.Split(':');
            var item = NormalizeItemName(parts[0]);
            var count = 1;
            var wildcard = item == "*";
            // Entries with more than one colon or an empty name are rejected, and a bare name
            // reserves 1. The conditional operator binds loosest, so an unparsable count (left at
            // 0) and a wildcard count of 0 both fail, while a named item may reserve 0.
            // NumberStyles.None rejects signs. Example: "$item_Wood:5, *:0" stores Wood=5 and
            // reports the second entry.
            if (parts.Length > 2 || item.Length <= 0 || parts.Length > 1 && (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count) || wildcard ? count <= 0 : count < 0)) reportInvalidEntry?.Invoke(rawEntry);
            else reserves[item] = count; // Later legal entries replace a previous count.
        }
        return reserves;
    }
}
