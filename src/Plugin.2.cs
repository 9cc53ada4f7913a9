using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(Gun), "ApplyPlayerStuff")]
    class GunApplyPlayerStuffProvenancePatch
    {
        static bool _firstDeliberateLogged;
        // Postfix never blocks; the deliberate tag/fire side effects are the admission mechanism.
        static void Postfix(Gun __instance, GameObject obj)
        {
            GameObject o = obj;
            try
            {
                if (o == null) return;
                ProjectileHit ph = o.GetComponent<ProjectileHit>();
                if (ph == null) return;
                // A bullet is deliberate only while a deliberate shot is active for this same gun
                // instance. Other spawns are tagged but not counted.
                bool deliberate = ShotProvenance.ActiveDeliberate
                    && ReferenceEquals(ShotProvenance.ActiveGun, __instance);
                ShotProvenance.Tag(ph, deliberate);
                if (!deliberate) { ShotProvenance.Bump(ShotProvenance.Reason.NoProvenance); return; }
                PhotonView pv = __instance != null && __instance.player != null ? __instance.player.data?.view : null;
                if (pv == null || !pv.IsMine) { ShotProvenance.Bump(ShotProvenance.Reason.NotOwner); return; }
                if (!ShotProvenance.WindowOpen()) { ShotProvenance.Bump(ShotProvenance.Reason.WindowClosed); return; }
                // Acceptance is read from the counter itself. If OnLocalBulletFired refuses or
                // throws, the counter does not rise and the shot is not marked as counted.
                int beforeFired = GameStateWatcher.LocalBulletsFiredThisMatch;
                try { GameStateWatcher.OnLocalBulletFired(1); } catch { }
                bool accepted;
                try { accepted = GameStateWatcher.LocalBulletsFiredThisMatch > beforeFired; } catch { accepted = false; }
                if (!accepted) { ShotProvenance.Bump(ShotProvenance.Reason.FiredRefused); return; }
                ShotProvenance.MarkFiredCounted(ph);
                ShotProvenance.Bump(ShotProvenance.Reason.Accepted);
                // Only the first counted bullet in the process is logged; the flag is never reset.
                if (!_firstDeliberateLogged)
                {
                    _firstDeliberateLogged = true;
                    ShotProvenance.SafeLog("[HIT-PROV] first deliberate bullet counted at ApplyPlayerStuff");
                }
            }
            catch (Exception e) { ShotProvenance.SafeLog("[HIT-PROV] ApplyPlayerStuff tag failed: " + e.Message); }
        }
    }

    [HarmonyPatch]
    class ShotProvenanceEpochPatch
    {
        // Capture the healthy pre-state. The match boundary runs after the original
        // StartGame and records no epoch when the game was already playing before it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
        static void BeforeStartGame(out bool __state)
        {
            // This records whether a game was already playing before StartGame. The postfix then
            // skips epochs for restarts during play.
            __state = false;
            try { __state = GameManager.instance != null && GameManager.instance.isPlaying; } catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
        static void AfterStartGame(bool __state, bool __runOriginal)
        {
            try
            {
                // A prefix that skipped StartGame must not open a generation.
                if (!__runOriginal) return;
                if (__state) return;
                if (GameManager.instance == null || !GameManager.instance.isPlaying) return;
                ShotProvenance.NewGeneration("StartGame");
            }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerManager), "ResetCharacters")]
        static void AfterResetCharacters()
        {
            try { ShotProvenance.NewGeneration("ResetCharacters"); }
            catch { }
        }
    }

    // Phoenix boundary. A life is compared to the frontier values of its receiver view. The
    // boundary is the larger of a Phoenix revive and the point boundary.
    internal struct LifeEpoch
    {
        internal bool Set;
        internal int Ts;
        internal static LifeEpoch At(int ts) { return new LifeEpoch { Set = true, Ts = ts }; }
        /// <summary>
        /// Two unset epochs are equal whatever their Ts.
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
        private readonly Dictionary<int, ViewLife> _lives = new Dictionary<int, ViewLife>();
        private bool _hasPoint; private int _point; private bool _pointAdopted;
        private int _seq;

        /// <summary>
        /// Wrap-safe ordering: the difference is taken in unchecked int arithmetic, so a stamp just
        /// past int.MaxValue still counts as later. For example, After(int.MinValue, int.MaxValue)
        /// is true because the difference wraps to 1. Equal stamps are never After each other.
        /// </summary>
        internal static bool After(int a, int b) { return a - b > 0; }

        private ViewLife Life(int view)
        {
            ViewLife l;
            if (!_lives.TryGetValue(view, out l)) { l = new ViewLife(); _lives[view] = l; }
            return l;
        }

        internal bool BoundaryFor(int view, out int b)
        {
            ViewLife l;
            bool frame = _lives.TryGetValue(view, out l) && l.HasPhoenix;
            // The later of the Phoenix revive and the point boundary wins, compared with wrap-safe
            // After.
            if (_hasPoint && frame) { b = After(l.Phoenix, _point) ? l.Phoenix : _point; return true; }
            if (_hasPoint) { b = _point; return true; }
            if (frame) { b = l.Phoenix; return true; }
            b = 0; return false;
        }

        internal void NotePointBoundary(int ts)
        {
            // An older or equal point is ignored. Re-noting the same point turns it from adopted
            // to locally noted.
            if (_hasPoint && !After(ts, _point)) { if (ts == _point) _pointAdopted = false; return; }
            _point = ts; _hasPoint = true; _pointAdopted = false;
        }

        internal void AdoptPoint(int ts)
        {
            // Unlike NotePointBoundary, an equal point leaves the adopted flag as it is.
            if (_hasPoint && !After(ts, _point)) return;
            _point = ts; _hasPoint = true; _pointAdopted = true;
        }

        internal LifeEpoch PointEpoch { get { return _hasPoint ? LifeEpoch.At(_point) : new LifeEpoch(); } }

        internal bool InPoint(LifeEpoch s) { return !_hasPoint || (s.Set && (s.Ts == _point || After(s.Ts, _point))); }

        // An in-point life on an adopted point latches the receiver-view frontier before its
        // own rec is created.
        private void AdoptLife(int view, LifeEpoch s)
        {
            // Only an adopted point latches, and only the first life seen on a view does. A
            // FenceState that is already set is never overwritten.
            if (!_pointAdopted || !s.Set || !InPoint(s)) return;
            ViewLife l = Life(view);
            if (l.FenceState != 0) return;
            // A life stamped after the point also raises the view's Phoenix boundary. This lets
            // the latched fence equal the boundary, so Classify returns Current for this life.
            if (After(s.Ts, _point)) NotePhoenixBoundary(view, s.Ts);
            // FenceState 2 means the fence is set to a stamp. FenceState 1 comes from OnRevive
            // when there is no boundary, and gives an unset fence. FenceState 0 means no fence is
            // known.
            l.FenceState = 2; l.Fence = s.Ts;
        }

        internal void NotePhoenixBoundary(int view, int ts)
        {
            ViewLife l = Life(view);
            if (!l.HasPhoenix || After(ts, l.Phoenix)) { l.Phoenix = ts; l.HasPhoenix = true; }
        }

        internal bool FenceOf(int view, out LifeEpoch e)
        {
            e = default(LifeEpoch);
            ViewLife l;
            if (!_lives.TryGetValue(view, out l) || l.FenceState == 0) return false;
            // A view revived with no boundary reports true with an unset epoch, so callers can
            // tell "known but unset" from "unknown".
            e = l.FenceState == 2 ? LifeEpoch.At(l.Fence) : new LifeEpoch();
            return true;
        }

        /// <summary>
        /// Rules: with no boundary, every life is Current. A life stamped exactly at the boundary
        /// is Current only when the view's fence latched that same stamp; otherwise it is Next.
        /// Later lives are Next. A life that is unset or older than a latched fence is Stale.
        /// Anything else is Ending, meaning it is still running but past the boundary signal.
        /// </summary>
        internal LifeClass Classify(int view, LifeEpoch s)
        {
            int b;
            if (!BoundaryFor(view, out b)) return LifeClass.Current;
            ViewLife l = Life(view);
            bool latched = l.FenceState == 2 && l.Fence == b;
            if (s.Set && s.Ts == b) return latched ? LifeClass.Current : LifeClass.Next;
            if (s.Set && After(s.Ts, b)) return LifeClass.Next;
            if (l.FenceState == 2 && (!s.Set || After(l.Fence, s.Ts))) return LifeClass.Stale;
            return LifeClass.Ending;
        }

        /// <summary>
        /// The uint cast keeps a negative stream from sign-extending over the view bits. For
        /// example, view 2 and stream -1 give 0x2_FFFFFFFF rather than -1.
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
            internal bool Terminal { get { return SummarySeen && Pending.Count == 0; } }
        }

        private readonly Dictionary<long, Rec> _recs = new Dictionary<long, Rec>();
        internal readonly List<Rec> RetiredLog = new List<Rec>();
        // Victim v3 admission accounting: expiry times of the open streams, capped per victim.
        internal const int MaxOpenV3StreamsPerVictim = 64;
        private readonly List<long> _openUntil = new List<long>();

        // Fail closed on detected record damage. Once broken, no new records are created;
        // Clear unbreaks the ledger.
        private bool _broken;
        internal bool Broken { get { return _broken; } }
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
            // Only revive, stale and broken retirements count held ticks as dropped. A room exit
            // retires without counting them.
            if (why == "revive" || why == "stale-verdict" || why == "epoch-broken") r.PendingDropped += r.Pending.Count;
            _recs.Remove(Key(r.View, r.Stream));
            RetiredLog.Add(r);
        }

        private Rec Create(int view, int stream, LifeEpoch s, object payload)
        {
            // The ledger refuses new records while it is broken or once the view already holds
            // 1024 records. Callers get null and must handle it. Existing records still take
            // verdicts.
            if (_broken || CountForView(view) >= HeldCeilingPerView) return null;
            // AdoptLife must run before Classify so that Cls0 sees the latched fence.
            AdoptLife(view, s);
            Rec r = new Rec { View = view, Stream = stream, Life = s, Payload = payload, Seq = ++_seq };
            r.Cls0 = Classify(view, s);
            _recs[Key(view, stream)] = r;
            return r;
        }

        internal void Break(int view)
        {
            _broken = true;
            List<Rec> all = new List<Rec>();
            // A negative view breaks every view. Records are gathered first because Retire removes
            // them from the dictionary.
            foreach (Rec r in _recs.Values) if (view < 0 || r.View == view) all.Add(r);
            foreach (Rec r in all) Retire(r, "epoch-broken");
        }

        // Protocol verdict entry points. An applier throw is counted as an exception on the rec.
        internal Rec OnHeader(int view, int stream, LifeEpoch s, bool blocked0, object payload, bool live, ILedgerApplier ap)
        {
            Rec r = Find(view, stream);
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
            // Ticks outside 0..1023 are counted and ignored.
            if (k < 0 || k >= MaxTick) { r.OutOfRange++; return; }
            // A tick is decided once, and any repeat is only counted. A blocked tick stays blocked
            // even if a commit follows.
            if (r.Committed.Contains(k) || r.Blocked.Contains(k) || r.Applied.Contains(k)) { r.Duplicates++; return; }
            if (blocked) { r.Blocked.Add(k); return; }
            r.Committed.Add(k);
            LifeClass c = Classify(r.View, r.Life);
            if (c == LifeClass.Ending) r.AfterSignal++;
            if (c == LifeClass.Stale) { Retire(r, "stale-verdict"); return; }
            // The committed tick is recorded before the class checks, so a later summary or
            // duplicate cannot replay it.
            if (c == LifeClass.Next) { r.Pending.Add(k); return; } // staged until the victim frontier arrives
            if (!live) { r.Pending.Add(k); return; }
            // Older Current records for the view are drained first, so held ticks land before this
            // live one in Seq order.
            if (c == LifeClass.Current) Fill(r.View, true, ap);
            r.Applied.Add(k); // counted before the call: a throw still counts as applied
            try { ap.Regular(r, k); } catch { r.Exceptions++; }
        }

        // Summary committed ticks that the ledger has not seen are a catch-up, filled and counted apart.
        internal Rec OnSummary(int view, int stream, LifeEpoch s, int ticks, byte[] committed, byte[] blocked, object payload, bool live, ILedgerApplier ap)
        {
            Rec r = Find(view, stream);
            if (r == null) { r = Create(view, stream, s, payload); if (r == null) return null; }
            // A summary for a different life never touches the rec. It is only counted, and
            // SummarySeen stays false.
            if (!r.Life.SameAs(s)) { r.SummaryMismatch++; return r; }
            r.SummarySeen = true;
            int n = ticks < 0 ? 0 : (ticks > MaxTick ? MaxTick : ticks);
            for (int k = 0; k < n; k++)
            {
                bool c = Bit(committed, k), b = Bit(blocked, k);
                // Both bits set or both unset carries no verdict, so that tick is skipped and
                // stays unknown.
                if (c == b) continue;
                // Ticks already decided by live verdicts are not counted again as catch-up.
                if (r.Committed.Contains(k) || r.Blocked.Contains(k) || r.Applied.Contains(k)) continue;
                if (b) { r.Blocked.Add(k); continue; }
                r.Committed.Add(k);
                r.Pending.Add(k);
                r.CatchUp++;
            }
            // Staleness is checked after the catch-up ticks are recorded, so the retire adds them
            // to PendingDropped.
            if (Classify(view, r.Life) == LifeClass.Stale) { Retire(r, "stale-verdict"); return r; }
            Fill(view, live, ap);
            return r;
        }

        internal static bool Bit(byte[] mask, int k)
        {
            // Bit k is stored in byte k>>3 at position k&7, so tick 10 reads byte 1, bit 2. A null
            // mask, a negative index or an index past the end reads as unset.
            return mask != null && k >= 0 && (k >> 3) < mask.Length && (mask[k >> 3] & (1 << (k & 7))) != 0;
        }
        internal static byte[] Mask(IEnumerable<int> ticks, int count)
        {
            // The byte count comes from the tick count clamped to 0..MaxTick and rounded up. Ten
            // ticks need 2 bytes, and any count above 1024 gives 128 bytes. Ticks outside the
            // array are dropped silently.
            byte[] b = new byte[(Math.Max(0, Math.Min(count, MaxTick)) + 7) / 8];
            foreach (int k in ticks) if (k >= 0 && (k >> 3) < b.Length) b[k >> 3] |= (byte)(1 << (k & 7));
            return b;
        }

        // Apply every current held tick of every rec in the selected receiver view, in rec Seq order.
        internal int Fill(int view, bool live, ILedgerApplier ap)
        {
            // While not live, nothing is applied and Pending keeps the ticks.
            if (!live) return 0; // held ticks wait for resume
            List<Rec> ready = new List<Rec>();
            foreach (Rec r in _recs.Values)
                if (r.View == view && r.Pending.Count > 0 && Classify(view, r.Life) == LifeClass.Current) ready.Add(r);
            ready.Sort(delegate(Rec a, Rec b) { return a.Seq.CompareTo(b.Seq); });
            int n = 0;
            // Pending is copied before the loop because each tick is removed from it inside the
            // loop. Ticks are applied in ascending order within a record.
            foreach (Rec r in ready)
                foreach (int k in new List<int>(r.Pending))
                {
                    r.Pending.Remove(k);
                    r.Applied.Add(k);
                    r.Filled++;
                    n++;
                    // Each tick is marked applied before Corrective runs, so a throw does not lead
                    // to a retry.
                    try { ap.Corrective(r, k); } catch { r.Exceptions++; }
                }
            return n;
        }

        internal void OnRevive(int view)
        {
            ViewLife l = Life(view);
            int b;
            // Reviving latches the current boundary as the fence. Records of lives older than the
            // fence then classify Stale and are retired below.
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
            // Records are retired, and so logged, before the maps are reset. Clearing also lifts
            // the broken state.
            foreach (Rec r in new List<Rec>(_recs.Values)) Retire(r, "room-exit");
            _recs.Clear();
            _lives.Clear();
            _hasPoint = false; _point = 0; _pointAdopted = false; _broken = false;
            _openUntil.Clear();
        }

        // Per-victim v3 stream cap.
        internal bool AdmitV3Stream(long nowMs, long untilMs)
        {
            // An entry expiring exactly at nowMs is still counted as open.
            _openUntil.RemoveAll(delegate(long u) { return u < nowMs; });
            if (_openUntil.Count >= MaxOpenV3StreamsPerVictim) return false;
            _openUntil.Add(untilMs);
            return true;
        }
    }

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
