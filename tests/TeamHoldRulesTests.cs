/*
 * Unit-tests TeamHoldRules decisions on fixed data with no network. DecideDc chooses who reports a
 * 2v2 disconnect. Verify judges a stored room key against the server's state answer. The tests
 * also cover the per-room pin table and the operations ExpiryActions returns when a hold expires.
 * Survivors, Census and Decide build a single scenario in which id 40 left, so each case varies
 * only the viewer, the room-wide flag or one input. The pin table is shared, so the pin test
 * clears it before and after.
 */
using System.Collections.Generic;
using Xunit;
using static CompetitiveRounds.TeamHoldRules;

namespace CompetitiveRounds.Tests
{
    // The team hold's decisions: who reports a 2v2 disconnect (the strict census path and the
    // floor election under it), the room key against the server's answer, the room pins and
    // what a hold's expiry runs.
    public class TeamHoldRulesTests
    {
        [Fact]
        public void ReporterElectionSentinelPasses()
        {
            // The election's self-check returns a report that starts with its tag and "PASS".
            string report = DcReporterElection.RunSentinel(out bool pass);
            Assert.True(pass, report);
            Assert.StartsWith(DcReporterElection.SentinelTag + " PASS", report);
        }

        // A 2v2 where actor 4 (id 40, team 1) left: ids 10 and 20 stayed on team 0, 30 is the
        // leaver's teammate.
        private static List<DcSurvivor> Survivors(long me)
        {
            // Each survivor takes an id, a team, whether it is the viewer, and a number from 1 to
            // 3. The fallback case later names 1 as the elected actor, which is survivor 10's
            // number.
            return new List<DcSurvivor>
            {
                new DcSurvivor(10, 0, me == 10, 1),
                new DcSurvivor(20, 0, me == 20, 2),
                new DcSurvivor(30, 1, me == 30, 3),
            };
        }

        /// <summary>
        /// The census holds every survivor except the viewer, with each id as a string and its
        /// team.
        /// </summary>
        private static List<DcReporterElection.Peer> Census(long me)
        {
            var peers = new List<DcReporterElection.Peer>();
            foreach (DcSurvivor s in Survivors(me))
                if (s.Sid != me) peers.Add(new DcReporterElection.Peer(s.Sid.ToString(), s.Team));
            return peers;
        }

        private static DcResult Decide(long me, int myTeam, bool roomWide, List<DcSurvivor> survivors = null, long dcId = 40)
        {
            // The arguments 1 and -1 stay the same across every case. Only the viewer, its team,
            // the room-wide flag, the survivors and the leaver's id change.
            return DecideDc(me, myTeam, 1, dcId, roomWide, -1, survivors ?? Survivors(me), Census(me));
        }

        [Fact]
        public void StrictCensusElectsOnePromptWithAFallbackAndTheTeammateStandsDown()
        {
            // Room-wide, viewer 10 is the single elected reporter.
            DcResult prompt = Decide(10, 0, true);
            Assert.Equal((DcKind.Prompt, true), (prompt.Kind, prompt.Unique));

            // Viewer 20 on the same team gets a fallback that names actor 1 and the lowest
            // non-leaver id, 10.
            DcResult watcher = Decide(20, 0, true);
            Assert.Equal((DcKind.Fallback, 1, 10L), (watcher.Kind, watcher.ElectedActor, watcher.LowestNonDc));

            // The leaver's teammate, 30, stands down when the census is strict.
            Assert.Equal(DcKind.StandDown, Decide(30, 1, true).Kind);
        }

        [Fact]
        public void WithoutAStrictCensusTheFloorElectionDecides()
        {
            // A survivor without the capability (not room-wide): the consistent 2/2 view reports
            // from the stayed team's lower id and from the leaver's teammate, not the higher id.
            DcResult low = Decide(10, 0, false);
            Assert.Equal((DcKind.Floor, false, true), (low.Kind, low.Unique, low.ConsistentView));
            Assert.Equal(DcKind.Floor, Decide(30, 1, false).Kind);
            DcResult high = Decide(20, 0, false);
            Assert.Equal((DcKind.Nothing, true), (high.Kind, high.ConsistentView));

            // A survivor reusing the leaver's id, a missing leaver id, or an unreadable team each
            // refuse the strict path even room-wide.
            var reused = Survivors(20);
            // A survivor now carries the leaver's id 40, which by itself makes the result
            // non-unique.
            reused[2] = new DcSurvivor(40, 1, false, 3);
            Assert.False(Decide(20, 0, true, reused).Unique);
            Assert.False(Decide(10, 0, true, null, -1).Unique);
            // A team of -1 marks teams as unknown and drops the viewer onto the floor election.
            DcResult unread = DecideDc(20, -1, 1, 40, true, -1, Survivors(20), Census(20));
            Assert.Equal((false, false, true, DcKind.Floor), (unread.TeamsKnown, unread.Unique, unread.OnFloor, unread.Kind));
        }

