/*
 * Immutable data of the Store Nearby item list: the send-or-keep decision, one exported row with
 * its reason, and the facts the classifier reads of one item.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime;

internal enum DepositDecision { Send, Keep }

internal sealed class DepositListRow
{
    /// <summary>
    /// A row stores its arguments as given, nulls included, unlike the facts below.
    /// </summary>
    internal DepositListRow(string prefab, string key, string englishName, string category, DepositDecision decision, string reason)
    { Prefab = prefab; Key = key; EnglishName = englishName; Category = category; Decision = decision; Reason = reason; }

    internal string Prefab { get; }
    internal string Key { get; }
    internal string EnglishName { get; }
    internal string Category { get; }
    internal DepositDecision Decision { get; }
    internal string Reason { get; }
}

/// <summary>What the classifier reads of one item; Producers are "recipe:STATION", "cook:STATION" or "ferment:STATION".</summary>
internal sealed class DepositItemFacts
{
    internal DepositItemFacts(string prefab, string key, string englishName, string itemType, bool quest = false, int value = 0,
        IReadOnlyList<string> producers = null, float foodHealth = 0f, float foodStamina = 0f, float foodEitr = 0f)
    {
        // Null strings become empty and null producers an empty array, so readers need no null
        // checks; quest, value and food values default to false and zero.
        Prefab = prefab ?? string.Empty; Key = key ?? string.Empty; EnglishName = englishName ?? string.Empty; ItemType = itemType ?? string.Empty;
        Quest = quest; Value = value; Producers = producers ?? Array.Empty<string>();
        FoodHealth = foodHealth; FoodStamina = foodStamina; FoodEitr = foodEitr;
    }

    internal string Prefab { get; }
    internal string Key { get; }
    internal string EnglishName { get; }
    internal string ItemType { get; }
    internal bool Quest { get; }
    internal int Value { get; }
    internal IReadOnlyList<string> Producers { get; }
    internal float FoodHealth { get; }
    internal float FoodStamina { get; }
    internal float FoodEitr { get; }
}
