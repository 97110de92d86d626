/*
 * Collects the container calls that go through members held in PatchContracts: finding the network
 * view, loading and saving the inventory, access checks, whether the inventory screen shows a
 * given chest, and clearing the local in-use field. When a member is missing, most of these return
 * null or false, while Save throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal static class ContainerApi
    {
        /// <summary>
        /// When the stored field is missing or null, this falls back to a view on the container or
        /// one of its parents. The ReferenceEquals test means a destroyed but non-null view is
        /// still returned.
        /// </summary>
        internal static ZNetView GetView(Container container)
        {
            var view = PatchContracts.ContainerViewField?.GetValue(container) as ZNetView;
            if (!ReferenceEquals(view, null))
            {
                return view;
            }
            return container.GetComponent<ZNetView>() ?? container.GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// The finally block records whether the load ran, what it returned and whether an
        /// inventory came back, even when the load throws.
        /// </summary>
        internal static Inventory LoadInventory(Container container)
        {
            if (PatchContracts.LoadContainer == null)
            {
                return null;
            }
            long started = PerformanceDiagnostics.Timestamp();
            bool invoked = false;
            bool loaded = false;
            Inventory inventory = null;
            try
            {
                loaded = PatchContracts.LoadContainer.Invoke(container);
                invoked = true;
                inventory = container.GetInventory();
                return inventory;
            }
            finally
            {
                PerformanceDiagnostics.OnContainerLoad(
                    started,
                    invoked,
                    loaded,
                    inventory != null);
            }
        }
        internal static void Save(Container container)
        {
            ZNetView view = GetView(container);
            // Saving without ownership aborts the operation with "ownership lost", which
            // StorageFinishReason classes as Unavailable.
            if (view == null || !view.IsValid() || !view.IsOwner()) throw new StorageAbort("ownership lost");
            if (PatchContracts.SaveContainer == null) throw new MissingMethodException(typeof(Container).FullName, "Save");
            PatchContracts.SaveContainer.Invoke(container);
        }

        internal static bool CanAccess(Container container, long playerId)
        {
            // Access is denied when the check itself is unavailable.
            return PatchContracts.CheckAccess?.Invoke(container, playerId) ?? false;
        }

        internal static bool IsLocallyOpen(Container container)
        {
            return InventoryGui.instance != null && PatchContracts.OpenContainerField?.GetValue(InventoryGui.instance) == container;
        }

        internal static void ClearLocalUseFlag(Container chest)
        {
            PatchContracts.ContainerInUseField.SetValue(chest, false);
        }
        internal static string SafeName(Container container)
        {
            // Reading the name of a destroyed object can throw, so any failure gives the
            // placeholder text.
            try { return container == null ? "<unavailable container>" : container.name; }
            catch (Exception) { return "<unavailable container>"; }
        }
    }
}
