/*
 * Decides whether one container may be used as storage for a player, returning false for the first
 * check that fails. Each rejection goes through Reject, which can trace it and passes the reason
 * string to the caller's onRejected callback.
 */
using System;

namespace LocalCraftFromStoragePrime
{
    internal static class ContainerEligibility
    {
        /// <summary>
        /// Checks run in this order: a valid network view with data, the container policy, the
        /// remote in-use flag, local in-use state, private access, ward access, and the
        /// "MUC_Ignore" flag on the object data. Any exception counts as a rejection. view stays
        /// set, possibly to null, even when false is returned.
        /// </summary>
        internal static bool Check(Player player, Container container, RuntimeSettings settings, out ZNetView view, Action<string> onRejected = null)
        {
            view = null;
            try
            {
                view = ContainerApi.GetView(container);
                if (view == null || !view.IsValid() || view.GetZDO() == null)
                {
                    return Reject("invalid network view", container, onRejected);
                }

                if (!ContainerPolicyApi.Allows(container, view, settings))
                {
                    return Reject("container type or origin excluded", container, onRejected);
                }

                // The in-use value in the shared data only counts when another peer owns the view.
                bool remoteInUse = !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
                if (remoteInUse) return Reject("remote use flag", container, onRejected);
                // A chest that is in use locally is still accepted when it is open in this
                // player's inventory screen, or when ContainerAccessService.OwnHold returns true
                // for it.
                if ((container.IsInUse() || remoteInUse)
                    && !ContainerApi.IsLocallyOpen(container)
                    && !ContainerAccessService.OwnHold(container))
                {
                    return Reject("in use", container, onRejected);
                }
                if (!ContainerApi.CanAccess(container, player.GetPlayerID()))
                {
                    return Reject("private access", container, onRejected);
                }
                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                {
                    return Reject("ward access", container, onRejected);
                }
                if (view.GetZDO().GetBool("MUC_Ignore", false))
                {
                    return Reject("MUC_Ignore", container, onRejected);
                }
                return true;
            }
            catch (Exception error)
            {
                Plugin.Debug("Skipped unavailable container '" + ContainerApi.SafeName(container) + "': " + error.GetType().Name + ": " + error.Message);
                return Reject("eligibility check failed", container, onRejected);
            }
        }

        private static bool Reject(string reason, Container container, Action<string> onRejected)
        {
            // Rejections are traced only while the current operation is a deposit.
            if (StorageTrace.Enabled && ContainerAccessService.Current?.Kind == StorageOperationKind.Deposit)
            {
                StorageTrace.Chest("eligibility-rejected", container, ContainerAccessService.Current.Id, reason);
            }
            onRejected?.Invoke(reason);
            return false;
        }
    }
}
