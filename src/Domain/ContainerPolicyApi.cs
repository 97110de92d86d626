/*
 * Decides whether a container passes the type policy by first checking that the given network view
 * really owns it, then passing prefab, creator, tombstone and setting data to ContainerTypePolicy.
 * Also finds the marker item in a container's inventory for ContainerMarkerPolicy.
 */
namespace LocalCraftFromStoragePrime
{
    internal static class ContainerPolicyApi
    {
        internal static bool Allows(Container container,ZNetView view,RuntimeSettings settings)
        {
            // The override wins; otherwise the container's own view is used, then the nearest view
            // in its parents.
            var root=container.m_rootObjectOverride!=null
                ?container.m_rootObjectOverride:container.GetComponent<ZNetView>()
                    ??container.GetComponentInParent<ZNetView>();
            // Scope holds only when the resolved root is this exact view and the container sits on
            // or under that view's transform.
            var hasRootScope=root!=null&&ReferenceEquals(root,view)&&
                (ReferenceEquals(container.transform,view.transform)||
                 container.transform.IsChildOf(view.transform));
            var piece=hasRootScope?view.GetComponent<Piece>():null;
            var prefabName=hasRootScope?Utils.GetPrefabName(view.gameObject):null;
            // Scope also needs the synced prefab hash to equal the stable hash of the object's
            // prefab name; a view whose stored prefab differs loses scope.
            hasRootScope=hasRootScope&&prefabName!=null&&
                view.GetZDO().GetPrefab()==prefabName.GetStableHashCode();
            // Creator is 0 when there is no in-scope piece.
            return ContainerTypePolicy.Allows(prefabName,
                piece!=null?piece.GetCreator():0L,hasRootScope,
                container.GetComponentInParent<TombStone>()!=null,
                settings.IncludedContainerTypes);
        }

        internal static ContainerMarkerPolicy ReadMarker(Inventory inventory,
            bool useMarkers=true)
        {
            var width=inventory.GetWidth();
            var height=inventory.GetHeight();
            // Invalid dimensions still resolve a policy, with no marker name and a zero stack.
            if(!ContainerMarkerPolicy.TryMarkerPosition(width,height,
                out var markerX,out var markerY))
            {
                Plugin.Debug("Skipped unavailable container inventory: "+
                    "invalid dimensions");
                return ContainerMarkerPolicy.Resolve(width,height,null,0,
                    useMarkers);
            }
            ItemDrop.ItemData marker=null;
            if(useMarkers)
            {
                // The first item with shared data at the marker cell is taken; with markers off no
                // scan runs, so the marker stays null.
                foreach(var candidate in inventory.GetAllItems())
                    if(candidate?.m_shared!=null&&
                        candidate.m_gridPos.x==markerX&&
                        candidate.m_gridPos.y==markerY){marker=candidate;break;}
            }
            return ContainerMarkerPolicy.Resolve(width,height,
                marker!=null?marker.m_dropPrefab?.name:null,
                marker?.m_stack??0,useMarkers);
        }
    }
}
