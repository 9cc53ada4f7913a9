using System.Collections.Generic;

namespace CompetitiveRounds
{
    // A receiver can observe a header before the matching bundle. This stores the
    // newest (view,stream) epoch until it is taken, dropping the oldest keys past Cap.
    internal sealed class EpochInbox
    {
        internal const int Cap = 256;
        private readonly Dictionary<long, LifeEpoch> _byKey = new Dictionary<long, LifeEpoch>();
        private readonly Queue<long> _order = new Queue<long>();

        internal void Note(int view, int stream, LifeEpoch e)
        {
            // Keys are shared with PoisonLedgerCore, so one (view,stream) pair maps to the same
            // key everywhere.
            long k = PoisonLedgerCore.Key(view, stream);
            // Overwriting an existing key keeps its original queue position, so the age is that of
            // its first note, not its latest.
            if (!_byKey.ContainsKey(k)) _order.Enqueue(k);
            _byKey[k] = e;
            while (_order.Count > Cap) _byKey.Remove(_order.Dequeue());
        }
        /// <summary>
        /// Taking removes the entry, so each epoch is served at most once.
        /// </summary>
        internal bool Take(int view, int stream, out LifeEpoch e)
        {
            long k = PoisonLedgerCore.Key(view, stream);
            if (!_byKey.TryGetValue(k, out e)) return false;
            // The key stays in the queue; a later dequeue removes a key that is already gone,
            // which does nothing.
            _byKey.Remove(k);
            return true;
        }
        internal int Count { get { return _byKey.Count; } }
        internal void Clear() { _byKey.Clear(); _order.Clear(); }
    }
}
