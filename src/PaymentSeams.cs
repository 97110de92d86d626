/*
 * Builds material lists from requirements and routes crafting and piece placement through a
 * storage payment when local stock falls short. PaymentAction.Executing holds the operation that
 * is currently running inside the game's code. The gates that PaymentSeams inserts (DebitCraft,
 * CheckPlacement), the ConsumeResources skip and InstantiatePiece all consult it. While it is null
 * they let the game act normally. A payment debits containers into escrow first, so the game's own
 * consumption is skipped. For builds, the ledger commits just before the placed object is created;
 * until a commit, recorded debits can be restored in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CodeInstruction = HarmonyLib.CodeInstruction;

namespace LocalCraftFromStoragePrime;

internal static class MaterialRequirements {
  /// <summary>
  /// Keeps only requirements whose upgrader flag matches usesUpgrader and whose scaled amount is
  /// positive; quality -1 is stored for each material.
  /// </summary>
  internal static IReadOnlyList<MaterialAmount> CreateForOperation(Piece.Requirement[] requirements, bool usesUpgrader, int quality, int multiplier) {
    var result = new List<MaterialAmount>();
    foreach (var requirement in requirements) {
      if (requirement.m_resItem == null || requirement.m_upgraderResource != usesUpgrader) continue;
      int amount = GetPositiveAmount(requirement, quality, multiplier);
      if (amount > 0) result.Add(new MaterialAmount(requirement.m_resItem.m_itemData.m_shared.m_name, -1, amount));
    }
    return result;
  }

  internal static List<MaterialAmount>? CreateForPreflight(Piece.Requirement[] requirements, bool usesUpgrader, int qualityLevel, int itemQuality, int multiplier) {
    var result = new List<MaterialAmount>(requirements.Length);
    foreach (var requirement in requirements) {
      // The null-safe name lookup skips requirements with missing item data instead of throwing.
      if (!TryGetRequirementName(requirement, out string itemName) || requirement.m_upgraderResource != usesUpgrader) continue;
      int amount = GetPositiveAmount(requirement, qualityLevel, multiplier);
      if (amount > 0) result.Add(new MaterialAmount(itemName, itemQuality, amount));
    }
    return result;
  }

  private static int GetPositiveAmount(Piece.Requirement requirement, int quality, int multiplier) {
    // The product is taken in long: 2,000,000,000 × 2 clamps to int.MaxValue, and zero or negative
    // amounts become 0.
    long amount = (long)requirement.GetAmount(quality) * multiplier;
    return amount <= 0 ? 0 : (int)Math.Min(int.MaxValue, amount);
  }

  internal static bool TryGetRequirementName(Piece.Requirement? requirement, out string itemName) {
    itemName = requirement?.m_resItem?.m_itemData?.m_shared?.m_name ?? string.Empty;
    return itemName.Length > 0;
  }
}

internal static class PaymentAction {
  /// <summary>
  /// Non-null while an operation is running through the game's code; Craft and Build then let the
  /// original proceed instead of starting another operation.
  /// </summary>
  internal static PaymentOperation? Executing;
  internal const string BusyMessage = "Storage is busy. Try again.";

  internal static bool NeedsStorage(Player player, IReadOnlyList<MaterialAmount> required) {
    // The empty scope makes CountItems report local stock only, so any shortfall means storage is
    // needed.
    using var _ = MaterialLinkScope.Enter(null, false);
    return StorageRules.CalculateShortfalls(required, key => player.GetInventory().CountItems(key.Name, key.Quality)).Count > 0;
  }

  internal static bool Craft(InventoryGui gui, Player player) {
    if (Executing != null) return true;
    var context = MaterialLinkContextFactory.ForCraftRecipe(player, LinkMode.Consumption);
    if (context == null || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
    var operation = new CraftPaymentOperation(context, gui);
    // When the local inventory covers every material, the game crafts normally without touching
    // storage.
    if (!NeedsStorage(player, operation.Required)) return true;
    if (ContainerAccessService.Busy) player.Message(MessageHud.MessageType.Center, BusyMessage);
    else ContainerAccessService.Start(operation);
    // The original is skipped whether the operation started or the busy message was shown.
    return false;
  }

  internal static bool Build(Player player, Piece piece) {
    if (Executing != null) return true;
    var context = MaterialLinkContextFactory.ForPiece(player, piece, LinkMode.Placement);
    if (context == null || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
    var operation = new BuildPaymentOperation(context);
    if (!NeedsStorage(player, operation.Required)) return true;
    // Starts an operation only for the placement currently being checked for this player and
    // piece; otherwise placement is blocked without starting one.
    if (PlacementActionScope.Current?.Player != player || PlacementActionScope.Current.CheckedPiece != piece) return false;
    if (ContainerAccessService.Busy) player.Message(MessageHud.MessageType.Center, BusyMessage);
    else ContainerAccessService.Start(operation);
    return false;
  }

  /// <summary>
  /// With no operation, the gate passes; otherwise the craft continues only if the debit succeeds.
  /// </summary>
  internal static bool DebitCraft() => Executing == null || Executing.Debit();
  internal static bool CheckPlacement(Player player, Piece piece) => Executing is BuildPaymentOperation operation ? operation.CheckPlacement(player, piece) : Build(player, piece);

  internal static bool Consume(Player player, Piece.Requirement[] requirements) {
    var operation = Executing;
    // Matches by array reference, so only the consumption of this operation's own requirement
    // array is intercepted.
    if (operation == null || operation.Player != player || operation.Resources != requirements) return true;
    // Consuming an operation's resources before its debit is treated as an error.
    if (!operation.Debited) throw new InvalidOperationException("Output reached consumption without escrow.");
    operation.Consumed = true;
    return false;
  }

  internal static GameObject InstantiatePiece(GameObject original, Vector3 position, Quaternion rotation) {
    // A running build payment wraps the creation so its payment commits first; otherwise this is
    // the plain Instantiate.
    return Executing is BuildPaymentOperation operation
      ? operation.CreateIrreversibleOutput(() => UnityEngine.Object.Instantiate(original, position, rotation))
      : UnityEngine.Object.Instantiate(original, position, rotation);
  }
}

/// <summary>
/// Keeps debits in order until commit; Commit clears them, so a later Compensate restores nothing.
/// </summary>
internal sealed class PaymentLedger<T> {
  private readonly List<(T Source, int Amount)> _debits = new();
  internal bool Committed { get; private set; }
  internal void Record(T source, int amount) {
    if (Committed) throw new InvalidOperationException("Payment already committed.");
    // Zero and negative amounts are not recorded.
    if (amount > 0) _debits.Add((source, amount));
  }
  internal void Commit() { Committed = true; _debits.Clear(); }
  internal string Describe(Func<T, int, string> describe) => string.Join(", ", _debits.ConvertAll(d => describe(d.Source, d.Amount)));
  /// <summary>
  /// The ledger commits before createOutput runs, so once output creation begins the debits can no
  /// longer be restored.
  /// </summary>
  internal TOutput CommitBefore<TOutput>(Func<TOutput> createOutput) { Commit(); return createOutput(); }
  internal void Compensate(Action<T, int> restore) {
    // Restores in reverse order: debits A:5 then B:3 are restored as B:3 and then A:5, each
    // removed after its restore.
    if (!Committed) while (_debits.Count > 0) { var d = _debits[^1]; restore(d.Source, d.Amount); _debits.RemoveAt(_debits.Count - 1); }
  }
}

internal static class PaymentMessages {
  /// <summary>
  /// Completed, cancelled and quiet rejections show nothing; any category not listed gets the
  /// generic unavailable message.
  /// </summary>
  internal static string? For(StorageFinishReason reason) => reason.Category switch {
    StorageFinishCategory.Completed or StorageFinishCategory.Cancelled or StorageFinishCategory.QuietRejection => null,
    StorageFinishCategory.InsufficientStock => "Not enough materials in nearby containers.",
    StorageFinishCategory.Timeout => "Storage did not respond. Try again.",
    _ => "Storage is currently unavailable."
  };
}

/// <summary>The transpilers that put the storage payment into the game's craft and placement paths.</summary>
internal static class PaymentSeams {
  internal static IEnumerable<CodeInstruction> Craft(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
    var code = new List<CodeInstruction>(instructions);
    var check = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
    // Exactly one HaveRequirements call must exist. DebitCraft's result is the gate, and failing
    // it simply returns from DoCrafting.
    InsertOnPassedPath(code, generator, Single(code, i => i.Calls(check), "InventoryGui.DoCrafting: Player.HaveRequirements call"), "InventoryGui.DoCrafting",
      new[] { new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PaymentAction), nameof(PaymentAction.DebitCraft))) });
    return code;
  }

  internal static IEnumerable<CodeInstruction> Build(IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
    var code = new List<CodeInstruction>(instructions);
    var status = AccessTools.Field(typeof(Player), nameof(Player.m_placementStatus));
    // The first load of m_placementStatus anchors the branch search.
    int load = code.FindIndex(i => i.LoadsField(status));
    if (load < 0) throw new InvalidOperationException("Player.TryPlacePiece: m_placementStatus check not found.");
    // The gate pushes this and the first argument for CheckPlacement; on failure, 0 is pushed and
    // returned, so the patched method returns false.
    InsertOnPassedPath(code, generator, load, "Player.TryPlacePiece",
      new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PaymentAction), nameof(PaymentAction.CheckPlacement))) },
      new CodeInstruction(OpCodes.Ldc_I4_0));
    return code;
  }

  internal static IEnumerable<CodeInstruction> CommitPlacementOutput(IEnumerable<CodeInstruction> instructions) {
    var code = new List<CodeInstruction>(instructions);
    int call = Single(code, i => i.opcode == OpCodes.Call && i.operand is System.Reflection.MethodInfo m && m.Name == nameof(UnityEngine.Object.Instantiate)
      && m.DeclaringType == typeof(UnityEngine.Object) && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject)
      && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Vector3), "Player.PlacePiece: Object.Instantiate<GameObject>(original, position, rotation) call");
    // InstantiatePiece takes the same three arguments and returns a GameObject, so the stack
    // around the call stays valid.
    code[call].operand = AccessTools.Method(typeof(PaymentAction), nameof(PaymentAction.InstantiatePiece));
    return code;
  }

  private static int Single(List<CodeInstruction> code, Predicate<CodeInstruction> match, string anchor) {
    int first = code.FindIndex(match);
    // Both zero matches and more than one match throw, and the message reports how many were
    // found.
    if (first < 0 || code.FindIndex(first + 1, match) >= 0) throw new InvalidOperationException($"{anchor}: expected exactly one, found {code.FindAll(match).Count}.");
    return first;
  }

  // At the target of the first conditional branch after `from` (where the passed path goes on):
  // `gate; brtrue go; onFail; ret; go:` with the target's labels and blocks on the gate's first instruction.
  private static void InsertOnPassedPath(List<CodeInstruction> code, ILGenerator generator, int from, string method, CodeInstruction[] gate, params CodeInstruction[] onFail) {
    // The first conditional branch after the anchor is taken to jump to the passed path; its label
    // marks where the gate goes.
    int branch = code.FindIndex(from + 1, i => i.opcode.FlowControl == FlowControl.Cond_Branch);
    if (branch < 0 || code[branch].operand is not Label passed) throw new InvalidOperationException($"{method}: no branch to the passed path.");
    int target = code.FindIndex(i => i.labels.Contains(passed));
    if (target < 0) throw new InvalidOperationException($"{method}: branch target not found.");
    var go = generator.DefineLabel();
    var inserted = new List<CodeInstruction>(gate) { new CodeInstruction(OpCodes.Brtrue, go) };
    inserted.AddRange(onFail);
    inserted.Add(new CodeInstruction(OpCodes.Ret));
    // Jumps and exception blocks that entered the target now enter the gate, so every route onto
    // the passed path runs it.
    code[target].MoveLabelsTo(inserted[0]);
    code[target].MoveBlocksTo(inserted[0]);
    // The original target carries go, so a passing gate continues exactly where the game's path
    // resumed.
    code[target].labels.Add(go);
    code.InsertRange(target, inserted);
  }
}
