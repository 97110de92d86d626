/*
 * Turns item facts into a sorted deposit list and round-trips it as tab-separated text. Build
 * classifies each fact with its optional override and sorts the rows by prefab. Write emits a '#'
 * provenance line, the column header and one row per item. Read takes that text back, skips blank
 * lines and leading '#' lines, and rejects malformed input with a FormatException. Clean strips
 * tabs and line breaks from the written fields so that each row splits into exactly six columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LocalCraftFromStoragePrime
{
    internal static class DepositList
    {
        /// <summary>
        /// Read compares the header line to this exact string, so any change here makes previously
        /// written lists unreadable.
        /// </summary>
        internal const string ColumnHeader = "prefab\tkey\tenglish_name\tcategory\tdecision\treason";

        internal static IReadOnlyList<DepositListRow> Build(
            IEnumerable<DepositItemFacts> facts,
            IReadOnlyDictionary<string, DepositOverride> overrides)
        {
            var rows = new List<DepositListRow>();
            foreach (var fact in facts)
            {
                // When the prefab has no override, pin keeps its default value and Classify
                // decides from the facts alone.
                overrides.TryGetValue(fact.Prefab, out var pin);
                var classification = DepositClassifier.Classify(fact, pin);
                rows.Add(new DepositListRow(
                    fact.Prefab,
                    fact.Key,
                    fact.EnglishName,
                    classification.Category,
                    classification.Decision,
                    classification.Reason));
            }

            rows.Sort((left, right) => string.CompareOrdinal(left.Prefab, right.Prefab));
            return rows;
        }

        internal static string Write(string provenance, IEnumerable<DepositListRow> rows)
        {
            var builder = new StringBuilder();
            builder.Append("# ").Append(Clean(provenance)).Append('\n');
            builder.Append(ColumnHeader).Append('\n');
            // The rows are sorted again by ordinal prefab order, so the output order does not
            // depend on how the caller ordered them.
            foreach (var row in rows.OrderBy(r => r.Prefab, StringComparer.Ordinal))
            {
                // Any decision other than Send is written as Keep.
                builder
                    .Append(Clean(row.Prefab)).Append('\t')
                    .Append(Clean(row.Key)).Append('\t')
                    .Append(Clean(row.EnglishName)).Append('\t')
                    .Append(Clean(row.Category)).Append('\t')
                    .Append(row.Decision == DepositDecision.Send ? "Send" : "Keep").Append('\t')
                    .Append(Clean(row.Reason)).Append('\n');
            }

            return builder.ToString();
        }

        internal static IReadOnlyList<DepositListRow> Read(string text)
        {
            var rows = new List<DepositListRow>();
            var headerSeen = false;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index];
                // '#' lines are skipped only before the header; after it they are parsed as data
                // rows.
                if (line.Length == 0 || (!headerSeen && line.StartsWith("#", StringComparison.Ordinal)))
                {
                    continue;
                }

                if (!headerSeen)
                {
                    if (line != ColumnHeader)
                    {
                        throw new FormatException($"Line {index + 1}: expected the deposit list column header.");
                    }

                    headerSeen = true;
                    continue;
                }

                var fields = line.Split('\t');
                // Clean removes tabs from each written field, so a written row such as
                // 'a\tb\tc\td\tSend\te' splits into exactly six fields.
                if (fields.Length != 6)
                {
                    throw new FormatException($"Line {index + 1}: expected 6 columns, found {fields.Length}.");
                }

                var decision = fields[4] switch
                {
                    "Send" => DepositDecision.Send,
                    "Keep" => DepositDecision.Keep,
                    _ => throw new FormatException($"Line {index + 1}: expected Send or Keep, found '{fields[4]}'.")
                };
                rows.Add(new DepositListRow(fields[0], fields[1], fields[2], fields[3], decision, fields[5]));
            }

            if (!headerSeen)
            {
                throw new FormatException("Missing the deposit list column header.");
            }

            return rows;
        }

        private static string Clean(string value)
        {
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
