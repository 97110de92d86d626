/*
 * Four supply routes, Unknown being the enum's default zero value.
 */
namespace LocalCraftFromStoragePrime;

internal enum SupplyRoute { Unknown, Fuel, Ore, NonOre }
