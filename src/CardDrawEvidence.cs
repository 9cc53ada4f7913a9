/*
 * Captures card-pick evidence for an online two-fighter room in two stages. Six hook entry points,
 * gated by RefreshGate's cached room decision and by a latch that C1 opens per game and room, copy
 * raw facts into a fixed ring of 256 reused Ev objects and build nothing. When no combat is live,
 * Tick drains the ring in order. A phase event of an unseen game takes a pool census and starts a
 * CardGame, later events feed that game, and a seal event pushed by Dispatch closes it and, when
 * kept, adds a Pending entry. BuildPending waits for the identity hashes, signs the size-budgeted
 * record into an envelope and queues it, keeping at most four entries waiting; FlushOnQuit does
 * the same at once into a closing spool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    // Card-pick capture. Harmony hooks copy what the seat's game offered, picked and applied into an
    // in-memory ring; the tick turns the ring into a signed evidence record and queues it.
    internal static class CardDrawEvidence
    {
        /// <summary>
        /// Prefix written at the start of every log line from this class, so its lines can be
        /// filtered together.
        /// </summary>
        internal const string TAG = "[CARD-EV]";

        /// <summary>
        /// Window after the first RoomExit in which Dispatch may still seal the latch: 120000 ms,
        /// two minutes. A dispatch that arrives later is ignored.
        /// </summary>
        internal const long FROZEN_MS = 120000L;

        /// <summary>
        /// Monotonic clock started when the type initializes. The gate refresh, the exit window,
        /// the build backoff and the dump wait all read its milliseconds, so they are measured from
        /// that start, not from wall time.
        /// </summary>
        private static readonly Stopwatch _sw = Stopwatch.StartNew();

        // Capture state, written by the hook bodies on the main thread.
        private static bool _hookOpen;
        /// <summary>
        /// Set once Dispatch seals this latch. From then on every hook and FreezeRoomFacts returns
        /// early until HookBegin clears it.
        /// </summary>
        private static bool _hookTaken;
        /// <summary>
        /// Set by the first RoomExit. C2 to C6 stop, while Dispatch may still seal within FROZEN_MS
        /// of _hookExitedAtMs.
        /// </summary>
        private static bool _hookExited;
        private static bool _hookPhase;     // a choice is open right now; C2..C4 only while this holds
        private static bool _hookFirstDone; // the phase that seeded the pool has already been captured
        /// <summary>
        /// Marks that the first phase of a coming latch was missed before any latch existed. The
        /// next HookBegin turns it into INC_FIRST and clears it.
        /// </summary>
        private static bool _hookOrphan;
        /// <summary>
        /// Clock time of the first RoomExit; Dispatch compares against it.
        /// </summary>
        private static long _hookExitedAtMs;
        /// <summary>
        /// Bit flags of incompleteness gathered while the latch is open; Dispatch copies them onto
        /// the seal event.
        /// </summary>
        private static int _hookInc;
        /// <summary>
        /// Number of Push calls refused because the ring was full. Any nonzero count adds INC_LOST
        /// at the seal.
        /// </summary>
        private static int _hookLost;
        private static int _c1Stage; // 0 until C1 has opened the latch, 1 after

        /// <summary>
        /// Player whose pick phase C1 opened. The creator check in C2, the sender check in C3 and
        /// Facts all read it.
        /// </summary>
        private static Player _picker;
        /// <summary>
        /// Controller actor number of the picker, where 0 means unknown. C2 and C3 then record -1
        /// instead of a match or mismatch.
        /// </summary>
        private static int _pickerActor;

        // Counters per hook.
        private const int COST_W = 5;
        /// <summary>
        /// Game number the latch was opened for, -1 before the first HookBegin; Push stamps it onto
        /// every event.
        /// </summary>
        private static int _hookG = -1;
        /// <summary>
        /// Six blocks of COST_W longs, one per hook index 0..5 (C1..C6), with block i starting at
        /// i*5. For example, C3 is index 2, so its largest microsecond cost sits at 2*5+2 = 12 and
        /// its fault count at 13.
        /// </summary>
        private static readonly long[] _cost = new long[COST_W * 6]; // calls,sumUs,maxUs,faults,insideCombat
        /// <summary>
        /// One warning note per hook per latch; HookBegin clears these flags.
        /// </summary>
        private static readonly bool[] _faultLogged = new bool[6];
        private static readonly string[] _faultNote = new string[6]; // main-thread note waiting for the next tick
        /// <summary>
        /// Room name of the open latch, stamped onto each event so the drain can tell games apart.
        /// </summary>
        private static string _hookRoom = "";

        // Room facts frozen once per captured room, used by the dispatch that seals it.
        private static string _frzRoom = "";
        /// <summary>
        /// True once FreezeRoomFacts has run for _frzRoom. HookBegin clears it so that each new
        /// latch freezes again.
        /// </summary>
        private static bool _frzValid;
        /// <summary>
        /// -1 when unread, otherwise 1 when RoomRules.SameCards held at the freeze and 0 when it
        /// did not.
        /// </summary>
        private static int _frzRule = -1;
        /// <summary>
        /// 0 when the rule is off, 1 when FfaCardSequence was active this game, 2 when the rule is
        /// on but it was not, and -1 when unread.
        /// </summary>
        private static int _frzVerdict = -1;
        /// <summary>
        /// SharedSlotsServed at the freeze; the seal uses it as the closing count.
        /// </summary>
        private static int _frzShared = -1;
        /// <summary>
        /// RoomRules.LatchedProp text at the freeze; null when it could not be read.
        /// </summary>
        private static string _frzProp;

        // Gate state: whether the current room is captured, refreshed at most every GATE_EVERY_MS.
        private static string _gateRoom = "";
        /// <summary>
        /// Cached result of GateRoom for _gateRoom. PhaseStarted trusts it only while the current
        /// room name still matches.
        /// </summary>
        private static bool _gateOk;
        /// <summary>
        /// Clock time before which RefreshGate reuses the cached result for the same room.
        /// </summary>
        private static long _gateNextMs;
        private const long GATE_EVERY_MS = 250L;
        /// <summary>
        /// Records the game and room of a phase the gate skipped. HookBegin consumes it, and
        /// RefreshGate drops it once the room changes.
        /// </summary>
        private static bool _skipSet;
        private static int _skipG;
        private static string _skipRoom = "";

        // The event ring filled by the hooks and drained by the tick.
        private const int TARGET_CAP = 8;
        /// <summary>
        /// Caps the held cards copied per seat.
        /// </summary>
        private const int SLOT_SCAN_CAP = 64;
        /// <summary>
        /// Caps the players scanned and the end-pick slots copied.
        /// </summary>
        private const int PLAYER_SCAN_CAP = 16;
        /// <summary>
        /// Ring size; all slots are allocated once in NewRing.
        /// </summary>
        private const int EV_CAP = 256;
        /// <summary>
        /// Event kinds; Take switches on them and routes EV_SEAL to SealGame.
        /// </summary>
        private const int EV_PHASE = 1;
        private const int EV_SPAWN = 2;
        private const int EV_ENDPICK = 3;
        private const int EV_DONE = 4;
        private const int EV_APPLY = 5;
        private const int EV_SEAL = 6;

        /// <summary>
        /// One reusable ring slot, with fields grouped by the hook that fills them. Push resets the
        /// scalar fields to their unknown values, mostly -1, before a hook writes, so a field that
        /// hook never sets reads as unknown. The arrays are allocated once and only overwritten up
        /// to their stored counts.
        /// </summary>
        private sealed class Ev
        {
            internal int Kind;
            internal int G;
            internal string Room;
            internal bool Faulted;
            internal int Shared;
            // C1
            internal int Gl, Sq, Role, Picks, Rs, Ro, Ns, PoolLen, PoN;
            /// <summary>
            /// The picker's current card count written by Facts; -1 when it was not read.
            /// </summary>
            internal long Hn;
            /// <summary>
            /// True only on the phase event that seeds a game; DrainBegin reads the opening order
            /// and held cards only then.
            /// </summary>
            internal bool First;
            /// <summary>
            /// Holds the same array object that choice.cards returned. The drain compares it by
            /// reference and BuildPending takes its census again.
            /// </summary>
            internal CardInfo[] Pool;
            internal readonly int[] Po = new int[TARGET_CAP];
            /// <summary>
            /// Index 0 holds the local seat and index 1 the other seat. A HeldN of -1 means that
            /// seat was not read.
            /// </summary>
            internal readonly CardInfo[][] Held = { new CardInfo[SLOT_SCAN_CAP], new CardInfo[SLOT_SCAN_CAP] };
            internal readonly int[] HeldN = new int[2];
            // C2
            internal CardInfo Src;
            /// <summary>
            /// 1 when the picker's actor created the card, 0 when another actor did, and -1 when
            /// the picker is unknown.
            /// </summary>
            internal int Creator;
            // C3
            internal readonly CardInfo[] Slots = new CardInfo[PLAYER_SCAN_CAP];
            /// <summary>
            /// SlotN keeps the full id count even past the copy cap. Pi is the index of the target
            /// id, or -1 when it is absent. SenderOk uses the same 1, 0, -1 scheme as Creator.
            /// </summary>
            internal int SlotN, Pi, Vid, Pk, Wp, SenderOk;
            // C5 / C6
            internal int ApKind, Outcome, TgtN;
            internal readonly int[] Tgt = new int[TARGET_CAP];
            // seal
            internal bool Keep;
            internal string Seat, Other, Attach, End;
            internal string RulesProp;
            /// <summary>
            /// Inc on a seal carries the latch's flags into the game.
            /// </summary>
            internal int Rule, Verdict, Closing, Inc;
            /// <summary>
            /// Snapshot of _cost taken at the seal, so later hook calls do not change it.
            /// </summary>
            internal readonly long[] Cost = new long[COST_W * 6];
        }

        /// <summary>
        /// Pre-allocates all EV_CAP slots, so Push never allocates on the main thread.
        /// </summary>
        private static Ev[] NewRing()
        {
            var r = new Ev[EV_CAP];
            for (int i = 0; i < EV_CAP; i++) r[i] = new Ev();
            return r;
        }

        /// <summary>
        /// FIFO storage, where _evHead is the oldest slot and _evCount the number filled.
        /// </summary>
        private static readonly Ev[] _ring = NewRing();
        private static int _evHead;
        private static int _evCount;
        /// <summary>
        /// A single pending warning, logged and cleared by the next DrainNotes. A newer note
        /// replaces one that has not been logged yet.
        /// </summary>
        private static string _noRecordNote;

        // Takes the next ring slot and resets it. A full ring counts the loss; the last slot is kept
        // for the seal.
        private static Ev Push(int kind)
        {
            // Events other than seals may fill only EV_CAP-1 = 255 slots. With 255 queued, a phase
            // or pick event is refused but a seal still fits at 256. A refused event only raises
            // _hookLost.
            if (_evCount >= EV_CAP - (kind == EV_SEAL ? 0 : 1)) { _hookLost++; return null; }
            // The slot wraps around the ring. For example, with head 250 and count 10 the new slot
            // is 260 % 256 = 4.
            var e = _ring[(_evHead + _evCount) % EV_CAP]; _evCount++;
            // Faulted starts true and each hook sets it false only as its last step. An exception
            // midway therefore leaves the event marked, and Take counts INC_FAULT instead of using
            // half-written data.
            e.Kind = kind; e.G = _hookG; e.Room = _hookRoom; e.Faulted = true;
            e.Shared = -1; e.Gl = e.Sq = e.Role = e.Picks = e.Rs = e.Ro = -1;
            e.Hn = -1; e.First = false;
            e.Ns = 0; e.PoolLen = 0; e.PoN = 0; e.Pool = null;
            e.HeldN[0] = e.HeldN[1] = -1;
            e.Src = null; e.Creator = -1;
            e.SlotN = 0; e.Pi = e.Vid = e.Pk = e.Wp = e.SenderOk = -1;
            e.ApKind = 0; e.Outcome = 2; e.TgtN = 0; e.Keep = false;
            e.Seat = e.Other = e.Attach = e.End = null; e.RulesProp = null;
            e.Rule = e.Verdict = e.Closing = -1; e.Inc = 0;
            return e;
        }

        /// <summary>
        /// When the read throws, the result is treated as in combat.
        /// </summary>
        private static bool InCombat()
        {
            try { return GameManager.instance != null && GameManager.instance.battleOngoing; }
            catch { return true; }
        }

        /// <summary>
        /// Turns the tick difference into microseconds. For example, 30000 ticks at a frequency of
        /// 10,000,000 gives 30000*1000000/10000000 = 3000 us. It then raises the call count, the
        /// sum, the maximum and the in-combat count; slot 3 belongs to Fault.
        /// </summary>
        private static void Cost(int i, long t0)
        {
            try
            {
                long us = (Stopwatch.GetTimestamp() - t0) * 1000000L / Stopwatch.Frequency;
                int b = i * COST_W;
                _cost[b]++;
                _cost[b + 1] += us;
                if (us > _cost[b + 2]) _cost[b + 2] = us;
                if (InCombat()) _cost[b + 4]++;
            }
            catch { }
        }

        /// <summary>
        /// Counts the fault and sets INC_FAULT. For C1 (index 0) it also decides how the lost phase
        /// counts: before the latch opened (_c1Stage 0) an orphan flag carries INC_FIRST into the
        /// next HookBegin. After it opened, if the seeding phase was not yet captured, INC_FIRST is
        /// set now and the phase is marked done, so no later phase seeds the game.
        /// </summary>
        private static void Fault(int i, Exception ex)
        {
            try
            {
                _cost[i * COST_W + 3]++;
                _hookInc |= CardDrawEvidenceCore.INC_FAULT;
                if (i == 0)
                {
                    if (_c1Stage == 0) _hookOrphan = true;
                    else if (!_hookFirstDone) { _hookInc |= CardDrawEvidenceCore.INC_FIRST; _hookFirstDone = true; }
                }
                // Only the first fault of each hook per latch leaves a note, holding just the
                // exception type name, for the tick to log.
                if (_faultLogged[i]) return;
                _faultLogged[i] = true;
                _faultNote[i] = ex != null ? ex.GetType().Name : "?";
            }
            catch { }
        }

        // ---- the six hook bodies (main thread; measure, copy, queue, write nothing else) ----

        // C1 runs at the start of every pick phase; outside a gated room it only notes the skip.
        internal static void PhaseStarted(CardChoice choice)
        {
            // Compares the cached room to the current one, so a decision made for the previous
            // room is not used before the next Tick refreshes it.
            if (!_gateOk || !string.Equals(_gateRoom, RoomName(), StringComparison.Ordinal)) { Skipped(); return; }
            // The timestamp is taken after the gate check, so skipped phases cost nothing in
            // _cost.
            long t0 = Stopwatch.GetTimestamp();
            try { C1(choice); }
            catch (Exception e) { Fault(0, e); }
            Cost(0, t0);
        }

        // Remembers the game and room of a phase that was not captured, so a latch opened later in
        // the same game knows its first phase was missed.
        private static void Skipped()
        {
            // If the game or room cannot be read, the skip cannot be matched later, so the orphan
            // flag makes the next latch report its first phase as missing.
            try { _skipG = VanillaCardSequence.Game; _skipRoom = RoomName(); _skipSet = true; }
            catch { _skipSet = false; _hookOrphan = true; }
        }

        internal static void CardAwake(CardInfo card)
        {
            // C2 to C4 run only while the latch is open, not exited and not sealed, and while a
            // phase is open between C1 and C4.
            if (!_hookOpen || _hookExited || _hookTaken || !_hookPhase) return;
            long t0 = Stopwatch.GetTimestamp();
            try { C2(card); }
            catch (Exception e) { Fault(1, e); }
            Cost(1, t0);
        }

        internal static void EndPick(int[] cardIds, int targetCardId, int theInt, int pickId)
        {
            if (!_hookOpen || _hookExited || _hookTaken || !_hookPhase) return;
            long t0 = Stopwatch.GetTimestamp();
            try { C3(cardIds, targetCardId, theInt, pickId); }
            catch (Exception e) { Fault(2, e); }
            Cost(2, t0);
        }

        internal static void DonePicking()
        {
            if (!_hookOpen || _hookExited || _hookTaken || !_hookPhase) return;
            long t0 = Stopwatch.GetTimestamp();
            try { C4(); }
            catch (Exception e) { Fault(3, e); }
            Cost(3, t0);
        }

        // C5 and C6: the online and offline handlers that apply a picked card.
        internal static void PickApplied(ApplyCardStats stats, int[] actorIds, int outcome)
        {
            // The apply hooks do not need an open phase; they are accepted whenever the latch is
            // live.
            if (!_hookOpen || _hookExited || _hookTaken) return;
            long t0 = Stopwatch.GetTimestamp();
            try { C5(stats, actorIds, outcome); }
            catch (Exception e) { Fault(4, e); }
            Cost(4, t0);
        }

        internal static void OfflinePickApplied(ApplyCardStats stats, Player[] players, int outcome)
        {
            if (!_hookOpen || _hookExited || _hookTaken) return;
            long t0 = Stopwatch.GetTimestamp();
            try { C6(stats, players, outcome); }
            catch (Exception e) { Fault(5, e); }
            Cost(5, t0);
        }

        // ----- the hook bodies: all copying happens here, still on the main thread -----

        private static void C1(CardChoice choice)
        {
            // Stage 0 while the latch may be opening tells Fault that no latch yet covers this
            // phase.
            _c1Stage = 0;
            // The latch opens here, the first time a phase of this game and room is captured.
            int g = VanillaCardSequence.Game;
            string room = RoomName();
            // A new game number, another room, a latch never opened, or one already exited or
            // sealed each start a fresh latch. Events of the previous latch stay queued ahead in
            // the ring.
            if (!_hookOpen || _hookG != g || _hookRoom != room || _hookExited || _hookTaken) HookBegin(g, room);
            _c1Stage = 1;
            _hookPhase = true;

            // pickrID is the choice's picker id; PlayerById returns null for a negative id.
            _picker = PlayerById(choice.pickrID);
            _pickerActor = ActorOf(_picker);

            var e = Push(EV_PHASE);
            // If the ring refuses this phase while the seeding phase is still uncaptured, the game
            // is flagged INC_FIRST and marked done, so a later phase is not taken as the first.
            if (e == null) { if (!_hookFirstDone) { _hookInc |= CardDrawEvidenceCore.INC_FIRST; _hookFirstDone = true; } return; }
            // Only the first captured phase of a latch is First, and only then is FirstPhase run.
            e.First = !_hookFirstDone;
            e.Role = RoleOf(_picker);
            e.Picks = choice.picks;
            Rounds(out e.Rs, out e.Ro);
            e.Pool = choice.cards;
            e.PoolLen = e.Pool != null ? e.Pool.Length : 0;
            // Child count of the choice transform, stored as Ns and passed on to CardGame.
            e.Ns = choice.transform.childCount;
            e.Shared = SharedNow();
            if (e.First) FirstPhase(e);
            e.Faulted = false;
            // After this every later phase of the latch is non-first, even if this one was refused
            // by FirstPhase's checks.
            _hookFirstDone = true;
        }

        // Records a card that wakes with a network view during an open phase.
        private static void C2(CardInfo card)
        {
            var pv = card.GetComponent<PhotonView>();
            // Cards without a network view, or with ViewID 0, push nothing.
            if (pv == null || pv.ViewID == 0) return;

            var e = Push(EV_SPAWN);
            if (e == null) return;
            // For example, with picker actor 3, a card created by actor 3 gives 1 and one created
            // by actor 2 gives 0; an unknown picker (0) gives -1.
            e.Creator = _pickerActor == 0 ? -1 : (pv.CreatorActorNr == _pickerActor ? 1 : 0);
            e.Src = card.sourceCard;
            e.Shared = SharedNow();
            Facts(e);
            e.Faulted = false;
        }

        private static void C3(int[] cardIds, int targetCardId, int theInt, int pickId)
        {
            var e = Push(EV_ENDPICK);
            if (e == null) return;
            int n = cardIds != null ? cardIds.Length : 0;
            // Stores the source cards of up to 16 views; SlotN keeps the true length for the
            // drain.
            for (int i = 0; i < n && i < PLAYER_SCAN_CAP; i++) e.Slots[i] = SourceOfView(cardIds[i]);
            e.SlotN = n;
            // Pi is the first index whose id equals the target view id and stays -1 when no id
            // matches.
            for (int i = 0; i < n && i < SLOT_SCAN_CAP; i++) if (cardIds[i] == targetCardId) { e.Pi = i; break; }
            // A sender of 0 means unknown and, like an unknown picker, gives -1.
            int sender = HitEvidence.RpcSender;
            e.SenderOk = (sender == 0 || _pickerActor == 0) ? -1 : (sender == _pickerActor ? 1 : 0);
            e.Vid = targetCardId;
            e.Pk = theInt;
            // Wp is the role of the player with pickId: 0 local, 1 other, -1 unknown.
            e.Wp = RoleOf(PlayerById(pickId));
            e.Shared = SharedNow();
            Facts(e);
            e.Faulted = false;
        }

        private static void C4()
        {
            // The phase closes before the push, so even a refused or failed done event stops
            // further C2 to C4 capture.
            _hookPhase = false;
            var e = Push(EV_DONE);
            if (e == null) return;
            e.Shared = SharedNow();
            e.Faulted = false;
        }

        private static void C5(ApplyCardStats stats, int[] actorIds, int outcome)
        {
            // A null actor list pushes nothing.
            if (actorIds == null) return;
            var e = Push(EV_APPLY);
            if (e == null) return;
            e.ApKind = 0; e.Outcome = outcome;
            CardOf(stats, e);
            var pm = PlayerManager.instance;
            int n = actorIds.Length;
            // Tgt holds at most 8 roles while TgtN keeps the full count; Take adds the excess to
            // ApOmit.
            for (int i = 0; i < n && i < TARGET_CAP; i++)
                e.Tgt[i] = RoleOf(pm != null ? pm.GetPlayerWithActorID(actorIds[i]) : null);
            e.TgtN = n;
            e.Faulted = false;
        }

        private static void C6(ApplyCardStats stats, Player[] players, int outcome)
        {
            if (players == null) return;
            var e = Push(EV_APPLY);
            if (e == null) return;
            e.ApKind = 1; e.Outcome = outcome;
            CardOf(stats, e);
            int n = players.Length;
            for (int i = 0; i < n && i < TARGET_CAP; i++) e.Tgt[i] = RoleOf(players[i]);
            e.TgtN = n;
            e.Faulted = false;
        }

        // Starts a new latch for a game and room; whatever the old one queued is already in the ring.
        private static void HookBegin(int g, string room)
        {
            // Resets every latch field; the cost counters and fault flags restart for the new
            // game.
            _hookOpen = true;
            _hookG = g;
            _hookRoom = room ?? "";
            // If the last skipped phase belongs to this same game and room, _hookFirstDone starts
            // true. No event of this latch is then marked First, and DrainBegin sets INC_FIRST.
            bool skipped = _skipSet && _skipG == g && string.Equals(_skipRoom, _hookRoom, StringComparison.Ordinal);
            _skipSet = false;
            _hookTaken = false; _hookExited = false; _hookPhase = false;
            _hookFirstDone = skipped;
            // An orphan from before this latch carries INC_FIRST into it.
            _hookInc = (_hookOrphan ? CardDrawEvidenceCore.INC_FIRST : 0);
            _hookOrphan = false;
            _hookLost = 0;
            // Clearing the freeze makes FreezeRoomFacts read the rules again for this latch's
            // room.
            _frzValid = false;
            Array.Clear(_cost, 0, _cost.Length);
            Array.Clear(_faultLogged, 0, _faultLogged.Length);
        }

        // The first phase also records the player order and each seat's held cards.
        private static void FirstPhase(Ev e)
        {
            // Po lists roles in PlayerManager order, up to 8. Each seat's held cards are read
            // once, from the first player with that role.
            var pm = PlayerManager.instance;
            if (pm == null || pm.players == null) return;
            var ps = pm.players;
            for (int i = 0; i < ps.Count && i < PLAYER_SCAN_CAP; i++)
            {
                int r = RoleOf(ps[i]);
                if (e.PoN < TARGET_CAP) e.Po[e.PoN++] = r;
                // r >= 0 means the role is known, and HeldN[r] < 0 means that seat was not read
                // yet (Push resets it to -1).
                if (r >= 0 && e.HeldN[r] < 0) HeldOf(ps[i], e.Held[r], e.HeldN, r);
            }
        }

        private static void HeldOf(Player p, CardInfo[] into, int[] counts, int r)
        {
            try
            {
                var hd = p.data != null ? p.data.currentCards : null;
                if (hd == null) return;
                int n = hd.Count;
                // Copies at most 64 cards but stores the full count n; DrainBegin counts the
                // excess as omitted.
                for (int i = 0; i < n && i < SLOT_SCAN_CAP; i++) into[i] = hd[i];
                counts[r] = n;
            }
            catch { counts[r] = -1; }
        }

        // ---- the gate and the room key ----

        // Only an online two-fighter room is captured: not a spectator seat, not FFA, and not a
        // room with an excluded name prefix or the "cr_ff" property.
        private static bool GateRoom()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return false;
                if (RoomActors.LocalIsSpectator) return false;
                if (FfaMode.EngineActive()) return false;
                var room = PhotonNetwork.CurrentRoom;
                string name = room != null ? room.Name ?? "" : "";
                if (name.StartsWith("ovt_", StringComparison.Ordinal) ||
                    name.StartsWith("team_", StringComparison.Ordinal) ||
                    name.StartsWith("ffa_", StringComparison.Ordinal)) return false;
                if (room != null && room.CustomProperties != null && room.CustomProperties.ContainsKey("cr_ff"))
                    return false;
                // After all exclusions the room passes only with exactly two active fighters; any
                // exception also closes the gate.
                return RoomActors.ActiveFighterCount() == 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Recomputes the gate at most every 250 ms unless the room name changed. For example, a
        /// check at 1000 ms sets the next one for 1250, so a tick at 1100 in the same room returns
        /// early while a tick at 1100 in a new room recomputes. It also drops a skip note made in
        /// another room.
        /// </summary>
        private static void RefreshGate()
        {
            string room = RoomName();
            if (_skipSet && !string.Equals(room, _skipRoom, StringComparison.Ordinal)) _skipSet = false;
            long now = _sw.ElapsedMilliseconds;
            if (now < _gateNextMs && string.Equals(room, _gateRoom, StringComparison.Ordinal)) return;
            _gateNextMs = now + GATE_EVERY_MS;
            _gateOk = GateRoom();
            _gateRoom = room;
        }

        /// <summary>
        /// Empty outside a room or when the read throws.
        /// </summary>
        private static string RoomName()
        {
            try { return PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name ?? "" : ""; }
            catch { return ""; }
        }

        private static Player PlayerById(int id)
        { var pm = PlayerManager.instance; return pm != null && id >= 0 ? pm.GetPlayerWithID(id) : null; }

        /// <summary>
        /// 0 when the player's view is owned locally, 1 for any other owner, and -1 when the
        /// player, data or view is missing.
        /// </summary>
        private static int RoleOf(Player p)
        {
            if (p == null || p.data == null || p.data.view == null) return -1;
            return p.data.view.IsMine ? 0 : 1;
        }

        /// <summary>
        /// 0 means unknown, and callers treat it as such.
        /// </summary>
        private static int ActorOf(Player p)
        {
            if (p == null || p.data == null || p.data.view == null) return 0;
            return p.data.view.ControllerActorNr;
        }

        /// <summary>
        /// Finds the local player's TeamID and orders the round counts so that rs is its own. For
        /// example, with TeamID 1, p1Rounds 2 and p2Rounds 3, it gives rs 3 and ro 2. Any other
        /// team id, or no local player, leaves both at 0.
        /// </summary>
        private static void Rounds(out int rs, out int ro)
        {
            rs = ro = 0;
            var gm = GM_ArmsRace.instance; var pm = PlayerManager.instance;
            if (gm == null || pm == null || pm.players == null) return;
            int mine = -1;
            var ps = pm.players;
            for (int i = 0; i < ps.Count && i < PLAYER_SCAN_CAP; i++) if (RoleOf(ps[i]) == 0) { mine = ps[i].TeamID; break; }
            if (mine == 0) { rs = gm.p1Rounds; ro = gm.p2Rounds; }
            else if (mine == 1) { rs = gm.p2Rounds; ro = gm.p1Rounds; }
        }

        /// <summary>
        /// -1 when the read throws.
        /// </summary>
        private static int SharedNow()
        { try { return VanillaCardSequence.SharedSlotsServed; } catch { return -1; } }

        // The picker's gun lock, hand size and draw index at the time of the event.
        private static void Facts(Ev e)
        {
            // Each read is guarded on its own, so one failure leaves the other values. Gl is set
            // only when a Holding is found, and Sq only for a local picker.
            var p = _picker;
            try
            {
                var h = p != null && p.data != null ? p.data.GetComponent<Holding>() : null;
                if (h != null) { var g = h.holdable != null ? h.holdable.GetComponent<Gun>() : null; e.Gl = (g != null && g.lockGunToDefault) ? 1 : 0; }
            }
            catch { e.Gl = -1; }
            try { if (p != null && p.data != null && p.data.currentCards != null) e.Hn = p.data.currentCards.Count; }
            catch { e.Hn = -1; }
            try { if (RoleOf(p) == 0) e.Sq = FfaCardSequence.DrawIndexOf(p.PlayerID); }
            catch { e.Sq = -1; }
        }

        private static CardInfo SourceOfView(int viewId)
        {
            // Null when the view or its CardInfo is missing.
            var pv = PhotonNetwork.GetPhotonView(viewId);
            var ci = pv != null ? pv.GetComponent<CardInfo>() : null;
            return ci != null ? ci.sourceCard : null;
        }

        private static void CardOf(ApplyCardStats stats, Ev e)
        {
            // With null stats, Src and Vid keep their reset values; Vid is -1 when the stats carry
            // no view.
            if (stats == null) return;
            var ci = stats.GetComponent<CardInfo>();
            e.Src = ci != null ? ci.sourceCard : null;
            var pv = stats.GetComponent<PhotonView>();
            e.Vid = pv != null ? pv.ViewID : -1;
        }

        // ---- finalization, dispatch hook ----

        // The first exit stops new capture and starts the window in which a dispatch may still seal;
        // a later exit closes the latch.
        internal static void RoomExit()
        {
            try
            {
                // Exits in two steps. The first call marks the latch exited and stamps the time,
                // and a second call closes it, after which hooks and Dispatch return early. Calls
                // while no latch is open do nothing.
                if (_hookOpen && !_hookExited) { _hookExited = true; _hookExitedAtMs = _sw.ElapsedMilliseconds; }
                else if (_hookExited) _hookOpen = false;
            }
            catch { }
        }

        // Freezes the room's card rules once per captured room; the dispatch for that room reads
        // the frozen values.
        internal static void FreezeRoomFacts()
        {
            try
            {
                // Freezes once per latch room and never after the seal. Each read that fails
                // leaves its value at -1 or null.
                if (!_hookOpen || _hookTaken || (_frzValid && _frzRoom == _hookRoom)) return;
                _frzRoom = _hookRoom; _frzValid = true;
                _frzRule = -1; _frzVerdict = -1; _frzShared = -1; _frzProp = null;
                try
                {
                    _frzRule = RoomRules.SameCards ? 1 : 0;
                    // For example, with the rule on and FfaCardSequence not active this game, the
                    // verdict is 2.
                    _frzVerdict = _frzRule == 0 ? 0 : FfaCardSequence.ActiveThisGame ? 1 : 2;
                }
                catch { _frzRule = -1; _frzVerdict = -1; }
                try { _frzShared = VanillaCardSequence.SharedSlotsServed; } catch { _frzShared = -1; }
                try { _frzProp = RoomRules.LatchedProp; } catch { _frzProp = null; }
            }
            catch { }
        }

        /// <summary>
        /// Seals the latch at most once, and only for the round it captured.
        /// </summary>
        internal static void Dispatch(string seat, string other, string attach, bool rankedNow)
        {
            try
            {
                if (!_hookOpen || _hookTaken) return;
                // A dispatch past the exit window is a later game's word, never this round's.
                if (_hookExited && _sw.ElapsedMilliseconds - _hookExitedAtMs > FROZEN_MS) return;
                // Only the round this latch captured closes it.
                if (_hookRoom.Length == 0 || attach == null || !attach.StartsWith(_hookRoom + "_", StringComparison.Ordinal)) return;
                // The latch is marked sealed before the push, so a full ring still ends it and
                // later dispatches are ignored.
                _hookTaken = true;

                var e = Push(EV_SEAL);
                if (e == null) { _noRecordNote = " no record: the capture buffer was full at the dispatch"; return; }
                // Only ranked dispatches, or any dispatch while the test gate is on, produce a
                // stored record.
                e.Keep = rankedNow || CardDrawEvidenceTestGate.On;
                e.Seat = seat; e.Other = other; e.Attach = attach;
                try { e.End = SeatEvidence.NotedEnd; } catch { e.End = null; }
                // Frozen values are preferred. Without a freeze they are read live while still in
                // the room, and after an exit without a freeze Rule, Verdict and Closing stay -1.
                if (_frzValid && _frzRoom == _hookRoom)
                {
                    // Frozen for this round's room.
                    e.Rule = _frzRule; e.Verdict = _frzVerdict; e.Closing = _frzShared; e.RulesProp = _frzProp;
                }
                else if (!_hookExited)
                { try { e.Rule = RoomRules.SameCards ? 1 : 0; e.Verdict = e.Rule == 0 ? 0 : FfaCardSequence.ActiveThisGame ? 1 : 2; } catch { e.Rule = e.Verdict = -1; }
                    e.Closing = SharedNow(); try { e.RulesProp = RoomRules.LatchedProp; } catch { e.RulesProp = null; } }
                // Any refused push in this latch adds INC_LOST to the flags.
                e.Inc = _hookInc | (_hookLost > 0 ? CardDrawEvidenceCore.INC_LOST : 0);
                Array.Copy(_cost, e.Cost, COST_W * 6);
                e.Faulted = false;
            }
            catch { _noRecordNote = " no record: the capture failed"; }
        }

        // ---- census and game assembly (tick only) ----

        private sealed class Census
        {
            /// <summary>
            /// Ok only when the whole pool was read. Ix maps each card instance to its first index,
            /// and IndexOf uses it to turn cards into pool indices.
            /// </summary>
            internal bool Ok;
            internal bool Collision;
            internal int Count;
            internal readonly Dictionary<CardInfo, int> Ix = new Dictionary<CardInfo, int>(); // first index of an instance
            internal string[] Canon = new string[0];
            internal int[] Rar = new int[0];
            internal string Text = "";
            internal string Digest = "";
        }

        /// <summary>
        /// Drain-side state touched only from Tick and FlushOnQuit. _dG and _dRoom name the game
        /// being assembled, _dPool is its pool array, _dCensus its census and _game the CardGame.
        /// </summary>
        private static int _dG = -1;
        private static string _dRoom;
        private static CardInfo[] _dPool;
        private static Census _dCensus;
        private static CardDrawEvidenceCore.CardGame _game;
        /// <summary>
        /// The census summary with the pool class is logged once per launch.
        /// </summary>
        private static bool _poolClassLogged;

        private static Census TakeCensus(CardInfo[] cards)
        {
            var c = new Census();
            // A null pool gives an empty census with Ok false.
            if (cards == null) return c;
            try
            {
                c.Count = cards.Length;
                var canon = new string[cards.Length];
                var rar = new int[cards.Length];
                var items = new List<CardDrawEvidenceCore.CensusCard>(cards.Length);
                var cats = new List<KeyValuePair<int, string>>();
                for (int i = 0; i < cards.Length; i++)
                {
                    var ci = cards[i];
                    // A null entry keeps its index with an empty name and rarity -1, so indices
                    // stay aligned with the pool.
                    if (ci == null) { canon[i] = ""; rar[i] = -1; items.Add(new CardDrawEvidenceCore.CensusCard { Name = "" }); continue; }
                    // A card instance that appears twice keeps its first index.
                    if (!c.Ix.ContainsKey(ci)) c.Ix[ci] = i;
                    string raw = ci.gameObject.name;
                    string nm = raw;
                    // Canon uses the canonical name when the lookup returns one, else the raw
                    // name. The census text is built from the raw name.
                    try { nm = CardRarityLookup.GetCanonicalName(raw) ?? raw; } catch { }
                    canon[i] = nm;
                    rar[i] = (int)ci.rarity;
                    Gun gun = null;
                    try { gun = ci.GetComponent<Gun>(); } catch { }
                    items.Add(new CardDrawEvidenceCore.CensusCard
                    {
                        Name = raw, Rarity = rar[i], AllowMultiple = ci.allowMultiple,
                        Categories = CatNames(ci.categories, cats), Blacklisted = CatNames(ci.blacklistedCategories, cats),
                        Lock = (gun != null && gun.lockGunToDefault)
                    });
                }
                c.Canon = canon; c.Rar = rar;
                c.Text = CardDrawEvidenceCore.CensusText(items);
                c.Digest = CardDrawEvidenceCore.CensusDigest(c.Text);
                // Checks the category instance ids and names gathered by CatNames for two
                // different objects sharing a name.
                c.Collision = CardDrawEvidenceCore.CategoryNameCollision(cats);
                c.Ok = true;
            }
            catch { c.Ok = false; }
            if (c.Ok && !_poolClassLogged)
            {
                _poolClassLogged = true;
                string k = "?";
                // Reads PhotonNetwork's prefabPool by reflection only to name its type in the log:
                // "unset" when it is null and "?" when it cannot be read.
                try { var f = AccessTools.Field(typeof(PhotonNetwork), "prefabPool"); var v = f != null ? f.GetValue(null) : null; k = v != null ? v.GetType().Name : "unset"; } catch { }
                Plugin.Log.LogInfo(TAG + " census: " + c.Count.ToString(CultureInfo.InvariantCulture) + " cards, digest " + c.Digest + ", pool class " + k + (c.Collision ? ", CATEGORY NAME COLLISION (records read pool state collision)" : ""));
            }
            return c;
        }

        private static string[] CatNames(CardCategory[] a, List<KeyValuePair<int, string>> cats)
        {
            // A null array gives null. Null entries stay null, and each non-null category is added
            // to cats with its instance id.
            if (a == null) return null;
            var o = new string[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == null) o[i] = null;
                else { o[i] = a[i].name ?? ""; cats.Add(new KeyValuePair<int, string>(a[i].GetInstanceID(), o[i])); }
            }
            return o;
        }

        private static int IndexOf(CardInfo source)
        {
            int i;
            // -1 when the source is null, no census exists, or the card is not in the census.
            return source != null && _dCensus != null && _dCensus.Ix.TryGetValue(source, out i) ? i : -1;
        }

        private static CardDrawEvidenceCore.DealFacts FactsOf(Ev e)
        {
            return new CardDrawEvidenceCore.DealFacts(e.Gl, e.Hn, e.Sq);
        }

        // ---- the tick ----

        private sealed class Pending
        {
            /// <summary>
            /// One sealed, kept game waiting to be signed and queued. Env stays null until built,
            /// and Checked makes the pool recheck happen once.
            /// </summary>
            internal CardDrawEvidenceCore.CardGame Game;
            internal CardInfo[] PoolRef;
            internal string Seat, Other, Attach, End, Text, Env;
            internal int Rule, Verdict;
            internal long[][] Cost;
            internal CardDrawEvidenceCore.Profile Prof;
            internal bool Checked;
        }

        private static readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// Holding a fifth entry drops the oldest and leaves a note.
        /// </summary>
        private const int PENDING_CAP = 4;
        /// <summary>
        /// Clock time before which a normal tick does not build; SealGame sets it to 0 so the next
        /// tick builds.
        /// </summary>
        private static long _nextBuildMs;
        private static bool _buildFailLogged;

        private static void DrainEvents()
        {
            // Processes only the count present at entry, oldest first. An exception in one event
            // adds INC_FAULT to the current game and the loop moves on.
            int n = _evCount;
            for (int k = 0; k < n && k < EV_CAP; k++)
            {
                // The head advances before Take, so an event that throws is still consumed.
                var e = _ring[_evHead]; _evHead = (_evHead + 1) % EV_CAP; _evCount--;
                try { Take(e); }
                catch (Exception ex)
                {
                    if (_game != null) _game.Inc |= CardDrawEvidenceCore.INC_FAULT;
                    try { Plugin.Log.LogWarning(TAG + " event not taken: " + ex.GetType().Name); } catch { }
                }
            }
        }

        /// <summary>
        /// True when the event belongs to the game being assembled: that game exists, is unsealed,
        /// and matches the game number and room.
        /// </summary>
        private static bool Current(Ev e)
        { return _game != null && !_game.Sealed && e.G == _dG && e.Room == _dRoom; }

        private static void Take(Ev e)
        {
            switch (e.Kind)
            {
                case EV_PHASE:
                    // A phase of another game or room starts a new game. In the same game, a
                    // different pool array marks the pool "changed" through WorstPool.
                    if (!Current(e)) DrainBegin(e);
                    else if (e.Pool != null && e.Pool != _dPool)
                        _game.PoolState = CardDrawEvidenceCore.WorstPool(_game.PoolState, "changed");
                    if (e.Faulted) _game.Inc |= CardDrawEvidenceCore.INC_FAULT;
                    _game.OpenPhase(e.Role, e.Picks, e.Rs, e.Ro, e.Shared);
                    break;
                case EV_SEAL:
                    SealGame(e);
                    break;
                default:
                    // Events of any game not being assembled are dropped.
                    if (!Current(e)) break;
                    // A faulted event only adds the flag; its data is not used.
                    if (e.Faulted) { _game.Inc |= CardDrawEvidenceCore.INC_FAULT; break; }
                    switch (e.Kind)
                    {
                        case EV_SPAWN:
                            _game.Spawn(IndexOf(e.Src), e.Creator, FactsOf(e), e.Shared);
                            break;
                        case EV_ENDPICK:
                        {
                            var slots = new List<long>();
                            // Slot cards become pool indices, -1 for any not found.
                            for (int i = 0; i < e.SlotN && i < PLAYER_SCAN_CAP; i++) slots.Add(IndexOf(e.Slots[i]));
                            _game.EndPick(slots, e.SlotN, e.Pi, e.Vid, e.Pk, e.Wp, e.SenderOk, FactsOf(e), e.Shared);
                            break;
                        }
                        case EV_DONE:
                            _game.DonePicking(e.Shared);
                            break;
                        case EV_APPLY:
                        {
                            int src = IndexOf(e.Src);
                            for (int i = 0; i < e.TgtN && i < TARGET_CAP; i++) _game.Apply(e.Tgt[i], src, e.ApKind, e.Vid, e.Outcome);
                            // Targets past the 8 copied are counted only for APPLY_DONE outcomes.
                            if (e.TgtN > TARGET_CAP && e.Outcome == CardDrawEvidenceCore.APPLY_DONE) _game.ApOmit += e.TgtN - TARGET_CAP;
                            break;
                        }
                    }
                    break;
            }
        }

        // A new game's first phase: the census is taken here and the game is started.
        private static void DrainBegin(Ev e)
        {
            // Replaces the game in progress; its state is lost unless it was sealed before.
            _game = null; _dG = e.G; _dRoom = e.Room; _dPool = e.Pool;
            var cen = TakeCensus(e.Pool); _dCensus = cen;
            // Seeded only when the event was first and fully written; only then are the opening
            // order and held cards passed on.
            bool seeded = e.First && !e.Faulted;
            List<int> opening = null; var heldOn = new IList<int>[2];
            if (seeded)
            {
                opening = new List<int>();
                for (int i = 0; i < e.PoN && i < TARGET_CAP; i++) opening.Add(e.Po[i]);
                for (int r = 0; r < 2; r++) if (e.HeldN[r] >= 0)
                {
                    var l = new List<int>();
                    for (int i = 0; i < e.HeldN[r] && i < SLOT_SCAN_CAP; i++) l.Add(IndexOf(e.Held[r][i]));
                    heldOn[r] = l;
                }
            }
            // If the census failed, the pool size falls back to PoolLen with an empty digest.
            var g = new CardDrawEvidenceCore.CardGame(e.G, e.Ns, 1, cen.Ok ? cen.Count : e.PoolLen, cen.Ok ? cen.Digest : "", cen.Canon, cen.Rar, opening, heldOn);
            g.PoolState = !cen.Ok ? "not_run" : cen.Collision ? "collision" : "ok";
            // Held cards past the scan cap are counted as omitted.
            for (int r = 0; r < 2; r++) if (seeded && e.HeldN[r] > SLOT_SCAN_CAP) g.Held0Omit[r] += e.HeldN[r] - SLOT_SCAN_CAP;
            if (!seeded) g.Inc |= CardDrawEvidenceCore.INC_FIRST;
            _game = g;
        }

        private static void SealGame(Ev e)
        {
            // A faulted seal, or one for a game not being assembled, produces nothing; the note is
            // left only when the record was wanted.
            if (e.Faulted || !Current(e))
            {
                if (e.Keep) _noRecordNote = " no record: the game the dispatch sealed was not captured";
                return;
            }
            var g = _game;
            // Closes with the closing shared count, adds the latch's flags, then seals, after
            // which later events of this game are no longer Current.
            g.Close(e.Closing);
            g.Inc |= e.Inc;
            g.Seal();
            if (!e.Keep) return;
            var cost = new long[6][];
            // Splits the flat cost snapshot into six arrays of COST_W values, one per hook.
            for (int k = 0; k < 6; k++) { cost[k] = new long[COST_W]; Array.Copy(e.Cost, k * COST_W, cost[k], 0, COST_W); }
            // With four entries already waiting, the oldest is dropped to make room.
            if (_pending.Count >= PENDING_CAP) { _pending.RemoveAt(0); _noRecordNote = " a captured record was dropped before it was persisted: too many waiting"; }
            _pending.Add(new Pending
            {
                Game = g, PoolRef = _dPool, Seat = e.Seat, Other = e.Other, Attach = e.Attach, End = e.End,
                Rule = e.Rule, Verdict = e.Verdict, Cost = cost,
                Prof = new CardDrawEvidenceCore.Profile { Rules = e.RulesProp ?? "" }
            });
            _nextBuildMs = 0;
        }

        private static void DrainNotes()
        {
            // Logs each hook's fault note as C1..C6 and the no-record note, clearing each so it is
            // logged once.
            for (int i = 0; i < 6; i++)
            {
                string n = _faultNote[i];
                if (n != null) { _faultNote[i] = null; Plugin.Log.LogWarning(TAG + " C" + (i + 1).ToString(CultureInfo.InvariantCulture) + " fault (counted, once per game): " + n); }
            }
            if (_noRecordNote != null) { string n = _noRecordNote; _noRecordNote = null; Plugin.Log.LogWarning(TAG + n); }
        }

        // Per frame outside combat: refresh the gate, drain the ring and build pending records.
        internal static void Tick()
        {
            // Notes are logged every frame. While combat is live the drain and build wait, so hook
            // events stay in the ring until combat ends.
            try { DrainNotes(); if (SeatEvidence.CombatLive()) return; RefreshGate(); DrainEvents(); BuildPending(false); }
            catch { }
        }

        // On quit: drain the ring and keep pending records for the next launch.
        internal static void FlushOnQuit()
        {
            // Runs without the combat check and builds at once, spooling rather than enqueueing.
            try { DrainNotes(); DrainEvents(); BuildPending(true); }
            catch { }
        }

        // Records wait until the identity hashes are ready; on the quit path they are completed at once.
        private static bool IdentityReadyOrStart(bool now)
        {
            bool ready = false;
            try { ready = SeatEvidence.IdentityReady; } catch { }
            if (ready) return true;
            if (now) { try { SeatEvidence.CompleteIdentityNow(); } catch { } return true; }
            try { SeatEvidence.StartHashing(); } catch { }
            return false;
        }

        private static void BuildPending(bool now)
        {
            // Outside the quit path, the build waits for the backoff time.
            if (_pending.Count == 0) return;
            if (!now && _sw.ElapsedMilliseconds < _nextBuildMs) return;
            if (!IdentityReadyOrStart(now)) return;
            // k never advances: each entry is either removed or the pass breaks, so the loop
            // always works on the front entry.
            for (int k = 0; k < _pending.Count;)
            {
                var p = _pending[k];
                try
                {
                    // The envelope is built once; an entry kept after a failed write reuses it.
                    if (p.Env == null)
                    {
                        string stable = null;
                        try { stable = SeatEvidence.StableOf(p.Attach); } catch { }
                        // The entry is dropped when no stable key comes from attach or when either
                        // seat id fails the id check.
                        if (stable == null || !SeatEvidenceCore.IsSteamId(p.Seat) || !SeatEvidenceCore.IsSteamId(p.Other))
                        { _pending.RemoveAt(k); Plugin.Log.LogWarning(TAG + " no record: game key or seat ids outside the contract"); continue; }
                        if (!p.Checked)
                        {
                            p.Checked = true;
                            var shut = TakeCensus(p.PoolRef);
                            // A new census of the same pool array is compared with the game's
                            // digest, and WorstPool keeps the worse of the two states.
                            string ps = !shut.Ok ? "not_run" : shut.Collision ? "collision" : shut.Digest != p.Game.Digest ? "changed" : "ok";
                            p.Game.PoolState = CardDrawEvidenceCore.WorstPool(p.Game.PoolState, ps);
                        }
                        var pr = p.Prof;
                        pr.GameSha = SeatEvidence.GameDllSha; pr.GameState = SeatEvidence.GameDllState;
                        pr.ModSha = SeatEvidence.OwnDllSha; pr.ModState = SeatEvidence.OwnDllState;
                        string build = null;
                        try { build = PeerBuild.BuildValue(); } catch { }
                        // Three empty parts stand in when the build value cannot be split.
                        pr.Build = SeatEvidenceCore.SplitBuild(build) ?? new[] { "", "", "" };

                        // Over budget, the record is reduced to fit.
                        string jt = CardDrawEvidenceCore.Budget(p.Game.Record(p.End, pr, p.Rule, p.Verdict, p.Cost), CardDrawEvidenceCore.RECORD_MAX_BYTES);
                        // The signature covers the canonical form of the same seat, other, stable
                        // key, attach and record that go into the envelope.
                        string sig = ApiClient.SeatEvidenceSig(CardDrawEvidenceCore.Canonical(p.Seat, p.Other, stable, p.Attach, jt));
                        string env = CardDrawEvidenceCore.Envelope(p.Seat, p.Other, stable, p.Attach, jt, sig);
                        if (env == null) { _pending.RemoveAt(k); Plugin.Log.LogWarning(TAG + " no record: the envelope is outside the contract"); continue; }
                        p.Text = jt; p.Env = env;
                    }
                    // The quit path writes to the closing spool under "k", and a normal tick
                    // enqueues.
                    bool done = now ? SeatEvidence.SpoolClosing("k", p.Env) : SeatEvidence.EnqueueCard(p.Env);
                    if (!done)
                    {
                        // The queue file was not replaced: keep the record pending, retry on a
                        // backoff and halt the pass for this frame.
                        _nextBuildMs = _sw.ElapsedMilliseconds + 5000;
                        if (!_buildFailLogged) { _buildFailLogged = true; Plugin.Log.LogWarning(TAG + " record not persisted yet (the queue file was not replaced): kept and tried again"); }
                        break;
                    }
                    // A successful write re-arms the once-only warning for the next failure.
                    _pending.RemoveAt(k); _buildFailLogged = false;
                    var g = p.Game;
                    Plugin.Log.LogInfo(TAG + (now ? " record kept for the next launch: " : " record queued: ") + p.Text.Length.ToString(CultureInfo.InvariantCulture) + " bytes, phases " + (g.Tot[0][0] + g.Tot[1][0]).ToString(CultureInfo.InvariantCulture) + ", hands " + (g.Tot[0][1] + g.Tot[1][1]).ToString(CultureInfo.InvariantCulture) + ", inc " + g.Inc.ToString(CultureInfo.InvariantCulture) + ", pool " + g.PoolState + ", end " + (p.End ?? "game_over") + (CardDrawEvidenceTestGate.On ? ", TEST GATE OVERRIDE" : ""));
                }
                catch (Exception e)
                { _pending.RemoveAt(k); try { Plugin.Log.LogWarning(TAG + " no record: " + e.GetType().Name); } catch { } }
            }
        }

        // ---- boot line: which card hooks are attached ----

        private static readonly string[][] HOOKS = {
            new[]{"C1", "CardChoice", "StartPick", "CardDrawEvidence_StartPickPatch"},
            new[]{"C2", "CardInfo", "Awake", "CardDrawEvidence_CardAwakePatch"},
            new[]{"C3", "CardChoice", "RPCA_DoEndPick", "CardDrawEvidence_EndPickPatch"},
            new[]{"C4", "CardChoice", "RPCA_DonePicking", "CardDrawEvidence_DonePickingPatch"},
            new[]{"C5", "ApplyCardStats", "RPCA_Pick", "CardDrawEvidence_PickPatch"},
            new[]{"C6", "ApplyCardStats", "OFFLINE_Pick", "CardDrawEvidence_OfflinePickPatch"}
        };

        /// <summary>
        /// For each row, finds the method and searches Harmony's prefixes, postfixes and finalizers
        /// for one declared by the named class. It logs info when all six are attached and an error
        /// listing those that are not.
        /// </summary>
        internal static void BootLine()
        {
            try
            {
                var types = new Dictionary<string, Type> { { "CardChoice", typeof(CardChoice) }, { "CardInfo", typeof(CardInfo) }, { "ApplyCardStats", typeof(ApplyCardStats) } };
                var attached = new List<string>();
                var missing = new List<string>();
                foreach (var h in HOOKS)
                {
                    bool ok = false;
                    try
                    {
                        var m = AccessTools.Method(types[h[1]], h[2]);
                        var info = m != null ? Harmony.GetPatchInfo(m) : null;
                        if (info != null)
                            foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                                if (p.PatchMethod != null && p.PatchMethod.DeclaringType != null && p.PatchMethod.DeclaringType.Name == h[3]) ok = true;
                    }
                    catch { ok = false; }
                    (ok ? attached : missing).Add(h[0] + " " + h[1] + "." + h[2]);
                }
                string line = "[CARD-EV] card draw evidence patches attached " + attached.Count.ToString(CultureInfo.InvariantCulture) + "/" + HOOKS.Length.ToString(CultureInfo.InvariantCulture) + ": " + string.Join(", ", attached.ToArray());
                if (missing.Count == 0) Plugin.Log.LogInfo(line);
                else Plugin.Log.LogError(line + "; NOT attached: " + string.Join(", ", missing.ToArray()));
                if (CardDrawEvidenceTestGate.On) Plugin.Log.LogWarning(TAG + " test gate override present: " + CardDrawEvidenceTestGate.Marker);
            }
            catch (Exception e) { try { Plugin.Log.LogWarning(TAG + " boot line failed: " + e.GetType().Name); } catch { } }
        }

        // ---- census dump ----

        private static long _dumpWaitFromMs = -1;
        /// <summary>
        /// Wait of 15000 ms for the game dll identity before the dump is written anyway.
        /// </summary>
        internal const long DUMP_HASH_WAIT_MS = 15000;
        private static bool _dumpBound;
        private static bool _dumpOn;
        private static bool _dumpDone;

        // Menu only: with the debug option on, writes the card pool census to the config folder once
        // per launch. Nothing is sent.
        internal static void EnsureCensusDump()
        {
            try
            {
                if (_dumpDone) return;
                if (CardChoice.instance == null || PhotonNetwork.InRoom) return;
                if (!_dumpBound)
                {
                    _dumpBound = true;
                    var cf = Plugin.ConfigFileForLevers;
                    if (cf != null) _dumpOn = cf.Bind("Debug", "CardPoolCensusDump", false, "Development only: at the menu, write this seat's card pool census (the attributes the deal's rules read) and its digest to CompetitiveRounds.card-census.json in the config folder, once per launch. Nothing is sent.").Value;
                    if (!_dumpOn) { _dumpDone = true; return; }
                    _dumpWaitFromMs = _sw.ElapsedMilliseconds;
                }
                // Wait for the identity resolution so the census names the game dll that served it;
                // past the bounded wait the census is written anyway, named as pending.
                string hs = "";
                string hh = "";
                try { hs = SeatEvidence.GameDllState; hh = SeatEvidence.GameDllSha; } catch { }
                if (hs == "pending")
                {
                    // Returns until 15 s have passed since the option was read, then forces the
                    // identity and reads its state again.
                    if (_sw.ElapsedMilliseconds - _dumpWaitFromMs < DUMP_HASH_WAIT_MS) return;
                    try { SeatEvidence.CompleteIdentityNow(); } catch { }
                    try { hs = SeatEvidence.GameDllState; hh = SeatEvidence.GameDllSha; } catch { }
                }
                // Marked done before writing, so a failed read or write is not retried this
                // launch.
                _dumpDone = true;
                var cen = TakeCensus(CardChoice.instance.cards);
                if (!cen.Ok) { Plugin.Log.LogError(TAG + " census dump FAILED: the pool could not be read; nothing written"); return; }
                if (cen.Collision) { Plugin.Log.LogError(TAG + " census dump FAILED: two category objects share a name; nothing written"); return; }
                int ns = CardChoice.instance.transform.childCount;
                var doc = new SeatEvidenceCore.JObj()
                    .Add("census_version", 1L)
                    .Add("digest", cen.Digest)
                    .Add("card_count", (long)cen.Count)
                    .Add("slot_count", (long)ns)
                    .Add("game_dll", new List<object> { hs == "ok" ? hh : "", hs == "ok" ? "ok" : hs })
                    .Add("census_text", cen.Text);
                var file = Path.Combine(Paths.ConfigPath, "CompetitiveRounds.card-census.json");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(file, SeatEvidenceCore.Json(doc), new UTF8Encoding(false));
                Plugin.Log.LogInfo(TAG + " census dump written to CompetitiveRounds.card-census.json: digest " + cen.Digest + ", " + cen.Count.ToString(CultureInfo.InvariantCulture) + " cards, " + ns.ToString(CultureInfo.InvariantCulture) + " slots");
            }
            catch (Exception e)
            { _dumpDone = true; try { Plugin.Log.LogWarning(TAG + " census dump failed: " + e.GetType().Name); } catch { } }
        }
    }
}
