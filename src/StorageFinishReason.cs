/*
 * Pairs a finish detail string with a category. The implicit conversion lets code pass a plain
 * string where a reason is expected, and picks the category from a fixed list of known details.
 * Any other string, including null, falls into Unavailable.
 */
namespace LocalCraftFromStoragePrime
{
    internal readonly struct StorageFinishReason
    {
        internal StorageFinishReason(StorageFinishCategory category, string detail)
        {
            Category = category;
            Detail = detail;
        }

        internal StorageFinishCategory Category { get; }
        internal string Detail { get; }

        /// <summary>
        /// Only the detail is returned, so logging a reason prints the original string.
        /// </summary>
        public override string ToString() => Detail;

        /// <summary>
        /// Example: "stock changed" becomes InsufficientStock, while "ownership lost" and
        /// "scheduling gap" are not listed and become Unavailable.
        /// </summary>
        public static implicit operator StorageFinishReason(string detail)
        {
            StorageFinishCategory category;
            switch (detail)
            {
                case "completed":
                case "dispatched":
                    category = StorageFinishCategory.Completed;
                    break;
                case "cancelled":
                case "world exit":
                case "disconnect":
                case "manual open":
                case "manual open pending":
                case "plugin destroyed":
                case "settings changed":
                case "player unavailable":
                case "session changed":
                    category = StorageFinishCategory.Cancelled;
                    break;
                case "placement rejected":
                case "craft rejected":
                    category = StorageFinishCategory.QuietRejection;
                    break;
                case "insufficient stock":
                case "stock changed":
                    category = StorageFinishCategory.InsufficientStock;
                    break;
                case "acquisition timeout":
                case "operation timeout":
                    category = StorageFinishCategory.Timeout;
                    break;
                case "exception":
                    category = StorageFinishCategory.Error;
                    break;
                default:
                    category = StorageFinishCategory.Unavailable;
                    break;
            }
            return new StorageFinishReason(category, detail);
        }
    }
}
