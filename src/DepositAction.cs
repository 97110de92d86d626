/*
 * Starts a storage deposit from the open inventory screen when requested, unless another storage
 * operation is running, the feature is off, a container is open, or the player is dead or
 * teleporting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LocalCraftFromStoragePrime;

internal static class DepositAction {
    internal static bool IsRunning => ContainerAccessService.Current?.Kind == StorageOperationKind.Deposit;

    internal static void Run() {
        if (StorageTrace.Enabled) {
            StorageTrace.Event("send-click", $"busy={ContainerAccessService.Busy}");
        }
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        if (ContainerAccessService.Busy ||
            !Plugin.Settings.Enabled || !Plugin.Settings.DepositEnabled ||
            player == null || gui == null || !InventoryGui.IsVisible() ||
            gui.IsContainerOpen() || player.IsDead() || player.IsTeleporting()) {
            return;
        }
        // Readiness is refreshed first; a blocked state only refreshes the button instead of
        // starting.
        StorageReadinessMonitor.Tick(true);
        if (StorageReadinessMonitor.Blocked) {
            StorageTrace.Event(
                "send-blocked",
                "known-pending-or-presentation-preview");
            DepositButton.RefreshOperationState();
            return;
        }
        ContainerAccessService.Start(new DepositOperation(player, gui));
        DepositButton.RefreshOperationState();
    }
}