        [Fact]
        public void RoomKeyActsOnlyWhereTheServerBacksIt()
        {
            // Both builders share hold "h1" and game "g1". By default the key's sequence is 3 and
            // the server answer is open.
            HoldKey Key(char state) => new HoldKey { HoldId = "h1", Slot = 2, Team = 1, G = "g1", State = state, Seq = 3 };
            TeamHoldNet.StateAnswer Server(char state, string hold = "h1", int seq = 3, bool closed = false) =>
                new TeamHoldNet.StateAnswer { HoldId = hold, G = "g1", State = state, Seq = seq, Closed = closed };

            // With no key there is nothing to act on. With no server answer a 'p' key acts while
            // an 'o' key stays inert.
            Assert.Equal(Verdict.Inert, Verify(null, Server('o')));
            Assert.Equal(Verdict.Act, Verify(Key('p'), null));
            Assert.Equal(Verdict.Inert, Verify(Key('o'), null));
            // A server sequence ahead of the key (4 against 3) acts. A different hold id, or a 'c'
            // key against an 'o' answer, ends.
            Assert.Equal(Verdict.Act, Verify(Key('o'), Server('c', seq: 4)));
            Assert.Equal(Verdict.End, Verify(Key('o'), Server('o', hold: "h2")));
            Assert.Equal(Verdict.End, Verify(Key('c'), Server('o')));
            // A server sequence behind the key (2 against 3) stays inert. An 'x' answer ends an
            // 'o' key, and a closed 'x' answer acts on an 'x' key.
            Assert.Equal(Verdict.Inert, Verify(Key('b'), Server('b', seq: 2)));
            Assert.Equal(Verdict.End, Verify(Key('o'), Server('x')));
            Assert.Equal(Verdict.Act, Verify(Key('x'), Server('x', closed: true)));
            Assert.Equal(Verdict.Inert, Verify(Key('x'), Server('e')));
        }

        [Fact]
        public void FirstPinForARoomStandsAndOnlyAHeldTeamOrOvtRoomIsFlagged()
        {
            ClearPins();
            // The empty roster entry is dropped, which leaves two members.
            PinRoom("RoomA", true, MODE_TEAM, "s1", new[] { "1", "", "2" });
            // A second pin for RoomA is ignored because the first one stands.
            PinRoom("RoomA", false, MODE_OVT, "s2", null);
            // An "ffa" room is never flagged, even when held. An ovt room without a hold is not
            // flagged either.
            PinRoom("RoomB", true, "ffa", "s3", null);
            PinRoom("RoomC", false, MODE_OVT, "s4", null);
            Pin a = PinFor("RoomA");
            Assert.Equal((true, MODE_TEAM, "s1", 2), (a.Hold, a.Mode, a.SeriesId, a.Roster.Count));
            Assert.True(Flagged("RoomA"));
            Assert.False(Flagged("RoomB"));
            Assert.False(Flagged("RoomC"));
            Assert.False(Flagged(null));
            ClearPins();
            Assert.Null(PinFor("RoomA"));
        }

        [Fact]
        public void ExpiryReportsAsTheLeaveWasJudgedInTeamModeThenLeavesTheVanillaWay()
        {
            // Each case builds a DropCut with only a mode and the eligibility the leave was judged
            // with.
            List<ExpiryOp> Ops(string mode, DcKind kind) => ExpiryActions(new DropCut { Mode = mode, Eligibility = kind }, null);

            // In team mode the report that matches the judgement runs before the vanilla leave. A
            // stand-down, or any ovt room, only leaves.
            Assert.Equal(new[] { ExpiryOp.ReportPrompt, ExpiryOp.VanillaLeave }, Ops(MODE_TEAM, DcKind.Prompt));
            Assert.Equal(new[] { ExpiryOp.ReportFloor, ExpiryOp.VanillaLeave }, Ops(MODE_TEAM, DcKind.Floor));
            Assert.Equal(new[] { ExpiryOp.ArmFallback, ExpiryOp.VanillaLeave }, Ops(MODE_TEAM, DcKind.Fallback));
            Assert.Equal(new[] { ExpiryOp.VanillaLeave }, Ops(MODE_TEAM, DcKind.StandDown));
            Assert.Equal(new[] { ExpiryOp.VanillaLeave }, Ops(MODE_OVT, DcKind.Prompt));
            // With no drop cut there is nothing to run.
            Assert.Empty(ExpiryActions(null, null));
        }
    }
}
