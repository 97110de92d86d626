namespace LocalCraftFromStoragePrime
{
    internal class OpenReplyTracker
    {
        internal int Replies { get; private set; }
        internal double Sent { get; private set; }
        internal long Owner { get; private set; }
        internal bool LiveAt(double now) { return Replies > 0 && now - Sent < 2; }
        internal bool CanForget(bool idle) { return idle && Replies == 0; }
        internal void Request(double now, long owner)
        {
            Replies++;
            Sent = now;
            Owner = owner;
        }
        internal void Reply() { if (Replies > 0) Replies--; }
    }
}
