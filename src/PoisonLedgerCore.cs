/*
 * Keeps per-stream records of poison ticks received from other clients and decides, per receiver
 * view, whether each tick lands now, waits, or is dropped. A view's boundary is the later of one
 * shared point boundary and that view's own Phoenix boundary. A revive latches that boundary as
 * the view's fence, and each stream's life epoch is classified against both. Headers and ticks
 * enter through OnHeader and OnTick, closing summaries through OnSummary, and held ticks land
 * through Fill via the ILedgerApplier. Break marks the ledger broken, which stops new records
 * until Clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    // Phoenix boundary. A life is compared to the frontier values of its receiver view. The
    // boundary is the larger of a Phoenix revive and the point boundary.
    internal struct LifeEpoch
    {
        internal bool Set;
        internal int Ts;
        internal static LifeEpoch At(int ts) { return new LifeEpoch { Set = true, Ts = ts }; }
        /// <summary>
        /// An unset epoch ignores Ts, so any two unset epochs compare equal and an unset one never
        /// equals a set one.
        /// </summary>
        internal bool SameAs(LifeEpoch o) { return Set == o.Set && (!Set || Ts == o.Ts); }
        public override string ToString() { return Set ? Ts.ToString(CultureInfo.InvariantCulture) : "none"; }
    }

    internal sealed class PoisonLedgerCore
    {
        internal const int MaxTick = 1024;
        internal const int HeldCeilingPerView = 1024;

        // Every frontier belongs to one receiver view. One shared life cannot fence several players.
        internal sealed class ViewLife { internal bool HasPhoenix; internal int Phoenix; internal int FenceState; internal int Fence; }
        /// <summary>
        /// FenceState per view: 0 means no revive seen, 1 means revived with no boundary known
        /// (FenceOf then yields an unset epoch), and 2 means latched at Fence.
        /// </summary>
        private readonly Dictionary<int, ViewLife> _lives = new Dictionary<int, ViewLife>();
        /// <summary>
        /// _pointAdopted marks a point taken through AdoptPoint that no local NotePointBoundary
        /// with the same timestamp has yet confirmed.
        /// </summary>
        private bool _hasPoint; private int _point; private bool _pointAdopted;
        /// <summary>
        /// Gives every record a creation number; Fill applies records in this order.
        /// </summary>
        private int _seq;

        /// <summary>
        /// Compares by signed difference, so in the default unchecked context timestamps still
        /// order across an int wrap: After(int.MinValue, int.MaxValue) is true because the
        /// difference wraps to 1.
        /// </summary>
        internal static bool After(int a, int b) { return a - b > 0; }

        private ViewLife Life(int view)
        {
            ViewLife l;
            if (!_lives.TryGetValue(view, out l)) { l = new ViewLife(); _lives[view] = l; }
            return l;
        }

        /// <summary>
        /// Yields the later of the two boundaries. For example, point 100 and Phoenix 150 give 150;
        /// with neither set it returns false and b is 0.
        /// </summary>
        internal bool BoundaryFor(int view, out int b)
        {
            ViewLife l;
            bool hasPhoenix = _lives.TryGetValue(view, out l) && l.HasPhoenix;
            if (_hasPoint && hasPhoenix) { b = After(l.Phoenix, _point) ? l.Phoenix : _point; return true; }
            if (_hasPoint) { b = _point; return true; }
            if (hasPhoenix) { b = l.Phoenix; return true; }
            b = 0; return false;
        }

        /// <summary>
        /// The point only moves forward. A repeat of the current timestamp keeps it but clears the
        /// adopted mark; an older timestamp is ignored.
        /// </summary>
        internal void NotePointBoundary(int ts)
        {
            if (_hasPoint && !After(ts, _point)) { if (ts == _point) _pointAdopted = false; return; }
            _point = ts; _hasPoint = true; _pointAdopted = false;
        }

        /// <summary>
        /// Like NotePointBoundary but marks the point adopted. A repeat of the same timestamp
        /// leaves the mark as it was.
        /// </summary>
        internal void AdoptPoint(int ts)
        {
            if (_hasPoint && !After(ts, _point)) return;
            _point = ts; _hasPoint = true; _pointAdopted = true;
        }

        internal LifeEpoch PointEpoch { get { return _hasPoint ? LifeEpoch.At(_point) : new LifeEpoch(); } }

        /// <summary>
        /// With no point every life is in point; otherwise the life must be set and at or after the
        /// point.
        /// </summary>
        internal bool InPoint(LifeEpoch s) { return !_hasPoint || (s.Set && (s.Ts == _point || After(s.Ts, _point))); }

        // An in-point life on an adopted point latches the receiver-view frontier before its
        // own rec is created.
        private void AdoptLife(int view, LifeEpoch s)
        {
            if (!_pointAdopted || !s.Set || !InPoint(s)) return;
            ViewLife l = Life(view);
            if (l.FenceState != 0) return;
            // A life later than the point becomes the view's Phoenix boundary, so BoundaryFor
            // returns s.Ts and Classify finds the fence latched at it.
            if (After(s.Ts, _point)) NotePhoenixBoundary(view, s.Ts);
            l.FenceState = 2; l.Fence = s.Ts;
        }

        internal void NotePhoenixBoundary(int view, int ts)
        {
            ViewLife l = Life(view);
            // The Phoenix boundary only moves forward.
            if (!l.HasPhoenix || After(ts, l.Phoenix)) { l.Phoenix = ts; l.HasPhoenix = true; }
        }

        /// <summary>
        /// True once the view has revived or adopted a life; e is unset for FenceState 1.
        /// </summary>
        internal bool FenceOf(int view, out LifeEpoch e)
        {
            e = default(LifeEpoch);
            ViewLife l;
            if (!_lives.TryGetValue(view, out l) || l.FenceState == 0) return false;
            e = l.FenceState == 2 ? LifeEpoch.At(l.Fence) : new LifeEpoch();
            return true;
        }

        /// <summary>
        /// Example with boundary 100 and the fence latched at 100: life 100 is Current, 120 is
        /// Next, 80 or unset is Stale. With no fence latched, 80 is Ending and 100 is Next.
        /// </summary>
        internal LifeClass Classify(int view, LifeEpoch s)
        {
            int b;
            if (!BoundaryFor(view, out b)) return LifeClass.Current;
            // Life adds an empty entry for a view seen for the first time.
            ViewLife l = Life(view);
            bool latched = l.FenceState == 2 && l.Fence == b;
            if (s.Set && s.Ts == b) return latched ? LifeClass.Current : LifeClass.Next;
            if (s.Set && After(s.Ts, b)) return LifeClass.Next;
            if (l.FenceState == 2 && (!s.Set || After(l.Fence, s.Ts))) return LifeClass.Stale;
            return LifeClass.Ending;
        }

        /// <summary>
        /// The uint cast keeps a negative stream from sign-extending into the view half: view 5,
        /// stream -1 gives (5 &lt;&lt; 32) | 0xFFFFFFFF.
        /// </summary>
        internal static long Key(int view, int stream) { return (long)view << 32 ^ (uint)stream; }

        // Records are keyed by (view, stream).
        internal sealed class Rec
        {
            internal int View, Stream, Seq;
            internal LifeEpoch Life;
            internal LifeClass Cls0; // classification at creation
            internal object Payload;
            internal int Filled, CatchUp, AfterSignal, PendingDropped, Duplicates, OutOfRange, Exceptions, SummaryMismatch;
            internal bool SummarySeen;
            internal string Retired;
            internal readonly HashSet<int> Committed = new HashSet<int>();
            internal readonly HashSet<int> Blocked = new HashSet<int>();
            internal readonly HashSet<int> Applied = new HashSet<int>();
            internal readonly SortedSet<int> Pending = new SortedSet<int>();
            /// <summary>
            /// A stream is finished once its summary has arrived and no tick waits.
            /// </summary>
            internal bool Terminal { get { return SummarySeen && Pending.Count == 0; } }
        }

        private readonly Dictionary<long, Rec> _recs = new Dictionary<long, Rec>();
        internal readonly List<Rec> RetiredLog = new List<Rec>();
        // Victim v3 admission accounting: expiry times of the open streams, capped per victim.
        internal const int MaxOpenV3StreamsPerVictim = 64;
        /// <summary>
        /// Holds the expiry time of each admitted stream until AdmitV3Stream prunes it.
        /// </summary>
        private readonly List<long> _openUntil = new List<long>();

        // Fail closed on detected record damage. Once broken, no new records are created;
        // Clear unbreaks the ledger.
        private bool _broken;
        internal bool Broken { get { return _broken; } }
        /// <summary>
        /// A false result or any exception from record breaks the ledger for that view.
        /// </summary>
        internal bool Fence(int view, Func<bool> record)
        {
            bool ok;
            try { ok = record(); } catch { ok = false; }
            if (!ok) Break(view);
            return ok;
        }

        internal Rec Find(int view, int stream)
        {
            Rec r;
            return _recs.TryGetValue(Key(view, stream), out r) ? r : null;
        }
        internal int Count { get { return _recs.Count; } }
        private int CountForView(int view)
        {
            int c = 0;
            foreach (Rec r in _recs.Values) if (r.View == view) c++;
            return c;
        }

        private void Retire(Rec r, string why)
        {
            if (r.Retired != null) return;
            r.Retired = why;
            // Pending ticks count as dropped for these three reasons; for room-exit they are not
            // counted.
            if (why == "revive" || why == "stale-verdict" || why == "epoch-broken") r.PendingDropped += r.Pending.Count;
            _recs.Remove(Key(r.View, r.Stream));
            RetiredLog.Add(r);
        }

        private Rec Create(int view, int stream, LifeEpoch s, object payload)
        {
            // Refuses while broken or once the view holds 1024 records. AdoptLife runs before
            // Classify so that Cls0 sees the latched fence.
            if (_broken || CountForView(view) >= HeldCeilingPerView) return null;
            AdoptLife(view, s);
            Rec r = new Rec { View = view, Stream = stream, Life = s, Payload = payload, Seq = ++_seq };
            r.Cls0 = Classify(view, s);
            _recs[Key(view, stream)] = r;
            return r;
        }

        /// <summary>
        /// _broken stops Create for every view, while only records of this view are retired; a
        /// negative view retires all records.
        /// </summary>
        internal void Break(int view)
        {
            _broken = true;
            List<Rec> all = new List<Rec>();
            foreach (Rec r in _recs.Values) if (view < 0 || r.View == view) all.Add(r);
            foreach (Rec r in all) Retire(r, "epoch-broken");
        }

        // Protocol verdict entry points. An applier throw is counted as an exception on the rec.
        internal Rec OnHeader(int view, int stream, LifeEpoch s, bool blocked0, object payload, bool live, ILedgerApplier ap)
        {
            Rec r = Find(view, stream);
            // A repeat header counts as a duplicate and then goes through OnVerdict as tick 0,
            // where it is counted again if tick 0 was already seen.
            if (r == null) { r = Create(view, stream, s, payload); if (r == null) return null; }
            else r.Duplicates++;
            OnVerdict(r, 0, blocked0, live, ap);
            return r;
        }
        internal bool OnTick(int view, int stream, int tick, bool blocked, bool live, ILedgerApplier ap)
        {
            Rec r = Find(view, stream);
            if (r == null) return false;
            OnVerdict(r, tick, blocked, live, ap);
            return true;
        }
        private void OnVerdict(Rec r, int k, bool blocked, bool live, ILedgerApplier ap)
        {
            // Each tick is recorded only once, in Committed, Blocked or Applied; any repeat is
            // counted and ignored.
            if (k < 0 || k >= MaxTick) { r.OutOfRange++; return; }
            if (r.Committed.Contains(k) || r.Blocked.Contains(k) || r.Applied.Contains(k)) { r.Duplicates++; return; }
            if (blocked) { r.Blocked.Add(k); return; }
            r.Committed.Add(k);
            LifeClass c = Classify(r.View, r.Life);
            // An Ending life's tick is counted but still applied below when live.
            if (c == LifeClass.Ending) r.AfterSignal++;
            // The tick stays in Committed on the retired record.
            if (c == LifeClass.Stale) { Retire(r, "stale-verdict"); return; }
            if (c == LifeClass.Next) { r.Pending.Add(k); return; } // staged until the victim frontier arrives
            if (!live) { r.Pending.Add(k); return; }
            // Held ticks of Current records of the view land before this tick does.
            if (c == LifeClass.Current) Fill(r.View, true, ap);
            r.Applied.Add(k); // counted before the call: a throw still counts as applied
            try { ap.Regular(r, k); } catch { r.Exceptions++; }
        }

        // Summary committed ticks that the ledger has not seen are a catch-up, filled and counted apart.
        internal Rec OnSummary(int view, int stream, LifeEpoch s, int ticks, byte[] committed, byte[] blocked, object payload, bool live, ILedgerApplier ap)
        {
            Rec r = Find(view, stream);
            if (r == null) { r = Create(view, stream, s, payload); if (r == null) return null; }
            // A summary for another life leaves the record untouched apart from the counter.
            if (!r.Life.SameAs(s)) { r.SummaryMismatch++; return r; }
            r.SummarySeen = true;
            int n = ticks < 0 ? 0 : (ticks > MaxTick ? MaxTick : ticks);
            // Example: ticks 5, committed mask 0x17 (ticks 0, 1, 2, 4), blocked mask 0x08 (tick
            // 3), with 0 and 1 already applied. Ticks 2 and 4 become catch-up, pending, and tick 3
            // is blocked.
            for (int k = 0; k < n; k++)
            {
                bool c = Bit(committed, k), b = Bit(blocked, k);
                // A tick set in both masks, or in neither, is skipped.
                if (c == b) continue;
                if (r.Committed.Contains(k) || r.Blocked.Contains(k) || r.Applied.Contains(k)) continue;
                if (b) { r.Blocked.Add(k); continue; }
                r.Committed.Add(k);
                r.Pending.Add(k);
                r.CatchUp++;
            }
            // Catch-up ticks wait in Pending and land through Fill as corrective ticks only if the
            // life is Current.
            if (Classify(view, r.Life) == LifeClass.Stale) { Retire(r, "stale-verdict"); return r; }
            Fill(view, live, ap);
            return r;
        }

        internal static bool Bit(byte[] mask, int k)
        {
            // Bits go least significant first: tick 10 is bit 2 (value 4) of byte 1. A null or
            // short mask reads as false.
            return mask != null && k >= 0 && (k >> 3) < mask.Length && (mask[k >> 3] & (1 << (k & 7))) != 0;
        }
        internal static byte[] Mask(IEnumerable<int> ticks, int count)
        {
            // One bit per tick with count clamped to 0..1024, rounded up to whole bytes: count 5
            // gives 1 byte.
            byte[] b = new byte[(Math.Max(0, Math.Min(count, MaxTick)) + 7) / 8];
            foreach (int k in ticks) if (k >= 0 && (k >> 3) < b.Length) b[k >> 3] |= (byte)(1 << (k & 7));
            return b;
        }

        // Apply every current held tick of every rec in the selected receiver view, in rec Seq order.
        internal int Fill(int view, bool live, ILedgerApplier ap)
        {
            // Callers that are not live get 0, and the ticks stay pending.
            if (!live) return 0; // held ticks wait for resume
            List<Rec> ready = new List<Rec>();
            foreach (Rec r in _recs.Values)
                if (r.View == view && r.Pending.Count > 0 && Classify(view, r.Life) == LifeClass.Current) ready.Add(r);
            // Creation order keeps older streams landing first.
            ready.Sort(delegate(Rec a, Rec b) { return a.Seq.CompareTo(b.Seq); });
            int n = 0;
            // Pending is copied because it shrinks while it is walked. Applied is set before
            // Corrective, so a throw still counts as applied.
            foreach (Rec r in ready)
                foreach (int k in new List<int>(r.Pending))
                {
                    r.Pending.Remove(k);
                    r.Applied.Add(k);
                    r.Filled++;
                    n++;
                    try { ap.Corrective(r, k); } catch { r.Exceptions++; }
                }
            return n;
        }

        internal void OnRevive(int view)
        {
            ViewLife l = Life(view);
            int b;
            // With no boundary FenceState becomes 1. Classify then returns Current for every life,
            // so nothing is retired.
            if (BoundaryFor(view, out b)) { l.FenceState = 2; l.Fence = b; }
            else l.FenceState = 1;
            List<Rec> stale = new List<Rec>();
            foreach (Rec r in _recs.Values) if (r.View == view && Classify(view, r.Life) == LifeClass.Stale) stale.Add(r);
            foreach (Rec r in stale) Retire(r, "revive");
        }

        internal List<int> ViewsWithPending()
        {
            List<int> v = new List<int>();
            foreach (Rec r in _recs.Values) if (r.Pending.Count > 0 && !v.Contains(r.View)) v.Add(r.View);
            return v;
        }

        internal void Clear()
        {
            // room-exit does not count pending ticks as dropped.
            foreach (Rec r in new List<Rec>(_recs.Values)) Retire(r, "room-exit");
            _recs.Clear();
            _lives.Clear();
            _hasPoint = false; _point = 0; _pointAdopted = false; _broken = false;
            _openUntil.Clear();
        }

        // Per-victim v3 stream cap.
        internal bool AdmitV3Stream(long nowMs, long untilMs)
        {
            // Only expiries earlier than now are removed, and at most 64 unexpired entries are
            // held.
            _openUntil.RemoveAll(delegate(long u) { return u < nowMs; });
            if (_openUntil.Count >= MaxOpenV3StreamsPerVictim) return false;
            _openUntil.Add(untilMs);
            return true;
        }
    }
}
