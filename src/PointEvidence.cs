/*
 * Collects per-point health evidence in Arms Race and logs it later. A bracket around Saw.Update
 * snapshots each player's health before the saw runs, and afterwards adds any drop to a running
 * per-player total. When the RPCA_NextRound patch judges that a point has ended, PointEnd copies
 * those totals and every player's health into a preallocated record, clears the saw state and
 * passes the point number on. A game-over check follows. Drain formats and logs the stored
 * records, and ResetForRoomExit drains before zeroing the counters.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace CompetitiveRounds
{
    internal static class PointEvidence
    {
        /// <summary>
        /// Frames in the current point where SawAfter added a loss for at least one player.
        /// PointEnd clears it.
        /// </summary>
        private static int _sawFrames;

        /// <summary>
        /// Points ended since the last room exit. PointEnd raises it before recording, so the first
        /// point is 1.
        /// </summary>
        private static int _point;
        internal static int ObservedRounds;
        private const int REC_CAP = 16;
        private const int ROW_CAP = 16;

        private const int PLAYER_SCAN_CAP = 64;
        /// <summary>
        /// _recCount is the number of filled slots in _recs that are waiting for Drain. _recDropped
        /// counts point ends that found every slot full.
        /// </summary>
        private static int _recCount;
        private static int _recDropped;

        internal static int Point { get { return _point; } }

        /// <summary>
        /// Drains first, so the records of the room being left are logged under their own point
        /// numbers. HitEvidence also gets the old count before _point returns to 0.
        /// </summary>
        internal static void ResetForRoomExit()
        {
            Drain();
            HitEvidence.ResetForRoomExit(_point);
            _sawLost.Clear();
            _before.Clear();
            _sawFrames = 0;
            _point = 0;
        }
        /// <summary>
        /// Runs after PointEnd in the point-end patch, so the point passed to GameEnd is the one
        /// that has just ended.
        /// </summary>
        internal static void GameOverCheck(GM_ArmsRace gm)
        {
            try
            {
                bool decided = gm != null &&
                    HitEvidenceCore.GameDecided(FfaMode.EngineActive(), FfaMode.GameOverFiredForEvidence,
                        gm.p1Rounds, gm.p2Rounds, gm.roundsToWinGame);
                if (decided)
                {
                    HitEvidence.GameEnd(_point);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs as the Saw.Update prefix. It takes a fresh health snapshot of up to PLAYER_SCAN_CAP
        /// players, keyed by player id.
        /// </summary>
        internal static void SawBefore()
        {
            try
            {
                _before.Clear();
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null) return;
                // Bounded as a contract, not ambiently by the table size.
                var live = pm.players;
                for (int i = 0; i < live.Count && i < PLAYER_SCAN_CAP; i++)
                {
                    Player pl = live[i];
                    if (pl != null && pl.data != null) _before.Set(pl.PlayerID, pl.data.health);
                }
            }
            catch { }
        }

        /// <summary>
        /// Finalizer half of the Saw.Update bracket. Each player whose health fell since SawBefore
        /// has the drop added to a running total. For example, 100 before and 75 after adds 25, and
        /// a further 10 on a later frame makes 35. A rise or no change adds nothing.
        /// </summary>
        internal static void SawAfter()
        {
            try
            {
                if (_before.Count == 0) return;
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null) return;
                bool hurt = false;
                var live = pm.players;
                for (int i = 0; i < live.Count && i < PLAYER_SCAN_CAP; i++)
                {
                    Player pl = live[i];
                    if (pl == null || pl.data == null) continue;
                    float b;
                    if (!_before.TryGetValue(pl.PlayerID, out b)) continue;
                    float d = b - pl.data.health;
                    if (d <= 0f) continue;
                    float cur;
                    _sawLost.TryGetValue(pl.PlayerID, out cur);
                    // hurt is set only when the map accepts the write, so a refused id neither
                    // adds a loss nor marks the frame.
                    if (_sawLost.Set(pl.PlayerID, cur + d)) hurt = true;
                }

                if (hurt) { _sawFrames++; }
                // Clearing here means a SawAfter without a fresh SawBefore returns at the Count
                // check instead of reusing stale health.
                _before.Clear();
            }
            catch { }
        }

        private static Rec[] NewRecs()
        {
            Rec[] rs = new Rec[REC_CAP];
            for (int i = 0; i < REC_CAP; i++) rs[i] = new Rec();
            return rs;
        }

        /// <summary>
        /// A point end always advances _point and clears the saw totals. This holds even when no
        /// slot is free and the point is only counted in _recDropped.
        /// </summary>
        internal static void PointEnd()
        {
            try
            {
                _point++;
                if (_recCount >= REC_CAP) { _recDropped++; }
                else
                {
                    Rec r = _recs[_recCount++];
                    r.Point = _point;
                    // Slots are reused. Resetting Rows and Saws is enough because Drain reads only
                    // the first Rows and Saws entries.
                    r.Rows = 0;
                    r.Saws = 0;
                    r.SawFrames = _sawFrames;
                    r.Spectator = RoomActors.LocalIsSpectator;
                    PlayerManager pm = PlayerManager.instance;
                    if (pm != null && pm.players != null)
                    {
                        for (int i = 0; i < pm.players.Count && r.Rows < ROW_CAP && i < PLAYER_SCAN_CAP; i++)
                        {
                            Player pl = pm.players[i];
                            if (pl == null || pl.data == null) continue;
                            int k = r.Rows++;
                            r.Id[k] = pl.PlayerID;
                            r.Team[k] = pl.TeamID;
                            r.Hp[k] = pl.data.health;
                            r.Max[k] = pl.data.MaxHealth;
                            r.Dead[k] = pl.data.dead;
                        }
                    }

                    var e = _sawLost.GetEnumerator();
                    while (r.Saws < REC_CAP && e.MoveNext())
                    {
                        r.SawId[r.Saws] = e.Current.Key;
                        r.SawLost[r.Saws] = e.Current.Value;
                        r.Saws++;
                    }
                }

                _sawLost.Clear();
                _sawFrames = 0;
                HitEvidence.PointEnd(_point);

                PoisonSync.ReportUnansweredSilences();
            }
            catch  { }
        }

        /// <summary>
        /// Each stage has its own try, so a fault in one does not stop the others.
        /// </summary>
        internal static void Drain()
        {
            try { DrainOwn(); } catch { }
            try { HitEvidence.Drain(); } catch { }
            try { PoisonSync.DrainLateSilences(); } catch { }
        }

        /// <summary>
        /// _recCount is zeroed up front, and each record is logged under its own try, so one bad
        /// record loses only itself.
        /// </summary>
        private static void DrainOwn()
        {
            var inv = CultureInfo.InvariantCulture;
            int n = _recCount;
            _recCount = 0;
            for (int k = 0; k < n; k++)
            {
                Rec r = _recs[k];
                try
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < r.Rows; i++)
                    {
                        sb.Append(" p").Append(r.Id[i]).Append("(team ").Append(r.Team[i])
                          .Append(")=").Append(r.Hp[i].ToString("0.00", inv))
                          .Append('/').Append(r.Max[i].ToString("0.00", inv))
                          .Append(r.Dead[i] ? " dead" : "");
                    }

                    Plugin.Log.LogInfo("[HP-POINT-END] point=" + r.Point
                        + " spectator=" + (r.Spectator ? 1 : 0) + sb);
                    if (r.Saws > 0)
                    {
                        var q = new System.Text.StringBuilder();
                        for (int i = 0; i < r.Saws; i++)
                        {
                            q.Append(" p").Append(r.SawId[i]).Append('=')
                                .Append(r.SawLost[i].ToString("0.00", inv));
                        }

                        Plugin.Log.LogInfo("[SAW-POINT] point=" + r.Point
                            + " frames=" + r.SawFrames + " lost" + q);
                    }
                }
                catch { }
            }

            if (_recDropped > 0)
            {
                int d = _recDropped;
                _recDropped = 0;
                Plugin.Log.LogWarning("[HP-POINT-END] " + d + " point ends not logged: every slot was waiting");
            }
            int refused = _sawLost.TakeRefused() + _before.TakeRefused();
            if (refused > 0)
            {
                Plugin.Log.LogWarning("[SAW-POINT] " + refused + " player id(s) not kept: the saw maps hold " + REC_CAP + " / " + PLAYER_SCAN_CAP);
            }
        }

        private static readonly SeatEvidenceCore.CappedMap<int, float> _sawLost =
            new SeatEvidenceCore.CappedMap<int, float>(REC_CAP);
        private static readonly SeatEvidenceCore.CappedMap<int, float> _before =
            new SeatEvidenceCore.CappedMap<int, float>(PLAYER_SCAN_CAP);
        private static readonly Rec[] _recs = NewRecs();

        /// <summary>
        /// One point's snapshot. Player rows and saw entries are parallel arrays, valid up to Rows
        /// and Saws.
        /// </summary>
        private sealed class Rec
        {
            internal int Point;
            internal readonly int[] Id = new int[ROW_CAP];
            internal readonly int[] Team = new int[ROW_CAP];
            internal int Rows;
            internal readonly int[] SawId = new int[REC_CAP];
            internal readonly float[] SawLost = new float[REC_CAP];
            internal int Saws;
            internal int SawFrames;
            internal readonly float[] Hp = new float[ROW_CAP];
            internal readonly float[] Max = new float[ROW_CAP];
            internal readonly bool[] Dead = new bool[ROW_CAP];
            internal bool Spectator;
        }
    }

    /// <summary>
    /// The finalizer runs even when Update throws. Returning __exception leaves that exception as
    /// it was.
    /// </summary>
    [HarmonyPatch(typeof(Saw), "Update")]
    internal static class SawPointEvidencePatch
    {
        internal static void Prefix() { try { PointEvidence.SawBefore(); } catch { } }
        internal static Exception Finalizer(Exception __exception) { try { PointEvidence.SawAfter(); } catch { } return __exception; }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "RPCA_NextRound", typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int))]
    internal static class PointEndEvidencePatch
    {
        /// <summary>
        /// State captured before RPCA_NextRound runs, so Postfix can compare it with the values
        /// afterwards.
        /// </summary>
        internal struct Before { internal bool Transitioning; internal int FfaTaken; internal int Observed; }

        /// <summary>
        /// Priority.First + 1 places this prefix ahead of prefixes at Priority.First, so the
        /// snapshot precedes their changes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)]
        internal static void Snap(GM_ArmsRace __instance, out Before __state)
        {
            __state = default(Before);
            try { __state.Transitioning = __instance.isTransitioning; } catch { }
            try { __state.Observed = PointEvidence.ObservedRounds; } catch { }
            try { __state.FfaTaken = FfaMode.NextRoundsTaken; } catch { }
        }

        /// <summary>
        /// __runOriginal is false when a prefix skipped the original. HitEvidenceCore.PointTaken
        /// weighs it with the before and after values, and only a taken point runs PointEnd and
        /// then the game-over check.
        /// </summary>
        internal static void Postfix(GM_ArmsRace __instance, Before __state, bool __runOriginal)
        {
            bool taken = false;
            try
            {
                taken = HitEvidenceCore.PointTaken(__runOriginal, __state.Transitioning, __state.FfaTaken,
                    FfaMode.NextRoundsTaken,
                    __state.Observed, PointEvidence.ObservedRounds);
            }
            catch { }
            if (!taken) return;

            try { PointEvidence.PointEnd(); } catch { }
            try { PointEvidence.GameOverCheck(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "RPCA_NextRound", typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int))]
    internal static class PoisonPointBoundaryPatch
    {
        internal static void Postfix(GM_ArmsRace __instance)
        {
            HookGuard.Run(() => PoisonSync.NotePointBoundary(__instance));
        }

        [HarmonyFinalizer]
        private static Exception Threw(Exception __exception)
        {
            HookGuard.Run(() => { if (__exception != null) PoisonSync.FenceNotRecorded("point-over threw"); });
            return __exception;
        }

        /// <summary>
        /// Harmony calls this with a null original once the class is patched. A null exception then
        /// means patching worked, and only in that case is the boundary marked live.
        /// </summary>
        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.PointBoundaryLive = true;
            return exception;
        }
    }

}
