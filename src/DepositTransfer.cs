/*
 * Moves one source item into a target only where the target already holds an unprotected stack
 * with the same shared name. Each loop pass rechecks the item, the allowance, the marker policy, a
 * free slot and the space there, and it stops at the first check that fails. The result
 * accumulates moved counts, so one result object can be passed through several calls.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    /// <summary>Destination-first item transfer. A send sink is empty and therefore is not a destination.</summary>
    internal static class DepositTransfer
    {
        internal static DepositTransferResult MoveIntoAvailableSpace(Inventory source, Inventory target, ItemDrop.ItemData item, bool useContainerMarkers, Action beforeMove = null, Action afterMutation = null, DepositTransferResult result = null, Func<ItemDrop.ItemData, int> allowance = null)
        {
            result = result ?? new DepositTransferResult();
            if (item?.m_shared == null) return result;
            // The loop ends when the item leaves the source, its stack empties, or any check
            // inside breaks out.
            while (source.ContainsItem(item) && item.m_stack > 0)
            {
                // The callback may change inventories, so every condition is checked again after
                // it.
                beforeMove?.Invoke();
                if (item.m_shared == null || !source.ContainsItem(item) || item.m_stack <= 0) break;
                // The allowance can only lower the limit; a negative allowance becomes 0 and stops
                // the loop.
                int limit = Math.Min(item.m_stack, Math.Max(0, allowance?.Invoke(item) ?? item.m_stack));
                if (limit == 0) break;
                // The marker is reread on each pass because the target can change between moves.
                ContainerMarkerPolicy policy = ContainerPolicyApi.ReadMarker(target, useContainerMarkers);
                if (!HasMatchingContents(target, item.m_shared.m_name, policy)) break;
                result.Matched = true;
                // The final false argument is passed to TrySlot as given; out space bounds the
                // amount moved.
                if (!ContainerItemPlacement.TrySlot(target, item, policy, out int x, out int y, out int space, false)) break;
                int amount = DepositRules.MoveAmount(limit, space);
                if (amount == 0) break;
                int before = item.m_stack;
                bool moved;
                try { moved = target.MoveItemToThis(source, item, amount, x, y); }
                catch { if (RecordMove(source, item, before, result) > 0) afterMutation?.Invoke(); RemoveEmptySourceReference(source, item); throw; }
                int recorded = RecordMove(source, item, before, result);
                if (recorded > 0) afterMutation?.Invoke();
                // Stopping when nothing was recorded keeps a failed move from looping forever.
                if (!moved || recorded == 0) break;
            }
            return result;
        }
        /// <summary>
        /// Only unprotected stacks count as a match, and a policy that forbids deposits matches
        /// nothing.
        /// </summary>
        internal static bool HasMatchingContents(Inventory target, string sharedName, ContainerMarkerPolicy policy)
        {
            if (!policy.CanDeposit) return false;
            foreach (ItemDrop.ItemData existing in target.GetAllItems())
                if (existing?.m_shared != null && !policy.IsProtectedPosition(existing.m_gridPos.x, existing.m_gridPos.y) && existing.m_shared.m_name == sharedName) return true;
            return false;
        }
        /// <summary>
        /// Adds this pass's moved count to the result without overflowing and returns it.
        /// </summary>
        private static int RecordMove(Inventory source, ItemDrop.ItemData item, int before, DepositTransferResult result)
        {
            int moved = DepositRules.CountMoved(before, source.ContainsItem(item), item.m_stack);
            if (moved > 0) result.Moved = StorageRules.SaturatingAdd(result.Moved, moved);
            return moved;
        }

        /// <summary>
        /// Removes a zero-size stack still listed in the source; a removal failure is only logged.
        /// </summary>
        internal static void RemoveEmptySourceReference(Inventory source, ItemDrop.ItemData item)
        {
            if (item == null || !source.ContainsItem(item) || item.m_stack > 0) return;
            try { source.RemoveItem(item); } catch (Exception e) { Plugin.Log.LogWarning("Could not remove an empty inventory stack: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// True when some listed item is still in the source with a positive stack and positive
        /// allowance.
        /// </summary>
        internal static bool HasRemaining(Inventory source, IReadOnlyList<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, int> allowance = null)
        {
            foreach (ItemDrop.ItemData item in items)
                if (item?.m_shared != null && source.ContainsItem(item) && item.m_stack > 0 && (allowance == null || allowance(item) > 0)) return true;
            return false;
        }
    }
}
