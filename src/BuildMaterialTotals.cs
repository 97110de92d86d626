/*
 * Per-item counts keyed by exact, case-sensitive item name. Additions pass through StorageRules,
 * so counts carried by the player and counts held in chests can be summed into one table.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime;

internal sealed class BuildMaterialTotals
{
    private readonly Dictionary<string,int> _items = new Dictionary<string,int>( StringComparer.Ordinal );

    internal int Count( string name )
    {
        int value;
        // A name never added counts as zero, so callers need no separate presence check.
        if( !_items.TryGetValue( name, out value ) )
            return 0;
        return value;
    }

    internal void Add( string name, int amount )
    {
        _items[name] = StorageRules.SaturatingAdd( Count( name ), amount );
    }

    /// <summary>
    /// Folds a chest's table into this one. Each entry's amount is first reduced by the reserve
    /// reported for that name, through StorageRules.AvailableAfterReserve.
    /// </summary>
    internal void AddStorage( BuildMaterialTotals chest, Func<string,int> reserveFor )
    {
        foreach( KeyValuePair<string,int> entry in chest._items )
            Add( entry.Key, StorageRules.AvailableAfterReserve( entry.Value, reserveFor( entry.Key ) ) );
    }
}
