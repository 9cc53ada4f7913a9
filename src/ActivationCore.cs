/*
 * Tracks one activation from the current master: OnActivate stores a sorted roster copy, the point
 * epoch and the receive time, and clears acks. OnAck collects acks that name the same master and
 * id. Evaluate then checks capability, point, roster and ack completeness, killing the activation
 * on the first breach. A kill lasts until the next OnActivate or Clear, and the acked-member
 * queries answer only while Live.
 */
using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    // The activation bundle is one join: every roster member acks before it is on. A roster change,
    // a point boundary, a missing capability or an ack timeout kills it.
    internal sealed class ActivationCore
    {
        /// <summary>
        /// Measured from when the activation was received, not from any ack. For example, received
        /// at 1000 and evaluated at 16000 with 3/4 acked gives 15000 &gt;= 15000, so it is killed.
        /// </summary>
        internal const long AckTimeoutMs = 15000;
        private int _master = -1;
        private int _aid;
        private LifeEpoch _epoch;
        private readonly HashSet<int> _acks = new HashSet<int>();
        private bool _hasAckedPoint;
        private LifeEpoch _ackedPoint;
        private int[] _roster;
        private bool _killed;
        private string _killWhy;
        private long _receivedMs;
        internal int Aid { get { return _roster == null ? 0 : _aid; } }
        internal int RosterSize { get { return _roster == null ? 0 : _roster.Length; } }
        internal bool Live { get { return _roster != null && !_killed; } }
        internal LifeEpoch Epoch { get { return _epoch; } }

        internal bool BoundTo(LifeEpoch point) { return Live && _epoch.SameAs(point); }

        // Return true only for an activation sent by the current master. A new activation
        // replaces the roster and clears all acknowledgements.
        internal bool OnActivate(int sender, int currentMaster, int aid, int[] fighters, LifeEpoch point, long nowMs)
        {
            if (sender != currentMaster || fighters == null || fighters.Length == 0) return false;
            _master = sender;
            _aid = aid;
            _epoch = point;
            // Cloned and sorted so that ShouldAck and SameSet can compare element by element in
            // any input order, and later changes to the caller's array cannot alter the roster.
            _roster = (int[])fighters.Clone();
            Array.Sort(_roster);
            _acks.Clear();
            _killed = false;
            _killWhy = null;
            _receivedMs = nowMs;
            return true;
        }
        // Ack is idempotent per sender and must name the activation's master and id.
        internal bool OnAck(int sender, int master, int aid)
        {
            // The sender is not checked against the roster here. Evaluate counts only roster
            // members. A repeat ack from the same sender returns false.
            if (_roster == null || master != _master || aid != _aid) return false;
            return _acks.Add(sender);
        }
        internal void NoteSelfAck()
        {
            if (_roster == null) return;
            // The acked point survives a later OnActivate; only Clear resets it.
            _ackedPoint = _epoch;
            _hasAckedPoint = true;
        }
        internal bool AcceptsAt(LifeEpoch point) { return _hasAckedPoint && _ackedPoint.SameAs(point); }
        internal void OnRoomEvent(string why)
        {
            Kill(why);
        }

        internal bool ShouldAck(int[] fighters, Func<int, bool> cap3, LifeEpoch point)
        {
            // Only a read-only check. Unlike Evaluate it never kills, so a mismatch here leaves
            // the activation live.
            if (_roster == null || _killed || fighters == null || !point.SameAs(_epoch)) return false;
            int[] a = (int[])fighters.Clone();
            Array.Sort(a);
            if (a.Length != _roster.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != _roster[i] || !cap3(a[i])) return false;
            return true;
        }
        // Re-evaluate every time.
        internal bool Evaluate(int[] fighters, Func<int, bool> cap3, long nowMs, LifeEpoch point, out string why)
        {
            // This check runs before the roster check, so with no activation Kill does nothing,
            // but why still reports the missing capability.
            if (fighters != null) foreach (int fid in fighters) if (!cap3(fid))
            { Kill("cap-missing actor=" + ClaimLine.N(fid)); why = "cap-missing actor=" + ClaimLine.N(fid); return false; }
            if (_roster == null) { why = "no-activation"; return false; }
            if (_killed) { why = "killed:" + _killWhy; return false; }
            if (!point.SameAs(_epoch)) { Kill("point-boundary"); why = "killed:" + _killWhy; return false; }
            // Compared as sorted multisets. For example, [2,1] matches roster [1,2], but [1,1]
            // does not.
            if (fighters == null || !SameSet(fighters, _roster)) { Kill("roster-change"); why = "killed:" + _killWhy; return false; }

            int acked = 0;
            // Acks from senders outside the roster are stored but never counted.
            foreach (int fid in _roster) if (_acks.Contains(fid)) acked++;
            if (acked < _roster.Length)
            {
                if (nowMs - _receivedMs >= AckTimeoutMs) { Kill("ack-timeout"); why = "killed:" + _killWhy; return false; }
                why = "not-acked " + ClaimLine.N(acked) + "/" + ClaimLine.N(_roster.Length); return false;
            }
            why = "on a=" + ClaimLine.N(_aid) + " fighters=" + ClaimLine.N(_roster.Length);
            return true;
        }
        private static bool SameSet(int[] a, int[] sortedB)
        {
            int[] b = (int[])a.Clone();
            Array.Sort(b);
            if (b.Length != sortedB.Length) return false;
            for (int i = 0; i < b.Length; i++) if (b[i] != sortedB[i]) return false;
            return true;
        }
        // Present, acked team members, in a deterministic order.
        internal int[] AckedPresent(int[] present)
        {
            List<int> o = new List<int>();
            // Duplicates in present are collapsed, and the list is empty when not Live.
            if (Live && present != null) foreach (int fid in present) if (_acks.Contains(fid) && !o.Contains(fid)) o.Add(fid);
            o.Sort();
            return o.ToArray();
        }

        internal bool IsAcked(int actor) { return Live && _acks.Contains(actor); }
        /// <summary>
        /// The first kill reason is kept, and later kills do not overwrite it.
        /// </summary>
        private void Kill(string why) { if (_roster == null || _killed) return; _killed = true; _killWhy = why; }
        internal void Clear()
        {
            _master = -1; _aid = 0; _roster = null; _acks.Clear(); _killed = false; _killWhy = null;
            _epoch = default(LifeEpoch); _hasAckedPoint = false; _ackedPoint = default(LifeEpoch);
        }
    }
}
