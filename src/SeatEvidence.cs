/*
 * Records timing and combat observations for one 1v1 game at a time, covering the local player and
 * a single opponent, and turns them into signed records that are saved to a JSONL queue and posted
 * later. Game hooks feed static counters and bounded lists. Each hook ties its event to the Photon
 * RPC being handled by reading a small stack of RPC contexts that EnterRpc and ExitRpc maintain.
 * Dispatch moves one game's buffers into a Capture and starts fresh ones. Tick, when no combat is
 * live, aggregates and signs captures, saves them to the queue and sends at most one request at a
 * time. The queue is written as numbered generations through a temporary file; records built at
 * quit go to separate closing files that a later Load merges in, and DLL hashing runs on a
 * background thread that publishes through volatile fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace CompetitiveRounds
{
    // Observational seat evidence. The mod measures; the server decides. Nothing below
    // writes game state, and every failure inside a hook is swallowed. The record is
    // built aggregate-only.
    internal static class SeatEvidence
    {
        /// <summary>
        /// Prefix of every log line written here; DrainNotes prepends it to each stored note, and
        /// those notes begin with a space.
        /// </summary>
        internal const string TAG = "[SEAT-EV]";
        // Fixed origin for the monotonic send clock, set once per process.
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds since the process-wide stopwatch started. Every local deadline here uses it
        /// (sampling cadence, retry backoff, the frozen window, the flight limit), and the record's
        /// MonoSend is taken from it.
        /// </summary>
        internal static long SwMs => _sw.ElapsedMilliseconds;

        /// <summary>
        /// RouteOf maps the one-letter queue codes onto these paths; any code it does not
        /// recognise, including "e", goes to ROUTE_RECORD.
        /// </summary>
        private const string ROUTE_RECORD = "/api/v1/matches/seat-evidence";
        private const string ROUTE_COMPAT = "/api/v1/client/compat-outcome";
        private const string ROUTE_CARD = "/api/v1/matches/card-evidence";
        private const string ROUTE_COMBAT = "/api/v1/matches/combat-evidence";
        private const string ROUTE_IDENTITY = "/api/v1/matches/identity-clock-evidence";

        // ---- one-game state ----
        private static bool _open; // a game is being noted
        /// <summary>
        /// Captured at BeginGame. A frozen game can only dispatch when the attach key starts with
        /// this name followed by "_", so an empty name never matches.
        /// </summary>
        private static string _room = "";
        /// <summary>
        /// Every hook compares a sender or view owner with this value. Zero blocks all of them,
        /// because they reject a zero actor or require this to be nonzero.
        /// </summary>
        private static int _oppActor; // opponent actor; 0 = none / ambiguous
        private static int _localActor;
        private static bool _masterAtStart;
        private static bool _rankedAtStart;
        /// <summary>
        /// Example: a room left at SwMs 500000 can still be dispatched by a matching attach key
        /// until SwMs 620000, then never.
        /// </summary>
        private static bool _frozen; // room exited while open; one late dispatch allowed
        private static long _frozenAtMs;
        internal const long FROZEN_MS = 120000L; // late dispatch window for the same room
        /// <summary>
        /// NoteEnd accepts only the first valid kind per game. ClearEnd resets it only while the
        /// game is open, and the log shows "game_over" when it stays null.
        /// </summary>
        private static string _end; // NotedEnd at close
        /// <summary>
        /// Bounds _impDistinct. Once 8192 ids are held, further unblocked ids are not added, so the
        /// distinct count in the record stops at 8192.
        /// </summary>
        private const int IMP_DISTINCT_CAP = 8192;
        /// <summary>
        /// Counts plain opponent shots whose stamp gap is shorter than the gun's cooldown (see
        /// ShotArrived).
        /// </summary>
        private static long _fireFloor;
        /// <summary>
        /// Counts received keyed kind-0 blocks whose block timer did not reset.
        /// </summary>
        private static long _blkFaults;
        /// <summary>
        /// Blocks that could not be tied to an RPC stamp or to a root block.
        /// </summary>
        private static long _unpairBlocks;
        /// <summary>
        /// Hits that could not be paired with a stamp or with damage, plus hit frames refused
        /// because the frame stack was full.
        /// </summary>
        private static long _unpairHits;
        /// <summary>
        /// Server stamp of the previous plain opponent shot; ShotArrived measures each new shot's
        /// gap against it.
        /// </summary>
        private static int _lastFireStamp;
        private static bool _hasFireStamp;
        /// <summary>
        /// Set when the local first block starts outside any RPC frame; BlockSent clears it once
        /// the matching outgoing RPCAO_DoBlock carries a stamp.
        /// </summary>
        private static bool _ownOpenPending;
        /// <summary>
        /// Server time when the pending local block started; BlockSent uses it as the start of that
        /// block's send age.
        /// </summary>
        private static int _ownOpenStamp;
        /// <summary>
        /// DamageArrived writes index 6 of this array in place and then clears the reference, so
        /// one damage event settles at most one hit.
        /// </summary>
        private static long[] _awaitDamage; // the last unblocked incoming hit, waiting for its damage

        // ---- clock and network samples ----
        private static long _sw0;
        /// <summary>
        /// Anchors taken at BeginGame for ClockPpm; _server0 of 0 means no server clock was
        /// readable, and _clockAnchored stays false.
        /// </summary>
        private static int _server0;
        private static float _unscaled0;
        /// <summary>
        /// Sum of TimeHandler.deltaTime, added once per Tick while a game is open, compared by
        /// ClockPpm with the stopwatch.
        /// </summary>
        private static double _thAccum;
        private static bool _clockAnchored;
        /// <summary>
        /// Fed every 3 s by SamplePing; Dispatch computes the average by integer division, or 0
        /// when there were no samples.
        /// </summary>
        private static long _rttSum;
        private static long _rttN;
        private static long _rttMax;
        /// <summary>
        /// Number of changes to Photon's internal server time offset seen by ReadOffset. It is also
        /// stored with each age sample so later aggregation can tell which samples followed an
        /// offset change.
        /// </summary>
        private static long _offUpdates;
        /// <summary>
        /// Largest single offset change in ms since the game began.
        /// </summary>
        private static long _offStepMax;
        private static bool _offHas;
        private static int _offLast;
        /// <summary>
        /// SwMs of the next ping sample; ResetGame sets it to 0 so the first Tick of a game samples
        /// at once.
        /// </summary>
        private static long _nextSampleMs;
        private static bool _oppSampleDue;
        /// <summary>
        /// Last successfully parsed "cr_gstats" value in ParsePub order; a failed parse keeps the
        /// previous one, null until one succeeds.
        /// </summary>
        private static long[] _oppPub;
        /// <summary>
        /// Resolved once by reflection in ReadOffset; any failure sets _offUnreadable, and offset
        /// reading stops for the process.
        /// </summary>
        private static FieldInfo _peerField;
        private static FieldInfo _offField;
        private static bool _offUnreadable;
        /// <summary>
        /// At most this many property keys are scanned per sample, counting keys that are not
        /// strings.
        /// </summary>
        private const int OPP_KEYS_SCAN_CAP = 256;

        // ---- RPC context and hook frames ----
        private const int CTX_CAP = 16;
        /// <summary>
        /// EnterRpc keeps counting depth beyond CTX_CAP without storing a frame; RpcTop and
        /// TopFrame then report no frame for those levels.
        /// </summary>
        private static readonly Ctx[] _ctx = new Ctx[CTX_CAP];
        private static int _ctxDepth;
        private const int BF_CAP = 8;
        /// <summary>
        /// BlockEnter pushes one frame per block and returns its slot; BlockExit pops back to that
        /// slot. At depth 8 BlockEnter returns -1 and the block is not recorded.
        /// </summary>
        private static readonly BlockFrame[] _bf = new BlockFrame[BF_CAP];
        private static int _bfDepth;
        private const int HF_CAP = 8;
        /// <summary>
        /// Hit frames for local shots on the opponent that arrived outside a DoHit RPC; a full
        /// stack counts the hit as unpaired.
        /// </summary>
        private static readonly HitFrame[] _hf = new HitFrame[HF_CAP];
        private static int _hfDepth;
        // Photon RPC event keys: view id, server stamp, method name, method index.
        private static readonly object K0 = (byte)0;
        /// <summary>
        /// Keys are boxed once as byte. A Photon hashtable compares keys by Equals, and a boxed int
        /// 2 does not equal a boxed byte 2, so the byte type matters.
        /// </summary>
        private static readonly object K2 = (byte)2;
        private static readonly object K3 = (byte)3;
        private static readonly object K5 = (byte)5;

        // ---- compat-outcome session state ----
        private static string _compatOutcome; // "finding" | "not_run" while unsent
        /// <summary>
        /// Set together with _compatOutcome by NoteCompat and read when the outcome is signed and
        /// queued.
        /// </summary>
        private static List<string> _compatPlugins;
        /// <summary>
        /// SwMs before which CompatTick does not try again; pushed 5 s ahead after a failed save.
        /// </summary>
        private static long _compatNextTryMs;

        // ---- cheap-stats stream markers ----
        private static SeatEvidenceCore.AgeStats _ageView = new SeatEvidenceCore.AgeStats(11u);
        /// <summary>
        /// _ageView takes view stamps from NoteView; _ageRpc takes every stamped opponent RPC;
        /// _ageHit and _ageBlk take the DoHit and DoBlock subsets of those RPCs.
        /// </summary>
        private static SeatEvidenceCore.AgeStats _ageRpc = new SeatEvidenceCore.AgeStats(12u);
        private static SeatEvidenceCore.AgeStats _ageHit = new SeatEvidenceCore.AgeStats(13u);
        private static SeatEvidenceCore.AgeStats _ageBlk = new SeatEvidenceCore.AgeStats(14u);
        // Per-view sample log and the cadence state.
        private static SeatEvidenceCore.SampleLog _samples = new SeatEvidenceCore.SampleLog();
        /// <summary>
        /// Receives each opponent view stamp with the local ms it arrived; Aggregate reduces it to
        /// five values.
        /// </summary>
        private static SeatEvidenceCore.Cadence _cad = new SeatEvidenceCore.Cadence();
        // Four bounded event lists.
        private static SeatEvidenceCore.EventList _blkSent = new SeatEvidenceCore.EventList();
        /// <summary>
        /// _blkSent holds local keyed blocks, _hitRecv opponent hits on the local player, _blkRecv
        /// opponent blocks seen here, and _hitSent local hits on the opponent; each list's Omitted
        /// count goes into rec.Omit.
        /// </summary>
        private static SeatEvidenceCore.EventList _hitRecv = new SeatEvidenceCore.EventList();
        private static SeatEvidenceCore.EventList _blkRecv = new SeatEvidenceCore.EventList();
        private static SeatEvidenceCore.EventList _hitSent = new SeatEvidenceCore.EventList();
        // Within-send ordinals, one counter per list.
        private static readonly SeatEvidenceCore.Ordinals _ordBlkSent = new SeatEvidenceCore.Ordinals();
        /// <summary>
        /// One ordinal counter per list, keyed by the values passed to Next. ResetGame clears them;
        /// Handover leaves them alone.
        /// </summary>
        private static readonly SeatEvidenceCore.Ordinals _ordBlkRecv = new SeatEvidenceCore.Ordinals();
        private static readonly SeatEvidenceCore.Ordinals _ordHitRecv = new SeatEvidenceCore.Ordinals();
        private static readonly SeatEvidenceCore.Ordinals _ordHitSent = new SeatEvidenceCore.Ordinals();
        // The two hit windows backing the hit lists.
        private static readonly SeatEvidenceCore.HitWindow _winRecv = new SeatEvidenceCore.HitWindow();
        /// <summary>
        /// Offer returns true when a hit can be listed at once; otherwise the window holds it until
        /// Admit passes a block stamp to Block, which returns the held hits for listing.
        /// </summary>
        private static readonly SeatEvidenceCore.HitWindow _winSent = new SeatEvidenceCore.HitWindow();
        // Remote shots by init path: plain, no ammo use, separate gun.
        private static readonly long[] _shots = new long[3];
        // Incoming impacts: all, blocked, plus the distinct unblocked projectile ids.
        private static readonly long[] _imp = new long[3];
        /// <summary>
        /// Distinct ids of unblocked incoming projectiles; Dispatch stores only its count in
        /// rec.Imp[2].
        /// </summary>
        private static HashSet<int> _impDistinct = new HashSet<int>();
        // Outgoing hit decisions: all, blocked.
        private static readonly long[] _dec = new long[2];
        // Push sums: damage, force, paired, damage-alone, force-alone, inert, dot.
        private static readonly long[] _push = new long[7];
        // Block reset state of one character copy.
        private sealed class Copy
        {
            /// <summary>
            /// EverReset: some reset of this copy's block timer was seen. HasLast with LastTb,
            /// LastKind and LastOrd name the keyed block behind the latest reset. HasRoot with
            /// RootTb hold the stamp of the latest kind-0 block, which echo blocks inherit.
            /// </summary>
            internal bool EverReset, HasLast, HasRoot;
            internal int LastTb, LastKind, LastOrd, RootTb;
            internal void Clear()
            {
                EverReset = HasLast = HasRoot = false;
                LastTb = LastKind = LastOrd = RootTb = 0;
            }
        }
        /// <summary>
        /// _mine is the locally owned character, _opp the opponent's copy; CopyOf decides which one
        /// a component belongs to.
        /// </summary>
        private static readonly Copy _mine = new Copy();
        private static readonly Copy _opp = new Copy();
        /// <summary>
        /// Last "cr_build" string read from the opponent's custom properties.
        /// </summary>
        private static string _oppBuild = "";
        /// <summary>
        /// String keys of the opponent's custom properties, replaced as a whole on each sample and
        /// reduced by OtherCaps at aggregation.
        /// </summary>
        private static List<string> _oppKeys = new List<string>();
        // Dispatch output: the record is persisted by the queue, never HTTP-posted inline.
        private sealed class Capture
        {
            /// <summary>
            /// R is filled at Dispatch and completed in BuildCaptures; Env is non-null once the
            /// signed envelope is built, and a capture with Env set is only waiting to be saved.
            /// </summary>
            internal SeatEvidenceCore.Record R;
            internal string Seat, Other, Attach, Stable;
            internal string Text, Env;
            internal bool FromToken;
            internal bool Aggregated;
            // Buffers moved in at dispatch; released after aggregation.
            internal SeatEvidenceCore.AgeStats AgeView, AgeRpc, AgeHit, AgeBlk;
            internal SeatEvidenceCore.SampleLog Samples;
            internal SeatEvidenceCore.Cadence Cad;
            internal SeatEvidenceCore.EventList BlkSent, HitRecv, BlkRecv, HitSent;
            internal List<string> OppKeys;
        }
        /// <summary>
        /// Kind is 0 for a keyed block that is not effects-only, 1 for a keyed effects-only block,
        /// 3 for an echo keyed to the root stamp, and -1 for the local first block awaiting its
        /// send stamp. Ta is the server time when a received block started.
        /// </summary>
        private struct BlockFrame
        {
            internal bool Live, Mine, Keyed, Recv;
            internal int Tb, Kind, Ord, Ta;
            internal bool OnlyEffects;
            internal Block B;
        }
        /// <summary>
        /// Consumed marks a frame already claimed by TopFrame with take set, so one RPC keys at
        /// most one block or hit.
        /// </summary>
        private struct Ctx
        {
            internal int Stamp, ViewId, Sender;
            internal string Method;
            internal bool HasStamp, Consumed;
        }
        /// <summary>
        /// Path1 frames are local hits on the opponent made outside a DoHit RPC. Their Stamp is
        /// filled in by DamageArrived from a SendTakeDamage RPC sent by the local actor inside the
        /// hit.
        /// </summary>
        private struct HitFrame
        {
            internal bool Live, Path1, HasStamp, Blocked;
            internal int Pid, Stamp;
            internal SeatEvidenceCore.LastReset Reset;
        }
        /// <summary>
        /// Dispatch keeps at most four captures waiting; a fifth pushes out the oldest and leaves a
        /// note.
        /// </summary>
        private const int CAPTURE_CAP = 4;
        private static readonly List<Capture> _captures = new List<Capture>();
        private const int NOTES_CAP = 8;
        /// <summary>
        /// Dispatch only stores warning texts here, and BuildCaptures logs them on the next Tick
        /// through DrainNotes. Notes beyond eight are not kept.
        /// </summary>
        private static readonly string[] _notes = new string[NOTES_CAP];
        private static int _noteCount;

        // ---- static state ----
        internal const string ID_PENDING = "pending";
        /// <summary>
        /// Written by the hashing thread and read on the main thread. Each state is "pending",
        /// "ok", "no_location" or "read_failed", and the SHA is empty unless the state is "ok".
        /// </summary>
        private static volatile string _dllSha = "";
        private static volatile string _dllState = "pending";
        private static volatile string _gameSha = "";
        private static volatile string _gameState = "pending";
        /// <summary>
        /// Null when reading the assembly location threw, empty when the assembly has no location.
        /// </summary>
        private static string _ownPath, _gamePath;
        private static bool _hashStarted;
        /// <summary>
        /// Only "pass" or "not_run"; copied into each record at Dispatch.
        /// </summary>
        private static string _compat = "not_run";
        private static int _sendPhase; // 0 waiting, 1 session, 2 done
        /// <summary>
        /// SwMs when phase 1 began; CompatSenderStep receives the time elapsed since then.
        /// </summary>
        private static long _sendStartMs;
        private static long _nextAuthMs; // throttles one auth on a weak fallback identity

        // Queue. One JSONL file.
        private static readonly List<SeatEvidenceCore.Pending> _queue = new List<SeatEvidenceCore.Pending>();
        /// <summary>
        /// The queue file has been read at least once this process.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// At most one request is in flight; Pump does nothing while this is set.
        /// </summary>
        private static bool _inFlight;
        /// <summary>
        /// Dispatch resets this to 0, so a new capture is tried on the next tick.
        /// </summary>
        private static long _nextCaptureTryMs;   // a failed capture backs off instead of retrying every tick
        private static bool _captureFailLogged;  // once per episode
        /// <summary>
        /// SwMs of the next Pump pass; an enqueue, a ready session or a spool merge sets it to 0 so
        /// the pass runs on the next tick.
        /// </summary>
        private static long _nextPumpMs;
        // The in-memory queue may no longer match the file; re-read before the next use.
        private static bool _stale;
        // Queue file generation; each save writes the next one.
        private static long _gen;
        /// <summary>
        /// When the queue is full, Enqueue and AdmitClosing drop the oldest entry; Adopt keeps only
        /// the last 64 entries from disk.
        /// </summary>
        private const int QUEUE_CAP = 64;
        // Closing writer: one new file per record at quit. Load adopts these files; a file
        // whose entries were adopted but whose trailer is missing is set aside instead of
        // deleted, and a file not fully adopted is kept for a later look.
        private const string SPOOL_PREFIX = "CompetitiveRounds.seat-evidence.closing-";
        /// <summary>
        /// A closing file whose entries were all merged but which lacks a verified trailer is
        /// renamed with this suffix.
        /// </summary>
        private const string UNVERIFIED_SUFFIX = ".unverified";
        /// <summary>
        /// At most 16 closing files are merged per Load; _spoolChecked stays false while more
        /// remain.
        /// </summary>
        private const int SPOOL_CAP = 16;
        /// <summary>
        /// Numbers closing files within this process, so two files written in the same tick still
        /// get different names.
        /// </summary>
        private static int _spoolSeq;
        /// <summary>
        /// Set once no closing files remain to merge, which lets Load take its fast path.
        /// </summary>
        private static bool _spoolChecked;
        /// <summary>
        /// Closing files left in place this process; later scans skip them, so they are not merged
        /// again on every Load.
        /// </summary>
        private static readonly HashSet<string> _spoolKept = new HashSet<string>(StringComparer.Ordinal);
        // Save outcomes: file replaced, only the temporary copy written, neither, unknown.
        private const int SAVED = 2, IN_TEMP = 1, ABSENT = 0, UNKNOWN = -1;

        // ---- missed-answer bound ----
        // All mutated on the main thread only.
        private static long _flightSeq;
        /// <summary>
        /// Incremented for each send. The answer callback carries its own id, and an answer whose
        /// id no longer matches _flightId is dropped.
        /// </summary>
        private static long _flightId;        // 0 = nothing in flight
        private static string _flightRoute;
        private static string _flightBody;
        private static long _flightAtMs;      // send moment, for the flight limit
        // The answer, copied by the callback and taken on the next tick.
        private static bool _answerLeft;
        private static bool _answerOk;
        private static string _answerText;
        private static bool _answerCarried;
        /// <summary>
        /// Number of stale answers dropped this launch; it appears in each drop's log line.
        /// </summary>
        private static int _lateAnswersDropped;

        // A flight with no answer after this long is held for the next launch.
        private const long FLIGHT_LIMIT_MS = 60000L;
        /// <summary>
        /// OnAnswer writes this last. Being volatile, it makes the answer fields written before it
        /// visible to TakeAnswer once it reads true.
        /// </summary>
        private static volatile bool _answered; // set by the answer callback

        /// <summary>
        /// Photon's server clock in ms as an int; 0 when it cannot be read, which BeginGame and
        /// ClockPpm treat as no clock.
        /// </summary>
        private static int ServerNow()
        {
            try { return PhotonNetwork.ServerTimestamp; }
            catch { return 0; }
        }

        /// <summary>
        /// The end kind noted for the current or last game; null when none was accepted.
        /// </summary>
        internal static string NotedEnd => _end;

        // ---- game lifecycle ----
        internal static void BeginGame(bool oneVOne, bool rankedAtStart)
        {
            try
            {
                // Runs first, so even a game that does not open here clears the previous game's
                // counters and gets fresh buffers.
                ResetGame();
                _open = oneVOne;
                if (!_open) return;
                try
                {
                    // A missing room or name yields an empty string, which later keeps a frozen
                    // game from dispatching.
                    _room = PhotonNetwork.CurrentRoom == null ? "" : (PhotonNetwork.CurrentRoom.Name ?? "");
                }
                catch { _room = ""; }
                _rankedAtStart = rankedAtStart;
                try { _masterAtStart = PhotonNetwork.IsMasterClient; }
                catch { _masterAtStart = false; }
                try { _localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0; }
                catch { _localActor = 0; }
                // Resolved once here; SampleOpponent retries while it is still zero.
                ResolveOpponent();
                // The stopwatch, server clock, unscaled time and handler-time anchors are taken
                // together, so ClockPpm compares intervals that start at the same moment.
                _sw0 = SwMs;
                _server0 = ServerNow();
                _unscaled0 = Time.unscaledTime;
                _thAccum = 0d;
                _clockAnchored = _server0 != 0;
            }
            catch { _open = false; }
        }

        /// <summary>
        /// A game still open when its room is left is frozen rather than dropped, so Dispatch can
        /// still record it within FROZEN_MS. Resetting the depth discards any RPC frames left on
        /// the stack.
        /// </summary>
        internal static void RoomExit()
        {
            try
            {
                if (_open)
                {
                    _open = false;
                    _frozen = true;
                    _frozenAtMs = SwMs;
                }
                _ctxDepth = 0;
            }
            catch { }
        }

        /// <summary>
        /// Accepted while the game is open or frozen, only once, and only for kinds IsEndKind
        /// accepts; later calls are ignored until ClearEnd.
        /// </summary>
        internal static void NoteEnd(string kind)
        {
            try
            {
                if ((_open || _frozen) && _end == null && SeatEvidenceCore.IsEndKind(kind))
                    _end = kind;
            }
            catch { }
        }

        /// <summary>
        /// Only an open game can have its end cleared; a frozen game keeps the end it noted.
        /// </summary>
        internal static void ClearEnd()
        {
            try
            {
                if (_open) _end = null;
            }
            catch { }
        }

        /// <summary>
        /// An opponent is set only when exactly one other active fighter is found; none, several or
        /// a null entry leave 0.
        /// </summary>
        private static void ResolveOpponent()
        {
            try
            {
                Photon.Realtime.Player[] others = RoomActors.OtherActiveFighters();
                _oppActor = others != null && others.Length == 1 && others[0] != null ? others[0].ActorNumber : 0;
            }
            catch { _oppActor = 0; }
        }

        /// <summary>
        /// Clock anchors and _localActor are not reset here; BeginGame sets them after this call
        /// when the game opens.
        /// </summary>
        private static void ResetGame()
        {
            _open = false;
            _oppActor = 0;
            _masterAtStart = false;
            _rankedAtStart = false;
            _frozen = false;
            _frozenAtMs = 0;
            _room = "";
            _end = null;
            // Buffers not taken by a Dispatch are dropped here and replaced by new ones.
            Handover();
            _ordBlkSent.Clear();
            _ordBlkRecv.Clear();
            _ordHitRecv.Clear();
            _ordHitSent.Clear();
            _winRecv.Clear();
            _winSent.Clear();
            Array.Clear(_shots, 0, 3);
            Array.Clear(_imp, 0, 3);
            Array.Clear(_dec, 0, 2);
            Array.Clear(_push, 0, 7);
            _fireFloor = _blkFaults = _unpairBlocks = _unpairHits = 0;
            _hasFireStamp = false;
            _mine.Clear();
            _opp.Clear();
            _ownOpenPending = false;
            _awaitDamage = null;
            _rttSum = _rttN = _rttMax = 0;
            _offUpdates = _offStepMax = 0;
            _offHas = false;
            _oppBuild = "";
            _oppKeys = new List<string>();
            _oppPub = null;
            _nextSampleMs = 0;
            _oppSampleDue = false;
        }

        // Fresh buffers for the next game; the old ones now belong to a capture.
        private static void Handover()
        {
            // New instances rather than Clear, because Dispatch has just given the old objects to
            // a Capture and must not see the next game's writes.
            _ageView = new SeatEvidenceCore.AgeStats(11u);
            _ageRpc = new SeatEvidenceCore.AgeStats(12u);
            _ageHit = new SeatEvidenceCore.AgeStats(13u);
            _ageBlk = new SeatEvidenceCore.AgeStats(14u);
            _samples = new SeatEvidenceCore.SampleLog();
            _cad = new SeatEvidenceCore.Cadence();
            _blkSent = new SeatEvidenceCore.EventList();
            _hitRecv = new SeatEvidenceCore.EventList();
            _blkRecv = new SeatEvidenceCore.EventList();
            _hitSent = new SeatEvidenceCore.EventList();
            _impDistinct = new HashSet<int>();
            _oppKeys = new List<string>();
        }

        // ---- RPC context ----
        internal static int EnterRpc(Hashtable data, Photon.Realtime.Player sender)
        {
            // The depth before the push is returned, and ExitRpc must get it back to pop this
            // frame.
            int before = _ctxDepth;
            try
            {
                Ctx ctx = default(Ctx);
                if (data != null)
                {
                    object value = data[K0];
                    // Slot 0 holds the view id and slot 2 the sender's server stamp; a missing or
                    // non-int value leaves the view at 0 or marks the frame as having no stamp.
                    ctx.ViewId = value is int ? (int)value : 0;
                    value = data[K2];
                    ctx.HasStamp = value is int;
                    ctx.Stamp = ctx.HasStamp ? (int)value : 0;
                    value = data[K5];
                    // A byte in slot 5 is an index into the Photon RPC list, and an index past its
                    // end gives a null method. Otherwise slot 3 may hold the method name as a
                    // string.
                    if (value is byte)
                    {
                        int index = (byte)value;
                        List<string> rpcList = PhotonNetwork.PhotonServerSettings != null
                            ? PhotonNetwork.PhotonServerSettings.RpcList : null;
                        ctx.Method = rpcList != null && index < rpcList.Count ? rpcList[index] : null;
                    }
                    else
                    {
                        ctx.Method = data[K3] as string;
                    }
                }
                ctx.Sender = sender != null ? sender.ActorNumber : 0;
                // Past CTX_CAP the frame is not stored, but the depth still rises so the ExitRpc
                // restore stays balanced.
                if (before >= 0 && before < CTX_CAP) _ctx[before] = ctx;
                _ctxDepth = before + 1;
                // Only stamped RPCs from the opponent, during an open game, feed the age
                // statistics.
                if (_open && ctx.HasStamp && ctx.Sender != 0 && ctx.Sender == _oppActor)
                    NoteRemoteRpc(ctx);
            }
            catch { }
            return before;
        }

        /// <summary>
        /// Setting the depth back to the saved value, rather than decrementing, pops any frames a
        /// nested hook left behind; a negative token is ignored.
        /// </summary>
        internal static void ExitRpc(int before)
        {
            if (before >= 0) _ctxDepth = before;
        }

        /// <summary>
        /// Reports the innermost RPC frame if it carries a stamp; unlike TopFrame it ignores
        /// Consumed and checks neither view nor method.
        /// </summary>
        internal static bool RpcTop(out int stamp, out int sender, out int viewId, out string method)
        {
            stamp = 0; sender = 0; viewId = 0; method = null;
            int top = _ctxDepth - 1;
            if (top < 0 || top >= CTX_CAP || !_ctx[top].HasStamp) return false;
            stamp = _ctx[top].Stamp;
            sender = _ctx[top].Sender;
            viewId = _ctx[top].ViewId;
            method = _ctx[top].Method;
            return true;
        }

        /// <summary>
        /// Only the innermost frame is checked. Example: inside an RPCA_DoBlock for view 1001,
        /// BlockEnter for view 1001 matches and, with take set, consumes the frame, so a second
        /// block in the same RPC finds no key.
        /// </summary>
        private static bool TopFrame(string method, string altMethod, int viewId, bool take, out Ctx ctx)
        {
            ctx = default(Ctx);
            int top = _ctxDepth - 1;
            if (top < 0 || top >= CTX_CAP) return false;
            ctx = _ctx[top];
            if (ctx.Consumed || !ctx.HasStamp || ctx.ViewId != viewId
                || (ctx.Method != method && (altMethod == null || ctx.Method != altMethod)))
                return false;
            if (take) _ctx[top].Consumed = true;
            return true;
        }

        /// <summary>
        /// age is WrapDiff of the current server time and the stamp the sender put on the RPC.
        /// Every such RPC goes to _ageRpc and the sample log; DoHit also goes to _ageHit, and
        /// either block method name to _ageBlk.
        /// </summary>
        private static void NoteRemoteRpc(Ctx ctx)
        {
            int now = ServerNow();
            int age = SeatEvidenceCore.WrapDiff(now, ctx.Stamp);
            _ageRpc.Add(age);
            _samples.Add(now, age, _offUpdates, false, ctx.Stamp, SwMs);
            if (ctx.Method == "RPCA_DoHit")
            {
                _ageHit.Add(age);
                return;
            }
            if (ctx.Method == "RPCAO_DoBlock" || ctx.Method == "RPCA_DoBlock")
                _ageBlk.Add(age);
        }

        /// <summary>
        /// Called for each opponent view update with its stamp; feeds the view age, a sample marked
        /// as a view sample, and the cadence.
        /// </summary>
        internal static void NoteView(int actor, int stamp)
        {
            try
            {
                if (!_open || actor == 0 || actor != _oppActor) return;
                int now = ServerNow();
                int age = SeatEvidenceCore.WrapDiff(now, stamp);
                long ms = SwMs;
                _ageView.Add(age);
                _samples.Add(now, age, _offUpdates, true, stamp, ms);
                _cad.Add(stamp, ms);
            }
            catch { }
        }

        /// <summary>
        /// Classifies a component by the CharacterData view on its object: true only for the local
        /// copy or the opponent's copy, false for other players or objects without a view.
        /// </summary>
        private static bool CopyOf(Component c, out bool mine, out bool opp, out CharacterData data)
        {
            mine = opp = false;
            data = null;
            if (c == null) return false;
            data = c.GetComponent<CharacterData>();
            PhotonView view = data != null ? data.view : null;
            if (view == null) return false;
            mine = view.IsMine;
            opp = !mine && _oppActor != 0 && view.OwnerActorNr == _oppActor;
            return mine || opp;
        }

        // ---- blocks ----
        internal static int BlockEnter(Block b, bool firstBlock, BlockTrigger.BlockTriggerType trig, bool onlyEffects)
        {
            try
            {
                // -1 means no frame was pushed; BlockExit ignores it.
                if (!_open || b == null) return -1;
                bool mine, opp;
                CharacterData data;
                if (!CopyOf(b, out mine, out opp, out data)) return -1;
                var frame = new BlockFrame { Live = true, Mine = mine, B = b, OnlyEffects = onlyEffects };
                Copy copy = mine ? _mine : _opp;
                Ctx ctx;
                // Keyed path: the block runs inside a DoBlock RPC for this same character view,
                // and the RPC's stamp becomes the block's key.
                if (TopFrame("RPCAO_DoBlock", "RPCA_DoBlock", data.view.ViewID, true, out ctx))
                {
                    frame.Keyed = true;
                    frame.Tb = ctx.Stamp;
                    frame.Kind = onlyEffects ? 1 : 0;
                    // Local blocks use the sent counter and the opponent's use the received
                    // counter, so ordinals count per stamp and kind within each list.
                    frame.Ord = (mine ? _ordBlkSent : _ordBlkRecv).Next(frame.Tb, frame.Kind, 0L);
                    // Only a kind-0 block becomes the root that later echo blocks of this copy
                    // inherit.
                    if (frame.Kind == 0)
                    {
                        copy.HasRoot = true;
                        copy.RootTb = frame.Tb;
                    }
                    // A local keyed block is listed at once with its age against the current
                    // server time; a kind-0 one also releases incoming hits held for that stamp.
                    if (mine)
                    {
                        _blkSent.Add(SeatEvidenceCore.BlkSentEntry(frame.Tb, frame.Kind, frame.Ord,
                            SeatEvidenceCore.WrapDiff(ServerNow(), frame.Tb)));
                        if (frame.Kind == 0) Admit(_winRecv, _hitRecv, frame.Tb);
                    }
                    else
                    {
                        // A received block is listed at BlockExit, once its reset outcome is
                        // known; Ta is the server time at which it started here.
                        frame.Recv = true;
                        frame.Ta = ServerNow();
                    }
                }
                else if (trig == BlockTrigger.BlockTriggerType.Echo)
                {
                    // An echo block has no RPC of its own, so it borrows the copy's root stamp as
                    // kind 3; with no root yet it is unpaired.
                    if (!copy.HasRoot)
                    {
                        _unpairBlocks++;
                        frame.Keyed = false;
                    }
                    else
                    {
                        frame.Keyed = true;
                        frame.Tb = copy.RootTb;
                        frame.Kind = 3;
                        frame.Ord = (mine ? _ordBlkSent : _ordBlkRecv).Next(frame.Tb, 3L, 0L);
                        if (mine)
                        {
                            _blkSent.Add(SeatEvidenceCore.BlkSentEntry(frame.Tb, 3, frame.Ord,
                                SeatEvidenceCore.WrapDiff(ServerNow(), frame.Tb)));
                        }
                        else
                        {
                            frame.Recv = true;
                            frame.Ta = ServerNow();
                        }
                    }
                }
                else if (mine && trig == BlockTrigger.BlockTriggerType.Default && firstBlock && !onlyEffects)
                {
                    // The own opening block gets its stamp when its RPC is sent.
                    _ownOpenPending = true;
                    // Server time at block start. BlockSent later subtracts it from the outgoing
                    // stamp to get this block's age.
                    _ownOpenStamp = ServerNow();
                    frame.Keyed = false;
                    // Kind -1 keeps BlockExit from clearing HasLast when this block resets;
                    // BlockSent records the last reset instead.
                    frame.Kind = -1;
                }
                else
                {
                    // Any other block without an RPC frame is counted and left unkeyed.
                    _unpairBlocks++;
                    frame.Keyed = false;
                }
                // The frame is stored only when a slot is free; otherwise -1 is returned after the
                // counters above have already changed.
                int slot = _bfDepth;
                if (slot < 0 || slot >= BF_CAP) return -1;
                _bf[slot] = frame;
                _bfDepth = slot + 1;
                return slot;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Runs after the block code. A sinceBlock of exactly 0 means the block timer was reset,
        /// unless the block was effects-only.
        /// </summary>
        internal static void BlockExit(int idx)
        {
            try
            {
                if (idx < 0 || idx >= BF_CAP) return;
                BlockFrame frame = _bf[idx];
                // Pops to this frame even if deeper frames are still on the stack.
                _bfDepth = idx;
                if (!frame.Live || frame.B == null) return;
                bool reset = !frame.OnlyEffects && frame.B.sinceBlock == 0f;
                Copy copy = frame.Mine ? _mine : _opp;
                if (reset)
                {
                    copy.EverReset = true;
                    if (frame.Keyed)
                    {
                        copy.HasLast = true;
                        copy.LastTb = frame.Tb;
                        copy.LastKind = frame.Kind;
                        copy.LastOrd = frame.Ord;
                    }
                    else if (frame.Kind != -1)
                    {
                        copy.HasLast = false;
                    }
                }
                // A received kind-0 block that did not reset counts as a fault. Kind 0 or 3
                // releases the local hits held in the sent window for that stamp.
                if (frame.Recv)
                {
                    _blkRecv.Add(SeatEvidenceCore.BlkRecvEntry(frame.Tb, frame.Kind, frame.Ord, frame.Ta, reset));
                    if (frame.Kind == 0 && !reset) _blkFaults++;
                    if (frame.Kind == 0 || frame.Kind == 3) Admit(_winSent, _hitSent, frame.Tb);
                }
            }
            catch { }
        }

        /// <summary>
        /// Watches the local outgoing RPC. Only an RPCAO_DoBlock to Others from a locally owned
        /// view, sent while an opening block is pending, is used.
        /// </summary>
        internal static void BlockSent(PhotonView view, string method, RpcTarget target)
        {
            try
            {
                if (!_open || !_ownOpenPending || method != "RPCAO_DoBlock" || target != RpcTarget.Others
                    || view == null || !view.IsMine)
                    return;
                // PhotonNetwork.rpcEvent holds the RPC being sent; its view id must match and its
                // stamp must be an int, or the block stays pending.
                Hashtable rpc = PhotonNetwork.rpcEvent;
                if (rpc == null) return;
                object viewId = rpc[K0];
                object stampObj = rpc[K2];
                if (!(viewId is int) || (int)viewId != view.ViewID || !(stampObj is int)) return;
                int stamp = (int)stampObj;
                _ownOpenPending = false;
                int ord = _ordBlkSent.Next(stamp, 0L, 0L);
                // The age runs from the local block start to the stamp the RPC was sent with.
                _blkSent.Add(SeatEvidenceCore.BlkSentEntry(stamp, 0, ord, SeatEvidenceCore.WrapDiff(_ownOpenStamp, stamp)));
                _mine.HasRoot = true;
                _mine.RootTb = stamp;
                // BlockExit skipped HasLast for this pending block, so when a reset of the local
                // copy has been seen this block becomes the last reset.
                if (_mine.EverReset)
                {
                    _mine.HasLast = true;
                    _mine.LastTb = stamp;
                    _mine.LastKind = 0;
                    _mine.LastOrd = ord;
                }
                // Releases incoming hits held for this stamp, as a keyed local kind-0 block does
                // in BlockEnter.
                Admit(_winRecv, _hitRecv, stamp);
            }
            catch { }
        }

        /// <summary>
        /// A reset seen outside the keyed block path: the copy has now reset, but no keyed block is
        /// known behind it, so HasLast is cleared.
        /// </summary>
        internal static void UnkeyedReset(Block b)
        {
            try
            {
                if (!_open || b == null || b.sinceBlock != 0f) return;
                bool mine, opp;
                CharacterData data;
                if (!CopyOf(b, out mine, out opp, out data)) return;
                Copy copy = mine ? _mine : _opp;
                copy.EverReset = true;
                copy.HasLast = false;
            }
            catch { }
        }

        /// <summary>
        /// Block(tb, 1) returns the hits held for this block stamp; at most PENDING_CAP of them are
        /// listed per block.
        /// </summary>
        private static void Admit(SeatEvidenceCore.HitWindow w, SeatEvidenceCore.EventList list, int tb)
        {
            List<long[]> released = w.Block(tb, 1);
            // At most PENDING_CAP released hits are added per block.
            for (int i = 0; i < released.Count && i < SeatEvidenceCore.HitWindow.PENDING_CAP; i++)
                list.Add(released[i]);
        }

        // ---- hits, damage, shots ----
        internal static int HitEnter(ProjectileHit ph, int pid, int viewID, bool wasBlocked)
        {
            // Always returns -1 except for the unframed local-shot path, whose frame slot HitExit
            // needs.
            try
            {
                if (!_open || ph == null || viewID == -1) return -1;
                PhotonView shotView = ph.GetComponent<PhotonView>();
                PhotonView targetView = PhotonNetwork.GetPhotonView(viewID);
                if (shotView == null || targetView == null) return -1;
                CharacterData target = targetView.GetComponent<CharacterData>();
                if (target == null) return -1;
                Ctx ctx;
                // The projectile's own view must be the one in the enclosing RPCA_DoHit; the frame
                // is consumed even when the hit is later rejected.
                bool framed = TopFrame("RPCA_DoHit", null, shotView.ViewID, true, out ctx);
                // Hits on the local player count only inside a DoHit RPC sent by the opponent.
                if (targetView.IsMine)
                {
                    if (!framed || ctx.Sender == 0 || ctx.Sender != _oppActor) return -1;
                    _imp[0]++;
                    if (wasBlocked) _imp[1]++;
                    else if (_impDistinct.Count < IMP_DISTINCT_CAP) _impDistinct.Add(pid);
                    // since is the time since the local block last reset, as computed by SinceMs;
                    // NaN is passed when the target has no block.
                    long since = SeatEvidenceCore.SinceMs(_mine.EverReset,
                        target.block != null ? target.block.sinceBlock : float.NaN);
                    long[] entry = SeatEvidenceCore.HitRecvEntry(0, ctx.Stamp, 0L,
                        _ordHitRecv.Next(0L, ctx.Stamp, 0L), ServerNow(), wasBlocked, false, since);
                    if (_winRecv.Offer(entry, ctx.Stamp)) _hitRecv.Add(entry);
                    // Only an unblocked hit waits for damage; a blocked hit clears any earlier one
                    // that was still waiting.
                    _awaitDamage = wasBlocked ? null : entry;
                    return -1;
                }
                // Beyond this point only local projectiles hitting the opponent's copy, which must
                // have a block, are handled.
                if (!shotView.IsMine || _oppActor == 0 || targetView.OwnerActorNr != _oppActor || target.block == null)
                    return -1;
                // A snapshot of the opponent copy's block state at the moment of the hit, stored
                // in the hit entry.
                SeatEvidenceCore.LastReset reset = SeatEvidenceCore.LastReset.Of(_opp.EverReset, target.block.sinceBlock,
                    _opp.HasLast, _opp.LastTb, _opp.LastKind, _opp.LastOrd);
                // Framed hits carry their stamp and are counted as decisions at once.
                if (framed)
                {
                    _dec[0]++;
                    if (wasBlocked) _dec[1]++;
                    long[] entry = SeatEvidenceCore.HitSentEntry(0, ctx.Stamp, 0L,
                        _ordHitSent.Next(0L, ctx.Stamp, 0L), reset, wasBlocked);
                    if (_winSent.Offer(entry, ctx.Stamp)) _hitSent.Add(entry);
                    return -1;
                }
                // An unframed hit has no stamp yet; its frame waits for DamageArrived to supply
                // one from the damage RPC.
                int slot = _hfDepth;
                if (slot < 0 || slot >= HF_CAP)
                {
                    _unpairHits++;
                    return -1;
                }
                _hf[slot] = new HitFrame { Live = true, Path1 = true, Pid = pid, Blocked = wasBlocked, Reset = reset };
                _hfDepth = slot + 1;
                return slot;
            }
            catch { return -1; }
        }

        /// <summary>
        /// A frame that never received a stamp counts as unpaired; otherwise it is listed as kind 1
        /// with the projectile id.
        /// </summary>
        internal static void HitExit(int idx)
        {
            try
            {
                if (idx < 0 || idx >= HF_CAP) return;
                HitFrame frame = _hf[idx];
                _hfDepth = idx;
                if (!frame.Live) return;
                if (!frame.HasStamp)
                {
                    _unpairHits++;
                    return;
                }
                long[] entry = SeatEvidenceCore.HitSentEntry(1, frame.Stamp, frame.Pid,
                    _ordHitSent.Next(1L, frame.Stamp, frame.Pid), frame.Reset, frame.Blocked);
                if (_winSent.Offer(entry, frame.Stamp)) _hitSent.Add(entry);
            }
            catch { }
        }

        /// <summary>
        /// True only for nonzero damage to a character that is playing, not dead, and whose body is
        /// simulated; the caller passes the result to DamageArrived as gate.
        /// </summary>
        internal static bool DamageGate(HealthHandler hh, bool nonzero)
        {
            try
            {
                if (!nonzero) return false;
                CharacterData data = hh != null ? hh.GetComponent<CharacterData>() : null;
                return data != null && data.isPlaying && !data.dead
                    && data.playerVel != null && data.playerVel.simulated;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the SendTakeDamage RPC frame without consuming it. On the local player it settles
        /// the waiting incoming hit; on the opponent, damage the local actor sent supplies the
        /// stamp of the innermost unframed hit.
        /// </summary>
        internal static void DamageArrived(HealthHandler hh, bool gate, bool completed)
        {
            try
            {
                if (!_open || hh == null) return;
                CharacterData data = hh.GetComponent<CharacterData>();
                if (data == null || data.view == null) return;
                Ctx ctx;
                if (!TopFrame("RPCA_SendTakeDamage", null, data.view.ViewID, false, out ctx)) return;
                if (data.view.IsMine)
                {
                    if (ctx.Sender == 0 || ctx.Sender != _oppActor) return;
                    if (_awaitDamage != null)
                    {
                        // Index 6 becomes 1 only when the gate held and the damage call completed,
                        // otherwise 0.
                        _awaitDamage[6] = gate && completed ? 1 : 0;
                        _awaitDamage = null;
                    }
                    else
                    {
                        // Damage from the opponent with no unblocked hit waiting is counted as
                        // unpaired.
                        _unpairHits++;
                    }
                    return;
                }
                if (ctx.Sender != _localActor || data.view.OwnerActorNr != _oppActor) return;
                int top = _hfDepth - 1;
                if (top >= 0 && top < HF_CAP && _hf[top].Live && _hf[top].Path1 && !_hf[top].HasStamp)
                {
                    _hf[top].HasStamp = true;
                    _hf[top].Stamp = ctx.Stamp;
                }
            }
            catch { }
        }

        /// <summary>
        /// kind 0 is a plain init, 1 an init without ammo use, and any other value a separate-gun
        /// init. The shot counts only inside the matching init RPC sent by the opponent.
        /// </summary>
        internal static void ShotArrived(Component init, int kind)
        {
            try
            {
                if (!_open || init == null) return;
                PhotonView view = init.GetComponent<PhotonView>();
                if (view == null) return;
                string method;
                switch (kind)
                {
                    case 0: method = "RPCA_Init"; break;
                    case 1: method = "RPCA_Init_noAmmoUse"; break;
                    default: method = "RPCA_Init_SeparateGun"; break;
                }
                Ctx ctx;
                if (!TopFrame(method, null, view.ViewID, false, out ctx) || ctx.Sender == 0 || ctx.Sender != _oppActor)
                    return;
                _shots[kind < 0 || kind > 2 ? 2 : kind]++;
                if (kind != 0) return;
                // Only plain shots are timed. Equal consecutive stamps are skipped, and the new
                // stamp always replaces the old.
                if (_hasFireStamp && ctx.Stamp != _lastFireStamp)
                {
                    int gap = SeatEvidenceCore.WrapDiff(ctx.Stamp, _lastFireStamp);
                    Player shooter = PlayerManager.instance != null
                        ? PlayerManager.instance.GetPlayerWithActorID(ctx.Sender) : null;
                    Gun gun = shooter != null && shooter.data != null && shooter.data.weaponHandler != null
                        ? shooter.data.weaponHandler.gun : null;
                    // Timed only for single-burst, single-projectile, uncharged guns with no time
                    // between bullets. Example: usedCooldown 0.3 and attackSpeedMultiplier 1.5
                    // give a 200 ms floor, so a 150 ms gap counts.
                    if (gap > 0 && gun != null && gun.bursts <= 1 && gun.timeBetweenBullets == 0f && !gun.useCharge
                        && gun.numberOfProjectiles <= 1 && gun.attackSpeedMultiplier > 0f)
                    {
                        double floorMs = gun.usedCooldown / gun.attackSpeedMultiplier * 1000d;
                        if (gap < floorMs) _fireFloor++;
                    }
                }
                _hasFireStamp = true;
                _lastFireStamp = ctx.Stamp;
            }
            catch { }
        }

        /// <summary>
        /// Adds one batch of push figures, supplied by the caller, to the running sums, for the
        /// opponent actor only.
        /// </summary>
        internal static void AddPush(int actor, int dmg, int force, int paired, int dmgAlone, int forceAlone, int inert, int dot)
        {
            try
            {
                if (!_open || actor == 0 || actor != _oppActor) return;
                _push[0] += dmg;
                _push[1] += force;
                _push[2] += paired;
                _push[3] += dmgAlone;
                _push[4] += forceAlone;
                _push[5] += inert;
                _push[6] += dot;
            }
            catch { }
        }

        // ---- tick and samples ----
        internal static void Tick()
        {
            try
            {
                long now = SwMs;
                if (_open)
                {
                    // Handler time is summed only while a game is open, matching the anchors set
                    // at BeginGame.
                    _thAccum += TimeHandler.deltaTime;
                    ReadOffset();
                    if (now >= _nextSampleMs)
                    {
                        // Ping is sampled and an opponent property read is scheduled every 3 s;
                        // the read itself waits for a tick outside combat.
                        _nextSampleMs = now + 3000L;
                        SamplePing();
                        _oppSampleDue = true;
                    }
                }
                // While combat is live, the opponent read, answer handling, record building and
                // sending all wait.
                if (CombatLive()) return;
                if (_open && _oppSampleDue)
                {
                    _oppSampleDue = false;
                    SampleOpponent();
                }
                TakeAnswer(now);
                BuildCaptures(false);
                Pump(now);
            }
            catch { }
        }

        /// <summary>
        /// Combines the game manager's battle flag with NetworkReplicaDiagnostics.BattleActive
        /// through CombatRead.Of; CombatLive turns that result into a yes or no.
        /// </summary>
        internal static int CombatState()
        {
            return SeatEvidenceCore.CombatRead.Of(
                () => GameManager.instance != null && GameManager.instance.battleOngoing,
                () => NetworkReplicaDiagnostics.BattleActive);
        }

        internal static bool CombatLive()
        {
            return SeatEvidenceCore.CombatRead.Live(CombatState());
        }

        /// <summary>
        /// Reads Photon's private serverTimeOffset through reflection and counts each change.
        /// Example: 1200 then 1185 counts one update with a step of 15.
        /// </summary>
        private static void ReadOffset()
        {
            if (_offUnreadable) return;
            try
            {
                LoadBalancingPeer peer = PhotonNetwork.NetworkingClient != null
                    ? PhotonNetwork.NetworkingClient.LoadBalancingPeer : null;
                if (peer == null) return;
                if (_peerField == null)
                {
                    _peerField = AccessTools.Field(typeof(PhotonPeer), "peerBase");
                    _offField = _peerField != null ? AccessTools.Field(_peerField.FieldType, "serverTimeOffset") : null;
                    if (_offField == null)
                    {
                        _offUnreadable = true;
                        return;
                    }
                }
                object peerBase = _peerField.GetValue(peer);
                if (peerBase == null) return;
                int offset = (int)_offField.GetValue(peerBase);
                if (_offHas && offset != _offLast)
                {
                    _offUpdates++;
                    long step = Math.Abs((long)SeatEvidenceCore.WrapDiff(offset, _offLast));
                    if (step > _offStepMax) _offStepMax = step;
                }
                _offHas = true;
                _offLast = offset;
            }
            catch { _offUnreadable = true; }
        }

        private static void SamplePing()
        {
            try
            {
                // A negative ping is skipped, so only readable samples affect the average and
                // maximum.
                int ping = PhotonNetwork.GetPing();
                if (ping >= 0)
                {
                    _rttSum += ping;
                    _rttN++;
                    if (ping > _rttMax) _rttMax = ping;
                }
            }
            catch { }
        }

        /// <summary>
        /// Retries resolving the opponent and reads its custom properties. The key list is replaced
        /// every time; build and stats keep their old values when the new ones are missing or
        /// malformed.
        /// </summary>
        private static void SampleOpponent()
        {
            try
            {
                if (_oppActor == 0) ResolveOpponent();
                Room room = PhotonNetwork.CurrentRoom;
                Photon.Realtime.Player opponent = room != null && _oppActor != 0 ? room.GetPlayer(_oppActor, false) : null;
                Hashtable props = opponent != null ? opponent.CustomProperties : null;
                if (props == null) return;
                var keys = new List<string>();
                int scanned = 0;
                foreach (object key in props.Keys)
                {
                    if (++scanned > OPP_KEYS_SCAN_CAP) break;
                    string name = key as string;
                    if (name != null) keys.Add(name);
                }
                _oppKeys = keys;
                object build = props["cr_build"];
                if (build is string) _oppBuild = (string)build;
                object stats = props["cr_gstats"];
                if (stats is string)
                {
                    long[] pub = ParsePub((string)stats);
                    if (pub != null) _oppPub = pub;
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs at least 7 pipe-separated fields. Fields 0 to 3 and 6 must be plain non-negative
        /// integers, and field 11 is optional and becomes 0 when absent or bad. Example:
        /// "1|2|3|4|a|b|7" gives {7, 0, 1, 2, 3, 4}.
        /// </summary>
        internal static long[] ParsePub(string raw)
        {
            string[] parts = raw.Split('|');
            if (parts.Length < 7) return null;
            long p0, p1, p2, p3, p6;
            long p11 = 0;
            if (!Num(parts[0], out p0) || !Num(parts[1], out p1) || !Num(parts[2], out p2)
                || !Num(parts[3], out p3) || !Num(parts[6], out p6))
                return null;
            if (parts.Length >= 12 && !Num(parts[11], out p11)) p11 = 0;
            return new[] { p6, p11, p0, p1, p2, p3 };
        }

        private static bool Num(string s, out long v)
        {
            // NumberStyles.None rejects signs, spaces and decimal points, so "-1", " 5" and "1.0"
            // all fail.
            return long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 0;
        }

        // Drift of the server clock, Unity's unscaled clock and the game's time handler
        // against the stopwatch, in parts per million.
        private static long[] ClockPpm()
        {
            // Null until the server clock was anchored, at least 10 s have passed on the
            // stopwatch, and the server clock is readable now.
            if (!_clockAnchored) return null;
            long dSw = SwMs - _sw0;
            int server = ServerNow();
            if (dSw < 10000L || server == 0) return null;
            // Example: dSw 20000 and dServer 20001 give (1 × 1e6) / 20000 = 50 ppm for the server
            // clock.
            double dServer = SeatEvidenceCore.WrapDiff(server, _server0);
            double dUnscaled = (Time.unscaledTime - _unscaled0) * 1000d;
            double dHandler = _thAccum * 1000d;
            return new[] { Ppm(dServer, dSw), Ppm(dUnscaled, dSw), Ppm(dHandler, dSw) };
        }

        private static long Ppm(double d, long dSw)
        {
            // dSw is at least 10000 here, so there is no division by zero; a NaN result gives 0,
            // and the rest is clamped to ±1,000,000.
            double ppm = (d - dSw) * 1e6 / dSw;
            if (double.IsNaN(ppm)) return 0;
            return SeatEvidenceCore.Clamp((long)Math.Round(ppm), -1000000L, 1000000L);
        }

        // ---- identity ----
        internal static string GameDllSha => _gameSha;
        internal static string GameDllState => _gameState;
        internal static string OwnDllSha => _dllSha;
        internal static string OwnDllState => _dllState;
        /// <summary>
        /// True once neither the own DLL state nor the game DLL state is still "pending".
        /// </summary>
        internal static bool IdentityReady => _dllState != ID_PENDING && _gameState != ID_PENDING;

        internal static void StartHashing()
        {
            try
            {
                // Runs once per process. A location that is unreadable or empty is settled at
                // once; whatever is still pending is hashed on a background thread.
                if (_hashStarted) return;
                _hashStarted = true;
                _ownPath = LocationOf(typeof(SeatEvidence));
                // The game assembly is found through one of its types.
                _gamePath = LocationOf(typeof(GM_ArmsRace));
                if (_ownPath == null) { _dllSha = ""; _dllState = "read_failed"; }
                else if (_ownPath.Length == 0) { _dllSha = ""; _dllState = "no_location"; }
                if (_gamePath == null) { _gameSha = ""; _gameState = "read_failed"; }
                else if (_gamePath.Length == 0) { _gameSha = ""; _gameState = "no_location"; }
                if (IdentityReady) return;
                new Thread(HashPending) { IsBackground = true }.Start();
            }
            catch { FailPending(); }
        }

        private static string LocationOf(Type t)
        {
            try { return t.Assembly.Location ?? ""; }
            catch { return null; }
        }

        /// <summary>
        /// Hashes whichever of the two files is still pending; a throw marks any that remain
        /// pending as read_failed.
        /// </summary>
        private static void HashPending()
        {
            try
            {
                string sha, state;
                if (_dllState == ID_PENDING)
                {
                    Hash(_ownPath, out sha, out state);
                    _dllSha = sha;
                    _dllState = state;
                }
                if (_gameState == ID_PENDING)
                {
                    Hash(_gamePath, out sha, out state);
                    _gameSha = sha;
                    _gameState = state;
                }
            }
            catch { FailPending(); }
        }

        private static void FailPending()
        {
            if (_dllState == ID_PENDING) { _dllSha = ""; _dllState = "read_failed"; }
            if (_gameState == ID_PENDING) { _gameSha = ""; _gameState = "read_failed"; }
        }

        /// <summary>
        /// Used at quit: hashes synchronously on the calling thread, so a record built now has
        /// settled identity states.
        /// </summary>
        internal static void CompleteIdentityNow()
        {
            try
            {
                StartHashing();
                HashPending();
            }
            catch { FailPending(); }
        }

        /// <summary>
        /// A null path gives read_failed, an empty path no_location, and otherwise the
        /// lowercase-hex SHA-256 of the file bytes or read_failed when the read throws.
        /// </summary>
        private static void Hash(string path, out string sha, out string state)
        {
            sha = "";
            state = "no_location";
            if (path == null)
            {
                state = "read_failed";
                return;
            }
            if (path.Length == 0) return;
            try
            {
                sha = SeatEvidenceCore.Sha256Hex(File.ReadAllBytes(path));
                state = "ok";
            }
            catch
            {
                sha = "";
                state = "read_failed";
            }
        }

        // ---- compat identity + outcome ----
        internal static void NoteCompat(string outcome, IList<string> guids)
        {
            try
            {
                // Records only see "pass" or "not_run". A "finding" or "not_run" outcome is
                // additionally kept for CompatTick to queue once.
                _compat = outcome == "pass" ? "pass" : "not_run";
                if (outcome == "finding" || outcome == "not_run")
                {
                    _compatOutcome = outcome;
                    _compatPlugins = SeatEvidenceCore.CompatPlugins(guids);
                }
            }
            catch { }
        }

        // The compat outcome is queued under the current Steam account; a failed read is
        // retried quietly.
        private static string OwnSteamId()
        {
            // An empty result fails IsSteamId, so CompatTick tries again on later ticks.
            try
            {
                Steamworks.CSteamID s = Steamworks.SteamUser.GetSteamID();
                return s.m_SteamID.ToString(CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        internal static void CompatTick()
        {
            try
            {
            // Compat work and the disabled-mode sender both wait while combat is live.
            if (CombatLive()) return;
            if (_compatOutcome != null && SwMs >= _compatNextTryMs)
            {
                string own = OwnSteamId();
                if (SeatEvidenceCore.IsSteamId(own))
                {
                    string outcome = _compatOutcome;
                    // The signature covers the canonical form of account, outcome and plugin list;
                    // CompatBody embeds it in the request.
                    string sig = ApiClient.SeatEvidenceSig(SeatEvidenceCore.CompatCanonical(
                        own, outcome, _compatPlugins));
                    string json = SeatEvidenceCore.CompatBody(own, outcome, _compatPlugins, sig);
                    if (json == null)
                    {
                        // A field outside its byte bound: nothing is queued and the retry stops.
                        _compatOutcome = null;
                        Plugin.Log.LogWarning(TAG + " compat outcome not queued: a field is outside its bound");
                    }
                    else if (Enqueue("c", json))
                    {
                        _compatOutcome = null;
                        Plugin.Log.LogInfo(TAG + " compat outcome queued: " + outcome
                            + " plugins=" + _compatPlugins.Count.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        _compatNextTryMs = SwMs + 5000; // queue file not writable right now
                    }
                }
            }
            // Runs on every CompatTick, even when no compat outcome is waiting.
            DisabledSeatSession();
            }
            catch { }
        }

        // While the mod is disabled, queued requests still go out once a session is
        // available; without one in time they stay queued for the next launch.
        private static void DisabledSeatSession()
        {
            // Runs only while the mod is disabled and until phase 2 is reached; it also waits
            // until the queue can be loaded.
            if (_sendPhase == 2 || !Plugin.modDisabled) return;
            if (!Load()) return;
            bool queued = _queue.Count > 0;
            // Phase 1 starts only when something is queued; consent decides whether the API base
            // and fallback identity are set.
            if (_sendPhase == 0)
            {
                if (!queued) return;
                _sendPhase = 1;
                _sendStartMs = SwMs;
                _nextAuthMs = 0;
                if (Plugin.DataConsentGranted)
                {
                    // Rebind to the current API base, and give SteamAuth the current account
                    // as its fallback identity.
                    try { ApiClient.SeatEvidenceCompatBase(Plugin.ApiBaseUrl.Value); } catch { }
                    try { SteamAuth.FallbackIdentity = OwnSteamId(); } catch { }
                }
            }
            // CompatSenderStep decides from the disabled flag, consent, a non-empty queue, a
            // session token and elapsed time. Every outcome except Auth ends the phase for this
            // launch.
            switch (SeatEvidenceCore.CompatSenderStep(Plugin.modDisabled,
                Plugin.DataConsentGranted, queued, !string.IsNullOrEmpty(SteamAuth.SessionToken), SwMs - _sendStartMs))
            {
                case SeatEvidenceCore.SendStep.Auth:
                    // At most one refresh attempt per second while waiting for a session.
                    if (SwMs >= _nextAuthMs)
                    {
                        _nextAuthMs = SwMs + 1000L;
                        SteamAuth.MaybeRefresh();
                    }
                    break;
                case SeatEvidenceCore.SendStep.Post:
                    _sendPhase = 2;
                    _nextPumpMs = 0;
                    Plugin.Log.LogInfo(TAG + " session ready: queued requests send while the mod stays disabled");
                    break;
                case SeatEvidenceCore.SendStep.GiveUp:
                    _sendPhase = 2;
                    Plugin.Log.LogInfo(TAG + " no session within " + 60L.ToString(CultureInfo.InvariantCulture)
                        + " s: queued requests kept for the next launch");
                    break;
                case SeatEvidenceCore.SendStep.NoConsent:
                    _sendPhase = 2;
                    Plugin.Log.LogInfo(TAG + " queued requests not sent: no data consent");
                    break;
                default:
                    _sendPhase = 2;
                    break;
            }
        }

        // Foreign plugin inventory: counted only, never changed.
        private static void Foreign(out long asm, out long owners)
        {
            // Counts loaded non-dynamic assemblies from the plugin or patcher folders other than
            // this one. Paths are compared case-insensitively.
            asm = 0; owners = 0;
            try
            {
                string self = typeof(SeatEvidence).Assembly.Location ?? "";
                string plugDir = Paths.PluginPath ?? "";
                string patchDir = Paths.PatcherPluginPath ?? "";
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string loc = "";
                    try { if (!a.IsDynamic) loc = a.Location ?? ""; } catch { }
                    if (loc.Length == 0) continue;
                    if (string.Equals(loc, self, StringComparison.OrdinalIgnoreCase)) continue;
                    if ((plugDir.Length > 0 && loc.StartsWith(plugDir, StringComparison.OrdinalIgnoreCase)) ||
                        (patchDir.Length > 0 && loc.StartsWith(patchDir, StringComparison.OrdinalIgnoreCase)))
                        asm++;
                }
            }
            catch { }
            try
            {
                // Then counts distinct Harmony owners, other than this mod's own id, that patch
                // any of eight hit, damage and block methods.
                var owns = new HashSet<string>();
                MethodBase[] targets =
                {
                    AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit"),
                    AccessTools.Method(typeof(ProjectileHit), "Hit"),
                    AccessTools.Method(typeof(HealthHandler), "RPCA_SendTakeDamage"),
                    AccessTools.Method(typeof(HealthHandler), "RPCA_SendTakeForce"),
                    AccessTools.Method(typeof(HealthHandler), "CallTakeDamage"),
                    AccessTools.Method(typeof(Block), "RPCA_DoBlock"),
                    AccessTools.Method(typeof(Block), "IsBlocking"),
                    AccessTools.Method(typeof(Block), "TryBlock"),
                };
                foreach (MethodBase t in targets)
                {
                    if (t == null) continue;
                    Patches pinfo = Harmony.GetPatchInfo(t);
                    if (pinfo == null) continue;
                    foreach (string o in pinfo.Owners)
                        if (o != "com.competitiverounds.mod") owns.Add(o);
                }
                owners = owns.Count;
            }
            catch { }
        }

        private static void Note(string text)
        {
            // Beyond NOTES_CAP, notes are not stored.
            if (_noteCount < NOTES_CAP) _notes[_noteCount++] = text;
        }

        private static void DrainNotes()
        {
            // The count is reset before logging, and each slot is cleared after use so the texts
            // are not held on to.
            int n = _noteCount; _noteCount = 0;
            for (int i = 0; i < n; i++)
            {
                try { Plugin.Log.LogWarning(TAG + _notes[i]); } catch { }
                _notes[i] = null;
            }
        }

        internal static void Dispatch(string seat, string other, string attach,
            int roundsSelf, int roundsOther, bool rankedNow)
        {
            try
            {
                // Accepts an open game, or a frozen one within FROZEN_MS whose attach key starts
                // with the room name and "_". Example: room "abc" with attach "abc_r3" is
                // accepted.
                bool fromOpen = _open;
                bool fromFrozen = !fromOpen && _frozen
                    && SwMs - _frozenAtMs <= FROZEN_MS
                    && _room.Length > 0 && attach != null
                    && attach.StartsWith(_room + "_", StringComparison.Ordinal);
                if (!fromOpen && !fromFrozen) return;
                // The game is closed before the ranked check, so an unranked end also stops all
                // hooks; its buffers are replaced at the next BeginGame.
                _open = false; _frozen = false;
                if (!rankedNow) return; // quick/unranked: nothing to record
                bool fromToken;
                // T0Src is "m" when the game state watcher took t0 from its token, otherwise "o".
                int t0 = GameStateWatcher.SeatEvidenceT0(out fromToken);
                var rec = new SeatEvidenceCore.Record
                {
                    T0 = t0,
                    T0Src = fromToken ? "m" : "o",
                    Master = _masterAtStart ? 1 : 0,
                    Ranked = _rankedAtStart ? 1 : 0,
                    RoundsSelf = roundsSelf,
                    RoundsOther = roundsOther,
                    End = _end,
                    Compat = _compat,
                    RttAvg = _rttN > 0 ? _rttSum / _rttN : 0,
                    RttMax = _rttMax,
                    OffsetUpdates = _offUpdates,
                    OffsetStepMax = _offStepMax,
                    ClkPpm = ClockPpm(),
                    MonoSend = SwMs,
                    OtherBuildV = _oppBuild,
                    OtherPub = _oppPub,
                    FireFloor = _fireFloor,
                    BlkFaults = _blkFaults,
                    UnpairBlocks = _unpairBlocks,
                    UnpairHits = _unpairHits,
                };
                NetworkReplicaDiagnostics.ObsSnapshot snap;
                // The opponent observation snapshot is optional; without it rec.Obs is left as the
                // Record sets it.
                if (NetworkReplicaDiagnostics.TryGetOpponentGameObs(out snap))
                    rec.Obs = new[]
                    {
                        snap.Gap300, snap.Gap750, snap.Gap1500, snap.MaxGapMs,
                        snap.Excess150, snap.MaxExcessMs, snap.PayloadEqualGaps,
                        snap.ReceiverFrameGaps, snap.PhoenixIntervals, snap.Batches,
                    };
                Array.Copy(_shots, rec.Shots, 3);
                rec.Imp = new[] { _imp[0], _imp[1], (long)_impDistinct.Count };
                Array.Copy(_dec, rec.Dec, 2);
                Array.Copy(_push, rec.Push, 7);
                // The fifth omitted count is always 0 here.
                rec.Omit = new[]
                {
                    _blkSent.Omitted, _hitRecv.Omitted, _blkRecv.Omitted,
                    _hitSent.Omitted, 0,
                };

                // Capture everything this game produced. The buffers are moved, not copied:
                // the next game's writes must never reach a captured record.
                var cap = new Capture
                {
                    R = rec,
                    Seat = seat,
                    Other = other,
                    Attach = attach,
                    FromToken = fromToken,
                    AgeView = _ageView, AgeRpc = _ageRpc, AgeHit = _ageHit, AgeBlk = _ageBlk,
                    Samples = _samples, Cad = _cad,
                    BlkSent = _blkSent, HitRecv = _hitRecv, BlkRecv = _blkRecv, HitSent = _hitSent,
                    OppKeys = _oppKeys,
                };
                // Runs after the capture took the old buffers and after _impDistinct's count was
                // read into rec.Imp.
                Handover();

                if (_captures.Count >= CAPTURE_CAP) // a hard cap: never grow forever
                {
                    _captures.RemoveAt(0);
                    Note(" a captured record was dropped before it was persisted: too many waiting");
                }
                _captures.Add(cap);
                // Clears any backoff, so the new capture is tried on the next Tick.
                _nextCaptureTryMs = 0;
                // Build and persist on the next tick — off the Photon callback thread.
            }
            catch { Note(" no record: the capture failed"); }
        }

        // Reduces a captured game to its aggregates and releases the buffers. Returns
        // false when the game key or a seat id falls outside the contract.
        private static bool Aggregate(Capture cap)
        {
            // Calling it again on an aggregated capture is a no-op that returns true, so a capture
            // whose save failed is not rebuilt.
            if (cap.Aggregated) return true;
            string stable = StableOf(cap.Attach);
            // The attach key must yield a stable key, and both seat ids must pass IsSteamId;
            // otherwise the caller drops the capture.
            if (stable == null || !SeatEvidenceCore.IsSteamId(cap.Seat) || !SeatEvidenceCore.IsSteamId(cap.Other))
                return false;
            var rec = cap.R;
            int t0 = rec.T0;
            string build = null;
            try { build = PeerBuild.BuildValue(); } catch { }
            // A build that SplitBuild rejects becomes three empty strings.
            rec.Build = SeatEvidenceCore.SplitBuild(build) ?? new[] { "", "", "" };
            rec.AgeView = cap.AgeView.Four();
            rec.AgeRpc = cap.AgeRpc.Four();
            rec.AgeHit = cap.AgeHit.Three();
            rec.AgeBlk = cap.AgeBlk.Three();
            // Age buckets and drift are computed relative to the record's t0.
            rec.AgeB = cap.Samples.AgeBuckets(t0);
            rec.DriftV = cap.Samples.DriftTriple(t0);
            rec.Cad = cap.Cad.Five();
            rec.OtherCapsV = SeatEvidenceCore.OtherCaps(cap.OppKeys);
            // The lists get new List objects holding the items, so releasing the buffers below
            // leaves the record's lists in place.
            rec.BlkSent = new List<long[]>(cap.BlkSent.Items);
            rec.HitRecv = new List<long[]>(cap.HitRecv.Items);
            rec.BlkRecv = new List<long[]>(cap.BlkRecv.Items);
            rec.HitSent = new List<long[]>(cap.HitSent.Items);
            cap.Stable = stable;
            cap.Aggregated = true;
            // The per-view buffers are dead weight after aggregation.
            cap.AgeView = cap.AgeRpc = cap.AgeHit = cap.AgeBlk = null;
            cap.Samples = null; cap.Cad = null;
            cap.BlkSent = cap.HitRecv = cap.BlkRecv = cap.HitSent = null;
            cap.OppKeys = null;
            return true;
        }

        // Runs off the Photon callback thread (from Tick, or at quit).
        private static void BuildCaptures(bool quitting)
        {
            // Notes are logged on every call, even when there are no captures.
            DrainNotes();
            if (_captures.Count == 0) return;
            if (!quitting && SwMs < _nextCaptureTryMs) return;
            // Outside quit, building waits for the hash thread; at quit the hashes are computed
            // now, so the record never carries a pending state.
            if (!IdentityReady)
            {
                if (quitting) CompleteIdentityNow();
                else { StartHashing(); return; }
            }
            // Entries are removed in place and i steps back, so the next capture is not skipped.
            for (int i = 0; i < _captures.Count; i++)
            {
                Capture cap = _captures[i];
                try
                {
                    if (cap.Env == null)
                    {
                        // The envelope is built once; a failed persist below keeps it for
                        // the next try.
                        if (!Aggregate(cap))
                        {
                            _captures.RemoveAt(i); i--;
                            Plugin.Log.LogWarning(TAG + " no record: game key or seat ids outside the contract");
                            continue;
                        }
                        var completed = cap.R;
                        // DLL states are read here, after the identity is ready, not at Dispatch.
                        completed.DllSha = _dllSha; completed.DllState = _dllState;
                        completed.GameDllSha = _gameSha; completed.GameDllState = _gameState;
                        long fa, fo;
                        Foreign(out fa, out fo);
                        completed.ForeignAsm = fa; completed.ForeignOwners = fo;
                        // Budget fits the JSON within RECORD_MAX_BYTES, and this JSON is what gets
                        // signed and enveloped.
                        string json = SeatEvidenceCore.Budget(completed.ToObj(), SeatEvidenceCore.RECORD_MAX_BYTES);
                        // The signature covers seat, other seat, stable key, attach key and the
                        // JSON together; Envelope returns null when any of them breaks the
                        // contract.
                        string sig = ApiClient.SeatEvidenceSig(SeatEvidenceCore.Canonical(
                            cap.Seat, cap.Other, cap.Stable, cap.Attach, json));
                        string env = SeatEvidenceCore.Envelope(
                            cap.Seat, cap.Other, cap.Stable, cap.Attach, json, sig);
                        if (env == null)
                        {
                            _captures.RemoveAt(i); i--;
                            Plugin.Log.LogWarning(TAG + " no record: the envelope is outside the contract");
                            continue;
                        }
                        cap.Text = json; cap.Env = env;
                    }

                    // At quit each record goes to its own closing file; otherwise it is appended
                    // to the shared queue.
                    if (!(quitting ? SpoolClosing("e", cap.Env) : Enqueue("e", cap.Env)))
                    {
                        _nextCaptureTryMs = SwMs + 5000; // the queue file is locked right now
                        if (!_captureFailLogged)
                        {
                            _captureFailLogged = true;
                            Plugin.Log.LogWarning(TAG + " record not persisted yet (the queue file was not replaced): kept and tried again");
                        }
                        // Stops at the first failed save, so later captures keep their order and
                        // wait for the same 5 s backoff.
                        break;
                    }
                    _captures.RemoveAt(i); i--;
                    _captureFailLogged = false;
                    var rec = cap.R;
                    Plugin.Log.LogInfo(TAG + (quitting ? " record kept for the next launch: " : " record queued: ")
                        + cap.Text.Length.ToString(CultureInfo.InvariantCulture) + " bytes, lists "
                        + rec.BlkSent.Count.ToString() + "/" + rec.HitRecv.Count.ToString()
                        + "/" + rec.BlkRecv.Count.ToString() + "/" + rec.HitSent.Count.ToString()
                        + ", unpaired " + rec.UnpairBlocks.ToString() + "/" + rec.UnpairHits.ToString()
                        + ", t0 " + (cap.FromToken ? "m" : "o")
                        + ", end " + (rec.End ?? "game_over"));
                }
                catch (Exception ex)
                {
                    // Any throw while building or saving drops that capture only, and the loop
                    // continues.
                    _captures.RemoveAt(i); i--;
                    try { Plugin.Log.LogWarning(TAG + " no record: " + ex.GetType().Name); } catch { }
                }
            }
        }

        // At quit: build any finished record and park it in its own closing file for the
        // next launch. Never throws.
        internal static void FlushOnQuit()
        {
            // Records that fail at quit are not retried by this call.
            try { BuildCaptures(true); } catch { }
        }

        // ---- attach stable ----
        // The attach key up to its last "_r" segment; null when that is not a valid key for it.
        internal static string StableOf(string attach)
        {
            // Example: "room_42_r3" gives "room_42" if IsAttachKey accepts the pair; a key without
            // "_r" or starting with it gives null.
            if (attach == null) return null;
            int i = attach.LastIndexOf("_r", StringComparison.Ordinal);
            if (i <= 0) return null;
            string stable = attach.Substring(0, i);
            return SeatEvidenceCore.IsAttachKey(stable, attach) ? stable : null;
        }

        // ---- queue ----
        private static string QueuePath()
        {
            // The queue lives in the BepInEx config folder, next to the closing files.
            return Path.Combine(Paths.ConfigPath, "CompetitiveRounds.seat-evidence.jsonl");
        }

        private static long UnixNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Entries are identified by route plus exact body text, and Enqueue never adds the same
        /// pair twice.
        /// </summary>
        private static int Find(List<SeatEvidenceCore.Pending> list, string route, string body)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Route == route && list[i].Body == body) return i;
            return -1;
        }

        // Rebuilds memory from the newest disk entries, keeping the higher counters and
        // later hold of an entry memory already has.
        private static void Adopt(List<SeatEvidenceCore.Pending> mem, IList<SeatEvidenceCore.Pending> disk)
        {
            // Disk decides which entries exist and in what order: only its last 64 are taken, and
            // duplicates collapse. Memory entries that match keep their object, taking the higher
            // counters and the earlier FirstUnix. Example: memory Attempts 2 and disk Attempts 3
            // give 3.
            var merged = new List<SeatEvidenceCore.Pending>(disk.Count);
            for (int i = Math.Max(0, disk.Count - QUEUE_CAP); i < disk.Count; i++)
            {
                SeatEvidenceCore.Pending d = disk[i];
                if (Find(merged, d.Route, d.Body) >= 0) continue;
                int at = Find(mem, d.Route, d.Body);
                if (at < 0)
                {
                    merged.Add(d.Clone());
                    continue;
                }
                SeatEvidenceCore.Pending m = mem[at];
                if (d.Attempts > m.Attempts) m.Attempts = d.Attempts;
                if (d.SessionRetries > m.SessionRetries) m.SessionRetries = d.SessionRetries;
                if (d.NotBeforeUnix > m.NotBeforeUnix) m.NotBeforeUnix = d.NotBeforeUnix;
                if (d.FirstUnix < m.FirstUnix) m.FirstUnix = d.FirstUnix;
                merged.Add(m);
            }
            mem.Clear();
            mem.AddRange(merged);
        }

        // Adds a closing entry; returns true when the oldest entry was dropped for it.
        private static bool AdmitClosing(List<SeatEvidenceCore.Pending> next, SeatEvidenceCore.Pending d)
        {
            // An entry already present is skipped and never forces a drop.
            if (Find(next, d.Route, d.Body) >= 0) return false;
            bool dropped = next.Count >= QUEUE_CAP;
            if (dropped) next.RemoveAt(0);
            next.Add(d.Clone());
            return dropped;
        }

        // Every load runs on the main thread. Returns false when the file is unreadable; a
        // cleanly missing file is a normal empty queue.
        private static bool Load()
        {
            // Fast path once the queue is loaded and current and no closing files remain.
            if (_loaded && !_stale && _spoolChecked) return true;
            try
            {
                if (!_loaded || _stale)
                {
                    string path = QueuePath();
                    // Both the main file and its temporary copy are read, because Save briefly
                    // leaves only the temporary copy. Either one present but unreadable makes the
                    // load fail.
                    SeatEvidenceCore.QueueCopy a = ReadCopy(path, true);
                    SeatEvidenceCore.QueueCopy b = ReadCopy(path + ".tmp", false);
                    if ((a.Present && !a.Readable) || (b.Present && !b.Readable)) return false;

                    // ChooseCopy picks the main copy (1), the temporary copy (2) or neither. _gen
                    // takes the highest generation seen, so the next save is always newer.
                    int winner = SeatEvidenceCore.ChooseCopy(a, b);
                    _gen = Math.Max(_gen, Math.Max(a.Generation, b.Generation));
                    List<SeatEvidenceCore.Pending> disk = winner == 2 ? b.Items : (winner == 1 ? a.Items : null);
                    if (disk != null) Adopt(_queue, disk);
                    _loaded = true;
                    _stale = false;
                }
                // Closing files are merged only after the queue itself is loaded.
                if (!_spoolChecked) PromoteSpool();
                return true;
            }
            catch { return false; }
        }

        // Moves closing files into the queue: a file fully adopted is deleted, one without
        // a verified trailer is set aside, one not fully adopted is kept.
        private static void PromoteSpool()
        {
            string[] files;
            try
            {
                var all = new List<string>(Directory.GetFiles(Paths.ConfigPath, SPOOL_PREFIX + "*.jsonl"));
                all.RemoveAll(f => _spoolKept.Contains(f));
                files = all.ToArray();
            }
            catch { return; }
            if (files.Length == 0) { _spoolChecked = true; return; }
            // Names carry 19-digit UTC ticks, so ordinal order is write order and the oldest
            // closing records are merged first.
            Array.Sort(files, StringComparer.Ordinal);
            int n = Math.Min(files.Length, SPOOL_CAP);

            // A file that is there but cannot be read right now stops the whole merge, so its
            // entries are never skipped over in favour of the files after it.
            var next = new List<SeatEvidenceCore.Pending>(_queue);
            var copies = new SeatEvidenceCore.QueueCopy[n];
            int dropped = 0;
            for (int i = 0; i < n; i++)
            {
                SeatEvidenceCore.QueueCopy copy = ReadCopy(files[i], false);
                // Returns with nothing changed; _spoolChecked stays false, so the next Load tries
                // the whole merge again.
                if (copy.Present && !copy.Readable) return;
                copies[i] = copy;
                foreach (SeatEvidenceCore.Pending d in copy.Items)
                    if (AdmitClosing(next, d)) dropped++;
            }
            // The merged queue is saved before any closing file is touched; if that save fails,
            // every file stays for another try.
            if (Save(next) != SAVED) return;
            _queue.Clear();
            _queue.AddRange(next);

            int moved = 0, setAside = 0;
            for (int i = 0; i < n; i++)
            {
                SeatEvidenceCore.QueueCopy copy = copies[i];
                if (!copy.Present) continue;
                // Counts a file's entries that survived the merge, stopping at the first missing
                // one. Entries pushed out by the 64-entry cap during this merge make the file
                // count as not fully adopted, and it is kept.
                int held = 0;
                foreach (SeatEvidenceCore.Pending d in copy.Items)
                {
                    if (Find(next, d.Route, d.Body) < 0) break;
                    held++;
                }
                if (held != copy.Items.Count)
                {
                    _spoolKept.Add(files[i]);
                }
                else if (!copy.Whole)
                {
                    if (SetAside(files[i])) setAside++;
                    else _spoolKept.Add(files[i]);
                }
                else
                {
                    try
                    {
                        File.Delete(files[i]);
                        moved++;
                    }
                    catch { }
                }
            }
            // True only when every file found fit under SPOOL_CAP; otherwise the next Load merges
            // the remaining files.
            _spoolChecked = files.Length <= n;
            _nextPumpMs = 0;
            Plugin.Log.LogInfo(TAG + " " + moved.ToString(CultureInfo.InvariantCulture)
                + " closing file(s) moved into the queue");
            if (setAside > 0)
                Plugin.Log.LogInfo(TAG + " " + setAside.ToString(CultureInfo.InvariantCulture)
                    + " closing file(s) without a verified trailer: their parsable requests saved, the file kept as *.unverified");
            if (dropped > 0)
                Plugin.Log.LogInfo(TAG + " queue full: " + dropped.ToString(CultureInfo.InvariantCulture)
                    + " oldest queued request(s) dropped for closing records");
        }

        private static bool SetAside(string path)
        {
            try
            {
                // The file keeps its name plus ".unverified", so the *.jsonl scan no longer finds
                // it.
                File.Move(path, path + UNVERIFIED_SUFFIX);
                return true;
            }
            catch { return false; }
        }

        // One new file per record, never appended to; used at quit so the contended queue
        // file is not touched.
        internal static bool SpoolClosing(string route, string body)
        {
            try
            {
                // Only the five route codes this class uses are accepted; a null body is refused.
                if (body == null || (route != "e" && route != "k" && route != "c" && route != "x" && route != "i"))
                    return false;
                var entry = new SeatEvidenceCore.Pending { Route = route, Body = body, FirstUnix = UnixNow() };
                // Prefix, 19-digit UTC ticks, then a 4-digit sequence. FileMode.CreateNew fails
                // rather than overwriting if the name already exists.
                string name = SPOOL_PREFIX
                    + DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture)
                    + "-" + (++_spoolSeq).ToString("D4", CultureInfo.InvariantCulture)
                    + ".jsonl";
                byte[] bytes = new UTF8Encoding(false).GetBytes(
                    SeatEvidenceCore.QueueText(new List<SeatEvidenceCore.Pending> { entry }, 1L));
                using (var fs = new FileStream(Path.Combine(Paths.ConfigPath, name),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks the OS to write the bytes to disk before the method reports
                    // success.
                    fs.Flush(true);
                }
                return true;
            }
            catch { return false; }
        }

        private static SeatEvidenceCore.QueueCopy ReadCopy(string path, bool primary)
        {
            // A missing file is a default copy that is not present. A read that throws gives a
            // copy marked present but not readable, which callers treat as blocking.
            if (!File.Exists(path)) return new SeatEvidenceCore.QueueCopy();
            string text;
            try { text = File.ReadAllText(path); }
            catch { return new SeatEvidenceCore.QueueCopy { Present = true }; }
            return SeatEvidenceCore.ParseQueue(text, primary);
        }

        // Writes the next generation through a temporary copy. On failure the queue is
        // marked stale and the disk is read back to tell how far the write got.
        private static int Save(List<SeatEvidenceCore.Pending> items)
        {
            string path = QueuePath();
            string tmp = path + ".tmp";
            // The generation advances even when the write fails, so a later save never reuses it.
            long gen = ++_gen;
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(SeatEvidenceCore.QueueText(items, gen));
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // Between this delete and the move only the temporary copy exists, which is why
                // Load and the read-back below check both files.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return SAVED;
            }
            catch { }
            // After any failure, memory may no longer match disk, so the next Load reads the files
            // again.
            _stale = true;
            try
            {
                SeatEvidenceCore.QueueCopy main = ReadCopy(path, true);
                SeatEvidenceCore.QueueCopy temp = ReadCopy(tmp, false);
                if ((main.Present && !main.Readable) || (temp.Present && !temp.Readable)) return UNKNOWN;
                // Example: if the temporary copy holds this generation whole but the main file is
                // older, the data reached disk only in the temporary copy, giving IN_TEMP.
                if (main.Whole && main.Generation == gen) return SAVED;
                if (temp.Whole && temp.Generation == gen) return IN_TEMP;
                return ABSENT;
            }
            catch { return UNKNOWN; }
        }

        internal static bool EnqueueCard(string body)
        {
            return Enqueue("k", body);
        }

        internal static bool EnqueueCombat(string body)
        {
            return Enqueue("x", body);
        }

        /// <summary>
        /// The new list is saved first, and memory is replaced only when the save lands. A
        /// duplicate body still saves the unchanged list and returns true.
        /// </summary>
        private static bool Enqueue(string route, string body)
        {
            if (!Load()) return false;
            var next = new List<SeatEvidenceCore.Pending>(_queue);
            bool dropped = false;
            if (Find(next, route, body) < 0)
            {
                dropped = next.Count >= QUEUE_CAP;
                if (dropped) next.RemoveAt(0);
                next.Add(new SeatEvidenceCore.Pending { Route = route, Body = body, FirstUnix = UnixNow() });
            }
            if (Save(next) != SAVED) return false;
            _queue.Clear();
            _queue.AddRange(next);
            if (dropped) Plugin.Log.LogInfo(TAG + " queue full: the oldest queued request was dropped");
            _nextPumpMs = 0;
            return true;
        }

        internal static bool EnqueueIdentity(string body)
        {
            return Enqueue("i", body);
        }

        private static string RouteOf(string route)
        {
            if (route == "i") return ROUTE_IDENTITY;
            if (route == "c") return ROUTE_COMPAT;
            if (route == "k") return ROUTE_CARD;
            if (route == "x") return ROUTE_COMBAT;
            return ROUTE_RECORD;
        }

        private static string What(string route)
        {
            if (route == "i") return "identity-clock record";
            if (route == "c") return "compat outcome";
            if (route == "k") return "card record";
            if (route == "x") return "combat record";
            return "record";
        }

        // ---- sending ----
        private static void Pump(long nowMs)
        {
            // One request at a time, at most one pass every 5 s, and only with data consent and a
            // ready API client.
            if (_inFlight || nowMs < _nextPumpMs) return;
            if (!Plugin.DataConsentGranted || !ApiClient.SeatEvidenceReady) return;
            _nextPumpMs = nowMs + 5000L;
            if (!Load()) return;
            long now = UnixNow();
            SeatEvidenceCore.Pending eligible = null;
            // Takes the first entry in queue order that is not held for the next launch and whose
            // not-before time has passed.
            for (int i = 0; i < _queue.Count; i++)
            {
                SeatEvidenceCore.Pending p = _queue[i];
                if (!p.HoldUntilNextLaunch && p.NotBeforeUnix <= now) { eligible = p; break; }
            }
            if (eligible == null) return;

            // An entry that SendRefusal rejects is settled without a request, logged with HTTP
            // status 0.
            string refusal = SeatEvidenceCore.SendRefusal(eligible, now);
            if (refusal != null)
            {
                Settle(eligible.Route, eligible.Body, refusal, 0);
                return;
            }

            // The flight is registered before the post, so an answer delivered during the call
            // already finds its id.
            long id = ++_flightSeq;
            _inFlight = true;
            _flightId = id;
            _flightRoute = eligible.Route;
            _flightBody = eligible.Body;
            _flightAtMs = nowMs;
            _answered = false;
            string route0 = eligible.Route, body0 = eligible.Body;
            bool ok;
            try
            {
                // ApiClient calls BeforeSend before transmitting; only identity records get a
                // clock header function; the answer is routed back with this flight's id.
                ok = ApiClient.SeatEvidencePost(RouteOf(route0), body0,
                    () => BeforeSend(route0, body0),
                    route0 == "i" ? (Func<string>)IdentityClockEvidence.ClockHeaderNow : null,
                    (bool left, bool okAns, string text, bool carried) =>
                    {
                        OnAnswer(id, route0, left, okAns, text, carried);
                    });
            }
            catch { ok = false; }
            // A post that fails to start clears the flight, but only if no newer flight has
            // replaced it.
            if (!ok && _flightId == id) ClearFlight();
        }

        private static void OnAnswer(long id, string route, bool left, bool ok, string text, bool carried)
        {
            // Answers for an older or cleared flight are counted, logged and ignored.
            if (!_inFlight || id != _flightId)
            {
                _lateAnswersDropped++;
                Plugin.Log.LogInfo(TAG + " an answer for a " + What(route)
                    + " that is no longer in flight was dropped (flight " + id.ToString(CultureInfo.InvariantCulture)
                    + ", dropped this launch: " + _lateAnswersDropped.ToString(CultureInfo.InvariantCulture) + ")");
                return;
            }
            _answerLeft = left;
            _answerOk = ok;
            _answerText = text;
            _answerCarried = carried;
            _answered = true;
        }

        private static void ClearFlight()
        {
            _inFlight = false;
            _flightId = 0;
            _flightBody = null;
            _flightRoute = null;
            _answered = false;
        }

        // Counts the attempt on disk before the request leaves; a compat outcome is sent
        // at most once per launch.
        private static bool BeforeSend(string route, string body)
        {
            try
            {
                // Refuses while combat is live or when the entry is gone or now refused, so
                // nothing is sent without an attempt being counted first.
                if (CombatLive()) return false;
                if (!Load()) return false;
                int index = Find(_queue, route, body);
                if (index < 0) return false;
                SeatEvidenceCore.Pending entry = _queue[index];
                long now = UnixNow();
                if (SeatEvidenceCore.SendRefusal(entry, now) != null) return false;
                SeatEvidenceCore.Pending after = SeatEvidenceCore.AfterTransmission(entry, now);
                var next = new List<SeatEvidenceCore.Pending>(_queue);
                next[index] = after;
                // Only ABSENT refuses: when the write may have reached disk, the attempt is
                // counted and the request goes out.
                if (Save(next) == ABSENT) return false;
                entry.Attempts = after.Attempts;
                entry.NotBeforeUnix = after.NotBeforeUnix;
                // A compat outcome is held after one transmission and not sent again this launch.
                if (entry.Route == "c") entry.HoldUntilNextLaunch = true;
                return true;
            }
            catch { return false; }
        }

        private static void TakeAnswer(long nowMs)
        {
            if (!_inFlight) return;
            if (!_answered)
            {
                // Example: a flight sent at SwMs 100000 with no answer is abandoned at the first
                // tick after 160000.
                if (nowMs - _flightAtMs > FLIGHT_LIMIT_MS)
                {
                    string route = _flightRoute;
                    string body = _flightBody;
                    long id = _flightId;
                    ClearFlight();
                    HoldAbandoned(route, body, id);
                }
                return;
            }
            string flightRoute = _flightRoute;
            string flightBody = _flightBody;
            bool left = _answerLeft;
            bool ok = _answerOk;
            bool carried = _answerCarried;
            string text = _answerText;
            ClearFlight();
            // The answer is applied only when its left flag is set; otherwise the flight is just
            // cleared.
            if (left && flightRoute != null) Answer(flightRoute, flightBody, ok, text, carried);
        }

        private static void HoldAbandoned(string route, string body, long id)
        {
            if (route == null || !Load()) return;
            int index = Find(_queue, route, body);
            if (index < 0) return;
            // The hold is set only in memory; it is not saved here.
            _queue[index].HoldUntilNextLaunch = true;
            Plugin.Log.LogInfo(TAG + " no answer for the " + What(route) + " within "
                + (FLIGHT_LIMIT_MS / 1000L).ToString(CultureInfo.InvariantCulture) + " s (flight "
                + id.ToString(CultureInfo.InvariantCulture) + "): held for the next launch");
        }

        private static void Answer(string route, string bodyKey, bool ok, string text, bool carried)
        {
            if (!Load()) return;
            int index = Find(_queue, route, bodyKey);
            if (index < 0) return;
            SeatEvidenceCore.Pending entry = _queue[index];
            int status, retryAfter;
            string error;
            SeatEvidenceCore.ParseAnswer(ok, text, out status, out error, out retryAfter);
            long now = UnixNow();
            // When not carried and the status is nonzero, the entry is simply retried after 60 s
            // without consulting Decide.
            if (!carried && status != 0)
            {
                entry.NotBeforeUnix = now + 60L;
                Save(_queue);
                return;
            }
            long delay;
            string reason;
            // Decide returns Drop, RetryNextLaunch, or a retry with a delay in seconds, together
            // with a reason for the log.
            SeatEvidenceCore.Act act = SeatEvidenceCore.Decide(entry, status, error, retryAfter, now, out delay, out reason);
            string what = What(entry.Route);
            switch (act)
            {
                case SeatEvidenceCore.Act.Drop:
                    Settle(route, bodyKey, reason, status);
                    break;
                case SeatEvidenceCore.Act.RetryNextLaunch:
                    entry.HoldUntilNextLaunch = true;
                    entry.NotBeforeUnix = now;
                    Save(_queue);
                    Plugin.Log.LogInfo(TAG + " " + what + " kept for the next launch: " + reason);
                    break;
                default:
                    entry.NotBeforeUnix = now + delay;
                    Save(_queue);
                    // The delay is logged only for a first attempt or a session refresh, keeping
                    // repeated retries out of the log.
                    if (entry.Attempts == 1 || act == SeatEvidenceCore.Act.RefreshAndRetry)
                        Plugin.Log.LogInfo(TAG + " " + what + " retry in "
                            + delay.ToString(CultureInfo.InvariantCulture) + " s: " + reason);
                    break;
            }
        }

        // Removes a finished entry; when the file cannot be rewritten it is held for the
        // next launch instead.
        private static void Settle(string route, string body, string reason, int status)
        {
            if (!Load()) return;
            int index = Find(_queue, route, body);
            if (index < 0) return;
            SeatEvidenceCore.Pending entry = _queue[index];
            var next = new List<SeatEvidenceCore.Pending>(_queue);
            next.RemoveAt(index);
            // The entry leaves memory only when the shortened queue was saved; otherwise it is
            // held until the next launch.
            if (Save(next) == SAVED) _queue.RemoveAt(index);
            else entry.HoldUntilNextLaunch = true;
            Plugin.Log.LogInfo(TAG + " " + What(entry.Route) + " settled: " + reason
                + " (HTTP " + status.ToString(CultureInfo.InvariantCulture)
                + ", attempt " + entry.Attempts.ToString(CultureInfo.InvariantCulture) + ")");
        }
    }
}
