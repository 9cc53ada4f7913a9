using CompetitiveRounds.Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The queue join through the plugin as the example host starts it: two clients queued for
    // ranked are placed in one room, and QueueRoomJoiner leaves the menu room, reconnects to the
    // room's region, joins and latches the room's rules. Then the rules the join rests on.
    public class QueueJoinTests
    {
        private static ApiServer.ApiServer Server => ApiTests.Server;

        // Our client (ranked on once consent is granted) and a rival queue for ranked; the
        // server pairs them into one room.
        private static string Matched(string rival)
        {
            NativeUI.SetDataConsent(true);
            ApiTests.Until(() => ApiTests.QueueStatus("ranked") == "queued");
            Server.Call("POST", "/api/v1/queue/ranked/join", "{\"steam_id\":\"" + rival + "\"}", ApiTests.Rival(rival));
            ApiTests.Until(() => Plugin.PendingRankedRoom != null);
            return Plugin.PendingRankedRoom;
        }

        private static void CleanUp()
        {
            NativeUI.SetDataConsent(false);
            RoomRules.DevReleaseTest();
            Plugin.ClearPendingRoom();
            ExampleHost.GameNetwork(false);
            World.Reset();
            ApiTests.Settle();
        }

        [Fact]
        public void TwoRankedQueuersAreJoinedIntoTheirRoomOnTheServersRegion()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            PhotonHost.EnterRoom("menu_room");
            PhotonNetwork.CloudRegion = "us";
            int mark = Host.Log.Length;
            try
            {
                string room = Matched("76561190000000041");
                ApiTests.Until(() => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Name == room && Plugin.PendingRankedRoom == null);
                Assert.Equal("eu", PhotonNetwork.CloudRegion);
                Assert.Equal(room, PhotonNetwork.CurrentRoom.CustomProperties["C2"]);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[QUEUE-JOINER] Leaving current room before ranked join...", log);
                Assert.Contains("[QUEUE-JOINER] Set RegionSelector.region = eu", log);
                Assert.Contains("[QUEUE-JOINER] JoinOrCreateRoom(" + room + ") accepted", log);
                Assert.Contains("[ROOM-RULES] fighter joined a room with the default rules", log);
                Assert.Contains("[QUEUE] In ranked room: " + room + "!", log);
                Assert.Contains(" in_ranked_room via=joining", log);
                Assert.Contains("[JOIN-TL] disarmed (in_ranked_room)", log);
                ApiTests.Until(() => Server.Posts("/api/v1/queue/ranked/leave").Exists(p => p.Body.Contains(ApiTests.Me) && p.Body.Contains("\"joined\"")));
            }
            finally { CleanUp(); }
        }

        // The queue view as a player uses it: the settings' Queues button, then a row's Join. An
        // answer landing meanwhile (the start's shop, a queue's state) repaints the menu under a
        // click, which the player then makes again.
        internal static void QueueView(string button)
        {
            if (!NativeUI.IsOpen) NativeUI.Open(NativeUI.SettingsTab);
            string pressed = "[UI] queue " + button.Substring("QueueJoin_".Length) + " join pressed";
            int mark = Host.Log.Length;
            ApiTests.Until(() =>
            {
                EngineLoop.Step();
                ExampleHost.Click("Queues");
                EngineLoop.Step();
                ExampleHost.Click(button);
                EngineLoop.Step();
                return Host.Log.Substring(mark).Contains(pressed);
            });
        }

        // Three others queued for 2v2; the player's Join in the view makes the fourth, and the
        // match lands it seated in the team room of the series the server numbered. The roster the
        // queue named fences that room: its master closes on a stranger, whose leave does not end
        // the match, and keeps a placed player.
        [Fact]
        public void A2v2JoinThroughTheQueueViewEndsSeatedInTheTeamRoomWhoseMasterClosesOnAStranger()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            int mark = Host.Log.Length;
            try
            {
                foreach (string id in new[] { "76561190000000051", "76561190000000052", "76561190000000053" })
                    Server.Call("POST", "/api/v1/queue/team/join", "{\"steam_id\":\"" + id + "\"}", ApiTests.Rival(id));
                NativeUI.SetDataConsent(true);
                QueueView("QueueJoin_team");
                ApiTests.Until(() => PlayerAssigner.instance.hasCreatedLocalPlayer);
                string series = ApiClient.ActiveTeamSeriesId;
                Assert.StartsWith("team_", PhotonNetwork.CurrentRoom.Name);
                Assert.Contains("[QUEUE] team matched: room " + PhotonNetwork.CurrentRoom.Name, Host.Log.Substring(mark));
                ApiTests.Until(() => Server.Posts("/api/v1/team-series/" + series + "/spawn-confirm").Exists(p => p.Body.Contains(ApiTests.Me)));
                Assert.Equal("idle", ApiTests.QueueStatus("team"));

                Assert.True(PhotonNetwork.IsMasterClient);
                var stranger = PhotonHost.AddRemotePlayer(7, "Stranger", new Hashtable { { "u_id", "76561190000000045" } });
                Assert.Contains("[SPECTATE] close requested for unauthorized entrant actor 7 (cooperative)", Host.Log.Substring(mark));
                Assert.Contains("[SPECTATE] close sent to actor 7", Host.Log.Substring(mark));
                Assert.Null(PhotonNetwork.CurrentRoom.GetPlayer(stranger.ActorNumber));
                string room = PhotonNetwork.CurrentRoom.Name;
                for (int i = 0; i < 5; i++) EngineLoop.Step();
                Assert.Equal(room, PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null);
                PhotonHost.AddRemotePlayer(8, "Placed", new Hashtable { { "u_id", "76561190000000052" } });
                Assert.NotNull(PhotonNetwork.CurrentRoom.GetPlayer(8));
                Assert.DoesNotContain("close requested for unauthorized entrant actor 8", Host.Log.Substring(mark));
            }
            finally
            {
                NativeUI.Close();
                Plugin.ClearPending2v2Slot();
                DcReportTests.Done();
                CleanUp();
            }
        }

        // Without data consent a Join stays out of the queue and the view says why; with it, a
        // row's Leave takes the player out of that queue, and the settings row "Leave every
        // queue" out of the others.
        [Fact]
        public void TheViewJoinsNoQueueWithoutConsentAndItsLeavesTakeThePlayerOut()
        {
            ApiTests.SignedIn();
            try
            {
                QueueView("QueueJoin_ovt");
                Assert.False(ApiClient.IsOvtQueuePolling);
                Assert.Equal("idle", ApiTests.QueueStatus("ovt"));
                ApiTests.Until(() => TitleLadderTests.Text("QueueStatus") == "Joining a queue needs data consent (Settings: Data consent)");

                NativeUI.SetDataConsent(true);
                ExampleHost.Click("QueueJoin_ovt");
                EngineLoop.Step();
                ExampleHost.Click("QueueJoin_ffa");
                ApiTests.Until(() => ApiTests.QueueStatus("ovt") == "queued" && ApiTests.QueueStatus("ffa") == "queued");
                ApiTests.Until(() => TitleLadderTests.Text("Queue_ffaText") == "FFA   queued");
                ExampleHost.Click("QueueLeave_ffa");
                ApiTests.Until(() => ApiTests.QueueStatus("ffa") == "idle");
                Assert.False(ApiClient.IsFfaQueuePolling);
                Assert.True(ApiClient.IsOvtQueuePolling);

                NativeUI.DevOpenTab(NativeUI.SettingsTab, -1f, "SEBtn");
                NativeUI.DevPressButton("SEBtn");
                ApiTests.Until(() => ApiTests.QueueStatus("ovt") == "idle" && ApiTests.QueueStatus("ranked") == "idle");
                Assert.False(ApiClient.IsOvtQueuePolling || ApiClient.IsQueuePolling || ApiClient.IsTeamQueuePolling);
            }
            finally
            {
                NativeUI.Close();
                CleanUp();
            }
        }

        // The room rules as a join latches them: no stamp plays the defaults, a stamp is latched,
        // an unreadable stamp or one other than the rules asked for is a mismatch; the lever only
        // chooses outside a room. A queue join that meets a mismatch leaves and drops the room.
        [Fact]
        public void RoomRulesLatchOnJoinAndAQueueJoinIntoMismatchedRulesLeavesTheRoom()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            try
            {
                Assert.Equal(RoomRules.LatchVerdict.Defaults, RoomRules.LatchOnJoin(PhotonHost.EnterRoom("rules_plain"), "fighter"));
                Assert.Null(RoomRules.FriendlyFire);
                Assert.False(RoomRules.DevLatchForTest("ff=0;sc=1"));
                Assert.Equal(RoomRules.LatchVerdict.Latched, RoomRules.LatchOnJoin(PhotonHost.EnterRoom("rules_set", new Hashtable { { RoomRules.Prop, "ff=0;sc=1" } }), "fighter"));
                Assert.False(RoomRules.FriendlyFire);
                Assert.True(RoomRules.SameCards);
                Assert.Equal(RoomRules.LatchVerdict.Mismatch, RoomRules.LatchOnJoin(PhotonHost.EnterRoom("rules_bad", new Hashtable { { RoomRules.Prop, "ff=0;ff=1" } }), "fighter"));
                Assert.Null(RoomRules.LatchedProp);
                PhotonNetwork.LeaveRoom();
                Assert.True(RoomRules.DevLatchForTest("ff=0;sc=1"));
                int mark = Host.Log.Length;

                // The rival made the room first, with the default rules.
                string room = Matched("76561190000000042");
                PhotonHost.AddRemotePlayer(room, 1, "Rival", new Hashtable { { "u_id", "76561190000000042" } });
                ApiTests.Until(() => Host.Log.Contains("[ROOM-RULES] fighter mismatch in room " + room + ": room '(defaults)' asked 'ff=0;sc=1'"));
                ApiTests.Until(() => PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom);
                Assert.Null(Plugin.PendingRankedRoom);
                Assert.Contains("[NOTIFY] Room settings did not match — left the room", Host.Log.Substring(mark));
            }
            finally { CleanUp(); }
        }

        // A join whose connect never reaches the master server retries once when its 30 s run
        // out, then gives up: the pending room goes, the player is told to requeue, and the
        // attempt's timeline ends at the give-up.
        [Fact]
        public void AJoinThatNeverConnectsRetriesOnceThenGivesUp()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            try
            {
                int mark = Host.Log.Length;
                string room = Matched("76561190000000043");
                PhotonNetwork.OfflineMode = true;
                EngineLoop.Run(31f);
                Assert.Contains("[QUEUE-JOINER] Join attempt 1 timed out (state=Connecting, target='" + room + "') — retrying once", Host.Log);
                Assert.Equal(room, Plugin.PendingRankedRoom);
                EngineLoop.Run(31f);
                Assert.Contains("[QUEUE-JOINER] Timed out waiting for room join after 2 attempts (state=Connecting, target='" + room + "')", Host.Log);
                Assert.Null(Plugin.PendingRankedRoom);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[NOTIFY] Couldn't join the ranked match — please requeue.", log);
                Assert.Contains("[JOIN-TL] disarmed (give_up)", log);
            }
            finally
            {
                PhotonNetwork.OfflineMode = false;
                CleanUp();
            }
        }

        // The room callbacks in a competitive room: leaving it drops its latched rules and ESC
        // guard and runs the log upload's exit.
        [Fact]
        public void ALeaveFromACompetitiveRoomRunsTheRoomHousekeeping()
        {
            ApiTests.SignedIn();
            int mark = Host.Log.Length;
            try
            {
                PhotonHost.EnterRoom("ranked_cb_1", new Hashtable { { RoomRules.Prop, "ff=1;sc=1" } });
                RoomRules.LatchOnJoin(PhotonNetwork.CurrentRoom, "fighter");
                Assert.Contains("[ESC-GUARD] armed", Host.Log.Substring(mark));
                PhotonNetwork.LeaveRoom();
                Assert.Null(RoomRules.LatchedProp);
                Assert.False(RoomRules.SameCards);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[ESC-GUARD] disarmed", log);
                Assert.Contains("[AUTO-LOG] no upload for that room", log);
            }
            finally
            {
                World.Reset();
                ApiTests.Settle();
            }
        }

        // A queue that gives a seat (FFA here, joined through the view) has the joiner spawn the
        // local fighter once the lobby admits its arrival; the attempt's timeline ends at the
        // spawn, not at the room.
        [Fact]
        public void ASeatedJoinSpawnsTheLocalFighterAndItsTimelineEndsThere()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            int size = Server.FfaLobbySize;
            Server.FfaLobbySize = 2;
            int mark = Host.Log.Length;
            try
            {
                Server.Call("POST", "/api/v1/queue/ffa/join", "{\"steam_id\":\"76561190000000046\"}", ApiTests.Rival("76561190000000046"));
                NativeUI.SetDataConsent(true);
                QueueView("QueueJoin_ffa");
                ApiTests.Until(() => Plugin.PendingRankedRoom != null);
                string room = Plugin.PendingRankedRoom;
                ApiTests.Until(() => PlayerAssigner.instance.hasCreatedLocalPlayer);
                Assert.Equal(room, PhotonNetwork.CurrentRoom.Name);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[2v2] Auto-spawning local player", log);
                Assert.Contains("[JOIN-TL] disarmed (spawned)", log);
                Assert.DoesNotContain("disarmed (in_ranked_room)", log);
            }
            finally
            {
                Server.FfaLobbySize = size;
                ApiClient.FfaLeaveQueue(ApiTests.Me, "test");
                NativeUI.Close();
                Plugin.ClearPendingFfaSlot();
                // Going from the lobby's room straight into another ends its readmission
                // candidacy, so no readmit discovery of this lobby outlives the test.
                PhotonHost.EnterRoom("after_ffa");
                EngineLoop.Step();
                CleanUp();
            }
        }
    }
}
