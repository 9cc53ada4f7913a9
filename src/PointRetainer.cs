using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    // One retained v3 source stream for an in-flight life, with the ticks sent on it and
    // the fighters that hold a copy.
    internal sealed class Kept
    {
        internal int View;
        internal int Stream;          // the source projectile view, also sent in the bundle
        internal LifeEpoch Life;
        internal object Payload;

        // Ticks sent on this stream, split by whether they were blocked.
        internal readonly List<int> Committed = new List<int>();
        internal readonly List<int> Blocked = new List<int>();
        // Who staged (or received a replay of) this copy.
        internal readonly HashSet<int> Holders = new HashSet<int>();
        internal int[] PresentAtStart;

        internal bool Closed;

        // How far the stream has been observed (highest tick it has been seen, +1).
        internal int Ticks
        {
            get
            {
                int m = 0;
                // Example: committed {0,3} and blocked {5} give Ticks = 6.
                foreach (int t in Committed) if (t + 1 > m) m = t + 1;
                foreach (int t in Blocked) if (t + 1 > m) m = t + 1;
                return m;
            }
        }
    }

    // The retained streams, grouped per view and per point/life.
    internal sealed class PointRetainer
    {
        // The count of retained streams for one live life is finite: Begin() refuses a
        // new stream once a life holds this many.
        internal const int MaxKeptPerLife = 256;

        // The live point, the life epoch, and the Kept copies of every retained stream on
        // the view, grouped so that a point reset replaces the whole entry.
        private sealed class ViewKept
        {
            internal LifeEpoch Point;
            internal LifeEpoch Life;
            internal readonly List<Kept> Streams = new List<Kept>();
        }
        private readonly Dictionary<int, ViewKept> _views = new Dictionary<int, ViewKept>();

        // Returns null when this life has already retained MaxKeptPerLife streams.
        internal Kept Begin(int view, int stream, LifeEpoch point, LifeEpoch life, int[] holders,
            int[] presentAtStart, object payload)
        {
            ViewKept vk;
            // A new point or life on the view discards all its earlier streams in one replacement.
            if (!_views.TryGetValue(view, out vk) || !vk.Point.SameAs(point) || !vk.Life.SameAs(life))
            { vk = new ViewKept { Point = point, Life = life }; _views[view] = vk; }
            // The cap counts streams within one life; a reset replaces the list and frees it
            // again.
            if (vk.Streams.Count >= MaxKeptPerLife) return null;
            Kept k = new Kept { View = view, Stream = stream, Life = life, Payload = payload,
                PresentAtStart = presentAtStart };
            if (holders != null) foreach (int h in holders) k.Holders.Add(h);
            vk.Streams.Add(k);
            return k;
        }
        /// <summary>
        /// A no-op for null or when the view's entry was already replaced.
        /// </summary>
        internal void Drop(Kept k) { ViewKept vk; if (k != null && _views.TryGetValue(k.View, out vk)) vk.Streams.Remove(k); }

        internal static void Note(Kept k, int tick, bool blocked)
        {
            // Ticks outside 0..1023 are not recorded.
            if (tick < 0 || tick >= PoisonLedgerCore.MaxTick) return;
            (blocked ? k.Blocked : k.Committed).Add(tick);
        }

        // The close set: the present fighters other than self that hold this stream,
        // sorted. Marks the stream closed.
        internal static int[] CloseTargets(Kept k, int[] presentNow, int self)
        {
            // The stream is marked closed even when the target list is empty.
            k.Closed = true;
            List<int> o = new List<int>();
            if (presentNow != null)
                foreach (int p in presentNow)
                    if (p != self && k.Holders.Contains(p) && !o.Contains(p)) o.Add(p);
            o.Sort();
            return o.ToArray();
        }

        // Replay only to a fighter that is not a holder and was not present when the
        // stream started; re-serving a holder would duplicate its copy.
        internal static bool ShouldReplay(Kept k, int actor)
        {
            if (k.Holders.Contains(actor)) return false;
            // A null start set means anyone who is not a holder is eligible.
            return k.PresentAtStart == null || System.Array.IndexOf(k.PresentAtStart, actor) < 0;
        }

        // Every retained stream on `view` that `actor` should now hold, marking it as a
        // holder so a later close covers it. On a failed send the caller calls Unmark.
        internal List<Kept> ReplayFor(int actor, int self, int view, LifeEpoch point, LifeEpoch currentLife)
        {
            List<Kept> o = new List<Kept>();
            ViewKept vk;
            if (actor == self || !_views.TryGetValue(view, out vk)) return o;
            // Entries from another point or life are never replayed.
            if (!vk.Point.SameAs(point) || !vk.Life.SameAs(currentLife)) return o;  // stale
            foreach (Kept k in vk.Streams)
                if (ShouldReplay(k, actor)) { k.Holders.Add(actor); o.Add(k); }
            return o;
        }
        internal static void Unmark(Kept k, int actor) { k.Holders.Remove(actor); }

        // Every view that has a retained entry.
        internal List<int> Views()
        {
            return new List<int>(_views.Keys);
        }

        // The number of retained streams currently on `view`.
        internal int CountFor(int view)
        {
            ViewKept vk;
            return _views.TryGetValue(view, out vk) ? vk.Streams.Count : 0;
        }

        internal void Clear() { _views.Clear(); }
    }
}
