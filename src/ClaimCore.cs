using System;
using System.Collections.Generic;

namespace CompetitiveRounds
{
    internal sealed class ClaimFacts
    {
        internal int Sender, ClaimId, VictimView, ProjView, ProjOwner, PoisonChildren;
        internal long ProjInstance, NowMs;
        internal bool GateOn, SenderAcked, VictimFound, VictimIsMine, ProjFound, Live, VictimFenceKnown;
        internal string GateWhy;
        internal LifeEpoch ShooterEpoch, VictimEpoch;
    }

    // The claim protocol decision. Decide applies the gates in order over the supplied
    // ClaimFacts; the life fence compares the shooter and victim LifeEpoch fields.
    internal sealed class ClaimCore
    {
        internal const int ClaimsPerRollingSecond = 32;
        internal const long RollingWindowMs = 1000L;
        internal const int StartedCap = 16384;
        internal const int PairCap = 16384;
        internal static long PairKey(long projInstance, int victimView)
        {
            return (projInstance << 32) ^ (uint)victimView;
        }
        private int _nextClaimId;
        private bool _saturated;
        private int _claimStarts;
        private readonly Dictionary<int, Excess> _excess = new Dictionary<int, Excess>();
        private long _roomExcess;
        private bool _faultSaturated;
        internal readonly List<string> Lines = new List<string>();
        private readonly Dictionary<int, long> _hwSecond = new Dictionary<int, long>();
        internal static long SecondOf(long ms)
        {
            // Floor division, so negative times fall into the earlier second. For example, -1 and
            // -1000 map to second -1, and -1001 maps to -2. Plain division would put -1 into
            // second 0.
            return ms >= 0 ? ms / RollingWindowMs : (ms - (RollingWindowMs - 1)) / RollingWindowMs;
        }
        // The send rate counts send attempts, and the pair mark gives each
        // (projectile, victim) pair one send. Returns null to send.
        internal string ShooterArm(bool v3On, string offWhy, bool ownerAcked, bool victimFenceKnown,
            long projInstance, int victimView, long nowMs, out int claimId)
        {
            // The counter advances on every call, whether or not the claim is sent.
            claimId = ++_nextClaimId;
            if (!v3On) return "v3-off:" + (offWhy ?? "unknown");
            if (!ownerAcked) return "owner-not-acked";
            if (!victimFenceKnown) return "no-life";
            long key = PairKey(projInstance, victimView);
            // The pair is marked before the rate check, so a pair refused for rate is never sent
            // later; a retry returns pair-marked. The pair set is never pruned, and once it holds
            // 16384 pairs every new pair is refused until Clear.
            if (_sentPairs.Contains(key)) return "pair-marked";
            if (_sentPairs.Count >= PairCap) return "pair-cap";
            _sentPairs.Add(key);
            while (_sendTimes.Count > 0 && _sendTimes.Peek() <= nowMs - RollingWindowMs) _sendTimes.Dequeue();
            if (_sendTimes.Count >= ClaimsPerRollingSecond) return "rate";
            _sendTimes.Enqueue(nowMs);
            return null;
        }

        // Per-sender dedupe high-water mark. Returns null when the id is strictly newer.
        private string Consume(int sender, int claimId, long rateSecond)
        {
            int hw;
            // Ids are compared wrap-safe. An id equal to or older than the sender's mark is a
            // duplicate.
            if (_highWater.TryGetValue(sender, out hw) && !PoisonLedgerCore.After(claimId, hw)) return "dup";
            _highWater[sender] = claimId;
            // A rateSecond of -1 marks a mark set by a handled claim. DupState reads any negative
            // value that way.
            _hwSecond[sender] = rateSecond;
            return null;
        }

        // hw_from tells whether the mark was set by a handled claim or by a rate refusal.
        internal string DupState(int sender)
        {
            int h;
            if (!_highWater.TryGetValue(sender, out h)) return "hw=none";
            long s;
            return (!_hwSecond.TryGetValue(sender, out s) || s < 0)
                ? "hw=" + ClaimLine.N(h) + " hw_from=line"
                : "hw=" + ClaimLine.N(h) + " hw_from=rate second=" + ClaimLine.N(s);
        }

        internal string SaturatedState()
        {
            return "saturated=" + (_faultSaturated ? "prefix-fault" : "start-cap") + " starts=" + ClaimLine.N(_started.Count);
        }
        internal string RecvOutcome(int sender, string result)
        {
            string o = ClaimLine.Outcome(result);
            if (result == "dup") return o + " " + DupState(sender);
            if (result == "start-refused") return o + " " + SaturatedState();
            return o;
        }

