/*
 * Builds deposit policy from built-in list rows, registered items and the player's AlwaysSend and
 * AlwaysKeep tokens, then answers Send or Keep per item identity. The constructor indexes every
 * alias under normalized tokens and compiles the token lists into name and category sets. Each
 * token is first matched against item aliases, then against category words, and is otherwise
 * reported as unknown. Decide resolves a decision from the list rows or from live item facts, then
 * lets AlwaysKeep override AlwaysSend and both override the resolved result. Complete results are
 * cached per identity, so later lists or facts never change a cached answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalCraftFromStoragePrime
{
    /// <summary>Pure compilation and evaluation of deposit list tokens.</summary>
    internal sealed class DepositPolicy
    {
        /// <summary>
        /// Exact prefab to row; ToDictionary throws if two rows share a prefab.
        /// </summary>
        private readonly Dictionary<string, DepositListRow> _prefabs;
        /// <summary>
        /// Normalized key to every row sharing it; rows whose key normalizes to empty are dropped.
        /// </summary>
        private readonly Dictionary<string, DepositListRow[]> _keys;
        /// <summary>
        /// Normalized alias token to every item that has it; more than one entry makes a token
        /// ambiguous.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _names = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Item to all of its normalized aliases, used to widen an identity's names during Resolve.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _itemNames = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Only complete results are stored here, so an identity with neither a row nor facts is
        /// resolved again on each call.
        /// </summary>
        private readonly Dictionary<(string prefab, string key, string localized), (DepositDecision Decision, string Reason)> _decisions = new Dictionary<(string prefab, string key, string localized), (DepositDecision Decision, string Reason)>();
        private readonly HashSet<string> _sendNames = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _keepNames = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _sendCategories = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _keepCategories = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Sorted tokens that matched neither an alias nor a category word; they still act as plain
        /// names.
        /// </summary>
        internal IReadOnlyList<string> UnknownTokens { get; }
        /// <summary>
        /// Tokens matching several items, formatted as "token (N items)".
        /// </summary>
        internal IReadOnlyList<string> MultipleMatches { get; }
        /// <summary>
        /// Tokens present in both lists; AlwaysKeep wins for these because Resolve checks keep
        /// first.
        /// </summary>
        internal IReadOnlyList<string> Conflicts { get; }

        internal DepositPolicy(IReadOnlyList<DepositListRow> rows, IEnumerable<string> alwaysSend, IEnumerable<string> alwaysKeep, IEnumerable<(ItemIdentity Identity, Func<DepositItemFacts> Facts)> registered = null)
        {
            _prefabs = rows.ToDictionary(r => r.Prefab, StringComparer.Ordinal);
            _keys = rows.GroupBy(r => DepositClassifier.Normalize(r.Key), StringComparer.Ordinal)
                .Where(g => g.Key.Length > 0).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            // Registered items must be aliased before compiling, or their names would be reported
            // as unknown tokens.
            foreach (DepositListRow row in rows) AddNames(row.Prefab, row.Prefab, row.Key, row.EnglishName);
            (ItemIdentity Identity, Func<DepositItemFacts> Facts)[] registeredItems = registered?.ToArray() ?? Array.Empty<(ItemIdentity, Func<DepositItemFacts>)>();
            // Items without a prefab are indexed under their key.
            foreach ((ItemIdentity identity, Func<DepositItemFacts> _) in registeredItems)
                AddNames(identity.Prefab ?? identity.Key, identity.Prefab, identity.Key, identity.LocalizedName);

            // Duplicates collapse after normalization, and tokens that normalize to empty are
            // ignored.
            HashSet<string> sendTokens = new HashSet<string>(alwaysSend.Select(DepositClassifier.Normalize).Where(t => t.Length > 0), StringComparer.Ordinal);
            HashSet<string> keepTokens = new HashSet<string>(alwaysKeep.Select(DepositClassifier.Normalize).Where(t => t.Length > 0), StringComparer.Ordinal);
            SortedSet<string> unknown = new SortedSet<string>(StringComparer.Ordinal), multiple = new SortedSet<string>(StringComparer.Ordinal);
            // Both lists share the unknown and multiple sets, so a token in both lists is reported
            // once.
            Compile(sendTokens, _sendNames, _sendCategories, unknown, multiple);
            Compile(keepTokens, _keepNames, _keepCategories, unknown, multiple);
            UnknownTokens = unknown.ToArray();
            MultipleMatches = multiple.ToArray();
            Conflicts = sendTokens.Intersect(keepTokens).OrderBy(t => t, StringComparer.Ordinal).ToArray();
            // Warms the cache for registered items after the token sets exist, so cached results
            // already include the overrides.
            foreach ((ItemIdentity identity, Func<DepositItemFacts> facts) in registeredItems) Decide(identity, false, facts);
        }

        /// <summary>
        /// Duplicates are removed ignoring case, keeping the first spelling; normalization happens
        /// later.
        /// </summary>
        internal static IReadOnlyCollection<string> ParseTokens(string text)
        {
            return CommaSeparatedTokens.Read(text).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal (DepositDecision Decision, string Reason) Decide(ItemIdentity id, bool protectedItem, Func<DepositItemFacts> liveFacts)
        {
            // Protection short-circuits without caching, so the same identity unprotected still
            // gets a real decision.
            if (protectedItem) return (DepositDecision.Keep, "Protected: equipped, kept inventory row or quest item");
            if (_decisions.TryGetValue(id.CacheKey, out (DepositDecision Decision, string Reason) cached)) return cached;
            (DepositDecision, string) result = Resolve(id, liveFacts, out bool complete);
            if (complete) _decisions[id.CacheKey] = result;
            return result;
        }

        private (DepositDecision Decision, string Reason) Resolve(ItemIdentity id, Func<DepositItemFacts> liveFacts, out bool complete)
        {
            DepositListRow[] rows = Array.Empty<DepositListRow>();
            // A prefab is matched only by its own row; the key lookup is used only when the prefab
            // is empty.
            if (!string.IsNullOrEmpty(id.Prefab)) { if (_prefabs.TryGetValue(id.Prefab, out DepositListRow row)) rows = new[] { row }; }
            else if (_keys.TryGetValue(DepositClassifier.Normalize(id.Key), out DepositListRow[] keyed)) rows = keyed;
            // Without rows or a facts callback, the default Keep is returned uncached so a later
            // call with facts can resolve it.
            complete = rows.Length > 0 || liveFacts != null;
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            // The identity's aliases plus those of every matched row, so a token naming any alias
            // of the item applies.
            AddIdentityNames(names, id.Prefab ?? id.Key);
            foreach (DepositListRow row in rows) AddIdentityNames(names, row.Prefab);
            foreach (string value in new[] { id.Prefab, id.Key, id.LocalizedName })
            {
                string text = DepositClassifier.Normalize(value);
                if (text.Length > 0) names.Add(text);
            }
            // Row categories feed the category overrides; for unlisted items the classified
            // category is added below.
            HashSet<string> categories = new HashSet<string>(rows.Select(r => r.Category), StringComparer.Ordinal);
            DepositDecision decision = DepositDecision.Keep;
            string reason = "No item facts available";
            if (rows.Length > 0)
            {
                // Rows sharing a key send only when all of them send; any Keep row makes the
                // result Keep.
                decision = rows.Any(r => r.Decision == DepositDecision.Keep) ? DepositDecision.Keep : DepositDecision.Send;
                reason = rows.Any(r => r.Decision != rows[0].Decision) ? "Shared key has conflicting built-in decisions" : rows[0].Reason;
            }
            else if (liveFacts != null)
            {
                // Facts are read only when no list row exists.
                DepositItemFacts facts = liveFacts();
                // Quest items return before the overrides, so AlwaysSend never moves them.
                if (facts.Quest) return (DepositDecision.Keep, "Protected: quest item");
                DepositClassification classification = DepositClassifier.ClassifyUnlisted(facts);
                categories.Add(classification.Category);
                decision = classification.Decision;
                reason = classification.Reason;
            }
            // Keep is checked first, so an item matched by both lists stays.
            if (_keepNames.Overlaps(names) || _keepCategories.Overlaps(categories)) return (DepositDecision.Keep, "AlwaysKeep");
            if (_sendNames.Overlaps(names) || _sendCategories.Overlaps(categories)) return (DepositDecision.Send, "AlwaysSend");
            return (decision, reason);
        }
        /// <summary>
        /// Records each non-empty normalized name as an alias of item and maps the name back to it.
        /// </summary>
        private void AddNames(string item, params string[] names)
        {
            if (!_itemNames.TryGetValue(item, out HashSet<string> aliases)) _itemNames[item] = aliases = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in names)
            {
                string token = DepositClassifier.Normalize(name);
                if (token.Length == 0) continue;
                aliases.Add(token);
                if (!_names.TryGetValue(token, out HashSet<string> entries)) _names[token] = entries = new HashSet<string>(StringComparer.Ordinal);
                entries.Add(item);
            }
        }

        /// <summary>
        /// Unknown items add nothing; names then come only from the identity's own fields.
        /// </summary>
        private void AddIdentityNames(HashSet<string> names, string item)
        {
            if (_itemNames.TryGetValue(item, out HashSet<string> aliases)) names.UnionWith(aliases);
        }

        private void Compile(IEnumerable<string> tokens, HashSet<string> names, HashSet<string> categories, SortedSet<string> unknown, SortedSet<string> multiple)
        {
            foreach (string token in tokens)
            {
                // A matched token goes into the name set even if ambiguous; ambiguity is only
                // reported.
                if (_names.TryGetValue(token, out HashSet<string> entries)) { names.Add(token); if (entries.Count > 1) multiple.Add(token + " (" + entries.Count + " items)"); }
                else if (DepositClassifier.CategoryWords.TryGetValue(token, out string category)) categories.Add(category);
                else { unknown.Add(token); names.Add(token); }
            }
        }
    }
}
