namespace CompetitiveRounds
{
    // One projectile gun's send-side retirement state, per view.
    internal sealed class StreamSend
    {
        internal readonly int View;
        internal Kept Kept;            // the same object backing the retainer entry
        internal bool Retired;
        internal string RetiredWhy;

        internal StreamSend(int view, Kept kept) { View = view; Kept = kept; }

        // A v3 send may proceed only while the whole bundle is still live.
        internal bool V3 { get { return Kept != null && !Retired; } }

        // TRUE if a plain tick send is allowed.
        internal bool MaySendTick { get { return !Retired; } }

        // Life is the first v3 object of a view; if it was not sent the retained copy is dropped.
        internal bool AfterLife(PointRetainer ret, bool sent)
        {
            // Dropping the copy also makes V3 false, so no later v3 object is sent for this view.
            if (!sent && Kept != null) { ret.Drop(Kept); Kept = null; }
            return V3;
        }
        // A lost header retires the view.
        internal bool AfterHeader(PointRetainer ret, bool sent)
        {
            // Retiring also drops the retained copy; plain ticks then stop too, because
            // MaySendTick follows Retired.
            if (!sent) Retire(ret, "header-send-failed");
            return MaySendTick;
        }
        // Record what really left the socket.
        internal void AfterTick(int tick, bool blocked, bool sent)
        {
            // Only ticks that were actually sent, on a live stream, are recorded, so a replay
            // never claims unsent data.
            if (sent && Kept != null && !Retired) PointRetainer.Note(Kept, tick, blocked);
        }
        // Retire this view's v3 stream. Dropping its retained copy means a later replay
        // cannot serve it.
        internal void Retire(PointRetainer ret, string why)
        {
            // Repeated retires keep the first reason.
            if (Retired) return;
            Retired = true;
            RetiredWhy = why;
            if (Kept != null) { ret.Drop(Kept); Kept = null; }
        }
    }
}
