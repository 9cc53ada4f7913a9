using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    // At most one request in flight, settled only by the answer it asked for, or given up after a timeout.
    internal sealed class PcShardFlight
    {
        internal bool InFlight { get; private set; }
        internal float At { get; private set; }

        internal string PackId { get; private set; }
        internal string QuickId { get; private set; }
        internal string DupesOf { get; private set; }
        internal int Serial { get; private set; }
        internal string QuickKey { get; private set; }
        internal string QuickKeyFor { get; private set; }
        internal bool Keyed => QuickId != null || DupesOf != null;

        internal int Begin(float now, string packId, string quickId, string dupesOf = null)
        {
            Serial++;
            InFlight = true; At = now; PackId = packId; QuickId = quickId; DupesOf = dupesOf;
            return Serial;
        }

        // An answer is only for the call it was asked for. Late and repeated callbacks must not move the slot.
        internal bool IsCurrent(int serial) => InFlight && serial == Serial;

        /// <summary>
        /// False for a null check; otherwise the check runs at each call, so it can reflect state
        /// as of that call.
        /// </summary>
        internal static bool Admits(Func<bool> current) => current != null && current.Invoke();

        internal bool Settle(int serial, string code)
        {
            if (!IsCurrent(serial)) return false;
            // Keyed is read before the ids are cleared, since afterwards it would always be false
            // and the key would never be dropped.
            bool keyed = Keyed;
            InFlight = false; PackId = null; QuickId = null; DupesOf = null;
            // Only a keyed request can drop the reuse key, and only when the answer code does not
            // allow keeping it.
            if (keyed && !PcQuickShardRules.KeepKeyAfter(code)) { QuickKey = null; QuickKeyFor = null; }
            return true;
        }

        internal bool GiveUp(float now, float after, out bool quick)
        {
            quick = false;
            if (!InFlight || now - At <= after) return false;
            quick = Keyed;
            // Bumping Serial here makes the abandoned request's late answer fail IsCurrent, so it
            // cannot clear a newer request's slot or drop its key.
            Serial++;
            InFlight = false; PackId = null; QuickId = null; DupesOf = null;
            return true;
        }

        // Reused only while the set is unchanged and a key is held.
        internal string KeyFor(string set, Func<string> mint)
        {
            // A null or empty key is never reused; mint runs again. Changing the set also replaces
            // the key.
            if (QuickKeyFor != set || string.IsNullOrEmpty(QuickKey)) { QuickKey = mint(); QuickKeyFor = set; }
            return QuickKey;
        }

        /// <summary>
        /// Bumps Serial so that any answer or timeout for the old request fails IsCurrent and
        /// cannot touch the slot after the reset.
        /// </summary>
        internal void Reset()
        {
            Serial++;
            InFlight = false; At = 0f; PackId = null; QuickId = null; DupesOf = null;
            QuickKey = null; QuickKeyFor = null;
        }

        // Its answer settles the single in-flight slot as of now.
        internal bool SettleIgnoringSerial(bool quick, string code)
        {
            // No serial check and no InFlight check here, so this always clears the slot, even
            // when nothing is in flight.
            InFlight = false; PackId = null; QuickId = null; DupesOf = null;
            if (quick && !PcQuickShardRules.KeepKeyAfter(code)) { QuickKey = null; QuickKeyFor = null; }
            return true;
        }
    }

    // A write stamp: a stamp taken before a later write is no longer admitted.
    internal sealed class PcCacheFence
    {
        internal int Writes { get; private set; }
        internal int Stamp() => Writes;
        internal void Wrote() => Writes++;
        internal bool Admits(int stamp) => stamp == Writes;
    }

    // Removed print ids stay filtered until a read dispatched after their removal no longer needs them.
    internal sealed class PcShardTombstones
    {
        readonly Dictionary<string, int> gone = new Dictionary<string, int>(StringComparer.Ordinal);
        int dispatched;

        internal int Count => gone.Count;
        internal bool Contains(string printId) => printId != null && gone.ContainsKey(printId);
        internal int Dispatched() => ++dispatched;

        internal void Add(string printId)
        {
            // Marks the id with the last dispatched read number; re-adding an id moves its mark
            // forward. Null and empty ids are ignored.
            if (!string.IsNullOrEmpty(printId)) gone[printId] = dispatched;
        }

        internal int Reconcile(IEnumerable<string> heldPrintIds, int read)
        {
            // With no heldPrintIds nothing is cleared; ids only leave through a read that still
            // lists them or through Clear.
            if (heldPrintIds == null || gone.Count == 0) return 0;
            int cleared = 0;
            foreach (string id in heldPrintIds)
            {
                // Strictly greater: a read numbered 3 clears an id marked 2, but a read numbered 2
                // does not, since it was dispatched before the removal.
                if (id != null && gone.TryGetValue(id, out int mark) && read > mark)
                {
                    gone.Remove(id); cleared++;
                }
            }
            return cleared;
        }

        internal void Clear() => gone.Clear();
    }

    // Several callers asking for the one open read share its answer and add no read of their own.
    internal sealed class PcReadDemand
    {
        sealed class Waiter
        {
            internal readonly Action<bool, string> Callback;
            internal readonly int After;
            internal readonly int Gen;
            internal Waiter(Action<bool, string> callback, int after, int gen)
            { Callback = callback; After = after; Gen = gen; }
        }

        readonly List<Waiter> waiting = new List<Waiter>();
        int dispatched;
        bool open;
        int openAt;
        int openGen;
        string openFor;

        internal bool Open => open;
        internal int Waiting => waiting.Count;

        internal int Dispatched() => ++dispatched;

        // The latest caller names the open read.
        internal void Demand(string who, int gen, Action<bool, string> callback = null)
        {
            if (string.IsNullOrEmpty(who)) return;
            open = true;
            // A waiter stores the dispatch count at demand time, so only a read dispatched after
            // it, numbered higher, answers it.
            openAt = dispatched;
            openGen = gen;
            openFor = who;

            if (callback != null) waiting.Add(new Waiter(callback, dispatched, gen));
        }

        // Closes the open read. Returns who it was for when the landed read is of the same gen and
        // not past it; null otherwise, or when no read was open.
        internal string Landed(int read, int gen)
        {
            if (!open) return null;

            string who = openFor;
            // True when the landed read of this gen was dispatched no later than the demand, so it
            // predates the latest caller.
            bool historical = openGen == gen && !(read > openAt);
            Close();
            return historical ? who : null;
        }

        // Callbacks of this gen whose read has since landed. Others of this gen keep waiting;
        // those of another gen are dropped.
        internal List<Action<bool, string>> Answered(int read, int gen)
        {
            if (waiting.Count == 0) return null;
            List<Action<bool, string>> now = null;
            var keep = new List<Waiter>();
            foreach (Waiter w in waiting)
            {
                // Waiters of another gen are left out of keep and so are dropped without being
                // called.
                if (w.Gen != gen) continue;
                if (read > w.After)
                {
                    if (now == null) now = new List<Action<bool, string>>();
                    now.Add(w.Callback);
                }
                else keep.Add(w);
            }
            // The list is rebuilt after the loop because it cannot be changed while being
            // enumerated.
            waiting.Clear();
            waiting.AddRange(keep);

            return now;
        }

        internal void Clear()
        {
            Close();
            waiting.Clear();
        }

        void Close()
        {
            open = false;
            openAt = 0;
            openGen = 0;
            openFor = null;
        }
    }
}
