using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The hold's seat log in a room: each death is claimed once per score and life.
    public class SeatLogTests
    {
        [Fact]
        public void APhoenixRevivalMovesTheSeatOnOneLifeSoItsNextDeathCounts()
        {
            World.Reset();
            Photon.Pun.PhotonHost.EnterRoom("team_seatlog");
            Player fighter = World.Fighter(World.Local, 1001);
            fighter.m_playerID = 7;
            fighter.data.isPlaying = true;
            fighter.data.healthHandler.Revive();
            SeatDeckLog.Seat seat = SeatDeckLog.SeatOf(7);
            int deaths = seat.Deaths, life = seat.Life;
            fighter.data.healthHandler.RPCA_Die_Phoenix(Vector2.zero);
            Assert.Equal(life + 1, seat.Life);
            Assert.Equal(deaths, seat.Deaths);
            // The same score, a new life: the death is claimed and counted.
            fighter.data.healthHandler.RPCA_Die(Vector2.zero);
            Assert.Equal(deaths + 1, seat.Deaths);
            World.Reset();
        }
    }
}
