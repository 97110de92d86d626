/*
 * Parses a tab-separated table of per-prefab Send or Keep decisions into a dictionary keyed by
 * exact prefab name. Read skips blank and comment lines, requires the column header before any
 * row, and throws a FormatException with a 1-based line number on the first malformed row. Nothing
 * partial is returned.
 */
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    /// <summary>The single authority for one prefab's explicit storage decision.</summary>
    internal sealed class DepositOverride
    {
        /// <summary>
        /// Matched exactly, including both tabs, against the untrimmed header line.
        /// </summary>
        internal const string ColumnHeader = "prefab\tdecision\treason";

        internal DepositOverride(
            string prefab, DepositDecision decision, string reason)
        {
            Prefab = prefab;
            Decision = decision;
            Reason = reason;
        }

        internal string Prefab { get; }

        internal DepositDecision Decision { get; }

        internal string Reason { get; }

        /// <summary>
        /// Reads the strict committed TSV. Blank lines, comments, and Windows line endings are tolerated.
        /// </summary>
        internal static IReadOnlyDictionary<string, DepositOverride> Read(string text)
        {
            // Ordinal keys make prefab lookup case-sensitive, so "Wood" and "wood" are different
            // entries.
            var overrides = new Dictionary<string, DepositOverride>(
                StringComparer.Ordinal);
            bool seenHeader = false;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                // A comment must start with "#" at the first character; an indented "#" line is
                // parsed as header or data.
                if (line.Trim().Length == 0 ||
                    line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (!seenHeader)
                {
                    if (line != ColumnHeader)
                        throw new FormatException(
                            $"Line {index + 1}: expected the overrides column header.");
                    seenHeader = true;
                    continue;
                }
                string[] fields = line.Split('\t');
                // Each row needs exactly three cells, so a tab inside the reason makes four and
                // fails.
                if (fields.Length != 3)
                    throw new FormatException(
                        $"Line {index + 1}: expected 3 columns, found {fields.Length}.");
                string prefab = fields[0].Trim();
                string reason = fields[2].Trim();
                if (prefab.Length == 0 || reason.Length == 0)
                    throw new FormatException(
                        $"Line {index + 1}: prefab and reason are required.");
                if (prefab.IndexOfAny(new[] { '*', '?' }) >= 0)
                    throw new FormatException(
                        $"Line {index + 1}: wildcards are not supported ('{prefab}').");
                // A repeated prefab is rejected rather than overwriting the earlier row.
                if (overrides.ContainsKey(prefab))
                    throw new FormatException(
                        $"Line {index + 1}: duplicate prefab '{prefab}'.");
                overrides[prefab] = new DepositOverride(
                    prefab,
                    ParseDecision(fields[1].Trim(), index),
                    reason);
            }
            // Text that is empty or holds only comments fails here.
            if (!seenHeader)
                throw new FormatException("Missing the overrides column header.");
            return overrides;
        }

        /// <summary>
        /// The match is case-sensitive on the enum names, so "send" throws; line is the zero-based
        /// index, reported plus one.
        /// </summary>
        static DepositDecision ParseDecision(string cell, int line)
        {
            switch (cell)
            {
                case nameof(DepositDecision.Send):
                    return DepositDecision.Send;
                case nameof(DepositDecision.Keep):
                    return DepositDecision.Keep;
                default:
                    throw new FormatException(
                        $"Line {line + 1}: expected Send or Keep, found '{cell}'.");
            }
        }
    }
}