        // The victim receive decision over injected facts.
        internal string Handle(int sender, int claimId, long nowMs, Func<ClaimFacts> collect, out ClaimFacts facts)
        {
            facts = null;
            // The id is consumed before facts are gathered, so a claim that faults or fails a gate
            // still burns its id.
            string dup = Consume(sender, claimId, -1);
            if (dup != null) return dup;
            try { facts = collect(); }
            catch (Exception e) { return "fault:" + e.GetType().Name; }
            if (facts == null) return "fault:no-facts";
            return Decide(facts);
        }

        // The victim receive classification: rate, Handle with the given facts, and the recv line.
        internal string VictimDecide(ClaimFacts f)
        {
            int sender = f.Sender;
            if (!AdmitRate(sender, f.NowMs))
            {
                // The synthetic array puts the claim id at slot 4, so Refuse can advance the mark
                // just as for a wire claim.
                Refuse(sender, f.NowMs, new object[] { (byte)2, (byte)2, f.VictimView, f.ProjView, f.ClaimId });
                return "rate";
            }
            ClaimFacts unused;
            string result = Handle(sender, f.ClaimId, f.NowMs, delegate { return f; }, out unused);
            Lines.Add(ClaimLine.Recv(sender, f.ClaimId, f.ProjView, f.VictimView, RecvOutcome(sender, result)));
            return result;
        }

        internal static int Field(object[] a, int i) { return a == null || i >= a.Length || !(a[i] is int) ? -1 : (int)a[i]; }

        // Per-sender receive rate admission over a rolling window of ClaimsPerRollingSecond.
        internal bool AdmitRate(int sender, long nowMs)
        {
            Queue<long> q;
            if (!_recvTimes.TryGetValue(sender, out q)) { q = new Queue<long>(); _recvTimes[sender] = q; }
            while (q.Count > 0 && q.Peek() <= nowMs - RollingWindowMs) q.Dequeue();
            if (q.Count >= ClaimsPerRollingSecond) return false;
            q.Enqueue(nowMs);
            return true;
        }

        // A rate refusal runs before the claim id is checked; the fields it reports come
        // from the raw array.
        private void Refuse(int sender, long nowMs, object[] a)
        {
            Excess x;
            if (!_excess.TryGetValue(sender, out x)) { x = new Excess(); _excess[sender] = x; }
            long second = SecondOf(nowMs);
            // One rate line is written per sender per second. A run is flushed when a refusal
            // arrives in a new second, or by FlushRate.
            if (x.Count > 0 && x.Second != second) Flush(sender, x);
            if (x.Count == 0) { x.Second = second; x.First = a; x.Hw = -1; }
            // A refused claim still advances the sender's mark. A later resend with the same id is
            // therefore reported as dup, not handled.
            if (a != null && a.Length > 4 && a[4] is int && Consume(sender, (int)a[4], second) == null) x.Hw = (int)a[4];
            x.Count++;
            x.Last = a;
            x.Total++;
            _roomExcess++;
        }

        private void Flush(int sender, Excess x)
        {
            Lines.Add(ClaimLine.Rate(sender, x.Second, x.Count, x.First, x.Last, x.Total, _roomExcess, x.Hw));
            x.Count = 0;
            x.First = x.Last = null;
            x.Hw = -1;
        }

        // Flushes runs from earlier seconds; with all set, the current second too.
        internal void FlushRate(long nowMs, bool all)
        {
            long now = SecondOf(nowMs);
            foreach (KeyValuePair<int, Excess> kv in _excess)
                if (kv.Value.Count > 0 && (all || kv.Value.Second < now)) Flush(kv.Key, kv.Value);
        }

