/*
 * Classifies a smelter conversion by its item names and maps each class to a setting. Blank names
 * give Unknown, which Owns rejects. An output of $item_coal means Fuel. An input in the metal set,
 * matched case-insensitively after NormalizeItemName, means Ore; anything else means NonOre.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime;

static class SupplyRouting
{
    static readonly HashSet<string> MetalOres = new(StringComparer.OrdinalIgnoreCase)
    { "copperore", "tinore", "ironore", "silverore", "ironscrap", "copperscrap", "bronzescrap", "flametalore", "goldore", "blackmetalscrap" };
    internal static SupplyRoute Route(string inputName, string outputName)
    {
        if (string.IsNullOrWhiteSpace(inputName) || string.IsNullOrWhiteSpace(outputName)) return SupplyRoute.Unknown;
        if (outputName == "$item_coal") return SupplyRoute.Fuel;
        return MetalOres.Contains(StorageRules.NormalizeItemName(inputName)) ? SupplyRoute.Ore : SupplyRoute.NonOre;
    }
    internal static bool Owns(SupplyRoute route, RuntimeSettings settings) => route switch
    {
        SupplyRoute.Fuel => settings.SmelterFuelFromStorage,
        SupplyRoute.Ore => settings.SmelterOreFromStorage,
        SupplyRoute.NonOre => settings.SmelterNonOreFromStorage,
        _ => false
    };
}
