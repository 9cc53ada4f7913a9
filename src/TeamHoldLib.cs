/*
 * When a player leaves a flagged competitive room mid-game, this code runs a hold. TeamHoldWriter
 * wraps Photon room and player custom properties with null-on-failure reads and compare-and-set
 * writes. On the master client it also publishes the match service's game id in "cr_tgid" at game
 * start and rewrites that id at game over. TeamHold, on the leaving side, judges each departing
 * actor once, snapshots scores, seats and series tally into a DropCut and hands it to
 * TeamHoldLoop. Tick later purges departed players and may force the next round. All state is
 * static and shared: NoteBoundary should run before a departure so Fill can copy its snapshot, and
 * OnRoomLeft resets everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    internal static class TeamHoldWriter
    {
        /// <summary>
        /// Any exception from Photon yields null, so callers compare room names ordinally and treat
        /// null as no room.
        /// </summary>
        internal static string CurrentRoom()
        {
            try { return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null; }
            catch { return null; }
        }
        /// <summary>
        /// Gives the string form of a room property, or null when there is no room, the key is
        /// missing, the value is null or the read throws.
        /// </summary>
        internal static string RoomProp(string key)
        {
            try
            {
                Hashtable ht = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
                object o;
                return ht != null && ht.TryGetValue(key, out o) && o != null ? o.ToString() : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Same contract as RoomProp but for one player's properties; a null player gives null.
        /// </summary>
        internal static string PlayerProp(Photon.Realtime.Player p, string key)
        {
            try
            {
                object o;
                return p != null && p.CustomProperties != null &&
                    p.CustomProperties.TryGetValue(key, out o) && o != null ? o.ToString() : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Single-key compare-and-set: the write asks Photon to apply key=value only while the room
        /// still holds expected under that same key.
        /// </summary>
        internal static bool CasRoomProp(string key, string value, string expected)
        {
            Hashtable ht = new Hashtable();
            ht[key] = value;
            return CasRoomProps(ht, key, expected);
        }
        /// <summary>
        /// The expect table is passed to SetCustomProperties so Photon applies the write only if
        /// the room still matches it. When expectKey or expected is null, no expectation is sent
        /// and the write is unconditional. The result is false when not in a room or on any
        /// exception, otherwise whatever SetCustomProperties returns.
        /// </summary>
        internal static bool CasRoomProps(Hashtable set, string expectKey, string expected)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
                Hashtable expect = null;
                if (expectKey != null && expected != null)
                {
                    expect = new Hashtable();
                    expect[expectKey] = expected;
                }
                return PhotonNetwork.CurrentRoom.SetCustomProperties(set, expect);
            }
            catch { return false; }
        }
        /// <summary>
        /// Only the master client of a flagged room acts. The previous id is the seated value up to
        /// its last colon, so "x:y" gives "x". A value with no colon, or one at index 0, gives
        /// null.
        /// </summary>
        internal static void OnGameStart()
        {
            try
            {
                string room = CurrentRoom();
                if (!TeamHoldRules.Flagged(room) || !PhotonNetwork.IsMasterClient) return;
                TeamHoldRules.Pin pin = TeamHoldRules.PinFor(room);
                string seated = RoomProp("cr_tgid");
                string prev = null;
                if (!string.IsNullOrEmpty(seated))
                {
                    int cut = seated.LastIndexOf(':');
                    prev = cut > 0 ? seated.Substring(0, cut) : null;
                }
                // The callback runs later, possibly after the room changed, hence the room check
                // inside it.
                TeamHoldNet.Call("POST", "/api/v1/match/game/start",
                    TeamHoldNet.GameStartBody(MatchTracker.LocalSteamId, pin.Mode, pin.SeriesId, room, prev),
                    delegate(int st, string body)
                    {
                        try
                        {
                            string gid;
                            if (!TeamHoldNet.TryParseGameStart(st, body, out gid))
                            {
                                Plugin.Log.LogInfo("[HOLD] game id unavailable (status "
                                    + st.ToString(CultureInfo.InvariantCulture) + "): no hold can open this game");
                                return;
                            }
                            // If the client left or switched rooms while the request was in
                            // flight, the id is dropped rather than written into another room.
                            if (!string.Equals(CurrentRoom(), room, StringComparison.Ordinal)) return;
                            Hashtable ht = new Hashtable();
                            ht["cr_tgid"] = TeamHoldRules.GidValue(gid, true);
                            // cr_trd is cleared in the same write, so both keys change together or
                            // not at all.
                            ht["cr_trd"] = "";
                            // The write is guarded by the value read before the request. If
                            // cr_tgid changed meanwhile, the publish fails and is only logged. If
                            // nothing was seated, the write is unconditional.
                            bool ok = CasRoomProps(ht, "cr_tgid", seated);
                            Plugin.Log.LogInfo("[HOLD] game id " + gid + (ok ? " published" : " not published (the key moved)"));
                        }
                        catch { }
                    });
            }
            catch { }
        }
        /// <summary>
        /// Acts only when cr_tgid currently holds a started id. It rewrites that id with
        /// GidValue(g, false), guarded against the exact value just read.
        /// </summary>
        internal static void OnGameOver()
        {
            try
            {
                if (!TeamHoldRules.Flagged(CurrentRoom()) || !PhotonNetwork.IsMasterClient) return;
                string cur = RoomProp("cr_tgid");
                string g;
                if (!TeamHoldRules.GidStarted(cur, out g)) return;
                CasRoomProp("cr_tgid", TeamHoldRules.GidValue(g, false), cur);
            }
            catch { }
        }
    }

    // ---------------- leaver side ----------------
    internal static class TeamHold
    {
        internal const string TAG = "[HOLD]";
        /// <summary>
        /// The open cut. It is non-null from the first held departure until Expire, Released or
        /// OnRoomLeft.
        /// </summary>
        private static TeamHoldRules.DropCut _cut;
        private static float _leaveAt;
        /// <summary>
        /// These make the purge and the point resolution in Tick happen at most once per cut.
        /// OnLeave resets both flags when it opens a cut.
        /// </summary>
        private static bool _purged, _resolved;

        // boundary snapshot
        private static int _bR0, _bR1, _bP0, _bP1;
        /// <summary>
        /// Names per seat slot, copied at the boundary and read by Fill for the leaver's slot.
        /// </summary>
        private static readonly Dictionary<int, List<string>> _bNames = new Dictionary<int, List<string>>();
        /// <summary>
        /// With no GM_ArmsRace instance nothing is recorded and the previous snapshot stays. The
        /// digest uses the local player's slot names, or an empty list when that slot has no entry.
        /// </summary>
        internal static void NoteBoundary()
        {
            GM_ArmsRace gm = GM_ArmsRace.instance;
            if (gm == null) return;
            _bR0 = gm.p1Rounds; _bR1 = gm.p2Rounds; _bP0 = gm.p1Points; _bP1 = gm.p2Points;
            _bNames.Clear();
            // The slot set is copied first so the loop does not enumerate the live collection.
            foreach (int slot in new List<int>(SeatDeckLog.Slots()))
            {
                SeatDeckLog.Seat s;
                if (SeatDeckLog.TryGetSeat(slot, out s)) _bNames[slot] = new List<string>(s.Names);
            }
            int mine = TeamHoldRules.ParseInt(
                TeamHoldWriter.PlayerProp(PhotonNetwork.LocalPlayer, Player.VAR_PLAYERID), -1);
            List<string> names;
            _bNames.TryGetValue(mine, out names);
            TeamHoldLoop.NoteBoundary(TeamHoldRules.BoundaryDigest(_bR0, _bR1, _bP0, _bP1, names ?? new List<string>()));
        }

        // departures already taken by the hold
        private static readonly HashSet<int> _held = new HashSet<int>();
        internal static TeamHoldRules.DropCut Cut { get { return _cut; } }

        /// <summary>
        /// Prefers the player-id property and falls back to an actor-number lookup when it is
        /// missing or unparsable; otherwise -1.
        /// </summary>
        private static int SlotOf(Photon.Realtime.Player p)
        {
            int slot = TeamHoldRules.ParseInt(TeamHoldWriter.PlayerProp(p, Player.VAR_PLAYERID), -1);
            if (slot < 0 && p != null) slot = TeamHoldGlue.SlotOfActor(p.ActorNumber);
            return slot;
        }

        /// <summary>
        /// Gathers everything the gate needs from room and player properties. Nothing here writes
        /// state.
        /// </summary>
        private static TeamHoldRules.GateInputs Read(Photon.Realtime.Player p)
        {
            string room = TeamHoldWriter.CurrentRoom();
            int slot = SlotOf(p);
            return new TeamHoldRules.GateInputs
            {
                Pin = TeamHoldRules.PinFor(room),
                IsSpec = RoomActors.IsSpectatorReplicated(p),
                Uid = TeamHoldWriter.PlayerProp(p, "u_id"),
                Slot = slot,
                Tgid = TeamHoldWriter.RoomProp("cr_tgid"),
                Trd = TeamHoldWriter.RoomProp("cr_trd"),
                Th = TeamHoldWriter.RoomProp("cr_th"),
                VLeave = TeamHoldWriter.PlayerProp(p, "cr_vleave") == "1",
                SlotMarked = SeatDeckLog.Marked(slot),
                RoomName = room
            };
        }

        // judged once per actor
        internal static bool Classify(Photon.Realtime.Player p)
        {
            if (p == null) return false;
            try
            {
                if (!TeamHoldRules.Flagged(TeamHoldWriter.CurrentRoom())) return false;
                // Read is passed as a delegate so the gate evaluates it only when it must decide
                // this actor.
                return TeamHoldRules.HoldGate.DecideOnce(p.ActorNumber, delegate { return Read(p); });
            }
            catch { return false; }
        }

        // the series tally by team
        private static void SeriesTally(string mode, out int w0, out int w1)
        {
            // In "ovt" mode the solo and duo wins become teams 0 and 1. Otherwise the local
            // player's won/lost counts are oriented by their team: team 1 with 3 won and 1 lost
            // gives w0=1, w1=3. An unknown team such as -1 leaves both at zero.
            w0 = w1 = 0;
            if (mode == "ovt")
            {
                w0 = GameStateWatcher.OvtSoloWins;
                w1 = GameStateWatcher.OvtDuoWins;
                return;
            }
            int myTeam = TeamHoldRules.ParseInt(
                TeamHoldWriter.PlayerProp(PhotonNetwork.LocalPlayer, Player.VAR_TEAMID), -1);
            int won = GameStateWatcher.CurrentSeriesGamesWon;
            int lost = GameStateWatcher.CurrentSeriesGamesLost;
            if (myTeam == 0) { w0 = won; w1 = lost; }
            else if (myTeam == 1) { w0 = lost; w1 = won; }
        }

        /// <summary>
        /// Returns true when the hold takes this departure, false when it does not or on error.
        /// </summary>
        internal static bool OnLeave(Photon.Realtime.Player p, Func<TeamHoldRules.DropCut, object> buildPlan)
        {
            try
            {
                if (p == null) return false;
                if (_held.Contains(p.ActorNumber)) return true;      // a queued duplicate
                // While a cut is open, no second cut is opened. A further non-spectator departure
                // in the same room instead ends the local hold.
                if (_cut != null)
                {
                    // second departure while the cut is open
                    if (!HoldsAnother(p)) return false;
                    _held.Add(p.ActorNumber);
                    OnSecondDeparture(p);
                    return true;
                }
                if (!Classify(p)) return false;
                _held.Add(p.ActorNumber);
                // The cut is stored before Fill runs, so a Fill that throws still leaves an open
                // cut, logged as incomplete.
                TeamHoldRules.DropCut cut = new TeamHoldRules.DropCut { Actor = p.ActorNumber, At = Time.unscaledTime, Leaver = p };
                _cut = cut;
                _leaveAt = Time.unscaledTime;
                _purged = _resolved = false;
                try { Fill(cut, p, buildPlan); }
                catch (Exception e) { Plugin.Log.LogWarning("[HOLD] cut incomplete: " + e.Message); }
                Plugin.Log.LogInfo("[HOLD] cut slot=" + cut.Slot.ToString(CultureInfo.InvariantCulture)
                    + " team=" + cut.Team.ToString(CultureInfo.InvariantCulture)
                    + " g=" + cut.G + " eligibility=" + cut.Eligibility);
                // A failure in TeamHoldLoop.OnDrop is swallowed; the departure still counts as
                // held.
                try { TeamHoldLoop.OnDrop(cut); } catch { }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HOLD] leave error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True for an actor already held. Otherwise true only for a different, non-spectator actor
        /// while the client is still in the cut's room.
        /// </summary>
        internal static bool HoldsAnother(Photon.Realtime.Player p)
        {
            if (p != null && _held.Contains(p.ActorNumber)) return true;
            TeamHoldRules.DropCut c = _cut;
            return c != null && p != null && p.ActorNumber != c.Actor
                && !RoomActors.IsSpectatorReplicated(p)
                && string.Equals(TeamHoldWriter.CurrentRoom(), c.Room, StringComparison.Ordinal);
        }

        private static void Fill(TeamHoldRules.DropCut cut, Photon.Realtime.Player p, Func<TeamHoldRules.DropCut, object> buildPlan)
        {
            string room = TeamHoldWriter.CurrentRoom();
            TeamHoldRules.Pin pin = TeamHoldRules.PinFor(room);
            cut.Room = room;
            cut.Mode = pin != null ? pin.Mode : null;
            cut.SeriesId = pin != null ? pin.SeriesId : null;

            string cur = TeamHoldWriter.RoomProp("cr_tgid");
            string existing;
            // The return value is not checked; cut.G takes whatever GidStarted leaves in its out
            // parameter.
            TeamHoldRules.GidStarted(cur, out existing);
            cut.G = existing;

            int slot = SlotOf(p);
            cut.Slot = slot;
            cut.Team = TeamHoldRules.SlotToTeam(cut.Mode, slot);
            cut.LeaverUid = TeamHoldWriter.PlayerProp(p, "u_id");
            cut.Name = p.NickName;

            GM_ArmsRace gm = GM_ArmsRace.instance;
            // Without a GM_ArmsRace instance the live score fields keep their defaults.
            if (gm != null)
            {
                cut.R0 = gm.p1Rounds; cut.R1 = gm.p2Rounds;
                cut.P0 = gm.p1Points; cut.P1 = gm.p2Points;
            }
            cut.SlotLog = SeatDeckLog.Describe(slot);
            cut.LastP1 = GameStateWatcher.LastP1Points;
            cut.LastP2 = GameStateWatcher.LastP2Points;
            cut.BR0 = _bR0; cut.BR1 = _bR1; cut.BP0 = _bP0; cut.BP1 = _bP1;
            List<string> bnames;
            // Boundary names are appended only when NoteBoundary recorded this slot.
            if (_bNames.TryGetValue(slot, out bnames)) cut.BNames.AddRange(bnames);

            int w0, w1;
            SeriesTally(cut.Mode, out w0, out w1);
            cut.W0 = w0; cut.W1 = w1;

            SeatDeckLog.Claim k = SeatDeckLog.ClaimDeparture(slot, TeamHoldGlue.CurrentTuple());
            // A death is recorded only when this seat wins the departure's claim, once per departure.
            if (k == SeatDeckLog.Claim.Won) GameStateWatcher.RecordDeathObserved(false, 0);

            // Only team mode builds a plan. A plan error is logged and the cut stays open without
            // one.
            if (cut.Mode == "team" && buildPlan != null)
            {
                try { cut.Plan = buildPlan(cut); }
                catch (Exception e) { Plugin.Log.LogWarning("[HOLD] cut plan error: " + e.Message); }
            }
        }

        // the second person left while the cut was open
        private static void OnSecondDeparture(Photon.Realtime.Player p)
        {
            // The local hold ends with reason "second_departure"; Expire treats that reason
            // specially when notifying TeamHoldLoop.
            Plugin.Log.LogInfo("[HOLD] second departure actor=" + (p != null ? p.ActorNumber.ToString(CultureInfo.InvariantCulture) : "?"));
            try { TeamHoldLoop.EndLocal(Time.unscaledTime, null, "second_departure"); } catch { }
        }

        internal static void Expire(string reason)
        {
            // _cut is cleared before the loop and expiry run, so a repeated call returns at the
            // null check. Expiry errors are only logged.
            TeamHoldRules.DropCut cut = _cut;
            if (cut == null) return;
            _cut = null;
            TeamHoldLoop.NoteEnded(cut, reason == "second_departure");
            Plugin.Log.LogInfo("[HOLD] ended reason=" + reason + " slot="
                + cut.Slot.ToString(CultureInfo.InvariantCulture) + " g=" + cut.G);
            try { TeamHoldExpiry.Run(cut, reason); }
            catch (Exception e) { Plugin.Log.LogWarning("[HOLD] expiry: " + e.Message); }
        }

        /// <summary>
        /// Drops the cut with no NoteEnded and no expiry run. The purge and resolve flags stay as
        /// they were until the next cut resets them.
        /// </summary>
        internal static void Released() { _cut = null; }

        // what the room holds about this cut, or '\0' none
        internal static char ObservedState()
        {
            // Returns the state only when cr_th parses and names this cut's slot and game id; a
            // key for another seat or game reads as none.
            if (_cut == null) return '\0';
            TeamHoldRules.HoldKey hk;
            if (!TeamHoldRules.TryParseHold(TeamHoldWriter.RoomProp("cr_th"), out hk)) return '\0';
            if (hk.Slot != _cut.Slot || hk.G != _cut.G) return '\0';
            return hk.State;
        }

        /// <summary>
        /// Waits until PurgeDelay has passed since the leave and the room shows state p, o or x.
        /// The purge then runs once. PointAfterLeave decides once, because _resolved is set
        /// whatever it returns, so any result but NextRound is final for this cut. With no
        /// PlayerManager, two teams are assumed alive.
        /// </summary>
        internal static void Tick()
        {
            if (_cut == null || _resolved) return;
            if (!string.Equals(TeamHoldWriter.CurrentRoom(), _cut.Room, StringComparison.Ordinal)) return;
            float dt = Time.unscaledTime - _leaveAt;
            char obs = ObservedState();
            if (dt < TeamHoldRules.PurgeDelay || (obs != 'p' && obs != 'o' && obs != 'x')) return;
            if (!_purged)
            {
                _purged = true;
                try { FfaMode.PurgeDepartedPlayers("hold"); }
                catch (Exception e) { Plugin.Log.LogWarning("[HOLD] purge: " + e.Message); }
            }
            PlayerManager pm = PlayerManager.instance;
            GM_ArmsRace gm = GM_ArmsRace.instance;
            bool battleOngoing = GameManager.instance != null && GameManager.instance.battleOngoing;
            int alive = pm != null ? pm.TeamsAlive() : 2;
            TeamHoldRules.Resolve act = TeamHoldRules.PointAfterLeave(dt, obs, battleOngoing, alive);
            _resolved = true;
            if (act != TeamHoldRules.Resolve.NextRound || pm == null || gm == null) return;
            // Every client that reaches this point slows time, but only the master sends the round
            // change.
            try { TimeHandler.instance.DoSlowDown(); } catch { }
            if (!PhotonNetwork.IsMasterClient) return;      // NextRound is master-driven
            int losingTeam, winningTeam;
            // The last team alive is mapped to the losing and winning teams. The RPC passes the
            // current points and rounds unchanged.
            TeamHoldRules.MasterArm(pm.GetLastTeamAlive(), out losingTeam, out winningTeam);
            gm.view.RPC("RPCA_NextRound", RpcTarget.All,
                losingTeam, winningTeam, gm.p1Points, gm.p2Points, gm.p1Rounds, gm.p2Rounds);
            Plugin.Log.LogInfo("[HOLD] point resolved for the leaver's loss: team "
                + winningTeam.ToString(CultureInfo.InvariantCulture) + " takes it");
        }

        /// <summary>
        /// A full reset, including the gate's per-actor decisions, so actors in a new room are
        /// judged afresh.
        /// </summary>
        internal static void OnRoomLeft()
        {
            _cut = null;
            _purged = _resolved = false;
            _held.Clear();
            _bNames.Clear();
            _bR0 = _bR1 = _bP0 = _bP1 = 0;
            TeamHoldRules.HoldGate.Clear();
        }
    }
}
