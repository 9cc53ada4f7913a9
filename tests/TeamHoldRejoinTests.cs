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
            }
            finally { DcReportTests.Done(); }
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
