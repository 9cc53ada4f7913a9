using System.Collections.Generic;

namespace CompetitiveRounds
{
    // The shared card sequence of a same-cards room: every fighter draws the same offers in turn.
    internal static class FfaCardSequence
    {
        // Whether the sequence deals this game's offers.
        internal static bool ActiveThisGame;

        private static readonly Dictionary<int, int> DrawIndex = new Dictionary<int, int>();

        // How far the player has drawn into the sequence; -1 before its first draw.
        internal static int DrawIndexOf(int playerId)
        {
            return DrawIndex.TryGetValue(playerId, out int index) ? index : -1;
        }
    }
}
