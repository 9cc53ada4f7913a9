/*
 * Runs the game-side API client through whole flows by stepping the engine loop until the loopback
 * server's state or the host log shows the expected result, then checks the rule classes for the
 * read gate, secure route and refusal text directly. Every flow test first calls SignedIn, so it
 * starts from a reset world with a session token and the first shop reply already in. Helpers call
 * the server directly to act as other players, while the client under test only moves when
 * EngineLoop steps. Consent, rooms and overlay lines live in static state, so tests that change
 * them undo it in finally blocks and then Settle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using CompetitiveRounds.Example;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The API client against the server stand-in on loopback, started as the example host starts
    // it: sign-in, the ranked queue, the shop, chat, language packs and the outbox; then the
    // read-gate, secure-route and refusal-text rules they rest on.
    public class ApiTests
    {
        /// <summary>
        /// Both properties are read on each access: Server comes from ExampleHost, and Me is the
        /// local Steam ID as text, used in request paths and in the log lines the tests match.
        /// </summary>
        internal static ApiServer.ApiServer Server => ExampleHost.Server;
        internal static string Me => SteamUser.GetSteamID().ToString();

        // Steps frames while the stand-in answers over real sockets.
        internal static void Until(Func<bool> done, int ms = 8000)
        {
            // Fails the test with "timed out" once ms has passed; each pass steps one frame so
            // client callbacks run, then sleeps briefly so the server's socket threads get time.
            var clock = Stopwatch.StartNew();
            // done is checked before any step, so a condition that is already true returns without
            // stepping a frame; the time check comes before the step, so a condition that is still
            // false after the default 8000 ms fails the test.
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
                EngineLoop.Step();
                Thread.Sleep(2);
            }
        }

        // A second player, signed in on the same server.
        internal static string Rival(string steamId)
        {
            // Signs in by calling the server directly, skipping the client, and returns the token
            // from the reply body. The JSON is built by joining strings, so steamId must not
            // contain quotes. A status other than 200 fails the calling test.
            var (status, body) = Server.Call("POST", "/api/v1/session", "{\"steam_id\":\"" + steamId + "\",\"ticket\":\"ab\"}", null);
            Assert.Equal(200, status);
            return ApiClient.ExtractJsonString(body, "token");
        }

        // The player's status in a queue on the server ("queued", "matched", "idle", ...).
        internal static string QueueStatus(string mode) =>
            ApiClient.ExtractJsonString(Server.Call("GET", "/api/v1/queue/" + mode + "?steam_id=" + Me, null, SteamAuth.SessionToken).body, "status");

        // Toasts and chat lines run out, so the next test's screen is its own.
        internal static void Settle() => EngineLoop.Run(Plugin.ChatOverlaySeconds.Value + 1f);

        // Signed in, with the start's shop answer in: landing later, it would repaint a menu the
        // test is clicking.
        internal static void SignedIn()
        {
            // World.Reset runs before every flow, and the wait that follows needs both a non-empty
            // token and a "[SHOP] " log line before the test goes on.
            World.Reset();
            Until(() => !string.IsNullOrEmpty(SteamAuth.SessionToken) && Host.Log.Contains("[SHOP] "));
        }

        [Fact]
        public void TheStartSignsInWithASessionFromTheServer()
        {
            SignedIn();
            // The client's token must equal the one the server recorded for this Steam ID, so the
            // client is using the session the server issued.
            Assert.Equal(Server.SessionOf(Me), SteamAuth.SessionToken);
            Assert.Contains("[AUTH] signed in as " + Me, Host.Log);
        }

        [Fact]
        public void TwoPlayersRankedTogglesEndInTheSameRoomOnThePoll()
        {
            SignedIn();
            try
            {
                // The test only turns consent on and then waits for the server to report "queued",
                // so giving consent is what puts the player in the ranked queue.
                NativeUI.SetDataConsent(true);
                Until(() => QueueStatus("ranked") == "queued");
                string token = Rival("76561190000000002");
                // The rival joins through the server directly, which gives the server two queued
                // players; the client learns of the match only through its own polling.
                Server.Call("POST", "/api/v1/queue/ranked/join", "{\"steam_id\":\"76561190000000002\"}", token);
                Until(() => Plugin.PendingRankedRoom != null);
                var (_, theirs) = Server.Call("GET", "/api/v1/queue/ranked?steam_id=76561190000000002", null, token);
                // Both players must get the same room name. The region must be "eu", and polling
                // must have stopped once a room is pending.
                Assert.Equal(ApiClient.ExtractJsonString(theirs, "room"), Plugin.PendingRankedRoom);
                Assert.Equal("eu", Plugin.PendingRankedRegion);
                Assert.False(ApiClient.IsQueuePolling);
            }
            finally
            {
                // Consent goes off and the pending room is cleared even if an assertion failed, so
                // the next test does not start queued or with a room waiting.
                NativeUI.SetDataConsent(false);
                Plugin.ClearPendingRoom();
                Settle();
            }
        }

        [Fact]
        public void RevokingConsentTurnsRankedOffOnTheServer()
        {
            SignedIn();
            NativeUI.SetDataConsent(true);
            // Consent is turned off right after being turned on, without waiting. Revoking alone
            // must turn ranked off locally, stop polling and send a leave that the server records
            // for this player.
            NativeUI.SetDataConsent(false);
            Assert.False(Plugin.RankedEnabled.Value);
            Assert.False(ApiClient.IsQueuePolling);
            Until(() => Server.Posts("/api/v1/queue/ranked/leave").Exists(p => p.Body.Contains(Me)));
            // With consent gone, Send(0) returns false, so quick chat is refused on the client
            // side.
            Assert.False(QuickChat.Send(0));
        }

        [Fact]
        public void APurchaseIsRefusedUnpaidAndTheShopLineSaysWhyInThePlayersWords()
        {
            SignedIn();
            bool? ok = null;
            // The callback's first argument goes into a nullable bool so that the wait can tell
            // "no answer yet" (null) apart from "refused" (false).
            ApiClient.PurchaseItem(Me, "title_rookie_1", (done, resp) => ok = done);
            Until(() => ok != null);
            Assert.False(ok);
            // The shop line shows "Insufficient gold", the same text that TrRefusal returns for a
            // 402 detail in the last test.
            Assert.Equal("Insufficient gold", NativeUI.ShopStatus);
        }

        // Presses a key a frame for each character, as a player types.
        private static void Type(string line)
        {
            foreach (char c in line)
            {
                // Space gets its own key code; every other character is cast straight to KeyCode,
                // which matches for the lowercase letters typed here.
                Input.PressKey(c == ' ' ? KeyCode.Space : (KeyCode)c);
                EngineLoop.Step();
            }
        }

        /// <summary>
        /// Posts a chat line as another player, tagged with the client's current locale so it sits
        /// in the same locale the test reads back. name and text go into the JSON without escaping.
        /// </summary>
        private static void ChatAs(string token, string name, string text) =>
            Server.Call("POST", "/api/v1/chat", "{\"name\":\"" + name + "\",\"locale\":\"" + I18n.Locale + "\",\"text\":\"" + text + "\"}", token);

        [Fact]
        public void ALineTypedInARoomReachesTheOtherPlayerAndTheirsThisOverlay()
        {
            SignedIn();
            string rival = Rival("76561190000000003");
            try
            {
                NativeUI.SetDataConsent(true);
                PhotonHost.EnterRoom("ranked_chat");
                ChatAs(rival, "Rival", "hello there");
                Input.PressKey(CompetitiveUI.ChatKey);
                EngineLoop.Step();
                Assert.True(CompetitiveUI.IsChatInputOpen);
                // Typing "gg wpx" and then one Backspace must leave "gg wp", so the test covers
                // both typing and deleting.
                Type("gg wpx");
                Input.PressKey(KeyCode.Backspace);
                EngineLoop.Step();
                // Return sends the line and closes the input, which the next assertion checks.
                Input.PressKey(KeyCode.Return);
                EngineLoop.Step();
                Assert.False(CompetitiveUI.IsChatInputOpen);
                // The rival's own fetch must contain the sent text, which shows the line reached
                // the server before the log is checked for both lines.
                Until(() => Server.Call("GET", "/api/v1/chat?locale=" + I18n.Locale, null, rival).body.Contains("\"text\":\"gg wp\""));
                Until(() => Host.Log.Contains("[CHAT] Rival: hello there") && Host.Log.Contains("[CHAT] " + SteamFriends.PersonaName + ": gg wp"));
                // One more step runs the overlay drawing, so the incoming line is among
                // GUI.Drawn's labels when the assertion reads them.
                EngineLoop.Step();
                Assert.Contains(GUI.Drawn, d => d.text == "Rival: hello there");
            }
            finally
            {
                NativeUI.SetDataConsent(false);
                PhotonNetwork.LeaveRoom();
                Settle();
            }
        }

        [Fact]
        public void ABlockedPlayersLineIsNotShown()
        {
            SignedIn();
            string pest = Rival("76561190000000004"), rival = Rival("76561190000000005");
            // The block is set on the server and then fetched into the client's list. The wait
            // makes sure the list is loaded before any chat arrives.
            Server.Block(Me, "76561190000000004");
            try
            {
                ApiClient.FetchBlockedPlayers(Me);
                Until(() => ApiClient.BlockedPlayers.Contains("76561190000000004"));
                NativeUI.SetDataConsent(true);
                ChatAs(pest, "Pest", "spam spam");
                // The rival's line is posted after the pest's, so waiting until it is logged also
                // gives the earlier line time to be handled. The blocked line must then be logged
                // as hidden and never drawn.
                ChatAs(rival, "Rival", "after the spam");
                Until(() => Host.Log.Contains("[CHAT] Rival: after the spam"));
                Assert.Contains("[CHAT] a line from blocked player 76561190000000004 is not shown", Host.Log);
                EngineLoop.Step();
                Assert.DoesNotContain(GUI.Drawn, d => d.text.Contains("spam spam"));
            }
            finally
            {
                NativeUI.SetDataConsent(false);
                Settle();
            }
        }

        [Fact]
        public void APhrasePickedOnTheQuickChatWheelIsSentAndARefusalShowsInWords()
        {
            SignedIn();
            try
            {
                NativeUI.SetDataConsent(true);
                // Opens the wheel with argument 1. The wait then needs the phrase list to hold a
                // "more" entry before the frame that draws the labels.
                CompetitiveUI.DevForceQuickChatWheel(1);
                Until(() => QuickChat.Phrases.ContainsKey("more"));
                EngineLoop.Step();
                GUI.Drawing thanks = GUI.Drawn.Find(d => d.text == "Thanks!");
                int sent = Server.Posts("/api/v1/chat").Count;
                // GUI rects measure y from the top of the screen, while the click point measures
                // it from the bottom, so y is flipped using Screen.height.
                Input.Click(new Vector3(thanks.rect.center.x, Screen.height - thanks.rect.center.y, 0f));
                EngineLoop.Step();
                Until(() => Server.Posts("/api/v1/chat").Count == sent + 1);
                // The new post sits at index sent, the count taken before the click; picking the
                // "Thanks!" label must send quick_id 3.
                Assert.Contains("\"quick_id\":3", Server.Posts("/api/v1/chat")[sent].Body);
                // Lets 3.5 seconds of frames pass before the next send.
                EngineLoop.Run(3.5f);
                // Send(99) returns true, so the client sends it; the refusal comes back from the
                // server and must be drawn as "Unknown quick chat".
                Assert.True(QuickChat.Send(99));
                Until(() => QuickChat.LastRefusal.Length > 0);
                EngineLoop.Step();
                Assert.Contains(GUI.Drawn, d => d.text == "Unknown quick chat");
            }
            finally
            {
                // The wheel is released before consent is turned off, so the static UI state is
                // back to normal for the next test.
                CompetitiveUI.DevReleaseQuickChatWheel();
                NativeUI.SetDataConsent(false);
                Settle();
            }
        }

        [Fact]
        public void ALanguagePackFromTheServerJoinsItsCatalogue()
        {
            SignedIn();
            // The pack is added on the server only for "sv". Switching to that locale must fetch
            // it, and the wait ends once Tr returns the pack's text.
            Server.I18nPacks["sv"] = new Dictionary<string, string> { ["Match found!"] = "Match hittad!" };
            try
            {
                I18n.SetLocale("sv");
                Until(() => I18n.Tr("Match found!") == "Match hittad!");
            }
            finally { I18n.SetLocale("en"); }
        }

        [Fact]
        public void AWriteWhileTheServerIsDownWaitsInTheOutboxUntilItIsBack()
        {
            SignedIn();
            // Counts only leave posts whose body contains "joined", so the before-and-after
            // difference ignores other leave posts already recorded.
            Func<int> joinedLeaves = () => Server.Posts("/api/v1/queue/ranked/leave").FindAll(p => p.Body.Contains("\"joined\"")).Count;
            int before = joinedLeaves();
            // With the server stopped, LeaveQueue's writes fail and must go into the outbox; the
            // wait needs at least two entries, and the log check below names the team leave as one
            // of them.
            Server.Stop();
            try
            {
                ApiClient.LeaveQueue(Me);
                Until(() => ApiClient.OutboxCount >= 2);
            }
            finally { Server.Start(Server.Port); }
            // After a restart on the same port, the outbox must empty within 20 seconds, longer
            // than the default wait. Exactly one more "joined" ranked leave must reach the server,
            // so a queued write is sent once and not repeated.
            Until(() => ApiClient.OutboxCount == 0, 20000);
            Assert.Equal(before + 1, joinedLeaves());
            Assert.Contains("[API] outbox sent POST /api/v1/queue/team/leave", Host.Log);
        }

        [Fact]
        public void ThePortalRefusesAPlaintextServerAddress()
        {
            SignedIn();
            // With Server.BaseUrl on plain http, the portal logs the refusal along with the
            // address and never opens a URL.
            ApiClient.OpenPortal();
            EngineLoop.Step();
            Assert.Contains("only opens over a secure connection, and this install's server address is " + Server.BaseUrl, Host.Log);
            Assert.Null(Application.LastOpenedUrl);
            Settle();
        }

        [Fact]
        public void TheStaleTokenLeverEndsInANewSessionAndTheGateReleasedByTheModePoll()
        {
            SignedIn();
            // Called once before the lever is set and once after; only the second call must swap
            // in a token that starts with "stale-".
            ApiClient.TickTestStaleToken();
            Plugin.BroadcastTestStaleToken.Value = "now";
            try
            {
                ApiClient.TickTestStaleToken();
                Assert.StartsWith("stale-", SteamAuth.SessionToken);
                ApiClient.FetchPlayerStats(Me);
                // Another request may meet the stale token first and start the new session; the
                // stats request's own refusal can come back after it.
                Until(() => Host.Log.Contains("[API] player_session_required on /api/v1/players/" + Me + "/stats"));
                // Whichever request meets the stale token first, the new token must not be stale
                // and must match the server's record, and the read gate must stop enforcing once
                // the mode poll comes back.
                Until(() => SteamAuth.SessionToken != null && !SteamAuth.SessionToken.StartsWith("stale-"));
                Assert.Equal(Server.SessionOf(Me), SteamAuth.SessionToken);
                Until(() => !ReadGateRules.Current.Enforcing);
            }
            finally { Plugin.BroadcastTestStaleToken.Value = ""; }
        }

        [Fact]
        public void TheHeartbeatAbortSentinelPasses()
        {
            SignedIn();
            // The sentinel finishes within the call: its PASS line is checked straight away with
            // no frame stepped, and it must leave no ranked room pending.
            ApiClient.DevHeartbeatAbortSentinelTest();
            Assert.Contains("[HEARTBEAT-ABORT-SENTINEL] PASS", Host.Log);
            Assert.Null(Plugin.PendingRankedRoom);
            Settle();
        }

        [Fact]
        public void ReadGateHoldsRetriesAndResessionsByTheRules()
        {
            var gate = new ReadGateRules();
            string read = "https://api.example/api/v1/items/42";
            // Before any mode advert, every read is sent. After "enforce", a path matching an open
            // pattern such as items/{id} (here 42) and the mod-version path are still sent.
            Assert.Equal(ReadGateRules.Hold.Send, gate.ShouldHold(read, true, false, 0));
            gate.OnModeAdvert("enforce", "{\"read_gate_open\":[\"/api/v1/items/{id}\"]}");
            Assert.Equal(ReadGateRules.Hold.Send, gate.ShouldHold(read, true, false, 0));
            Assert.Equal(ReadGateRules.Hold.Send, gate.ShouldHold("https://api.example/api/v1/mod-version", false, false, 0));
            string gated = "https://api.example/api/v1/players/1/stats";
            // For a gated stats read, the fourth argument changes the answer: 1 gives Wait and 20
            // gives FailPending.
            Assert.Equal(ReadGateRules.Hold.Wait, gate.ShouldHold(gated, true, false, 1));
            Assert.Equal(ReadGateRules.Hold.FailPending, gate.ShouldHold(gated, true, false, 20));
            // An http URL with the third flag set gives FailSecureRoute.
            Assert.Equal(ReadGateRules.Hold.FailSecureRoute, gate.ShouldHold("http://api.example/api/v1/players/1/stats", false, true, 0));

            var tries = new ReadGateRules.Attempts();
            // The same Attempts allows one resession retry for player_session_required, and the
            // second refusal is delivered. A bare "session_required" body on a fresh Attempts is
            // delivered at once.
            Assert.Equal(ReadGateRules.Next.ResessionRetry, gate.OnRefusal(401, "{\"detail\":\"player_session_required\"}", null, tries).Next);
            Assert.Equal(ReadGateRules.Next.Deliver, gate.OnRefusal(401, "{\"detail\":\"player_session_required\"}", null, tries).Next);
            Assert.Equal(ReadGateRules.Next.Deliver, gate.OnRefusal(401, "session_required", null, new ReadGateRules.Attempts()).Next);
            var delays = new List<double>();
            // Five 503 replication-pending refusals must give DelayRetry four times with doubling
            // delays of 1, 2, 4 and 8. The fifth gives some other verdict, because the loop keeps
            // only DelayRetry delays.
            for (int i = 0; i < 5; i++)
            {
                var v = gate.OnRefusal(503, "session_replication_pending", null, tries);
                if (v.Next == ReadGateRules.Next.DelayRetry) delays.Add(v.Delay);
            }
            Assert.Equal(new[] { 1.0, 2.0, 4.0, 8.0 }, delays);
            // TakePollRequest returns true once and then false, so the request is used up when
            // taken.
            Assert.True(gate.TakePollRequest());
            Assert.False(gate.TakePollRequest());
            // Mode "off" removes the hold, and the gated read is sent again.
            gate.OnModeAdvert("off", null);
            Assert.Equal(ReadGateRules.Hold.Send, gate.ShouldHold(gated, false, false, 0));
        }

        [Fact]
        public void SecureRouteOutcomesFollowHowTheCheckEnded()
        {
            // With no exception, the status decides: 200 with a version is Ok, 200 without one or
            // 404 is NotTheServer, and 502 is ServerError.
            Assert.Equal(SecureRouteRules.Outcome.Ok, SecureRouteRules.Classify(null, 200, "1.0.0"));
            Assert.Equal(SecureRouteRules.Outcome.NotTheServer, SecureRouteRules.Classify(null, 200, null));
            Assert.Equal(SecureRouteRules.Outcome.NotTheServer, SecureRouteRules.Classify(null, 404, null));
            Assert.Equal(SecureRouteRules.Outcome.ServerError, SecureRouteRules.Classify(null, 502, null));
            // With an exception, the type decides, including the inner exception of an
            // HttpRequestException. Cancellation is TimedOut, connection refused is Refused, host
            // not found is NameNotFound, an AuthenticationException is SecurityCheckFailed, and
            // anything else is Failed.
            Assert.Equal(SecureRouteRules.Outcome.TimedOut, SecureRouteRules.Classify(new TaskCanceledExceptionStandIn(), 0, null));
            Assert.Equal(SecureRouteRules.Outcome.Refused, SecureRouteRules.Classify(new System.Net.Http.HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused)), 0, null));
            Assert.Equal(SecureRouteRules.Outcome.NameNotFound, SecureRouteRules.Classify(new SocketException((int)SocketError.HostNotFound), 0, null));
            Assert.Equal(SecureRouteRules.Outcome.SecurityCheckFailed, SecureRouteRules.Classify(new System.Net.Http.HttpRequestException("x", new AuthenticationException()), 0, null));
            Assert.Equal(SecureRouteRules.Outcome.Failed, SecureRouteRules.Classify(new InvalidOperationException(), 0, null));
            // Failure's text names the refusal for Refused and adds the HTTP status for
            // ServerError.
            Assert.Contains("was refused", SecureRouteText.Failure(SecureRouteRules.Outcome.Refused, "h:443", 10, 0));
            Assert.Contains("(HTTP 502)", SecureRouteText.Failure(SecureRouteRules.Outcome.ServerError, "h:443", 10, 502));
        }

        /// <summary>
        /// Derives from OperationCanceledException and adds nothing, so Classify treats it as a
        /// cancellation.
        /// </summary>
        private sealed class TaskCanceledExceptionStandIn : OperationCanceledException { }

        [Fact]
        public void RefusalsReadOnlyInTheirShapeAndUnderTheirStatus()
        {
            // TrRefusal reads a message only after an "HTTP <status>: " prefix. A 402 detail and a
            // 429 error are returned, while the same detail under 409 or 200, or without "HTTP ",
            // gives null.
            Assert.Equal("Insufficient gold", ServerTextRules.TrRefusal("HTTP 402: {\"detail\":\"Insufficient gold\"}"));
            Assert.Null(ServerTextRules.TrRefusal("HTTP 409: {\"detail\":\"Insufficient gold\"}"));
            // A Retry-After line after the body does not stop the 429 error from being read.
            Assert.Equal("rate_limited", ServerTextRules.TrRefusal("HTTP 429: {\"error\":\"rate_limited\"}\nRetry-After: 5"));
            Assert.Null(ServerTextRules.TrRefusal("HTTP 200: {\"detail\":\"Sold out\"}"));
            Assert.Null(ServerTextRules.TrRefusal("402: {\"detail\":\"Insufficient gold\"}"));
            // IsDetailError needs the error nested as detail.error under status 426; a plain
            // string detail does not count.
            Assert.True(ServerTextRules.IsDetailError("HTTP 426: {\"detail\":{\"error\":\"music_purchase_requires_update\"}}", 426, "music_purchase_requires_update"));
            Assert.False(ServerTextRules.IsDetailError("HTTP 426: {\"detail\":\"music_purchase_requires_update\"}", 426, "music_purchase_requires_update"));
        }
    }
}
