using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CompetitiveRounds
{
    /// <summary>
    /// Handles joining the ranked room after matchmaking queue succeeds.
    ///
    /// DESIGN: Uses the exact same NCH connection flow as the Host Game button,
    /// just with a private room name and CustomRoomProperties for Steam ID routing.
    ///
    /// FLOW:
    /// Phase 1: If currently in a room, leave it first
    /// Phase 2: StartNCHConnect() — force region + Photon connect
    /// Phase 3: JoinOrCreateRoom once the master server is ready
    /// Phase 4: Loading screen closes after NCH connection completes
    /// </summary>
    public class QueueRoomJoiner : MonoBehaviour
    {
        private enum JoinState
        {
            Idle,
            LeavingRoom,
            Connecting,
            WaitingForRoom
        }

        private JoinState state = JoinState.Idle;
        private float stateTimer = 0f;
        private bool joinInitiated = false;
        private string targetRoom = null;
        private string targetRegion = null;
        private int joinAttempts = 0;

        internal static bool JoinGate;

        internal static QueueRoomJoiner Instance;

        private float stateStartedRt;

        // Tournament region gate timing.
        private const float SCT_REGION_GRACE_SECONDS = 45f;
        private const float SCT_REGION_GIVEUP_SECONDS = 60f;
        private const float SCT_REGION_REPOLL_SECONDS = 10f;
        private string sctRegionWaitRoom;
        private float sctRegionWaitStart = -1f;
        private float sctRegionRepollAt;
        private string sctRegionWaitNotifiedRoom;
        private string sctRegionGaveUpNotifiedRoom;

        // Bumped on every connect so a stale master-ready wait abandons itself.
        private int joinGeneration;

        /// <summary>
        /// Gated runs measure the attempt window in realtime, which is unaffected by Time.timeScale
        /// and pauses; ungated runs use the scaled stateTimer accumulated in Update. Every reset
        /// must update both clocks, because either one can be the one being read.
        /// </summary>
        private float Elapsed => JoinGate ? (Time.realtimeSinceStartup - stateStartedRt) : stateTimer;

        // Observability for FfaAssembly's per-run records.
        internal string StateName => state.ToString();
        /// <summary>
        /// One-based for reporting: the first attempt is 1, and it becomes 2 after the soft retry
        /// has incremented joinAttempts.
        /// </summary>
        internal int AttemptOrdinal => joinAttempts + 1;

        private void Awake()
        {
            Plugin.Log.LogInfo("[QUEUE-JOINER] Awake, DontDestroyOnLoad set");
            Instance = this;
            // The lambda reads Instance at call time, so a later Awake that replaces Instance is
            // picked up. If Instance is null the ordinal reads 1.
            JoinTimeline.AttemptOrdinal = () => Instance != null ? Instance.AttemptOrdinal : 1;
        }

        /// <summary>Expire the in-flight attempt on the next tick (failed start /
        /// poll error — don't wait out the window). JoinGate path only, where the
        /// window is realtime-based.</summary>
        internal void EndAttemptNow(string why)
        {
            if (!JoinGate) return;
            // Backdating the start by 1000s makes Elapsed exceed the 30s window on the next
            // Update, so the attempt takes the normal timeout path (soft retry first, then
            // give-up). Without JoinGate, Elapsed reads stateTimer instead, so this shift would
            // have no effect and the method returns early.
            stateStartedRt = Time.realtimeSinceStartup - 1000f;
            Plugin.Log.LogWarning($"[QUEUE-JOINER] attempt ended now ({why})");
        }

        // ---- Photon handshake telemetry ----
        private Photon.Realtime.ClientState _cstateLast;
        private bool _cstateSeen = false;

        /// <summary>Log every PhotonNetwork client-state change while an attempt is active.</summary>
        private void CstateTick()
        {
            try
            {
                var cs = PhotonNetwork.NetworkClientState;
                // Logs only transitions. The first observed state always logs, with "-" as its
                // origin.
                if (_cstateSeen && cs == _cstateLast) return;
                string from = _cstateSeen ? _cstateLast.ToString() : "-";
                _cstateLast = cs;
                _cstateSeen = true;
                string cause = "-";
                // DisconnectedCause is read on its own guard so that a failure here still leaves
                // the state transition logged with cause "-".
                try { cause = PhotonNetwork.NetworkingClient != null
                    ? PhotonNetwork.NetworkingClient.DisconnectedCause.ToString() : "-"; }
                catch { }
                JoinTimeline.Step("cstate", $"from={from} to={cs} cause={cause}");
            }
            catch { }
        }

        /// <summary>Normalize a region token for comparison: strip the "/*" ping
        /// suffix Photon appends (prefs store e.g. "us/*"), trim, lowercase.</summary>
        private static string NormRegion(string r)
        {
            return (r ?? "").Replace("/*", "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Compare the target region with the region we are live on. A mismatch
        /// is logged; the attempt is only ended when the join gate is armed and
        /// the server's region guard is on.
        /// </summary>
        private bool RegionCheck()
        {
            string want = NormRegion(targetRegion);
            string live = NormRegion(ApiClient.LiveOnlineRegion());
            // An empty target region always passes, and a live region that is unknown never ends
            // the attempt unless a target region is set.
            bool ok = want.Length == 0 || want == live;
            bool act = !ok && JoinGate && ApiClient.ServerJoinRegionGuard;
            if (!ok)
            {
                Plugin.Log.LogWarning($"[QUEUE-JOINER] region check: live={(live.Length == 0 ? "-" : live)} want={want} act={(act ? "end" : "log")}");
            }
            JoinTimeline.Step("region_check", ok ? "ok" : $"mismatch act={(act ? "end" : "log")}");
            // A true result means "continue with the join", including on a mismatch that is only
            // logged.
            if (!act) return true;
            EndAttemptNow("region");
            return false;
        }

        private void Update()
        {
            FfaAssembly.Tick();
            // ALWAYS check pendingRoom, even at Idle: no pending room resets the joiner.
            string pendingRoom = Plugin.PendingRankedRoom;
            // With no pending room, every tick forces the joiner back to Idle and resets the retry
            // budget. This also cancels an in-flight attempt: JoinWhenMasterReady and
            // IssueJoinOrCreate see the cleared room and abandon.
            if (string.IsNullOrEmpty(pendingRoom))
            {
                joinInitiated = false;
                state = JoinState.Idle;
                stateTimer = 0f;
                stateStartedRt = Time.realtimeSinceStartup;
                joinAttempts = 0;
                return;
            }

            // Advances even while Idle, but Idle is excluded from the timeout check below, and
            // every transition into a working state resets it.
            stateTimer += Time.deltaTime;
            if (state != JoinState.Idle) CstateTick();

            // Pending room changed while a join was already in flight: a belated
            // heartbeat can hand this client a DIFFERENT ranked room while it's
            // Connecting/WaitingForRoom. The state machine must restart on the new room.
            if (state != JoinState.Idle && !string.IsNullOrEmpty(targetRoom) &&
                !string.Equals(pendingRoom, targetRoom, StringComparison.Ordinal))
            {
                Plugin.Log.LogWarning($"[QUEUE-JOINER] pending room replaced mid-run ('{targetRoom}' -> '{pendingRoom}') — restarting joiner for the new room");
                // During LeavingRoom the restart guard stays set, because the Photon leave is
                // still in progress and its disconnect must not raise the restart popup.
                if (state != JoinState.LeavingRoom) { try { GameStateWatcher.LeavingForRanked = false; } catch { } }
                joinInitiated = false;
                state = JoinState.Idle;
                stateTimer = 0f;
                stateStartedRt = Time.realtimeSinceStartup;
                joinAttempts = 0;
                // Clearing targetRoom makes the Idle branch treat the new pending room as a new
                // target. The 30s timeout cannot fire on the next tick, because the state is now
                // Idle.
                targetRoom = null;
                targetRegion = null;
                return;
            }

            // Wall-clock timeout regardless of state — covers a PhotonNetwork.LeaveRoom() stall.
            // First timeout: soft retry. On a slow link the NCH connect / room join can
            // honestly need ~30s; we retry once (re-kick the state machine,
            // targetRoom/pendingRoom preserved) and only hard-fail on the attempt after that.
            if (state != JoinState.Idle && Elapsed > 30f)
            {
                // The budget is one soft retry: attempt 1 re-kicks, and the next timeout gives up.
                joinAttempts++;
                if (joinAttempts <= 1)
                {
                    Plugin.Log.LogWarning($"[QUEUE-JOINER] Join attempt {joinAttempts} timed out (state={state}, target='{targetRoom}') — retrying once");
                    JoinTimeline.Step("attempt_timeout", $"elapsed={Elapsed.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} clock={(JoinGate ? "rt" : "scaled")}");
                    // Keep the restart guard set while a leave is still in flight.
                    bool wasLeaving = (state == JoinState.LeavingRoom);
                    // Re-kick the state machine but preserve targetRoom + pendingRoom.
                    joinInitiated = false;
                    state = JoinState.Idle;
                    stateTimer = 0f;
                    stateStartedRt = Time.realtimeSinceStartup;
                    if (!wasLeaving) { try { GameStateWatcher.LeavingForRanked = false; } catch { } }
                    CompetitiveUI.ShowNotification("Slow connection — still trying to join the match...",
                        new Color(1f, 0.8f, 0.3f), 6f);
                    return;
                }
                Plugin.Log.LogWarning($"[QUEUE-JOINER] Timed out waiting for room join after {joinAttempts} attempts (state={state}, target='{targetRoom}'), resetting all queue state");
                // Captured before Disarm and the resets below, so the failure report and the FFA
                // message branch still reflect the gated run.
                bool gateRun = JoinGate;
                JoinTimeline.Step("give_up", "");
                // A gated client whose whole handshake stalled self-reports the failure.
                if (gateRun)
                {
                    try { FfaAssembly.PostFailed("join", int.MinValue); } catch { }
                }
                JoinTimeline.Disarm("give_up");
                // Detect WHICH queue this was before clearing the pending state.
                bool wasOvtJoin = (targetRoom ?? "").StartsWith("ovt_") || (pendingRoom ?? "").StartsWith("ovt_");
                bool wasFfaJoin = (targetRoom ?? "").StartsWith("ffa_") || (pendingRoom ?? "").StartsWith("ffa_");
                bool leavingAtGiveUp = (state == JoinState.LeavingRoom);
                Plugin.ClearPendingRoom();
                joinInitiated = false;
                state = JoinState.Idle;
                stateTimer = 0f;
                stateStartedRt = Time.realtimeSinceStartup;
                joinAttempts = 0;
                targetRoom = null;
                targetRegion = null;
                // Never clear the restart guard mid-LeavingRoom — same invariant the
                // soft-retry path above already holds.
                if (!leavingAtGiveUp) { try { GameStateWatcher.LeavingForRanked = false; } catch { } }
                if (wasOvtJoin)
                {
                    // Leaving the queue with an empty argument is treated by this code as a
                    // dissolve of the whole lobby, not a single player leaving.
                    try { ApiClient.OvtLeaveQueue(""); } catch { }
                    CompetitiveUI.ShowNotificationCritical("Couldn't join the 1v2 match — your lobby was dissolved. Please requeue.",
                        new Color(1f, 0.4f, 0.4f), 8f);
                }
                else if (wasFfaJoin)
                {
                    // The transport-exit cause is cleared before FFA queue exit, so it cannot be
                    // attributed to this give-up.
                    try { TransportExit.ClearCause(); } catch { }
                    try { ApiClient.FfaLeaveQueue("", "join_gave_up"); } catch { }
                    if (gateRun)
                    {
                        CompetitiveUI.ShowNotificationCritical(
                            "You could not connect in time. No penalty. Queue again when ready.",
                            new Color(1f, 0.4f, 0.4f), 8f);
                    }
                    else
                    {
                        CompetitiveUI.ShowNotificationCritical("Couldn't join the FFA match — your lobby was dissolved. Please requeue.",
                            new Color(1f, 0.4f, 0.4f), 8f);
                    }
                }
                else
                {
                    CompetitiveUI.ShowNotificationCritical("Couldn't join the ranked match — please requeue.",
                        new Color(1f, 0.4f, 0.4f), 8f);
                }
                return;
            }

            // Tournament safety: a Tourney join must have a server-assigned region
            // before StartNCHConnect()/RegionSelector.region write. Do not substitute
            // the local dropdown after a bounded wait; that could let one client
            // connect to the wrong cloud and form the wrong Photon room.
            if (state == JoinState.Idle && !joinInitiated && !GateTournamentRegion(pendingRoom))
            {
                return;
            }

            switch (state)
            {
                case JoinState.Idle:
                    // After a failed StartNCHConnect that still left joinInitiated true (for
                    // example, a null handler), the joiner stays here until the pending room
                    // changes or clears.
                    if (joinInitiated) return;

                    // If already in the ranked room, we're done
                    if (PhotonNetwork.InRoom)
                    {
                        string currentRoom = PhotonNetwork.CurrentRoom?.Name ?? "";
                        // If the player is already in the target room, which can happen after a
                        // retry or a belated heartbeat, the joiner finishes without reconnecting.
                        if (currentRoom == pendingRoom)
                        {
                            OnJoinedRankedRoom(currentRoom);
                            return;
                        }

                        // New ranked target — leave first, then connect
                        // A brand-new target room resets the retry budget.
                        if (!string.Equals(pendingRoom, targetRoom, StringComparison.Ordinal))
                        {
                            joinAttempts = 0;
                        }
                        targetRoom = pendingRoom;
                        targetRegion = Plugin.PendingRankedRegion;
                        joinInitiated = true;

                        // LeavingForRanked suppresses the "disconnected → Restart" popup in GameStateWatcher
                        GameStateWatcher.LeavingForRanked = true;
                        // Set the ranked-leave player property
                        try
                        {
                            var lvProp = new Hashtable();
                            // This player property is set before LeaveRoom so that peers still in
                            // the room can see that this leave was for a ranked join.
                            lvProp["cr_lv_rk"] = "1";
                            PhotonNetwork.LocalPlayer?.SetCustomProperties(lvProp);
                        }
                        catch { }
                        PhotonNetwork.LeaveRoom();
                        Plugin.Log.LogInfo($"[QUEUE-JOINER] Leaving current room before ranked join...");
                        JoinTimeline.Step("leave_room", $"from={JoinTimeline.Nonce(currentRoom)}");
                        state = JoinState.LeavingRoom;
                        // Reported as attempt joinAttempts+1 to match AttemptOrdinal.
                        if (JoinGate) FfaAssembly.PostAttempt(joinAttempts + 1, "leave");
                        stateTimer = 0f;
                        stateStartedRt = Time.realtimeSinceStartup;
                        return;
                    }

                    // Not in a room — set up NCH and connect.
                    if (!string.Equals(pendingRoom, targetRoom, StringComparison.Ordinal))
                    {
                        joinAttempts = 0;
                    }
                    targetRoom = pendingRoom;
                    targetRegion = Plugin.PendingRankedRegion;
                    StartNCHConnect();
                    break;

                case JoinState.LeavingRoom:
                    // The state waits for InRoom to drop. A stalled leave is caught only by the
                    // 30s wall-clock timeout above.
                    if (!PhotonNetwork.InRoom)
                    {
                        Plugin.Log.LogInfo($"[QUEUE-JOINER] Left room, starting NCH connect...");
                        JoinTimeline.Step("left_room", "");
                        StartNCHConnect();
                    }
                    break;

                case JoinState.Connecting:
                case JoinState.WaitingForRoom:
                    if (PhotonNetwork.InRoom)
                    {
                        string currentRoom = PhotonNetwork.CurrentRoom?.Name ?? "";
                        // Any other room is ignored here. The timeout eventually retries or gives
                        // up.
                        if (currentRoom == targetRoom)
                        {
                            OnJoinedRankedRoom(currentRoom);
                            return;
                        }
                    }
                    break;
            }
        }

        private bool GateTournamentRegion(string pendingRoom)
        {
            // Only "sct-" rooms are gated. For any other room, the wait tracking is reset and the
            // join is allowed through.
            if (string.IsNullOrEmpty(pendingRoom) ||
                !pendingRoom.StartsWith("sct-", StringComparison.Ordinal))
            {
                sctRegionWaitRoom = null;
                sctRegionWaitStart = -1f;
                return true;
            }

            // A new tournament room restarts the grace and give-up windows, and an immediate
            // re-poll is allowed.
            if (!string.Equals(sctRegionWaitRoom, pendingRoom, StringComparison.Ordinal))
            {
                sctRegionWaitRoom = pendingRoom;
                sctRegionWaitStart = -1f;
                sctRegionRepollAt = 0f;
            }

            // Age is 0 on the first call for a room, because the wait clock starts only once a
            // lookup has failed. As a result, the tournament-level fallback can never be used on
            // the first tick.
            float ageSeconds = sctRegionWaitStart >= 0f
                ? Time.unscaledTime - sctRegionWaitStart
                : 0f;

            string region = (Plugin.PendingRankedRegion ?? "").Trim();
            if (region.Length == 0)
            {
                // Give the server a brief chance to supply the room's region before
                // the tournament-level fallback is allowed.
                bool allowTournamentFallback = sctRegionWaitStart >= 0f &&
                    ageSeconds >= SCT_REGION_GRACE_SECONDS;
                try
                {
                    region = (ApiClient.TournamentRegionForRoom(pendingRoom, allowTournamentFallback) ?? "").Trim();
                }
                catch { region = ""; }

                if (region.Length > 0)
                {
                    // The resolved region is written back to the pending state, so later ticks and
                    // StartNCHConnect read it from PendingRankedRegion.
                    Plugin.SetPendingRoom(pendingRoom, region, false);
                    Plugin.Log.LogInfo($"[TOURNAMENT-REGION] resolved '{region}' for {pendingRoom} after {ageSeconds:F0}s (tournament-level rung allowed: {allowTournamentFallback})");
                }
            }

            if (region.Length > 0)
            {
                sctRegionWaitStart = -1f;
                return true;
            }

            if (sctRegionWaitStart < 0f)
            {
                sctRegionWaitStart = Time.unscaledTime;
                sctRegionRepollAt = 0f;
                Plugin.Log.LogWarning($"[TOURNAMENT-REGION] missing for {pendingRoom} — holding the join and re-polling. NOT falling back to the local region dropdown (#49).");
                // The notice is shown once per room. Re-arming the same room after a give-up does
                // not show it again.
                if (!string.Equals(sctRegionWaitNotifiedRoom, pendingRoom, StringComparison.Ordinal))
                {
                    sctRegionWaitNotifiedRoom = pendingRoom;
                    CompetitiveUI.ShowNotification("Tournament match found - waiting for the server to pick a region...",
                        new Color(1f, 0.85f, 0.4f), 6f);
                }
                return false;
            }

            if (Time.unscaledTime >= sctRegionRepollAt)
            {
                // Re-polls are limited to one every 10s. The first poll happens on the second held
                // tick, because repollAt is 0.
                sctRegionRepollAt = Time.unscaledTime + SCT_REGION_REPOLL_SECONDS;
                try { ApiClient.RepollTournamentRegion(); } catch { }
            }

            if (ageSeconds >= SCT_REGION_GIVEUP_SECONDS)
            {
                Plugin.Log.LogError($"[TOURNAMENT-REGION] no server-supplied region for {pendingRoom} after {ageSeconds:F0}s — refusing to auto-connect (the heartbeat re-arms this dispatch, so a late region still works)");
                if (!string.Equals(sctRegionGaveUpNotifiedRoom, pendingRoom, StringComparison.Ordinal))
                {
                    sctRegionGaveUpNotifiedRoom = pendingRoom;
                    CompetitiveUI.ShowNotificationCritical("Tournament match can't auto-connect: the server has not set a region. Open the Tournaments tab.",
                        new Color(1f, 0.4f, 0.4f), 12f);
                }
                // The pending room is cleared instead of connecting anywhere. A later dispatch of
                // the same room starts a fresh 60s wait, but the give-up notice is not shown
                // again.
                Plugin.ClearPendingRoom();
                sctRegionWaitRoom = null;
                sctRegionWaitStart = -1f;
            }
            return false;
        }

        /// <summary>
        /// Set up and invoke NetworkConnectionHandler the same way the game's
        /// Host Game button does, then join the private room once connected.
        /// </summary>
        private void StartNCHConnect()
        {
            // This is set first so that Update will not call StartNCHConnect again on the next
            // tick, even if the handler is missing.
            joinInitiated = true;

            NetworkConnectionHandler nch = NetworkConnectionHandler.instance;
            if (nch == null)
            {
                Plugin.Log.LogError($"[QUEUE-JOINER] NetworkConnectionHandler.instance is null!");
                return;
            }

            try
            {
                // Disconnect from any existing Photon connection
                if (PhotonNetwork.IsConnected)
                {
                    // The old connection is dropped so that the forced region takes effect on the
                    // fresh connect.
                    PhotonNetwork.Disconnect();
                    Plugin.Log.LogInfo($"[QUEUE-JOINER] Disconnecting from Photon...");
                }

                // Clear the inherited menu-connect flag so the fresh connect
                // does not wait on it.
                try
                {
                    bool was = nch.isConnectedToMaster;
                    // A stale true value left over from the menu connection could make the
                    // connected callback fire against the old session.
                    nch.isConnectedToMaster = false;
                    Plugin.Log.LogInfo(
                        $"[QUEUE-JOINER] connect flag reset (was={was}, offline={PhotonNetwork.OfflineMode}, state={PhotonNetwork.NetworkClientState})");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[QUEUE-JOINER] connect flag reset failed: {ex.Message}");
                }

                // Dismiss any native menu that may still be open.
                try { CharacterCreatorHandler.instance?.CloseMenus(); } catch { }
                try { MainMenuHandler.instance?.Close(); } catch { }

                // Set region before connecting — NCH forces region connection when
                // m_ForceRegion is true. Never fall back to the local dropdown for
                // a tournament target: the server decides the cloud.
                if (!string.IsNullOrEmpty(targetRegion))
                {
                    RegionSelector.region = targetRegion;
                    Plugin.Log.LogInfo($"[QUEUE-JOINER] Set RegionSelector.region = {targetRegion}");
                }
                else if ((targetRoom ?? "").StartsWith("sct-", StringComparison.Ordinal))
                {
                    Plugin.Log.LogError($"[TOURNAMENT-REGION] StartNCHConnect reached with no region for {targetRoom} — aborting rather than force-connecting to the local dropdown");
                    // Resetting joinInitiated lets the Idle branch run the region gate again on
                    // the next tick.
                    joinInitiated = false;
                    return;
                }

                nch.m_ForceRegion = true;
                Plugin.Log.LogInfo($"[QUEUE-JOINER] Set m_ForceRegion = true");

                // Set search to PlayLive
                try { nch.m_searchingType = NetworkConnectionHandler.SearchingType.PlayLive; } catch { }

                // Set game start time
                try { TimeHandler.instance.gameStartTime = 1f; } catch { }

                // Start loading screen
                try { LoadingScreen.instance?.StartLoading(false); } catch { }

                // Kick off the native connection; the join waits for the master server.
                string capturedRoom = targetRoom;
                // Each connect claims a new generation. Waiters from earlier connects compare
                // their generation and exit, so only the newest one can issue a join.
                int capturedGen = ++joinGeneration;
                var callback = new Action(() =>
                {
                    // The coroutine runs on the handler, so it continues even though this joiner
                    // changes state while it waits.
                    try { nch.StartCoroutine(JoinWhenMasterReady(capturedRoom, capturedGen)); }
                    catch (Exception ex) { Plugin.Log.LogError($"[QUEUE-JOINER] join scheduling failed: {ex.Message}"); }
                });

                nch.StartCoroutine(nch.DoActionWhenConnected(callback));

                Plugin.Log.LogInfo($"[QUEUE-JOINER] Started NCH connection sequence for room: {targetRoom}");
                JoinTimeline.Step("nch_start", $"force={(string.IsNullOrEmpty(RegionSelector.region) ? "-" : RegionSelector.region)}");

                // The state becomes Connecting only after the sequence has started. If an
                // exception occurs, the state stays as it was and joinInitiated is cleared, so the
                // next tick tries again.
                state = JoinState.Connecting;
                if (JoinGate) FfaAssembly.PostAttempt(joinAttempts + 1, "connect");
                stateTimer = 0f;
                stateStartedRt = Time.realtimeSinceStartup;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[QUEUE-JOINER] StartNCHConnect failed: {e.Message}");
                joinInitiated = false;
            }
        }

        /// <summary>
        /// Wait for the exact master state Photon requires before joining.
        /// An early JoinOrCreate while the lifecycle is still connecting
        /// returns false.
        /// </summary>
        private IEnumerator JoinWhenMasterReady(string capturedRoom, int gen)
        {
            int waitedFrames = 0;
            string exitKind = "pending_changed";
            while (true)
            {
                // Pending room changed/cleared while connecting → IssueJoinOrCreate
                // checks again and abandons cleanly.
                if (!string.Equals(Plugin.PendingRankedRoom, capturedRoom, StringComparison.Ordinal)) break;
                // Restarted or timed out while we waited → abandon this attempt.
                if (gen != joinGeneration || state != JoinState.Connecting) yield break;

                bool ready = false;
                string cs = "?";
                try
                {
                    cs = PhotonNetwork.NetworkClientState.ToString();
                    // The wait ends only once the client is online and connected to master.
                    // Offline mode would accept the join against a local fake room.
                    ready = PhotonNetwork.NetworkClientState == Photon.Realtime.ClientState.ConnectedToMasterServer
                            && !PhotonNetwork.OfflineMode;
                }
                catch { }
                if (ready) { exitKind = "ready"; break; }

                // The hold is logged once, at the first frame that was not ready. If the client is
                // ready immediately, the frame count stays 0 and this message is skipped.
                if (waitedFrames == 0)
                {
                    Plugin.Log.LogWarning($"[QUEUE-JOINER] connected callback fired with state={cs} offline={PhotonNetwork.OfflineMode} — holding JoinOrCreate until ConnectedToMasterServer");
                    JoinTimeline.Step("master_hold", $"state={cs}");
                }
                waitedFrames++;
                yield return null;
            }

            JoinTimeline.Step("master_ready", $"frames={waitedFrames.ToString(System.Globalization.CultureInfo.InvariantCulture)} exit={exitKind}");
            if (waitedFrames > 0)
                Plugin.Log.LogInfo($"[QUEUE-JOINER] master server ready after {waitedFrames} frames — issuing the join");
            IssueJoinOrCreate(capturedRoom);
        }

        /// <summary>
        /// Actually perform the JoinOrCreateRoom call.
        /// Captures the target room name LOCALLY instead of reading
        /// Plugin.PendingRankedRoom at fire-time, so a cleared pending room
        /// aborts instead of joining an empty name.
        /// </summary>
        private void IssueJoinOrCreate(string capturedRoom)
        {
            try
            {
                // The room is checked again at fire time. The captured name can be stale by then,
                // and the pending room might now be empty.
                if (!string.Equals(Plugin.PendingRankedRoom, capturedRoom, StringComparison.Ordinal))
                {
                    bool cleared = string.IsNullOrEmpty(Plugin.PendingRankedRoom);
                    Plugin.Log.LogWarning($"[QUEUE-JOINER] pending room changed/cleared since capture ('{capturedRoom}' -> '{Plugin.PendingRankedRoom ?? "(none)"}') — aborting join (cleared={cleared})");
                    if (cleared)
                    {
                        // Bail back to a known-good Photon-side baseline.
                        try { NetworkConnectionHandler.instance.NetworkRestart(); } catch { }
                    }
                    return;
                }

                // Region mismatch with the guard on ends the attempt.
                if (!RegionCheck()) return;

                Plugin.Log.LogInfo($"[QUEUE-JOINER] Connected! JoinOrCreate: {capturedRoom}");

                // Create room options with custom properties for Steam ID routing.
                bool isTeamJoin = capturedRoom != null && capturedRoom.StartsWith("team_");
                bool isOvtJoin = capturedRoom != null && capturedRoom.StartsWith("ovt_");
                bool isFfaJoin = capturedRoom != null && capturedRoom.StartsWith("ffa_");
                // 10 is the default FFA size when the server gave no player count.
                int ffaN = Plugin.PendingFfaCount > 0 ? Plugin.PendingFfaCount : 10;
                var customProps = new Hashtable
                {
                    { "C2", capturedRoom }
                };
                if (isTeamJoin)
                {
                    customProps["cr_ff"] = true;
                }
                // Room rules travel as a stamp property.
                string rulesStamp = RoomRules.PropToStamp();
                if (!string.IsNullOrEmpty(rulesStamp)) customProps["cr_rules"] = rulesStamp;
                if (isOvtJoin && ApiClient.OvtSoloExtraPick) customProps["cr_ovt_xp"] = true;
                if (isFfaJoin) customProps["cr_ffa_n"] = ffaN;
                // Example: FFA with 6 players gives MaxPlayers 11, team gives 9, ovt gives 8, and
                // a plain ranked room gives 7. The (byte) cast wraps if ffaN exceeds 250.
                int matchSize = isTeamJoin ? 4
                            : isOvtJoin ? 3
                            : isFfaJoin ? ffaN
                            : 2;
                var roomOptions = new RoomOptions
                {
                    // Native match size plus five extra slots.
                    MaxPlayers = (byte)(matchSize + 5), IsOpen = true, IsVisible = false,
                    CustomRoomProperties = customProps,
                    CustomRoomPropertiesForLobby = new string[] { "C2" }
                };
                var lobby = new TypedLobby("RoomCodeLobby", LobbyType.SqlLobby);

                // The player's Steam id rides its own properties into the room (u_id), where the
                // censuses and the roster read it, as the hold's return stages it.
                string uid = MatchTracker.LocalSteamId;
                if (!string.IsNullOrEmpty(uid) && uid != "unknown")
                    try { PhotonNetwork.LocalPlayer?.SetCustomProperties(new Hashtable { { "u_id", uid } }); } catch { }
                // Plain FFA rooms: the server-staged pre-join properties land as the
                // local custom properties right before the room JOIN. One-shot.
                if (isFfaJoin && FfaAssembly.PrejoinAtJoin && FfaAssembly.StagedPrejoin != null && !PhotonNetwork.InRoom)
                {
                    FfaAssembly.PrejoinAtJoin = false;
                    try { PhotonNetwork.LocalPlayer?.SetCustomProperties(FfaAssembly.StagedPrejoin); }
                    catch (Exception exs) { Plugin.Log.LogWarning($"[FFA] staged pre-join SetCustomProperties: {exs.Message}"); }
                }
                JoinTimeline.Step("join_issued", $"max={roomOptions.MaxPlayers.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                bool ok = PhotonNetwork.JoinOrCreateRoom(capturedRoom, roomOptions, lobby);
                JoinTimeline.Step("join_result", ok ? "ok" : $"false offline={(PhotonNetwork.OfflineMode ? "true" : "false")}");
                if (ok)
                    Plugin.Log.LogInfo($"[QUEUE-JOINER] JoinOrCreateRoom({capturedRoom}) accepted (state={PhotonNetwork.NetworkClientState})");
                else
                {
                    Plugin.Log.LogWarning($"[QUEUE-JOINER] JoinOrCreateRoom({capturedRoom}) returned false (state={PhotonNetwork.NetworkClientState}, offline={PhotonNetwork.OfflineMode})");
                    if (JoinGate)
                    {
                        // Report the failure and end the attempt fast instead of
                        // idling to the timeout.
                        try { FfaAssembly.PostFailed("join", int.MinValue); } catch { }
                        // The attempt is expired right away, so the usual timeout handling takes
                        // over on the next tick.
                        EndAttemptNow("join_false");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[QUEUE-JOINER] JoinOrCreate failed: {e.Message}");
            }
        }

        private void OnJoinedRankedRoom(string roomName)
        {
            Plugin.Log.LogInfo($"[QUEUE] In ranked room: {roomName}!");
            JoinTimeline.Step("in_ranked_room", $"via={(state == JoinState.Idle ? "idle" : "joining")}");

            // Room rules latch + check. Runs BEFORE any teardown of the join
            // machinery: a mismatch restarts the connection WITHOUT firing the
            // normal join flow.
            RoomRules.LatchVerdict verdict = RoomRules.LatchVerdict.Defaults;
            try { verdict = RoomRules.LatchOnJoin(PhotonNetwork.CurrentRoom, "fighter"); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[ROOM-RULES] latch threw: {ex.Message}"); }

            // The pending room is cleared first so that the restart cannot rejoin the same room.
            if (verdict == RoomRules.LatchVerdict.Mismatch)
            {
                try
                {
                    CompetitiveUI.ShowNotificationCritical(I18n.Tr("Room settings did not match — left the room"),
                        new Color(1f, 0.4f, 0.4f), 8f);
                } catch { }
                Plugin.ClearPendingRoom();
                joinInitiated = false;
                state = JoinState.Idle;
                stateTimer = 0f;
                stateStartedRt = Time.realtimeSinceStartup;
                joinAttempts = 0;
                try { GameStateWatcher.LeavingForRanked = false; } catch { }
                try { NetworkConnectionHandler.instance.NetworkRestart(); } catch { }
                return;
            }

            // Clear pending so we don't re-trigger
            Plugin.ClearPendingRoom();

            // Reset the join state machine for the next queue cycle. Without this,
            // after the player finishes a match and re-queues, the joiner sticks in
            // Connecting/LeavingRoom and silently ignores the new pendingRoom.
            joinInitiated = false;
            state = JoinState.Idle;
            stateTimer = 0f;
            stateStartedRt = Time.realtimeSinceStartup;
            joinAttempts = 0;
            try { GameStateWatcher.LeavingForRanked = false; } catch { }
            try {
                var nch = NetworkConnectionHandler.instance;
                // The force flag is cleared so that later native connects, such as Host Game, use
                // the player's own region again.
                if (nch != null) nch.m_ForceRegion = false;
            } catch { }

            CompetitiveUI.ShowNotification("Joined the match!", Color.green, 5.0f);

            // Hide the menu
            CompetitiveRoundsBehaviour.HideMainMenu();

            // Leave the queue now that we're in the room
            string steamId = GameStateWatcher.LocalSteamId;
            // No queue-leave call is made while the Steam ID is unknown.
            if (!string.IsNullOrEmpty(steamId) && steamId != "unknown")
                ApiClient.LeaveQueue(steamId);

            // Mirror that for OVT — clear the queue status so the UI hides the cancel button.
            if (roomName != null && roomName.StartsWith("ovt_"))
            {
                ApiClient.OvtQueueStatus = "";
            }
            if (roomName != null && roomName.StartsWith("ffa_"))
            {
                ApiClient.FfaQueueStatus = "";
            }
            bool ffaGated = FfaAssembly.IsGatedRoom(roomName);
            if (ffaGated)
            {
                try { FfaAssembly.OnArrived(roomName); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[FFA-ASM] arrival: {ex.Message}"); }
            }

            // A queued client must spawn itself once it's actually in the room.
            if (Plugin.Pending2v2Slot >= 0 || Plugin.PendingOvtSlot >= 0 || Plugin.PendingFfaSlot >= 0)
            {
                if (ffaGated && FfaAssembly.IsAdmissionRoom(roomName))
                {
                    // In gated admission rooms, the spawn is deferred until the assembly gate
                    // releases it.
                    StartCoroutine(FfaAssembly.GatedSpawn(() => Auto2v2SpawnCoroutine()));
                }
                else
                {
                    StartCoroutine(Auto2v2SpawnCoroutine());
                }
            }
        }

        /// <summary>
        /// Wait up to 12s for the PlayerAssigner, then create the local player
        /// and confirm the spawn to the server.
        /// </summary>
        private IEnumerator Auto2v2SpawnCoroutine()
        {
            float spawnStartRt = Time.realtimeSinceStartup;
            // The PlayerAssigner can initialize a few seconds after the room join;
            // wait up to 12s before giving up.
            float deadline = Time.realtimeSinceStartup + 12f;
            int tickLogCount = 0;
            while (Time.realtimeSinceStartup < deadline)
            {
                // The wait is aborted if all slots were cleared, so a spawn never happens after
                // the queue state was dropped.
                if (Plugin.Pending2v2Slot < 0 && Plugin.PendingOvtSlot < 0 && Plugin.PendingFfaSlot < 0)
                {
                    Plugin.Log.LogInfo("[2v2] Auto-spawn aborted — pending slot cleared mid-wait");
                    yield break;
                }
                // Photon room may have been left while we were waiting (e.g. round
                // ended and we're back at main menu).
                if (!PhotonNetwork.InRoom)
                {
                    Plugin.Log.LogInfo("[2v2] Auto-spawn aborted — not in Photon room mid-wait");
                    yield break;
                }
                var pa = PlayerAssigner.instance;
                // The spawn is skipped if a local player already exists, so a player is never
                // created twice.
                if (pa != null && !pa.hasCreatedLocalPlayer)
                {
                    // Pick a default input device — the first active device.
                    InControl.InputDevice dev = null;
                    try
                    {
                        if (InControl.InputManager.ActiveDevices != null
                            && InControl.InputManager.ActiveDevices.Count > 0)
                        {
                            // The first active device is used. Null is allowed, and the log labels
                            // any non-null device "keyboard".
                            dev = InControl.InputManager.ActiveDevices[0];
                        }
                    }
                    catch { }
                    Plugin.Log.LogInfo($"[2v2] Auto-spawning local player (slot={Diag2v2.PendingSlot()}, device={(dev != null ? "keyboard" : "null")})");
                    bool created = false;
                    try { pa.CreatePlayer(dev, false); created = true; }
                    catch (Exception e) { Plugin.Log.LogError($"[2v2] Auto-spawn CreatePlayer failed: {e.Message}"); }
                    if (created)
                    {
                        JoinTimeline.Step("spawned", $"after_ms={((int)((Time.realtimeSinceStartup - spawnStartRt) * 1000f)).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                        // Confirm the spawn to the server.
                        try
                        {
                            string steamId = MatchTracker.LocalSteamId;
                            string teamSeriesId = ApiClient.ActiveTeamSeriesId;
                            // The spawn confirm is sent only when both the Steam ID and the team
                            // series are known. Otherwise the spawn still stands, but nothing is
                            // reported.
                            if (!string.IsNullOrEmpty(steamId) && !string.IsNullOrEmpty(teamSeriesId))
                                ApiClient.SendTeamSpawnConfirm(teamSeriesId, steamId);
                        }
                        catch (Exception exm) { Plugin.Log.LogWarning($"[2v2] spawn-confirm send error: {exm.Message}"); }
                        yield break;
                    }
                }
                else if (tickLogCount < 6)
                {
                    // Log each 0.5s tick during the wait window so we can see
                    // whether pa is null or hasCreatedLocalPlayer is already set.
                    // First 6 ticks only to avoid spam.
                    string why = pa == null ? "PlayerAssigner.instance == null"
                               : pa.hasCreatedLocalPlayer ? "local player already exists" : "?";
                    Plugin.Log.LogInfo($"[2v2] Auto-spawn waiting: {why} (tick {tickLogCount})");
                    tickLogCount++;
                }
                yield return new WaitForSeconds(0.5f);
            }

            // The spawn is reported as missed only if no local player exists at the deadline. A
            // player spawned by some other path counts as success.
            if (PlayerAssigner.instance == null || !PlayerAssigner.instance.hasCreatedLocalPlayer)
            {
                Plugin.Log.LogWarning("[2v2] Auto-spawn timed out — PlayerAssigner never initialized or local player never spawned");
                JoinTimeline.Step("spawn_timeout", $"after_ms={((int)((Time.realtimeSinceStartup - spawnStartRt) * 1000f)).ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                // A gated client that missed the spawn self-reports the failure.
                if (FfaAssembly.IsGatedRoom(FfaAssembly.CurrentRoomName()))
                {
                    try { FfaAssembly.PostFailed("spawn", int.MinValue); } catch { }
                }
            }
        }
    }
}
