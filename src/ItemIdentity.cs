/*
 * Immutable set of prefab, normalized key and localized name that identifies one item.
 */
namespace LocalCraftFromStoragePrime
{
    internal readonly struct ItemIdentity
    {
        internal ItemIdentity(string prefab, string key, string localizedName)
        {
            Prefab = prefab;
            Key = key;
            LocalizedName = localizedName;
        }

        internal string Prefab { get; }
        internal string Key { get; }
        internal string LocalizedName { get; }

        /// <summary>
        /// Returns the same three values as a tuple.
        /// </summary>
        internal (string Prefab, string Key, string LocalizedName) CacheKey =>
            (Prefab, Key, LocalizedName);
    }
}
