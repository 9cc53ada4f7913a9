/*
 * Records identity and clock evidence for ranked one-versus-one games by observing the game from
 * Harmony hooks and a per-frame tick, then turning each finished game into one signed record.
 * BeginGame creates the shared per-game state `_g` and takes a start run; RPC entry and exit
 * maintain a bounded frame stack so that PointStart can read the stamp of the enclosing map RPC;
 * Package, MovePlayers and Slice feed the game's clock book. Dispatch ends the game and queues a
 * capture. Tick later takes that capture's end run, lets the file survey advance, and builds,
 * signs and enqueues the envelope. FlushOnQuit drains whatever captures remain at shutdown. Every
 * entry times itself into its own cost slot and counts its faults there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    // The content leg of the paired one-versus-one record: this leg emits the
    // telemetry-clock balance, process lifecycle and floor-normalised costs.
    // Every entry swallows its own failures and every Harmony entry only
    // observes.
    internal static class IdentityClockEvidence
    {
        /// <summary>
        /// Prefix for every log line written from this class, so its lines can be grepped apart
        /// from the plugin's other output.
        /// </summary>
        private const string TAG = "[IDENTITY-CLOCK]";
        /// <summary>
        /// Started when the class initialises, so every SwMs and SwUs reading is relative to one
        /// process-wide origin and does not depend on Unity's time scale.
        /// </summary>
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        internal static long SwMs { get { return _sw.ElapsedMilliseconds; } }
        /// <summary>
        /// Multiplies before dividing so sub-tick precision survives; for example, with a Frequency
        /// of 10,000,000 and 25,000 elapsed ticks, 25,000 × 1,000,000 / 10,000,000 gives 2,500 µs.
        /// </summary>
        private static long SwUs { get { return _sw.ElapsedTicks * 1000000L / Stopwatch.Frequency; } }

        // One slot per surface, ascending so a sorted snapshot is already in place.
        internal const int K1X = 0, K6X = 1, K7X = 2, N7 = 3, N8 = 4, T2 = 5,
            C1 = 6, C2 = 7, G1 = 8, BOOT = 9;
        /// <summary>
        /// Builds one gauge per slot, and each gauge is constructed with its own index, so gauge i
        /// answers for constant i (K1X = 0 through BOOT = 9). A new surface needs a new constant
        /// and a larger array, kept in step.
        /// </summary>
        private static IdentityClockCore.Cost[] NewCosts()
        {
            // The length 10 is BOOT + 1; a shorter array would make `_cost[BOOT]` throw inside
            // every BootCheck.
            IdentityClockCore.Cost[] a = new IdentityClockCore.Cost[10];
            for (int i = 0; i < a.Length; i++) a[i] = new IdentityClockCore.Cost(i);
            return a;
        }
        // Each surface keeps its own gauge: K-1x and K-6x run inside the RPC the
        // K-7x window also times, and every instrumented moment occurs inside
        // BuildCaptures, which times itself whole — a shared gauge would gauge
        // itself.
        private static readonly IdentityClockCore.Cost[] _cost = NewCosts();

        private static readonly IdentityClockCore.KeySource Keys =
            new IdentityClockCore.KeySource(() =>
            {
                // The keys are read from the chainloader at each Read call, so plugins loaded
                // later are seen on later runs.
                Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
                // The keys are copied into a fresh list so the caller never holds the live
                // dictionary's key view. The delegate returns null when the chainloader has no
                // plugin table.
                return infos != null ? new List<string>(infos.Keys) : null;
            });

        // Session-lifetime identifier and anchor. Initialised once at first use;
        // shared by the log line and the mirror sample header so one session has
        // one correlation scheme.
        private static IdentityClockCore.ProcLedger _proc;
        /// <summary>
        /// Filled on first use by Priv and then reused; the same instance goes to every census,
        /// patch, RPC and record builder.
        /// </summary>
        private static IdentityClockCore.Privacy _priv;
        /// <summary>
        /// The first access fixes the process id for the whole session, and every later read
        /// returns that same ledger. BootCheck, CheckRun, the record and the clock header all go
        /// through it.
        /// </summary>
        private static IdentityClockCore.ProcLedger Proc
        {
            get
            {
                if (_proc == null)
                {
                    // Six bytes from the cryptographic generator seed the process id, so separate
                    // sessions get unrelated ids rather than ids derived from time or machine.
                    byte[] r = new byte[6];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(r);
                    _proc = new IdentityClockCore.ProcLedger(IdentityClockCore.ProcLedger.NewProcId(r));
                }
                return _proc;
            }
        }
        private static IdentityClockCore.Privacy Priv
        {
            get
            {
                if (_priv == null)
                {
                    // Collects up to four local name strings for the Privacy instance. Each read
                    // has its own guard, so one read that throws still leaves the others in the
                    // list.
                    List<string> names = new List<string>();
                    try { names.Add(Environment.UserName); } catch { }
                    try { names.Add(Environment.MachineName); } catch { }
                    try { names.Add(Environment.UserDomainName); } catch { }
                    // Trailing separators are trimmed first so GetFileName returns the last folder
                    // and not an empty string; "C:\Users\x\" yields "x".
                    try { names.Add(Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/'))); } catch { }
                    _priv = new IdentityClockCore.Privacy(names);
                }
                return _priv;
            }
        }

        /// <summary>
        /// Uses Unity's realtime since startup, converted to milliseconds, when it can be read. If
        /// that call throws, it falls back to the stopwatch milliseconds, whose origin is class
        /// initialisation rather than process start.
        /// </summary>
        private static long ProcMs()
        {
            try { return (long)(Time.realtimeSinceStartup * 1000.0); }
            catch { return SwMs; }
        }

        // One *outcome* persisted by the launch-log scan, named so the ledger
        // separates a clean scan from a finding and both from an unknown.
        internal static void BootCheck(string outcome, IList<string> guids)
        {
            // Timing starts before the try, so a run that throws is still charged to the BOOT
            // gauge.
            long t0 = SwUs;
            try
            {
                // Maps "finding" to 1 and "pass" to 0; any other string, including null or a
                // differently cased word, becomes 2, the unknown outcome.
                int o = outcome == "finding" ? 1 : (outcome == "pass" ? 0 : 2);
                Proc.Boot(ProcMs(), o, guids, Priv);
            }
            catch { _cost[BOOT].Fault(); }
            // Charged on both paths, so the BOOT gauge holds every call's cost whether the ledger
            // write succeeded or not.
            _cost[BOOT].Add(SwUs - t0);
        }

        // ---- one game's identifier-free state ------------------------------
        private sealed class Game
        {
            internal bool Ranked;
            internal bool OneVOne;
            /// <summary>
            /// The game generation taken from `_gen`; the survey is requested for it and its result
            /// is looked up by it.
            /// </summary>
            internal long Gen;
            internal IdentityClockCore.ClockBook Book;
            internal IdentityClockCore.GameRuns Runs = new IdentityClockCore.GameRuns();
            /// <summary>
            /// The assembly-name baseline stored by the start run (moment 1); later runs compare
            /// the loaded set against it.
            /// </summary>
            internal HashSet<string> AsmAtStart;
            internal IdentityClockCore.RpcNames Rpc = new IdentityClockCore.RpcNames();
            /// <summary>
            /// Counts serialization-rate changes away from SerStart during the game, capped at 9999
            /// in Slice.
            /// </summary>
            internal int SerChanges;
            /// <summary>
            /// A value of -1 means the rate could not be read at game start; the record clamps it
            /// to 0.
            /// </summary>
            internal int SendStart = -1, SerStart = -1;
            /// <summary>
            /// The opponent's actor number; 0 until the first RPC from a non-local sender is seen.
            /// </summary>
            internal int OppActor;
        }
        /// <summary>
        /// The game currently being recorded, or null when nothing is recorded; Dispatch clears it
        /// and BuildCaptures swaps it temporarily.
        /// </summary>
        private static Game _g;
        /// <summary>
        /// Incremented once per BeginGame, so each game gets a distinct generation for the survey
        /// to key on.
        /// </summary>
        private static long _gen;

        internal static void BeginGame(bool oneVOne, bool ranked)
        {
            long t0 = SwUs;
            try
            {
                // Only the seat-evidence origin is used here, to anchor the clock book; the token
                // flag is read again at Dispatch for the capture.
                bool fromToken; int t0v = GameStateWatcher.SeatEvidenceT0(out fromToken);
                _g = new Game
                {
                    Ranked = ranked, OneVOne = oneVOne, Gen = ++_gen,
                    Book = new IdentityClockCore.ClockBook(t0v),
                };
                // Resets the per-frame edge flags so a transition left over from the previous game
                // cannot fire a pick run, release or end-of-point in the new one.
                _wasPicking = false; _wasPlaying = false; _anyDead = false; _haveOwn = false;
                try
                {
                    // Rates at game start, later paired with the end rates captured in Dispatch to
                    // form the record's envelope.
                    _g.SendStart = PhotonNetwork.SendRate;
                    _g.SerStart = PhotonNetwork.SerializationRate;
                }
                catch { }
                // The fixture file is checked at each game start until it is found once; after
                // that ArmFromFile returns at once.
                try { PostBoot.ArmFromFile(); } catch { }
                // Moment 1 with atStart set: the start run saves the assembly-name baseline that
                // moments 2 and 3 diff against.
                CheckRun(1, true);
            }
            catch { _cost[K7X].Fault(); }
            _cost[K7X].Add(SwUs - t0);
        }

        // One degree-check run. A place-relevant finding (unauthorised mod key)
        // is captured here, at the run, so the ordinal anchors it, and a run
        // that fails leaves the prior state standing.
        private static void CheckRun(int moment, bool atStart)
        {
            long t0 = SwUs;
            try
            {
                // A run belongs to a game; with no game the return skips all work, but the
                // finally-free timing below still charges C1.
                Game g = _g; if (g == null) return;
                IdentityClockCore.Run r = new IdentityClockCore.Run { Moment = moment, TMs = ProcMs() };
                // Only pick runs (moment 2) carry an ordinal. Picks is post-incremented, so the
                // first pick is 0, the second 1; the ordinal stops at 255 while Picks keeps
                // counting.
                if (moment == 2) r.Ordinal = Math.Min(g.Runs.Picks++, 255);
                List<string> hits = new List<string>();
                bool found;
                // The key list may be null; the found flag is passed along to Outcome as is.
                IList<string> keys = Keys.Read(out found);
                // Checks the plugin keys against this mod's own key; any keys Outcome reports go
                // into hits, which Proc.Count receives below.
                r.Outcome = IdentityClockCore.Outcome(keys, "com.competitiverounds.mod", found, hits);
                CensusOut cen = new CensusOut();
                try
                {
                    List<IdentityClockCore.AsmIn> asms = ReadAssemblies();
                    // The start run passes a null baseline; later runs diff against the names the
                    // start run saved.
                    IdentityClockCore.Census(asms, atStart ? null : g.AsmAtStart,
                        Priv, out cen.Asm, out cen.AsmN, out cen.Names);
                    if (atStart) g.AsmAtStart = cen.Names;
                    r.NAsm = asms.Count;
                    long nf;
                    IdentityClockCore.Patches(ReadPatches(), "com.competitiverounds.mod", Priv,
                        out cen.Hp, out cen.HpAll, out nf);
                    r.NForeign = nf;
                    // Replaced only when the assembly census and patch census both complete, so a
                    // failing run leaves the previous census in place. The field is shared across
                    // games, and BuildEnv reads whatever was stored last.
                    _lastCensus = cen;
                }
                catch { if (r.Outcome != 1) { r.Outcome = 2; hits.Clear(); } _cost[C1].Fault(); }
                // The run is counted and kept even after a census failure, so the ordinal and
                // timing of every attempted run stay in the ledger.
                Proc.Count(r, hits, Priv);
                g.Runs.Add(r);
            }
            catch { _cost[C1].Fault(); }
            _cost[C1].Add(SwUs - t0);
        }

        private static List<IdentityClockCore.AsmIn> ReadAssemblies()
        {
            // Each directory defaults to an empty string, so Origin still gets four strings when
            // the BepInEx path table cannot be read.
            string managed = "", bie = "", plugins = "", patchers = "";
            try
            {
                managed = Paths.ManagedPath; bie = Paths.BepInExAssemblyDirectory;
                plugins = Paths.PluginPath; patchers = Paths.PatcherPluginPath;
            }
            catch { }
            List<IdentityClockCore.AsmIn> list = new List<IdentityClockCore.AsmIn>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                IdentityClockCore.AsmIn ai = new IdentityClockCore.AsmIn();
                try
                {
                    AssemblyName nm = a.GetName();
                    // A missing version becomes an empty string rather than null; a throwing
                    // GetName blanks both name and version.
                    ai.Name = nm.Name; ai.Version = nm.Version != null ? nm.Version.ToString() : "";
                }
                catch { ai.Name = ""; ai.Version = ""; }
                bool dyn = false, loc = false; string path = null;
                try { dyn = a.IsDynamic; } catch { }
                // Dynamic assemblies are not asked for a location. A location read that throws
                // sets `loc`, which is distinct from a null path, so Origin can tell "unreadable"
                // from "no file".
                if (!dyn) { try { path = a.Location; } catch { loc = true; } }
                ai.Dynamic = dyn;
                // Classifies the assembly by comparing its path against the game, loader, plugin
                // and patcher directories read above.
                ai.Origin = IdentityClockCore.Origin(dyn, loc, path, managed, bie, plugins, patchers);
                list.Add(ai);
            }
            return list;
        }

        private static List<IdentityClockCore.PatchedIn> ReadPatches()
        {
            List<IdentityClockCore.PatchedIn> list = new List<IdentityClockCore.PatchedIn>();
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                if (m == null) continue;
                IdentityClockCore.PatchedIn row = new IdentityClockCore.PatchedIn();
                // The key is the declaring type's short name plus the method name, so overloads
                // share one key and all map to the same dependency index.
                string key = (m.DeclaringType != null ? m.DeclaringType.Name : "") + "." + m.Name;
                // Index into DEPENDENCY, or -1 when the method is not listed; reordering that
                // array changes the ids recorded here and the meaning of fixture "harmony N"
                // lines.
                row.MethodId = Array.IndexOf(DEPENDENCY, key);
                Patches pi = Harmony.GetPatchInfo(m);
                if (pi != null)
                {
                    // Every patch is stored as (kind, owner id), where kind is 0 for prefix, 1 for
                    // postfix, 2 for transpiler and 3 for finalizer.
                    foreach (Patch p in pi.Prefixes) row.Patches.Add(new KeyValuePair<int, string>(0, p.owner));
                    foreach (Patch p in pi.Postfixes) row.Patches.Add(new KeyValuePair<int, string>(1, p.owner));
                    foreach (Patch p in pi.Transpilers) row.Patches.Add(new KeyValuePair<int, string>(2, p.owner));
                    foreach (Patch p in pi.Finalizers) row.Patches.Add(new KeyValuePair<int, string>(3, p.owner));
                }
                list.Add(row);
            }
            return list;
        }

        // ---- bounded RPC-path frame stack ----------------------------------
        // OnEvent is the only public entry and Harmony prefixes unwind LIFO, so
        // the ExecuteRpc frame is underneath anything that runs inside it; a
        // blocked event returns out of OnEvent and skips the unwind, and the
        // stack is balanced back at the event boundary. The stamp is captured at
        // frame entry, so it describes the event regardless of what a consumer
        // later leaves in the data hashtable.
        private struct Frame
        {
            internal int Stamp;
            internal int Sender;
            internal bool HasStamp;
            internal string Method;
        }
        /// <summary>
        /// Bounds the stored frames. Deeper nesting still raises `_depth` so ExitRpc restores
        /// correctly, but frames past the sixteenth are not kept.
        /// </summary>
        private const int FRAME_CAP = 16;
        private static readonly Frame[] _frames = new Frame[FRAME_CAP];
        private static int _depth;
        /// <summary>
        /// The keys are boxed once as bytes so hashtable lookups match byte-keyed entries. K2 is
        /// read as the stamp, K5 as an index into the RPC list, and K3 as the method name.
        /// </summary>
        private static readonly object K2 = (byte)2, K3 = (byte)3, K5 = (byte)5;

        internal static int EnterRpc(Hashtable data, Photon.Realtime.Player sender)
        {
            // The depth before this push; it is returned so the caller can hand it back to ExitRpc
            // and drop this frame and anything above it.
            int mark = _depth;
            long t0 = SwUs;
            try
            {
                Frame f = new Frame();
                if (data != null)
                {
                    object o = data[K2];
                    // The stamp counts only when it is boxed as an int; any other type leaves
                    // HasStamp false and Stamp 0.
                    f.HasStamp = o is int;
                    f.Stamp = f.HasStamp ? (int)o : 0;
                    o = data[K5];
                    if (o is byte)
                    {
                        int bi = (byte)o;
                        List<string> lst = PhotonNetwork.PhotonServerSettings != null
                            ? PhotonNetwork.PhotonServerSettings.RpcList : null;
                        // An index past the end of the configured RPC list, or a missing list,
                        // leaves the method unknown (null).
                        f.Method = lst != null && bi < lst.Count ? lst[bi] : null;
                    }
                    else f.Method = data[K3] as string;
                }
                f.Sender = sender != null ? sender.ActorNumber : 0;
                // A negative or over-cap depth skips the store, but the depth is still advanced
                // below.
                if (mark >= 0 && mark < FRAME_CAP) _frames[mark] = f;
                _depth = mark + 1;

                Game g = _g;
                if (g != null && f.Sender != 0)
                {
                    int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                    if (f.Sender != local)
                    {
                        // The first non-local sender of the game becomes the opponent; RPCs from
                        // any other remote actor are ignored afterwards.
                        if (g.OppActor == 0) g.OppActor = f.Sender;
                        if (f.Sender == g.OppActor)
                        {
                            g.Rpc.Add(f.Method);
                            // An opponent's projectile init with a stamp books the remote shot
                            // with its stamp and the current server time. The local client's own
                            // init (else branch) books an own shot on the open point instead.
                            if (f.Method == "RPCA_Init" && f.HasStamp)
                                g.Book.OtherShot(f.Stamp, PhotonNetwork.ServerTimestamp);
                        }
                    }
                    else if (f.Method == "RPCA_Init" && g.Book.CurS != null)
                        g.Book.CurS.OwnShot(SwMs);
                }
            }
            catch { _cost[K1X].Fault(); }
            _cost[K1X].Add(SwUs - t0);
            // Returned even when the body threw; if the throw came before the push, `_depth` still
            // equals mark, so restoring it is harmless.
            return mark;
        }

        internal static void ExitRpc(int before)
        {
            // A negative value is ignored, so a caller without a valid mark leaves the stack
            // untouched.
            if (before >= 0) _depth = before;
        }

        // ---- consumption and playing observations --------------------------
        // CallInNewMapAndMovePlayers runs NextState -> StartPoint -> MovePlayers
        // synchronously, so the stamp of the enclosing frame is the incoming one
        // the clock books at point start. A PointStart with no enclosing incoming
        // map RPC leaves the point stamp unknown rather than reusing a stale
        // enclosing stamp.
        internal static void PointStart()
        {
            long t0 = SwUs;
            try
            {
                Game g = _g;
                if (g != null)
                {
                    // The innermost frame. When the depth exceeds the cap, idx is out of range and
                    // the point stamp is booked as unknown.
                    int idx = _depth - 1;
                    bool has = false; int st = 0;
                    if (idx >= 0 && idx < FRAME_CAP && _frames[idx].Method == "RPCA_CallInNewMapAndMovePlayers")
                    {
                        has = _frames[idx].HasStamp; st = _frames[idx].Stamp;
                    }
                    g.Book.PointStart(has, st, PhotonNetwork.ServerTimestamp, SwMs);
                    // Clears the death edge so the first death of this point fires EndOfPointSeen
                    // in Slice.
                    _anyDead = false;
                }
            }
            catch { _cost[N7].Fault(); }
            _cost[N7].Add(SwUs - t0);
        }

        internal static void MovePlayers(SpawnPoint[] points)
        {
            long t0 = SwUs;
            try
            {
                Game g = _g;
                PlayerManager pm = PlayerManager.instance;
                if (g != null && pm != null && points != null)
                {
                    // Players and spawn points are walked by the same index. The first remote
                    // player with a view gets its start point booked as the target, then the loop
                    // stops, so one target is booked per call.
                    for (int i = 0; i < pm.players.Count && i < points.Length; i++)
                    {
                        Player p = pm.players[i];
                        if (p == null || p.data == null || p.data.view == null) continue;
                        if (p.data.view.IsMine) continue;
                        Vector3 v = points[i].localStartPos;
                        // Target in hundredths of a unit; a local start x of 3.46 books 346.
                        g.Book.Target((int)Math.Round(v.x * 100f), (int)Math.Round(v.y * 100f));
                        break;
                    }
                }
            }
            catch { _cost[N8].Fault(); }
            _cost[N8].Add(SwUs - t0);
        }

        // ---- peer package read (outgoing state, content only) --------------
        internal static void Package(SyncPlayerMovement spm, int stamp)
        {
            long t0 = SwUs;
            try
            {
                Game g = _g;
                if (g != null && spm != null)
                {
                    PhotonView v = spm.photonView;
                    List<PlayerSyncPackage> pk = spm.syncPackages;
                    // Only remote views are read, and only the last entry in their package list.
                    if (v != null && !v.IsMine && pk != null && pk.Count > 0)
                    {
                        PlayerSyncPackage q = pk[pk.Count - 1];
                        IdentityClockCore.Pkg p = new IdentityClockCore.Pkg
                        {
                            Stamp = stamp, ArrServer = PhotonNetwork.ServerTimestamp, ArrSw = SwMs,
                            Px = Cu(q.pos.x), Py = Cu(q.pos.y), Vx = Cu(q.vel.x), Vy = Cu(q.vel.y),
                            Dx = E6(q.dir.x), Dy = E6(q.dir.y), Ax = E6(q.aim.x), Ay = E6(q.aim.y),
                            Jump = q.jump, HoldJump = q.holdJump,
                            TdMs = (int)Math.Round(q.timeDelta * 1000f),
                        };
                        g.Book.Package(p);
                    }
                }
            }
            catch { _cost[K6X].Fault(); }
            _cost[K6X].Add(SwUs - t0);
        }

        /// <summary>
        /// Position or velocity in hundredths, saturated at ±1,000,000; for example, 12.3 becomes
        /// 1230 and 20,000.0 becomes 1,000,000.
        /// </summary>
        private static int Cu(float v) { return (int)IdentityClockCore.Clamp((long)Math.Round(v * 100.0), -1000000L, 1000000L); }
        /// <summary>
        /// Direction or aim in millionths, with the same ±1,000,000 bound, so any component beyond
        /// ±1 saturates; 0.5 becomes 500,000 and 2.0 becomes 1,000,000.
        /// </summary>
        private static int E6(float v) { return (int)IdentityClockCore.Clamp((long)Math.Round(v * 1000000.0), -1000000L, 1000000L); }

        // ---- the per-frame slice: balance, clean play time, own lifecycle --
        private static bool _wasPicking, _wasPlaying, _anyDead, _haveOwn;
        private static long _lastTickUs;
        private static long _nextFpsReadMs;
        /// <summary>
        /// The rate seen on the previous frame, shared across games; -1 until the first read.
        /// </summary>
        private static int _lastSer = -1;
        /// <summary>
        /// The last fully successful census from any run, consumed by BuildEnv.
        /// </summary>
        private static CensusOut _lastCensus;

        internal static void Tick()
        {
            long now = SwUs;
            // The first tick has no previous stamp and reports a zero frame time.
            long frameUs = _lastTickUs > 0 ? now - _lastTickUs : 0;
            _lastTickUs = now;
            int st;
            // A state read that throws is treated as unknown, which Live then classifies.
            try { st = SeatEvidence.CombatState(); } catch { st = SeatEvidenceCore.CombatRead.UNKNOWN; }
            bool combat = SeatEvidenceCore.CombatRead.Live(st);

            long t0 = SwUs;
            try { Slice(frameUs, combat); }
            catch { _cost[T2].Fault(); }
            _cost[T2].Add(SwUs - t0);

            // In combat the survey only sees the state with a zero budget and
            // nothing else runs; otherwise it advances by one window's budget and
            // the waiting captures get their attempt.
            if (combat)
            {
                if (_survey != null) _survey.Step(st, 0L, () => SwUs);
                return;
            }
            long t1 = SwUs;
            try
            {
                // The C2 gauge is charged only when a step actually ran, so idle frames do not
                // dilute its average.
                if (_survey != null && _survey.Running)
                {
                    _survey.Step(st, SURVEY_STEP_US, () => SwUs);
                    _cost[C2].Add(SwUs - t1);
                }
            }
            catch { _cost[C2].Fault(); }
            // Captures are attempted only outside combat, after the survey step.
            try { BuildCaptures(); } catch { }
        }

        private static void Slice(long frameUs, bool combat)
        {
            Game g = _g;
            if (g == null) return;
            bool picking = false;
            try { picking = CardChoice.instance != null && CardChoice.instance.IsPicking; } catch { }
            // The rising edge of card picking outside combat triggers a pick run and a survey
            // request. A pick that begins during combat is missed, because `_wasPicking` is still
            // updated below.
            if (picking && !_wasPicking && !combat) { CheckRun(2, false); RequestSurvey(g); }
            _wasPicking = picking;

            try
            {
                int cur = PhotonNetwork.SerializationRate;
                // Counts frames where the rate differs from both the start and the previous frame.
                // With start 10 and frames 10, 20, 20, 30, 10, the count is 2: the first 20 and
                // the 30.
                if (g.SerStart >= 0 && cur != g.SerStart && g.SerChanges < 9999 && cur != _lastSer) g.SerChanges++;
                _lastSer = cur;
            }
            catch { }

            PlayerManager pm = PlayerManager.instance;
            Player own = null; bool dead = false;
            if (pm != null)
            {
                // `dead` is true if any player is dead; `own` ends as the last player whose view
                // is local.
                foreach (Player pl in pm.players)
                {
                    if (pl == null || pl.data == null) continue;
                    if (pl.data.dead) dead = true;
                    if (pl.data.view != null && pl.data.view.IsMine) own = pl;
                }
            }
            IdentityClockCore.PointS ps = g.Book.CurS;
            if (own != null && ps != null)
            {
                bool playing = own.data.isPlaying;
                // The falling edge of isPlaying opens a movement phase sized by the move curve,
                // each non-playing frame adds its time, and the rising edge releases it.
                // `_haveOwn` suppresses both edges on the game's first observed frame.
                if (_haveOwn && _wasPlaying && !playing) ps.MoveStart(SwMs, CurveMs(pm));
                if (!playing) ps.MoveFrame(frameUs);
                if (_haveOwn && !_wasPlaying && playing) ps.Release(SwMs);
                if (playing)
                {
                    // Game time for the point, in milliseconds, from the game's own scaled delta.
                    ps.GameTime(TimeHandler.deltaTime * 1000.0);
                    if (own.data.input != null && own.data.input.direction != Vector3.zero) ps.OwnInput(SwMs);
                }
                _wasPlaying = playing; _haveOwn = true;
            }
            // Fires only on the first frame a death is seen, and only while an open point record
            // exists.
            if (dead && !_anyDead && g.Book.CurO != null) g.Book.EndOfPointSeen(SwMs);
            _anyDead = dead;

            if (!combat && SwMs >= _nextFpsReadMs)
            {
                // The opponent's published fps is read at most once per second, and only outside
                // combat.
                _nextFpsReadMs = SwMs + 1000;
                ReadPubFps(g);
            }
        }

        private static int CurveMs(PlayerManager pm)
        {
            try
            {
                Keyframe[] ks = pm.playerMoveCurve.keys;
                // The last key's time in milliseconds; an empty curve or a throwing read gives -1.
                return ks.Length > 0 ? (int)Math.Round(ks[ks.Length - 1].time * 1000.0) : -1;
            }
            catch { return -1; }
        }

        // The opponent's published smoothed fps. A missing, empty or unparsable
        // value is absent — never zero.
        private static void ReadPubFps(Game g)
        {
            try
            {
                // Needs a room and a known opponent; before the opponent's first RPC nothing is
                // read.
                if (!PhotonNetwork.InRoom || g.OppActor == 0) return;
                Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(g.OppActor);
                if (p == null || !p.CustomProperties.ContainsKey("cr_gstats")) return;
                string[] f = (p.CustomProperties["cr_gstats"] as string ?? "")
                    .Split('|', StringSplitOptions.None);
                int v = 0;
                // Needs at least 11 pipe-separated fields and an invariant-culture integer in
                // field 6. A 10-field string, or a non-numeric field, stays absent rather than
                // becoming zero.
                bool ok = f.Length >= 11 && int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
                g.Book.LastPubFps = IdentityClockCore.PubFps(ok, ok ? v : 0);
            }
            catch { }
        }

        // ---- the small-file survey -----------------------------------------
        // The survey runs as a bounded state machine whose windows are advanced
        // one at a time by Tick, each within SURVEY_STEP_US.
        private static IdentityClockCore.Survey _survey;
        private static IList<IdentityClockCore.FileTarget> _files;
        private static IdentityClockCore.WitnessFs _disk;
        /// <summary>
        /// Each non-combat tick gives the survey a budget of 2,000 µs, which is 2 ms.
        /// </summary>
        internal const long SURVEY_STEP_US = 2000L;

        // The game's managed assemblies, the loader's own, and the doorstop target.
        internal static readonly string[] GAME_FILES = {
            "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "Photon3Unity3D.dll",
            "PhotonRealtime.dll", "PhotonUnityNetworking.dll", "PhotonUnityNetworking.Utilities.dll",
            "UnityEngine.CoreModule.dll", "UnityEngine.Physics2DModule.dll"
        };
        internal static readonly string[] LOADER_FILES = {
            "BepInEx.dll", "BepInEx.Preloader.dll", "0Harmony.dll", "BepInEx.Harmony.dll",
            "HarmonyXInterop.dll", "MonoMod.RuntimeDetour.dll", "MonoMod.Utils.dll", "Mono.Cecil.dll"
        };
        internal const string DOORSTOP_FILE = "winhttp.dll";

        private static string SafePath(Func<string> f)
        {
            try { return f(); }
            catch { return ""; }
        }

        private static IList<IdentityClockCore.FileTarget> FileList(string managed, string root)
        {
            List<IdentityClockCore.FileTarget> l = new List<IdentityClockCore.FileTarget>();
            // Ids follow list order: game files are 0–7, loader files 8–15, and the doorstop
            // target is 16. Every slot is added even when its directory is unknown, so ids stay
            // stable.
            int id = 0;
            string bie = SafePath(delegate { return Paths.BepInExAssemblyDirectory; });
            foreach (string f in GAME_FILES)
                l.Add(new IdentityClockCore.FileTarget
                    { Id = id++, Path = string.IsNullOrEmpty(managed) ? "" : Path.Combine(managed, f) });
            foreach (string f in LOADER_FILES)
                l.Add(new IdentityClockCore.FileTarget
                    { Id = id++, Path = string.IsNullOrEmpty(bie) ? "" : Path.Combine(bie, f) });
            l.Add(new IdentityClockCore.FileTarget
                { Id = id++, Path = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, DOORSTOP_FILE) });
            return l;
        }

        // The survey is created lazily on its first request and then asked for
        // this game's generation.
        private static void RequestSurvey(Game g)
        {
            try
            {
                if (_survey == null)
                {
                    // Paths are read once, at the first request; later changes to the loader paths
                    // do not reach the survey.
                    string managed = SafePath(delegate { return Paths.ManagedPath; });
                    string root = SafePath(delegate { return Paths.GameRootPath; });
                    _files = FileList(managed, root);
                    string coreLoc = "";
                    try { coreLoc = typeof(GameManager).Assembly.Location; } catch { }
                    // The disk reader is wrapped with the combat-state reader, which is where the
                    // IoInCombat and IoUnknown counts come from.
                    _disk = new IdentityClockCore.WitnessFs(
                        new IdentityClockCore.DiskFs(), SeatEvidence.CombatState);
                    _survey = new IdentityClockCore.Survey(_disk, _files,
                        SafePath(delegate { return Paths.PluginPath; }),
                        SafePath(delegate { return Paths.PatcherPluginPath; }), coreLoc);
                }
                // Asks for this game's generation; the result is later looked up with
                // ResultFor(g.Gen).
                _survey.Request(g.Gen);
            }
            catch { _cost[C2].Fault(); }
        }

        // Disk observations across combat, as counted by the witness.
        internal static long IoInCombat { get { return _disk != null ? _disk.InCombat : 0; } }
        internal static long IoUnknown { get { return _disk != null ? _disk.Unknown : 0; } }

        // ---- capture and record build (every entry swallowed) --------------
        private sealed class Capture
        {
            internal Game G;
            internal string Seat, Other, Attach;
            internal int T0;
            internal bool FromToken;
            internal int SendEnd = -1, SerEnd = -1;
            internal bool CensusDone;
        }
        private static readonly List<Capture> _captures = new List<Capture>();
        /// <summary>
        /// At most four captures wait; a fifth Dispatch drops the oldest.
        /// </summary>
        private const int CAPTURE_CAP = 4;

        internal static void Dispatch(string seat, string other, string attach, bool rankedNow)
        {
            long t0 = SwUs;
            try
            {
                // `_g` is cleared before any check, so even an unranked or non-one-versus-one game
                // stops recording here, but only ranked one-versus-one games queue a capture.
                Game g = _g; _g = null;   // clean termination ends the game
                if (g == null || !rankedNow || !g.OneVOne) return;
                // The open point is closed before the capture is taken, so the book's last point
                // is complete.
                g.Book.ClosePoint(SwMs);
                bool fromToken; int t0v = GameStateWatcher.SeatEvidenceT0(out fromToken);
                Capture c = new Capture { G = g, Seat = seat, Other = other,
                    Attach = attach, T0 = t0v, FromToken = fromToken };
                try { c.SendEnd = PhotonNetwork.SendRate; c.SerEnd = PhotonNetwork.SerializationRate; }
                catch { }
                if (_captures.Count >= CAPTURE_CAP) _captures.RemoveAt(0);
                _captures.Add(c);
            }
            catch { _cost[G1].Fault(); }
            _cost[G1].Add(SwUs - t0);
        }

        // One bounded attempt per second, swallowed. The end census is a run of
        // this game taken first, so it exists before the record is built; the
        // same run requests the survey. The record itself is built on a later
        // attempt.
        private static long _nextBuildTryMs;
        private static void BuildCaptures()
        {
            // Handles only the oldest capture, and no sooner than the next allowed attempt time.
            if (_captures.Count == 0 || SwMs < _nextBuildTryMs) return;
            Capture c = _captures[0];
            long t0 = SwUs;
            try
            {
                if (!c.CensusDone)
                {
                    // Marked done before the run, so a run that throws is not retried; the next
                    // attempt goes straight to the build.
                    c.CensusDone = true;
                    Game save = _g;
                    // CheckRun reads `_g`, so the captured game is installed for moment 3 and
                    // restored in finally even if the run throws. The run also refreshes
                    // `_lastCensus` for this build.
                    _g = c.G;
                    try { CheckRun(3, false); RequestSurvey(c.G); }
                    finally { _g = save; }
                    // Defers the build by at least one second, giving the survey request made just
                    // above time to advance.
                    _nextBuildTryMs = SwMs + 1000;
                    return;
                }
                string text;
                string env = BuildEnv(c, out text);
                if (env == null)
                {
                    _captures.RemoveAt(0);
                    Plugin.Log.LogWarning(TAG + " no record: the game key, seat ids or envelope are outside the contract");
                    return;
                }
                // A refused enqueue keeps the capture at the front and retries after five seconds.
                if (!SeatEvidence.EnqueueIdentity(env))
                {
                    _nextBuildTryMs = SwMs + 5000;
                    return;
                }
                _captures.RemoveAt(0);
                Plugin.Log.LogInfo(TAG + " record queued: " + RecordLine(c, text));
            }
            catch (Exception ex)
            {
                _cost[G1].Fault();
                // A build that throws drops the capture, so one bad capture cannot block the
                // queue.
                _captures.RemoveAt(0);
                try { Plugin.Log.LogWarning(TAG + " no record: " + ex.GetType().Name); } catch { }
            }
            _cost[G1].Add(SwUs - t0);
        }

        private static string RecordLine(Capture c, string text)
        {
            Game g = c.G;
            return text.Length.ToString(CultureInfo.InvariantCulture) + " bytes, points "
                 + g.Book.PtO.Count.ToString() + ", survey "
                 + (_survey != null && _survey.ResultFor(g.Gen) != null ? "complete" : "not_yet")
                 + ", io_held_live " + IoInCombat.ToString(CultureInfo.InvariantCulture)
                 + ", io_held_unknown " + IoUnknown.ToString(CultureInfo.InvariantCulture);
        }

        // The at-most-once quit drain: every waiting capture is built one last
        // time and spooled for the closing write, and the outcome is logged.
        // No survey work is started here.
        internal static void FlushOnQuit()
        {
            // Hands the queue, its cap and the callbacks to the shared drain, so building,
            // spooling with tag "i", and logging all follow one path.
            try { IdentityClockCore.FlushCaptures(_captures, CAPTURE_CAP, BuildAtQuit,
                delegate (string env) { return SeatEvidence.SpoolClosing("i", env); },
                RecordLine, delegate(string s) { Plugin.Log.LogInfo(TAG + s); },
                delegate(string s) { Plugin.Log.LogWarning(TAG + s); },
                delegate { _cost[G1].Fault(); }); }
            catch { }
        }

        private static string BuildAtQuit(Capture c, out string text)
        {
            // At quit, the end run is taken synchronously and the envelope is built in the same
            // call, with no survey request and no one-second wait.
            if (!c.CensusDone)
            {
                c.CensusDone = true;
                Game save = _g;
                _g = c.G;
                try { CheckRun(3, false); }
                finally { _g = save; }
            }
            return BuildEnv(c, out text);
        }

        // One deterministic record per capture, composed from the retained
        // per-game records only, budgeted, signed and wrapped in the envelope
        // that names the same two clients.
        private static string BuildEnv(Capture c, out string text)
        {
            text = null;
            string stable;
            try { stable = SeatEvidence.StableOf(c.Attach); } catch { stable = null; }
            // Without a stable id or with either seat not passing the Steam id check, no record is
            // produced, and the caller drops the capture.
            if (stable == null || !SeatEvidenceCore.IsSteamId(c.Seat) || !SeatEvidenceCore.IsSteamId(c.Other))
                return null;
            Game g = c.G;
            CensusOut census = _lastCensus;
            // When no census has ever completed, empty lists and zero counts stand in, so the
            // record keeps its shape.
            if (census == null)
            {
                census = new CensusOut();
                census.Asm = new List<object>();
                census.AsmN = IdentityClockCore.L(0L, 0L, 0L, 0L);
                census.Hp = new List<object>();
                census.HpAll = IdentityClockCore.L(0L, 0L, (object)new List<object>());
            }
            List<object> surveyRows; SeatEvidenceCore.JObj surveyHdr; int surveyRes; string dllIdRec;
            // Uses the survey result for this game's generation, or null if none exists. The
            // fallback file list has empty paths but the same 17 ids.
            IdentityClockCore.SurveyFields(_survey != null ? _survey.ResultFor(g.Gen) : null,
                _files ?? FileList("", ""), Priv,
                out surveyRows, out surveyHdr, out surveyRes, out dllIdRec);
            string asmId = "";
            int origin = IdentityClockCore.O_UNREADABLE;
            try
            {
                System.Reflection.Assembly ca = typeof(GameManager).Assembly;
                // The core assembly's module version id, as 32 hex digits without dashes.
                asmId = ca.ManifestModule.ModuleVersionId.ToString("N");
                string managedP = SafePath(delegate { return Paths.ManagedPath; });
                // Classifies where the game's core assembly was loaded from; any throw leaves the
                // unreadable origin and an empty id.
                origin = IdentityClockCore.Origin(ca.IsDynamic, false,
                    ca.IsDynamic ? null : ca.Location, managedP,
                    SafePath(delegate { return Paths.BepInExAssemblyDirectory; }),
                    SafePath(delegate { return Paths.PluginPath; }),
                    SafePath(delegate { return Paths.PatcherPluginPath; }));
            }
            catch { }
            List<object> coreRec = IdentityClockCore.L((long)origin, asmId, (long)surveyRes, dllIdRec);
            // Rates are clamped to 0..1000, so an unread -1 becomes 0; the change count is clamped
            // to 0..9999.
            List<object> envelope = IdentityClockCore.L(
                IdentityClockCore.Clamp(g.SendStart, 0, 1000), IdentityClockCore.Clamp(g.SerStart, 0, 1000),
                IdentityClockCore.Clamp(c.SendEnd, 0, 1000), IdentityClockCore.Clamp(c.SerEnd, 0, 1000),
                IdentityClockCore.Clamp(g.SerChanges, 0, 9999));
            SeatEvidenceCore.JObj rec = IdentityClockCore.Record(c.T0, c.FromToken,
                _cost, Proc, g.Runs, census.AsmN, census.Asm, surveyRows, coreRec,
                surveyHdr, census.HpAll, census.Hp, g.Rpc.Entries(Priv), g.Rpc.Overflow,
                envelope, g.Book);
            // Serialises the record within RECORD_MAX_BYTES; this text is what gets signed,
            // wrapped and reported in the log line.
            text = IdentityClockCore.Budget(rec, IdentityClockCore.RECORD_MAX_BYTES);
            // The signature covers the canonical form of the same seat ids, stable id, attachment
            // and text that the envelope carries.
            string sig = ApiClient.SeatEvidenceSig(
                IdentityClockCore.Canonical(c.Seat, c.Other, stable, c.Attach, text));
            return IdentityClockCore.Envelope(c.Seat, c.Other, stable, c.Attach, text, sig);
        }

        // The live identity clock for the outbound connection header,
        // recomputed at each header write from the session ledger identity.
        // Returns null when the read throws, and the caller then sends that
        // header without it.
        internal static string ClockHeaderNow()
        {
            // Built from the session's process id, stopwatch ms, Unity unscaled time in ms, and
            // the Photon server timestamp, all read at the moment of the call.
            try { return IdentityClockCore.ClockHeader(Proc.ProcId, SwMs, (long)(Time.unscaledTime * 1000.0), PhotonNetwork.ServerTimestamp); }
            catch { return null; }
        }

        // The one boot line: which of this evidence's own patch classes are
        // attached to a patched method. A boot line that throws is logged and
        // swallowed.
        internal static void BootLine()
        {
            try
            {
                HashSet<string> patched = new HashSet<string>();
                foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                {
                    Patches pi = Harmony.GetPatchInfo(m);
                    if (pi == null) continue;
                    // Transpilers are not gathered here, so a class attached only as a transpiler
                    // would count as not attached.
                    foreach (ReadOnlyCollection<Patch> lst in new[]
                        { pi.Prefixes, pi.Postfixes, pi.Finalizers })
                        foreach (Patch p in lst)
                            if (p.PatchMethod != null && p.PatchMethod.DeclaringType != null)
                                patched.Add(p.PatchMethod.DeclaringType.Name);
                }
                List<string> ok = new List<string>(), missing = new List<string>();
                // The four classes checked; the line reports "n/4" and lists those found.
                Type[] mine = { typeof(IdentityClock_ExecuteRpcPatch),
                    typeof(IdentityClock_PointStartPatch), typeof(IdentityClock_MovePlayersPatch),
                    typeof(IdentityClock_MovementPatch) };
                foreach (Type t in mine)
                    (patched.Contains(t.Name) ? ok : missing).Add(t.Name);
                string s = TAG + " patches attached " + ok.Count.ToString(CultureInfo.InvariantCulture) + "/"
                         + mine.Length.ToString(CultureInfo.InvariantCulture) + ": " + string.Join(", ", ok.ToArray());
                // Logged as an error when any of the four is missing, otherwise as info.
                if (missing.Count > 0) Plugin.Log.LogError(s + "; NOT attached: " + string.Join(", ", missing.ToArray()));
                else Plugin.Log.LogInfo(s);
            }
            catch (Exception bex) { try { Plugin.Log.LogWarning(TAG + " boot line failed: " + bex.GetType().Name); } catch { } }
        }

        // ---- Harmony dependency list ---------------------------------------
        internal static readonly string[] DEPENDENCY = {
            "PhotonNetwork.ExecuteRpc", "PhotonNetwork.RPC",
            "ProjectileHit.RPCA_DoHit", "ProjectileHit.Hit", "HealthHandler.RPCA_SendTakeDamage",
            "HealthHandler.RPCA_SendTakeForce", "HealthHandler.CallTakeDamage",
            "Block.RPCA_DoBlock", "Block.TryBlock", "Block.IsBlocking",
            "Gun.Attack", "GunAmmo.ReloadAmmo", "ProjectileInit.RPCA_Init",
            "ProjectileInit.RPCA_Init_noAmmoUse", "ProjectileInit.RPCA_Init_SeparateGun",
            "MoveTransform.Update", "SyncProjectile.OnPhotonSerializeView",
            "SyncPlayerMovement.OnPhotonSerializeView", "GeneralInput.Update",
            "PlayerVelocity.FixedUpdate", "TimeHandler.Update", "PhotonHandler.FixedUpdate",
            "PhotonHandler.LateUpdate", "MapManager.RPCA_CallInNewMapAndMovePlayers",
            "PlayerManager.MovePlayers", "ApplyCardStats.ApplyStats",
            "CharacterStatModifiers.DealtDamage", "GM_ArmsRace.StartGame"
        };

        // ---- post-boot fixture reader --------------------------------------
        internal static class PostBoot
        {
            /// <summary>
            /// Harmony id under which fixture patches are applied, so they are listed under their
            /// own owner in patch census rows.
            /// </summary>
            internal const string OWNER = "scr.ic.postboot";
            internal static readonly List<string> Plugins = new List<string>();
            private static bool _armed;

            // A fixture file in the config folder adds plugin keys to the keyed
            // source and no-op patches on listed methods. Without the file
            // nothing happens. Never throws.
            internal static void ArmFromFile()
            {
                // `_armed` is set only once the file exists, so a missing file is checked again at
                // each game start. Once it has been found, it is never read again, even if that
                // read failed.
                if (_armed) return;
                string path;
                try { path = Path.Combine(BepInEx.Paths.ConfigPath, "scr-ic-postboot.txt"); }
                catch { return; }
                if (!File.Exists(path)) return;
                _armed = true;
                string[] lines;
                try { lines = File.ReadAllLines(path); }
                catch { return; }
                int n = 0;
                foreach (string raw in lines)
                {
                    // Only the first eight lines are considered.
                    if (++n > 8) break;
                    // Splits on single spaces, so a line needs exactly two tokens; a double space
                    // makes an empty token and the line is skipped.
                    string[] t = (raw ?? "").Trim().Split(' ');
                    if (t.Length != 2) continue;
                    int idx;
                    if (t[0] == "plugin")
                    {
                        // At most four plugin keys are taken; each goes both into the public list
                        // and into the key source's extra keys.
                        if (Plugins.Count < 4) { Plugins.Add(t[1]); Keys.PostBoot.Add(t[1]); }
                    }
                    else if (t[0] == "harmony" && int.TryParse(t[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < DEPENDENCY.Length)
                        PatchListed(DEPENDENCY[idx]);
                }
                try { Plugin.Log.LogInfo(TAG + " post-boot fixture armed: " + Plugins.Count + " key(s)"); } catch { }
            }

            private static void PatchListed(string key)
            {
                try
                {
                    // Splits at the first dot; the first declared method with that name is
                    // patched, whatever its overloads.
                    int dot = key.IndexOf('.');
                    Type t = AccessTools.TypeByName(key.Substring(0, dot));
                    if (t == null) return;
                    MethodBase target = null;
                    foreach (MethodInfo cand in AccessTools.GetDeclaredMethods(t))
                        if (cand.Name == key.Substring(dot + 1)) { target = cand; break; }
                    if (target == null) return;
                    // Attaches the empty Noop as a postfix.
                    new Harmony(OWNER).Patch(target, null,
                        new HarmonyMethod(typeof(PostBoot), "Noop"));
                }
                catch { }
            }

            private static void Noop() { }
        }

        private sealed class CensusOut
        {
            internal List<object> Asm, AsmN, Hp, HpAll;
            /// <summary>
            /// The assembly names from this census; the start run keeps them as the game's
            /// baseline.
            /// </summary>
            internal HashSet<string> Names;
        }
    }
}
