/*
 * Keeps a hold on a dropped player's slot for the current room. Each Tick reads the room's "cr_th"
 * property and checks it against a throttled, verified server read. It then either acts on the
 * hold state, ending it locally when verification fails or a time ceiling passes. On the master
 * client it also drives a TeamHoldRules.Writer state machine; Perform turns the writer's actions
 * into compare-and-set room property writes and HTTP calls, and feeds each async answer back into
 * the same writer. Shared static state is cleared by Reset on a room change and by OnDrop on a new
 * drop. Async callbacks check the read generation or writer and cut identity, so answers from
 * before a reset are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace CompetitiveRounds
{
    internal static class TeamHoldLoop
    {
        /// <summary>
        /// Minimum seconds between heartbeat posts; NoteBoundary clears the timer so the next Tick
        /// posts at once.
        /// </summary>
        internal const double BeatS = 10.0;
        /// <summary>
        /// Minimum seconds between verified state reads, so at most one GET goes out per two
        /// seconds of unscaled time.
        /// </summary>
        internal const double VerifyS = 2.0;
        /// <summary>
        /// Starting at -1000 makes the first Tick pass the now - last &gt;= BeatS test.
        /// </summary>
        private static double _lastBeat = -1000.0;
        private static double _lastVerify = -1000.0;
        /// <summary>
        /// Exists only after RunWriter ran on this client as master; OnDrop and Reset set it to
        /// null.
        /// </summary>
        private static TeamHoldRules.Writer _writer;
        /// <summary>
        /// Master status at the previous Tick; RunWriter is told it was promoted when this flips
        /// from false to true while a cut exists.
        /// </summary>
        private static bool _wasMaster;
        private static TeamHoldNet.StateAnswer _server;        // last verified READ
        private static int _readGen;                           // fences every read callback across room/match resets
        /// <summary>
        /// Last "cr_th" string seen for the current cut; a different string clears the verified
        /// read, so a verdict never pairs a new property value with an answer about an older one.
        /// </summary>
        private static string _obsTh;
        /// <summary>
        /// Time limits fed by SawP, SawO and SawC; once Passed reports true, Tick ends the hold
        /// locally.
        /// </summary>
        private static TeamHoldRules.Ceilings _ceil = new TeamHoldRules.Ceilings();
        /// <summary>
        /// State character last acted on: '\0' none, 'p' after a drop, 'e' after a release, 'x'
        /// after an end, otherwise the last verified "cr_th" state.
        /// </summary>
        internal static char Shown { get; private set; }
        /// <summary>
        /// Set once, from the first verified 'o' state, as now plus the server's DeadlineS; 0 means
        /// not yet set.
        /// </summary>
        internal static double DeadlineAt { get; private set; }
        /// <summary>
        /// Names in "g:slot" form of holds released or ended in this room; FenceHolds stops fencing
        /// for them.
        /// </summary>
        private static readonly HashSet<string> _ended = new HashSet<string>(StringComparer.Ordinal);
        internal static string EndedName { get; private set; }
        internal static double EndedAt { get; private set; } = -1000.0;
        internal static bool EndedBySecond { get; private set; }
        /// <summary>
        /// Sent with every heartbeat; never null, because NoteBoundary turns null into "".
        /// </summary>
        internal static string LastBoundaryDigest = "";
        private static string _room;
        /// <summary>
        /// Cut whose end the master's writer is still completing; Tick keeps ticking the writer for
        /// it after TeamHold.Cut has moved on.
        /// </summary>
        private static TeamHoldRules.DropCut _endingCut;
        private static string _releasedFor;
        /// <summary>
        /// Also serves as the expected value for the next compare-and-set in place of the live
        /// property, and is cleared whenever this client is not master.
        /// </summary>
        private static string _thSent;                         // THROTTLE only — never acceptance authority

        /// <summary>
        /// Resetting _lastBeat makes the next Tick send the new digest without waiting out BeatS.
        /// </summary>
        internal static void NoteBoundary(string d) { LastBoundaryDigest = d ?? ""; _lastBeat = -1000.0; }
        /// <summary>
        /// Pending replay for the actor bound to the current hold; it is invalidated when the hold
        /// id or slot changes.
        /// </summary>
        private static TeamHoldReturn.ReplayWork _survivorReplay;
        /// <summary>
        /// Starts a replay only when the bound actor's player is in PlayerManager's list, has a
        /// PlayerID equal to the cut's slot and owns its view; otherwise it returns and the next
        /// 'b' or 'e' tick tries again.
        /// </summary>
        private static void SurvivorReplay(TeamHoldRules.DropCut cut, TeamHoldRules.HoldKey k)
        {
            if (cut == null || k == null || k.BoundActor <= 0) return;
            if (_survivorReplay != null && (_survivorReplay.HoldId != k.HoldId || _survivorReplay.Slot != cut.Slot))
                TeamHoldReturn.InvalidateReplay(ref _survivorReplay);
            if (_survivorReplay == null)
            {
                var pm = PlayerManager.instance;
                if (pm == null || pm.players == null) return;
                var p = pm.GetPlayerWithActorID(k.BoundActor);
                if (p == null || p.PlayerID != cut.Slot || p.data == null || p.data.view == null
                    || p.data.view.OwnerActorNr != k.BoundActor || !pm.players.Contains(p)) return;
                _survivorReplay = TeamHoldReturn.Replay(false, cut.Slot, k.HoldId, k.BoundActor);
            }
        }
        /// <summary>
        /// Returns true, after releasing the slot, only once the replay is ready for this hold and
        /// slot; otherwise Tick carries on with the 'e' state.
        /// </summary>
        private static bool SurvivorEntered(TeamHoldRules.DropCut cut, TeamHoldRules.HoldKey k)
        {
            SurvivorReplay(cut, k);
            if (!TeamHoldReturn.ReplayReady(_survivorReplay, k.HoldId, cut.Slot)) return false;
            Release(cut);
            return true;
        }

        /// <summary>
        /// Unscaled time keeps beat, verify and ceiling timers running while the game's time scale
        /// changes.
        /// </summary>
        private static double Now => UnityEngine.Time.unscaledTime;

        /// <summary>
        /// Increasing _readGen makes any VerifyRead callback still in flight discard its answer,
        /// and clearing _lastVerify lets the next read go out at once.
        /// </summary>
        private static void ForgetRead()
        {
            _server = null; _readGen++;
            _obsTh = null;
            _lastVerify = -1000.0;
        }

        /// <summary>
        /// A new drop starts fresh ceilings with cut.At as the first 'p' sighting and drops any
        /// writer or ending cut left from the previous hold.
        /// </summary>
        internal static void OnDrop(TeamHoldRules.DropCut cut)
        {
            _ceil = new TeamHoldRules.Ceilings();
            _ceil.SawP(cut.At);
            ForgetRead(); _writer = null; _endingCut = null;
            TeamHoldReturn.InvalidateReplay(ref _survivorReplay);
            Shown = 'p'; DeadlineAt = 0;
        }
        internal static void Reset()
        {
            TeamHoldReturn.InvalidateReplay(ref _survivorReplay);
            _writer = null; ForgetRead(); _ceil = new TeamHoldRules.Ceilings();
            // A closing state ('e' back, 'x' ended) keeps the banner's closing line past a leave.
            _wasMaster = false; if (Shown != 'e' && Shown != 'x') Shown = '\0';
            _room = null; _endingCut = null; _thSent = null;
            _ended.Clear(); }

        /// <summary>
        /// Example: g "ab" and slot 3 give "ab:3".
        /// </summary>
        private static string HoldName(string g, int slot) => g + ":" + slot.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Tells callers whether to hold back while a hold is pending: false in an unflagged room,
        /// true while a cut is active, otherwise decided by the room's "cr_th" property.
        /// </summary>
        internal static bool FenceHolds()
        {
            if (!TeamHoldRules.Flagged(TeamHoldWriter.CurrentRoom())) {
                return false;
            }
            if (TeamHold.Cut != null) {
                return true;
            }
            string p = TeamHoldWriter.RoomProp("cr_th");
            if (!TeamHoldRules.FenceWaits(p)) {
                return false;
            }
            TeamHoldRules.HoldKey k;
            // An unparseable property still fences; a parsed one fences only if this client has
            // not already released or ended that hold.
            return !TeamHoldRules.TryParseHold(p, out k) || !_ended.Contains(HoldName(k.G, k.Slot));
        }

        /// <summary>
        /// Runs the whole hold loop once, in this order: heartbeat, finishing a previous cut's
        /// ending, the master's writer, verifying the room property, acting on it, and the ceiling
        /// check.
        /// </summary>
        internal static void Tick()
        {
            string room = TeamHoldWriter.CurrentRoom();
            if (!TeamHoldRules.Flagged(room)) return;
            // Entering a different room wipes all hold state before anything else runs.
            if (!string.Equals(room, _room, StringComparison.Ordinal)) { Reset(); _room = room; }
            var now = Now;
            Beat(now, room);
            var cut = TeamHold.Cut;
            // Keeps driving an earlier cut's End to completion while this client is master and the
            // writer is still in the Ending phase; errors are swallowed so the current cut still
            // runs.
            if (_writer != null && _endingCut != null && !ReferenceEquals(_endingCut, cut) &&
                Photon.Pun.PhotonNetwork.IsMasterClient && _writer.P == TeamHoldRules.Writer.Phase.Ending)
            {
                try { Perform(_writer.Tick(now), _endingCut); }
                catch { }
            }
            // Remembering master status with no cut means a client that was already master does
            // not count as promoted when a cut later appears.
            if (cut == null) { _wasMaster = Photon.Pun.PhotonNetwork.IsMasterClient; return; }
            var master = Photon.Pun.PhotonNetwork.IsMasterClient;
            // A client that is not master forgets its last write, so after a later promotion its
            // compare-and-set starts from the live property.
            if (!master) _thSent = null;
            if (master)
            {
                try { RunWriter(now, cut, !_wasMaster); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[HOLD] writer error: " + e.Message);
                    // A writer failure ends the hold locally and skips verification for this tick.
                    EndLocal(now, null, "writer_error");
                    return;
                }
            }
            _wasMaster = master;
            var p = TeamHoldWriter.RoomProp("cr_th");
            // The property applies only when its slot and g both match the current cut.
            bool prop = TeamHoldRules.TryParseHold(p, out var k) && k.Slot == cut.Slot && k.G == cut.G;
            if (prop)
            {
                if (!string.Equals(p, _obsTh, StringComparison.Ordinal)) { ForgetRead(); _obsTh = p; }
                // A 'p' state only feeds the ceiling; any other state with a hold id starts a
                // throttled server read.
                if (k.State == 'p') _ceil.SawP(now);
                else if (!string.IsNullOrEmpty(k.HoldId)) VerifyRead(now, k.HoldId);
                // _server may still be null, or may describe an older property, until a fresh read
                // answers.
                var verdict = TeamHoldRules.Verify(k, _server);
                if (verdict == TeamHoldRules.Verdict.End) { EndLocal(now, k, "unverified_" + k.State); return; }
                if (verdict == TeamHoldRules.Verdict.Act)
                {
                    // For 'b' and 'e', the bound actor comes from the verified server answer
                    // rather than from the property string.
                    if (k != null && (k.State == 'b' || k.State == 'e') && _server != null) k.BoundActor = _server.BoundActor;
                    switch (k.State)
                    {
                        case 'o': _ceil.SawO(now, k.HoldS); if (DeadlineAt <= 0 && _server != null) DeadlineAt = now + _server.DeadlineS; break;
                        case 'c': _ceil.SawC(now); break;
                        case 'b':
                            _ceil.SawC(now);
                            // Hand-over, replay start and latch release each have their own try,
                            // so one failing does not block the others.
                            try { TeamHoldReturn.OnVerifiedBound(cut, k, _server); }
                            catch (Exception e) { Plugin.Log.LogWarning("[HOLD] hand-over: " + e.Message); }
                            try { SurvivorReplay(cut, k); } catch { }
                            try { if (TeamHoldRules.ReleaseAtBind(k, ref _releasedFor)) RoomActors.ReleaseCoveredLatches(); }
                            catch { }
                            break;
                        // Returning once the survivor has entered skips NoteShown, because Release
                        // has already set Shown to 'e'.
                        case 'e': _ceil.SawC(now); try { if (SurvivorEntered(cut, k)) return; } catch { } break;
                        // Expires with the server's closing reason when it has one, otherwise with
                        // "closed".
                        case 'x': TeamHold.Expire(_server != null && !string.IsNullOrEmpty(_server.ClosedReason) ? _server.ClosedReason : "closed"); return;
                    }
                    // Called before Shown changes so it receives both the old and the new state.
                    TeamHoldRules.NoteShown(Shown, k.State, cut.Slot);
                    Shown = k.State;
                }
            }
            // The ceiling is checked even without a matching property; then no key is passed on.
            if (_ceil.Passed(now)) EndLocal(now, prop ? k : null, "ceiling");
        }

        /// <summary>
        /// The master with a writer ends the hold through the writer and keeps the cut as
        /// _endingCut; any other client posts the end itself when it knows a hold id. In both cases
        /// the local cut expires.
        /// </summary>
        internal static void EndLocal(double now, TeamHoldRules.HoldKey k, string reason)
        {
            var cut = TeamHold.Cut; if (cut == null) return;
            // Falls back to the writer's key when no parsed key was passed, as with writer errors.
            var hid = k != null ? k.HoldId : (_writer != null && _writer.Key != null ? _writer.Key.HoldId : null);
            if (Photon.Pun.PhotonNetwork.IsMasterClient && _writer != null) { _endingCut = cut; try { Perform(_writer.End(now, reason), cut); } catch { } }
            else if (!string.IsNullOrEmpty(hid)) TeamHoldNet.Call("POST", TeamHoldNet.PathEnd(hid), TeamHoldNet.EndBody(MatchTracker.LocalSteamId, reason), (st, body) => { });
            TeamHold.Expire(reason);
        }

        /// <summary>
        /// Marks the slot released: the banner shows 'e' with the leaver's name, and FenceHolds
        /// stops fencing this hold.
        /// </summary>
        private static void Release(TeamHoldRules.DropCut cut)
        {
            Shown = 'e'; EndedName = cut.Name; EndedAt = Now;
            Plugin.Log.LogInfo("[HOLD] released slot=" + cut.Slot.ToString(CultureInfo.InvariantCulture) + " g=" + cut.G);
            _ended.Add(HoldName(cut.G, cut.Slot));
            TeamHold.Released();
        }

        /// <summary>
        /// Records an end for the banner; the second flag is kept as EndedBySecond.
        /// </summary>
        internal static void NoteEnded(TeamHoldRules.DropCut cut, bool second)
        {
            TeamHoldReturn.InvalidateReplay(ref _survivorReplay);
            Shown = 'x'; EndedName = cut != null ? cut.Name : null; EndedBySecond = second; EndedAt = Now;
            if (cut != null) _ended.Add(HoldName(cut.G, cut.Slot));
        }

        /// <summary>Async verified read: the generation fences every completion, so an older answer
        /// can never overwrite a newer one.</summary>
        private static void VerifyRead(double now, string holdId)
        {
            // Throttles reads to one per VerifyS seconds of unscaled time.
            if (now - _lastVerify < VerifyS) return;
            _lastVerify = now;
            int gen = _readGen;
            TeamHoldNet.Call("GET", TeamHoldNet.PathState(holdId, MatchTracker.LocalSteamId), null, (st, body) =>
            {
                // A generation captured before the call and changed since then means ForgetRead
                // ran, so the answer is discarded.
                if (gen != _readGen) return;
                // A failed or unparseable answer stores an empty StateAnswer, so _server is never
                // null after any answer.
                if (TeamHoldNet.TryParseState(st, body, out var s)) _server = s; else _server = new TeamHoldNet.StateAnswer();
            });
        }

        /// <summary>
        /// Posts a heartbeat with every non-spectator actor and its "u_id" ("" when absent), the
        /// room's pin mode and series, and the boundary digest. The timer advances before the try,
        /// so a failure waits a full BeatS.
        /// </summary>
        private static void Beat(double now, string room)
        {
            if (now - _lastBeat < BeatS) return;
            _lastBeat = now;
            try
            {
                if (RoomActors.LocalIsSpectator || PhotonNetwork.LocalPlayer == null) return;
                var actors = new List<KeyValuePair<int, string>>();
                foreach (var rp in PhotonNetwork.PlayerList)
                    if (rp != null && !RoomActors.IsSpectatorReplicated(rp))
                        actors.Add(new KeyValuePair<int, string>(rp.ActorNumber, TeamHoldWriter.PlayerProp(rp, "u_id") ?? ""));
                var pin = TeamHoldRules.PinFor(room);
                TeamHoldNet.Call("POST", "/api/v1/match/hold/beat", TeamHoldNet.BeatBody(
                    MatchTracker.LocalSteamId, pin != null ? pin.Mode : null, pin != null ? pin.SeriesId : null,
                    room, PhotonNetwork.LocalPlayer.ActorNumber, actors, LastBoundaryDigest), (st, body) => { });
            }
            catch { }
        }

        /// <summary>
        /// In the Idle phase, a "cr_th" for another hold starts a fresh open, a matching live one
        /// is adopted through OnPromoted, and a matching closed one marks the writer Done without
        /// further actions.
        /// </summary>
        private static void RunWriter(double now, TeamHoldRules.DropCut cut, bool promoted)
        {
            if (_writer == null) _writer = new TeamHoldRules.Writer();
            var acts = new List<TeamHoldRules.Writer.Action>();
            if (_writer.P == TeamHoldRules.Writer.Phase.Idle)
            {
                var prop = TeamHoldWriter.RoomProp("cr_th");
                bool promote = TeamHoldRules.TryParseHold(prop, out var p) && p.Slot == cut.Slot && p.G == cut.G;
                // Each start gets a new request id, 32 hex digits with no dashes.
                var rid = Guid.NewGuid().ToString("N");
                if (!promote)
                    acts.AddRange(_writer.OnDrop(now, cut.Slot, cut.Team, cut.G, PhotonNetwork.LocalPlayer.ActorNumber, rid));
                else if (TeamHoldRules.IsLive(p.State))
                    acts.AddRange(_writer.OnPromoted(now, p, rid));
                else { _writer.P = TeamHoldRules.Writer.Phase.Done; return; }
            }
            acts.AddRange(_writer.Tick(now));
            Perform(acts, cut);
            // Expires the cut only if the writer finished with a reason and the cut has not been
            // replaced during Perform.
            if (_writer != null && _writer.P == TeamHoldRules.Writer.Phase.Done
                && _writer.EndReason != null && ReferenceEquals(TeamHold.Cut, cut))
                TeamHold.Expire(_writer.EndReason);
        }

        /// <summary>
        /// Runs the writer's actions in order; async answers come back through the writer's On*
        /// handlers and call Perform again.
        /// </summary>
        private static void Perform(List<TeamHoldRules.Writer.Action> acts, TeamHoldRules.DropCut cut)
        {
            if (acts == null) return;
            for (int i = 0; i < acts.Count; i++)
            {
                var a = acts[i];
                switch (a.Op)
                {
                    case TeamHoldRules.Writer.Op.WriteTh:
                        {
                            // Compares against this client's last write when it has one, so a
                            // write it just made still counts as the expected value before the
                            // room property catches up.
                            var exp = _thSent ?? TeamHoldWriter.RoomProp("cr_th");
                            var cs = a.Key.Format();
                            // a directly following AppendTrd is merged into this same CAS
                            var props = new PhotonHashtable { { "cr_th", cs } };
                            // The "cr_trd" append rides on the same compare-and-set, and ++i
                            // consumes that action so it does not run again.
                            if (i + 1 < acts.Count && acts[i + 1].Op == TeamHoldRules.Writer.Op.AppendTrd)
                            {
                                var trd = acts[++i];
                                props["cr_trd"] = TeamHoldRules.TrdAppend(TeamHoldWriter.RoomProp("cr_trd"), trd.Key.G,
                                    trd.Key.Slot, trd.TrdKind);
                            }
                            // On a failed compare-and-set, _thSent and LiveGate stay unchanged and
                            // the loop moves on to the next action.
                            if (!TeamHoldWriter.CasRoomProps(props, "cr_th", exp)) { continue; }
                            _thSent = cs;
                            TeamHoldRules.LiveGate.Observe(cut != null && !string.IsNullOrEmpty(cut.Room) ? cut.Room : TeamHoldWriter.CurrentRoom(), cs);
                            break;
                        }
                    case TeamHoldRules.Writer.Op.AppendTrd:
                        var tp = new PhotonHashtable { { "cr_trd", TeamHoldRules.TrdAppend(
                            TeamHoldWriter.RoomProp("cr_trd"), a.Key.G, a.Key.Slot, a.TrdKind) } };
                        // A standalone append is written without an expected value.
                        TeamHoldWriter.CasRoomProps(tp, null, null);
                        break;
                    case TeamHoldRules.Writer.Op.PostOpen:
                        {
                            var steamId = MatchTracker.LocalSteamId;
                            // Without a signature no request is sent; the writer gets OnOpen at
                            // once with status 0 and no answer.
                            string sgn = TeamHoldNet.SignOrNull(TeamHoldNet.HoldOpenCanonical(cut.Mode, cut.Room, cut.G, cut.LeaverUid,
                                cut.Slot, cut.Team, steamId));
                            var w = _writer;
                            if (sgn == null) { Perform(w.OnOpen(Now, 0, null), cut); break; }
                            var payload = TeamHoldNet.OpenBody(w.RequestId, cut.Mode, cut.Room, cut.G, cut.LeaverUid,
                                cut.Slot, cut.Team, steamId, cut.P0, cut.P1, sgn);
                            TeamHoldNet.Call("POST", "/api/v1/match/hold/open", payload, (st, rb) =>
                            {
                                TeamHoldNet.OpenAnswer rep; TeamHoldNet.TryParseOpen(st, rb, out rep);
                                // Answers are parsed first, then ignored if the writer or cut has
                                // been replaced meanwhile.
                                if (!ReferenceEquals(w, _writer) || !ReferenceEquals(TeamHold.Cut, cut)) return;
                                Perform(w.OnOpen(Now, st, rep), cut);
                            });
                            break;
                        }
                    case TeamHoldRules.Writer.Op.GetState:
                        {
                            var w = _writer;
                            TeamHoldNet.Call("GET", TeamHoldNet.PathState(a.Key.HoldId, MatchTracker.LocalSteamId),
                                null, (st, body) =>
                            {
                                // Unparseable state answers are dropped here, whereas GetByRoom
                                // passes its status on even when parsing fails.
                                if (!TeamHoldNet.TryParseState(st, body, out var s)) return;
                                if (!ReferenceEquals(w, _writer) || !ReferenceEquals(TeamHold.Cut, cut)) return;
                                Perform(w.OnState(Now, s), cut);
                            });
                            break;
                        }
                    case TeamHoldRules.Writer.Op.GetByRoom:
                        {
                            var w = _writer;
                            TeamHoldNet.Call("GET", TeamHoldNet.PathByRoom(cut.Room, cut.G, MatchTracker.LocalSteamId), null, (st, body) =>
                            {
                                TeamHoldNet.StateAnswer s; TeamHoldNet.TryParseState(st, body, out s);
                                if (!ReferenceEquals(w, _writer) || !ReferenceEquals(TeamHold.Cut, cut)) return;
                                Perform(w.OnByRoom(Now, st, s), cut);
                            });
                            break;
                        }
                    case TeamHoldRules.Writer.Op.PostEnd:
                        {
                            var w = _writer;
                            TeamHoldNet.Call("POST", TeamHoldNet.PathEnd(a.Key.HoldId), TeamHoldNet.EndBody(
                                MatchTracker.LocalSteamId, a.Reason), (st, body) =>
                            {
                                // Only the writer's identity is checked, so an ending still
                                // completes after TeamHold.Cut has changed.
                                if (ReferenceEquals(w, _writer)) Perform(w.OnEndAnswer(Now), cut);
                            });
                            break;
                        }
                }
            }
        }
    }
}