        // Receive-side classification for a wire array; the caller supplies the facts,
        // and start handles a started claim. A sender over its rate cap is refused by rate
        // before anything else runs. Validation order: rate, malformed fields, the dedupe
        // high-water compare, then the gates. Every outcome past the rate check is logged.
        internal void Receive(int sender, object[] a, long nowMs, Action<ClaimFacts> fill, Func<int, string> start)
        {
            if (!AdmitRate(sender, nowMs)) { Refuse(sender, nowMs, a); return; }
            // Older rate runs are flushed only on an admitted receive or an explicit FlushRate.
            FlushRate(nowMs, false);
            // Ids read as -1 until parsed. Field also yields -1 for missing or non-int slots, so
            // even a malformed array is logged with whatever ids it carries.
            int victimView = -1, projView = -1, claimId = -1;
            string result;
            try
            {
                victimView = Field(a, 2);
                projView = Field(a, 3);
                claimId = Field(a, 4);
                // The wire layout is slot 2 victim view, 3 projectile view, 4 claim id, 5 int, 6
                // byte, 7 shooter life stamp, 8 whether that stamp is set. A wrong type in any
                // slot is malformed, and the claim id is not consumed.
                if (a == null || a.Length < 9 || !(a[2] is int) || !(a[3] is int) || !(a[4] is int) || !(a[5] is int)
                    || !(a[6] is byte) || !(a[7] is int) || !(a[8] is bool)) result = ClaimLine.Outcome("malformed");
                else
                {
                LifeEpoch shooterEpoch = (bool)a[8] ? LifeEpoch.At((int)a[7]) : new LifeEpoch();
                ClaimFacts unused;
                result = Handle(sender, claimId, nowMs,
                    delegate
                    {
                        ClaimFacts f = new ClaimFacts { Sender = sender, ClaimId = claimId, VictimView = victimView, ProjView = projView, NowMs = nowMs, ShooterEpoch = shooterEpoch };
                        fill(f);
                        return f;
                    }, out unused);
                // For a started claim, the caller's start result becomes the logged outcome.
                if (result == "started") result = start(claimId);
                else result = RecvOutcome(sender, result);
                }
            }
            catch (Exception e) { result = ClaimLine.Outcome("fault:" + e.GetType().Name); }
            Lines.Add(ClaimLine.Recv(sender, claimId, projView, victimView, result));
        }

        private string Decide(ClaimFacts f)
        {
            // The gates run in a fixed order, and the first failing gate names the result.
            if (!f.GateOn) return "gate:" + (f.GateWhy ?? "unknown");
            if (!f.SenderAcked) return "sender-not-acked";
            if (!f.VictimFound || !f.VictimIsMine) return "not-victim";
            if (!f.ProjFound) return "no-projectile";
            if (f.ProjOwner != f.Sender) return "not-owner";
            if (f.PoisonChildren <= 0) return "no-poison";
            if (!f.Live) return "not-live";
            // The shooter's life stamp must match the victim's fence exactly, including both being
            // unset.
            if (!f.VictimFenceKnown || !f.ShooterEpoch.SameAs(f.VictimEpoch)) return "fence";
            if (!TryStart(f.ProjInstance, f.VictimView, StartPath.Claim)) return _saturated ? "start-refused" : "dup-broadcast";
            return "started";
        }

        private readonly HashSet<long> _sentPairs = new HashSet<long>();
        private readonly Queue<long> _sendTimes = new Queue<long>();
        private readonly Dictionary<int, int> _highWater = new Dictionary<int, int>();
        private readonly Dictionary<int, Queue<long>> _recvTimes = new Dictionary<int, Queue<long>>();
        // One start per projectile instance per victim: a colliding claim and its
        // broadcast are one event. Keyed (instance, victimView).
        private readonly Dictionary<long, StartPath> _started = new Dictionary<long, StartPath>();

        // Admit an entry under the start cap. A claim past the cap is refused, and any
        // entry past the cap arms the saturation flag.
        internal bool TryStart(long projInstance, int victimView, StartPath path)
        {
            long k = PairKey(projInstance, victimView);
            StartPath first;
            // A repeat of the same pair succeeds only as a broadcast following a broadcast. Any
            // repeat involving a claim is refused, so the claim and its broadcast act as one
            // event.
            if (_started.TryGetValue(k, out first)) return path == StartPath.Broadcast && first == StartPath.Broadcast;
            if (path == StartPath.Claim)
            {
                // Once saturated, every new claim is refused until Clear, even after entries would
                // have freed room.
                if (_saturated || _started.Count >= StartedCap) { _saturated = true; return false; }
                _started[k] = path; _claimStarts++; return true;
            }
            // A broadcast past the cap is still admitted but not recorded, and it saturates the
            // core for claims.
            if (_started.Count >= StartedCap) { _saturated = true; return true; }
            _started[k] = path;
            return true;
        }

        // Returns true when the fault comes before any claim start; the core then saturates.
        // After a start the fault takes the plain path.
        internal bool FaultBeforeStart()
        {
            if (_claimStarts > 0) return false;
            // Only the first saturation records its cause. A start-cap saturation is not
            // relabelled as a fault.
            if (!_saturated) _faultSaturated = true;
            _saturated = true;
            return true;
        }

        internal bool Saturated { get { return _saturated; } }
        internal void Clear()
        {
            _sentPairs.Clear(); _sendTimes.Clear(); _highWater.Clear(); _recvTimes.Clear();
            _started.Clear(); _saturated = false; _claimStarts = 0; _faultSaturated = false;
            _excess.Clear(); _roomExcess = 0;
            Lines.Clear(); _hwSecond.Clear();
        }

        private sealed class Excess
        {
            internal long Second;
            internal int Count;
            internal object[] First;
            internal object[] Last;
            internal long Total;
            internal int Hw = -1;
        }
    }
}
