/*
 * When the hover HUD lists a build piece's requirements, turns a row's amount text and icon white
 * if storage, alone or together with carried items, covers that requirement. This overrides the
 * colour the game drew for a shortfall. Rows with no stock in storage are left as drawn, and
 * nothing changes while the display snapshot is unavailable.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LocalCraftFromStoragePrime;

internal static class BuildRequirementColors
{
    internal static void Refresh( Hud hud, MaterialLinkContext context )
    {
        if( context?.Mode != LinkMode.BuildDisplay ||
            context.Piece?.m_resources == null || context.PlayerInventory == null ||
            hud?.m_requirementItems == null )
            return;
        // Walks only the rows present in both the piece's requirement list and the HUD's row
        // array.
        int count = Math.Min( context.Piece.m_resources.Length, hud.m_requirementItems.Length );
        HammerMaterialSnapshot storage = context.DisplaySnapshot;
        if( !storage.Available )
            return;
        for( int index = 0; index < count; index++ )
        {
            Piece.Requirement requirement = context.Piece.m_resources[index];
            string name;
            if( !MaterialRequirements.TryGetRequirementName( requirement, out name ) )
                continue;
            int required = requirement.GetAmount( 0 );
            int storageAmount = storage.Count( name );
            if( required <= 0 || storageAmount <= 0 )
                continue;
            // Carried items are counted only when storage alone falls short. Example: required 5,
            // storage 3, carried 2 gives 5, so the row turns white.
            if( storageAmount < required )
            {
                int carried;
                // The carried count runs inside a MaterialLinkScope entered with a null context.
                using( MaterialLinkScope.Enter( null, false ) )
                    carried = context.PlayerInventory.CountItems( name, -1, true );
                if( StorageRules.SaturatingAdd( carried, storageAmount ) < required )
                    continue;
            }
            GameObject row = hud.m_requirementItems[index];
            // Rows are found by child name. A missing child or component just leaves that part
            // unpainted.
            TMP_Text text = row?.transform.Find( "res_amount" )?.GetComponent<TMP_Text>();
            Image icon = row?.transform.Find( "res_icon" )?.GetComponent<Image>();
            if( text != null )
                text.color = Color.white;
            if( icon != null )
            {
                // The icon is re-enabled as well as recoloured.
                icon.enabled = true;
                icon.color = Color.white;
            }
        }
    }
}
