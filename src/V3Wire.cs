using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using static CompetitiveRounds.PoisonLedgerCore;
using static CompetitiveRounds.ClaimLine;

namespace CompetitiveRounds
{
    internal static class V3Wire
    {
        // Every v3 message carries the version of this layout.
        internal const byte Protocol = 2;
        internal const byte TypeClaim = 2, TypeSummary = 3, TypeActivate = 4, TypeAck = 5, TypeLife = 6;

        // [0]=6 [1]=2 view stream epochTs epochSet
        internal static object[] Life(int view, int stream, LifeEpoch e)
        {
            // Index 0 is the type and index 1 the protocol; receivers read fields by position, so
            // the order is part of the format.
            return new object[] { TypeLife, Protocol, view, stream, e.Ts, e.Set };
        }

        // [0]=2 [1]=2 victimView projView claimId hitTs nPoison epochTs epochSet
        internal static object[] Claim(int victimView, int projView, int claimId, int hitTs, byte nPoison, LifeEpoch e)
        {
            return new object[] { TypeClaim, Protocol, victimView, projView, claimId, hitTs, nPoison, e.Ts, e.Set };
        }

        // [0]=3 [1]=2 view stream epochTs epochSet sliceX sliceY r g b attacker lethal
        //     damageSource ticks committed blocked seq
        internal static object[] Summary(int view, int stream, LifeEpoch e, float sliceX, float sliceY,
            float r, float g, float b, int attacker, bool lethal, byte damageSource, int ticks,
            byte[] committed, byte[] blocked, int seq)
        {
            return new object[]
            {
                TypeSummary, Protocol, view, stream, e.Ts, e.Set,
                sliceX, sliceY, r, g, b, attacker, lethal, damageSource, ticks, committed, blocked, seq
            };
        }

        // [0]=4 [1]=2 aid fighters epochTs epochSet
        // [0]=5 [1]=2 aid master
        internal static object[] Activate(int aid, int[] fighters, LifeEpoch point)
        {
            // Acks have no epoch; ActivationCore ties them to an activation only by master and id.
            return new object[] { TypeActivate, Protocol, aid, fighters, point.Ts, point.Set };
        }
        internal static object[] Ack(int aid, int master)
        {
            return new object[] { TypeAck, Protocol, aid, master };
        }
    }
}
