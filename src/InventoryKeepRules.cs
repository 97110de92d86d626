/*
 * Holds pure keep rules for inventory rows and material amounts, plus the portal material floors
 * read from registered build pieces. TryRead totals the positive level-0 resource amounts of a
 * workbench and wooden portals, and of a stonecutter and stone portals when requested, per shared
 * item name. SendableAmount then keeps those floors out of what a stack may send.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalCraftFromStoragePrime
{
    /// <summary>Pure keep quantities and protected-position rules.</summary>
    internal static class InventoryKeepRules
    {
        internal const int MaxPortalMaterials = 100;
        internal const int MaxInventoryRows = 100;
        /// <summary>
        /// Clamps into 0..maximum; NormalizeCount(150, 100) is 100 and NormalizeCount(-3, 100) is
        /// 0.
        /// </summary>
        internal static int NormalizeCount(int value, int maximum) { return Math.Max(0, Math.Min(maximum, value)); }
        /// <summary>
        /// Row 0 is always kept; with height 4 and two extra rows, rows 0, 1 and 2 are kept and row
        /// 3 is not.
        /// </summary>
        internal static bool KeepsRow(int row, int height, int additionalRows) { return row == 0 || (row > 0 && row < height && row <= additionalRows); }
        /// <summary>
        /// Non-positive amounts or copies add nothing; the product is computed as long and the sum
        /// saturates at long.MaxValue. For example, 10 plus 5 times 3 is 25.
        /// </summary>
        internal static long AddCost(long current, int amount, int copies)
        {
            if (amount <= 0 || copies <= 0) return current;
            long product = (long)amount * copies;
            return current <= long.MaxValue - product ? current + product : long.MaxValue;
        }
        /// <summary>
        /// A negative floor counts as 0. With stack 20, total 30 and floor 25, only 5 may be sent;
        /// a total at or below the floor sends 0.
        /// </summary>
        internal static int SendableAmount(int stack, long usableTotal, long floor)
        {
            long usable = usableTotal > Math.Max(0L, floor) ? usableTotal - Math.Max(0L, floor) : 0L;
            return (int)Math.Min(Math.Max(0, stack), usable);
        }
    }

    /// <summary>Fresh Portal recipe additions by global item-shared token.</summary>
    internal static class PortalKeepRequirements
    {
        internal const string WorkbenchPrefab = "piece_workbench";
        internal const string PortalPrefab = "portal_wood";
        internal const string StonecutterPrefab = "piece_stonecutter";
        internal const string StonePortalPrefab = "portal_stone";

        /// <summary>
        /// On failure floors stays an empty dictionary and error names the failing piece.
        /// </summary>
        internal static bool TryRead(int portals, int stonePortals, out IReadOnlyDictionary<string, long> floors, out string error)
        {
            floors = new Dictionary<string, long>(StringComparer.Ordinal); error = null;
            portals = InventoryKeepRules.NormalizeCount(portals, InventoryKeepRules.MaxPortalMaterials);
            stonePortals = InventoryKeepRules.NormalizeCount(stonePortals, InventoryKeepRules.MaxPortalMaterials);
            // Returns true with no floors without touching the scene.
            if (portals == 0 && stonePortals == 0) return true;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { error = "Registered prefabs are unavailable."; return false; }
            Dictionary<string, long> required = new Dictionary<string, long>(StringComparer.Ordinal);
            // One workbench is always included once any portal is wanted; the stonecutter is added
            // once only for stone portals.
            if (!TryAddPiece(scene, WorkbenchPrefab, 1, required, out error)) return false;
            if (portals > 0 && !TryAddPiece(scene, PortalPrefab, portals, required, out error)) return false;
            if (stonePortals > 0 && (!TryAddPiece(scene, StonecutterPrefab, 1, required, out error) || !TryAddPiece(scene, StonePortalPrefab, stonePortals, required, out error))) return false;
            floors = required; return true;
        }

        /// <summary>
        /// Adds each positive requirement amount times copies to required under the resource's
        /// shared name.
        /// </summary>
        private static bool TryAddPiece(ZNetScene scene, string name, int copies, Dictionary<string, long> required, out string error)
        {
            error = null;
            try
            {
                global::UnityEngine.GameObject prefab = scene.GetPrefab(name);
                // The prefab's name must equal the requested one exactly.
                if (prefab == null || !string.Equals(prefab.name, name, StringComparison.Ordinal)) throw new InvalidOperationException("Exact registered prefab was not found.");
                Piece[] pieces = prefab.GetComponents<Piece>();
                // Exactly one Piece with a resource array is required, so ambiguous prefabs fail
                // instead of guessing.
                if (pieces.Length != 1 || pieces[0] == null || pieces[0].m_resources == null) throw new InvalidOperationException("Expected one root Piece with a requirement array.");
                foreach (Piece.Requirement requirement in pieces[0].m_resources)
                {
                    if (requirement == null) throw new InvalidOperationException("Null requirement record.");
                    // Amount at level 0; non-positive amounts are skipped, and only a positive
                    // requirement must have a resource key.
                    int amount = requirement.GetAmount(0);
                    if (amount <= 0) continue;
                    string key = requirement.m_resItem?.m_itemData?.m_shared?.m_name;
                    if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Positive requirement has no resource item key.");
                    // Pieces needing the same resource accumulate under one key, saturating
                    // instead of overflowing.
                    required.TryGetValue(key, out long current); required[key] = InventoryKeepRules.AddCost(current, amount, copies);
                }
                return true;
            }
            catch (Exception e) { error = name + ": " + e.GetType().Name + ": " + e.Message; return false; }
        }
    }
}
