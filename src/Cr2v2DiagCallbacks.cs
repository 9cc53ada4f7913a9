using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using System.Linq;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CompetitiveRounds
{
    // Photon room, connection and matchmaking callbacks for competitive rooms,
    // with extra 2v2 diagnostics logged to BepInEx while a 2v2 session is active.
    public class Cr2v2DiagCallbacks : MonoBehaviour, IInRoomCallbacks, IConnectionCallbacks, IMatchmakingCallbacks
    {
        private void OnEnable()
        {
            try { PhotonNetwork.AddCallbackTarget(this); } catch { }
        }

        private void OnDisable()
        {
            try { PhotonNetwork.RemoveCallbackTarget(this); } catch { }
        }

        public void OnPlayerEnteredRoom(Photon.Realtime.Player p)
        {
            // Live-presence delta: the fighter identity fence must not see a stale
            // cached roster after this room event.
            try { RoomActors.InvalidateFighterCache(); } catch { }
            try { PoisonSync.V3RoomEvent("player-entered", p); } catch { }
            AvatarDefaults.Evaluate("E3-entered");
            // Classify the arrival: a spectator, or an unauthorized entrant that is
            // recorded as rejected.
            bool nonpilotArrival = false;
            try
            {
                // The spectator check is tried first, so a spectator is never recorded as rejected
                // even if it also looks unauthorized.
                if (RoomActors.IsSpectator(p)) nonpilotArrival = true;
                else if (RoomActors.IsUnauthorized(p)) RoomActors.RecordRejected(p);
            }
            catch { }
            // A replicated spectator is not a roster change.
            bool replicatedNonpilot = false;
            try { replicatedNonpilot = RoomActors.IsSpectatorReplicated(p); } catch { }
            // A replicated spectator joining leaves the roster unchanged. If the check throws, the
            // arrival counts as a roster change.
            try { if (!replicatedNonpilot) PoisonSync.NoteRosterChange("PlayerEntered"); } catch { }
            try
            {
                // Only the master records spectator entries and asks the server to validate
                // actors, so exactly one client sends that request.
                if (RoomActors.IsSpectator(p) && PhotonNetwork.IsMasterClient)
                {
                    SpectatorSync.MasterNoteSpectatorEntered(p);
                    ApiClient.SpectateValidateActors();
                }
            }
            catch { }

            // Proactive public-cosmetic seed for the late joiner
            try
            {
                if (RoomActors.IsSpectator(p) && !RoomActors.LocalIsSpectator && Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(ResendLocalFaceForSpectator());
            }
            catch { }

            // Wake for late replication via the dirty path
            try { FaceResync.Schedule("player-entered"); } catch { }

            // Master-only: close the room cooperatively when an unauthorized
            // entrant has been recorded as rejected.
            try
            {
                // Spectators are excluded through nonpilotArrival, so only a fighter-slot entrant
                // already recorded as rejected triggers the close.
                if (FfaLateEntry.MasterMaySend() && !nonpilotArrival && RoomActors.IsRejected(p))
                {
                    Plugin.Log.LogWarning($"[SPECTATE] close requested for unauthorized entrant actor {p?.ActorNumber} (cooperative)");
                    RoomActors.CooperativeClose(p);
                }
            }
            catch { }

            // If a new player joins and we're already in a competitive room,
            // republish the face so the late joiner sees what we are.
            try
            {
                if (CompetitiveRoomDetect.IsCompetitiveRoom() && !RoomActors.LocalIsSpectator)
                {
                    FacePublisher.PublishLocal();
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[POPUP] PlayerEntered face republish: {ex.Message}"); }

            // Everything after this point is logging only, gated on an active 2v2 diag session.
            if (!Diag2v2.IsActive()) return;
            try
            {
                int pid = -1, tid = -1;
                if (p.CustomProperties != null)
                {
                    if (p.CustomProperties.ContainsKey("p_id"))
                        int.TryParse(p.CustomProperties["p_id"].ToString(), out pid);
                    if (p.CustomProperties.ContainsKey(Player.VAR_TEAMID))
                        int.TryParse(p.CustomProperties[Player.VAR_TEAMID].ToString(), out tid);
                }
                Plugin.Log.LogInfo($"[2v2-DIAG] PlayerEntered: nick='{p.NickName}' actor={p.ActorNumber} p_id={pid} t_id={tid} {Diag2v2.DescribeRoom()}");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[2v2-DIAG] PlayerEntered log error: {ex.Message}"); }
        }

        // The team a player advertises in its own props, or -1 when unreadable.
        private static int TeamIdOf(Photon.Realtime.Player pl)
        {
            try
            {
                // A null player, null props, or a missing or unparsable team all give -1, and
                // callers treat any negative value as an unknown team.
                if (pl == null || pl.CustomProperties == null) return -1;
                if (!pl.CustomProperties.TryGetValue(Player.VAR_TEAMID, out object v)) return -1;
                return DcReporterElection.ParseTeamId(v);
            }
            catch { return -1; }
        }
        
        private static long SteamIdOf(Photon.Realtime.Player pl)
        {
            try
            {
                // Every rejection path returns -1, so callers can treat a value of 0 or less as
                // "no Steam id".
                if (pl == null || pl.CustomProperties == null) return -1;

                // u_id acceptance logic (same rules used elsewhere in this file).
                object v;
                if (!pl.CustomProperties.TryGetValue("u_id", out v) || v == null)
                    return -1;

                var s = v.ToString();
                // The "photon_" prefix marks a non-Steam id; without this check a numeric-looking
                // Photon id could pass the parse below.
                if (string.IsNullOrEmpty(s) || s.StartsWith("photon_")) return -1;

                long sid;
                if (!long.TryParse(s, out sid) || sid <= 0) return -1;
                return sid;
            }
            catch { return -1; }
        }

        public void OnPlayerLeftRoom(Photon.Realtime.Player p)
        {
            // Live-presence delta — refresh the fighter identity fence before any
            // termination decision below re-reads the fighter census.
            try { RoomActors.InvalidateFighterCache(); } catch { }
            try { PoisonSync.V3RoomEvent("player-left", p); } catch { }
            AvatarDefaults.Evaluate("E11-left");
            // The leave is noted before the plan is built, so the DC report sync already knows
            // this actor is gone when the plan is armed or reported.
            try { DcReportSync.NoteActorLeft(p); } catch { }
            // A leaver counts as a spectator when marked as one, when complete
            // replication shows no fighter identity for it, or when it was
            // vetted out as an impostor, rejected or unauthorized entrant.
            bool leaverIsSpectator = false;
            try
            {
                // Any one test is enough to treat the leaver as a non-fighter. If a check throws,
                // the flag stays false and the leave is handled as a fighter's leave.
                leaverIsSpectator = RoomActors.IsNoFighter(p);
            }
            catch { }
            bool replicatedSpectator = false;
            // This is narrower than leaverIsSpectator: a locally marked, rejected or unauthorized
            // leaver still counts as a roster change unless replication also shows it as a
            // spectator.
            try { replicatedSpectator = RoomActors.IsSpectatorReplicated(p) || (RoomActors.ReplicatedIdentityGuaranteed() && !RoomActors.HasReplicatedFighterIdentity(p)) || RoomActors.IsImpostorReplicated(p); } catch { }

            // Only a fighter's leave is passed on to the match watcher.
            try { if (!leaverIsSpectator) GameStateWatcher.NotifyPlayerLeftRoom(p); }
            catch { }

            try { if (!replicatedSpectator) PoisonSync.NoteRosterChange("PlayerLeft"); }
            catch { }

            bool diag = Diag2v2.IsActive();
            if (diag)
            {
                try { Plugin.Log.LogInfo($"[2v2-DIAG] PlayerLeft: nick='{p?.NickName}' actor={p?.ActorNumber} {Diag2v2.DescribeRoom()}"); }
                catch { }
            }

            // The team hold consults the DC plan's kind as the start-eligibility
            // verdict; the attributed DC report itself only runs in a diag session.
            bool dcResult = false;
            // The plan is built inside the callback so the team hold can cut its start-eligibility
            // verdict from the same plan kind; a null plan maps to DcKind.Nothing. When the hold
            // reports it handled the leave, no second report is made here.
            try { dcResult = TeamHold.OnLeave(p, cut => { var pl = BuildDcPlan(p, leaverIsSpectator); cut.Eligibility = pl != null ? pl.Kind : TeamHoldRules.DcKind.Nothing; return pl; }); }
            catch { dcResult = false; }
            // Outside a diag session the leave stops here, after the hold has seen it, so no
            // attributed DC report is ever sent without an active 2v2 diag session.
            if (dcResult || !diag) return;

            // The attributed whole-team-DC report (same plan the verdict was cut from).
            try { ExecuteDcPlan(BuildDcPlan(p, leaverIsSpectator)); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[2v2-DC] report error: {ex.Message}"); }
        }

        // Carries out a DC plan: logs its lines, then arms the fallback or reports.
        internal static void ExecuteDcPlan(DcPlan plan)
        {
            if (plan == null) return;
            foreach (var l in plan.Logs) Plugin.Log.LogInfo(l);
            switch (plan.Kind)
            {
                // StandDown, Nothing and any other kind only log their lines and send nothing.
                default:
                    return;
                case TeamHoldRules.DcKind.Fallback:
                    // A Fallback seat does not post; it arms the sync to watch the elected seat
                    // and report only if that seat's report reaches no terminal outcome.
                    DcReportSync.ArmFallback(plan.SeriesId, plan.Elected, plan.MyId,
                        plan.DcSteamId, plan.ObservedRoom, plan.Survivors);
                    return;
                case TeamHoldRules.DcKind.Prompt:
                case TeamHoldRules.DcKind.Floor:
                    // Prompt and Floor post directly. The trailing false is a fixed argument to
                    // the report call.
                    ApiClient.ReportTeamSeriesDc(plan.SeriesId, plan.MyId, plan.DcSteamId,
                        plan.T1Points, plan.T2Points, plan.ObservedRoom, false);
                    Plugin.Log.LogInfo($"[2v2-DC] reporter={plan.MyId} dc={plan.DcSteamId} " +
                        $"series={plan.SeriesId} pts={plan.T1Points}/{plan.T2Points} census={plan.Census} " +
                        $"room={plan.ObservedRoom} (prompt)");
                    return;
            }
        }

        private Cr2v2DiagCallbacks.DcPlan BuildDcPlan(Photon.Realtime.Player p, bool leaverIsSpectator)
        {
            if (!Diag2v2.IsActive()) return null;
            // OVT and FFA must not feed 2v2 reporting rules, even if a stale
            // active series id survives.
            if (Diag2v2.IsOvt() || Diag2v2.IsFfa()) return null;
            if (leaverIsSpectator) return null;
            if (p == null) return null;
            string seriesId = ApiClient.ActiveTeamSeriesId;
            if (string.IsNullOrEmpty(seriesId)) return null;

            // Inside the match only: a leave during the assembly phase is not reported.
            if (!GameStateWatcher.IsInMatch)
            {
                Plugin.Log.LogInfo($"[2v2-DC] suppressed during assembly phase " +
                    $"(IsInMatch=false), leaver='{p?.NickName}' actor={p?.ActorNumber}");
                return null;
            }
            // The leaver's Steam id, from the paired u_id custom prop.
            string leaverUid = null;
            if (p.CustomProperties != null)
            {
                if (p.CustomProperties.ContainsKey("u_id"))
                    leaverUid = p.CustomProperties["u_id"]?.ToString();
                if (string.IsNullOrEmpty(leaverUid)
                    && p.CustomProperties.ContainsKey("unity_id"))
                    leaverUid = p.CustomProperties["unity_id"]?.ToString();
            }
            if (string.IsNullOrEmpty(leaverUid) && !string.IsNullOrEmpty(p.UserId))
                leaverUid = p.UserId;
            // A missing id, or one with the "photon_" prefix, is not a Steam id, so the plan is
            // abandoned rather than reporting a non-Steam identity. The lookup order is u_id, then
            // unity_id, then the Photon UserId.
            if (string.IsNullOrEmpty(leaverUid) || leaverUid.StartsWith("photon_")) return null;
            string myId = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(myId)) return null;
            long mySteamId;
            if (!long.TryParse(myId, out mySteamId)) return null;

            int leaverTeam = TeamIdOf(p);
            int myTeam = TeamIdOf(PhotonNetwork.LocalPlayer);
            // Both teams must parse to 0 or more before the teams are trusted. TeamIdOf returns -1
            // for any missing or unreadable value.
            bool teamsKnown = leaverTeam >= 0 && myTeam >= 0;

            // In-match survivors by actor number (excluding the leaver and
            // replicated spectators) with their as-received team ids.
            var survivors = new List<Photon.Realtime.Player>();
            // Survivors are taken from the full player list, not the fighter census, and exclude
            // only the leaver and replicated spectators. If any step throws, the list is emptied
            // rather than left partial, so the census election sees no survivors instead of a
            // truncated set.
            try { foreach (var c in PhotonNetwork.PlayerList)
                if (c != null && c.ActorNumber != p.ActorNumber && !RoomActors.IsSpectatorReplicated(c))
                    survivors.Add(c); }
            catch { survivors.Clear(); }
            int ineligible = -1;
            // ineligible stays -1 unless AllCapable names a survivor that does not advertise
            // cr_dc2. The refusal log below uses it as an actor number only when it is 0 or more.
            bool allCapable = DcReportSync.AllCapable(survivors, out ineligible);
            var survivorInfos = new List<TeamHoldRules.DcSurvivor>();
            for (int i = 0; i < survivors.Count; i++)
                survivorInfos.Add(new TeamHoldRules.DcSurvivor(
                    SteamIdOf(survivors[i]), TeamIdOf(survivors[i]),
                    survivors[i].IsLocal, survivors[i].ActorNumber));
            // Diagnostic only - names the post-OnPlayerLeftRoom snapshot.
            string observedRoom = "";
            try { observedRoom = PhotonNetwork.InRoom ? (PhotonNetwork.CurrentRoom?.Name ?? "") : ""; }
            catch { }
            var plan = new Cr2v2DiagCallbacks.DcPlan { SeriesId = seriesId, MyId = myId,
                DcSteamId = leaverUid, ObservedRoom = observedRoom, Survivors = survivors };
            // SteamIdOf(p) applies the stricter acceptance rule (a positive long with no "photon_"
            // prefix), so it can be -1 even when leaverUid was accepted above.
            var prescription = TeamHoldRules.DecideDc(mySteamId, myTeam, leaverTeam,
                SteamIdOf(p), allCapable, ineligible, survivorInfos, FloorCensus(p));
            plan.Kind = prescription.Kind;
            plan.Census = prescription.Unique;
            // A unique census result means one seat was elected from the full replicated census.
            // Only the Prompt seat falls through to the points snapshot; StandDown and the
            // watching seat return early without points.
            if (prescription.Unique)
            {
                if (prescription.Kind == TeamHoldRules.DcKind.StandDown) return plan;
                if (prescription.Kind == TeamHoldRules.DcKind.Prompt)
                    plan.Logs.Add("[2v2-DC] elected from the replicated census (2/2 teams, " +
                        "four distinct ids, every survivor advertising cr_dc2) — the one prompt reporter");
                else
                {
                    // Standby watches the elected seat for a terminal outcome of
                    // its report (cr_dcr).
                    Photon.Realtime.Player elected = null;
                    for (int i = 0; i < survivors.Count; i++)
                        if (survivors[i].ActorNumber == prescription.ElectedActor) { elected = survivors[i]; break; }
                    plan.Elected = elected;
                    plan.Logs.Add("[2v2-DC] not the elected seat — watching actor " +
                        (elected != null ? elected.ActorNumber.ToString() : "?") +
                        " for a terminal outcome of its report (cr_dcr); this seat posts NOTHING until one is known");
                    return plan;
                }
            }
            else
            {
                // Three survivors with both teams known would be a full 2v2 minus the leaver, so
                // the only thing that blocks the census arm here is a survivor missing cr_dc2.
                if (teamsKnown && survivors.Count == 3 && !allCapable)
                    plan.Logs.Add("[2v2-DC] census arm refused: " +
                        (ineligible >= 0 ? $"actor {ineligible}" : $"a survivor") +
                        " does not advertise cr_dc2 — floor election (that seat runs its own build's rule)");
                // Anything other than Floor returns without points, so only Prompt and Floor plans
                // carry a score snapshot, and those are the only kinds ExecuteDcPlan reports.
                if (prescription.Kind != TeamHoldRules.DcKind.Floor) return plan;
                if (prescription.ConsistentView)
                    plan.Logs.Add(myTeam == leaverTeam
                        ? "[2v2-DC] reporting from a consistent 2/2 view as the seat advertising " +
                          "the leaver's team (the server refuses it if that team is true; " +
                          "the lower id of the other team reports as well)"
                        : "[2v2-DC] reporting from a consistent 2/2 view as the lower id of " +
                          "the team that stayed");
                else if (!teamsKnown)
                    plan.Logs.Add($"[2v2-DC] reporting with the teams unreadable (my t_id={myTeam}, " +
                        $"leaver t_id={leaverTeam}); the server accepts only the team that stayed");
                else if (!prescription.OnFloor)
                    plan.Logs.Add("[2v2-DC] reporting as the non-disconnected team's lowest id " +
                        "(the two lowest ids in the room report as well)");
            }
            // Points snapshot, taken here.
            plan.T1Points = GameStateWatcher.LastP1Points;
            plan.T2Points = GameStateWatcher.LastP2Points;
            return plan;
        }

        // The census for the floor sub-rule: every other active fighter with its
        // replicated u_id Steam id where present and its team id.
        private static IEnumerable<DcReporterElection.Peer> FloorCensus(Photon.Realtime.Player p)
        {
            foreach (var c in RoomActors.ActiveFighters())
            {
                // The local player is skipped along with the leaver, so the floor census lists
                // only the other peers. A peer with no u_id is still yielded, with a null uid.
                if (c == null || c.ActorNumber == p.ActorNumber || c.IsLocal) continue;
                string uid = null;
                if (c.CustomProperties != null && c.CustomProperties.ContainsKey("u_id"))
                    uid = c.CustomProperties["u_id"]?.ToString();
                yield return new DcReporterElection.Peer(uid, TeamIdOf(c));
            }
        }

        private static IEnumerator ResendLocalFaceForSpectator()
        {
            yield return new WaitForSecondsRealtime(2.0f);
            FaceResync.TrySendLocalFace("SPECTATE");
        }

        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player target, Hashtable changedProps)
        {
            try { DcReportSync.NoteActorProps(target); }
            catch { }
            try { PoisonSync.V3PropsChanged(target, changedProps); }
            catch { }
            try { PopupCarriers.Arrived(target, changedProps); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[POPUP] carrier arrival failed: {ex.Message}"); }
            AvatarDefaults.Evaluate("E4-props");
            try
            {
                if (changedProps == null) return;
                // changedProps is a delta, so only a change to one of these four identity keys in
                // this update refreshes the roster.
                bool touchedIdentity = changedProps.ContainsKey("u_id")
                    || changedProps.ContainsKey("cr_spec")
                    || changedProps.ContainsKey("cr_spec_lease")
                    || changedProps.ContainsKey("cr_prox1");
                if (!touchedIdentity) return;
                // Only identity props refresh the roster; ordinary traffic
                // (changedProps is a delta, not full state) leaves the cache intact.
                RoomActors.NoteRosterIdentityChange();
            }
            catch { }
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            AvatarDefaults.Evaluate("E12-roomprops");
            try { TeamHoldPick.OnRoomProps(propertiesThatChanged); }
            catch { }
        }

        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            try { FfaMapScale.OnMasterClientSwitched(); }
            catch { }
            try { FfaMode.OnMasterClientSwitched(); }
            catch { }
            try { FfaLateEntry.OnMasterSwitched(newMasterClient); }
            catch { }
            // A spectator that became master hands master over to a fighter,
            // or leaves to the menu when there is none.
            try
            {
                // Only the client that became master and is spectating acts, so exactly one client
                // performs the handoff.
                if (!FfaLateEntry.FenceMaster() && newMasterClient != null && newMasterClient.IsLocal
                    && SpectatorSession.IsLocalSpectator)
                {
                    // Master goes to the first active fighter. With no fighter left, the spectator
                    // leaves rather than keep holding master.
                    Photon.Realtime.Player[] others = RoomActors.ActiveFighters();
                    if (others.Length > 0)
                    {
                        Plugin.Log.LogWarning($"[SPECTATE] became master — transferring to fighter actor {others[0].ActorNumber}");
                        PhotonNetwork.SetMasterClient(others[0]);
                    }
                    else
                    {
                        SpectatorSync.LeaveToMenu("no fighter to hold master");
                    }
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPECTATE] master handoff: {ex.Message}"); }
            if (!Diag2v2.IsActive()) return;
            try { Plugin.Log.LogInfo($"[2v2-DIAG] MasterClientSwitched: new='{newMasterClient?.NickName}' actor={newMasterClient?.ActorNumber}"); }
            catch { }
        }

        public void OnConnected() { }
        public void OnConnectedToMaster()
        {
            try { RegionPingSweep.NoteConnectedToMaster(); }
            catch { }
        }
        public void OnDisconnected(DisconnectCause cause)
        {
            // Record the disconnect with its cause, outside the diag gate.
            try
            {
                // One timestamp is shared by the disconnect note and the notice check, so both see
                // the same moment.
                double now = TransportExit.NowSeconds();
                string causeText = cause.ToString();
                TransportExit.NoteDisconnect(causeText, now);
                bool noticeRaised = TransportExit.NoteDisconnectNotice(causeText, now);
                bool seatCanDraw = false;
                // If either flag cannot be read, the seat is logged as unable to draw.
                try { seatCanDraw = !BroadcastMode.IsBroadcastIdentity && !RoomActors.LocalIsSpectator; }
                catch { }
                Plugin.Log.LogInfo($"[LAG-DIAG] transport notice handover cause={causeText} " +
                    $"raised={noticeRaised} seatCanDraw={seatCanDraw}");
            }
            catch { }
            try { H2HSummary.Invalidate(); }
            catch { }
            try { GameStateWatcher.ClearSessionUuid(); }
            catch { }
            try { SawTargetSync.ResetForRoomChange(); } catch { }
            try { DcReportSync.ResetForRoomChange(); } catch { }
            try { CardDrawEvidence.FreezeRoomFacts(); } catch { }
            try { RoomRules.ResetLatched(); } catch { }
            try { VanillaCardSequence.OnRoomLeft(); } catch { }
            AvatarDefaults.Evaluate("E7-disconnect");
            try { NetworkReplicaDiagnostics.OnRoomLeft(); } catch { }
            try { SpectatorJoiner.NoteJoinSettled($"disconnected ({cause})"); } catch { }
            try { SpectatorTeardownProbe.CloseWindow("disconnected"); } catch { }
            // The disconnect is logged only while a 2v2 slot is pending, meaning PendingSlot is 0
            // or more.
            if (Diag2v2.PendingSlot() < 0) return;
            try { Plugin.Log.LogWarning($"[2v2-DIAG] Disconnected: cause={cause} stack={Diag2v2.ShortStack()}"); }
            catch { }
        }
        public void OnRegionListReceived(RegionHandler regionHandler) { }
        public void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public void OnCustomAuthenticationFailed(string debugMessage) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message)
        {
            if (Diag2v2.PendingSlot() < 0) return;
            Plugin.Log.LogWarning($"[2v2-DIAG] CreateRoomFailed: code={returnCode} msg={message}");
        }
        public void OnJoinedRoom()
        {
            try
            {
                // The room name defaults to an empty string, so a missing current room still
                // records a join. A null return means there is nothing to log.
                string tgn = TeamGameNumber.Live.NoteRoomJoined(
                    PhotonNetwork.CurrentRoom?.Name ?? "");
                if (tgn != null) Plugin.Log.LogInfo(tgn);
            }
            catch { }
            AvatarDefaults.Evaluate("E2-joined");
            try
            {
                Room jr = PhotonNetwork.CurrentRoom;
                JoinTimeline.Step("joined_room", "actors=" + (jr != null ? jr.PlayerCount : 0) + "/" + (jr != null ? jr.MaxPlayers : 0) + " master=" + (PhotonNetwork.IsMasterClient ? "true" : "false") + " actor=" + (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0));
            }
            catch { }
            // Transport-exit state is cleared on every join, so an earlier room's disconnect
            // notice cannot carry over.
            try { TransportExit.ResetAll(); } catch { }
            try { NetworkReplicaDiagnostics.OnRoomJoined(); } catch { }
            try { SawTargetSync.ResetForRoomChange(); } catch { }
            try { DcReportSync.ResetForRoomChange(); } catch { }
            try { GameStateWatcher.MintSessionUuid(); } catch { }
            try { MusicStreamProbe.OnRoomJoined(); } catch { }
            string joinedRoom = null;
            bool hadRoom = false;
            // Because the current room is read after the join, joinedRoom names the room just
            // joined, and hadRoom is true whenever that room has a name.
            try { joinedRoom = PhotonNetwork.CurrentRoom?.Name; hadRoom = joinedRoom != null; }
            catch { }
            try { ApiClient.OnRoomJoined(joinedRoom, hadRoom); }
            catch { }
            try { H2HSummary.OnJoinedRoom(); } catch { }
            try { SpectatorJoiner.NoteJoinSettled("joined"); } catch { }
            // When the broadcast fence claims the join, every step below is skipped, including the
            // roster reset and the face publish.
            try { if (BroadcastMode.OnJoinedRoomFence()) return; }
            catch { }
            // Reset public roster cache on every room join.
            try { RoomActors.OnJoinedNewRoom(); }
            catch { }
            // Re-arm master-client protocol authority for the new room.
            try { SpectatorSync.MasterResetSpectatorState(); }
            catch { }
            // Local chat mute state follows the newly joined room.
            try { CompetitiveUI.PublishChatMuteState(); }
            catch { }
            try { GameStateWatcher.ResetSpectateAttestEdges(true); }
            catch { }
            // Rooms are not tournaments unless the "sct-" prefix says so and we
            // are not spectating.
            try
            {
                // The tournament context is cleared first, so a non-"sct-" room or a spectator
                // never inherits the previous room's tournament flag.
                GameStateWatcher.ClearTournamentContext();
                if ((PhotonNetwork.CurrentRoom?.Name ?? "").StartsWith("sct-", StringComparison.Ordinal)
                    && !SpectatorSession.IsLocalSpectator)
                    GameStateWatcher.SetTournamentContext(true, "");
            }
            catch { }
            try { EscMenuLeaveGuard.Disarm(); } catch { }
            try { EscLeaveRow.OnRoomJoined(); } catch { }
            try { if (!SpectatorSession.IsLocalSpectator && CompetitiveRoomDetect.IsCompetitiveRoom()) EscMenuLeaveGuard.Arm(); }
            catch { }
            try
            {
                // A spectator join returns here. Card bars are the only 2v2 setup a spectator
                // gets, and it gets no forced start or assembly poll.
                if (SpectatorSession.IsLocalSpectator)
                {
                    SpectatorSync.OnJoinedSpectatorRoom();
                    try
                    {
                        if (Diag2v2.IsActive() && Plugin.Instance != null)
                            Plugin.Instance.StartCoroutine(Setup4PlayerCardBarsWhenReady());
                    }
                    catch (System.Exception ex) { Plugin.Log.LogWarning($"[SPECTATE] card-bar setup start: {ex.Message}"); }
                    return;
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[SPECTATE] joined-room branch: {ex.Message}"); }
            // Clear stale pending slots when the new room's name doesn't match.
            try
            {
                var roomName = PhotonNetwork.CurrentRoom?.Name ?? "";
                var roomProps = PhotonNetwork.CurrentRoom?.CustomProperties;
                bool ffaProp = roomProps != null && roomProps.ContainsKey("cr_ff");
                // A pending 2v2 slot survives in an FFA-flagged room (cr_ff) as well as in rooms
                // with the "team_" prefix. The OVT and FFA slots need their own prefixes.
                if (Plugin.Pending2v2Slot >= 0 && !ffaProp
                    && !roomName.StartsWith("team_"))
                    Plugin.ClearPending2v2Slot();
                if (Plugin.PendingOvtSlot >= 0
                    && !roomName.StartsWith("ovt_"))
                    Plugin.ClearPendingOvtSlot();
                if (Plugin.PendingFfaSlot >= 0
                    && !roomName.StartsWith("ffa_"))
                    Plugin.ClearPendingFfaSlot();
            }
            catch { }
            try { CompetitiveUI.ClearLeaverBanner(); }
            catch { }
            // Clear the local leaver rank flag.
            try
            {
                var localCPs = PhotonNetwork.LocalPlayer?.CustomProperties;
                // The leaver rank flag is reset to "0" only when it is present, which avoids a
                // property write on every join.
                if (localCPs != null && localCPs.ContainsKey("cr_lv_rk"))
                {
                    var clr = new Hashtable();
                    clr["cr_lv_rk"] = "0";
                    PhotonNetwork.LocalPlayer.SetCustomProperties(clr);
                }
            }
            catch { }
            // Cosmetic face publish, only in competitive rooms.
            if (CompetitiveRoomDetect.IsCompetitiveRoom())
            {
                try { FacePublisher.PublishLocal(); }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[POPUP] Face publish hook error: {ex.Message}"); }
                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(RepeatedCompetitiveCosmeticReapply());
            }
            // The forced activation, the overlay clear and the three coroutines below run only for
            // an active 2v2 session.
            if (!Diag2v2.IsActive()) return;
            try { Plugin.Log.LogInfo($"[2v2-DIAG] JoinedRoom: {Diag2v2.DescribeRoom()} masterClient={PhotonNetwork.LocalPlayer?.IsMasterClient ?? false}"); }
            catch { }

            // Force GM_ArmsRace.gameObject active on a late joiner.
            try
            {
                var ar = UnityEngine.Object.FindObjectOfType<GM_ArmsRace>(true);
                if (ar != null && !ar.gameObject.activeInHierarchy)
                {
                    ar.gameObject.SetActive(true);
                    Plugin.Log.LogInfo($"[2v2] Force-activated GM_ArmsRace.gameObject (vanilla path missed late joiner)");
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"[2v2] GM_ArmsRace activate failed: {ex.Message}"); }

            // Clear the "Searching..." LoadingScreen overlay on the late joiner's
            // client; the overlay is purely cosmetic.
            try
            {
                var ls = LoadingScreen.instance;
                if (ls != null)
                {
                    try { ls.searchingSystem?.Stop();   } catch { }
                    try { ls.matchFoundSystem?.Stop();  } catch { }
                    if (ls.playerNamesSystem != null)
                    {
                        foreach (var gps in ls.playerNamesSystem)
                        {
                            try { gps?.Stop(); } catch { }
                        }
                    }
                    try
                    {
                        if (ls.m_cancelText != null) ls.m_cancelText.SetActive(false);
                    }
                    catch { }
                    // m_isLoading is private — flip via reflection.
                    var miField = typeof(LoadingScreen).GetField("m_isLoading",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic);
                    // If the private field does not exist, the null-conditional call skips the
                    // write silently and the success line is still logged.
                    miField?.SetValue(ls, false);
                    Plugin.Log.LogInfo($"[2v2] Cleared LoadingScreen searching overlay (late joiner)");
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[2v2] LoadingScreen clear failed: {ex.Message}"); }

            if (Plugin.Instance != null)
            {
                // Three independent coroutines are started: a forced start after 30s at most, card
                // bars within 15s, and the assembly poll within 3s plus 22s.
                Plugin.Instance.StartCoroutine(Force2v2StartGameWhenReady());
                Plugin.Instance.StartCoroutine(Setup4PlayerCardBarsWhenReady());
                Plugin.Instance.StartCoroutine(PollAssemblyStateLoop());
            }
        }

        // Assembly-phase poller: asks the server for the team series state while
        // the 2v2 slot is pending, and leaves the room when the server canceled
        // the series for an assembly timeout. Stops once the series is canceled
        // or all four players confirmed, or after the deadline.
        private static IEnumerator PollAssemblyStateLoop()
        {
            // Wait for the room to settle before the first poll.
            yield return new WaitForSeconds(3.0f);

            // The deadline counts from after the 3s settle, so polling spans about 25s in total.
            float deadline = UnityEngine.Time.realtimeSinceStartup + 22f;

            while (UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                if (Plugin.Pending2v2Slot < 0) yield break;
                if (!PhotonNetwork.InRoom) yield break;
                string sid = ApiClient.ActiveTeamSeriesId;
                if (string.IsNullOrEmpty(sid)) yield break;

                // Fire the poll. Use a flag to wait for the response before
                // proceeding to the next interval (so if response is slow,
                // we don't pile up calls).
                bool gotResponse = false;
                // The callback can run after this iteration has moved on. It closes over
                // gotResponse, which belongs only to this iteration.
                ApiClient.PollTeamSeriesStateAssemblyOnly(sid, (status, reason, conf) =>
                {
                    gotResponse = true;
                    // Only an assembly-timeout cancel makes this client leave. Other cancel
                    // reasons end the loop below without leaving.
                    if (status == "canceled" && reason == "assembly_timeout")
                    {
                        Plugin.Log.LogWarning($"[2v2] Server canceled series (assembly_timeout, {conf}/4 confirmed) — leaving room");
                        // Surface to user before exiting.
                        try { CompetitiveUI.ShowNotification(
                            $"Match couldn't assemble — only {conf} of 4 connected. Returning to menu.",
                            new Color(1f, 0.55f, 0.2f), 6f); } catch { }
                        // Force-leave to break the dangling-client state.
                        // The local user can then re-queue normally.
                        try
                        {
                            // The slot is cleared before the leave, so the OnJoinedRoom and
                            // OnLeftRoom gates keyed on the pending slot see no stale 2v2 state.
                            Plugin.ClearPending2v2Slot();
                            if (PhotonNetwork.InRoom)
                                PhotonNetwork.LeaveRoom();
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning($"[2v2] LeaveRoom on assembly cancel failed: {ex.Message}");
                        }
                    }
                });

                // Wait briefly for the response.
                float waitUntil = UnityEngine.Time.realtimeSinceStartup + 1.5f;
                // The wait is capped at 1.5s; a slow reply does not block the loop, and no second
                // poll starts before the cap passes.
                while (!gotResponse && UnityEngine.Time.realtimeSinceStartup < waitUntil)
                    yield return null;

                // The cached state is trusted only when it belongs to this series id, so a reply
                // from an older series cannot stop the loop.
                if (ApiClient.LastSeriesStateForId == sid)
                {
                    if (ApiClient.LastSeriesStateStatus == "canceled")
                        yield break;
                    // Four confirmations means the whole 2v2 assembled, so polling stops. For
                    // example, 3 of 4 keeps polling until the deadline.
                    if (ApiClient.LastSeriesStateStatus == "active"
                        && ApiClient.LastSeriesStateConfirmations >= 4)
                        yield break;
                }

                yield return new WaitForSeconds(2f);
            }
        }

        // Re-applies the cosmetics of every other active fighter every 2s for
        // about 12s after joining a competitive room.
        private static IEnumerator RepeatedCompetitiveCosmeticReapply()
        {
            yield return new WaitForSeconds(2f);
            // The 12s window begins after the first 2s wait, so with a 2s pacing about six sweeps
            // run.
            float deadline = UnityEngine.Time.realtimeSinceStartup + 12f;
            while (UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                if (!CompetitiveRoomDetect.IsCompetitiveRoom()) yield break;
                if (!PhotonNetwork.InRoom) yield break;
                try
                {
                    var fighters = RoomActors.ActiveFighters();
                    if (fighters != null)
                    {
                        foreach (var player in fighters)
                        {
                            if (player == null) continue;
                            // The local player is compared by actor number and skipped; only
                            // remote fighters are reapplied.
                            if (PhotonNetwork.LocalPlayer != null && player.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) continue;
                            PlayerColorCosmetic.ReapplyForActor(player.ActorNumber);
                            TrailCosmetic.ReattachForActor(player.ActorNumber);
                            // Inner guard: one broken peer cannot strand the
                            // remainder of the sweep.
                            try { PlayerEffectCosmetic.ReapplyForActor(player.ActorNumber); } catch { }
                        }
                    }
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[POPUP] cosmetic reapply tick error: {ex.Message}"); }

                yield return new WaitForSeconds(2f);
            }
        }

        // Extend CardBarHandler.cardBars to one bar per player (4 for 2v2,
        // 3 for OVT). Waits for CardBarHandler.instance to be populated, then
        // uses all CardBars found in its tree, or clones the original bars with
        // a vertical offset.
        private static IEnumerator Setup4PlayerCardBarsWhenReady()
        {
            float deadline = UnityEngine.Time.realtimeSinceStartup + 15f;
            while (UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                // Only applies to OVT / 2v2 (not FFA)
                if (Diag2v2.IsFfa()) yield break;
                bool spectate = false;
                try { spectate = RoomActors.LocalIsSpectator; }
                catch { }
                // A spectator keeps going without a pending slot, because OnJoinedRoom starts this
                // coroutine for spectators where no slot exists.
                if (Diag2v2.PendingSlot() < 0 && !spectate) yield break;
                if (!PhotonNetwork.InRoom) yield break;

                CardBarHandler inst = CardBarHandler.instance;
                // Fewer than two bars means the stock pair is not yet built, and both bar0 and
                // bar1 are read below.
                if (inst == null || inst.cardBars == null || inst.cardBars.Length < 2)
                {
                    // Wait for the bar handler to initialize
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                // Already extended? Nothing else to do.
                if (inst.cardBars.Length >= (Diag2v2.IsOvt() ? 3 : 4))
                {
                    Plugin.Log.LogInfo($"[2v2] CardBars already {inst.cardBars.Length} — no extension needed");
                    yield break;
                }

                try
                {
                    // Use ALL CardBars found in the handler's tree (including
                    // inactive) directly when there are at least 4.
                    var allFound = inst.GetComponentsInChildren<CardBar>(true);
                    // At least 4 bars found in the tree replaces the array outright, even in OVT;
                    // no clones are made and no offsets applied.
                    if (allFound != null && allFound.Length >= 4)
                    {
                        // Activate any that are inactive
                        foreach (var bar in allFound)
                        {
                            if (bar != null && !bar.gameObject.activeSelf)
                                bar.gameObject.SetActive(true);
                        }
                        inst.cardBars = allFound;
                        Plugin.Log.LogInfo($"[2v2] CardBars: found {allFound.Length} in tree (incl. inactive), activated all");
                        yield break; // success — no clone, no offset
                    }

                    // Fallback: not enough CardBars in tree → clone-with-offset.
                    // OVT = 3 slots: solo left at original pos, duoA at original pos (= stock
                    // right), duoB at 180 below.
                    var bar0 = inst.cardBars[0];
                    var bar1 = inst.cardBars[1];
                    if (bar0 == null || bar1 == null)
                    {
                        Plugin.Log.LogWarning($"[2v2] CardBars: original bar0/bar1 is null, skipping extension");
                        yield break;
                    }

                    if (Diag2v2.IsOvt())
                    {
                        // OVT: clone duoB from the original right-side bar with a -180 vertical offset.
                        // duoA is the original right-side bar (rendering at its stock position
                        // = directly above the new clone). bar0 (left) unchanged.
                        var dupB = UnityEngine.Object.Instantiate(bar1.gameObject, bar1.transform.parent);
                        dupB.name = bar1.gameObject.name + "_1v2_duoB";
                        // The clone is moved 180 units down from bar1's position, so it sits
                        // directly below the stock right bar.
                        OffsetBar(dupB.transform, new Vector2(0f, -180f));

                        var dupBComp = dupB.GetComponent<CardBar>();
                        if (dupBComp == null)
                        {
                            Plugin.Log.LogWarning($"[1v2] CardBars: clone missing CardBar component");
                            yield break;
                        }

                        // OVT order is the solo bar, then the two duo bars, one bar per player in
                        // the OVT layout.
                        inst.cardBars = new CardBar[] { bar0, bar1, dupBComp };
                        Plugin.Log.LogInfo($"[1v2] CardBars: extended to 3 entries [solo_left, duoA_right, duoB_right_low]");
                    }
                    else
                    {
                        var dup0 = UnityEngine.Object.Instantiate(bar0.gameObject, bar0.transform.parent);
                        var dup1 = UnityEngine.Object.Instantiate(bar1.gameObject, bar1.transform.parent);
                        dup0.name = bar0.gameObject.name + "_2v2_p1";
                        dup1.name = bar1.gameObject.name + "_2v2_p3";

                        // Vertical offset for BOTH duplicates, so all 4 bars stack
                        // vertically in pairs. Horizontal positions are unchanged.
                        OffsetBar(dup0.transform, new Vector2(0f, -180f));
                        OffsetBar(dup1.transform, new Vector2(0f, -180f));

                        var dup0Comp = dup0.GetComponent<CardBar>();
                        var dup1Comp = dup1.GetComponent<CardBar>();
                        if (dup0Comp == null || dup1Comp == null)
                        {
                            Plugin.Log.LogWarning($"[2v2] CardBars: clone missing CardBar component");
                            yield break;
                        }

                        // The order pairs each stock bar with its clone, team0 first and then
                        // team1. It must match the player order the handler indexes by.
                        inst.cardBars = new CardBar[] { bar0, dup0Comp, bar1, dup1Comp };
                        Plugin.Log.LogInfo($"[2v2] CardBars: cloned to 4 entries [team0_p0, team0_p1, team1_p2, team1_p3]");
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError($"[2v2] CardBar extension failed: {ex.Message}");
                }
                // Any attempt past initialization ends the coroutine, whether it succeeded or
                // threw. The timeout warning below is reached only if the handler never
                // initialized.
                yield break;
            }
            Plugin.Log.LogWarning($"[2v2] CardBar setup timed out — CardBarHandler.instance never appeared");
        }

        private static void OffsetBar(Transform t, Vector2 offset)
        {
            // UI bars move by anchored position; any other transform moves in local space, keeping
            // z.
            var rt = t as RectTransform;
            if (rt != null)
            {
                rt.anchoredPosition += offset;
            }
            else
            {
                t.localPosition += new Vector3(offset.x, offset.y, 0f);
            }
        }

        private static IEnumerator Force2v2StartGameWhenReady()
        {
            float deadline = UnityEngine.Time.realtimeSinceStartup + 30.0f;
            while (UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                if (Diag2v2.PendingSlot() < 0) yield break;
                if (!PhotonNetwork.InRoom) yield break;

                // If vanilla already started the game, no need to inject
                try
                {
                    // If the game is already playing, no forced StartGame is sent, so it is never
                    // called twice.
                    if (GameManager.instance != null && GameManager.instance.isPlaying)
                        yield break;
                }
                catch { }

                int need = Diag2v2.PlayersNeeded();
                var ar = GM_ArmsRace.instance;
                if (ar != null && ar.gameObject.activeInHierarchy && PlayerManager.instance != null)
                {
                    int counted = 0;
                    foreach (var p in PlayerManager.instance.players)
                        if (p != null) counted++;
                    // StartGame is forced only once the spawned players reach PlayersNeeded and
                    // the arms-race object is active.
                    if (counted >= need)
                    {
                        Plugin.Log.LogInfo($"[2v2] Force-invoking GM_ArmsRace.StartGame (counted={counted}/{need})");
                        try { ar.StartGame(); }  // StartGame is public on GM_ArmsRace
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogError($"[2v2] StartGame invoke failed: {ex.Message}");
                        }
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.5f);
            }
            int present = 0;
            try
            {
                if (PlayerManager.instance != null)
                    foreach (var p in PlayerManager.instance.players)
                        if (p != null) present++;
            }
            catch { }
            int wanted = Diag2v2.PlayersNeeded();
            Plugin.Log.LogWarning($"[2v2] Force-StartGame timed out — never reached {wanted} spawned players (present={present})");
            // The toast may be deferred while the assembly holds it back.
            bool suppress = FfaAssembly.SuppressGuardToast;
            JoinTimeline.Step("guard_timeout", "present=" + present + " wanted=" + wanted + " toast=" + (suppress ? "owed" : "shown"));
            // While the assembly holds the toast back, the counts are passed along so the toast
            // can be shown later instead of being lost.
            if (suppress) { FfaAssembly.OweGuardToast(present, wanted); yield break; }
            ShowGuardToast(present, wanted);
        }

        internal static void ShowGuardToast(int present, int wanted)
        {
            try { CompetitiveUI.ShowNotificationCritical(I18n.TrF(
                "Match could not start — only {0} of {1} players connected. Leave to the menu to requeue.",
                new object[] { present, wanted }), new Color(1f, 0.5f, 0.3f), 12f); }
            catch { }
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            try { SpectatorJoiner.OnJoinRoomFailed(returnCode, message); }
            catch { }
            // Only a pending 2v2 slot logs the failure and ends the queue attempt. The spectator
            // joiner hears about every failure.
            if (Diag2v2.PendingSlot() < 0) return;
            Plugin.Log.LogWarning($"[2v2-DIAG] JoinRoomFailed: code={returnCode} msg={message}");
            JoinTimeline.Step("join_failed", "code=" + returnCode);
            // The failure is posted and the attempt ended only while the queue joiner holds its
            // gate.
            if (QueueRoomJoiner.JoinGate)
            {
                try { FfaAssembly.PostFailed("join", returnCode); }
                catch { }
                try { QueueRoomJoiner.Instance?.EndAttemptNow("join_failed"); } catch { }
            }
        }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnLeftRoom()
        {
            try { TransportExit.ClearSilence(); }
            catch { }
            try { H2HSummary.Invalidate(); }
            catch { }
            try { GameStateWatcher.ClearSessionUuid(); }
            catch { }
            try { SawTargetSync.ResetForRoomChange(); } catch { }
            try { DcReportSync.ResetForRoomChange(); } catch { }
            try { TeamHoldGlue.OnRoomLeft(); } catch { }
            try { CardDrawEvidence.FreezeRoomFacts(); } catch { }
            try { RoomRules.ResetLatched(); } catch { }
            try { VanillaCardSequence.OnRoomLeft(); } catch { }
            AvatarDefaults.Evaluate("E6-left");
            try { SpectatorTeardownProbe.CloseWindow("room-left"); } catch { }
            try { FfaMapScale.OnRoomLeft(); } catch { }
            try { NetworkReplicaDiagnostics.OnRoomLeft(); } catch { }
            // Never leave the ESC guard armed after leaving a room.
            try { EscMenuLeaveGuard.Disarm(); }
            catch { }
            try { EscLeaveRow.OnRoomLeft(); }
            catch { }
            // Only for sessions that actually spectated.
            try
            {
                if (SpectatorSession.IsLocalSpectator)
                {
                    SpectatorSession.EndSession("left room");
                    SpectatorSync.OnLeftSpectatorRoom();
                }
            }
            catch { }
            try { DanceEmotes.OnRoomLeft(); }
            catch { }
            // The roster is reset before the master spectator state is re-armed, so the next room
            // starts from an empty roster.
            try { RoomActors.Reset(); }
            catch { }
            // Re-arm master-client protocol authority for the next room.
            try { SpectatorSync.MasterResetSpectatorState(); }
            catch { }
            try { GameStateWatcher.ResetSpectateAttestEdges(false); }
            catch { }
            // Drop the diag latches on the room boundary so the next room
            // logs under fresh buckets.
            try { VanillaFixSupport.ResetDiag("StaleProjectileSweep-despawn"); }
            catch { }
            try { VanillaFixSupport.ResetDiag("RoundSoundSweep"); }
            catch { }
            try { VanillaFixSupport.ResetDiag("weapon-cooldown-reset"); }
            catch { }
            try { VanillaFixSupport.ResetDiag("weapon-cooldown-phoenix"); }
            catch { }
            try { WeaponCooldownReset.ResetForRoomChange(); }
            catch { }
            try { RoundSoundSweep.Schedule("room-leave"); } catch { }
            try { SpawnOnImpactFieldDiagPatch.ResetBudgets(); }
            catch { }
            try { ApiClient.OnRoomLeftReliableEdge(); }
            catch { }
            try { GameStateWatcher.ClearTournamentContext(); }
            catch { }
            try { CardBarTeamColor.Reset(); }
            catch { }
            try { AutoLogUpload.OnRoomLeft(); }
            catch { }
            // Stack logging happens only while a 2v2 slot is pending.
            if (Diag2v2.PendingSlot() < 0) return;
            try { Plugin.Log.LogWarning($"[2v2-DIAG] LeftRoom (Photon callback) stack=" + Diag2v2.ShortStack()); }
            catch { }
        }

        // What to do about a disconnected teammate or opponent in a 2v2 series.
        internal sealed class DcPlan
        {
            internal TeamHoldRules.DcKind Kind;
            internal string SeriesId;
            internal string MyId;
            internal string DcSteamId;
            internal string ObservedRoom;
            internal int T1Points;
            internal int T2Points;
            /// <summary>
            /// This holds prescription.Unique, meaning the seat was elected from the full
            /// replicated census.
            /// </summary>
            internal bool Census;
            /// <summary>
            /// This is set only for a Fallback plan: the survivor whose report this seat watches.
            /// It can be null.
            /// </summary>
            internal Photon.Realtime.Player Elected;
            internal List<Photon.Realtime.Player> Survivors;
            internal readonly List<string> Logs = new List<string>();
        }
    }
}
