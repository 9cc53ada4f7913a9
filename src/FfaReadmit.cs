/*
 * Runs the client side of a timed FFA readmission. A held seat is learned either from a
 * readmit-offer request or from poll delivery, and is shown as a hold bar with Yes and Decline
 * buttons. Claim, decline, bind and entered steps are posted to the lobby's readmit endpoint. Each
 * parsed answer goes to FfaReadmitEntryRules, and Act carries out the next action it returns. The
 * shared static State, a lifecycle generation counter and in-flight flags let stale callbacks drop
 * out once Abandon bumps the generation. Tick must run regularly to handle lapses, repeat binds
 * and presence censuses, while OnHoldsAnswer turns seat-hold lists into held and released notices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CompetitiveRounds
{
    // Timed readmission: the Offered prompt (discovery + poll grants), the
    // player's Yes/Decline controls, binding to the game room, and the four
    // readmit requests. Couriers the certificate on the lobby-found room;
    // the late-entry hooks enter the released game. The state machine in
    // FfaReadmitEntryRules owns what each path may do.
    internal static class FfaReadmit
    {
        /// <summary>
        /// The one shared readmit record. The rules class reads and mutates it, and every lobby and
        /// game check in this class compares against its Lobby and Game.
        /// </summary>
        internal static readonly FfaReadmitEntryRules.RdmClient State =
            new FfaReadmitEntryRules.RdmClient();

        /// <summary>
        /// Per slot, the count of 'r' entries in the late-entry record when that slot's hold was
        /// first announced. Later counts are compared against it.
        /// </summary>
        private static readonly Dictionary<int, int> _kindRAtHold =
            new Dictionary<int, int>();
        /// <summary>
        /// Starts far in the past so the first presence check treats the previous census as long
        /// overdue.
        /// </summary>
        private static float _lastPresenceRt = -999f;

        /// <summary>
        /// Set once discovery has run for the current candidate lobby. It is cleared only by
        /// InvalidateMatchingWork and by a Done action.
        /// </summary>
        private static bool _discovered;
        /// <summary>
        /// Blocks a second offer request while one is outstanding.
        /// </summary>
        private static bool _discoveryInFlight;
        /// <summary>
        /// Allows one readmit post at a time. Accept, Decline and the Tick bind all refuse while it
        /// is set.
        /// </summary>
        private static bool _postInFlight;
        /// <summary>
        /// Marks an outstanding "entered" post. Its generation, lobby and game fields tie it to one
        /// claim, so EnteredPostPending ignores it once the claim changes.
        /// </summary>
        private static bool _enteredPostPending;
        private static long _enteredPostGeneration;
        private static string _enteredPostLobby;
        private static int _enteredPostGame;
        /// <summary>
        /// The host running the entered request and its completion action, kept so OnHostDestroyed
        /// can finish the request if the host goes away.
        /// </summary>
        private static object _enteredPostHost;
        private static Action _enteredPostTerminated;
        /// <summary>
        /// Incremented by each invalidation. Callbacks capture it when they start and discard their
        /// result if it has moved on.
        /// </summary>
        private static long _lifecycleGeneration;
        /// <summary>
        /// Realtime before which Tick will not send another bind. A value of 0 lets the next
        /// eligible Tick bind at once.
        /// </summary>
        private static float _nextBindRt;
        private const int PostTimeout = 4;
        /// <summary>
        /// Limits the BindAgain retry notice to one showing. Nothing in this class resets it.
        /// </summary>
        private static bool _retryToastShown;
        /// <summary>
        /// The slot-to-seconds map from the previous holds answer. It is null before the first
        /// answer, so the first diff is taken against null.
        /// </summary>
        private static Dictionary<int, int> _holds;

        // Abandon a lobby's claim. Keep-if-entered first: an "abandon" that
        // would strand a completed entry is refused.
        internal static bool Abandon(string identity, bool byRoom = false,
                                     bool all = false)
        {
            // When the identity does not match the current claim, nothing is touched, not even the
            // in-flight work.
            if (!FfaReadmitEntryRules.MatchesRelease(State, identity, byRoom, all))
                return false;
            if (FfaReadmitEntryRules.KeepEntered(
                    State, FfaLateEntry.ReadmitEntryCompleted(State.Lobby, State.Game),
                    byRoom, EnteredPostPending()))
                return false;
            // Invalidation runs before the rules-level abandon so any callback still in flight
            // sees a new generation and drops its answer.
            InvalidateMatchingWork();
            return FfaReadmitEntryRules.Abandon(State, identity, byRoom, all);
        }
        private static void InvalidateMatchingWork()
        {
            // Example: a discovery callback that captured generation 3 sees 4 after this line, so
            // it returns without touching State or the flags reset below.
            _lifecycleGeneration++;
            _discoveryInFlight = false;
            _postInFlight      = false;
            _enteredPostPending = false;
            _enteredPostGeneration = 0;
            _enteredPostLobby = null;
            _enteredPostGame = 0;
            _enteredPostHost = null;
            _enteredPostTerminated = null;
            _discovered = false;
            _nextBindRt        = 0f;
        }
        private static bool EnteredPostPending()
        {
            // Example: an entered post sent for lobby L, game 2 stops counting as pending once
            // State moves to game 3, so Abandon is no longer blocked by it.
            return _enteredPostPending
                && _enteredPostGeneration == _lifecycleGeneration
                && _enteredPostLobby == State.Lobby
                && _enteredPostGame == State.Game;
        }
        /// <summary>
        /// Clears all entered-post bookkeeping and the in-flight flag. With retire set, it asks the
        /// rules whether the claim should be retired and abandons it if so. It is passed false when
        /// the state reached Entered, so the entry is kept.
        /// </summary>
        private static void FinalizeEntered(bool retire = true)
        {
            _enteredPostPending = false;
            _enteredPostGeneration = 0;
            _enteredPostLobby = null;
            _enteredPostGame = 0;
            _enteredPostHost = null;
            _enteredPostTerminated = null;
            _postInFlight = false;
            // The pending flag was cleared above, so this Abandon is not held back by the post it
            // is finishing.
            if (retire && FfaReadmitEntryRules.ShouldRetireEntered(
                    State, FfaLateEntry.ReadmitEntryCompleted(State.Lobby, State.Game)))
                Abandon(State.Lobby);
        }
        /// <summary>
        /// Ignores every host but the one recorded for the entered post, comparing by reference.
        /// For that host, it runs the completion action so the claim is finalized rather than left
        /// pending.
        /// </summary>
        internal static void OnHostDestroyed(object host)
        {
            if (_enteredPostHost != host) return;
            _enteredPostTerminated?.Invoke();
        }
        /// <summary>
        /// Wraps the request enumerator so that terminated runs when iteration ends, throws, or the
        /// wrapper is disposed. The inner finally makes sure it still runs if disposing the request
        /// throws. Repeat calls are harmless because terminated guards itself with its completed
        /// flag.
        /// </summary>
        private static IEnumerator CompleteEnteredRequest(
            IEnumerator request, Action terminated)
        {
            try
            {
                while (request.MoveNext())
                    yield return request.Current;
            }
            finally
            {
                try
                {
                    (request as IDisposable)?.Dispose();
                }
                finally
                {
                    terminated();
                }
            }
        }

        /// <summary>
        /// Formats the number without reference to the user's culture.
        /// </summary>
        private static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Asks the rules for the ladder rung from the before state to the current one and logs it
        /// with extra appended. A null line means nothing is logged.
        /// </summary>
        private static void Ladder(FfaReadmitEntryRules.RdmState before, bool selfKept,
                                   string extra)
        {
            string line = FfaReadmitEntryRules.LadderLine(
                FfaReadmitEntryRules.LadderRung(before, State.State, selfKept),
                JoinTimeline.Id8(State.Lobby), State);
            if (line != null) Plugin.Log.LogInfo(line + extra);
        }

        /// <summary>
        /// realtimeSinceStartup ignores Time.timeScale, so hold countdowns and bind spacing keep
        /// running while game time is paused.
        /// </summary>
        private static float Now() { return Time.realtimeSinceStartup; }

        // ---- discovery: once per candidate lobby ----

        internal static void LadderEntered()
        {
            // Uses the current state as the before state, with selfKept true.
            Ladder(State.State, true, null);
        }

        // With a queue poll live, one probe; otherwise ask for a readmit offer
        // first and probe only when no offer was consumed.
        internal static void DiscoverThenProbe()
        {
            // Runs once per candidate lobby: _discovered stays set until invalidation or a Done
            // action.
            if (_discovered || _discoveryInFlight) return;
            // With the queue poll running, offers arrive through OfferFromPoll, so only the probe
            // is needed here.
            if (ApiClient.IsFfaQueuePolling)
            {
                _discovered = true;
                ApiClient.FfaProbeServerState();
                return;
            }
            string me = MatchTracker.LocalSteamId;
            // Returns without setting _discovered, so a later call tries again once the local id
            // is known.
            if (string.IsNullOrEmpty(me) || me == "unknown") return;
            long generation = _lifecycleGeneration;
            _discoveryInFlight = true;
            ApiClient.FfaReadmitOffer(me, (ok, resp) =>
            {
                // A stale callback returns here and leaves the flags alone, because
                // InvalidateMatchingWork already reset them.
                if (generation != _lifecycleGeneration) return;
                _discoveryInFlight = false;
                _discovered = true;
                // Offer (not Show): accepted/refreshed/held all suppress the
                // ordinary flow; a rejected result falls back to one probe.
                bool suppress = false;
                try
                {
                    // A failed request or an empty body leaves suppress false, which leads to the
                    // fallback probe.
                    if (ok && !string.IsNullOrEmpty(resp))
                    {
                        var m = FfaAssembly.Members(resp);
                        // The readmit offer's hold_s is the hold's only label.
                        int ro = FfaAssembly.ExtractJsonInt(m, "readmissible", 0);
                        string rl = FfaAssembly.ExtractJsonString(m, "lobby_id");
                        int rs = FfaAssembly.ExtractJsonInt(m, "slot", -1);
                        int rn = FfaAssembly.ExtractJsonInt(m, "n", 0);
                        int rh = FfaAssembly.ExtractJsonInt(m, "hold_s", 0);
                        if (FfaReadmitEntryRules.DiscoveryOffers(ro, rl, rn, rh))
                            suppress = SuppressesDiscoveryProbe(
                                Offer(rl, rs, rn, rh, "discovery"));
                    }
                }
                catch (Exception e)
                {
                    // A parse failure also leaves suppress false, so the probe still runs.
                    Plugin.Log.LogWarning("[FFA-RDM] offer parse: " + e.Message);
                }
                if (!suppress) ApiClient.FfaProbeServerState();
            });
        }

        // Poll delivery: the same grant ring as discovery, driven by the
        // state poll instead of the probe.
        internal static FfaReadmitEntryRules.RdmOffer OfferFromPoll(
            string lobby, int slot, int n, int holdS)
        {
            // Passes 1 for readmissible so the lobby, n and hold values decide whether this counts
            // as an offer.
            if (!FfaReadmitEntryRules.DiscoveryOffers(1, lobby, n, holdS))
                return FfaReadmitEntryRules.RdmOffer.Rejected;
            return Offer(lobby, slot, n, holdS, "poll");
        }

        // True when a discovery hold answer was consumed. Any other result
        // keeps the one-probe fallback.
        internal static bool SuppressesDiscoveryProbe(
            FfaReadmitEntryRules.RdmOffer result)
        {
            return result == FfaReadmitEntryRules.RdmOffer.Accepted
                || result == FfaReadmitEntryRules.RdmOffer.Refreshed
                || result == FfaReadmitEntryRules.RdmOffer.Held;
        }

        /// <summary>
        /// The rules decide the result. Rejected returns with no log or UI refresh, and any other
        /// result is logged with its hold and source and marks the native UI dirty.
        /// </summary>
        private static FfaReadmitEntryRules.RdmOffer Offer(string lobby, int slot, int n,
                                             int holdS, string src)
        {
            var before = State.State;
            var result = FfaReadmitEntryRules.Offer(State, lobby, slot, n, holdS, Now());
            if (result == FfaReadmitEntryRules.RdmOffer.Rejected) return result;
            Ladder(before, false, " hold_s=" + I(holdS) + " src=" + src);
            try { NativeUI.MarkDirty(); } catch { }
            return result;
        }

        /// <summary>
        /// True from an acknowledged claim through admission, and only for the claimed lobby. An
        /// empty lobby never matches.
        /// </summary>
        internal static bool ClaimedFor(string lobby)
        {
            return !string.IsNullOrEmpty(lobby)
                && State.Lobby == lobby
                && (State.State == FfaReadmitEntryRules.RdmState.Claimed
                    || State.State == FfaReadmitEntryRules.RdmState.Binding
                    || State.State == FfaReadmitEntryRules.RdmState.Admitted);
        }

        /// <summary>
        /// True once admitted or entered into this lobby. An empty lobby never matches.
        /// </summary>
        internal static bool ReadmittedInto(string lobby)
        {
            return !string.IsNullOrEmpty(lobby)
                && State.Lobby == lobby
                && (State.State == FfaReadmitEntryRules.RdmState.Admitted
                    || State.State == FfaReadmitEntryRules.RdmState.Entered);
        }

        // Rides the confirmed lobby find's prejoin while Claimed (advisory;
        // the bind is authority).
        internal static void StageInto(Hashtable prejoin, string lobby)
        {
            // Nothing is staged without a token, outside the claimed lobby, or with no prejoin
            // table.
            if (prejoin == null || !ClaimedFor(lobby) || string.IsNullOrEmpty(State.Token))
                return;
            prejoin["cr_rdt"] = FfaReadmitEntryRules.RdtValue(State.N, State.Token);
        }

        // ---- compact hold bar (plain IMGUI) ----

        internal static bool BarVisible => State.State == FfaReadmitEntryRules.RdmState.Offered;
        /// <summary>
        /// Recomputed from realtime on every read, so the bar counts down without extra state.
        /// </summary>
        internal static int BarSeconds => FfaReadmitEntryRules.SecondsLeft(State, Now());

        private static GUIStyle _barText;
        private static GUIStyle _barButton;

        internal static void DrawBar()
        {
            if (!BarVisible) return;
            // The styles are built lazily on the first draw because GUI.skin can only be read
            // during GUI calls.
            if (_barText == null)
            {
                _barText = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15, richText = true,
                    fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
                };
                _barButton = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 14, fontStyle = FontStyle.Bold
                };
            }
            // Draws a 640 by 46 bar centred horizontally, 60 px from the top. Example: on a screen
            // 1920 wide, x is 640. The label gets w minus 250, leaving room for the two 100 px
            // buttons at w-226 and w-116.
            float w = 640f, h = 46f;
            float x = (Screen.width - w) / 2f, y = 60f;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture,
                            ScaleMode.StretchToFill, true, 0f,
                            new Color(0.08f, 0.10f, 0.14f, 0.94f), 0f, 0f);
            GUI.Label(new Rect(x + 14f, y + 4f, w - 250f, h - 8f),
                I18n.TrF("Your FFA match is still running. Rejoin? {0}",
                    new object[] { I(BarSeconds) + "s" }),
                _barText);
            if (GUI.Button(new Rect(x + w - 226f, y + 8f, 100f, 30f),
                           I18n.Tr("Yes"), _barButton))
            {
                Accept();
            }
            if (GUI.Button(new Rect(x + w - 116f, y + 8f, 100f, 30f),
                           I18n.Tr("Decline"), _barButton))
            {
                Decline();
            }
        }

        internal static void Accept()
        {
            // Acts only from Offered with no post in flight, so a double click sends a single
            // claim. The state moves to Claiming before posting, and a failed claim post puts it
            // back to Offered.
            if (State.State != FfaReadmitEntryRules.RdmState.Offered || _postInFlight)
                return;
            State.State = FfaReadmitEntryRules.RdmState.Claiming;
            Send("claim", 0, 0);
            try { NativeUI.MarkDirty(); } catch { }
        }

        internal static void Decline()
        {
            if (State.State != FfaReadmitEntryRules.RdmState.Offered || _postInFlight)
                return;
            // The state becomes Declined without waiting for the answer. The probe that follows
            // lets the ordinary flow resume.
            Send("decline", 0, 0);   // best-effort
            State.State = FfaReadmitEntryRules.RdmState.Declined;
            try { NativeUI.MarkDirty(); } catch { }
            ApiClient.FfaProbeServerState();
        }

        // ---- the four readmit requests ----
        private static void Send(string step, int actor, int game)
        {
            // Claim, decline, bind and entered all post through here. Without a lobby nothing is
            // sent and no flag is set.
            string lobby = State.Lobby;
            if (string.IsNullOrEmpty(lobby)) return;
            string reg = "";
            if (step == "bind")
            {
                // Live region only, for the bind step.
                reg = FfaAssembly.LiveRegionCode();
            }
            string body = FfaReadmitEntryRules.RequestBody(
                ApiClient.JsonEscapeFullPublic(MatchTracker.LocalSteamId ?? ""),
                step, State.N, actor,
                ApiClient.JsonEscapeFullPublic(reg), game,
                JoinTimeline.ClientMs());
            // Generation, lobby and game are captured at send time so the callbacks can tell
            // whether the claim they were sent for is still current.
            long generation = _lifecycleGeneration;
            bool entered = step == "entered";
            int enteredGame = State.Game;
            bool completed = false;
            Action terminated = null;
            // The completed flag makes this run at most once. It finalizes only if the same
            // generation, lobby and game are still current.
            if (entered)
                terminated = () =>
                {
                    if (completed) return;
                    completed = true;
                    if (generation != _lifecycleGeneration || State.Lobby != lobby
                        || State.Game != enteredGame)
                        return;
                    FinalizeEntered();
                };
            // Only for the entered step: AsmPost receives this, which records the host and wraps
            // the request so terminated fires when the request ends.
            Func<object, IEnumerator, IEnumerator> register = null;
            if (entered)
                register = (host, request) =>
                {
                    _enteredPostHost = host;
                    _enteredPostTerminated = terminated;
                    return CompleteEnteredRequest(request, terminated);
                };
            Action<bool, string> cb = (ok, resp) =>
            {
                // A stale callback leaves _postInFlight alone, because invalidation already
                // cleared it.
                if (generation != _lifecycleGeneration)
                    return;
                _postInFlight = false;
                try
                {
                    // After a failed post, a claim returns to Offered so the player can press Yes
                    // again, and an entered post is finalized with retirement.
                    if (!ok)
                    {
                        Plugin.Log.LogWarning("[FFA-RDM] " + step + " post failed: " + resp);
                        if (step == "claim" && State.State == FfaReadmitEntryRules.RdmState.Claiming)
                            State.State = FfaReadmitEntryRules.RdmState.Offered;
                        if (entered)
                        {
                            completed = true;
                            FinalizeEntered();
                        }
                        return;
                    }
                    FfaReadmitEntryRules.RdmAnswer a = null;
                    try { a = ParseAnswer(resp); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[FFA-RDM] answer parse: " + e.Message);
                    }
                    // An unparsable answer leaves State unchanged. Only the entered bookkeeping is
                    // closed.
                    if (a == null)
                    {
                        if (entered)
                        {
                            completed = true;
                            FinalizeEntered();
                        }
                        return;
                    }
                    var before = State.State;
                    // OnAnswer advances State for this step and returns the follow-up action,
                    // which Act then performs.
                    var next = FfaReadmitEntryRules.OnAnswer(State, step, a, Now());
                    Ladder(before, false, null);
                    Act(step, next, a);
                    if (entered)
                    {
                        completed = true;
                        // Reaching Entered finalizes without retiring, so the completed entry is
                        // kept.
                        if (State.State == FfaReadmitEntryRules.RdmState.Entered)
                            FinalizeEntered(false);
                        else if (a.Status == "refused")
                            FinalizeEntered();
                        else
                            FinalizeEntered();
                    }
                }
                finally
                {
                    // If anything threw before completed was set, terminated still finalizes the
                    // entered bookkeeping.
                    if (entered && !completed)
                        terminated();
                }
            };
            // The flags are set before the post starts, so the request counts as in flight from
            // the moment it exists.
            _postInFlight = true;
            if (entered)
            {
                _enteredPostPending = true;
                _enteredPostGeneration = generation;
                _enteredPostLobby = lobby;
                _enteredPostGame = enteredGame;
            }
            try
            {
                ApiClient.AsmPost(ApiClient.BaseUrl + "/api/v1/ffa/lobby/" + lobby + "/readmit",
                            body, cb,
                            // A wedged server must not hold the courier seat: the
                            // timeout fails the exchange into its classified path.
                            PostTimeout, register);
            }
            catch
            {
                // When the post throws before it starts, the entered bookkeeping is finalized and
                // the exception is rethrown to the caller.
                if (entered)
                    terminated();
                throw;
            }
        }

        /// <summary>
        /// Reads the nested "readmit" object. Status and reason default to empty strings, slot and
        /// hold_s default to -1, and token, room, region and kind may be null.
        /// </summary>
        private static FfaReadmitEntryRules.RdmAnswer ParseAnswer(string resp)
        {
            var root = FfaAssembly.Members(resp);
            string raw = FfaAssembly.ExtractJsonRaw(root, "readmit");
            var m = FfaAssembly.Members(raw);
            // An absent or empty readmit object yields null, which callers treat as no answer.
            if (m.Count == 0) return null;
            return new FfaReadmitEntryRules.RdmAnswer
            {
                Status = FfaAssembly.ExtractJsonString(m, "status") ?? "",
                Reason = FfaAssembly.ExtractJsonString(m, "reason") ?? "",
                Retry = FfaAssembly.ExtractJsonInt(m, "retry", 0),
                Token = FfaAssembly.ExtractJsonString(m, "token"),
                Room = FfaAssembly.ExtractJsonString(m, "room"),
                Region = FfaAssembly.ExtractJsonString(m, "region"),
                Slot = FfaAssembly.ExtractJsonInt(m, "slot", -1),
                N = FfaAssembly.ExtractJsonInt(m, "n", 0),
                HoldS = FfaAssembly.ExtractJsonInt(m, "hold_s", -1),
                Game = FfaAssembly.ExtractJsonInt(m, "game", 0),
                Kind = FfaAssembly.ExtractJsonString(m, "kind"),
                Actor = FfaAssembly.ExtractJsonInt(m, "actor", 0)
            };
        }

        private static void Act(string step, FfaReadmitEntryRules.RdmNext next,
                                FfaReadmitEntryRules.RdmAnswer a)
        {
            switch (next)
            {
                // Clearing _nextBindRt lets the first bind go out on the next Tick once the player
                // is in the room. The readmit poll starts alongside.
                case FfaReadmitEntryRules.RdmNext.JoinRoom:
                    _nextBindRt = 0f;
                    ApiClient.FfaStartReadmitPoll();
                    break;
                case FfaReadmitEntryRules.RdmNext.BindAgain:
                    // Waits five seconds before the next bind and shows the retry notice only the
                    // first time.
                    _nextBindRt = Now() + 5f;
                    if (!_retryToastShown)
                    {
                        _retryToastShown = true;
                        try
                        {
                            CompetitiveUI.ShowNotification(
                                "Could not confirm your seat. Retrying",
                                new Color(1f, 0.8f, 0.4f), 6f);
                        }
                        catch { }
                    }
                    break;
                // Builds an admitted_late answer from the current lobby, game and room name and
                // hands it to the late-entry hooks. Failures are logged and otherwise ignored.
                case FfaReadmitEntryRules.RdmNext.ArmLate:
                    try
                    {
                        FfaLateEntry.PrepareReadmitEntry();
                        FfaLateEntry.OnAdmittedLate(new FfaAssembly.Answer
                        {
                            Route = "readmit", Step = "bind", Lobby = State.Lobby,
                            Room = FfaAssembly.CurrentRoomName() ?? "",
                            Status = "admitted_late", Assembly = 1,
                            Game = State.Game, Rt = Now()
                        });
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[FFA-RDM] arm late: " + e.Message); }
                    break;
                case FfaReadmitEntryRules.RdmNext.Leave:
                    Refusal(State.LastReason, leave: true);
                    break;
                case FfaReadmitEntryRules.RdmNext.Probe:
                    // A notice is shown only when the state is Refused; the probe runs in either
                    // case.
                    if (State.State == FfaReadmitEntryRules.RdmState.Refused)
                        Refusal(State.LastReason, leave: false);
                    // The next probe reseeds the holds from server truth.
                    ApiClient.FfaProbeServerState();
                    break;
                case FfaReadmitEntryRules.RdmNext.Done:
                    // Clearing the flag allows discovery to run again for the next candidate
                    // lobby.
                    _discovered = false;
                    break;
            }
            // The UI is refreshed after every action, including ones with no matching case.
            try { NativeUI.MarkDirty(); } catch { }
        }

        /// <summary>
        /// Logs the refusal and shows a notice chosen by its class. Only when leave is set does it
        /// abandon the claim, leave the claimed room and leave the queue.
        /// </summary>
        private static void Refusal(string reason, bool leave)
        {
            Plugin.Log.LogInfo("[FFA-RDM] refused reason=" + (reason ?? "-")
                               + (leave ? " leave=1" : ""));
            var c = new Color(1f, 0.8f, 0.4f);
            try
            {
                switch (FfaReadmitEntryRules.ClassOf(reason))
                {
                    case FfaReadmitEntryRules.RefusalClass.Released:
                        CompetitiveUI.ShowNotification(
                            "The seat was released before you returned", c, 7f);
                        break;
                    case FfaReadmitEntryRules.RefusalClass.Ended:
                        CompetitiveUI.ShowNotification("That match has ended", c, 7f);
                        break;
                    case FfaReadmitEntryRules.RefusalClass.Departed:
                        CompetitiveUI.ShowNotification("You left that match", c, 7f);
                        break;
                    case FfaReadmitEntryRules.RefusalClass.OtherQueue:
                        CompetitiveUI.ShowNotification("You are in another queue", c, 7f);
                        break;
                    case FfaReadmitEntryRules.RefusalClass.Retrying:
                        CompetitiveUI.ShowNotification(
                            "Could not confirm your seat. Retrying", c, 7f);
                        break;
                    case FfaReadmitEntryRules.RefusalClass.Identity:
                        CompetitiveUI.ShowNotification(
                            "Another player is using your seat identity", c, 7f);
                        break;
                    default:
                        CompetitiveUI.ShowNotification(
                            "Could not rejoin at this point", c, 7f);
                        break;
                }
            }
            catch { }
            if (!leave) return;
            // Abandon still applies its keep-if-entered check here.
            Abandon(State.Lobby);
            // Leave both the claimed room and the queue.
            try
            {
                // Leaves only when the current room is the claimed one; any other room is kept.
                if (PhotonNetwork.InRoom
                    && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.Name == State.Room)
                    PhotonNetwork.LeaveRoom(true);
            }
            catch { }
            try { ApiClient.FfaLeaveQueue("", "readmit_refused"); } catch { }
        }

        // ---- holds state: per-seat notices ----

        private static int KindRCount(int slot)
        {
            // Returns 0 when there is no record or no entries.
            int n = 0;
            var rec = FfaLateEntry.Record;
            if (rec != null && rec.Entries != null)
                foreach (var x in rec.Entries)
                    if (x.Slot == slot && x.Kind == 'r') n++;
            return n;
        }

        internal static void OnHoldsAnswer(string raw)
        {
            if (raw == null) return;
            // Maps slot to hold seconds. Entries with a negative slot or a non-positive hold are
            // dropped, and for a repeated slot the last entry wins.
            var now = new Dictionary<int, int>();
            var roots = FfaAssembly.JsonObjects(raw);
            foreach (string o in roots)
            {
                var m = FfaAssembly.Members(o);
                int slot = FfaAssembly.ExtractJsonInt(m, "slot", -1);
                int s = FfaAssembly.ExtractJsonInt(m, "hold_s", 0);
                if (slot >= 0 && s > 0) now[slot] = s;
            }
            // A new r entry in the record for a held slot witnesses the
            // seat's return, so its disappearance from the answer is silent.
            var witnessed = new HashSet<int>();
            // Example: slot 2 was announced when its 'r' count was 1. If the record now shows 2,
            // slot 2 is witnessed.
            if (_holds != null)
                foreach (var kv in _holds)
                    if (_kindRAtHold.TryGetValue(kv.Key, out int atKey)
                        && KindRCount(kv.Key) > atKey)
                        witnessed.Add(kv.Key);
            var starts = new List<int>();
            var releases = new List<int>();
            // The diff fills starts with newly held slots and releases with dropped slots that
            // were not witnessed.
            FfaReadmitEntryRules.HoldsDiff(_holds, now, witnessed,
                                           starts, releases);
            var tint = new Color(1f, 0.85f, 0.5f);
            foreach (int s in starts)
            {
                // Snapshots the 'r' count at hold start, giving later answers their baseline.
                _kindRAtHold[s] = KindRCount(s);
                Plugin.Log.LogInfo("[FFA-RDM] seat held slot=" + I(s) + " hold_s=" + I(now[s]));
                try
                {
                    CompetitiveUI.ShowNotification(
                        I18n.TrF("Seat held for {0}: {1}",
                            new object[] { FfaMode.SeatName(s), I(now[s]) + "s" }),
                        tint, 6f);
                }
                catch { }
            }
            foreach (int s in releases)
            {
                _kindRAtHold.Remove(s);
                Plugin.Log.LogInfo("[FFA-RDM] seat released slot=" + I(s));
                try
                {
                    CompetitiveUI.ShowNotification(
                        I18n.TrF("{0} did not return; seat released",
                            new object[] { FfaMode.SeatName(s) }),
                        tint, 6f);
                }
                catch { }
            }
            // The current answer becomes the baseline for the next diff.
            _holds = now;
        }

        // ---- entered: the final admissible-post authority ----

        internal static void PostEntered(int game)
        {
            // Posts only from Admitted. The actor is 0 if Photon cannot supply one.
            if (State.State != FfaReadmitEntryRules.RdmState.Admitted) return;
            int actor = 0;
            try { actor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
            Send("entered", actor, game);
        }

        internal static void Tick()
        {
            float now = Now();
            // A lapse action from the rules is performed with step "lapse" and a null answer, and
            // the rest of this tick is skipped.
            var next = FfaReadmitEntryRules.Tick(State, now);
            if (next != FfaReadmitEntryRules.RdmNext.None)
            {
                Act("lapse", next, null);
                return;
            }
            string curRoom = null;
            // curRoom stays null outside a room or if Photon throws.
            try { curRoom = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                                ? PhotonNetwork.CurrentRoom.Name : null; }
            catch { }
            // Claimed: keep binding until the server's fact appears.
            if ((State.State == FfaReadmitEntryRules.RdmState.Claimed
                 || State.State == FfaReadmitEntryRules.RdmState.Binding)
                && curRoom != null && curRoom == State.Room
                && !_postInFlight && now >= _nextBindRt)
            {
                // Spaces binds five seconds apart even when no actor is available yet. Example: a
                // bind at now 100 allows the next at 105.
                _nextBindRt = now + 5f;
                int actor = 0;
                try { actor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
                // An actor of 0 means none is assigned yet, so the state is left unchanged and no
                // bind is sent.
                if (actor > 0)
                {
                    State.State = FfaReadmitEntryRules.RdmState.Binding;
                    Send("bind", actor, 0);
                }
            }
            // In a readmit lobby, send a presence census whenever one is due.
            bool rl = FfaAssembly.ReadmitLobby;
            if (!rl) return;
            int actorNow = 0;
            try { actorNow = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
            bool unresolved = false;
            // The local player counts as unresolved while its actor number still appears in the
            // granted list.
            foreach (var g in FfaAssembly.Granted)
                if (g.Actor == actorNow) { unresolved = true; break; }
            if (!FfaReadmitEntryRules.PresenceDue(
                    rl, curRoom != null, unresolved, now, _lastPresenceRt))
                return;
            var pin = FfaAssembly.ReadmitPin;
            // The timestamp advances only after a census is actually sent, so a failed send is
            // retried at the next due check.
            if (pin != null && FfaAssembly.SendPresenceCensus(pin.Lobby))
                _lastPresenceRt = now;
        }
    }
}
