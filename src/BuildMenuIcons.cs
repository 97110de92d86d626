/*
 * Tints Hammer build-menu piece icons: white when carried items plus the eligible storage snapshot
 * cover a piece, translucent yellow otherwise. RefreshBuildAvailabilityIconColors reads the piece
 * buttons through reflection fields and fetches a snapshot from HammerMaterialReader.
 * CollectBuildIconEntries resolves stations, CalculateBuildIconColors applies CanBuild, and
 * PublishBuildIconColors writes the results. Two static fields carry state between calls: the
 * snapshot last painted, so an unchanged snapshot skips repainting, and whether the feature was on
 * last time. The second lets switching off run the game's own UpdateRequirements once. If a pass
 * throws, the icons it had gathered are reset to white.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace LocalCraftFromStoragePrime;

// Authoritative requirements plus Hammer context still own validity. Icon colour
// is only another projection of the eligible captured snapshot.
internal static class BuildMenuIcons
{
    /// <summary>
    /// Tint for pieces that fail CanBuild. Pieces that pass get plain white.
    /// </summary>
    private static readonly Color Unavailable = new Color( 1f, 1f, 0f, 0.75f );
    /// <summary>
    /// Snapshot object last painted. It is cleared when the feature is off or there is no local
    /// player, so the next enabled pass repaints.
    /// </summary>
    private static HammerMaterialSnapshot _lastSnapshot;
    /// <summary>
    /// The value of Enabled seen by the previous call that got past the early returns. It is used
    /// to detect the on-to-off transition.
    /// </summary>
    private static bool _wasEnabled;

    internal static bool Enabled
    {
        get { return Plugin.Settings.Enabled && Plugin.Settings.BuildingFromStorage; }
    }

    /// <summary>
    /// Passing force skips the hidden-UI check, the off-and-already-off shortcut, and the
    /// unchanged-snapshot shortcut.
    /// </summary>
    internal static void RefreshBuildAvailabilityIconColors( BuildUi ui, bool force = false )
    {
        // Hidden UI is skipped unless a refresh is forced.
        if( !force && !ui.gameObject.activeInHierarchy )
            return;
        bool enabled = Enabled;
        // Off now and off before means there is nothing left to restore.
        if( !force && !enabled && !_wasEnabled )
            return;
        // True only on the first call after Enabled goes from true to false.
        bool restoreVanilla = _wasEnabled && !enabled;
        _wasEnabled = enabled;
        if( !enabled )
            _lastSnapshot = null;

        List<BuildUiPieceButton> batchButtons = null;
        List<BuildUiPieceButton> fallbackButtons = null;
        BuildUiPieceButton special = null;
        long timing = 0;
        if( !enabled )
        {
            if( restoreVanilla )
            {
                List<BuildUiPieceButton> pieceButtons = PatchContracts.BuildPieceButtonsField?.GetValue( ui ) as List<BuildUiPieceButton>;
                if( pieceButtons == null )
                    return;
                BuildUiPieceButton vanillaSpecial = PatchContracts.BuildSpecialPieceButtonField?.GetValue( ui ) as BuildUiPieceButton;
                // The game recomputes each button's own requirement state, replacing the tints
                // left by the last enabled pass.
                foreach( BuildUiPieceButton button in pieceButtons )
                    button.UpdateRequirements();
                if( vanillaSpecial != null )
                    vanillaSpecial.UpdateRequirements();
            }
            return;
        }

        try
        {
            Player player = Player.m_localPlayer;
            if( player == null )
            {
                _lastSnapshot = null;
                return;
            }
            HammerMaterialSnapshot snapshot = HammerMaterialReader.GetOrRefresh( player, Plugin.Settings );
            // Compared by reference: the snapshot cache returns the same object until it expires
            // or is invalidated, so the same object means these colours are already showing.
            if( !force && object.ReferenceEquals( snapshot, _lastSnapshot ) )
                return;
            List<BuildUiPieceButton> pieceButtons = PatchContracts.BuildPieceButtonsField?.GetValue( ui ) as List<BuildUiPieceButton>;
            if( pieceButtons == null )
                return;
            // Captured before the copy below, so the catch block can still whiten icons if the
            // copy or anything after it throws.
            fallbackButtons = pieceButtons;
            special = PatchContracts.BuildSpecialPieceButtonField?.GetValue( ui ) as BuildUiPieceButton;
            timing = PerformanceDiagnostics.Timestamp();
            // Mark this pass current even when every icon resolves white.
            _lastSnapshot = snapshot;
            // Works on a copy so the special button joins the batch without altering the UI's own
            // list.
            batchButtons = new List<BuildUiPieceButton>( pieceButtons );
            if( special != null )
                batchButtons.Add( special );
            bool debug = Plugin.DebugLogging?.Value == true;
            long started = debug ? Stopwatch.GetTimestamp() : 0L;
            List<(Image image, Piece piece, CraftingStation station, bool hasOrigin)> pieces =
                CollectBuildIconEntries( batchButtons, player.transform.position );
            BuildMaterialTotals carried = ReadInventory( player.GetInventory() );
            Color[] colors = CalculateBuildIconColors( pieces, carried, snapshot );
            PublishBuildIconColors( pieces, colors );
            if( debug )
                Plugin.Debug( "Hammer batch: " + pieces.Count + " icons, snapshot available=" + snapshot.Available + ", " + PerformanceDiagnostics.ElapsedMs( started ).ToString( "0.00" ) + " ms." );
        }
        catch( Exception ex )
        {
            // batchButtons already includes the special button. If only the fallback list exists,
            // the special icon is whitened separately below.
            if( batchButtons != null || fallbackButtons != null )
                foreach( BuildUiPieceButton button in batchButtons ?? fallbackButtons )
                    if( PatchContracts.BuildPieceIconField?.GetValue( button ) is Image icon )
                        icon.color = Color.white;
            if( batchButtons == null && special != null && PatchContracts.BuildPieceIconField?.GetValue( special ) is Image specialIcon )
                specialIcon.color = Color.white;
            Plugin.Debug( "Could not refresh Hammer batch: " + ex.GetType().Name + ": " + ex.Message );
        }
        finally
        {
            // Runs for every pass that entered the try block, including early returns; timing is
            // still 0 when the pass returned before the timestamp was taken.
            PerformanceDiagnostics.OnBuildUi( false, timing );
        }
    }

    /// <summary>
    /// Skips buttons with no piece or no icon Image. Each entry records the piece, the in-range
    /// station (or null), and hasOrigin. hasOrigin is true when the piece needs no station or its
    /// station was found in range.
    /// </summary>
    private static List<(Image image, Piece piece, CraftingStation station, bool hasOrigin)> CollectBuildIconEntries(
        IReadOnlyList<BuildUiPieceButton> buttons, Vector3 playerPosition )
    {
        var stationResults = new Dictionary<string,CraftingStation>();
        var pieces = new List<(Image image, Piece piece, CraftingStation station, bool hasOrigin)>();
        foreach( BuildUiPieceButton button in buttons )
        {
            Piece piece = button.Piece;
            if( piece == null )
                continue;
            Image image = PatchContracts.BuildPieceIconField?.GetValue( button ) as Image;
            if( image == null )
                continue;
            CraftingStation station = null;
            if( piece.m_craftingStation != null )
            {
                string name = piece.m_craftingStation.m_name;
                // Station lookups are cached per station name for this call only, so
                // HaveBuildStationInRange runs once per distinct name.
                if( !stationResults.TryGetValue( name, out station ) )
                {
                    station = CraftingStation.HaveBuildStationInRange( name, playerPosition );
                    stationResults.Add( name, station );
                }
            }
            pieces.Add( (image, piece, station, piece.m_craftingStation == null || station != null) );
        }
        return pieces;
    }

    private static Color[] CalculateBuildIconColors(
        IReadOnlyList<(Image image, Piece piece, CraftingStation station, bool hasOrigin)> entries,
        BuildMaterialTotals carried, HammerMaterialSnapshot snapshot )
    {
        var colors = new Color[entries.Count];
        for( int index = 0; index < entries.Count; index++ )
        {
            (Image image, Piece piece, CraftingStation station, bool hasOrigin) entry = entries[index];
            colors[index] = CanBuild( entry.piece, entry.station, carried, snapshot, entry.hasOrigin ) ? Color.white : Unavailable;
        }
        return colors;
    }

    private static void PublishBuildIconColors(
        IReadOnlyList<(Image image, Piece piece, CraftingStation station, bool hasOrigin)> entries, Color[] colors )
    {
        for( int index = 0; index < entries.Count; index++ )
            entries[index].image.color = colors[index];
    }

    /// <summary>
    /// Sums carried stacks by shared item name. Items whose world level is below the current world
    /// level are left out.
    /// </summary>
    private static BuildMaterialTotals ReadInventory( Inventory inventory )
    {
        var totals = new BuildMaterialTotals();
        foreach( ItemDrop.ItemData item in inventory.GetAllItems() )
            if( item?.m_shared != null && item.m_worldLevel >= Game.m_worldLevel )
                totals.Add( item.m_shared.m_name, item.m_stack );
        return totals;
    }

    /// <summary>
    /// Checks run in order. A needed station missing (unless the NoWorkbench global key is set) or
    /// DLC not installed fails the piece. The piece's free-build key passes it outright. Otherwise
    /// every requirement must be covered by carried items plus storage.
    /// </summary>
    private static bool CanBuild( Piece piece, CraftingStation station, BuildMaterialTotals carried,
        HammerMaterialSnapshot storage, bool hasOrigin )
    {
        if( piece.m_craftingStation != null && station == null && !ZoneSystem.instance.GetGlobalKey( GlobalKeys.NoWorkbench ) )
            return false;
        if( piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled( piece.m_dlc ) )
            return false;
        if( ZoneSystem.instance.GetGlobalKey( piece.FreeBuildKey() ) )
            return true;
        // An unavailable snapshot counts nothing; carried materials still decide.
        if( !storage.Available )
            hasOrigin = false;
        foreach( Piece.Requirement requirement in piece.m_resources )
        {
            // Requirements with no item or a non-positive amount never block a piece.
            if( requirement.m_resItem == null || requirement.m_amount <= 0 )
                continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Storage counts only when the piece's station is in range or not needed.
            int storageAmount = hasOrigin ? storage.Count( name ) : 0;
            // Example: needs 10, carries 4, storage holds 7, so 11 meets 10 and the icon stays
            // white. With the station out of range, storage counts 0, 4 falls short, and the icon
            // turns yellow.
            if( StorageRules.SaturatingAdd( carried.Count( name ), storageAmount ) < requirement.m_amount )
                return false;
        }
        return true;
    }
}
