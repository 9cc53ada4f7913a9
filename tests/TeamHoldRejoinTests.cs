using CompetitiveRounds.Example;
using Photon.Pun;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The team seat hold from the survivors' side, through the room callbacks and the host
    // behaviour's tick as the start registers them: a 2v2 drop in a held team room opens a hold
    // on the server, and when the leaver's client claims it and re-enters under the same Steam
    // id, that actor is bound to the old seat, checked against its token and released back in;
    // with another token the hold ends and the leave is reported as it was judged.
    public class TeamHoldRejoinTests
    {
        private const string Mate = "76561190000000042", Foe = "76561190000000043", Leaver = "76561190000000044";

        private static TeamHoldRules.HoldKey RoomKey()
        {
            TeamHoldRules.TryParseHold(TeamHoldWriter.RoomProp("cr_th"), out var k);
            return k;
        }

        private sealed class Return
        {
            internal string Series, G, HoldId, Session;
        }

        // A started game in a held team room, its slot 3 dropped and held; the leaver's client
        // claims the hold and comes back as actor 5 carrying the token given (null: the claim's),
        // and is bound once this seat's beat has seen it under the leaver's id.
        private static Return DropAndComeBack(int mark, string token)
        {
            var r = new Return();
            var (room, series) = DcReportTests.Placed(Mate, Foe, Leaver);
            r.Series = series;
            var leaver = DcReportTests.Room(room, Mate, foe: Foe, leaver: Leaver);
            GM_ArmsRace.instance.StartCoroutine(GM_ArmsRace.instance.DoStartGame());
            ApiTests.Until(() => TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out r.G));

            PhotonHost.RemovePlayer(leaver);
            Assert.Contains("[HOLD] cut slot=3 team=1 g=" + r.G + " eligibility=Prompt", Host.Log.Substring(mark));
            ApiTests.Until(() => RoomKey()?.State == 'o');

            r.Session = ApiTests.Rival(Leaver);
            TeamHoldNet.TryParseMine(200, ApiTests.Server.Call("GET", TeamHoldNet.PathMineFor(Leaver), null, r.Session).body, out var offer);
            r.HoldId = offer.HoldId;
            Assert.Equal(RoomKey().HoldId, r.HoldId);
            var (status, body) = ApiTests.Server.Call("POST", TeamHoldNet.PathClaim(r.HoldId), TeamHoldNet.ClaimBody(Leaver), r.Session);
            Assert.True(TeamHoldNet.TryParseClaim(status, body, out var claim) && claim.Ok, body);
            var seat = DcReportTests.Seat(3, Leaver);
            seat["cr_rdt"] = r.HoldId + ":" + (token ?? claim.Token);
            World.Fighter(PhotonHost.AddRemotePlayer(5, "Leaver", seat), 5001);

            string bind = TeamHoldNet.BindBody(Leaver, 5, "eu");
            ApiTests.Until(() => ApiTests.Server.Call("POST", TeamHoldNet.PathBind(r.HoldId), bind, r.Session).status == 200, 20000);
            return r;
        }

        // The survivors' part of a held seat, as their clients would set it on the server and in
        // the room: a started game in a team room of three, this player's slot 3 held by the
        // master's open, their beat's boundary and the snapshot of one point since, which both
        // other survivors publish the digest of. Returns the hold's id.
        private static string HeldForMe(string room, string mate, string key)
        {
            TeamHoldNet.TryParseGameStart(200, ApiTests.Server.Call("POST", "/api/v1/match/game/start", TeamHoldNet.GameStartBody(Mate, "team", "", room, ""), mate).body, out string g);
            ApiTests.Server.Call("POST", "/api/v1/match/hold/beat", TeamHoldNet.BeatBody(Mate, "team", "", room, 1, null, TeamHoldRules.BoundaryDigest(0, 0, 0, 0, null)), mate);
            string canonical = TeamHoldNet.HoldOpenCanonical("team", room, g, ApiTests.Me, 3, 1, Mate);
            string sig;
            using (var mac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key)))
                sig = System.Convert.ToHexString(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
            TeamHoldNet.TryParseOpen(200, ApiTests.Server.Call("POST", "/api/v1/match/hold/open",
                TeamHoldNet.OpenBody("r1", "team", room, g, ApiTests.Me, 3, 1, Mate, 0, 1, sig), mate).body, out var open);
            var snap = new TeamHoldRules.Snapshot { HoldId = open.HoldId, G = g, P1 = 1 };
            snap.Slots.Add(new TeamHoldRules.SlotState { Slot = 3 });
            string digest = TeamHoldRules.SnapshotDigest(snap);
            PhotonHost.AddRemotePlayer(room, 1, "Mate", DcReportTests.Seat(2, Mate));
            foreach (var (actor, slot, id) in new[] { (2, 0, Foe), (3, 1, "76561190000000045") })
            {
                var seat = DcReportTests.Seat(slot, id);
                seat[TeamHoldReturn.KEY_TBD] = digest;
                PhotonHost.AddRemotePlayer(room, actor, "Foe", seat);
            }
            PhotonHost.Rooms[room].CustomProperties["cr_tsn"] = snap.Format();
            return open.HoldId;
        }

        // The leaver's own side: back in the menu, its client joins the 2v2 queue through the
        // view; the team poll offers the held seat, and Rejoin claims it, joins the room, is
        // bound once a survivor's beat sees it and reports itself entered.
        [Fact]
        public void TheLeaversOwnClientIsOfferedItsHeldSeatByTheTeamPollAndIsBackInIt()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            string room = "team_held_" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            var (_, session) = ApiTests.Server.Call("POST", "/api/v1/session", "{\"steam_id\":\"" + Mate + "\",\"ticket\":\"ab\"}", null);
            string mate = ApiClient.ExtractJsonString(session, "token");
            int mark = Host.Log.Length;
            try
            {
                string holdId = HeldForMe(room, mate, ApiClient.ExtractJsonString(session, "evidence_key"));
                NativeUI.SetDataConsent(true);
                QueueJoinTests.QueueView("QueueJoin_team");
                ApiTests.Until(() => TeamHoldReturn.Offer != null);
                Assert.Equal(holdId, TeamHoldReturn.Offer.HoldId);
                NativeUI.Close();
                FfaReadmitTests.ClickDrawn("Rejoin");

                // In the room, the game builds this player's fighter in its seat and a survivor's
                // beat sees it.
                ApiTests.Until(() => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Name == room && PlayerAssigner.instance.hasCreatedLocalPlayer);
                var me = World.Fighter(World.Local, 9001, team: 1);
                me.m_playerID = 3;
                var seen = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>> { new(World.Local.ActorNumber, ApiTests.Me) };
                ApiTests.Server.Call("POST", "/api/v1/match/hold/beat", TeamHoldNet.BeatBody(Mate, "team", "", room, 1, seen, TeamHoldRules.BoundaryDigest(0, 0, 0, 0, null)), mate);

                ApiTests.Until(() => TeamHoldReturn.Message == "You are back in the match", 20000);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[HOLD] claimed slot=3", log);
                Assert.Contains("[HOLD] entered slot=3", log);
                Assert.True(TeamHoldNet.TryParseState(200, ApiTests.Server.Call("GET", TeamHoldNet.PathState(holdId, Mate), null, mate).body, out var state));
                Assert.Equal('e', state.State);
            }
            finally
            {
                Plugin.ClearPending2v2Slot();
                DcReportTests.Done();
                NativeUI.SetDataConsent(false);
                ExampleHost.GameNetwork(false);
                World.Reset();
            }
        }

        private static string DcReports(string series) => "/api/v1/team-series/" + series + "/dc-report";

        [Fact]
        public void ALeaverOfAHeldTeamRoomIsBoundBackToItsSeatUnderItsSteamId()
        {
            ApiTests.SignedIn();
            int mark = Host.Log.Length;
            try
            {
                Return r = DropAndComeBack(mark, null);
                // The room carries the snapshot the token check lets through; the leaver's client
                // then reports itself entered.
                ApiTests.Until(() => RoomKey()?.State == 'b' && TeamHoldRules.TryParseSnapshot(TeamHoldWriter.RoomProp("cr_tsn"), out var snap) && snap.HoldId == r.HoldId);
                Assert.Equal(200, ApiTests.Server.Call("POST", TeamHoldNet.PathEntered(r.HoldId), TeamHoldNet.EnteredBody(Leaver, r.G, 5), r.Session).status);

                ApiTests.Until(() => Host.Log.Substring(mark).Contains("[HOLD] released slot=3 g=" + r.G));
                Assert.Null(TeamHold.Cut);
                Assert.Equal(('e', 5), (RoomKey().State, RoomKey().BoundActor));
                Assert.Equal("Leaver is back", TeamHoldBanner.Line(UnityEngine.Time.unscaledTime));
                Assert.Empty(ApiTests.Server.Posts(DcReports(r.Series)));
                // The survivor leaving right after the return still reads that line.
                PhotonNetwork.LeaveRoom();
                ApiTests.Until(() => !PhotonNetwork.InRoom);
                UnityEngine.EngineLoop.Step();
                Assert.Equal("Leaver is back", TeamHoldBanner.Line(UnityEngine.Time.unscaledTime));
            }
            finally { DcReportTests.Done(); }
        }

        // A leave that leaves one team standing mid-battle: the master gives that team the point
        // (here its second, so the round) while the hold waits.
        [Fact]
        public void APointTheLeaversTeamCanNoLongerFightGoesToTheTeamStanding()
        {
            ApiTests.SignedIn();
            int mark = Host.Log.Length;
            try
            {
                var (room, _) = DcReportTests.Placed(Mate, Foe, Leaver);
                var leaver = DcReportTests.Room(room, Mate, foe: Foe, leaver: Leaver);
                GM_ArmsRace.instance.StartCoroutine(GM_ArmsRace.instance.DoStartGame());
                ApiTests.Until(() => TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out _));
                World.Fighter(World.Local, 1001);
                World.Fighter(PhotonNetwork.CurrentRoom.GetPlayer(3), 3001, team: 1).data.dead = true;
                GM_ArmsRace.instance.view.ViewID = 5;
                UnityEngine.EngineLoop.Step();
                GM_ArmsRace.instance.p1Points = 1;
                GameManager.instance.battleOngoing = true;

                PhotonHost.RemovePlayer(leaver);
                ApiTests.Until(() => Host.Log.Substring(mark).Contains("[HOLD] point resolved for the leaver's loss: team 0 takes it"));
                ApiTests.Until(() => GM_ArmsRace.instance.p1Rounds + GM_ArmsRace.instance.p2Points > 0);
                Assert.Equal((1, 0, 0), (GM_ArmsRace.instance.p1Rounds, GM_ArmsRace.instance.p1Points, GM_ArmsRace.instance.p2Points));
            }
            finally { GameManager.instance.battleOngoing = false; DcReportTests.Done(); World.Reset(); }
        }

        [Fact]
        public void AReturnerWithoutTheHoldsTokenEndsItAndTheLeaveIsReportedAsItWasJudged()
        {
            ApiTests.SignedIn();
            int mark = Host.Log.Length;
            try
            {
                Return r = DropAndComeBack(mark, "another");
                ApiTests.Until(() => Host.Log.Substring(mark).Contains("[HOLD] expiry ran (token_refused) ops=ReportPrompt,VanillaLeave"));
                Assert.Null(TeamHold.Cut);
                Assert.Null(TeamHoldWriter.RoomProp("cr_tsn"));
                ApiTests.Until(() => ApiTests.Server.Posts(DcReports(r.Series)).Count == 1);
                Assert.Contains("\"dc_steam_id\":\"" + Leaver + "\"", ApiTests.Server.Posts(DcReports(r.Series))[0].Body);
                ApiTests.Until(() => TeamHoldNet.TryParseState(200, ApiTests.Server.Call("GET", TeamHoldNet.PathState(r.HoldId, ApiTests.Me), null, SteamAuth.SessionToken).body, out var s)
                    && s.Closed && s.ClosedReason == "token_refused");
                Assert.Equal("Leaver did not return. The match ends as a disconnect.", TeamHoldBanner.Line(UnityEngine.Time.unscaledTime));
            }
            finally { DcReportTests.Done(); }
        }
    }
}
