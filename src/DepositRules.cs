/*
 * Pure rules for the deposit controls and for counting how many items a move transferred, with
 * negative inputs clamped to zero.
 */
using System;

namespace LocalCraftFromStoragePrime
{
    /// <summary>Pure state rules for deposit controls and movement accounting.</summary>
    internal static class DepositRules
    {
        internal static bool ShowButton(bool enabled, bool containerOpen) { return enabled && !containerOpen; }
        internal static bool CanActivate(bool present, bool running) { return present && !running; }
        /// <summary>
        /// If the stack left the source, the whole earlier stack counts: CountMoved(10, false, 0)
        /// is 10, while CountMoved(10, true, 4) is 6.
        /// </summary>
        internal static int CountMoved(int beforeStack, bool sourceContainsItem, int afterStack)
        {
            return sourceContainsItem ? Math.Max(0, beforeStack - afterStack) : Math.Max(0, beforeStack);
        }
        /// <summary>
        /// MoveAmount(5, 3) is 3; a negative space or stack yields 0.
        /// </summary>
        internal static int MoveAmount(int sourceStack, int destinationSpace)
        {
            return Math.Min(Math.Max(0, sourceStack), Math.Max(0, destinationSpace));
        }
    }
    internal sealed class DepositTransferResult { internal int Moved; internal bool Matched; internal bool Changed => Moved > 0; }
}
