/*
 * Follows one team hold through TeamHoldNet's body builders, parsers and installed transport
 * against the server's hold routes: game start, open, lookup by room, claim, bind, end. Calls as
 * the signed-in player go through Via and the installed transport. Calls as the leaving player go
 * straight to Server.Call with a session from Rival, which lets one test act as two accounts.
 * SignedIn, Me, Rival, Until and Server come from ApiTests.
 */
using System.Collections.Generic;
using Xunit;
using static CompetitiveRounds.Tests.ApiTests;

namespace CompetitiveRounds.Tests
{
    // The team hold's transport as the start installs it, against the server stand-in's hold
    // routes: a hold's life from the game's start to its end, and the local refusal without a
    // session.
    public class TeamHoldNetTests
    {
        /// <summary>
        /// A fixed id used as the leaving player's account, distinct from Me.
        /// </summary>
        private const string Leaver = "76561190000000021";

        // One call through the installed transport, stepped until it is answered.
        private static (int status, string body) Via(string method, string path, string body)
        {
            (int, string)? answer = null;
            TeamHoldNet.Call(method, path, body, (st, text) => answer = (st, text));
            Until(() => answer != null);
            return answer.Value;
        }

        [Fact]
        public void AHoldIsOpenedFoundByRoomBeatenBoundAndEnded()
        {
            SignedIn();
            // A fresh room name per run keeps earlier holds from matching the by-room lookup.
            string room = "team_hold_" + System.Guid.NewGuid().ToString("N");
            var (st, body) = Via("POST", TeamHoldNet.PathGameStart, TeamHoldNet.GameStartBody(Me, "team", "s1", room, null));
            // g is the game id the start returns. Every later body and path for this hold carries
            // it.
            Assert.True(TeamHoldNet.TryParseGameStart(st, body, out string g), body);
            (st, body) = Via("POST", TeamHoldNet.PathOpen, TeamHoldNet.OpenBody("r1", "team", room, g, Leaver, 1, 0, Me, 2, 1,
                TeamHoldNet.SignOrNull(TeamHoldNet.HoldOpenCanonical("team", room, g, Leaver, 1, 0, Me))));
            Assert.True(TeamHoldNet.TryParseOpen(st, body, out var open) && open.Opened, body);

            (st, body) = Via("GET", TeamHoldNet.PathByRoom(room, g, Me), null);
            Assert.True(TeamHoldNet.TryParseState(st, body, out var state), body);
            // A freshly opened hold is found by room and game with state 'o'.
            Assert.Equal((open.HoldId, 'o'), (state.HoldId, state.State));

            // The leaver finds it by its id and claims it; another's seat can't.
            string theirs = Rival(Leaver);
            var (_, mine) = Server.Call("GET", TeamHoldNet.PathMineFor(Leaver), null, theirs);
            Assert.True(TeamHoldNet.TryParseMine(200, mine, out var offer) && offer.Readmissible && offer.HoldId == open.HoldId, mine);
            // Me cannot claim a hold opened for another player's seat, and the server answers 403.
            Assert.Equal(403, Via("POST", TeamHoldNet.PathClaim(open.HoldId), TeamHoldNet.ClaimBody(Me)).status);
            var (cs, claim) = Server.Call("POST", TeamHoldNet.PathClaim(open.HoldId), TeamHoldNet.ClaimBody(Leaver), theirs);
            Assert.True(TeamHoldNet.TryParseClaim(cs, claim, out var c) && c.Ok, claim);

            // Bound only after a survivor's beat has seen the leaver's actor.
            string bind = TeamHoldNet.BindBody(Leaver, 7, "eu");
            // Binding actor 7 is refused as uncorroborated until a survivor's beat has reported
            // seeing that actor as the leaver.
            Assert.Contains("uncorroborated", Server.Call("POST", TeamHoldNet.PathBind(open.HoldId), bind, theirs).body);
            var seen = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(7, Leaver) };
            // The beat from Me lists actor 7 as the leaver's id, which lets the repeated bind
            // succeed.
            Assert.Equal(200, Via("POST", TeamHoldNet.PathBeat, TeamHoldNet.BeatBody(Me, "team", "s1", room, 1, seen, "d1")).status);
            Assert.Equal(200, Server.Call("POST", TeamHoldNet.PathBind(open.HoldId), bind, theirs).status);
            (st, body) = Via("GET", TeamHoldNet.PathState(open.HoldId, Me), null);
            Assert.True(TeamHoldNet.TryParseState(st, body, out state), body);
            // A bound hold reports state 'b' and the actor it was bound to.
            Assert.Equal(('b', 7), (state.State, state.BoundActor));
            // The claim token joined to its hold id with ":" verifies against the verifier that
            // the state reports.
            Assert.True(TeamHoldRules.TokenOk(open.HoldId + ":" + c.Token, open.HoldId, state.Verifier));

            Via("POST", TeamHoldNet.PathEnd(open.HoldId), TeamHoldNet.EndBody(Me, "survivor_leave"));
            (st, body) = Via("GET", TeamHoldNet.PathState(open.HoldId, Me), null);
            Assert.True(TeamHoldNet.TryParseState(st, body, out state) && state.Closed, body);
            Assert.Equal("survivor_leave", state.ClosedReason);
            // After the end the hold is closed with the given reason, and the by-room lookup
            // answers 404.
            Assert.Equal(404, Via("GET", TeamHoldNet.PathByRoom(room, g, Me), null).status);
        }

        [Fact]
        public void ACallWithoutASessionFailsLocallyWithNoRequest()
        {
            SignedIn();
            // Counts beats already posted so the end can show that no new one was sent.
            int before = Server.Posts(TeamHoldNet.PathBeat).Count;
            // Dropping the session makes Call answer at once through the callback, with
            // NoTransport and "no-session".
            SteamAuth.Reject();
            (int, string)? answer = null;
            TeamHoldNet.Call("POST", TeamHoldNet.PathBeat, TeamHoldNet.BeatBody(Me, "team", "s1", "r", 1, null, null), (st, text) => answer = (st, text));
            Assert.Equal((TeamHoldNet.NoTransport, "no-session"), answer);
            // Waiting for the session to return leaves later tests signed in.
            Until(() => !string.IsNullOrEmpty(SteamAuth.SessionToken));
            Assert.Equal(before, Server.Posts(TeamHoldNet.PathBeat).Count);
        }
    }
}
