/*
 * Returns an item into a target container by wrapping it in a temporary inventory and moving it in
 * capacity-limited steps at slots chosen by the shared item placement.
 */
using System;
namespace LocalCraftFromStoragePrime
{
    internal static class ContainerRefundPlacement
    {
        internal static void Restore(Inventory target,ItemDrop.ItemData item,
            RuntimeSettings settings)
        {
            if(item?.m_shared==null||item.m_stack<=0)return;
            var source=new Inventory(true);
            source.GetAllItems().Add(item);
            // One move handles a safe portion, then a fresh snapshot continues.
            while(item.m_stack>0)
            {
                // The policy is reread on each pass because the previous move changed the target.
                var policy=ContainerPolicyApi.ReadMarker(target,
                    settings.UseContainerMarkers);
                if(!TrySlot(target,item,policy,out var x,out var y,
                    out var capacity,true))return;
                var before=item.m_stack;
                // The loop also stops when a move fails or leaves the stack unchanged, so it
                // cannot spin; any remainder stays on the item.
                if(!target.MoveItemToThis(source,item,Math.Min(before,capacity),
                    x,y)||item.m_stack>=before)return;
            }
        }
        internal static bool TrySlot(Inventory target,ItemDrop.ItemData item,
            ContainerMarkerPolicy policy,out int x,out int y,out int capacity,
            bool preserveCheated=false)
        {
            return ContainerItemPlacement.TrySlot(target,item,policy,out x,
                out y,out capacity,preserveCheated);
        }
    }
}
