/*
 * Reads and places items in container inventories under a marker policy.
 * ContainerItemPlacement.TrySlot finds where an item can be deposited: first a partial stack of
 * the same type, otherwise the first empty slot the policy allows. ContainerMaterialSource reads
 * one inventory's policy once when it is built, then counts, totals and picks withdrawable items,
 * subtracting the configured reserve.
 */
namespace LocalCraftFromStoragePrime
{
    internal static class ContainerItemPlacement
    {
        /// <summary>
        /// Outputs the chosen slot and how many more of the item it can take; on failure x and y
        /// stay -1 and capacity stays 0. Example: a same-type stack of 30 with a maximum of 50
        /// gives a capacity of 20.
        /// </summary>
        internal static bool TrySlot(
            Inventory target,
            ItemDrop.ItemData item,
            ContainerMarkerPolicy policy,
            out int x,
            out int y,
            out int capacity,
            bool preserveCheated = false)
        {
            x = y = -1;
            capacity = 0;
            bool validItem = policy.CanDeposit
                && item?.m_shared != null
                && item.m_stack > 0
                && item.m_shared.m_maxStackSize > 0;
            if (!validItem) return false;

            // Any stored item without shared data makes the whole placement fail. This pass runs
            // first so the next loop can read m_shared without null checks.
            foreach (ItemDrop.ItemData existing in target.GetAllItems())
            {
                if (existing?.m_shared == null) return false;
            }

            foreach (ItemDrop.ItemData existing in target.GetAllItems())
            {
                string prefab = existing.m_dropPrefab != null ? existing.m_dropPrefab.name : null;
                bool legalDestination = policy.CanCreateStack(prefab, existing.m_gridPos.x, existing.m_gridPos.y);
                // With preserveCheated set, only stacks whose cheated flag matches the item
                // qualify.
                bool preservedCheatState = !preserveCheated || item.m_cheated == existing.m_cheated;
                if (legalDestination && preservedCheatState && existing.IsSameType(item) && existing.m_stack < existing.m_shared.m_maxStackSize)
                {
                    x = existing.m_gridPos.x;
                    y = existing.m_gridPos.y;
                    capacity = existing.m_shared.m_maxStackSize - existing.m_stack;
                    return true;
                }
            }


            // Equipment types fill empty slots from the top row down, and everything else starts
            // at the bottom row. Example: with a height of 4, a non-equipment item scans rows 3,
            // 2, 1, 0.
            bool equipment = item.IsWeapon()
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
            bool topDown = equipment;
            for (int row = 0; row < target.GetHeight(); row++)
            {
                int slotY = topDown ? row : target.GetHeight() - 1 - row;
                for (int slotX = 0; slotX < target.GetWidth(); slotX++)
                {
                    if (target.GetItemAt(slotX, slotY) != null) continue;
                    string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                    if (!policy.CanCreateStack(prefab, slotX, slotY)) continue;
                    x = slotX;
                    y = slotY;
                    // An empty slot reports a full stack as its capacity, whatever the item's
                    // current stack size.
                    capacity = item.m_shared.m_maxStackSize;
                    return true;
                }
            }
            return false;
        }
    }

    internal readonly struct ContainerMaterialSource
    {
        private readonly Inventory _inventory;
        private readonly ContainerMarkerPolicy _policy;
        /// <summary>
        /// A null inventory skips the marker read, and Count and AddBuildTotals return early for
        /// it.
        /// </summary>
        internal ContainerMaterialSource(Inventory inventory, RuntimeSettings settings)
        {
            _inventory = inventory;
            if (inventory == null)
            {
                _policy = default;
                return;
            }
            long started = PerformanceDiagnostics.Timestamp();
            _policy = ContainerPolicyApi.ReadMarker(inventory, settings.UseContainerMarkers);
            PerformanceDiagnostics.OnMarkerRead(started);
        }
        internal Inventory Inventory { get { return _inventory; } }
        internal ContainerMarkerPolicy Policy { get { return _policy; } }

        /// <summary>
        /// Items at protected positions, or in a container whose policy forbids withdrawal, are
        /// never offered.
        /// </summary>
        internal bool Allows(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_stack > 0
                && Policy.CanWithdraw
                && !Policy.IsProtectedPosition(item.m_gridPos.x, item.m_gridPos.y);
        }

        /// <summary>
        /// A quality of -1 matches any quality, and matchWorldLevel excludes items below the
        /// current world level. The sum saturates instead of overflowing.
        /// </summary>
        internal int Count(string name, int quality = -1, bool matchWorldLevel = true)
        {
            if (!Policy.CanWithdraw || Inventory == null) return 0;
            int count = 0;
            bool instrument = PerformanceDiagnostics.Enabled;
            foreach (ItemDrop.ItemData item in Inventory.GetAllItems())
            {
                if (instrument) PerformanceDiagnostics.OnItemStackInspected();
                if (Matches(item, name, quality, matchWorldLevel))
                {
                    count = StorageRules.SaturatingAdd(count, item.m_stack);
                }
            }
            return count;
        }

        internal bool Matches(ItemDrop.ItemData item, string name, int quality = -1, bool matchWorldLevel = true)
        {
            return Allows(item) && item.m_shared != null && item.m_shared.m_name == name
                && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        internal int Reserve(string name, RuntimeSettings settings)
        {
            return Policy.EffectiveReserve(settings.ReserveFor(name));
        }

        /// <summary>
        /// The matching count minus the reserve for that name under this container's policy, as
        /// combined by StorageRules.AvailableAfterReserve.
        /// </summary>
        internal int Available(string name, RuntimeSettings settings, int quality = -1, bool matchWorldLevel = true)
        {
            return StorageRules.AvailableAfterReserve(Count(name, quality, matchWorldLevel), Reserve(name, settings));
        }
        /// <summary>
        /// Sums the allowed items at or above the world level by name, then passes the sums to
        /// totals together with a function giving each name's reserve. Policy is copied into a
        /// local because a lambda inside a struct cannot capture this.
        /// </summary>
        internal void AddBuildTotals(BuildMaterialTotals totals, RuntimeSettings settings)
        {
            if (!Policy.CanWithdraw || Inventory == null) return;
            var stock = new BuildMaterialTotals();
            foreach (ItemDrop.ItemData item in Inventory.GetAllItems())
            {
                if (item?.m_shared != null && Allows(item) && item.m_worldLevel >= Game.m_worldLevel)
                {
                    stock.Add(item.m_shared.m_name, item.m_stack);
                }
            }
            ContainerMarkerPolicy policy = Policy;
            totals.AddStorage(
                stock,
                name => policy.EffectiveReserve(settings.ReserveFor(name)));
        }

        /// <summary>
        /// Returns the inventory's own first matching stack, of any quality at the current world
        /// level, and only when something remains after the reserve.
        /// </summary>
        internal ItemDrop.ItemData Pick(string name, RuntimeSettings settings)
        {
            if (Available(name, settings) <= 0 || Inventory == null) return null;
            foreach (ItemDrop.ItemData item in Inventory.GetAllItems())
            {
                if (Matches(item, name) && item.m_stack > 0) return item;
            }
            return null;
        }
    }
}
