/*
 * Immutable result pairing a DepositDecision with category and reason text, plus flags marking
 * unrecognized and overridden items, which default to false.
 */
namespace LocalCraftFromStoragePrime
{
    internal readonly struct DepositClassification
    {
        internal DepositClassification(
            DepositDecision decision, string category, string reason,
            bool unrecognized = false, bool overridden = false)
        {
            Decision = decision;
            Category = category;
            Reason = reason;
            Unrecognized = unrecognized;
            Overridden = overridden;
        }

        internal DepositDecision Decision { get; }

        internal string Category { get; }

        internal string Reason { get; }

        internal bool Unrecognized { get; }

        internal bool Overridden { get; }
    }
}
