/*
 * Checks the team game-number tracker. The tests cover its built-in sentinel, the exact token
 * format that MakeToken writes and TokenValid accepts, the reasons TokenToPublish gives for
 * refusing, and the limits past which no number is produced. Tracker tests feed events in game
 * order: room joined, room token, read result, game start. They then read the refusal reason
 * through the out parameter, where null means the returned token may be published.
 */
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The team game-number tracker's sentinel, and the rules its sweeps do not name: the token's
    // one spelling, the order of the publish refusals and the numbers the server takes.
    public class TeamGameNumberTests
    {
        /// <summary>
        /// Sixteen lowercase hex characters, the only nonce shape a token accepts.
        /// </summary>
        private const string Nonce = "0123456789abcdef";

        [Fact]
        public void SentinelPasses()
        {
            string report = TeamGameNumber.RunSentinel(out bool pass);
            Assert.True(pass, report);
        }

        [Fact]
        public void TokenParsesOnlyInTheFormMakeTokenWrites()
        {
            // A token is nonce.ordinal.epoch, for example "0123456789abcdef.3.7".
            string token = TeamGameNumber.MakeToken(Nonce, 3, 7);
            Assert.True(TeamGameNumber.TryParseToken(token, out string nonce, out int ordinal, out long epoch));
            Assert.Equal((Nonce, 3, 7L), (nonce, ordinal, epoch));

            // Refused forms include null, empty, too few or too many parts, an uppercase or
            // 15-character nonce, a leading zero or plus sign, and a zero ordinal or epoch.
            // Anything one past MaxGameNumber or MaxEpoch is refused too.
            string[] refused =
            {
                null, "", Nonce + ".3", Nonce + ".3.7.1", "0123456789ABCDEF.3.7", "0123456789abcde.3.7",
                Nonce + ".03.7", Nonce + ".+3.7", Nonce + ".0.7", Nonce + ".3.0",
                Nonce + "." + (TeamGameNumber.MaxGameNumber + 1) + ".7", Nonce + ".3." + (TeamGameNumber.MaxEpoch + 1),
            };
            foreach (string v in refused)
            {
                Assert.False(TeamGameNumber.TokenValid(v), v ?? "null");
            }
        }

        [Fact]
        public void PublishRefusesInOrderThenChainsOnce()
        {
            TeamGameNumber.Tracker t = new TeamGameNumber.Tracker();
            TeamGameNumber.Score reset = TeamGameNumber.Score.Of(0, 0, 0, 0, 5);
            string why, log;
            t.NoteRoomJoined("R");
            t.ObserveRoomToken("R", "");
            t.ObserveRead("S", true, 0, 0);
            // Before any game has started nothing is published: the token is empty and the reason
            // is WhyNoGame.
            Assert.Equal("", t.TokenToPublish(true, true, "", out why));
            Assert.Equal(TeamGameNumber.WhyNoGame, why);

            // A start the game itself did not report leaves the seat without an ordinal.
            t.OnGameStart("S", "R", reset, out log);
            t.TokenToPublish(true, true, "", out why);
            Assert.Equal(TeamGameNumber.WhyNoOrdinal, why);

            // Game 1's token grounds the ordinal and the root; game 2 then chains from it.
            t.OnGmStart("R");
            t.OnGameStart("S", "R", reset, out log);
            string first = TeamGameNumber.MakeToken(Nonce, 1, 1);
            t.ObserveRoomToken("R", first);
            // The room already carries first, so publishing is refused as taken.
            t.TokenToPublish(true, true, first, out why);
            Assert.Equal(TeamGameNumber.WhyTaken, why);
            // Game over on first clears it, and the next reported start begins game 2.
            t.OnTokenGameOver("R", first);
            t.OnGmStart("R");
            t.OnGameStart("S", "R", reset, out log);
            // A non-host is refused with WhyNotHost. With the second flag false the refusal is
            // WhyLate instead.
            t.TokenToPublish(false, true, first, out why);
            Assert.Equal(TeamGameNumber.WhyNotHost, why);
            t.TokenToPublish(true, false, first, out why);
            Assert.Equal(TeamGameNumber.WhyLate, why);

            // Game 2's token uses ordinal 2 and epoch 2 on a nonce chained from first's nonce by
            // ChainNonce.
            string second = t.TokenToPublish(true, true, first, out why);
            Assert.Null(why);
            Assert.Equal(TeamGameNumber.MakeToken(TeamGameNumber.ChainNonce(Nonce, 2, 2), 2, 2), second);
            // Once armed as published, the same request is refused, so a game's token goes out
            // only once.
            t.ArmPublished(second);
            t.TokenToPublish(true, true, first, out why);
            Assert.Equal(TeamGameNumber.WhyPublished, why);
        }

        [Fact]
        public void NumberPastTheServerLimitOrUnsendableRoomIsNotSent()
        {
            TeamGameNumber.Score reset = TeamGameNumber.Score.Of(0, 0, 0, 0, 5);
            TeamGameNumber.Tracker t = new TeamGameNumber.Tracker();
            string log;
            // A read at MaxGameNumber - 1 makes the next game exactly MaxGameNumber.
            t.ObserveRead("S", true, TeamGameNumber.MaxGameNumber - 1, 0);
            Assert.Equal(TeamGameNumber.MaxGameNumber, t.OnGameStart("S", "R", reset, out log));
            t.ObserveRead("S", true, TeamGameNumber.MaxGameNumber, 0);
            // One past the limit, OnGameStart returns 0 and the tracker keeps no number for the
            // seat and room.
            Assert.Equal(0, t.OnGameStart("S", "R", reset, out log));
            Assert.Equal(0, t.For("S", "R"));

            t.ObserveRead("T", true, 0, 0);
            // A room name of 65 characters yields no number even though the read succeeded.
            Assert.Equal(0, t.OnGameStart("T", new string('r', 65), reset, out log));
        }
    }
}
