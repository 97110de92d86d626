/*
 * Harmony patches that connect the game's crafting, building, inventory counting, container RPC
 * and tooltip code to the linked-storage services. Requirement checks, displays and crafting open
 * a MaterialLinkScope in a prefix and dispose it in a postfix or finalizer. While that scope is
 * current, the count patches add linked container stock to the player's inventory. Crafting and
 * piece placement can be held back by PaymentAction while ContainerAccessService opens containers;
 * the cancel, GUI hide and shutdown patches end or reset that pending operation. Container open
 * requests and responses pass through ContainerAccessService, which decides whether the game's own
 * handling still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using CodeInstruction = HarmonyLib.CodeInstruction;

namespace LocalCraftFromStoragePrime;

/// <summary>
/// Swaps the piece's Instantiate call in PlacePiece for PaymentAction.InstantiatePiece, so a
/// running build payment is committed before the placed object is created.
/// </summary>
[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class CommitPlacementOutputPatch {
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => PaymentSeams.CommitPlacementOutput(instructions);
}

[HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
internal static class ManagedOpenResponsePatch {
  /// <summary>
  /// A Harmony prefix that returns false skips the original, so Reply decides whether the game's
  /// own open-response handling runs for this container.
  /// </summary>
  private static bool Prefix(Container __instance, long uid, bool granted) => ContainerAccessService.Reply(__instance, uid, granted);
}

/// <summary>
/// Both InvokeRPC overloads (the one with a target uid and the owner one) go through the same
/// check, so an open request is seen whichever overload sends it.
/// </summary>
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(long), typeof(string), typeof(object[]))]
internal static class ManagedOpenRequestPatch {
  private static bool Prefix(ZNetView __instance, string method) => ContainerAccessService.ManualRequest(__instance, method);
}

[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(string), typeof(object[]))]
internal static class ManagedOwnerOpenRequestPatch {
  private static bool Prefix(ZNetView __instance, string method) => ContainerAccessService.ManualRequest(__instance, method);
}

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerRegistryPatch {
  /// <summary>
  /// Registers every container as it wakes, giving the storage services a set of known containers
  /// to search.
  /// </summary>
  private static void Postfix(Container __instance) => ContainerRegistry.Register(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
internal static class RecipeRequirementPatch {
  /// <summary>
  /// The scope is kept in __state so the postfix and finalizer close the same scope that this
  /// prefix opened.
  /// </summary>
  private static void Prefix(Player __instance, Recipe piece, bool discover, ref MaterialLinkScope? __state) => __state = MaterialLinkContextFactory.EnterRecipe(__instance, piece, LinkMode.RequirementCheck, discover, "Recipe requirement check");
  private static void Postfix(MaterialLinkScope? __state) => __state?.Dispose();
  /// <summary>
  /// Harmony runs the finalizer even when the original throws and the postfix is skipped, so the
  /// scope still closes; returning the exception unchanged rethrows it.
  /// </summary>
  private static Exception? Finalizer(Exception? __exception, MaterialLinkScope? __state) { __state?.Dispose(); return __exception; }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
internal static class CraftActionPreflightPatch {
  private static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result) {
    // Only narrows a passing result; a failed check or a discovery check is left as the game
    // decided.
    if (!__result || discover) return;
    try {
      var context = MaterialLinkScope.Current;
      // Acts only inside the consumption scope that the crafting prefix opens for this same player
      // and recipe, and not when costs are off by cheat or by world key.
      if (context?.Mode != LinkMode.Consumption || context.Player != __instance || context.Recipe != recipe || __instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
      __result = PaymentPreflight.CanPay(context, recipe.m_resources, qualityLevel, amount);
    } catch (Exception exception) {
      // Any failure makes the check fail, so a preflight error blocks the craft rather than
      // letting it continue.
      __result = false;
      Plugin.Log.LogWarning($"Craft linked-storage preflight failed: {exception.GetType().Name}: {exception.Message}");
    }
  }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList), typeof(int), typeof(Player), typeof(bool), typeof(int))]
internal static class RecipeRequirementListDisplayPatch {
  /// <summary>
  /// When quality is not allowed, an empty scope is entered so the rows count the local inventory
  /// only.
  /// </summary>
  private static void Prefix(Player player, bool allowedQuality, ref MaterialLinkScope? __state) => __state = allowedQuality
    ? MaterialLinkContextFactory.EnterSelectedRecipe(player, LinkMode.RequirementDisplay, "Recipe requirement list display", recipeDisplayList: true)
    : MaterialLinkScope.Enter(null, false);
  private static void Postfix(MaterialLinkScope? __state) => __state?.Dispose();
  private static Exception? Finalizer(Exception? __exception, MaterialLinkScope? __state) { __state?.Dispose(); return __exception; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement), typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int))]
internal static class RecipeRequirementDisplayPatch {
  private static void Prefix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, ref RequirementQuantityRenderState __state) {
    try { __state = RequirementQuantityTooltip.Begin(elementRoot, req, player, quality, craftMultiplier); }
    catch (Exception exception) { Plugin.Debug($"Could not prepare material quantity: {exception.GetType().Name}: {exception.Message}"); }
    if (craft) {
      // The whole-list prefix already opened a scope for this player, so rows drawn within it
      // reuse that scope instead of nesting a new one.
      if (MaterialLinkScope.IsCurrentRecipeDisplayList(player)) return;
      __state.LinkScope = MaterialLinkContextFactory.EnterSelectedRecipe(player, LinkMode.RequirementDisplay, "Recipe requirement display", recipeDisplayList: false);
    } else { __state.LinkScope = MaterialLinkScope.Enter(null, false); }
  }

  private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, RequirementQuantityRenderState __state) {
    try {
      var context = MaterialLinkScope.Current;
      // Recolours only craft rows drawn inside a display scope for this player, for items the
      // context links and when crafting has a cost.
      if (!craft || context?.Mode != LinkMode.RequirementDisplay || context.Player != player || req?.m_resItem == null || !LinkedMaterialCounts.ContextAllowsItem(context, req.m_resItem.m_itemData.m_shared.m_name) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
      string name = req.m_resItem.m_itemData.m_shared.m_name;
      // For example, a requirement of 3 at this quality with a craft multiplier of 2 gives needed
      // = 6.
      int needed = req.GetAmount(quality) * craftMultiplier;
      if (needed <= 0) return;
      // For each quality, the local count is read inside an empty scope so the count postfix does
      // not add linked stock a second time. Linked stock is then added, capped at needed.
      int available = StorageRules.MaxQualityCount(req.m_resItem.m_itemData.m_shared.m_maxQuality, ingredientQuality => {
        int local;
        using (MaterialLinkScope.Enter(null, false)) local = player.GetInventory().CountItems(name, ingredientQuality);
        return StorageRules.SaturatingAdd(local, LinkedMaterialCounts.CountAvailable(context, name, ingredientQuality, true, needed));
      });
      var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
      // A short row blinks: sin(time·10) is positive for half of each ~0.63 s cycle, so the amount
      // turns red only during that half.
      if (amount != null) amount.color = available < needed && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
    }
    catch (Exception exception) { Plugin.Debug($"Could not refresh recipe requirement color: {exception.GetType().Name}: {exception.Message}"); }
    finally { __state.Finish(true); }
  }

  private static Exception? Finalizer(Exception? __exception, RequirementQuantityRenderState __state) { __state.Finish(false); return __exception; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting), typeof(Player))]
internal static class CraftingPatch {
  /// <summary>
  /// The consumption scope stays current while the original DoCrafting runs, so the requirement and
  /// count patches inside it see linked storage.
  /// </summary>
  private static bool Prefix(InventoryGui __instance, Player player, ref MaterialLinkScope? __state) {
    __state = MaterialLinkContextFactory.EnterCraftRecipe(player, LinkMode.Consumption, "Crafting");
    // False skips the original craft. PaymentAction.Craft returns false when local stock falls
    // short and a storage operation was either started or refused as busy.
    return PaymentAction.Craft(__instance, player);
  }
  /// <summary>
  /// Puts the DebitCraft gate on the path where HaveRequirements has passed, so containers are
  /// debited before the game takes resources.
  /// </summary>
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator) => PaymentSeams.Craft(instructions, generator);
  private static void Postfix(MaterialLinkScope? __state) => __state?.Dispose();
  private static Exception? Finalizer(Exception? __exception, MaterialLinkScope? __state) { __state?.Dispose(); return __exception; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
internal static class PendingCraftCancelPatch {
  /// <summary>
  /// Cancelling the craft also ends a pending craft storage operation.
  /// </summary>
  private static void Prefix() { if (ContainerAccessService.Current?.Kind == StorageOperationKind.Craft) ContainerAccessService.Finish("cancelled"); }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
internal static class PendingCraftRepeatPatch {
  /// <summary>
  /// While a craft storage operation is pending, pressing craft again does nothing.
  /// </summary>
  private static bool Prefix() => ContainerAccessService.Current is not { Kind: StorageOperationKind.Craft };
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), typeof(Container), typeof(int))]
internal static class InventoryGuiShowStoreButtonPatch {
  private static void Postfix(InventoryGui __instance) => DepositButton.RefreshVisibility(__instance);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
internal static class InventoryGuiCloseContainerStoreButtonPatch {
  private static void Postfix(InventoryGui __instance) => DepositButton.RefreshVisibility(__instance);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
internal static class InventoryGuiAwakePatch {
  private static void Postfix(InventoryGui __instance) {
    // A failure here is logged, and the inventory GUI still finishes waking without the Deposit
    // button.
    try { DepositButton.Create(__instance); } catch (Exception exception) { Plugin.Log.LogWarning($"Could not create the Deposit button: {exception.GetType().Name}: {exception.Message}"); }
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
internal static class InventoryCountPatch {
  internal static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result) {
    bool observed = false;
    try {
      var context = MaterialLinkScope.Current;
      // Adds linked stock only when the counted inventory is the scope's player inventory itself,
      // so container inventories keep their raw counts.
      if (context?.AllowsCounting == true && ReferenceEquals(__instance, context.PlayerInventory) && LinkedMaterialCounts.ContextAllowsItem(context, name)) {
        // The saturating add keeps the sum at int.MaxValue instead of wrapping when the local and
        // linked counts together overflow.
        __result = StorageRules.SaturatingAdd(__result, LinkedMaterialCounts.CountAvailable(context, name, quality, matchWorldLevel, int.MaxValue));
        observed = true;
      }
    } catch (Exception exception) { Plugin.Debug($"Could not count linked {name}: {exception.GetType().Name}: {exception.Message}"); }
    // Runs even after a failure; observed tells the capture whether linked stock went into this
    // result.
    RequirementQuantityCapture.Observe(__instance, name, quality, matchWorldLevel, __result, observed);
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
internal static class InventoryHaveItemPatch {
  private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result) {
    // Only turns a false result into true, and only for build requirement checks on the player's
    // own inventory.
    if (__result) return;
    try {
      var context = MaterialLinkScope.Current;
      // Quality -1 and a limit of 1 are passed, since a single linked item is enough to report
      // that the item is present.
      if (context?.IsActive == true && context.Mode == LinkMode.BuildRequirement && ReferenceEquals(__instance, context.PlayerInventory) && LinkedMaterialCounts.ContextAllowsItem(context, name))
        __result = LinkedMaterialCounts.CountAvailable(context, name, -1, matchWorldLevel, 1) > 0;
    } catch (Exception exception) { Plugin.Debug($"Could not find linked {name}: {exception.GetType().Name}: {exception.Message}"); }
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources), typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int))]
internal static class ConsumeResourcesPatch {
  /// <summary>
  /// False skips the game's consumption when the executing operation already debited these
  /// resources into escrow; otherwise the game consumes as usual.
  /// </summary>
  private static bool Prefix(Player __instance, Piece.Requirement[] requirements) => PaymentAction.Consume(__instance, requirements);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.ItemCheated), typeof(Piece.Requirement[]), typeof(int), typeof(bool))]
internal static class EscrowCheatedProvenancePatch {
  private static void Postfix(Inventory __instance, Piece.Requirement[] resources, ref bool __result) {
    var operation = PaymentAction.Executing;
    // During a debited operation on the same resource array, the result keeps the cheated flag
    // carried by the escrowed items.
    if (operation?.Debited == true && ReferenceEquals(__instance, operation.Player.GetInventory()) && resources == operation.Resources) __result |= operation.Cheated;
  }
}

[HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
internal static class StorageWorldExitPatch {
  /// <summary>
  /// Leaving the world drops any pending storage operation.
  /// </summary>
  private static void Prefix() => ContainerAccessService.Reset("world exit");
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
internal static class StorageDisconnectPatch {
  private static void Prefix() => ContainerAccessService.Reset("disconnect");
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.ShutdownWithoutSave))]
internal static class StorageSuspendPatch {
  private static void Prefix() => ContainerAccessService.Reset("disconnect");
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class StorageInventoryClosePatch {
  private static void Prefix() {
    // Closing the inventory cancels a manual open, and ends craft or deposit operations as
    // cancelled; other operation kinds are left running.
    ContainerAccessService.CancelManual();
    if (ContainerAccessService.Current?.Kind is StorageOperationKind.Craft or StorageOperationKind.Deposit) ContainerAccessService.Finish("cancelled");
  }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
internal static class RequirementQuantityRowsPatch {
  /// <summary>
  /// Quantity tooltip rows are prepared once the inventory GUI wakes; a failure only loses the
  /// tooltip.
  /// </summary>
  internal static void Postfix(InventoryGui __instance) { try { RequirementQuantityTooltip.Prepare(__instance); } catch (Exception exception) { Plugin.Debug($"Could not prepare quantity tooltip rows: {exception.GetType().Name}: {exception.Message}"); } }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HideRequirement), typeof(Transform))]
internal static class RequirementQuantityHiddenRowPatch {
  private static void Postfix(Transform elementRoot) => RequirementQuantityTooltip.Hide(elementRoot);
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart), typeof(GameObject))]
internal static class RequirementQuantityHoverPatch {
  internal static void Prefix(UITooltip __instance, ref GameObject go, ref RequirementQuantityHoverState __state) {
    // BeginHover can replace go by ref before the original tooltip code reads it; the returned
    // state holds what Restore undoes.
    try { __state = RequirementQuantityTooltip.BeginHover(__instance, ref go); }
    catch (Exception exception) { Plugin.Debug($"Could not show material quantity: {exception.GetType().Name}: {exception.Message}"); }
  }

  internal static void Postfix(UITooltip __instance, RequirementQuantityHoverState __state, GameObject ___m_tooltip) {
    // Restore puts back what BeginHover changed, and the tooltip is moved above the pointer only
    // when it was decorated.
    __state.Restore(__instance);
    if (__state.Decorated != null) RequirementQuantityTooltip.PlaceAbovePointer(___m_tooltip);
  }

  internal static Exception? Finalizer(UITooltip __instance, Exception? __exception, RequirementQuantityHoverState __state) {
    __state.Restore(__instance);
    // After a failure, the hover state is ended and cleared so a broken tooltip does not persist.
    if (__exception != null) { RequirementQuantityTooltip.EndHover(__instance); RequirementQuantityTooltip.ClearHovered(); }
    return __exception;
  }
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnPointerExit))]
internal static class RequirementQuantityExitPatch {
  internal static void Postfix(UITooltip __instance) => RequirementQuantityTooltip.EndHover(__instance);
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip), new Type[0])]
internal static class RequirementQuantityTooltipHiddenPatch {
  internal static void Postfix() => RequirementQuantityTooltip.ClearHovered();
}
