/*
 * Intercepts local-player interactions with fireplaces, smelters and cooking stations through
 * Harmony prefixes. When the matching setting is on and the player carries none of the needed
 * item, it starts a storage operation that moves one item from a nearby chest into the station.
 * Each prefix returns true to let the game's method run whenever it declines, including after any
 * exception. It returns false, with __result set, after starting an operation or showing a full
 * message. The Switch patch sets InSwitch around Switch.Interact, so the smelter and
 * cooking-station patches act only on switch-driven calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LocalCraftFromStoragePrime;

static class SupplyAction
{
    /// <summary>
    /// Set while Switch.Interact runs and cleared by that patch's finalizer; the smelter and
    /// cooking-station prefixes decline unless it is set.
    /// </summary>
    internal static bool InSwitch;
    /// <summary>
    /// Set only after the piece_FrostFoundry prefab has been inspected; a lookup that finds no
    /// scene or no prefab leaves it false, so a later call tries again.
    /// </summary>
    static bool _foundryInspected;
    /// <summary>
    /// One gate shared by all stations; every interact prefix feeds it, and a finished operation
    /// consults it before showing the no-stock message.
    /// </summary>
    internal static readonly SupplyMessageGate Messages = new();
    /// <summary>
    /// Requires the per-feature flag, the global Enabled setting and that the player is the local
    /// player.
    /// </summary>
    internal static bool Active(Player player, bool feature) => feature && Plugin.Settings.Enabled && player == Player.m_localPlayer;
    /// <summary>
    /// Always returns true. added stays false when the container service is busy; otherwise it
    /// mirrors the operation's DispatchReturned as it stands when Start returns. The prefixes copy
    /// added into __result, so a busy service reports the interaction as not handled.
    /// </summary>
    internal static bool TryStart(Player player, SupplyTarget target, Vector3 origin, out bool added)
    {
        added = false;
        if (ContainerAccessService.Busy) return true;
        var operation = new SupplyPaymentOperation(player, target, origin, Plugin.Settings.RefuelDistance);
        ContainerAccessService.Start(operation);
        added = operation.DispatchReturned;
        return true;
    }
    /// <summary>
    /// The check runs inside a MaterialLinkScope entered with null and disposed on return. A
    /// missing inventory yields true through the != false test, so callers treat the item as
    /// carried and leave the interaction to the game.
    /// </summary>
    internal static bool Carries(Player player, string item)
    {
        using var scope = MaterialLinkScope.Enter(null);
        return player.GetInventory()?.HaveItem(item) != false;
    }
    internal static string FuelName(ItemDrop fuel)
    {
        // An empty name becomes null, so callers test a single value before falling back to the
        // game.
        var name = fuel?.m_itemData?.m_shared?.m_name;
        return string.IsNullOrEmpty(name) ? null : name;
    }
    /// <summary>
    /// Decides whether an interaction on a fireplace means refuelling. Only refillable, finite-fuel
    /// stations qualify, and fuel is read from the networked ZDO. A station that can be turned off
    /// counts as a refill only on hold, on alt, or when it has no fuel. Example: a toggleable fire
    /// with 3 fuel and a plain press returns false, leaving the toggle to the game; the same fire
    /// at 0 fuel returns true.
    /// </summary>
    internal static bool ReachesRefill(Fireplace station, bool hold, bool alt, out float fuel)
    {
        fuel = 0f;
        if (station == null || !station.m_canRefill || station.m_infiniteFuel) return false;
        var view = SupplyTarget.View(station);
        if (view == null) return false;
        fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        return !station.m_canTurnOff || hold || alt || !(fuel > 0f);
    }
    internal static bool CanReceive(Fireplace station)
    {
        if (station == null || !station.m_canRefill || station.m_infiniteFuel) return false;
        var view = SupplyTarget.View(station);
        // Fuel is rounded up before comparing, so a partial unit counts as filled. Example: fuel
        // 9.2 with m_maxFuel 10 gives 10, which is not below 10, so the result is false.
        return view != null && Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) < station.m_maxFuel;
    }
    internal static bool SmelterFuelRoom(Smelter station)
    {
        var view = station == null ? null : SupplyTarget.View(station);
        // Room exists while fuel is at most m_maxFuel - 1. Example: with max 20, fuel 19 leaves
        // room, but fuel 19.5 does not.
        return view != null && !(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > station.m_maxFuel - 1);
    }
    internal static bool SmelterOreRoom(Smelter station)
    {
        var view = station == null ? null : SupplyTarget.View(station);
        // Compares the queued count stored in the ZDO with m_maxOre; an absent key reads as 0.
        return view != null && view.GetZDO().GetInt(ZDOVars.s_queued, 0) < station.m_maxOre;
    }
    static string? ConversionName(ItemDrop item)
    {
        return item != null ? item.m_itemData?.m_shared?.m_name : null;
    }
    /// <summary>
    /// A conversion is supplied when its route, built from the input and output names, is enabled
    /// in settings. A null conversion gives null names, which route Unknown and are never owned.
    /// </summary>
    internal static bool Supplies(Smelter.ItemConversion conversion, RuntimeSettings settings)
        => SupplyRouting.Owns(SupplyRouting.Route(ConversionName(conversion?.m_from), ConversionName(conversion?.m_to)), settings);
    internal static bool SuppliesAny(Smelter station, RuntimeSettings settings)
    {
        // True on the first conversion whose route is enabled; an empty conversion list gives
        // false.
        foreach (var conversion in station.m_conversion) if (Supplies(conversion, settings)) return true;
        return false;
    }
    /// <summary>
    /// True when the inventory holds the input item of any conversion; blank names are skipped. The
    /// ore prefix uses this to leave the interaction to the game when the player already carries
    /// something insertable.
    /// </summary>
    internal static bool CarriesOre(Smelter station, Inventory inventory)
    {
        foreach (var conversion in station.m_conversion)
        {
            var name = ConversionName(conversion?.m_from);
            if (!string.IsNullOrWhiteSpace(name) && inventory.GetItem(name) != null) return true;
        }
        return false;
    }
    internal static void Diagnose(Smelter station)
    {
        // Runs only with debug logging on. Any exception is turned into a deduplicated debug line,
        // so a diagnostic failure does not reach the caller's catch.
        if (Plugin.DebugLogging?.Value != true) return;
        try { DiagnoseCore(station); }
        catch (Exception error) { Diagnostic($"Refuel diagnostics failed: {error.GetType().Name}: {error.Message}", "diagnostic-error", error.GetType().Name, error.Message); }
    }
    static void DiagnoseCore(Smelter station)
    {
        // The ZNetView on the station, or failing that on its nearest parent, is the root for the
        // prefab name and component path; without one, the station's own transform is used.
        var view = station.GetComponent<ZNetView>();
        if (view == null) view = station.GetComponentInParent<ZNetView>();
        var root = view != null ? view.transform : station.transform;
        var prefab = Utils.GetPrefabName(root.gameObject);
        DiagnoseStation(station, prefab, root);
        // The foundry prefab's smelters are described once, after the first successful lookup.
        if (_foundryInspected) return;
        var scene = ZNetScene.instance;
        if (scene == null) { Diagnostic("Refuel prefab lookup: piece_FrostFoundry | scene unavailable; unconfirmed.", "lookup", "piece_FrostFoundry", "no-scene"); return; }
        var foundry = scene.GetPrefab("piece_FrostFoundry");
        if (foundry == null) { Diagnostic("Refuel prefab lookup: piece_FrostFoundry | prefab missing; unconfirmed.", "lookup", "piece_FrostFoundry", "missing"); return; }
        var smelters = foundry.GetComponentsInChildren<Smelter>(true);
        var cooking = foundry.GetComponentsInChildren<CookingStation>(true);
        Diagnostic($"Refuel prefab lookup: piece_FrostFoundry | prefab found; Smelter components={smelters.Length}; CookingStation components={cooking.Length}.", "lookup", "piece_FrostFoundry", smelters.Length.ToString(), cooking.Length.ToString());
        foreach (var foundrySmelter in smelters) DiagnoseStation(foundrySmelter, "piece_FrostFoundry", foundry.transform);
        _foundryInspected = true;
    }
    /// <summary>
    /// Logs one summary line and one line per conversion with its route; null conversions are
    /// logged and flagged rather than skipped.
    /// </summary>
    static void DiagnoseStation(Smelter station, string prefab, Transform root)
    {
        var path = ComponentIdentity(station, root);
        var fuel = ConversionName(station.m_fuelItem);
        var fuelSwitch = station.m_addWoodSwitch != null;
        var oreSwitch = station.m_addOreSwitch != null;
        var conversions = station.m_conversion?.Count ?? 0;
        Diagnostic($"Refuel station: {prefab} | {path} | fuel capacity={station.m_maxFuel}; fuel={(fuel == null ? "<none>" : RawName(fuel))}; fuel switch={fuelSwitch}; input switch={oreSwitch}; conversions={conversions}.", "summary", prefab, path, station.m_maxFuel.ToString(), fuel, fuelSwitch.ToString(), oreSwitch.ToString(), conversions.ToString());
        if (station.m_conversion == null) return;
        for (int i = 0; i < station.m_conversion.Count; i++)
        {
            var conversion = station.m_conversion[i];
            var from = ConversionName(conversion?.m_from);
            var to = ConversionName(conversion?.m_to);
            var route = SupplyRouting.Route(from, to);
            Diagnostic($"Refuel conversion: {prefab} | {path} | entry={i} | {RawName(from)} → {RawName(to)} : {route}{(conversion == null ? " (null conversion)" : "")}", "conversion", prefab, path, i.ToString(), from, to, route.ToString(), (conversion == null).ToString());
        }
    }
    /// <summary>
    /// Builds a path of sibling indices from just below root down to the station, then appends the
    /// station's index among the Smelter components on its GameObject. Enumerating the Stack yields
    /// the pushed indices in reverse, so the root-side index comes first. Example: a station at
    /// child 2 of child 0 of root, first Smelter there, gives ./0/2:Smelter[0]; a station on the
    /// root itself gives ./:Smelter[0].
    /// </summary>
    static string ComponentIdentity(Smelter station, Transform root)
    {
        var stack = new Stack<int>();
        for (var parent = station.transform; parent != root && parent != null; parent = parent.parent) stack.Push(parent.GetSiblingIndex());
        var all = station.GetComponents<Smelter>();
        var index = Array.IndexOf(all, station);
        return $"./{string.Join("/", stack)}:Smelter[{index}]";
    }
    /// <summary>
    /// Keeps each name readable on one log line. Null, empty and whitespace-only names are
    /// labelled. Backslash, CR, LF and tab are escaped, with backslash first so the added escapes
    /// are not doubled.
    /// </summary>
    static string RawName(string? name)
    {
        if (name == null) return "<null>";
        if (name.Length == 0) return "<empty>";
        var escaped = name.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        return string.IsNullOrWhiteSpace(name) ? "<whitespace:'" + escaped + "'>" : escaped;
    }
    static void Diagnostic(string message, params string?[] fields)
    {
        var key = new StringBuilder();
        // Each field is written as length:value, or -: for null, so field boundaries cannot blur.
        // Example: ("ab","c") gives 2:ab1:c, while ("a","bc") gives 1:a2:bc.
        foreach (var field in fields) key.Append(field == null ? "-:" : $"{field.Length}:{field}");
        // A message is logged only the first time its key appears; the message text itself is not
        // part of the key.
        if (DiagnosticKeys.Add(key.ToString())) Plugin.Debug(message);
    }
    /// <summary>
    /// Ordinal comparison keeps keys that differ only by case distinct.
    /// </summary>
    static readonly HashSet<string> DiagnosticKeys = new(StringComparer.Ordinal);
}

[HarmonyPatch(typeof(Fireplace), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
static class FireplaceInteractSupplyPatch
{
    // Returning true runs Fireplace.Interact as normal; returning false skips it and uses __result
    // as the interaction's result.
    static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        var player = user as Player;
        // Casting to object makes this a plain reference null check instead of Unity's overloaded
        // equality.
        if ((object)player == null || player != Player.m_localPlayer) return true;
        // Observed before the feature check, so the message gate tracks every local press or hold
        // on this fire whether or not supply is enabled.
        SupplyAction.Messages.Observe(__instance.GetInstanceID(), hold);
        if (!SupplyAction.Active(player, Plugin.Settings.FireplaceFuelFromStorage)) return true;
        try
        {
            // Held input is left to the game when the fireplace has no repeat interval; otherwise
            // only interactions that mean a refill continue.
            if (hold && __instance.m_holdRepeatInterval <= 0f || !SupplyAction.ReachesRefill(__instance, hold, alt, out var fuel))
                return true;
            var name = SupplyAction.FuelName(__instance.m_fuelItem);
            // With the fuel already in hand, the game's own refuel path applies.
            if (name == null || SupplyAction.Carries(player, name)) return true;
            // Uses the same rounding as CanReceive: fuel 9.2 against max 10 counts as full, so the
            // game's cannot-add message is shown and nothing is started.
            if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", name));
                __result = false;
                return false;
            }
            SupplyAction.TryStart(player, new FireplaceSupply(__instance, name), __instance.transform.position, out bool added);
            __result = added;
            return false;
        }
        catch (Exception error) { Plugin.Debug($"Fireplace supply intercept failed: {error.GetType().Name}: {error.Message}"); return true; }
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
static class SwitchInteractSupplyPatch
{
    /// <summary>
    /// Flags the whole Switch.Interact call, so the patched station methods it reaches know a
    /// switch invoked them.
    /// </summary>
    static void Prefix(Switch __instance, Humanoid character, bool hold)
    {
        SupplyAction.InSwitch = true;
        if (character == Player.m_localPlayer)
            SupplyAction.Messages.Observe(__instance.GetInstanceID(), hold);
    }

    /// <summary>
    /// A Harmony finalizer runs even when the original method throws, so the flag is cleared after
    /// a failed interaction too.
    /// </summary>
    static void Finalizer() => SupplyAction.InSwitch = false;
}

[HarmonyPatch(typeof(Smelter), "OnAddFuel")]
static class SmelterAddFuelSupplyPatch
{
    static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        // A non-null item means the player is inserting a specific item, which the game handles;
        // only empty-handed switch calls by an active local player continue.
        if (item != null || !SupplyAction.InSwitch || user is not Player player || !SupplyAction.Active(player, Plugin.Settings.SmelterFuelFromStorage)) return true;
        try
        {
            SupplyAction.Diagnose(__instance);
            var name = SupplyAction.FuelName(__instance.m_fuelItem);
            // Leaves the game in charge when the station has no fuel item, has no room for one
            // more unit, or the player already carries the fuel.
            if (name == null || !SupplyAction.SmelterFuelRoom(__instance) || SupplyAction.Carries(player, name)) return true;
            SupplyAction.TryStart(player, new SmelterFuelSupply(__instance, name), __instance.transform.position, out bool added);
            __result = added;
            return false;
        }
        catch (Exception error) { Plugin.Debug($"Smelter fuel supply intercept failed: {error.GetType().Name}: {error.Message}"); return true; }
    }
}

[HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
static class CookingStationAddFuelSupplyPatch
{
    static bool Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        // Only the station's own fuel switch is intercepted, and this feature is gated by the
        // non-ore setting rather than the smelter fuel setting.
        if (item != null || !SupplyAction.InSwitch || sw != __instance.m_addFuelSwitch || user is not Player player || !SupplyAction.Active(player, Plugin.Settings.SmelterNonOreFromStorage)) return true;
        try
        {
            var name = SupplyAction.FuelName(__instance.m_fuelItem);
            if (name == null) return true;
            var target = new CookingStationFuelSupply(__instance, name);
            // Room is checked through the supply target's own CanReceive.
            if (!target.CanReceive() || SupplyAction.Carries(player, name)) return true;
            SupplyAction.TryStart(player, target, __instance.transform.position, out bool added);
            __result = added;
            return false;
        }
        catch (Exception error) { Plugin.Debug($"CookingStation fuel supply intercept failed: {error.GetType().Name}: {error.Message}"); return true; }
    }
}

[HarmonyPatch(typeof(Smelter), "OnAddOre")]
static class SmelterAddOreSupplyPatch
{
    static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        var settings = Plugin.Settings;
        // Passes true as the feature flag because the per-conversion settings are checked next,
        // through SuppliesAny.
        if (item != null || !SupplyAction.InSwitch || user is not Player player || !SupplyAction.Active(player, true)) return true;
        try
        {
            SupplyAction.Diagnose(__instance);
            if (!SupplyAction.SuppliesAny(__instance, settings) || SupplyTarget.View(__instance) == null)
                return true;
            // The carried check runs in its own scope, which is disposed before the room check and
            // the dispatch.
            using (MaterialLinkScope.Enter(null))
            {
                var carried = player.GetInventory();
                if (carried == null || SupplyAction.CarriesOre(__instance, carried)) return true;
            }
            if (!SupplyAction.SmelterOreRoom(__instance))
            {
                // With a full input queue, the game's full message is shown and the original
                // method is skipped with a false result.
                player.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }
            SupplyAction.TryStart(player, new SmelterOreSupply(__instance), __instance.transform.position, out bool added);
            __result = added;
            return false;
        }
        catch (Exception error) { Plugin.Debug($"Smelter input supply intercept failed: {error.GetType().Name}: {error.Message}"); return true; }
    }
}
