/*
 * Counts open requests awaiting replies, along with the time and owner of the latest. LiveAt
 * requires a pending reply and a send less than 2 apart from now, and Reply never lets the count
 * go below zero.
 */
namespace LocalCraftFromStoragePrime
{
    internal class OpenReplyTracker
    {
        internal int PendingReplies { get; private set; }
        internal double Sent { get; private set; }
        internal long Owner { get; private set; }
        internal bool LiveAt(double now) { return PendingReplies > 0 && now - Sent < 2; }
        internal bool CanForget(bool idle) { return idle && PendingReplies == 0; }
        internal void Request(double now, long owner)
        {
            PendingReplies++;
            Sent = now;
            Owner = owner;
        }
        internal void Reply() { if (PendingReplies > 0) PendingReplies--; }
    }
}
