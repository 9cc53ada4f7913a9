/*
 * Records combat evidence for one-on-one rooms and turns it into a signed record after the game.
 * Harmony hook entry points check `_open` and `PerfSuspend`, run a body inside a try block, charge
 * the elapsed stopwatch ticks to a per-collector cost row, and write into the current `Game`. The
 * `Game` holds slot tables for opponent projectiles, arrays keyed by own view id & 255, fixed row
 * ledgers, and small rings that `Tick` drains a bounded amount at a time. `BeginGame` opens
 * collection, `RoomExit` freezes it, and `Dispatch` snapshots the game and its costs into a
 * `Capture`. Outside live combat, `Tick` builds, checks, signs and queues each capture. `BootLine`
 * sets `Producers` from the attached patches, and that value decides which sections a record may
 * publish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace CompetitiveRounds
{
    /// Combat record for one-on-one games: shots, reloads, blocks, hits,
    /// knockback, deaths, bounces, aim and residuals for both seats, captured
    /// by the Harmony hooks and queued as a signed record after the game.
    internal static class CombatEvidence
    {
        /// <summary>
        /// Prefix on every log line written from this class, so all of its warnings and info lines
        /// can be found together.
        /// </summary>
        internal const string TAG = "[COMBAT-EV]";
        // Cost rows, one per collector.
        internal const int K1 = 0, K2 = 1, K3 = 2, K4 = 3, K5 = 4;
        /// <summary>
        /// Continues the cost-row numbering. Build writes rows 0..12 into the record's cost field
        /// and rows 13..20 into the A1 part, so the value of each constant fixes where that
        /// collector's figures land. COST_ALL equals COST_CAP, the length of every per-row array.
        /// </summary>
        internal const int N1 = 5, N2 = 6, N3 = 7, N4 = 8, N5 = 9, N6 = 10, N7 = 11;
        internal const int T = 12, P1 = 13, D1 = 14, X1 = 15;
        internal const int S1 = 16, H1 = 17, E1 = 18, RX = 19, G1 = 20, COST_ALL = 21;
        // Section bits. caps = producers & PRODUCERS.
        internal const long PRODUCERS = 0xFL;
        /// <summary>
        /// 12 is bits 0x4 and 0x8, the chain and death sections. SectionCaps clears both whenever
        /// the push bit 0x1 is missing, so neither section can be published without push.
        /// </summary>
        const long NEEDS_PUSH = 12L;

        /// <summary>
        /// Each recent-hit and recent-force ring holds three entries, and every death row carries
        /// exactly three of each, newest first, padded when fewer exist.
        /// </summary>
        const int RECENT_CAP = 3;
        /// <summary>
        /// Caps how many entries each per-tick drain handles, so a burst of events spreads over
        /// several frames instead of one long tick.
        /// </summary>
        const int TICK_ROWS_CAP = 16;
        /// <summary>
        /// Number of SteerMask bits tallied into P3self[1..8] for own projectiles.
        /// </summary>
        const int MASK_BIT_CAP = 8;
        /// <summary>
        /// Size of the ring of own positions sampled each live tick. DrainAim searches it to find
        /// where the local player was around an opponent shot's stamp.
        /// </summary>
        internal const int POS_CAP = 64;
        /// <summary>
        /// At most 600 ping samples per game. TickBody takes at most one sample per second of
        /// stopwatch time.
        /// </summary>
        internal const int PING_CAP = 600;
        internal const int PAIR_CAP = 8;
        internal const int STAT_CAP = 19;
        /// <summary>
        /// Highest ping bin. Larger pings land in bin 2000, so PingBin has 2001 entries.
        /// </summary>
        internal const int PING_BIN_CAP = 2000;
        const int ROWS_CAP = 32;
        /// <summary>
        /// Capacity of the deferred-fill queue. Wait counts D_WAIT and drops the fill when the
        /// queue is full.
        /// </summary>
        internal const int WAIT_CAP = 16;
        /// <summary>
        /// Size of the raycast buffer used by Clear. A cast that fills the buffer is counted as
        /// D_RAY_FULL.
        /// </summary>
        internal const int RAY_CAP = 8;
        /// <summary>
        /// Minimum stopwatch gap between two sightline samples in RxSample.
        /// </summary>
        internal const int RX_PERIOD_MS = 33;
        /// <summary>
        /// DieBody codes a death position: x &lt;= -35.56 gives 1, x &gt;= 35.56 gives 2, y &gt;=
        /// 20 gives 3, y &lt;= -20 gives 4, anything else gives 0. The tests run in that order.
        /// </summary>
        internal const float OOB_X = 35.56f;
        internal const float OOB_Y = 20f;
        /// <summary>
        /// After its last-PAIR_CAP window, FillContact scans back through at most 64 older contact
        /// rows, only to tell an out-of-window match from none.
        /// </summary>
        const int OUTSIDE_SCAN_CAP = 64;

        // Drop counters.
        internal const int D_MASK = 0;
        /// <summary>
        /// Each D_ constant indexes Game.Drop. Build copies every entry into the A1 drop list,
        /// clamped to 0..9,999,999.
        /// </summary>
        internal const int D_AIM = 1;
        internal const int D_RES = 2;
        internal const int D_PACK = 3;
        internal const int D_VOL_S = 4;
        internal const int D_VOL_O = 5;
        internal const int D_WAIT = 6;
        /// <summary>
        /// FillContact found no unpaired contact row for the hitting projectile.
        /// </summary>
        internal const int D_C_UNPAIRED = 7;
        /// <summary>
        /// A matching contact row exists, but it is older than the last PAIR_CAP rows, so it is not
        /// paired.
        /// </summary>
        internal const int D_C_OUTSIDE = 8;
        /// <summary>
        /// A victim chain was replaced by the next hit, or closed by the next tick, before any
        /// force was paired with it.
        /// </summary>
        internal const int D_PUSH_EXPIRED = 9;
        internal const int D_FORCE_UNKEYED = 10;
        /// <summary>
        /// Counted wherever an event cannot be tied to a known projectile or a pending press. Most
        /// of these sites also set Void bits, which remove whole sections in SectionCaps.
        /// </summary>
        internal const int D_UNKEYED = 11;
        internal const int D_RAY_FULL = 12;
        internal const int D_RES_MASK_UNKNOWN = 13;
        /// <summary>
        /// Residual rows taken after an edge bounce on that anchor. DrainResiduals discards them
        /// before integrating.
        /// </summary>
        internal const int D_RES_INCOMPARABLE = 14;
        /// <summary>
        /// The projectile object was gone by the time DrainMasks reached its scan.
        /// </summary>
        internal const int D_MASK_UNSCANNED = 15;

        /// <summary>
        /// Scaled game time in ms, advanced by TimeHandler.deltaTime × 1000 on each live tick.
        /// Reconcile measures regen intervals as differences of this value.
        /// </summary>
        static double _gameMs;
        /// <summary>
        /// Stopwatch time at which DrainAim last recomputed the cached half-ping. The cache is
        /// refreshed when more than 5000 ms have passed.
        /// </summary>
        static long _lHatAtMs;
        /// <summary>
        /// When true, every Enter hook and collector returns before recording, so the matching Exit
        /// hook receives state 0 and also does nothing.
        /// </summary>
        internal static bool PerfSuspend;
        /// <summary>
        /// Equal to COST_ALL. The cost arrays are indexed by the K, N, T, P1, D1, X1, S1, H1, E1,
        /// RX and G1 constants.
        /// </summary>
        const int COST_CAP = 21;

        /// <summary>
        /// Per collector: call count, summed stopwatch ticks and the largest single call. Dispatch
        /// copies them into each capture and BeginGame zeroes them.
        /// </summary>
        static long[] _calls = new long[COST_CAP];
        static long[] _ticks = new long[COST_CAP];
        static long[] _maxTicks = new long[COST_CAP];
        /// <summary>
        /// Any non-zero fault count in a row removes every section that row produces, through
        /// SectionCaps.
        /// </summary>
        static long[] _faults = new long[COST_CAP];
        static bool[] _faultLogged = new bool[COST_CAP];
        /// <summary>
        /// Holds the exception type name of the first fault per row. DrainNotes logs it once and
        /// clears it.
        /// </summary>
        static string[] _faultNote = new string[COST_CAP];
        /// <summary>
        /// At most four captures wait to be persisted. Dispatch drops the oldest to admit a fifth.
        /// </summary>
        const int CAPTURE_CAP = 4;
        /// <summary>
        /// Earliest stopwatch time for the next BuildCaptures attempt. A failed enqueue pushes it
        /// 5000 ms ahead, and Dispatch resets it to 0 so a new capture is tried at the next tick.
        /// </summary>
        static long _nextCaptureTryMs;
        static bool _captureFailLogged;
        /// <summary>
        /// A single pending message for DrainNotes. A later note overwrites an unlogged earlier
        /// one.
        /// </summary>
        static string _note;

        /// <summary>
        /// Raw stopwatch ticks. They are converted to microseconds only at Build time, through Us.
        /// </summary>
        internal static long Stamp() => System.Diagnostics.Stopwatch.GetTimestamp();

        /// <summary>
        /// Called after every collector body, including when the body threw, so calls and time
        /// count every attempt. Example: t0 = 1000 and now = 1600 add 600 ticks, and raise the row
        /// maximum if 600 exceeds it.
        /// </summary>
        internal static void Cost(int i, long t0)
        {
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            _calls[i]++;
            _ticks[i] += dt;
            if (dt > _maxTicks[i]) _maxTicks[i] = dt;
        }

        /// <summary>
        /// Counts every exception but keeps only the first type name per row until DrainNotes logs
        /// it. A null exception is noted as "fault".
        /// </summary>
        internal static void Fault(int i, Exception ex)
        {
            _faults[i]++;
            if (!_faultLogged[i])
            {
                _faultLogged[i] = true;
                _faultNote[i] = ex != null ? ex.GetType().Name : "fault";
            }
        }

        /// <summary>
        /// Converts ticks to microseconds with Stopwatch.Frequency. Example: at a frequency of
        /// 10,000,000, 25,000 ticks give 2,500 µs.
        /// </summary>
        static long Us(long ticks) => (long)((double)ticks * 1e6 / System.Diagnostics.Stopwatch.Frequency);

        // Photon server time; 0 when it cannot be read.
        static int ServerNow()
        {
            // ServerTimestamp is a wrapping int. Differences of it are taken with
            // SeatEvidenceCore.WrapDiff throughout.
            try { return PhotonNetwork.ServerTimestamp; } catch { return 0; }
        }

        // stopwatch span.
        static long SwMs => SeatEvidence.SwMs;

        /// <summary>
        /// True only between a successful BeginGame and RoomExit or Dispatch.
        /// </summary>
        internal static bool Open => _open;

        /// <summary>
        /// Name of the current room, read by Dispatch to accept a late call whose attach key starts
        /// with this name and an underscore.
        /// </summary>
        static string _room = "";

        /// <summary>
        /// Byte keys 0 and 2 of PhotonNetwork.rpcEvent. RpcSentBody reads the view id and the int
        /// timestamp through them to key an own block press.
        /// </summary>
        static readonly object KV = (byte)0, KS = (byte)2;
        /// <summary>
        /// Also the size of every own-projectile array indexed by view id &amp; 255. 256 entries
        /// cover every possible index.
        /// </summary>
        internal const int ANCHOR_CAP = 256;

        /// <summary>
        /// Indexed by the kind argument of InitEnter: 0, 1 and 2. The RPC on top must carry exactly
        /// the name for that kind.
        /// </summary>
        static readonly string[] INIT_METHODS = { "RPCA_Init", "RPCA_Init_noAmmoUse", "RPCA_Init_SeparateGun" };
        /// <summary>
        /// -1 forces DrainAim to recompute the half-ping from the ping bins.
        /// </summary>
        static int _lHatCache = -1;

        // ---- game lifecycle ----------------------------------------------------

        internal static void BeginGame(bool oneVOne)
        {
            // Every call clears the previous game and all cost rows first, even when the new game
            // is not one-on-one, so cost rows always describe a single game.
            try
            {
                _open = false;
                _frozen = false;
                _g = null;
                CombatEvidencePerf.Contaminated = false;
                for (int i = 0; i < COST_CAP; i++)
                {
                    _calls[i] = 0;
                    _ticks[i] = 0;
                    _maxTicks[i] = 0;
                    _faults[i] = 0;
                    _faultLogged[i] = false;
                }
                // Not one-on-one: collection stays closed and no Game exists.
                if (!oneVOne) return;
                try
                {
                    _room = PhotonNetwork.CurrentRoom == null ? "" : (PhotonNetwork.CurrentRoom.Name ?? "");
                }
                catch { _room = ""; }
                try
                {
                    _localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
                }
                catch { _localActor = 0; }
                // Collection opens only when exactly one other active fighter exists and both
                // actor numbers are non-zero. A 0 from either read keeps it closed.
                Photon.Realtime.Player[] others = RoomActors.OtherActiveFighters();
                _oppActor = others != null && others.Length == 1 && others[0] != null ? others[0].ActorNumber : 0;
                if (_oppActor == 0 || _localActor == 0) return;
                _ownP = null;
                _oppP = null;
                // Players may not exist yet. ResolvePlayers is retried on every tick and in GunOf
                // and Bind, so the null references fill in later.
                ResolvePlayers();
                _g = new Game();
                _open = true;
            }
            catch
            {
                _open = false;
                _g = null;
            }
        }

        /// <summary>
        /// Fills only missing references and keeps resolved ones. It returns silently when
        /// PlayerManager is not yet available.
        /// </summary>
        static void ResolvePlayers()
        {
            PlayerManager pm = PlayerManager.instance;
            if (pm == null) return;
            if (_ownP == null) _ownP = pm.GetPlayerWithActorID(_localActor);
            if (_oppP == null) _oppP = pm.GetPlayerWithActorID(_oppActor);
        }

        /// <summary>
        /// Closes a live point first, so its per-point rows are complete, then freezes with a
        /// stopwatch time. Dispatch accepts a late call only within 120000 ms of that time.
        /// </summary>
        internal static void RoomExit()
        {
            try
            {
                if (_open)
                {
                    if (_g != null && _g.PointLive) PointEnd(_g, ServerNow());
                    _open = false;
                    _frozen = true;
                    _frozenAtMs = SwMs;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the stamp, sender actor, view id and method that SeatEvidence reports for the RPC
        /// on top. Callers attribute an event only when these match it. A throw is charged to the
        /// caller's row and reported as false with zeroed outputs.
        /// </summary>
        static bool RpcTop(int row, out int stamp, out int sender, out int viewId, out string method)
        {
            try
            {
                return SeatEvidence.RpcTop(out stamp, out sender, out viewId, out method);
            }
            catch (Exception ex)
            {
                Fault(row, ex);
                stamp = 0;
                sender = 0;
                viewId = 0;
                method = null;
                return false;
            }
        }

        /// <summary>
        /// Reports false, with a zero vector, when the player, its data or its velocity component
        /// is missing.
        /// </summary>
        static bool PosOf(Player p, out Vector2 pos)
        {
            pos = default(Vector2);
            if (p == null || p.data == null || p.data.playerVel == null) return false;
            pos = p.data.playerVel.position;
            return true;
        }

        /// <summary>
        /// Maps a Gun instance to the own or opponent GunState by identity with each player's
        /// current weapon. Any other gun gives null and is ignored.
        /// </summary>
        static GunState GunOf(Gun gun)
        {
            Game g = _g;
            if (g == null || gun == null) return null;
            ResolvePlayers();
            if (_ownP != null && _ownP.data != null && _ownP.data.weaponHandler != null
                && gun == _ownP.data.weaponHandler.gun) return g.Own;
            if (_oppP != null && _oppP.data != null && _oppP.data.weaponHandler != null
                && gun == _oppP.data.weaponHandler.gun) return g.Opp;
            return null;
        }

        /// <summary>
        /// Maps an RPC sender actor to a seat. Actors other than the two seated ones give null.
        /// </summary>
        static GunState GunOfActor(int actor)
        {
            Game g = _g;
            if (g == null) return null;
            if (actor == _localActor) return g.Own;
            if (actor == _oppActor) return g.Opp;
            return null;
        }

        /// <summary>
        /// When the player's current gun differs from the bound one, rebinds gun and ammo and sets
        /// LastAmmo to int.MinValue. The next Reconcile then only takes a baseline instead of
        /// reading the swap as an ammo change.
        /// </summary>
        static void Bind(GunState s, bool own)
        {
            ResolvePlayers();
            Player p = own ? _ownP : _oppP;
            Gun gun = p != null && p.data != null && p.data.weaponHandler != null ? p.data.weaponHandler.gun : null;
            if (gun != s.G)
            {
                s.G = gun;
                s.A = gun != null ? gun.gunAmmo : null;
                s.LastAmmo = int.MinValue;
            }
        }

        /// <summary>
        /// Banker's rounding: 0.0125 s gives 12.5, which rounds to 12, while 0.0135 s rounds to 14.
        /// </summary>
        static int Ms(float seconds) => (int)Math.Round(seconds * 1000.0, MidpointRounding.ToEven);

        /// <summary>
        /// Records the last ammo event in three clocks: server stamp, stopwatch and scaled game ms.
        /// Reconcile and ReloadBody measure intervals from these.
        /// </summary>
        static void Mark(GunState s, int stamp)
        {
            s.LastEvtStamp = stamp;
            s.LastEvtSw = SwMs;
            s.LastEvtGame = _gameMs;
            s.HasEvt = true;
        }

        /// <summary>
        /// Books ammo changes seen between events. The first call after binding only sets the
        /// baseline. A change of maximum closes a cycle of kind 4. A rise is either an automatic
        /// free reload, closed as kind 2, or regen with intervals since the last Mark. A fall is
        /// only absorbed into LastAmmo.
        /// </summary>
        static void Reconcile(GunState s)
        {
            if (s.A == null || s.G == null) return;
            int cur = s.A.currentAmmo;
            int max = s.A.maxAmmo;
            if (s.LastAmmo == int.MinValue)
            {
                s.LastAmmo = cur;
                s.LastMax = max;
                return;
            }
            int now = ServerNow();
            // Example of the clamp below: last 6 and max 4, with current 4, gives a gain of -2,
            // stored as -1.
            if (max != s.LastMax)
            {
                s.LastMax = max;
                if (cur == max && cur != s.LastAmmo)
                    s.Acct.CloseCycle(4, 0, Math.Max(-1, cur - s.LastAmmo), now, -1, -1, -1);
                s.LastAmmo = cur;
                Mark(s, now);
                return;
            }
            if (cur > s.LastAmmo)
            {
                // Free reload requires all of: not reloading, the magazine full, the
                // automatic-reload stat, and a free-reload counter past the reload time.
                bool freeReload = !s.G.isReloading && cur == max
                    && s.G.player != null && s.G.player.data != null && s.G.player.data.stats != null
                    && s.G.player.data.stats.automaticReload
                    && s.A.freeReloadCounter > s.A.ReloadTime();
                if (freeReload)
                {
                    s.Acct.CloseCycle(2, 0, cur - s.LastAmmo, now, -1, -1, -1);
                }
                else
                {
                    // Each interval is -1 when no event has been marked yet.
                    long gameMs = s.HasEvt ? (long)Math.Round(_gameMs - s.LastEvtGame) : -1;
                    long srvMs = s.HasEvt ? SeatEvidenceCore.WrapDiff(now, (int)s.LastEvtStamp) : -1;
                    long swMs = s.HasEvt ? SwMs - s.LastEvtSw : -1;
                    s.Acct.AddRegen(cur - s.LastAmmo, now, gameMs, srvMs, swMs);
                }
                Mark(s, now);
            }
            // Also reached on a fall or no change, so the next comparison starts from the current
            // count.
            s.LastAmmo = cur;
        }

        // ---- sends, attacks, inits -------------------------------------------

        internal static void RpcSent(PhotonView view, string method, RpcTarget target)
        {
            // Pattern shared by every hook: closed or suspended collection returns at once, the
            // body runs inside try, a throw counts a fault against the row, and Cost is charged on
            // every call.
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { RpcSentBody(view, method, target); }
            catch (Exception ex) { Fault(K1, ex); }
            Cost(K1, a0);
        }

        /// <summary>
        /// Only RPCs sent on own views count. Each Shoot sent to others during one attack gets a
        /// sequence number in Rep: 0, 1, 2 and so on, capped at 999. Only the first keeps the Since
        /// and Fl values AttackEnter captured. FirstPending hands Rep to the next own init.
        /// </summary>
        static void RpcSentBody(PhotonView view, string method, RpcTarget target)
        {
            Game g = _g;
            if (g == null || view == null || !view.IsMine || method == null) return;
            if (method == "Shoot" && target == RpcTarget.Others)
            {
                GunState s = g.Own;
                s.Rep = Math.Min(999, s.AttackEmits);
                if (s.AttackEmits < 999) s.AttackEmits++;
                s.FirstPending = true;
                if (s.Rep != 0)
                {
                    s.Since = -1;
                    s.Fl = 0;
                }
                return;
            }
            // A block RPC keys the press reserved by TryBlock. It does so only when the rpcEvent
            // view id matches this view and its timestamp is an int. Otherwise the press stays
            // pending.
            if (method == "RPCAO_DoBlock" || method == "RPCA_DoBlock")
            {
                if (g.OwnPressPending)
                {
                    Hashtable ev = PhotonNetwork.rpcEvent;
                    if (ev == null) return;
                    object vid = ev[KV];
                    object ts = ev[KS];
                    if (!(vid is int) || (int)vid != view.ViewID || !(ts is int)) return;
                    g.OwnPressPending = false;
                    OwnBlockKeyed(g, g.OwnPressRow, (int)ts);
                }
            }
        }

        /// <summary>
        /// Outputs state 1 only for own attacks, so AttackExit has work to do only when the local
        /// seat attacked.
        /// </summary>
        internal static void AttackEnter(Gun gun, bool forceAttack, bool useAmmo, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = AttackEnterBody(gun, forceAttack, useAmmo); }
            catch (Exception ex) { Fault(N1, ex); }
            Cost(N1, a0);
        }

        /// <summary>
        /// Own gun: a nested call is ignored through InAttack. Counters are saved so a failed
        /// attack can restore them. Since is sinceAttack in ms, capped at 600000. Fl packs force
        /// (1), useAmmo (2) and reloading (4). Example: sinceAttack 0.25 gives Since 250.
        /// </summary>
        static long AttackEnterBody(Gun gun, bool forceAttack, bool useAmmo)
        {
            GunState s = GunOf(gun);
            if (s == null) return 0;
            if (s == _g.Own)
            {
                if (s.InAttack) return 0;
                s.InAttack = true;
                s.AttackFirstSeen = false;
                s.SavedEmits = s.AttackEmits;
                s.SavedSince = s.Since;
                s.SavedFl = s.Fl;
                s.AttackEmits = 0;
                long since = (long)Math.Round(Math.Min(gun.sinceAttack * 1000.0, 600000.0));
                s.Since = since < 0 ? -1 : since;
                s.Fl = (forceAttack ? 1 : 0) | (useAmmo ? 2 : 0) | (gun.isReloading ? 4 : 0);
                return 1;
            }
            int stamp, sender, viewId;
            string method;
            // Opponent gun: counted only while the RPC on top is a Shoot from the opponent. A
            // second message arriving before any init consumed the first is booked as AddNoInit.
            if (RpcTop(N1, out stamp, out sender, out viewId, out method) && method == "Shoot" && sender == _oppActor)
            {
                if (s.MsgPending) s.Acct.AddNoInit();
                s.MsgPending = true;
                s.MsgStamp = stamp;
                ReadCexp(s);
            }
            return 0;
        }

        internal static void AttackExit(Gun gun, bool result, bool forceAttack, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try { AttackExitBody(gun, result, forceAttack); }
            catch (Exception ex) { Fault(N1, ex); }
            Cost(N1, a0);
        }

        /// <summary>
        /// A failed attack that sent nothing restores the saved counters, so the previous attack's
        /// values survive. A successful attack whose init never carried Rep 0 counts AddNoInit.
        /// Non-forced own attacks also queue an aim row of kind 1 at the current server time.
        /// </summary>
        static void AttackExitBody(Gun gun, bool result, bool forceAttack)
        {
            Game g = _g;
            if (g == null) return;
            GunState s = g.Own;
            s.InAttack = false;
            if (!result)
            {
                if (s.AttackEmits == 0)
                {
                    s.AttackEmits = s.SavedEmits;
                    s.Since = s.SavedSince;
                    s.Fl = s.SavedFl;
                }
                return;
            }
            if (!s.AttackFirstSeen) s.Acct.AddNoInit();
            ReadCexp(s);
            if (!forceAttack && _oppP != null && gun.shootPosition != null)
            {
                // A full aim ring drops the row and counts D_AIM. The rest of the exit is already
                // done at this point.
                int o = g.Aim.PushRow();
                if (o < 0) { g.Drop[D_AIM]++; return; }
                Vector3 pos = gun.shootPosition.position;
                Vector3 fwd = gun.shootPosition.forward;
                g.Aim.V[o] = 1;
                g.Aim.V[o + 1] = ServerNow();
                g.Aim.V[o + 2] = pos.x;
                g.Aim.V[o + 3] = pos.y;
                g.Aim.V[o + 4] = fwd.x;
                g.Aim.V[o + 5] = fwd.y;
                g.Aim.V[o + 6] = 0;
            }
        }

        /// <summary>
        /// Expected cooldown in ms is usedCooldown ÷ attackSpeedMultiplier × 1000, and only the
        /// minimum for the point is kept. Example: 0.3 ÷ 1.5 gives 200. A multiplier of 0 or less
        /// skips the reading.
        /// </summary>
        static void ReadCexp(GunState s)
        {
            Gun gun = s.G;
            if (gun == null || gun.attackSpeedMultiplier <= 0f) return;
            long cexp = (long)Math.Round(gun.usedCooldown / gun.attackSpeedMultiplier * 1000.0);
            if (s.CexpMin < 0 || cexp < s.CexpMin) s.CexpMin = cexp;
        }

        /// <summary>
        /// The state it returns is 0 unless a shot was booked. Then bit 1 is set, bit 2 means
        /// reloading at entry and bit 4 means own seat. InitExit reads these bits.
        /// </summary>
        internal static int InitEnter(ProjectileInit init, int senderID, int kind)
        {
            if (!_open || PerfSuspend) return 0;
            long a0 = Stamp();
            int state = 0;
            try { state = InitEnterBody(init, senderID, kind); }
            catch (Exception ex) { Fault(K2, ex); }
            Cost(K2, a0);
            return state;
        }

        /// <summary>
        /// Attributes an init only when the RPC on top is the method for this kind on this
        /// projectile's view, and the sender parameter equals the RPC sender. Kinds 0 and 1 group
        /// inits sharing a stamp into one volley. Every kind notes an anchor. Only kind 0 with
        /// bound ammo books a shot.
        /// </summary>
        static int InitEnterBody(ProjectileInit init, int senderID, int kind)
        {
            Game g = _g;
            if (g == null || init == null) return 0;
            PhotonView pv = init.GetComponent<PhotonView>();
            if (pv == null) return 0;
            int stamp, sender, viewId;
            string method;
            if (!RpcTop(K2, out stamp, out sender, out viewId, out method) || viewId != pv.ViewID
                || method != INIT_METHODS[kind]) return 0;
            GunState s = GunOfActor(sender);
            if (s == null || senderID != sender) return 0;
            bool own = s == g.Own;
            Bind(s, own);
            if (kind != 2)
            {
                // A stamp not seen just before starts a new volley. Later inits with the same
                // stamp belong to it.
                if (!s.HasVolley || stamp != s.LastVolley)
                {
                    s.HasVolley = true;
                    s.LastVolley = stamp;
                    // A full volley ring drops the stamp and counts D_VOL_S or D_VOL_O. The aim
                    // row and the sightline volley time are still written.
                    if (s.RingN < RING_CAP)
                    {
                        s.Ring[(s.RingHead + s.RingN) % RING_CAP] = stamp;
                        s.RingN++;
                    }
                    else g.Drop[own ? D_VOL_S : D_VOL_O]++;
                    int o = g.Aim.PushRow();
                    if (o >= 0)
                    {
                        Transform t = init.transform;
                        Vector3 pos = t.position;
                        Vector3 fwd = t.forward;
                        g.Aim.V[o] = own ? 0 : 2;
                        g.Aim.V[o + 1] = stamp;
                        g.Aim.V[o + 2] = pos.x;
                        g.Aim.V[o + 3] = pos.y;
                        g.Aim.V[o + 4] = fwd.x;
                        g.Aim.V[o + 5] = fwd.y;
                        g.Aim.V[o + 6] = 0;
                    }
                    else g.Drop[D_AIM]++;
                    RxVolley(g, own, stamp);
                }
            }
            NoteAnchor(g, init.gameObject, pv.ViewID, stamp, own);
            // Kinds 1 and 2 are only counted by the account, with true for kind 1. They book no
            // shot and return 0.
            if (kind != 0)
            {
                s.Acct.AddKind(kind == 1);
                return 0;
            }
            if (s.A == null) return 0;
            // Reconcile runs before reading ammo, so regen since the last event is booked before
            // this shot.
            Reconcile(s);
            int ammo = s.A.currentAmmo;
            bool reloading = s.G.isReloading;
            long reloadMs = reloading ? (long)Math.Round(s.A.reloadCounter * 1000.0) : -1;
            long rep = -1, since = -1, fl = 0, msgMs = -1;
            if (own)
            {
                // The first own init after a Shoot send takes that send's Rep. Only Rep 0, the
                // first send of an attack, carries Since and Fl, and it marks the attack as having
                // seen its first init.
                if (s.FirstPending)
                {
                    s.FirstPending = false;
                    rep = s.Rep;
                    if (rep == 0)
                    {
                        since = s.Since;
                        fl = s.Fl;
                        if (s.InAttack) s.AttackFirstSeen = true;
                    }
                }
            }
            else if (s.MsgPending)
            {
                // An opponent shot pairs with its pending Shoot message. msgMs is this init's
                // stamp minus the message stamp.
                s.MsgPending = false;
                msgMs = SeatEvidenceCore.WrapDiff(stamp, s.MsgStamp);
            }
            s.Acct.AddShot(pv.ViewID, stamp, ammo, reloading, reloadMs, rep, since, fl, msgMs);
            // LastAmmo is set one below the count read here, so the next Reconcile compares
            // against the count after this shot.
            s.LastAmmo = ammo - 1;
            Mark(s, stamp);
            return 1 | (reloading ? 2 : 0) | (own ? 4 : 0);
        }

        internal static void InitExit(ProjectileInit init, int state)
        {
            // Only inits that booked a shot reach the reload check.
            if (!_open || (state & 1) == 0) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                GunState s = g == null ? null : (state & 4) != 0 ? g.Own : g.Opp;
                // If the gun was not reloading on entry but is reloading after the init ran, a
                // reload timer opens in three clocks. ReloadBody closes it.
                if (s != null && s.G != null && s.A != null && (state & 2) == 0 && s.G.isReloading)
                {
                    s.RlOpen = true;
                    s.RlCounter = s.A.reloadCounter;
                    s.RlStamp = ServerNow();
                    s.RlSw = SwMs;
                }
            }
            catch (Exception ex) { Fault(K2, ex); }
            Cost(K2, a0);
        }

        /// <summary>
        /// Opponent projectiles get a slot from the Slot map. New ids take slots round-robin, and a
        /// live previous owner is evicted and counted in P3n[6]. Own projectiles are indexed by
        /// view id &amp; 255: ids 1001 and 1257 both map to 233, and the later one replaces the
        /// earlier. Both kinds queue a mask scan.
        /// </summary>
        static void NoteAnchor(Game g, GameObject obj, int pid, int stamp, bool own)
        {
            int slot;
            if (!own)
            {
                g.P3n[0]++;
                if (!g.Slot.TryGetValue(pid, out slot))
                {
                    slot = g.ANext;
                    g.ANext = (g.ANext + 1) % ANCHOR_CAP;
                    // Evicting removes the old id from the map first, so later hits from it find
                    // no live slot.
                    if (g.ALive[slot])
                    {
                        g.Slot.Remove(g.APid[slot]);
                        g.P3n[6]++;
                    }
                    // A failed map insert abandons the anchor before any slot field or mask scan
                    // is written.
                    if (!g.Slot.Set(pid, slot)) return;
                }
                g.ALive[slot] = true;
                g.APid[slot] = pid;
                g.ASInit[slot] = stamp;
                // AAge is the init's age when first seen: server now minus its stamp. HitBody
                // measures residual spans from it.
                g.AAge[slot] = SeatEvidenceCore.WrapDiff(ServerNow(), stamp);
                g.AMask[slot] = 0;
                g.AMaskKnown[slot] = false;
                g.ACord[slot] = 0;
                g.AMsgCord[slot] = 0;
                g.AEdge[slot] = false;
                g.AHasHit[slot] = false;
                g.AHomChecked[slot] = false;
                g.AHasPack[slot] = false;
                g.AHomN[slot] = 0;
                g.AHomMax[slot] = -1;
                g.AObj[slot] = obj;
            }
            else
            {
                g.P3self[0]++;
                slot = -1;
                int k = pid & 255;
                // Another id still holding this index with an open segment has that segment
                // flushed first.
                if (g.SgOn[k] && g.SgPid[k] != pid)
                {
                    SegClose(g, k);
                    g.SgOn[k] = false;
                }
                g.OwnPid[k] = pid;
                g.OwnSInit[k] = stamp;
                g.OwnCord[k] = 0;
                g.OwnDecOn[k] = false;
                g.BsOn[k] = false;
            }
            // Slot is -1 for own projectiles. DrainMasks uses the own flag instead.
            int m = g.Mask.PushSlot();
            if (m < 0) { g.Drop[D_MASK]++; return; }
            g.Mask.V[m * 2] = slot;
            g.Mask.V[m * 2 + 1] = own ? 1 : 0;
            g.MaskObj[m] = obj;
        }

        /// <summary>
        /// Hooked on GunAmmo.ReloadAmmo. Runs through the same guard, fault and cost pattern,
        /// charged to row N2.
        /// </summary>
        internal static void ReloadEnter(GunAmmo ammo, bool playSound)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { ReloadBody(ammo, playSound); }
            catch (Exception ex) { Fault(N2, ex); }
            Cost(N2, a0);
        }

        /// <summary>
        /// A different ammo object resets the baseline. A completed reload, signalled by playSound
        /// while reloading with a negative counter, closes cycle kind 1 with the open timer's
        /// intervals. Any other refill closes kind 3 with reason 1 or 2, but only when the account
        /// is open or ammo is missing. Example: max 6, current 2 gives 4 missing.
        /// </summary>
        static void ReloadBody(GunAmmo ammo, bool playSound)
        {
            if (ammo == null) return;
            GunState s = GunOf(ammo.gun);
            if (s == null) return;
            if (s.A != ammo)
            {
                s.A = ammo;
                s.LastAmmo = int.MinValue;
            }
            Reconcile(s);
            int now = ServerNow();
            int missing = ammo.maxAmmo - ammo.currentAmmo;
            if (playSound && s.G != null && s.G.isReloading && ammo.reloadCounter < 0f)
            {
                long gameMs = s.RlOpen ? (long)Math.Round((s.RlCounter - ammo.reloadCounter) * 1000.0) : -1;
                long srvMs = s.RlOpen ? SeatEvidenceCore.WrapDiff(now, s.RlStamp) : -1;
                long swMs = s.RlOpen ? SwMs - s.RlSw : -1;
                s.Acct.CloseCycle(1, 0, missing, now, gameMs, srvMs, swMs);
            }
            else if (s.Acct.Open || missing > 0)
            {
                s.Acct.CloseCycle(3, playSound ? 1 : 2, missing, now, -1, -1, -1);
            }
            // The timer is closed either way, and LastAmmo assumes the magazine is now full.
            s.RlOpen = false;
            s.LastAmmo = ammo.maxAmmo;
            Mark(s, now);
        }

        // ---- hits -------------------------------------------------------------

        internal static void HitEnter(ProjectileHit ph, Vector2 point, Vector2 vel, int viewID, bool wasBlocked, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = HitBody(ph, point, vel, viewID, wasBlocked); }
            catch (Exception ex) { Fault(K3, ex); }
            Cost(K3, a0);
        }

        /// <summary>
        /// -1 means the hit struck no player view. A view counts only if it is locally owned and is
        /// the own player's view.
        /// </summary>
        static bool IsOwnPlayerView(int viewID)
        {
            if (viewID == -1 || _ownP == null || _ownP.data == null) return false;
            PhotonView pv = PhotonNetwork.GetPhotonView(viewID);
            return pv != null && pv.IsMine && pv == _ownP.data.view;
        }

        /// <summary>
        /// The opponent-side test: the view must be owned by the opponent actor and be the opponent
        /// player's view.
        /// </summary>
        static bool IsOppPlayerView(int viewID)
        {
            if (viewID == -1 || _oppP == null || _oppP.data == null) return false;
            PhotonView pv = PhotonNetwork.GetPhotonView(viewID);
            return pv != null && pv.OwnerActorNr == _oppActor && pv == _oppP.data.view;
        }

        /// <summary>
        /// Only the execution of RPCA_DoHit for this projectile's own view is recorded. Opponent
        /// projectiles queue a residual row and may open a victim chain. Own projectiles capture a
        /// velocity change and may open a shooter chain, which stays open only until HitExit.
        /// </summary>
        static long HitBody(ProjectileHit ph, Vector2 point, Vector2 vel, int viewID, bool wasBlocked)
        {
            Game g = _g;
            if (g == null || ph == null) return 0;
            PhotonView pv = ph.GetComponent<PhotonView>();
            if (pv == null) return 0;
            int stamp, sender, rpcView;
            string method;
            if (!RpcTop(K3, out stamp, out sender, out rpcView, out method) || method != "RPCA_DoHit"
                || rpcView != pv.ViewID) return 0;
            int pid = pv.ViewID;
            if (sender == _oppActor && pv.OwnerActorNr == _oppActor)
            {
                bool onMe = IsOwnPlayerView(viewID);
                int slot;
                // An opponent hit without a live anchor is dropped. If it struck the local player,
                // it also voids bits 1 and 4, the push and chain sections.
                if (!g.Slot.TryGetValue(pid, out slot) || !g.ALive[slot])
                {
                    if (onMe)
                    {
                        g.Drop[D_UNKEYED]++;
                        g.Void |= 5;
                    }
                    return 0;
                }
                g.P3n[2]++;
                MoveTransform mv = ph.move;
                int r = g.Res.PushRow();
                if (r >= 0 && mv != null)
                {
                    Vector3 pos = ph.transform.position;
                    double[] y = g.Res.V;
                    int now = ServerNow();
                    y[r] = slot;
                    y[r + 1] = pid;
                    y[r + 2] = stamp;
                    // Column 3 is the server time elapsed since AAge was last set, at the init or
                    // the previous hit. AAge is then reset, so consecutive hits measure
                    // consecutive spans.
                    y[r + 3] = SeatEvidenceCore.WrapDiff(now, stamp) - g.AAge[slot];
                    y[r + 4] = pos.x;
                    y[r + 5] = pos.y;
                    y[r + 6] = mv.velocity.x;
                    y[r + 7] = mv.velocity.y;
                    y[r + 8] = point.x;
                    y[r + 9] = point.y;
                    y[r + 10] = vel.x;
                    y[r + 11] = vel.y;
                    y[r + 12] = mv.gravity;
                    y[r + 13] = mv.drag;
                    y[r + 14] = mv.dragMinSpeed;
                    y[r + 15] = mv.multiplier;
                    y[r + 16] = mv.simulationSpeed;
                    y[r + 17] = mv.allowStop ? 1 : 0;
                    y[r + 18] = mv.simulateGravity;
                    y[r + 19] = TimeHandler.timeScale;
                    // Column 20 carries an edge bounce seen since the last span. DrainResiduals
                    // discards such rows.
                    y[r + 20] = g.AEdge[slot] ? 1 : 0;
                    g.AAge[slot] = SeatEvidenceCore.WrapDiff(now, stamp);
                    g.AEdge[slot] = false;
                }
                else if (r < 0) g.Drop[D_RES]++;
                g.ALastHit[slot] = stamp;
                g.AHasHit[slot] = true;
                if (onMe)
                {
                    // A hit on the local player pairs with a contact row. msgCord is the number of
                    // earlier hits by this projectile on the local player, capped at 255.
                    FillContact(g, pid, stamp);
                    int msgCord = Math.Min(255, g.AMsgCord[slot]);
                    if (g.AMsgCord[slot] < 255) g.AMsgCord[slot]++;
                    VictimHit(g, pid, g.ASInit[slot], msgCord, wasBlocked);
                }
                return 0;
            }
            // From here only own projectiles hit by the local actor's RPC are handled.
            if (sender != _localActor || !pv.IsMine) return 0;
            int k = pid & 255;
            bool keyed = g.OwnPid[k] == pid;
            long state = 0;
            // A keyed hit flushes the current velocity segment and remembers the velocity before
            // the hit, so HitExit can record what the hit changed.
            if (keyed && ph.move != null)
            {
                SegBreak(g, k, pid, ph.move.velocity.x, ph.move.velocity.y);
                g.HvOn = true;
                g.HvX = ph.move.velocity.x;
                g.HvY = ph.move.velocity.y;
                g.HvPid = pid;
                g.HvSInit = g.OwnSInit[k];
                g.HvStamp = stamp;
                g.HvView = viewID;
                state |= 2;
            }
            // Everything below applies only when the own projectile struck the opponent player.
            if (!IsOppPlayerView(viewID)) return state;
            if (!keyed)
            {
                g.Drop[D_UNKEYED]++;
                g.Void |= 5;
            }
            int cord = keyed ? Math.Min(255, g.OwnCord[k]) : 0;
            if (keyed && g.OwnCord[k] < 255) g.OwnCord[k]++;
            g.A1Tot[0]++;
            Block blk = _oppP.data.block;
            int m = g.B5h.NextSlot();
            if (m >= 0)
            {
                long[] h = g.B5h.Raw;
                // Column 6 is the opponent's sinceBlock in ms, capped at 600000. Column 7 is the
                // distance of this hit from the predicted opponent block time, clamped to ±600000,
                // or 600000 when no block has been seen.
                long since = blk == null ? -1 : (long)Math.Round(Math.Min(blk.sinceBlock * 1000.0, 600000.0));
                h[m] = 0;
                h[m + 1] = stamp;
                h[m + 2] = pid;
                h[m + 3] = keyed ? g.OwnSInit[k] : 0;
                h[m + 4] = cord;
                h[m + 5] = 0;
                h[m + 6] = since < 0 ? -1 : since;
                h[m + 7] = g.HasOPred
                    ? CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(stamp, g.OPred), -600000L, 600000L)
                    : 600000L;
            }
            if (!keyed) return state;
            RecentHit(g.RhOpp, ref g.RhOppHead, ref g.RhOppN, pid, g.OwnSInit[k], cord, stamp);
            // A blocked hit opens no chain. A chain still open from another hit in the same call
            // voids instead of overlapping.
            if (wasBlocked) return state;
            if (g.ScOn)
            {
                g.Drop[D_UNKEYED]++;
                g.Void |= 5;
                return state;
            }
            g.ScOn = true;
            g.ScPid = pid;
            g.ScSInit = g.OwnSInit[k];
            g.ScCord = cord;
            g.ScPush = false;
            g.ScDmg = false;
            int n = g.ChO.NextSlot();
            g.ScChRow = n;
            // Chain row: id, init stamp, ordinal, the decision time from ContactBody or -1, the
            // hit stamp, then damage and force stamps that DamageBody and ForceBody fill in.
            if (n >= 0)
            {
                long[] c = g.ChO.Raw;
                c[n] = pid;
                c[n + 1] = g.ScSInit;
                c[n + 2] = cord;
                c[n + 3] = g.OwnDecOn[k] ? g.OwnDec[k] : -1;
                c[n + 4] = stamp;
                c[n + 5] = -1;
                c[n + 6] = -1;
            }
            // The contact decision time is consumed by this chain and is not reused.
            g.OwnDecOn[k] = false;
            return state | 1;
        }

        /// <summary>
        /// Hooked as a finalizer on RPCA_DoHit. Only a hit for which HitBody reported non-zero
        /// state reaches the exit body.
        /// </summary>
        internal static void HitExit(ProjectileHit ph, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try { HitExitBody(ph, state); }
            catch (Exception ex) { Fault(H1, ex); }
            Cost(H1, a0);
        }

        /// <summary>
        /// Closing the chain here confines shooter-side force and damage pairing to effects raised
        /// inside this hit call. The velocity check sets cause 32 when the projectile's view is
        /// gone, and 1 or 2 when the velocity changed. Example: destroyed but unchanged gives 32
        /// plus 1, which is 33, when a player was hit.
        /// </summary>
        static void HitExitBody(ProjectileHit ph, long state)
        {
            Game g = _g;
            if (g == null) return;
            if ((state & 1) != 0)
            {
                g.ScOn = false;
                g.ScChRow = -1;
            }
            if ((state & 2) == 0 || !g.HvOn) return;
            g.HvOn = false;
            MoveTransform mv = ph != null ? ph.move : null;
            float x = mv != null ? mv.velocity.x : g.HvX;
            float y = mv != null ? mv.velocity.y : g.HvY;
            SegRebase(g, g.HvPid, x, y);
            long cause = 0;
            if (PhotonNetwork.GetPhotonView(g.HvPid) == null) cause |= 32;
            if (x != g.HvX || y != g.HvY) cause |= g.HvView != -1 ? 1L : 2L;
            if (cause == 0) return;
            if ((cause & 3) == 0) cause |= g.HvView != -1 ? 1L : 2L;
            VchgRow(g, g.HvPid, g.HvSInit, g.HvStamp, cause, g.HvX, g.HvY, x, y);
        }

        // ---- velocity segments -------------------------------------------------

        internal static void MoveEnter(MoveTransform mt, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = MoveBody(mt); }
            catch (Exception ex) { Fault(G1, ex); }
            Cost(G1, a0);
        }

        /// <summary>
        /// Opens a segment at the current velocity when none is tracked for this id. SgSteer is
        /// true when the velocity differs from the last one seen, meaning something between updates
        /// changed it.
        /// </summary>
        static long MoveBody(MoveTransform mt)
        {
            Game g = _g;
            if (g == null || mt == null) return 0;
            PhotonView pv = mt.GetComponent<PhotonView>();
            if (pv == null || !pv.IsMine) return 0;
            int pid = pv.ViewID;
            int k = pid & 255;
            if (g.OwnPid[k] != pid) return 0;
            float x = mt.velocity.x;
            float y = mt.velocity.y;
            if (!g.SgOn[k] || g.SgPid[k] != pid)
            {
                g.SgOn[k] = true;
                g.SgPid[k] = pid;
                g.SgCause[k] = 0;
                g.SgOx[k] = x;
                g.SgOy[k] = y;
                g.SgLx[k] = x;
                g.SgLy[k] = y;
            }
            g.SgPx[k] = g.SgLx[k];
            g.SgPy[k] = g.SgLy[k];
            g.SgSteer[k] = x != g.SgLx[k] || y != g.SgLy[k];
            g.SgLx[k] = x;
            g.SgLy[k] = y;
            return k + 1;
        }

        /// <summary>
        /// Hooked as a finalizer on MoveTransform.Update. Compares the velocity after Update with
        /// the one MoveBody saw on entry.
        /// </summary>
        internal static void MoveExit(MoveTransform mt, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                int k = (int)state - 1;
                if (g != null && mt != null && k >= 0 && k < ANCHOR_CAP && g.SgOn[k])
                {
                    float x = mt.velocity.x;
                    float y = mt.velocity.y;
                    // Frame cause: 8 for a change before Update, 4 for a change made by Update, 12
                    // for both. A frame with no change passes 0 and is ignored.
                    long f = (g.SgSteer[k] ? 8L : 0L) | (x != g.SgLx[k] || y != g.SgLy[k] ? 4L : 0L);
                    SegFrame(g, k, f, g.SgPx[k], g.SgPy[k], x, y);
                }
            }
            catch (Exception ex) { Fault(G1, ex); }
            Cost(G1, a0);
        }

        /// <summary>
        /// Keeps one cause per segment. A frame whose cause differs from the running one closes the
        /// segment at the velocity before this frame and starts the new cause. Example: frames of
        /// cause 4 extend one segment, then a frame of 12 closes it and opens a 12 segment.
        /// </summary>
        static void SegFrame(Game g, int k, long f, float px, float py, float x, float y)
        {
            if (f == 0) return;
            if (g.SgCause[k] != 0 && f != g.SgCause[k])
            {
                g.SgLx[k] = px;
                g.SgLy[k] = py;
                SegClose(g, k);
            }
            g.SgCause[k] = f;
            g.SgLx[k] = x;
            g.SgLy[k] = y;
            g.SgStamp[k] = FrameNow(g);
        }

        /// <summary>
        /// Writes a velocity-change row from origin to last velocity, but only when a cause exists
        /// and the index still belongs to the segment's id. The origin then moves to the last
        /// velocity.
        /// </summary>
        static void SegClose(Game g, int k)
        {
            if (!g.SgOn[k]) return;
            if (g.SgCause[k] != 0 && g.OwnPid[k] == g.SgPid[k])
                VchgRow(g, g.SgPid[k], g.OwnSInit[k], g.SgStamp[k], g.SgCause[k],
                    g.SgOx[k], g.SgOy[k], g.SgLx[k], g.SgLy[k]);
            g.SgCause[k] = 0;
            g.SgOx[k] = g.SgLx[k];
            g.SgOy[k] = g.SgLy[k];
        }

        /// <summary>
        /// Before an external change, books any unrecorded movement as a cause-8 frame and closes
        /// the segment.
        /// </summary>
        static void SegBreak(Game g, int k, int pid, float x, float y)
        {
            if (!g.SgOn[k] || g.SgPid[k] != pid) return;
            if (x != g.SgLx[k] || y != g.SgLy[k])
                SegFrame(g, k, 8, g.SgLx[k], g.SgLy[k], x, y);
            SegClose(g, k);
        }

        /// <summary>
        /// Closes any segment for this id and restarts it, without a cause, at the given velocity.
        /// </summary>
        static void SegRebase(Game g, int pid, float x, float y)
        {
            int k = pid & 255;
            if (g.OwnPid[k] != pid) return;
            SegClose(g, k);
            g.SgOn[k] = true;
            g.SgPid[k] = pid;
            g.SgCause[k] = 0;
            g.SgOx[k] = x;
            g.SgOy[k] = y;
            g.SgLx[k] = x;
            g.SgLy[k] = y;
        }

        /// <summary>
        /// Caches server time per Unity frame, so all segments updated in one frame share one stamp
        /// and ServerNow runs once per frame.
        /// </summary>
        static int FrameNow(Game g)
        {
            int frame = Time.frameCount;
            if (frame != g.NowFrame)
            {
                g.NowFrame = frame;
                g.NowAt = ServerNow();
            }
            return g.NowAt;
        }

        /// <summary>
        /// Cause is clamped to 1..63 and velocities are stored in hundredths. A full ledger
        /// silently skips the row.
        /// </summary>
        static void VchgRow(Game g, int pid, int sInit, int stamp, long cause, float ox, float oy, float nx, float ny)
        {
            int o = g.Vchg.NextSlot();
            if (o < 0) return;
            long[] r = g.Vchg.Raw;
            r[o] = pid;
            r[o + 1] = sInit;
            r[o + 2] = stamp;
            r[o + 3] = CombatEvidenceCore.Clamp(cause, 1, 63);
            r[o + 4] = Centi(ox, 9_999_999L);
            r[o + 5] = Centi(oy, 9_999_999L);
            r[o + 6] = Centi(nx, 9_999_999L);
            r[o + 7] = Centi(ny, 9_999_999L);
        }

        /// <summary>
        /// Hundredths with banker's rounding, clamped to ±hi. Example: 12.345 gives 1234.5, which
        /// rounds to 1234.
        /// </summary>
        static long Centi(double v, long hi) => CombatEvidenceCore.Clamp(CombatEvidenceCore.RoundEven(v * 100.0), -hi, hi);

        // ---- hit chains ---------------------------------------------------------

        static void VictimHit(Game g, int pid, int sInit, int cord, bool wasBlocked)
        {
            // Every hit on the local player enters the recent ring, blocked or not. An open chain
            // that never got its force is counted as expired before it is replaced.
            RecentHit(g.RhOwn, ref g.RhOwnHead, ref g.RhOwnN, pid, sInit, cord, ServerNow());
            if (g.VcOn && !g.VcPush) g.Drop[D_PUSH_EXPIRED]++;
            g.VcOn = false;
            g.VcChRow = -1;
            if (wasBlocked) return;
            g.VcOn = true;
            g.VcPid = pid;
            g.VcSInit = sInit;
            g.VcCord = cord;
            g.VcPush = false;
            g.VcDmg = false;
            g.VcFrame = Time.frameCount;
            // Victim chain row: id, init stamp, ordinal, hit time, damage time, health-change
            // time, a later-frame time, HP lost and force time. The last six start at -1, except
            // HP lost, which starts at 0. TickBody closes the chain on the next tick.
            int o = g.ChS.NextSlot();
            g.VcChRow = o;
            if (o < 0) return;
            long[] c = g.ChS.Raw;
            c[o] = pid;
            c[o + 1] = sInit;
            c[o + 2] = cord;
            c[o + 3] = ServerNow();
            c[o + 4] = -1;
            c[o + 5] = -1;
            c[o + 6] = -1;
            c[o + 7] = 0;
            c[o + 8] = -1;
        }

        /// <summary>
        /// Three-entry ring. When full, the head advances and the oldest entry is overwritten.
        /// Example: n = 3 and head 0 write slot 0 and move the head to 1.
        /// </summary>
        static void RecentHit(int[] ring, ref int head, ref int n, int pid, int sInit, int cord, int stamp)
        {
            int i = (head + n) % RECENT_CAP;
            if (n < RECENT_CAP) n++;
            else head = (head + 1) % RECENT_CAP;
            ring[i * 4] = pid;
            ring[i * 4 + 1] = sInit;
            ring[i * 4 + 2] = cord;
            ring[i * 4 + 3] = stamp;
        }

        /// <summary>
        /// Same ring rule with five ints per entry. Head and count go through locals, because the
        /// seat is picked at run time, and are written back at the end.
        /// </summary>
        static void RecentForce(bool own, int pid, int sInit, int cord, int snd, int stamp)
        {
            Game g = _g;
            int[] ring = own ? g.RfOwn : g.RfOpp;
            int head = own ? g.RfOwnHead : g.RfOppHead;
            int n = own ? g.RfOwnN : g.RfOppN;
            int i = (head + n) % RECENT_CAP;
            if (n < RECENT_CAP) n++;
            else head = (head + 1) % RECENT_CAP;
            ring[i * 5] = pid;
            ring[i * 5 + 1] = sInit;
            ring[i * 5 + 2] = cord;
            ring[i * 5 + 3] = snd;
            ring[i * 5 + 4] = stamp;
            if (own)
            {
                g.RfOwnHead = head;
                g.RfOwnN = n;
                return;
            }
            g.RfOppHead = head;
            g.RfOppN = n;
        }

        /// <summary>
        /// Pairs a hit on the local player with the newest-window contact row for the same id still
        /// marked -2, scanning the last PAIR_CAP rows from oldest to newest. Example: 20 rows scans
        /// 12..19, then 11 down to 0 only to count D_C_OUTSIDE. A match stores the hit stamp and
        /// own sinceBlock.
        /// </summary>
        static void FillContact(Game g, int pid, int stamp)
        {
            long[] r = g.B5c.Raw;
            int w = g.B5c.Width;
            int count = g.B5c.Count;
            int from = count > PAIR_CAP ? count - PAIR_CAP : 0;
            for (int i = from, k = 0; i < count && k < PAIR_CAP; i++, k++)
            {
                int o = i * w;
                if (r[o] == pid && r[o + 6] == -2)
                {
                    r[o + 5] = stamp;
                    r[o + 6] = OwnSinceMs();
                    return;
                }
            }
            for (int i = from - 1, k = 0; i >= 0 && k < OUTSIDE_SCAN_CAP; i--, k++)
            {
                int o = i * w;
                if (r[o] == pid && r[o + 6] == -2)
                {
                    g.Drop[D_C_OUTSIDE]++;
                    return;
                }
            }
            g.Drop[D_C_UNPAIRED]++;
        }

        /// <summary>
        /// Own sinceBlock in ms, capped at 600000. -1 when no block component exists.
        /// </summary>
        static long OwnSinceMs()
        {
            Block b = _ownP != null && _ownP.data != null ? _ownP.data.block : null;
            if (b == null) return -1;
            return (long)Math.Round(Math.Min(b.sinceBlock * 1000.0, 600000.0));
        }

        /// <summary>
        /// Hooked as a prefix on ProjectileHit.Hit, charged to row N7. Records contacts that happen
        /// before the hit RPC.
        /// </summary>
        internal static void ContactEnter(ProjectileHit ph, HitInfo hit)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { ContactBody(ph, hit); }
            catch (Exception ex) { Fault(N7, ex); }
            Cost(N7, a0);
        }

        /// <summary>
        /// An own projectile touching the opponent stores a decision time for its keyed index,
        /// which the next shooter chain consumes. An opponent projectile touching the local player
        /// writes a contact row marked -2 until FillContact pairs it. B5tot[6] counts such contacts
        /// and B5tot[7] those within 300 ms of an own block.
        /// </summary>
        static void ContactBody(ProjectileHit ph, HitInfo hit)
        {
            Game g = _g;
            if (g == null || ph == null || hit == null || hit.transform == null || _ownP == null) return;
            PhotonView pv = ph.GetComponent<PhotonView>();
            if (pv == null) return;
            if (pv.IsMine)
            {
                CharacterData target = _oppP != null ? hit.transform.GetComponent<CharacterData>() : null;
                if (target == null || target != _oppP.data) return;
                int k = pv.ViewID & 255;
                if (g.OwnPid[k] == pv.ViewID)
                {
                    g.OwnDec[k] = ServerNow();
                    g.OwnDecOn[k] = true;
                }
                return;
            }
            if (pv.OwnerActorNr != _oppActor) return;
            CharacterData data = hit.transform.GetComponent<CharacterData>();
            if (data == null || data != _ownP.data) return;
            int pid = pv.ViewID;
            int sInit = 0, cord = 0;
            int slot;
            if (g.Slot.TryGetValue(pid, out slot) && g.ALive[slot])
            {
                sInit = g.ASInit[slot];
                // Post-increment: the first contact by a projectile gets ordinal 0, capped at 255.
                cord = Math.Min(255, g.ACord[slot]++);
            }
            long since = OwnSinceMs();
            g.B5tot[6]++;
            if (since >= 0 && since < 300) g.B5tot[7]++;
            int o = g.B5c.NextSlot();
            if (o < 0) return;
            long[] r = g.B5c.Raw;
            r[o] = pid;
            r[o + 1] = sInit;
            r[o + 2] = cord;
            r[o + 3] = ServerNow();
            r[o + 4] = since;
            r[o + 5] = 0;
            r[o + 6] = -2;
        }

        // ---- blocks -------------------------------------------------------------

        internal static void BlockDone(Block b)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { BlockBody(b); }
            catch (Exception ex) { Fault(K4, ex); }
            Cost(K4, a0);
        }

        /// <summary>
        /// opened is sinceBlock == 0 at the end of the block RPC. The own seat only marks column 7
        /// of its open window. Opponent blocks must match the RPC on top. They count in B5tot,
        /// predict a block time 200 ms earlier when delayOtherActions is set, and write a row whose
        /// window stays open until CloseWindows.
        /// </summary>
        static void BlockBody(Block b)
        {
            Game g = _g;
            if (g == null || b == null) return;
            CharacterData data = b.GetComponent<CharacterData>();
            if (data == null || data.view == null) return;
            bool opened = b.sinceBlock == 0f;
            if (data.view.IsMine)
            {
                if (!opened) return;
                if (g.OwnWin >= 0) g.B5s.Raw[g.OwnWin + 7] = 1;
                return;
            }
            if (data.view.OwnerActorNr != _oppActor) return;
            int stamp, sender, viewId;
            string method;
            if (!RpcTop(K4, out stamp, out sender, out viewId, out method) || sender != _oppActor
                || viewId != data.view.ViewID || method != "RPCAO_DoBlock" && method != "RPCA_DoBlock") return;
            int now = ServerNow();
            g.B5tot[1]++;
            if (!opened) g.B5tot[5]++;
            // Example: last block at stamp 1000, this one at 1500, gives a gap of 500. With a 0.8
            // s cooldown that is 800 ms, so the gap counts in B5tot[4].
            int cd = (int)Math.Round(b.Cooldown() * 1000.0);
            long gap = g.HasOppTb
                ? CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(stamp, g.LastOppTb), -1, 600000L)
                : -1;
            if (gap >= 0 && gap < cd) g.B5tot[4]++;
            g.HasOppTb = true;
            g.LastOppTb = stamp;
            // Ordinal among blocks sharing one stamp: 0 for the first, then up to 255.
            if (stamp != g.OppOrdTb)
            {
                g.OppOrdTb = stamp;
                g.OppOrd = 0;
            }
            else g.OppOrd = Math.Min(255, g.OppOrd + 1);
            int pred = b.delayOtherActions ? stamp - 200 : stamp;
            g.HasOPred = true;
            g.OPred = pred;
            // A still-open earlier window is marked superseded in column 8 before the new row is
            // taken.
            if (g.OppWin >= 0) g.B5o.Raw[g.OppWin + 8] = 1;
            int o = g.B5o.NextSlot();
            if (o < 0)
            {
                g.OppWin = -1;
                return;
            }
            long[] r = g.B5o.Raw;
            long lag = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, stamp), -600000L, 600000L);
            r[o] = stamp;
            r[o + 1] = 0;
            r[o + 2] = g.OppOrd;
            r[o + 3] = lag;
            r[o + 4] = opened ? lag : 600000L;
            r[o + 5] = opened ? 1 : 0;
            r[o + 6] = -1;
            r[o + 7] = -1;
            r[o + 8] = 0;
            r[o + 9] = SeatEvidenceCore.WrapDiff(pred, stamp);
            r[o + 10] = CombatEvidenceCore.Clamp(cd, 0, 600000L);
            r[o + 11] = gap;
            r[o + 12] = 0;
            if (opened)
            {
                g.OppWin = o;
                g.OppWinStamp = now;
                g.OppWinFrames = 0;
                return;
            }
            g.OppWin = -1;
        }

        internal static void TryBlockEnter(Block b, out long state)
        {
            // Packs bit 1, bit 2 for a ready block (counter at least the cooldown) and the counter
            // in ms from bit 2 upward. Example: 1.234 s gives 1 | 2 | 1234 << 2 = 4939. The 600 s
            // cap bounds the shifted value.
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try
            {
                CharacterData data = b != null ? b.GetComponent<CharacterData>() : null;
                if (data != null && data.view != null && data.view.IsMine)
                {
                    bool ready = !(b.counter < b.Cooldown());
                    long counterMs = (long)Math.Round(Math.Min(b.counter, 600f) * 1000.0);
                    state = 1L | (ready ? 2L : 0L) | counterMs << 2;
                    if (ready) ReserveOwnBlock(b, counterMs);
                }
            }
            catch (Exception ex) { Fault(N6, ex); }
            Cost(N6, a0);
        }

        /// <summary>
        /// A ready press reserves a row before the block RPC exists. B5tot[0] counts presses and
        /// B5tot[3] those under the cooldown, and an earlier press still pending counts as unkeyed.
        /// Pending is set last, so RpcSentBody keys only a fully written row.
        /// </summary>
        static void ReserveOwnBlock(Block b, long counterMs)
        {
            Game g = _g;
            if (g == null) return;
            long cd = (long)Math.Round(b.Cooldown() * 1000.0);
            g.B5tot[0]++;
            if (counterMs < cd) g.B5tot[3]++;
            if (g.OwnPressPending) g.Drop[D_UNKEYED]++;
            g.OwnPressPending = false;
            g.OwnPressKeyed = false;
            g.OwnPressDone = false;
            g.OwnOpened = false;
            g.OwnPressStamp = ServerNow();
            g.OwnPressGap = counterMs;
            g.OwnPressCd = cd;
            int o = g.B5s.NextSlot();
            g.OwnPressRow = o;
            if (o < 0) return;
            long[] r = g.B5s.Raw;
            r[o] = 0;
            r[o + 1] = 0;
            r[o + 2] = 0;
            r[o + 3] = 0;
            // Column 4 starts at 600000 and receives the send lag only when the press both opened
            // a block and was keyed.
            r[o + 4] = 600000L;
            r[o + 5] = -1;
            r[o + 6] = -1;
            r[o + 7] = 0;
            r[o + 8] = CombatEvidenceCore.Clamp((long)Math.Round(TimeHandler.timeScale * 1000.0), 0, 10000L);
            r[o + 9] = CombatEvidenceCore.Clamp(cd, 0, 600000L);
            r[o + 10] = CombatEvidenceCore.Clamp(counterMs, -1, 600000L);
            r[o + 11] = 0;
            g.OwnPressPending = true;
        }

        /// <summary>
        /// Hooked as prefix and postfix on Block.TryBlock, charged to row N6.
        /// </summary>
        internal static void TryBlockExit(Block b, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            // state >> 2 recovers the counter ms packed on entry.
            try { TryBlockBody(b, (state & 2) != 0, state >> 2); }
            catch (Exception ex) { Fault(N6, ex); }
            Cost(N6, a0);
        }

        /// <summary>
        /// A refused press counts in B5tot[2] and writes a row to B5r. An accepted one records
        /// whether the block opened, and opens the own window at the press time. When the send was
        /// already keyed, the lag is copied into column 4.
        /// </summary>
        static void TryBlockBody(Block b, bool accepted, long counterMs)
        {
            Game g = _g;
            if (g == null || b == null) return;
            if (!accepted)
            {
                long cd = (long)Math.Round(b.Cooldown() * 1000.0);
                g.B5tot[2]++;
                int o = g.B5r.NextSlot();
                if (o >= 0)
                {
                    long[] r = g.B5r.Raw;
                    r[o] = ServerNow();
                    r[o + 1] = CombatEvidenceCore.Clamp(counterMs, -1, 600000L);
                    r[o + 2] = CombatEvidenceCore.Clamp(cd, 0, 600000L);
                }
                return;
            }
            g.OwnWin = -1;
            int row = g.OwnPressRow;
            bool opened = b.sinceBlock == 0f;
            g.OwnOpened = opened;
            g.OwnPressDone = true;
            if (row < 0) return;
            if (opened)
            {
                long[] r = g.B5s.Raw;
                if (g.OwnPressKeyed) r[row + 4] = r[row + 3];
                g.OwnWin = row;
                g.OwnWinStamp = g.OwnPressStamp;
                g.OwnWinFrames = 0;
                g.OwnWinSw = SwMs;
            }
        }

        /// <summary>
        /// Column 3 is the press time minus the send stamp, clamped to ±600000. Column 4 receives
        /// it here if TryBlock already finished with an opened block, so whichever of the two runs
        /// last fills it.
        /// </summary>
        static void OwnBlockKeyed(Game g, int o, int tb)
        {
            if (o < 0) return;
            long[] r = g.B5s.Raw;
            if (tb != g.OwnOrdTb)
            {
                g.OwnOrdTb = tb;
                g.OwnOrd = 0;
            }
            else g.OwnOrd = Math.Min(255, g.OwnOrd + 1);
            r[o] = tb;
            r[o + 2] = g.OwnOrd;
            r[o + 3] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(g.OwnPressStamp, tb), -600000L, 600000L);
            if (g.OwnPressDone && g.OwnOpened) r[o + 4] = r[o + 3];
            g.OwnPressKeyed = true;
            g.HasOwnTb = true;
            g.LastOwnTb = tb;
        }

        /// <summary>
        /// Hooked as a postfix on DealtDamage. Counts refresh-on-damage events per seat. PointClose
        /// reports the count and PointReset clears it.
        /// </summary>
        internal static void Dealt(CharacterStatModifiers stats)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                if (g != null && stats != null && stats.refreshOnDamage)
                {
                    CharacterData data = stats.GetComponent<CharacterData>();
                    if (data != null && _ownP != null && data == _ownP.data) g.Own.Refreshes++;
                    else if (data != null && _oppP != null && data == _oppP.data) g.Opp.Refreshes++;
                }
            }
            catch (Exception ex) { Fault(K5, ex); }
            Cost(K5, a0);
        }

        // ---- bounces -------------------------------------------------------------

        internal static void TargetBounce(BounceEffectRetarget r, Vector2 newVel)
        {
            // Hooked as a prefix on BounceEffectRetarget.SetNewVel, charged to row N3.
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { TargetBounceBody(r, newVel); }
            catch (Exception ex) { Fault(N3, ex); }
            Cost(N3, a0);
        }

        /// <summary>
        /// For own projectiles it writes a cause-16 velocity row from the current to the new
        /// velocity and restarts the segment. It then requires a FindTarget selection stored for
        /// this id to emit a selection row, and voids bit 2 otherwise. For opponent projectiles it
        /// writes a p3tb row.
        /// </summary>
        static void TargetBounceBody(BounceEffectRetarget r, Vector2 newVel)
        {
            Game g = _g;
            if (g == null || r == null || r.view == null) return;
            int stamp, sender, viewId;
            string method;
            if (r.view.IsMine)
            {
                g.P3self[9]++;
                if (!RpcTop(N3, out stamp, out sender, out viewId, out method) || method != "RPCA_RecieveFunction"
                    || sender != _localActor || viewId != r.view.ViewID) return;
                int pid = r.view.ViewID;
                int k = pid & 255;
                if (g.OwnPid[k] != pid)
                {
                    g.Drop[D_UNKEYED]++;
                    g.Void |= 2;
                    return;
                }
                float x = r.move != null ? r.move.velocity.x : newVel.x;
                float y = r.move != null ? r.move.velocity.y : newVel.y;
                SegBreak(g, k, pid, x, y);
                VchgRow(g, pid, g.OwnSInit[k], stamp, 16, x, y, newVel.x, newVel.y);
                SegRebase(g, pid, newVel.x, newVel.y);
                // The selection is consumed, so each FindTarget result yields at most one row.
                if (!g.BsOn[k] || g.BsPid[k] != pid)
                {
                    g.Drop[D_UNKEYED]++;
                    g.Void |= 2;
                    return;
                }
                g.BsOn[k] = false;
                int o = g.Bsel.NextSlot();
                if (o < 0) return;
                long[] row = g.Bsel.Raw;
                int bs = k * 5;
                row[o] = pid;
                row[o + 1] = g.OwnSInit[k];
                row[o + 2] = stamp;
                row[o + 3] = g.Bs[bs];
                row[o + 4] = g.Bs[bs + 1];
                row[o + 5] = g.Bs[bs + 2];
                row[o + 6] = g.Bs[bs + 3];
                row[o + 7] = g.Bs[bs + 4];
                return;
            }
            if (r.view.OwnerActorNr != _oppActor) return;
            g.P3n[4]++;
            int opid = r.view.ViewID;
            int sInit = 0;
            long sinceHit = -1;
            // keyed is set when the RPC on top was sent by the opponent. Only then is the stamp
            // stored and time since the last hit measured.
            bool keyed = RpcTop(N3, out stamp, out sender, out viewId, out method) && sender == _oppActor;
            int slot;
            if (g.Slot.TryGetValue(opid, out slot) && g.ALive[slot])
            {
                sInit = g.ASInit[slot];
                if (keyed && g.AHasHit[slot])
                    sinceHit = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(stamp, g.ALastHit[slot]), -1, 600000L);
            }
            long changed = r.move != null && (r.move.velocity.x != newVel.x || r.move.velocity.y != newVel.y) ? 1 : 0;
            long angle = 0;
            Vector2 me;
            if (PosOf(_ownP, out me))
            {
                Vector3 pos = r.transform.position;
                double dx = me.x - pos.x;
                double dy = me.y - pos.y;
                // Angle between the new velocity and the direction to the local player, from
                // atan2(cross, dot) in mrad. Example: heading straight at the player gives 0,
                // heading directly away gives 3142.
                angle = CombatEvidenceCore.RoundEven(Math.Abs(Math.Atan2(newVel.x * dy - newVel.y * dx,
                    newVel.x * dx + newVel.y * dy)) * 1000.0);
            }
            int n = g.P3tb.NextSlot();
            if (n < 0) return;
            long[] t = g.P3tb.Raw;
            t[n] = opid;
            t[n + 1] = sInit;
            t[n + 2] = keyed ? stamp : 0;
            t[n + 3] = sinceHit;
            t[n + 4] = changed;
            t[n + 5] = CombatEvidenceCore.Clamp(angle, 0, 3142);
        }

        /// <summary>
        /// Hooked as a postfix on BounceEffectRetarget.FindTarget, charged to row S1.
        /// </summary>
        internal static void FindTarget(BounceEffectRetarget r, HitInfo hit, Player result)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { FindTargetBody(r, hit, result); }
            catch (Exception ex) { Fault(S1, ex); }
            Cost(S1, a0);
        }

        /// <summary>
        /// Stores, per own keyed projectile, which player was returned: 0 none, 1 own, 2 opponent.
        /// It also stores distances in hundredths from a point 0.1 along the hit normal. A pick is
        /// 1 when that player was closest and a result came back, 0 when closest without a result,
        /// and -1 otherwise. TargetBounceBody consumes these values.
        /// </summary>
        static void FindTargetBody(BounceEffectRetarget r, HitInfo hit, Player result)
        {
            Game g = _g;
            if (g == null || r == null || r.view == null || !r.view.IsMine || hit == null) return;
            int pid = r.view.ViewID;
            int k = pid & 255;
            if (g.OwnPid[k] != pid)
            {
                g.Drop[D_UNKEYED]++;
                g.Void |= 2;
                return;
            }
            PlayerManager pm = PlayerManager.instance;
            Vector2 from = (Vector2)r.transform.position + hit.normal * 0.1f;
            Player closest = pm != null ? pm.GetClosestPlayer(from, false) : null;
            long distOwn = -1, distOpp = -1, pickOwn = -1, pickOpp = -1;
            Vector2 pos;
            if (_ownP != null && _ownP.data != null && !_ownP.data.dead && PosOf(_ownP, out pos))
                distOwn = Centi(Vector2.Distance(from, pos), 9_999_999L);
            if (_oppP != null && _oppP.data != null && !_oppP.data.dead && PosOf(_oppP, out pos))
                distOpp = Centi(Vector2.Distance(from, pos), 9_999_999L);
            if (closest != null && closest == _ownP) pickOwn = result != null ? 1 : 0;
            if (closest != null && closest == _oppP) pickOpp = result != null ? 1 : 0;
            long who = result == null ? 0 : result == _ownP ? 1 : result == _oppP ? 2 : 0;
            int bs = k * 5;
            g.Bs[bs] = who;
            g.Bs[bs + 1] = distOwn;
            g.Bs[bs + 2] = pickOwn;
            g.Bs[bs + 3] = distOpp;
            g.Bs[bs + 4] = pickOpp;
            g.BsOn[k] = true;
            g.BsPid[k] = pid;
        }

        /// <summary>
        /// Hooked as prefix and finalizer on ScreenEdgeBounce.DoHit, charged to row N4.
        /// </summary>
        internal static void EdgeBounce(ScreenEdgeBounce b, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = EdgeBounceBody(b); }
            catch (Exception ex) { Fault(N4, ex); }
            Cost(N4, a0);
        }

        /// <summary>
        /// An opponent projectile only flags its anchor, which makes its next residual
        /// incomparable. An own projectile must match the RPC on top. The segment is flushed and
        /// the velocity before the bounce is stored for EdgeBounceExit.
        /// </summary>
        static long EdgeBounceBody(ScreenEdgeBounce b)
        {
            Game g = _g;
            PhotonView pv = b != null ? b.GetComponentInParent<PhotonView>() : null;
            if (g == null || pv == null) return 0;
            if (!pv.IsMine)
            {
                if (pv.OwnerActorNr != _oppActor) return 0;
                g.P3n[3]++;
                int slot;
                if (g.Slot.TryGetValue(pv.ViewID, out slot) && g.ALive[slot]) g.AEdge[slot] = true;
                return 0;
            }
            int stamp, sender, viewId;
            string method;
            if (!RpcTop(N4, out stamp, out sender, out viewId, out method) || method != "RPCA_RecieveFunction"
                || sender != _localActor || viewId != pv.ViewID) return 0;
            int pid = pv.ViewID;
            int k = pid & 255;
            if (g.OwnPid[k] != pid)
            {
                g.Drop[D_UNKEYED]++;
                g.Void |= 2;
                return 0;
            }
            MoveTransform mv = b.projHit != null ? b.projHit.move : null;
            if (mv == null) return 0;
            SegBreak(g, k, pid, mv.velocity.x, mv.velocity.y);
            g.EvOn = true;
            g.EvX = mv.velocity.x;
            g.EvY = mv.velocity.y;
            g.EvPid = pid;
            g.EvSInit = g.OwnSInit[k];
            g.EvStamp = stamp;
            return 1;
        }

        /// <summary>
        /// After the bounce, a changed velocity writes a cause-2 row, and the segment restarts at
        /// the new velocity.
        /// </summary>
        internal static void EdgeBounceExit(ScreenEdgeBounce b, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                if (g != null && g.EvOn)
                {
                    g.EvOn = false;
                    MoveTransform mv = b != null && b.projHit != null ? b.projHit.move : null;
                    if (mv != null && (mv.velocity.x != g.EvX || mv.velocity.y != g.EvY))
                        VchgRow(g, g.EvPid, g.EvSInit, g.EvStamp, 2, g.EvX, g.EvY, mv.velocity.x, mv.velocity.y);
                    if (mv != null) SegRebase(g, g.EvPid, mv.velocity.x, mv.velocity.y);
                }
            }
            catch (Exception ex) { Fault(E1, ex); }
            Cost(E1, a0);
        }

        // ---- force, damage, death ------------------------------------------------

        internal static void ForceEnter(HealthHandler hh, Vector2 force, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = ForceBody(hh, force); }
            catch (Exception ex) { Fault(P1, ex); }
            Cost(P1, a0);
        }

        /// <summary>
        /// Pairs the first force in a victim chain, the opponent pushing the local player, or in a
        /// shooter chain, the local player pushing the opponent. Any other force from the other
        /// seat is counted unkeyed. Every force enters the recent-force ring, with id -2 when
        /// unpaired. snd is 0 for the local actor and 1 otherwise.
        /// </summary>
        static long ForceBody(HealthHandler hh, Vector2 force)
        {
            Game g = _g;
            if (g == null || hh == null) return 0;
            CharacterData data = hh.GetComponent<CharacterData>();
            if (data == null || data.view == null || data.playerVel == null) return 0;
            bool own = _ownP != null && data == _ownP.data;
            bool opp = _oppP != null && data == _oppP.data;
            if (!own && !opp) return 0;
            int stamp, sender, viewId;
            string method;
            if (!RpcTop(P1, out stamp, out sender, out viewId, out method) || method != "RPCA_SendTakeForce"
                || viewId != data.view.ViewID) return 0;
            CombatEvidenceCore.FixedRows rows;
            int pid, sInit, cord;
            int snd = sender == _localActor ? 0 : 1;
            if (own && sender == _oppActor && g.VcOn && !g.VcPush)
            {
                g.VcPush = true;
                rows = g.PushS;
                pid = g.VcPid;
                sInit = g.VcSInit;
                cord = g.VcCord;
                if (g.VcChRow >= 0) g.ChS.Raw[g.VcChRow + 8] = ServerNow();
            }
            else if (opp && sender == _localActor && g.ScOn && !g.ScPush)
            {
                g.ScPush = true;
                rows = g.PushO;
                pid = g.ScPid;
                sInit = g.ScSInit;
                cord = g.ScCord;
                if (g.ScChRow >= 0) g.ChO.Raw[g.ScChRow + 6] = stamp;
            }
            else
            {
                if (own && sender == _oppActor || opp && sender == _localActor) g.Drop[D_FORCE_UNKEYED]++;
                RecentForce(own, -2, 0, -1, snd, stamp);
                return 0;
            }
            RecentForce(own, pid, sInit, cord, snd, stamp);
            int o = rows.NextSlot();
            if (o < 0) return 0;
            long[] r = rows.Raw;
            PlayerVelocity pvl = data.playerVel;
            Vector2 pos = pvl.position;
            r[o] = pid;
            r[o + 1] = sInit;
            r[o + 2] = cord;
            r[o + 3] = stamp;
            // Force is stored in hundredths clamped to ±99,999,999, and mass × 100.
            r[o + 4] = Centi(force.x, 99_999_999L);
            r[o + 5] = Centi(force.y, 99_999_999L);
            r[o + 6] = CombatEvidenceCore.Clamp(CombatEvidenceCore.RoundEven(pvl.mass * 100f), 0, 99_999_999L);
            r[o + 7] = Centi(pvl.velocity.x, 9_999_999L);
            r[o + 8] = Centi(pvl.velocity.y, 9_999_999L);
            // Velocity and position are written twice. ForceExit overwrites columns 9 and 10 with
            // the velocity after the force, and DrainWaits overwrites columns 13 and 14 with the
            // position on a later frame.
            r[o + 9] = r[o + 7];
            r[o + 10] = r[o + 8];
            r[o + 11] = Centi(pos.x, 9_999_999L);
            r[o + 12] = Centi(pos.y, 9_999_999L);
            r[o + 13] = r[o + 11];
            r[o + 14] = r[o + 12];
            // Packs the row offset above two flag bits. Example: offset 45 on own rows gives 45 <<
            // 2 | 1 = 181.
            return (long)o << 2 | (own ? 0L : 2L) | 1L;
        }

        internal static void ForceExit(HealthHandler hh, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                CharacterData data = hh != null ? hh.GetComponent<CharacterData>() : null;
                if (g != null && data != null && data.playerVel != null)
                {
                    CombatEvidenceCore.FixedRows rows = (state & 2) == 0 ? g.PushS : g.PushO;
                    int o = (int)(state >> 2);
                    long[] r = rows.Raw;
                    r[o + 9] = Centi(data.playerVel.velocity.x, 9_999_999L);
                    r[o + 10] = Centi(data.playerVel.velocity.y, 9_999_999L);
                    // Queues a kind-0 fill of the position columns for a later frame.
                    Wait(g, 0, rows, o, (state & 2) != 0 ? 1 : 0);
                }
            }
            catch (Exception ex) { Fault(P1, ex); }
            Cost(P1, a0);
        }

        /// <summary>
        /// Deferred fills are first-in first-out. A full queue drops the fill and counts D_WAIT.
        /// </summary>
        static void Wait(Game g, int kind, CombatEvidenceCore.FixedRows rows, int o, int player)
        {
            if (g.WN >= WAIT_CAP)
            {
                g.Drop[D_WAIT]++;
                return;
            }
            int i = (g.WHead + g.WN) % WAIT_CAP;
            g.WN++;
            g.WKind[i] = kind;
            g.WList[i] = rows;
            g.WRow[i] = o;
            g.WPlayer[i] = player;
            g.WFrame[i] = Time.frameCount;
        }

        /// <summary>
        /// Kind 0 needs a frame strictly after the queued one. Kind 1 may drain in the same frame.
        /// The loop stops at the first entry not yet due, so later entries wait behind it.
        /// </summary>
        static void DrainWaits(Game g, int now)
        {
            int frame = Time.frameCount;
            for (int done = 0; done < WAIT_CAP && g.WN > 0; done++)
            {
                int i = g.WHead;
                int kind = g.WKind[i];
                if (kind == 0 ? frame <= g.WFrame[i] : frame < g.WFrame[i]) return;
                CombatEvidenceCore.FixedRows rows = g.WList[i];
                int o = g.WRow[i];
                g.WList[i] = null;
                g.WHead = (g.WHead + 1) % WAIT_CAP;
                g.WN--;
                if (rows == null) continue;
                long[] r = rows.Raw;
                if (kind == 1)
                {
                    r[o + 6] = now;
                }
                else
                {
                    Vector2 pos;
                    if (PosOf(g.WPlayer[i] == 0 ? _ownP : _oppP, out pos))
                    {
                        r[o + 13] = Centi(pos.x, 9_999_999L);
                        r[o + 14] = Centi(pos.y, 9_999_999L);
                    }
                }
            }
        }

        /// <summary>
        /// Hooked as prefix and finalizer on RPCA_SendTakeDamage, charged to row D1.
        /// </summary>
        internal static void DamageEnter(HealthHandler hh, Vector2 damage, bool outOfBounds, out long state)
        {
            state = 0;
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { state = DamageBody(hh, damage, outOfBounds); }
            catch (Exception ex) { Fault(D1, ex); }
            Cost(D1, a0);
        }

        /// <summary>
        /// Zero damage is ignored. The source, 1 for out of bounds and 2 otherwise, is kept for the
        /// next death row even when the RPC check then fails. Only the first damage of a victim
        /// chain starts an HP measurement, which DamageExit completes.
        /// </summary>
        static long DamageBody(HealthHandler hh, Vector2 damage, bool outOfBounds)
        {
            Game g = _g;
            if (g == null || hh == null) return 0;
            CharacterData data = hh.GetComponent<CharacterData>();
            if (data == null || data.view == null) return 0;
            bool own = _ownP != null && data == _ownP.data;
            bool opp = _oppP != null && data == _oppP.data;
            if (!own && !opp) return 0;
            if (damage == Vector2.zero) return 0;
            int src = outOfBounds ? 1 : 2;
            if (own) g.LastSrcOwn = src;
            else g.LastSrcOpp = src;
            int stamp, sender, viewId;
            string method;
            if (!RpcTop(D1, out stamp, out sender, out viewId, out method) || method != "RPCA_SendTakeDamage"
                || viewId != data.view.ViewID) return 0;
            if (own && sender == _oppActor && g.VcOn && !g.VcDmg)
            {
                g.VcDmg = true;
                if (g.VcChRow < 0) return 0;
                g.ChS.Raw[g.VcChRow + 4] = ServerNow();
                g.DmgOn = true;
                g.DmgRow = g.VcChRow;
                g.DmgHpBefore = data.health;
                return 1;
            }
            if (opp && sender == _localActor && g.ScOn && !g.ScDmg)
            {
                g.ScDmg = true;
                if (g.ScChRow >= 0) g.ChO.Raw[g.ScChRow + 5] = stamp;
            }
            return 0;
        }

        /// <summary>
        /// HP lost is rounded with banker's rounding and clamped to ±99,999. Example: 100 to 75.4
        /// gives 24.6, stored as 25. A change in health also stamps column 5 and queues a
        /// same-frame kind-1 fill for column 6.
        /// </summary>
        internal static void DamageExit(HealthHandler hh, long state)
        {
            if (!_open || state == 0) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                CharacterData data = hh != null ? hh.GetComponent<CharacterData>() : null;
                if (g != null && g.DmgOn && data != null)
                {
                    g.DmgOn = false;
                    long[] r = g.ChS.Raw;
                    int o = g.DmgRow;
                    long lost = CombatEvidenceCore.RoundEven(g.DmgHpBefore - data.health);
                    r[o + 7] = CombatEvidenceCore.Clamp(lost, -99_999L, 99_999L);
                    if (data.health != g.DmgHpBefore)
                    {
                        r[o + 5] = ServerNow();
                        Wait(g, 1, g.ChS, o, 0);
                    }
                }
            }
            catch (Exception ex) { Fault(D1, ex); }
            Cost(D1, a0);
        }

        /// <summary>
        /// Hooked as a prefix on both RPCA_Die and RPCA_Die_Phoenix, charged to row X1.
        /// </summary>
        internal static void Die(HealthHandler hh)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try { DieBody(hh); }
            catch (Exception ex) { Fault(X1, ex); }
            Cost(X1, a0);
        }

        /// <summary>
        /// Skips players not playing or already dead. It snapshots and then empties both recent
        /// rings, so the next death starts with fresh history. Each death row holds ordinal, time,
        /// last damage source, out-of-bounds code, position and velocity, three recent hits and
        /// three recent forces.
        /// </summary>
        static void DieBody(HealthHandler hh)
        {
            Game g = _g;
            if (g == null || hh == null) return;
            CharacterData data = hh.GetComponent<CharacterData>();
            if (data == null || !data.isPlaying || data.dead || data.playerVel == null) return;
            bool own = _ownP != null && data == _ownP.data;
            bool opp = _oppP != null && data == _oppP.data;
            if (!own && !opp) return;
            int now = ServerNow();
            int ord = own ? g.DeathOrdOwn++ : g.DeathOrdOpp++;
            int src = own ? g.LastSrcOwn : g.LastSrcOpp;
            if (own) g.LastSrcOwn = 0;
            else g.LastSrcOpp = 0;
            CombatEvidenceCore.FixedRows rows = own ? g.BdS : g.BdO;
            int[] rh = own ? g.RhOwn : g.RhOpp;
            int rhHead = own ? g.RhOwnHead : g.RhOppHead;
            int rhN = own ? g.RhOwnN : g.RhOppN;
            if (own) { g.RhOwnN = 0; g.RhOwnHead = 0; }
            else { g.RhOppN = 0; g.RhOppHead = 0; }
            int[] rf = own ? g.RfOwn : g.RfOpp;
            int rfHead = own ? g.RfOwnHead : g.RfOppHead;
            int rfN = own ? g.RfOwnN : g.RfOppN;
            if (own) { g.RfOwnN = 0; g.RfOwnHead = 0; }
            else { g.RfOppN = 0; g.RfOppHead = 0; }
            int o = rows.NextSlot();
            if (o < 0) return;
            long[] r = rows.Raw;
            Vector2 pos = data.playerVel.position;
            Vector2 vel = data.playerVel.velocity;
            long oob = pos.x <= -OOB_X ? 1 : pos.x >= OOB_X ? 2 : pos.y >= OOB_Y ? 3 : pos.y <= -OOB_Y ? 4 : 0;
            r[o] = Math.Min(255, ord);
            r[o + 1] = now;
            r[o + 2] = src;
            r[o + 3] = oob;
            r[o + 4] = Centi(pos.x, 9_999_999L);
            r[o + 5] = Centi(pos.y, 9_999_999L);
            r[o + 6] = Centi(vel.x, 9_999_999L);
            r[o + 7] = Centi(vel.y, 9_999_999L);
            for (int i = 0; i < RECENT_CAP; i++)
            {
                int v = o + 8 + i * 4;
                if (i < rhN)
                {
                    // Reads newest first. Example: head 1 and n 3 read slots 0, 2, then 1. The age
                    // of each entry is clamped to 0..600000 ms.
                    int w = (rhHead + rhN - 1 - i) % RECENT_CAP * 4;
                    r[v] = rh[w];
                    r[v + 1] = rh[w + 1];
                    r[v + 2] = rh[w + 2];
                    r[v + 3] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, rh[w + 3]), 0, 600000L);
                }
                else
                {
                    r[v] = -1;
                    r[v + 1] = 0;
                    r[v + 2] = -1;
                    r[v + 3] = -1;
                }
            }
            for (int i = 0; i < RECENT_CAP; i++)
            {
                // Force entries start at column 20, after 8 base columns and 12 hit columns.
                int v = o + 8 + 12 + i * 5;
                if (i < rfN)
                {
                    int w = (rfHead + rfN - 1 - i) % RECENT_CAP * 5;
                    r[v] = rf[w];
                    r[v + 1] = rf[w + 1];
                    r[v + 2] = rf[w + 2];
                    r[v + 3] = rf[w + 3];
                    r[v + 4] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, rf[w + 4]), 0, 600000L);
                }
                else
                {
                    r[v] = -1;
                    r[v + 1] = 0;
                    r[v + 2] = -1;
                    r[v + 3] = -1;
                    r[v + 4] = -1;
                }
            }
        }

        /// <summary>
        /// Hooked as a postfix on OnPhotonSerializeView, charged to row N5.
        /// </summary>
        internal static void SyncRead(SyncProjectile sp, PhotonStream stream)
        {
            if (!_open || PerfSuspend) return;
            long a0 = Stamp();
            try
            {
                Game g = _g;
                // Only incoming streams for opponent projectiles with a live anchor count. The
                // last package's velocity and time delta are queued with the component for
                // DrainPackages. A full ring counts D_PACK.
                if (g != null && sp != null && sp.active && stream != null && !stream.IsWriting)
                {
                    List<ProjectileSyncPackage> packs = sp.syncPackages;
                    PhotonView pv = sp.photonView;
                    if (packs != null && packs.Count > 0 && pv != null && pv.OwnerActorNr == _oppActor)
                    {
                        g.P3n[5]++;
                        int slot;
                        if (g.Slot.TryGetValue(pv.ViewID, out slot) && g.ALive[slot])
                        {
                            ProjectileSyncPackage last = packs[packs.Count - 1];
                            int i = g.Pack.PushSlot();
                            if (i < 0)
                            {
                                g.Drop[D_PACK]++;
                            }
                            else
                            {
                                int o = i * 4;
                                g.Pack.V[o] = slot;
                                g.Pack.V[o + 1] = last.vel.x;
                                g.Pack.V[o + 2] = last.vel.y;
                                g.Pack.V[o + 3] = last.timeDelta;
                                g.PackObj[i] = sp;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Fault(N5, ex); }
            Cost(N5, a0);
        }

        // ---- tick ---------------------------------------------------------------

        internal static void Tick()
        {
            // The perf frame runs every tick, even when collection is closed.
            try { CombatEvidencePerf.Frame(); } catch { }
            if (_open && !PerfSuspend)
            {
                long a0 = Stamp();
                try { TickBody(); }
                catch (Exception ex) { Fault(T, ex); }
                Cost(T, a0);
            }
            try
            {
                // Records are built and queued only while combat is not live, which keeps building
                // and signing out of fight frames.
                if (SeatEvidence.CombatLive()) return;
                DrainNotes();
                BuildCaptures(false);
            }
            catch { }
        }

        /// <summary>
        /// Handles point start and end, closes any victim chain, and on live ticks advances time,
        /// samples frames, ammo, position, block windows and sightlines. It samples ping once per
        /// stopwatch second, then runs the bounded drains.
        /// </summary>
        static void TickBody()
        {
            Game g = _g;
            if (g == null) return;
            ResolvePlayers();
            bool live;
            try { live = SeatEvidence.CombatLive(); }
            catch (Exception ex)
            {
                Fault(T, ex);
                return;
            }
            float scale = TimeHandler.timeScale;
            float baseScale = TimeHandler.instance != null ? TimeHandler.instance.baseTimeScale : 1f;
            int now = ServerNow();
            if (live && !g.PointLive) PointStart(g, now, baseScale);
            else if (!live && g.PointLive) PointEnd(g, now);
            // A victim chain lives at most until the next tick, so force and damage pair only
            // within that span.
            if (g.VcOn)
            {
                if (!g.VcPush) g.Drop[D_PUSH_EXPIRED]++;
                g.VcOn = false;
                g.VcChRow = -1;
            }
            if (live)
            {
                double unscaled = Time.unscaledDeltaTime;
                double delta = TimeHandler.deltaTime;
                _gameMs += delta * 1000.0;
                g.Pc.Frame(unscaled, delta, Time.deltaTime, scale, baseScale);
                // Unscaled frame time is stored in µs for the frame median written at Build.
                g.Frames.Add((long)(unscaled * 1e6));
                if (g.LastBase >= 0f && baseScale != g.LastBase) g.BaseChanges++;
                g.LastBase = baseScale;
                Bind(g.Own, true);
                Bind(g.Opp, false);
                Reconcile(g.Own);
                Reconcile(g.Opp);
                Vector2 me;
                if (PosOf(_ownP, out me))
                {
                    int i = (g.PosHead + g.PosN) % POS_CAP;
                    if (g.PosN < POS_CAP) g.PosN++;
                    else g.PosHead = (g.PosHead + 1) % POS_CAP;
                    g.PosT[i] = now;
                    g.PosX[i] = me.x;
                    g.PosY[i] = me.y;
                }
                CloseWindows(g, now);
                RxSample(now);
            }
            long sw = SwMs;
            if (sw >= g.NextPingMs)
            {
                g.NextPingMs = sw + 1000;
                int ping = PhotonNetwork.GetPing();
                if (ping > 0 && g.PingN < PING_CAP)
                {
                    // Pings over 2000 fall into the last bin. Zero or negative readings are
                    // skipped.
                    g.PingBin[Math.Min(ping, PING_BIN_CAP)]++;
                    g.PingN++;
                }
            }
            DrainWaits(g, now);
            DrainMasks(g);
            DrainVolleys(g, g.Own, TICK_ROWS_CAP);
            DrainVolleys(g, g.Opp, TICK_ROWS_CAP);
            DrainAim(g);
            DrainResiduals(g);
            DrainPackages(g);
        }

        /// <summary>
        /// Reuses one PointClock instance and resets it with the point number, or 0 when
        /// PointEvidence cannot be read. Guns are rebound before the stat blocks, so StatBlock
        /// reads the current weapon.
        /// </summary>
        static void PointStart(Game g, int now, float baseScale)
        {
            g.PointLive = true;
            int pt = 0;
            try { pt = PointEvidence.Point; } catch { }
            g.Pc = g.PcStore;
            g.Pc.Reset(pt, now, now, (long)Math.Round(baseScale * 1000.0));
            g.LastBase = baseScale;
            g.RxVis = true;
            g.RxRowS = -1;
            g.RxRowO = -1;
            Bind(g.Own, true);
            Bind(g.Opp, false);
            StatBlock(g, g.Own, g.GunS, pt);
            StatBlock(g, g.Opp, g.GunO, pt);
            PointReset(g.Own, pt);
            PointReset(g.Opp, pt);
        }

        /// <summary>
        /// Appends the point's timing row, fully drains both volley rings, and writes one interval
        /// row per seat. Pc becomes null, so PointStart must run before the next timing row.
        /// </summary>
        static void PointEnd(Game g, int now)
        {
            g.PointLive = false;
            g.Points++;
            g.RxRowS = -1;
            g.RxRowO = -1;
            if (g.Pc != null)
            {
                g.Pc.SrvEnd = now;
                int o = g.Tb.NextSlot();
                if (o >= 0)
                {
                    g.Pc.PointRowInto(0, g.TbRow);
                    Array.Copy(g.TbRow, 0, g.Tb.Raw, o, g.Tb.Width);
                }
                g.Pc = null;
            }
            DrainVolleys(g, g.Own, RING_CAP);
            DrainVolleys(g, g.Opp, RING_CAP);
            PointClose(g, g.Own, g.IvlS, now);
            PointClose(g, g.Opp, g.IvlO, now);
        }

        /// <summary>
        /// CexpMin is recomputed from the current gun right away, so DrainVolleys has an expected
        /// cooldown from the first volley.
        /// </summary>
        static void PointReset(GunState s, int pt)
        {
            s.Gmin = -1;
            s.Vmax = 0;
            s.Refreshes = 0;
            s.HasVolley = false;
            s.WinN = 0;
            s.WinHead = 0;
            s.CexpMin = -1;
            ReadCexp(s);
            s.Acct.Point = pt;
        }

        /// <summary>
        /// Ends per-point gun state. A pending opponent message becomes AddNoInit, and any open
        /// cycle is closed as kind 0 before the row is written.
        /// </summary>
        static void PointClose(Game g, GunState s, CombatEvidenceCore.FixedRows rows, int now)
        {
            s.InAttack = false;
            if (s.MsgPending)
            {
                s.MsgPending = false;
                s.Acct.AddNoInit();
            }
            s.FirstPending = false;
            s.Acct.CloseCycle(0, 0, -1, now, -1, -1, -1);
            s.RlOpen = false;
            int o = rows.NextSlot();
            if (o >= 0)
            {
                long[] r = rows.Raw;
                r[o] = CombatEvidenceCore.Clamp(s.Acct.Point, 0, 99);
                r[o + 1] = CombatEvidenceCore.Clamp(s.Gmin, -1, 600000L);
                r[o + 2] = CombatEvidenceCore.Clamp(s.CexpMin, -1, 600000L);
                r[o + 3] = CombatEvidenceCore.Clamp(s.Vmax, 0, 9999);
                r[o + 4] = CombatEvidenceCore.Clamp(s.Vexp, 0, 9999);
                r[o + 5] = CombatEvidenceCore.Clamp(s.Refreshes, 0, 9999);
            }
        }

        /// <summary>
        /// Writes a gun stat row only when columns 1..18 differ from the last row written for that
        /// seat. Column 0, the point, is ignored, so identical points add nothing. Each column is
        /// clamped to the gun_s wire ranges, which are also used for the opponent.
        /// </summary>
        static void StatBlock(Game g, GunState s, CombatEvidenceCore.FixedRows rows, int pt)
        {
            Gun gun = s.G;
            GunAmmo ammo = s.A;
            if (gun == null || ammo == null) return;
            CharacterStatModifiers stats = gun.player != null && gun.player.data != null ? gun.player.data.stats : null;
            bool locked = gun.lockGunToDefault;
            double asm = gun.attackSpeedMultiplier;
            double cooldown = asm > 0 ? gun.usedCooldown / asm : 0;
            // Example: a charged gun with attackSpeed 0.1 gives round(5) = 5 charges. The range is
            // 1..10.
            int charges = locked ? 1 : gun.useCharge
                ? Mathf.Clamp(Mathf.RoundToInt(0.5f / gun.attackSpeed), 1, 10) : 1;
            long spread = 0;
            if (!locked)
            {
                // Spread angle in mrad: atan(|spread ÷ ((1 + speed × 0.5) × 0.5) × multiplier|) ×
                // 1000. A locked gun reports 0.
                double v = gun.spread / ((1f + gun.projectileSpeed * 0.5f) * 0.5f);
                double mul = gun.multiplySpread * Math.Max(0.0, 1.0 + (gun.useCharge ? gun.chargeSpreadTo : 0f));
                spread = CombatEvidenceCore.RoundEven(Math.Atan(Math.Abs(v * mul)) * 1000.0);
            }
            long[] j = s.StatNew;
            j[0] = pt;
            j[1] = ammo.maxAmmo;
            j[2] = Mil(ammo.reloadTime);
            j[3] = Mil(ammo.reloadTimeAdd);
            j[4] = Mil(ammo.reloadTimeMultiplier);
            j[5] = Mil(ammo.ReloadTime());
            j[6] = Mil(gun.attackSpeed);
            j[7] = Mil(asm);
            j[8] = Mil(cooldown);
            j[9] = locked ? 1 : gun.numberOfProjectiles;
            j[10] = gun.bursts;
            j[11] = Mil(gun.timeBetweenBullets);
            j[12] = Mil(ammo.ammoReg);
            j[13] = stats != null && stats.automaticReload ? 1 : 0;
            j[14] = stats != null && stats.refreshOnDamage ? 1 : 0;
            j[15] = gun.useCharge ? 1 : 0;
            j[16] = locked ? 1 : 0;
            j[17] = spread;
            j[18] = gun.projectiles != null ? gun.projectiles.Length : 1;
            long[] lo = CombatEvidenceWire.LO[CombatEvidenceCore.Ix("gun_s")];
            long[] hi = CombatEvidenceWire.HI[CombatEvidenceCore.Ix("gun_s")];
            for (int i = 0; i < STAT_CAP; i++) j[i] = CombatEvidenceCore.Clamp(j[i], lo[i], hi[i]);
            s.Acct.Mag = j[1];
            s.Acct.Rexp = j[5];
            // Vexp, the expected volley count per cooldown, is max(1, bursts) × charges. It is set
            // even when no row is written.
            s.Vexp = (long)Math.Max(1, gun.bursts) * charges;
            bool same = s.HasStat;
            for (int i = 1; same && i < STAT_CAP; i++)
                if (s.Stat[i] != j[i]) same = false;
            if (same) return;
            s.HasStat = true;
            Array.Copy(j, 0, s.Stat, 0, STAT_CAP);
            int o = rows.NextSlot();
            if (o >= 0) Array.Copy(j, 0, rows.Raw, o, rows.Width);
        }

        /// <summary>
        /// Example: 0.25 gives 250.
        /// </summary>
        static long Mil(double v) => CombatEvidenceCore.RoundEven(v * 1000.0);

        /// <summary>
        /// A window closes once sinceBlock reaches 0.3 s or the block is gone. Columns record the
        /// server-time duration, the final sinceBlock in ms and the ticks counted while open.
        /// </summary>
        static void CloseWindows(Game g, int now)
        {
            if (g.OwnWin >= 0)
            {
                g.OwnWinFrames++;
                Block b = _ownP != null && _ownP.data != null ? _ownP.data.block : null;
                if (b == null || b.sinceBlock >= 0.3f)
                {
                    long[] r = g.B5s.Raw;
                    int o = g.OwnWin;
                    r[o + 5] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, g.OwnWinStamp), -1, 600000L);
                    r[o + 6] = b == null ? -1
                        : CombatEvidenceCore.Clamp((long)Math.Round(b.sinceBlock * 1000.0), -1, 600000L);
                    r[o + 11] = CombatEvidenceCore.Clamp(g.OwnWinFrames, 0, 60000L);
                    g.OwnWin = -1;
                }
            }
            if (g.OppWin >= 0)
            {
                g.OppWinFrames++;
                Block b = _oppP != null && _oppP.data != null ? _oppP.data.block : null;
                if (b == null || b.sinceBlock >= 0.3f)
                {
                    long[] r = g.B5o.Raw;
                    int o = g.OppWin;
                    r[o + 6] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, g.OppWinStamp), -1, 600000L);
                    r[o + 7] = b == null ? -1
                        : CombatEvidenceCore.Clamp((long)Math.Round(b.sinceBlock * 1000.0), -1, 600000L);
                    r[o + 12] = CombatEvidenceCore.Clamp(g.OppWinFrames, 0, 60000L);
                    g.OppWin = -1;
                }
            }
        }

        // Median ping halved; -1 with no sample.
        static int LHatMs(Game g)
        {
            // Median of the binned pings, halved. Example: pings 40, 60, 80 and 100 give half = 1,
            // so the second sample, 60, is the median and the result is 30.
            if (g.PingN == 0) return -1;
            long half = (g.PingN - 1) / 2;
            long seen = 0;
            for (int i = 0; i <= PING_BIN_CAP; i++)
            {
                seen += g.PingBin[i];
                if (seen > half) return i / 2;
            }
            return 1000;
        }

        /// <summary>
        /// Moves volley stamps into a sliding window. Gmin keeps the smallest non-negative gap
        /// between consecutive volleys. Entries at least the expected cooldown older than the
        /// newest are evicted. Vmax is the largest window count. Example: cooldown 200 with volleys
        /// at 0, 150 and 300 evicts 0 and gives 2.
        /// </summary>
        static void DrainVolleys(Game g, GunState s, int cap)
        {
            long cexp = s.CexpMin;
            for (int done = 0; done < RING_CAP && done < cap && s.RingN > 0; done++)
            {
                int stamp = s.Ring[s.RingHead];
                s.RingHead = (s.RingHead + 1) % RING_CAP;
                s.RingN--;
                if (s.WinN > 0)
                {
                    int last = s.Win[(s.WinHead + s.WinN - 1) % RING_CAP];
                    long gap = SeatEvidenceCore.WrapDiff(stamp, last);
                    if (gap >= 0 && (s.Gmin < 0 || gap < s.Gmin)) s.Gmin = gap;
                }
                // A full window drops its oldest entry before appending.
                if (s.WinN >= RING_CAP)
                {
                    s.WinHead = (s.WinHead + 1) % RING_CAP;
                    s.WinN--;
                }
                s.Win[(s.WinHead + s.WinN) % RING_CAP] = stamp;
                s.WinN++;
                for (int k = 0; k < RING_CAP && s.WinN > 0 && cexp >= 0
                    && SeatEvidenceCore.WrapDiff(stamp, s.Win[s.WinHead]) >= cexp; k++)
                {
                    s.WinHead = (s.WinHead + 1) % RING_CAP;
                    s.WinN--;
                }
                if (s.WinN > s.Vmax) s.Vmax = s.WinN;
            }
        }

        /// <summary>
        /// Own projectiles tally each set steering bit into P3self. An opponent slot takes the mask
        /// only if it still holds the same object, because the slot may have been reused since
        /// queueing.
        /// </summary>
        static void DrainMasks(Game g)
        {
            for (int done = 0; done < TICK_ROWS_CAP; done++)
            {
                int i = g.Mask.PopSlot();
                if (i < 0) return;
                GameObject obj = g.MaskObj[i];
                g.MaskObj[i] = null;
                int slot = (int)g.Mask.V[i * 2];
                bool own = g.Mask.V[i * 2 + 1] != 0;
                if (obj == null)
                {
                    g.Drop[D_MASK_UNSCANNED]++;
                    continue;
                }
                int mask = SteerMask(obj);
                if (own)
                {
                    for (int b = 0; b < MASK_BIT_CAP; b++)
                        if ((mask & 1 << b) != 0) g.P3self[1 + b]++;
                }
                else if (slot >= 0 && slot < ANCHOR_CAP && g.ALive[slot] && g.AObj[slot] == obj)
                {
                    g.AMask[slot] = mask;
                    g.AMaskKnown[slot] = true;
                    if (mask != 0) g.P3n[1]++;
                }
            }
        }

        /// <summary>
        /// Bits for components found anywhere under the object: 1, 2, 4, 8, 16, 32 for any of five
        /// types, 64 and 128.
        /// </summary>
        internal static int SteerMask(GameObject o)
        {
            int m = 0;
            if (o.GetComponentInChildren<Homing>() != null) m |= 1;
            if (o.GetComponentInChildren<BounceEffectRetarget>() != null) m |= 2;
            if (o.GetComponentInChildren<ScreenEdgeBounce>() != null) m |= 4;
            if (o.GetComponentInChildren<RemoteControl>() != null) m |= 8;
            if (o.GetComponentInChildren<DodgeGround>() != null) m |= 16;
            if (o.GetComponentInChildren<TracerTarget>() != null || o.GetComponentInChildren<Zop>() != null
                || o.GetComponentInChildren<BulletPoint>() != null || o.GetComponentInChildren<Cos>() != null
                || o.GetComponentInChildren<MoveTransformGravity>() != null) m |= 32;
            if (o.GetComponentInChildren<RayHitDrill>() != null) m |= 64;
            if (o.GetComponentInChildren<Accelerate>() != null) m |= 128;
            return m;
        }

        // ---- dispatch ---------------------------------------------------------

        internal static void Dispatch(string seat, string other, string attach,
            bool rankedNow)
        {
            // A late call is accepted only while frozen within 120000 ms. The attach key must
            // start with the room name and an underscore. Example: room "abc" accepts "abc_7" but
            // not "abcd_7".
            try
            {
                bool open = _open;
                // Late dispatch after leaving the room (cap 120000 ms), room
                // matched by prefix only.
                bool late = !open && _frozen
                    && SwMs - _frozenAtMs <= 120000L && _room.Length > 0
                    && attach != null
                    && attach.StartsWith(_room + "_", StringComparison.Ordinal);
                if (!open && !late) return;
                // Collection ends here whether or not a record follows.
                _open = false;
                _frozen = false;
                Game g = _g;
                _g = null;
                if (!rankedNow || g == null) return;
                // A game whose collectors were suspended by the probe yields no record.
                if (CombatEvidencePerf.Contaminated)
                {
                    CombatEvidencePerf.Contaminated = false;
                    _note = " no record: the frame-time probe suspended the collectors in this game";
                    return;
                }
                bool fromToken;
                int t0 = GameStateWatcher.SeatEvidenceT0(out fromToken);
                long[][] cost = new long[COST_CAP][];
                for (int i = 0; i < COST_CAP; i++)
                    cost[i] = new[] { _calls[i], _ticks[i], _maxTicks[i], _faults[i] };
                // The oldest waiting capture is dropped to stay within four.
                if (_captures.Count >= CAPTURE_CAP)
                {
                    _captures.RemoveAt(0);
                    _note = " a captured record was dropped before it was persisted: too many waiting";
                }
                _captures.Add(new Capture { G = g, Cost = cost, Producers = Producers,
                    Seat = seat, Other = other, Attach = attach, T0 = t0, FromToken = fromToken });
                _nextCaptureTryMs = 0;
            }
            catch { _note = " no record: the capture failed"; }
        }

        static void DrainNotes()
        {
            // Logs each row's first fault at most once and clears it, then logs the pending note.
            for (int i = 0; i < COST_CAP; i++)
            {
                string note = _faultNote[i];
                if (note != null)
                {
                    _faultNote[i] = null;
                    try { Plugin.Log.LogWarning(TAG + " collector " + i.ToString(CultureInfo.InvariantCulture)
                        + " fault (counted, once per game): " + note); } catch { }
                }
            }
            if (_note != null)
            {
                string n = _note;
                _note = null;
                try { Plugin.Log.LogWarning(TAG + n); } catch { }
            }
        }

        // Section bit -> cost rows that can produce it.
        static readonly int[][] SECTION_ROWS = {
            new[] { K2, K3, H1, P1, T },
            new[] { K2, K3, H1, N3, N4, E1, S1, G1 },
            new[] { K1, K2, K3, H1, D1, N7, N1, T },
            new[] { K2, K3, D1, X1 },
        };
        /// <summary>
        /// Bits for the push, vchg, chain and death sections, in the order of SECTION_ROWS and
        /// SECTION_HOOKS.
        /// </summary>
        static readonly long[] SECTION_BITS = { 0x1, 0x2, 0x4, 0x8 };

        /// Cap bits a game earns: producers, minus voided sections and
        /// sections with a faulted producing row.
        internal static long SectionCaps(long producers, long voided, long[][] cost)
        {
            // Example: producers 0xF and voided 5 with no faults give 0xA. The push bit is then
            // missing, so bits 4 and 8 are cleared and the result is 0x2.
            long c = producers & PRODUCERS & ~voided;
            for (int s = 0; s < SECTION_BITS.Length; s++)
                for (int i = 0; i < SECTION_ROWS[s].Length; i++)
                    if (cost[SECTION_ROWS[s][i]][3] > 0) c &= ~SECTION_BITS[s];
            if ((c & 0x1) == 0) c &= ~NEEDS_PUSH;
            return c;
        }

        // ---- build -----------------------------------------------------------

        /// Fixes every captured block into a fresh record.
        static CombatEvidenceCore.Rec Build(Capture c)
        {
            // Closes every open velocity segment so its last movement reaches the ledger before
            // rows are read.
            Game g = c.G;
            if (g.PointLive) PointEnd(g, ServerNow()); // a shipped point never goes unclosed

            for (int i = 0; i < ANCHOR_CAP; i++)
                if (g.SgOn[i]) { SegClose(g, i); g.SgOn[i] = false; }

            var r = CombatEvidenceCore.Empty();
            // Bit 0x20 is always set. Bit 0x10 is set only when the sightline collector ran with
            // no faults in it or in the tick row.
            long caps = SectionCaps(c.Producers, g.Void, c.Cost) | 0x20;
            if (c.Cost[RX][0] > 0 && c.Cost[RX][3] == 0 && c.Cost[T][3] == 0) caps |= 0x10;
            r["schema"] = 1L; r["consts"] = 1L; r["caps"] = caps;
            r["t0"] = (long)c.T0; r["t0_src"] = c.FromToken ? "m" : "o";
            r["frame_p50_us"] = CombatEvidenceCore.Clamp(g.Frames.Median(), 0, 1_000_000L);
            var cost = new List<long[]>(13);
            for (int i = 0; i < 13; i++) cost.Add(CostRow(c.Cost[i]));
            r["cost"] = cost;
            r["l_hat"] = (long)LHatMs(g);
            var tbRows = g.Tb.Rows();
            r["tb_tot"] = CombatEvidenceCore.TbTot(tbRows, g.BaseChanges, g.Points);
            r["tb"] = tbRows;
            // Delivery histograms are written independent of caps.
            r["a1s"] = g.A1s.HistClamped(); r["a1p"] = g.A1p.HistClamped();
            r["a1m"] = g.A1m.HistClamped(); r["a1n"] = g.A1n.HistClamped();
            r["a1sum"] = new List<long[]> { g.A1s.Summary(), g.A1p.Summary(),
                g.A1m.Summary(), g.A1n.Summary() };
            r["rx_s"] = g.RxS.Rows(); r["rx_o"] = g.RxO.Rows();
            r["gun_s"] = g.GunS.Rows(); r["gun_o"] = g.GunO.Rows();
            r["tot_s"] = g.Own.Acct.TotRow(); r["tot_o"] = g.Opp.Acct.TotRow();
            r["ivl_s"] = g.IvlS.Rows(); r["ivl_o"] = g.IvlO.Rows();
            r["cx_s"] = g.Own.Acct.CxRows(); r["cx_o"] = g.Opp.Acct.CxRows();
            r["sh_s"] = g.Own.Acct.Groups(); r["sh_o"] = g.Opp.Acct.Groups();
            r["p3n"] = Clamped("p3n", g.P3n); r["p3dp0"] = Hist(g.P3dp0);
            r["p3an0"] = Hist(g.P3an0); r["p3dp1"] = Hist(g.P3dp1); r["p3an1"] = Hist(g.P3an1);
            r["p3hm"] = Hist(g.P3hm); r["p3self"] = Clamped("p3self", g.P3self);
            r["p3top"] = Rows(g.Top, g.TopN, 8); r["p3tb"] = g.P3tb.Rows();
            r["p3ht"] = Rows(g.Ht, g.HtN, 4);
            r["b5_tot"] = Clamped("b5_tot", g.B5tot);
            r["b5_s"] = g.B5s.Rows(); r["b5_o"] = g.B5o.Rows();
            r["b5_h"] = g.B5h.Rows(); r["b5_c"] = g.B5c.Rows(); r["b5_r"] = g.B5r.Rows();
            var om = r.Omit;
            om[CombatEvidenceCore.OmitPos("rx_s")] = g.RxS.Omitted;
            om[CombatEvidenceCore.OmitPos("rx_o")] = g.RxO.Omitted;
            om[CombatEvidenceCore.OmitPos("gun_s")] = g.GunS.Omitted;
            om[CombatEvidenceCore.OmitPos("gun_o")] = g.GunO.Omitted;
            om[CombatEvidenceCore.OmitPos("ivl_s")] = g.IvlS.Omitted;
            om[CombatEvidenceCore.OmitPos("ivl_o")] = g.IvlO.Omitted;
            om[CombatEvidenceCore.OmitPos("tb")] = g.Tb.Omitted;
            om[CombatEvidenceCore.OmitPos("cx_s")] = g.Own.Acct.CxOmitted;
            om[CombatEvidenceCore.OmitPos("cx_o")] = g.Opp.Acct.CxOmitted;
            om[CombatEvidenceCore.OmitPos("sh_s")] = g.Own.Acct.GroupsOmitted;
            om[CombatEvidenceCore.OmitPos("sh_o")] = g.Opp.Acct.GroupsOmitted;
            // Counts of entries seen but not kept: top entries beyond the kept ones, and homing
            // anchors beyond the kept table.
            om[CombatEvidenceCore.OmitPos("p3top")] = g.P3topSeen - g.TopN;
            om[CombatEvidenceCore.OmitPos("p3tb")] = g.P3tb.Omitted;
            om[CombatEvidenceCore.OmitPos("p3ht")] = Math.Max(0, CountDistinctHoming(g) - g.HtN);
            om[CombatEvidenceCore.OmitPos("b5_s")] = g.B5s.Omitted;
            om[CombatEvidenceCore.OmitPos("b5_o")] = g.B5o.Omitted;
            om[CombatEvidenceCore.OmitPos("b5_h")] = g.B5h.Omitted;
            om[CombatEvidenceCore.OmitPos("b5_c")] = g.B5c.Omitted;
            om[CombatEvidenceCore.OmitPos("b5_r")] = g.B5r.Omitted;
            // Section-ledger totals: entries ever produced per published section.
            long[] rt = new long[8];
            Section(r, rt, caps, (1L << 0), "push_s", g.PushS, 0);
            Section(r, rt, caps, (1L << 0), "push_o", g.PushO, 1);
            Section(r, rt, caps, (1L << 1), "vchg", g.Vchg, 2);
            Section(r, rt, caps, (1L << 1), "bsel", g.Bsel, 3);
            Section(r, rt, caps, (1L << 2), "ch_s", g.ChS, 4);
            Section(r, rt, caps, (1L << 2), "ch_o", g.ChO, 5);
            Section(r, rt, caps, (1L << 3), "bd_s", g.BdS, 6);
            Section(r, rt, caps, (1L << 3), "bd_o", g.BdO, 7);
            r["r_tot"] = rt;
            var a1 = new CombatEvidenceCore.A1Part();
            // Drop counters and totals are clamped to 0..9,999,999, and cost rows 13..20 go into
            // this part.
            for (int i = 0; i < a1.Drop.Length; i++) a1.Drop[i] = CombatEvidenceCore.Clamp(g.Drop[i], 0, 9_999_999L);
            a1.Tot[0] = CombatEvidenceCore.Clamp(g.A1Tot[0], 0, 9_999_999L);
            a1.Tot[1] = CombatEvidenceCore.Clamp(g.RxS.Total, 0, 9_999_999L);
            a1.Tot[2] = CombatEvidenceCore.Clamp(g.RxO.Total, 0, 9_999_999L);
            a1.Tot[3] = CombatEvidenceCore.Clamp(g.A1Tot[3], 0, 9_999_999L);
            for (int i = 13; i < COST_CAP; i++) a1.Cost.Add(CostRow(c.Cost[i]));
            r.A1 = a1;
            // Clamping to the layout runs last, after every field is in place.
            CombatEvidenceCore.ClampToLayout(r);
            return r;
        }

        /// <summary>
        /// Clamps calls and faults to 0..99,999,999, the summed µs to the int range and the max µs
        /// to 0..99,999,999.
        /// </summary>
        static long[] CostRow(long[] c) => new[]
        {
            CombatEvidenceCore.Clamp(c[0], 0, 99_999_999L),
            CombatEvidenceCore.Clamp(Us(c[1]), 0, 2_147_483_647L),
            CombatEvidenceCore.Clamp(Us(c[2]), 0, 99_999_999L),
            CombatEvidenceCore.Clamp(c[3], 0, 99_999_999L),
        };

        // Section gauge: total = min(entries ever produced, 9999), omitted =
        // max(0, total - entries on the wire). A section dark by cap has
        // omitted=0 total=0; its reason is read from caps.
        static void Section(CombatEvidenceCore.Rec r, long[] rt, long caps, long bit,
            string key, CombatEvidenceCore.FixedRows rows, int ix)
        {
            // Example: total 12000 with 500 rows kept gives total 9999 and omitted 9499.
            if ((caps & bit) == 0L)
            {
                r[key] = new List<long[]>(); r.Omit[CombatEvidenceCore.OmitPos(key)] = 0; rt[ix] = 0;
                return;
            }
            r[key] = rows.Rows();
            long t = Math.Min(rows.Total, 9_999L);
            long om = Math.Max(0L, t - rows.Count);
            r.Omit[CombatEvidenceCore.OmitPos(key)] = om;
            rt[ix] = t;
        }

        /// <summary>
        /// Counts live anchors with a recorded homing ratio, never less than the kept table size.
        /// </summary>
        static long CountDistinctHoming(Game g)
        {
            long n = 0;
            for (int i = 0; i < ANCHOR_CAP; i++)
                if (g.ALive[i] && g.AHomMax[i] >= 0) n++;
            return Math.Max(n, g.HtN);
        }

        /// <summary>
        /// Copies the histogram with each bin clamped to 0..99,999.
        /// </summary>
        static long[] Hist(long[] h)
        {
            var o = new long[h.Length];
            for (int i = 0; i < h.Length; i++) o[i] = CombatEvidenceCore.Clamp(h[i], 0, 99_999L);
            return o;
        }

        /// <summary>
        /// Clamps each entry to the wire range defined for that key.
        /// </summary>
        static long[] Clamped(string key, long[] v)
        {
            int t = CombatEvidenceCore.Ix(key);
            var o = new long[v.Length];
            for (int i = 0; i < v.Length; i++)
                o[i] = CombatEvidenceCore.Clamp(v[i], CombatEvidenceWire.LO[t][i], CombatEvidenceWire.HI[t][i]);
            return o;
        }

        /// <summary>
        /// Splits a flat array into n rows of width w.
        /// </summary>
        static List<long[]> Rows(long[] a, int n, int w)
        {
            var o = new List<long[]>(n);
            for (int i = 0; i < n; i++) o.Add(CombatEvidenceCore.Slice(a, i * w, w));
            return o;
        }

        // ---- capture, persist, bind -----------------------------------------

        static void BuildCaptures(bool quitting)
        {
            // Outside quit, attempts wait for the retry time and for seat identity, and start
            // hashing if it is not ready. On quit, identity is completed first.
            if (_captures.Count == 0) return;
            if (!quitting && SwMs < _nextCaptureTryMs) return;
            bool ready = false;
            try { ready = SeatEvidence.IdentityReady; } catch { }
            if (!ready)
            {
                if (quitting) { try { SeatEvidence.CompleteIdentityNow(); } catch { } }
                else { try { SeatEvidence.StartHashing(); } catch { } return; }
            }
            // The index advances only through removals or the break. A capture is built, checked
            // and signed once, its envelope cached and its Game released, so a retry only resends
            // the envelope.
            for (int i = 0; i < _captures.Count;)
            {
                Capture c = _captures[i];
                try
                {
                    string hash = c.Env == null ? SeatEvidence.StableOf(c.Attach) : null;
                    if (c.Env == null)
                    {
                        // A missing game key, or a seat id that fails the check, drops the
                        // capture.
                        if (hash == null || !SeatEvidenceCore.IsSteamId(c.Seat)
                            || !SeatEvidenceCore.IsSteamId(c.Other))
                        { _captures.RemoveAt(i);
                            Plugin.Log.LogWarning(TAG + " no record: game key or seat ids outside the contract"); continue; }
                        CombatEvidenceCore.Rec r = Build(c);
                        string bad = CombatEvidenceCore.Check(r);
                        if (bad != null)
                        { _captures.RemoveAt(i);
                            Plugin.Log.LogWarning(TAG + " no record: field outside the layout: " + bad); continue; }
                        // The text is fitted to the record byte budget before signing, so the
                        // signature covers the exact text sent.
                        string text = CombatEvidenceCore.Budget(r, CombatEvidenceCore.RECORD_MAX_BYTES);
                        string sig = ApiClient.SeatEvidenceSig(
                            CombatEvidenceCore.Canonical(c.Seat, c.Other, hash, c.Attach, text));
                        string env = CombatEvidenceCore.Envelope(c.Seat, c.Other, hash, c.Attach, text, sig);
                        if (env == null)
                        { _captures.RemoveAt(i);
                            Plugin.Log.LogWarning(TAG + " no record: the envelope is outside the contract"); continue; }
                        c.Text = text; c.Env = env;
                        c.G = null;
                    }
                    // On quit the envelope is spooled for the next launch instead of queued.
                    bool ok = quitting ? SeatEvidence.SpoolClosing("x", c.Env)
                        : SeatEvidence.EnqueueCombat(c.Env);
                    if (!ok)
                    {
                        // Persisting failed: retry in 5000 ms and stop, keeping this capture and
                        // all later ones in order.
                        _nextCaptureTryMs = SwMs + 5000;
                        if (!_captureFailLogged) { _captureFailLogged = true;
                            Plugin.Log.LogWarning(TAG + " record not persisted yet (the queue file was not replaced): kept and tried again"); }
                        break;
                    }
                    _captures.RemoveAt(i);
                    _captureFailLogged = false;
                    Plugin.Log.LogInfo(TAG + (quitting ? " record kept for the next launch: " : " record queued: ")
                        + c.Text.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
                }
                catch (Exception e)
                {
                    // Any exception drops only this capture and logs its type.
                    _captures.RemoveAt(i);
                    try { Plugin.Log.LogWarning(TAG + " no record: " + e.GetType().Name); } catch { }
                }
            }
        }

        /// <summary>
        /// Logs pending notes, then spools every waiting capture.
        /// </summary>
        internal static void FlushOnQuit()
        {
            try { DrainNotes(); BuildCaptures(true); } catch { }
        }

        // ---- boot line + census ----------------------------------------------

        // {patch type, target type, method, parts}; parts are p (prefix),
        // o (postfix), f (finalizer). The boot line reports which are attached.
        internal static readonly string[][] HOOKS = {
            new[] { "CombatEvidence_AttackPatch", "Gun", "Attack", "po" },
            new[] { "CombatEvidence_InitAmmoPatch", "ProjectileInit", "RPCA_Init", "pf" },
            new[] { "CombatEvidence_InitNoAmmoPatch", "ProjectileInit", "RPCA_Init_noAmmoUse", "p" },
            new[] { "CombatEvidence_InitSeparatePatch", "ProjectileInit", "RPCA_Init_SeparateGun", "p" },
            new[] { "CombatEvidence_ReloadPatch", "GunAmmo", "ReloadAmmo", "p" },
            new[] { "CombatEvidence_HitPatch", "ProjectileHit", "RPCA_DoHit", "pf" },
            new[] { "CombatEvidence_ContactPatch", "ProjectileHit", "Hit", "p" },
            new[] { "CombatEvidence_BlockPatch", "Block", "RPCA_DoBlock", "f" },
            new[] { "CombatEvidence_TryBlockPatch", "Block", "TryBlock", "po" },
            new[] { "CombatEvidence_DealtPatch", "CharacterStatModifiers", "DealtDamage", "o" },
            new[] { "CombatEvidence_TargetBouncePatch", "BounceEffectRetarget", "SetNewVel", "p" },
            new[] { "CombatEvidence_EdgeBouncePatch", "ScreenEdgeBounce", "DoHit", "pf" },
            new[] { "CombatEvidence_SyncPatch", "SyncProjectile", "OnPhotonSerializeView", "o" },
            new[] { "CombatEvidence_ForcePatch", "HealthHandler", "RPCA_SendTakeForce", "pf" },
            new[] { "CombatEvidence_DamagePatch", "HealthHandler", "RPCA_SendTakeDamage", "pf" },
            new[] { "CombatEvidence_DiePatch", "HealthHandler", "RPCA_Die", "p" },
            new[] { "CombatEvidence_DiePhoenixPatch", "HealthHandler", "RPCA_Die_Phoenix", "p" },
            new[] { "CombatEvidence_FindTargetPatch", "BounceEffectRetarget", "FindTarget", "o" },
            new[] { "CombatEvidence_MovePatch", "MoveTransform", "Update", "pf" },
        };
        /// <summary>
        /// An empty parts string is satisfied by any prefix, postfix or finalizer from that patch
        /// type.
        /// </summary>
        internal static readonly string[][] FRAME_HOOKS =
        {
            new[] { "HitEvidence_ExecuteRpcPatch", "PhotonNetwork", "ExecuteRpc", "" },
            new[] { "SeatEvidence_RpcSendPatch", "PhotonNetwork", "RPC", "" },
        };
        // Section bit -> HOOKS indices it needs.
        static readonly int[][] SECTION_HOOKS = {
            new[] { 1, 2, 3, 5, 13 },
            new[] { 1, 2, 3, 5, 10, 11, 17, 18 },
            new[] { 1, 2, 3, 5, 6, 14 },
            new[] { 1, 2, 3, 5, 14, 15, 16 },
        };

        /// <summary>
        /// Builds keys of the form "patch type|Type.Method|part" from every Harmony patch.
        /// Producers is recomputed from that census. The line is logged as an error when any hook
        /// or frame hook is missing, and Producers becomes 0 on failure.
        /// </summary>
        internal static void BootLine()
        {
            try
            {
                var have = new HashSet<string>();
                foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                {
                    if (m == null || m.DeclaringType == null) continue;
                    Patches info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    string target = m.DeclaringType.Name + "." + m.Name;
                    foreach (Patch p in info.Prefixes) Note(have, p, target, "p");
                    foreach (Patch p in info.Postfixes) Note(have, p, target, "o");
                    foreach (Patch p in info.Finalizers) Note(have, p, target, "f");
                }
                Producers = Census(have, HOOKS, FRAME_HOOKS);
                var attached = new List<string>();
                var missing = new List<string>();
                for (int i = 0; i < HOOKS.Length; i++)
                    (Attached(have, HOOKS[i]) ? attached : missing).Add(HOOKS[i][1] + "." + HOOKS[i][2]);
                int live = 0;
                for (int i = 0; i < FRAME_HOOKS.Length; i++) if (Attached(have, FRAME_HOOKS[i])) live++;
                string line = TAG + " combat evidence patches attached "
                    + attached.Count.ToString(CultureInfo.InvariantCulture) + "/" + HOOKS.Length + ": "
                    + string.Join(", ", attached.ToArray()) + "; frame "
                    + live.ToString(CultureInfo.InvariantCulture) + "/" + FRAME_HOOKS.Length
                    + "; producers " + ProducerNames(Producers);
                if (missing.Count == 0 && live == FRAME_HOOKS.Length) Plugin.Log.LogInfo(line);
                else Plugin.Log.LogError(line + "; NOT attached: " + string.Join(", ", missing.ToArray()));
            }
            catch (Exception e)
            {
                Producers = 0;
                try { Plugin.Log.LogWarning(TAG + " boot line failed: " + e.GetType().Name); } catch { }
            }
        }

        /// <summary>
        /// Skips patches whose method or declaring type cannot be read.
        /// </summary>
        static void Note(HashSet<string> have, Patch p, string target, string part)
        {
            if (p == null || p.PatchMethod == null || p.PatchMethod.DeclaringType == null) return;
            have.Add(p.PatchMethod.DeclaringType.Name + "|" + target + "|" + part);
        }

        /// <summary>
        /// Each listed part letter must be present. Example: "pf" needs both the prefix and the
        /// finalizer key.
        /// </summary>
        static bool Attached(HashSet<string> have, string[] h)
        {
            string target = h[1] + "." + h[2];
            if (h[3].Length == 0)
                return have.Contains(h[0] + "|" + target + "|p")
                    || have.Contains(h[0] + "|" + target + "|o")
                    || have.Contains(h[0] + "|" + target + "|f");
            for (int i = 0; i < h[3].Length; i++)
                if (!have.Contains(h[0] + "|" + target + "|" + h[3][i])) return false;
            return true;
        }

        /// One shared census for the boot line and SectionCaps. A frame hook
        /// missing voids every section.
        internal static long Census(HashSet<string> have, string[][] hooks, string[][] frameHooks)
        {
            // A section bit is set only when every hook it lists in SECTION_HOOKS is attached.
            for (int i = 0; i < frameHooks.Length; i++) if (!Attached(have, frameHooks[i])) return 0;
            long c = 0;
            for (int s = 0; s < SECTION_HOOKS.Length; s++)
            {
                bool ok = true;
                for (int i = 0; i < SECTION_HOOKS[s].Length; i++)
                    if (!Attached(have, hooks[SECTION_HOOKS[s][i]])) ok = false;
                if (ok) c |= SECTION_BITS[s];
            }
            return c;
        }

        /// <summary>
        /// Names set bits in section order, or "none" for 0.
        /// </summary>
        static string ProducerNames(long caps)
        {
            if (caps == 0) return "none";
            var names = new List<string>();
            if ((caps & (1L << 0)) != 0) names.Add("push");
            if ((caps & (1L << 1)) != 0) names.Add("vchg");
            if ((caps & (1L << 2)) != 0) names.Add("chain");
            if ((caps & (1L << 3)) != 0) names.Add("death");
            return string.Join(" ", names.ToArray());
        }

        // ---- live state -------------------------------------------------------

        sealed class GunState
        {
            /// <summary>
            /// One account per seat, created with the seat flag. Shots, cycles, regen and totals go
            /// into it.
            /// </summary>
            internal readonly CombatEvidenceCore.GunAccount Acct;
            internal Gun G;
            internal GunAmmo A;
            /// <summary>
            /// int.MinValue means no baseline, so the next Reconcile only records one.
            /// </summary>
            internal int LastAmmo = int.MinValue, LastMax;
            internal long LastEvtStamp, LastEvtSw;
            internal double LastEvtGame;
            internal bool HasEvt;
            internal bool RlOpen;
            internal float RlCounter;
            /// <summary>
            /// Reload timer opened in InitExit and closed in ReloadBody, in three clocks.
            /// </summary>
            internal int RlStamp;
            internal long RlSw;
            // current attack call window
            internal bool InAttack, AttackFirstSeen;
            internal int AttackEmits, SavedEmits;
            internal bool FirstPending;
            internal long Rep;
            internal long Since, Fl;
            internal long SavedSince, SavedFl;
            internal bool MsgPending;
            internal int MsgStamp;
            internal long Gmin = -1, CexpMin = -1;
            internal long Vmax, Vexp;
            internal long Refreshes;
            internal bool HasVolley;
            internal int LastVolley;
            /// <summary>
            /// Ring is the pending volley stamps. Win is the sliding window DrainVolleys keeps per
            /// point.
            /// </summary>
            internal readonly int[] Ring = new int[RING_CAP];
            internal int RingHead, RingN;
            internal readonly int[] Win = new int[RING_CAP];
            internal int WinHead, WinN;
            // stat block
            internal readonly long[] Stat = new long[STAT_CAP];
            internal readonly long[] StatNew = new long[STAT_CAP];
            internal bool HasStat;
            internal GunState(bool own) { Acct = new CombatEvidenceCore.GunAccount(own); }
        }

        /// <summary>
        /// Also the capacity of the mask, aim and residual rings and of each volley ring.
        /// </summary>
        internal const int RING_CAP = 128;
        internal const int TOP_CAP = 32;
        internal const int HT_CAP = 16;

        sealed class Game
        {
            /// <summary>
            /// Seen counts against kept counts in the top and homing tables. Build reports the
            /// difference as omitted.
            /// </summary>
            internal long P3topSeen, P3htSeen;
            internal int TopN, HtN;
            internal CombatEvidenceCore.PointClock Pc;
            /// <summary>
            /// Pc points at PcStore during a point and is null between points.
            /// </summary>
            internal readonly CombatEvidenceCore.PointClock PcStore = new CombatEvidenceCore.PointClock();
            internal bool PointLive;
            // ---- per-point / per-game masters
            internal long BaseChanges, Points;
            internal readonly long[] TbRow = new long[12];
            internal readonly long[] Drop = new long[CombatEvidenceCore.DROP_FIELDS.Length];
            internal readonly long[] A1Tot = new long[CombatEvidenceCore.A1TOT_FIELDS.Length];
            /// <summary>
            /// Void bits, set by unkeyed events, remove sections in SectionCaps.
            /// </summary>
            internal long Void;
            // ---- room-wide
            internal readonly CombatEvidenceCore.FrameHist Frames = new CombatEvidenceCore.FrameHist();
            internal readonly int[] PingBin = new int[PING_BIN_CAP + 1];
            internal int PingN;
            internal long NextPingMs;
            // ---- per-point rows
            internal readonly CombatEvidenceCore.FixedRows GunS = new CombatEvidenceCore.FixedRows("gun_s");
            internal readonly CombatEvidenceCore.FixedRows GunO = new CombatEvidenceCore.FixedRows("gun_o");
            internal readonly CombatEvidenceCore.FixedRows IvlS = new CombatEvidenceCore.FixedRows("ivl_s");
            internal readonly CombatEvidenceCore.FixedRows IvlO = new CombatEvidenceCore.FixedRows("ivl_o");
            internal readonly CombatEvidenceCore.FixedRows Tb = new CombatEvidenceCore.FixedRows("tb");
            // ---- section ledgers
            internal readonly CombatEvidenceCore.FixedRows PushS = new CombatEvidenceCore.FixedRows("push_s");
            internal readonly CombatEvidenceCore.FixedRows PushO = new CombatEvidenceCore.FixedRows("push_o");
            internal readonly CombatEvidenceCore.FixedRows Vchg = new CombatEvidenceCore.FixedRows("vchg");
            internal readonly CombatEvidenceCore.FixedRows Bsel = new CombatEvidenceCore.FixedRows("bsel");
            internal readonly CombatEvidenceCore.FixedRows ChS = new CombatEvidenceCore.FixedRows("ch_s");
            internal readonly CombatEvidenceCore.FixedRows ChO = new CombatEvidenceCore.FixedRows("ch_o");
            internal readonly CombatEvidenceCore.FixedRows BdS = new CombatEvidenceCore.FixedRows("bd_s");
            internal readonly CombatEvidenceCore.FixedRows BdO = new CombatEvidenceCore.FixedRows("bd_o");
            internal readonly CombatEvidenceCore.FixedRows RxS = new CombatEvidenceCore.FixedRows("rx_s");
            internal readonly CombatEvidenceCore.FixedRows RxO = new CombatEvidenceCore.FixedRows("rx_o");
            // ---- aim delivery
            internal readonly CombatEvidenceCore.AimSet A1s = new CombatEvidenceCore.AimSet();
            internal readonly CombatEvidenceCore.AimSet A1p = new CombatEvidenceCore.AimSet();
            internal readonly CombatEvidenceCore.AimSet A1m = new CombatEvidenceCore.AimSet();
            internal readonly CombatEvidenceCore.AimSet A1n = new CombatEvidenceCore.AimSet();
            internal float LastBase = -1;
            // ---- per-gun
            internal readonly CombatEvidence.GunState Own = new CombatEvidence.GunState(true);
            internal readonly CombatEvidence.GunState Opp = new CombatEvidence.GunState(false);
            // ---- attribution-lite: live anchors and the owner ledgers ----
            internal readonly long[] P3n = new long[7];
            internal readonly long[] P3self = new long[10];
            internal readonly long[] B5tot = new long[8];
            internal readonly long[] P3dp0 = new long[14];
            internal readonly long[] P3an0 = new long[14];
            internal readonly long[] P3dp1 = new long[14];
            internal readonly long[] P3an1 = new long[14];
            internal readonly long[] P3hm = new long[10];
            internal readonly long[] Top = new long[TOP_CAP * 8];
            internal readonly long[] Ht = new long[HT_CAP * 4];
            internal readonly long[] TopEntry = new long[8];
            internal readonly long[] HtEntry = new long[4];
            /// <summary>
            /// Maps opponent projectile view ids to anchor slots, sized to ANCHOR_CAP.
            /// </summary>
            internal readonly SeatEvidenceCore.CappedMap<int, int> Slot = new SeatEvidenceCore.CappedMap<int, int>(ANCHOR_CAP);
            internal readonly int[] APid = new int[ANCHOR_CAP];
            internal readonly int[] ASInit = new int[ANCHOR_CAP];
            internal readonly int[] AAge = new int[ANCHOR_CAP];
            internal readonly int[] ALastHit = new int[ANCHOR_CAP];
            internal readonly int[] AMask = new int[ANCHOR_CAP];
            internal readonly int[] AMsgCord = new int[ANCHOR_CAP];
            internal readonly int[] ACord = new int[ANCHOR_CAP];
            internal readonly int[] OwnDec = new int[ANCHOR_CAP];
            internal readonly int[] AHomN = new int[ANCHOR_CAP];
            internal readonly bool[] ALive = new bool[ANCHOR_CAP];
            internal readonly bool[] OwnDecOn = new bool[ANCHOR_CAP];
            internal readonly bool[] AEdge = new bool[ANCHOR_CAP];
            internal readonly bool[] AHasHit = new bool[ANCHOR_CAP];
            internal readonly bool[] AHomChecked = new bool[ANCHOR_CAP];
            internal readonly bool[] AHasPack = new bool[ANCHOR_CAP];
            internal readonly float[] AHomForce = new float[ANCHOR_CAP], AHomAmount = new float[ANCHOR_CAP];
            internal readonly float[] APvx = new float[ANCHOR_CAP], APvy = new float[ANCHOR_CAP];
            internal readonly long[] AHomMax = new long[ANCHOR_CAP];
            internal readonly GameObject[] AObj = new GameObject[ANCHOR_CAP];
            /// <summary>
            /// Own projectile data keyed by view id &amp; 255. OwnPid holds the id currently owning
            /// each index.
            /// </summary>
            internal readonly int[] OwnPid = new int[ANCHOR_CAP];
            internal readonly int[] OwnSInit = new int[ANCHOR_CAP];
            internal readonly int[] OwnCord = new int[ANCHOR_CAP];
            internal readonly bool[] AMaskKnown = new bool[ANCHOR_CAP];
            internal int ANext;
            // bounce target selection, five values per own projectile
            internal readonly bool[] BsOn = new bool[ANCHOR_CAP];
            internal readonly int[] BsPid = new int[ANCHOR_CAP];
            /// <summary>
            /// Five values per index, written by FindTargetBody and read by TargetBounceBody.
            /// </summary>
            internal readonly long[] Bs = new long[ANCHOR_CAP * 5];
            // hit chains in flight
            internal bool ScOn;
            internal int ScPid, ScSInit, ScCord;
            internal bool ScPush, ScDmg;
            internal int ScChRow = -1;
            internal bool VcOn;
            internal int VcPid, VcSInit, VcCord;
            internal int VcFrame;
            internal bool VcPush, VcDmg;
            internal int VcChRow = -1;
            // ---- velocity segments
            internal readonly bool[] SgOn = new bool[ANCHOR_CAP];
            internal readonly int[] SgPid = new int[ANCHOR_CAP];
            internal readonly int[] SgStamp = new int[ANCHOR_CAP];
            internal readonly long[] SgCause = new long[ANCHOR_CAP];
            internal readonly float[] SgOx = new float[ANCHOR_CAP], SgOy = new float[ANCHOR_CAP];
            internal readonly float[] SgLx = new float[ANCHOR_CAP], SgLy = new float[ANCHOR_CAP];
            internal readonly float[] SgPx = new float[ANCHOR_CAP], SgPy = new float[ANCHOR_CAP];
            internal readonly bool[] SgSteer = new bool[ANCHOR_CAP];
            internal bool HvOn; internal float HvX, HvY;
            internal int HvPid, HvSInit, HvStamp, HvView;
            internal bool EvOn; internal float EvX, EvY; internal int EvPid, EvSInit, EvStamp;
            /// <summary>
            /// Frame number and server time cached by FrameNow. -1 forces the first read.
            /// </summary>
            internal int NowFrame = -1, NowAt;
            internal readonly int[] WKind = new int[WAIT_CAP];
            internal readonly int[] WRow = new int[WAIT_CAP];
            internal readonly int[] WFrame = new int[WAIT_CAP];
            internal readonly int[] WPlayer = new int[WAIT_CAP];
            internal readonly CombatEvidenceCore.FixedRows[] WList = new CombatEvidenceCore.FixedRows[WAIT_CAP];
            internal int WHead, WN;
            internal int DmgRow = -1;
            internal float DmgHpBefore;
            internal bool DmgOn;
            // recent-hit rings {pid, seg, cord, stamp} and recent-force rings
            // {pid, seg, cord, snd, stamp}.
            internal readonly int[] RhOwn = new int[RECENT_CAP * 4];
            internal readonly int[] RhOpp = new int[RECENT_CAP * 4];
            internal readonly int[] RfOwn = new int[RECENT_CAP * 5];
            internal readonly int[] RfOpp = new int[RECENT_CAP * 5];
            internal int RhOwnN, RhOwnHead, RhOppN, RhOppHead;
            internal int RfOwnN, RfOwnHead, RfOppN, RfOppHead;
            internal int LastSrcOwn, LastSrcOpp;
            internal int DeathOrdOwn, DeathOrdOpp;
            // ---- validation tier ----
            internal readonly CombatEvidence.Ring Mask = new CombatEvidence.Ring(RING_CAP, 2);
            internal readonly GameObject[] MaskObj = new GameObject[RING_CAP];
            internal readonly CombatEvidence.Ring Aim = new CombatEvidence.Ring(RING_CAP, 7);
            internal readonly CombatEvidence.Ring Res = new CombatEvidence.Ring(RING_CAP, 21);
            internal readonly long[] ResOut = new long[3];
            internal readonly CombatEvidence.Ring Pack = new CombatEvidence.Ring(ANCHOR_CAP, 4);
            internal readonly SyncProjectile[] PackObj = new SyncProjectile[ANCHOR_CAP];
            // ---- attribution-lite ledgers ----
            internal readonly CombatEvidenceCore.FixedRows B5s = new CombatEvidenceCore.FixedRows("b5_s");
            internal readonly CombatEvidenceCore.FixedRows B5o = new CombatEvidenceCore.FixedRows("b5_o");
            internal readonly CombatEvidenceCore.FixedRows B5h = new CombatEvidenceCore.FixedRows("b5_h");
            internal readonly CombatEvidenceCore.FixedRows B5c = new CombatEvidenceCore.FixedRows("b5_c");
            internal readonly CombatEvidenceCore.FixedRows B5r = new CombatEvidenceCore.FixedRows("b5_r");
            internal readonly CombatEvidenceCore.FixedRows P3tb = new CombatEvidenceCore.FixedRows("p3tb");
            internal int OwnWin = -1, OppWin = -1;
            internal int OwnWinStamp, OppWinStamp;
            internal int OwnWinFrames, OppWinFrames;
            internal long OwnWinSw;
            internal bool OwnPressPending, OwnOpened, OwnPressKeyed, OwnPressDone;
            internal int OwnPressStamp, OwnPressRow = -1;
            internal long OwnPressGap, OwnPressCd;
            internal bool HasOwnTb, HasOppTb;
            internal int LastOwnTb, LastOppTb, OwnOrdTb = int.MinValue, OppOrdTb = int.MinValue;
            internal int OwnOrd, OppOrd;
            internal bool HasOPred;
            internal int OPred;
            internal readonly int[] PosT = new int[POS_CAP];
            internal readonly float[] PosX = new float[POS_CAP];
            internal readonly float[] PosY = new float[POS_CAP];
            internal int PosHead, PosN;
            internal readonly RaycastHit2D[] Ray = new RaycastHit2D[RAY_CAP];
            internal long RxNextMs;
            internal bool RxRun;
            internal long RxOnsetSw;
            internal int RxOnset;
            /// <summary>
            /// Open sightline rows per seat. RxVis tracks whether the players could see each other
            /// at the last sample.
            /// </summary>
            internal int RxRowS = -1, RxRowO = -1;
            internal bool RxVis = true;
        }

        /// <summary>
        /// Fixed-capacity FIFO over a flat double array. Push returns -1 when full instead of
        /// overwriting. Row methods return an offset into V and Slot methods return an index.
        /// </summary>
        sealed class Ring
        {
            internal readonly int Cap, Width;
            internal readonly double[] V;
            internal int Head, N;
            internal Ring(int cap, int width) { Cap = cap; Width = width; V = new double[cap * width]; }
            internal int PushRow() { if (N >= Cap) return -1; int o = ((Head + N) % Cap) * Width; N++; return o; }
            internal int PushSlot() { if (N >= Cap) return -1; int i = (Head + N) % Cap; N++; return i; }
            internal int PopRow() { if (N == 0) return -1; int o = Head * Width; Head = (Head + 1) % Cap; N--; return o; }
            internal int PopSlot() { if (N == 0) return -1; int i = Head; Head = (Head + 1) % Cap; N--; return i; }
        }

        /// <summary>
        /// One finished game awaiting persistence. After the first successful build, Text and Env
        /// are set and G is cleared.
        /// </summary>
        sealed class Capture
        {
            internal Game G;
            internal long[][] Cost;
            internal long Producers;
            internal string Seat;
            internal string Other;
            internal string Attach;
            internal string Text;
            internal string Env;
            internal int T0;
            internal bool FromToken;
        }

        // ---------------- aim: seat fights, validation only ------------------

        static void DrainAim(Game g)
        {
            // The half-ping estimate is refreshed at most every 5000 ms. With no ping sample it
            // counts as 0.
            long sw = SwMs;
            if (sw - _lHatAtMs > 5000 || _lHatCache < 0)
            {
                _lHatCache = LHatMs(g);
                _lHatAtMs = sw;
            }
            int lHat = _lHatCache < 0 ? 0 : _lHatCache;
            for (int done = 0; done < TICK_ROWS_CAP; done++)
            {
                int o = g.Aim.PopRow();
                if (o < 0) return;
                double[] v = g.Aim.V;
                int kind = (int)v[o];
                int stamp = (int)v[o + 1];
                double px = v[o + 2], py = v[o + 3];
                double fx = v[o + 4], fy = v[o + 5];
                // Own shots, kind 0 for an init and 1 for a press, are measured against the
                // opponent's current position, with the sightline flag from the shot point.
                if (kind == 0 || kind == 1)
                {
                    Vector2 them;
                    if (PosOf(_oppP, out them))
                    {
                        bool seen = Sight(g, new Vector2((float)px, (float)py), _oppP);
                        long err = SignedMrad(fx, fy, them.x - px, them.y - py);
                        if (kind == 0) g.A1s.Add(err, !seen);
                        else g.A1p.Add(err, !seen);
                    }
                }
                else if (g.PosN != 0 && _ownP != null)
                {
                    // Opponent shots are measured against the nearest own position to stamp -
                    // lHat, and separately by the smallest error over positions from stamp -
                    // 2·lHat - 100 to stamp. Example: lHat 40 and stamp 10000 give target 9960 and
                    // window 9860..10000.
                    int target = stamp - lHat;
                    int from = stamp - 2 * lHat - 100;
                    int nearest = -1;
                    long best = long.MaxValue;
                    long minErr = 0;
                    bool hasMin = false;
                    for (int k = 0; k < g.PosN && k < POS_CAP; k++)
                    {
                        int i = (g.PosHead + k) % POS_CAP;
                        long d = Math.Abs((long)SeatEvidenceCore.WrapDiff(g.PosT[i], target));
                        if (d < best)
                        {
                            best = d;
                            nearest = i;
                        }
                        if (SeatEvidenceCore.WrapDiff(g.PosT[i], from) >= 0 && SeatEvidenceCore.WrapDiff(stamp, g.PosT[i]) >= 0)
                        {
                            long e = SignedMrad(fx, fy, g.PosX[i] - px, g.PosY[i] - py);
                            if (!hasMin || Math.Abs(e) < Math.Abs(minErr))
                            {
                                minErr = e;
                                hasMin = true;
                            }
                        }
                    }
                    bool seen = Sight(g, new Vector2((float)px, (float)py), _ownP);
                    if (nearest >= 0)
                        g.A1m.Add(SignedMrad(fx, fy, g.PosX[nearest] - px, g.PosY[nearest] - py), !seen);
                    if (hasMin) g.A1n.Add(minErr, !seen);
                }
            }
        }

        /// <summary>
        /// Signed angle from forward to target in mrad, clamped to ±3142. A zero vector gives 0.
        /// Example: forward (1,0) and target (0,1) give atan2(-1, 0), which is -1571.
        /// </summary>
        internal static long SignedMrad(double fx, double fy, double tx, double ty)
        {
            if ((fx == 0 && fy == 0) || (tx == 0 && ty == 0)) return 0;
            double e = Math.Atan2(tx * fy - ty * fx, tx * fx + ty * fy) * 1000.0;
            return CombatEvidenceCore.Clamp(CombatEvidenceCore.RoundEven(e), -3142, 3142);
        }

        /// <summary>
        /// False when the player has no position.
        /// </summary>
        static bool Sight(Game g, Vector2 from, Player p)
        {
            Vector2 to;
            if (!PosOf(p, out to)) return false;
            return Clear(g, from, to);
        }

        /// <summary>
        /// Casts from one point to the other on the players' sight mask. Hits on objects whose root
        /// carries a SpawnedAttack or a Player do not block. No PlayerManager, or a zero distance,
        /// counts as clear.
        /// </summary>
        static bool Clear(Game g, Vector2 from, Vector2 to)
        {
            PlayerManager pm = PlayerManager.instance;
            if (pm == null) return true;
            Vector2 d = to - from;
            float n = d.magnitude;
            if (!(n > 0f)) return true;
            int hits = Physics2D.RaycastNonAlloc(from, d / n, g.Ray, n, pm.canSeePlayerMask);
            if (hits >= RAY_CAP) g.Drop[D_RAY_FULL]++; // the Ray buffer is the only truncation
            for (int i = 0; i < hits && i < RAY_CAP; i++)
            {
                Transform t = g.Ray[i].transform;
                if (t == null) continue;
                Transform root = t.root;
                if (root.GetComponent<SpawnedAttack>() == null && root.GetComponent<Player>() == null)
                    return false; // terrain or anything else: occluded
            }
            return true;
        }

        // ---------------- residuals -------------------------------------------

        internal static void RxSample(int now)
        {
            // Runs at most once per RX_PERIOD_MS of stopwatch time and is charged to row RX.
            if (_g == null || SwMs < _g.RxNextMs) return;
            long a0 = CombatEvidence.Stamp();
            try
            {
                Game g = _g;
                g.RxNextMs = SwMs + RX_PERIOD_MS;
                RxBody(g, now);
            }
            catch (Exception ex) { Fault(RX, ex); }
            Cost(RX, a0);
        }

        /// <summary>
        /// Both players must be alive. Losing sight closes both rows. Regaining sight sets the
        /// onset and opens one row per seat. Otherwise it checks whether each seat's aim has come
        /// onto the other.
        /// </summary>
        static void RxBody(Game g, int now)
        {
            Vector2 me, them;
            if (!PosOf(_ownP, out me) || !PosOf(_oppP, out them)
                || _ownP.data.dead || _oppP.data.dead)
            { g.RxRowS = -1; g.RxRowO = -1; g.RxVis = true; return; }
            g.A1Tot[3]++; // examined ticks (both alive)
            if (!Clear(g, me, them)) { g.RxRowS = -1; g.RxRowO = -1; g.RxVis = false; return; }
            if (!g.RxVis) { g.RxVis = true; g.RxOnset = now; // line of sight reacquired
                g.RxRowS = RxOpen(g.RxS, _ownP, me, them, now);
                g.RxRowO = RxOpen(g.RxO, _oppP, them, me, now); return; }
            RxAim(g, g.RxS, g.RxRowS, _ownP, me, them, now);
            RxAim(g, g.RxO, g.RxRowO, _oppP, them, me, now);
        }

        /// <summary>
        /// radius is the angular half-width of the other's collider in mrad. Example: extents.x 0.5
        /// at distance 10 gives 50. The aim is lowered by 0.13 divided by the projectile speed,
        /// clamped to 1..100. No input or a zero aim gives 3142.
        /// </summary>
        static long AimErr(Player p, Vector2 from, Vector2 to, Player other, out long radius)
        {
            radius = 0;
            CharacterData d = p.data;
            double dx = to.x - from.x, dy = to.y - from.y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            Collider2D col = other != null && other.data != null ? other.data.mainCol : null;
            if (col != null && dist > 0)
                radius = CombatEvidenceCore.RoundEven(Math.Atan2(col.bounds.extents.x, dist) * 1000.0);
            if (d.input == null) return 3142;
            Vector3 aim = d.input.aimDirection;
            if (aim == Vector3.zero) return 3142;
            // the game's own aim reference: gravity-adjusted shoot direction
            Gun gun = d.weaponHandler != null ? d.weaponHandler.gun : null;
            float spd = gun != null ? gun.projectileSpeed : 1f;
            aim -= (Vector3.up * 0.13f) / Mathf.Clamp(spd, 1f, 100f);
            if (aim.x == 0f && aim.y == 0f) return 3142;
            return Math.Abs(SignedMrad(aim.x, aim.y, dx, dy));
        }

        /// <summary>
        /// Row: onset time, 0 if already on target else -1, first volley time -1, and the initial
        /// error. A full ledger gives -1 and the seat is not followed.
        /// </summary>
        static int RxOpen(CombatEvidenceCore.FixedRows rows, Player p,
            Vector2 from, Vector2 to, int now)
        {
            int row = rows.NextSlot();
            if (row < 0) return -1;
            long radius;
            long err = AimErr(p, from, to, p == _ownP ? _oppP : _ownP, out radius);
            long[] r = rows.Raw;
            r[row] = now; r[row + 1] = err <= radius ? 0 : -1; r[row + 2] = -1;
            r[row + 3] = CombatEvidenceCore.Clamp(err, 0, 3142);
            return row;
        }

        /// <summary>
        /// Fills column 1 once, with ms from the onset to the first sample where the error is
        /// within the radius.
        /// </summary>
        static void RxAim(Game g, CombatEvidenceCore.FixedRows rows, int o,
            Player p, Vector2 from, Vector2 to, int now)
        {
            if (o < 0) return;
            long[] r = rows.Raw;
            if (r[o + 1] >= 0) return;
            long radius;
            if (AimErr(p, from, to, p == _ownP ? _oppP : _ownP, out radius) <= radius)
                r[o + 1] = CombatEvidenceCore.Clamp(SeatEvidenceCore.WrapDiff(now, g.RxOnset), 0, 600000L);
        }

        /// <summary>
        /// Fills column 2 once, with ms from the onset to the first volley at or after it, capped
        /// at 600000.
        /// </summary>
        static void RxVolley(Game g, bool own, int stamp)
        {
            int o = own ? g.RxRowS : g.RxRowO;
            if (o < 0) return;
            long[] r = own ? g.RxS.Raw : g.RxO.Raw;
            if (r[o + 2] >= 0) return;
            long d = SeatEvidenceCore.WrapDiff(stamp, g.RxOnset);
            if (d >= 0) r[o + 2] = Math.Min(d, 600000L);
        }

        // ---------------- resolution -------------------------------------------

        static void DrainResiduals(Game g)
        {
            // Each residual integrates the earlier state over |dt| ms × timeScale seconds in 1/60
            // s steps and compares it with the other state. Example: 50 ms at scale 1 spans 0.05
            // s. Rows after an edge bounce are dropped. Histograms count only anchors with a known
            // mask, split by whether the mask is non-zero.
            for (int done = 0; done < TICK_ROWS_CAP; done++)
            {
                int i = g.Res.PopRow();
                if (i < 0) return;
                double[] r = g.Res.V;
                int ix = (int)r[i], pid = (int)r[i + 1], sInit = (int)r[i + 2];
                double dtS = r[i + 3];
                var hitS = new CombatEvidenceCore.St((float)r[i + 4], (float)r[i + 5],
                    (float)r[i + 6], (float)r[i + 7]);
                var contactS = new CombatEvidenceCore.St((float)r[i + 8], (float)r[i + 9],
                    (float)r[i + 10], (float)r[i + 11]);
                var prm = new CombatEvidenceCore.MovePrm {
                    Gravity = (float)r[i + 12], Drag = (float)r[i + 13], DragMin = (float)r[i + 14],
                    Mult = (float)r[i + 15], Sim = (float)r[i + 16],
                    AllowStop = r[i + 17] != 0, SimGravity = (int)r[i + 18] };
                double timeScale = r[i + 19];
                bool unattrib = r[i + 20] != 0;
                // The anchor counts only if its slot still holds the same id. Otherwise the mask
                // is treated as unknown.
                bool known = ix >= 0 && ix < ANCHOR_CAP && g.APid[ix] == pid;
                bool maskKnown = known && g.AMaskKnown[ix];
                int mask = known ? g.AMask[ix] : 0;
                if (unattrib) { g.Drop[D_RES_INCOMPARABLE]++; continue; } // no honest hit point
                bool drop = !maskKnown; if (drop) g.Drop[D_RES_MASK_UNKNOWN]++;
                double ds = Math.Abs(dtS) / 1000.0 * timeScale;
                long[] res = g.ResOut;
                if (dtS >= 0)
                    CombatEvidenceCore.ResidualInto(CombatEvidenceCore.IntegrateSpan(
                        contactS, ds, 1.0 / 60.0, prm), hitS, res);
                else
                    CombatEvidenceCore.ResidualInto(CombatEvidenceCore.IntegrateSpan(
                        hitS, ds, 1.0 / 60.0, prm), contactS, res);
                if (!drop)
                {
                    bool st = mask != 0;
                    (st ? g.P3dp1 : g.P3dp0)[CombatEvidenceCore.Bin(CombatEvidenceCore.PERP_EDGES, res[0])]++;
                    (st ? g.P3an1 : g.P3an0)[CombatEvidenceCore.Bin(CombatEvidenceCore.ANG_EDGES, res[2])]++;
                }
                // top-N by residual
                long vs = CombatEvidenceCore.RoundEven(CombatEvidenceCore.Hypot(contactS.VX, contactS.VY) * 100.0);
                long[] row = g.TopEntry;
                row[0] = pid; row[1] = sInit;
                row[2] = CombatEvidenceCore.Clamp(res[0], 0, 9_999_999L);
                row[3] = CombatEvidenceCore.Clamp(res[1], -9_999_999L, 9_999_999L);
                row[4] = CombatEvidenceCore.Clamp(res[2], 0, 3142);
                row[5] = CombatEvidenceCore.Clamp((long)Math.Round(Math.Abs(dtS)), 0, 600_000L);
                row[6] = CombatEvidenceCore.Clamp(vs, 0, 999_999L);
                // An unknown mask is stored as -1 in the top row.
                row[7] = drop ? -1 : mask;
                g.P3topSeen++;
                TopInsert(g.Top, ref g.TopN, TOP_CAP, 8, row, 2);
            }
        }

        /// <summary>
        /// Inserts into a list sorted descending by column key. Equal values go after existing
        /// ones. A full list drops an entry that is not larger than the last. Example: cap 2
        /// holding [9, 5], inserting 7 gives [9, 7].
        /// </summary>
        static void TopInsert(long[] arr, ref int n, int cap, int w, long[] entry, int key)
        {
            int pos = n;
            for (int i = 0; i < n && i < TOP_CAP; i++)
                if (entry[key] > arr[i * w + key]) { pos = i; break; }
            if (pos >= cap) return;
            int moveN = Math.Min(n, cap - 1);
            for (int k = 0, i = moveN; k < TOP_CAP && i > pos; k++, i--)
                Array.Copy(arr, (i - 1) * w, arr, i * w, w);
            Array.Copy(entry, 0, arr, pos * w, w);
            if (n < cap) n++;
        }

        /// <summary>
        /// The first package for each anchor reads the homing amount and the local force magnitude
        /// once. Non-homing anchors are skipped. Each later package gives a ratio against the
        /// previous velocity, which is binned and tracked as the per-anchor maximum.
        /// </summary>
        static void DrainPackages(Game g)
        {
            for (int done = 0; done < TICK_ROWS_CAP; done++)
            {
                int slot = g.Pack.PopSlot();
                if (slot < 0) return;
                SyncProjectile sp = g.PackObj[slot]; g.PackObj[slot] = null;
                int sb = slot * 4;
                double[] pv = g.Pack.V;
                int anchor = (int)pv[sb];
                float x = (float)pv[sb + 1], y = (float)pv[sb + 2], td = (float)pv[sb + 3];
                // public anchors only; unmatched packages stay uncounted
                if (anchor < 0 || anchor >= ANCHOR_CAP || !g.ALive[anchor]) continue;
                if (!g.AHomChecked[anchor])
                {
                    g.AHomChecked[anchor] = true;
                    Homing h = sp != null ? sp.GetComponentInChildren<Homing>() : null;
                    MoveTransform mt = sp != null ? sp.GetComponent<MoveTransform>() : null;
                    g.AHomAmount[anchor] = h != null ? h.amount : 0f;
                    g.AHomForce[anchor] = mt != null ? mt.localForce.magnitude : 0f;
                }
                if (g.AHomAmount[anchor] == 0f) continue; // no homing on this projectile
                g.AHomN[anchor]++;
                if (g.AHasPack[anchor])
                {
                    long ratio = CombatEvidenceCore.HomingRatio(td, g.APvx[anchor], g.APvy[anchor], x, y, g.AHomForce[anchor], g.AHomAmount[anchor]);
                    if (ratio >= 0)
                    {
                        g.P3hm[CombatEvidenceCore.Bin(CombatEvidenceCore.HOMING_EDGES, ratio)]++;
                        if (ratio > g.AHomMax[anchor]) g.AHomMax[anchor] = ratio;
                        HtUpsert(g, g.APid[anchor], g.ASInit[anchor], g.AHomMax[anchor], g.AHomN[anchor]);
                    }
                }
                g.AHasPack[anchor] = true; g.APvx[anchor] = x; g.APvy[anchor] = y;
            }
        }

        /// <summary>
        /// Removes any existing entry for the id, then reinserts it ranked by its current maximum
        /// ratio.
        /// </summary>
        static void HtUpsert(Game g, int pid, int sInit, long ratio, long n)
        {
            for (int i = 0; i < g.HtN && i < HT_CAP; i++)
                if (g.Ht[i * 4] == pid)
                {
                    for (int k = 0, j = i; k < HT_CAP && j < g.HtN - 1; k++, j++)
                        Array.Copy(g.Ht, (j + 1) * 4, g.Ht, j * 4, 4);
                    g.HtN--;
                    break;
                }
            g.P3htSeen++;
            var row = g.HtEntry;
            row[0] = pid; row[1] = sInit;
            row[2] = CombatEvidenceCore.Clamp(ratio, 0, 99_999L);
            row[3] = CombatEvidenceCore.Clamp(n, 0, 99_999L);
            TopInsert(g.Ht, ref g.HtN, HT_CAP, 4, row, 2);
        }

        static bool _open;
        static Game _g;
        internal static long Producers;
        /// <summary>
        /// Captures in order of arrival. BuildCaptures persists them front to back.
        /// </summary>
        static readonly List<Capture> _captures = new List<Capture>(5);
        static int _oppActor, _localActor;
        static Player _ownP, _oppP;
        static bool _frozen;
        static long _frozenAtMs;
    }
}
