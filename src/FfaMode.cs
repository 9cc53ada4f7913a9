namespace CompetitiveRounds
{
    // Free-for-all rooms.
    internal static class FfaMode
    {
        private static bool _engineActive;

        // Points the engine has taken with RPCA_NextRound this game, and whether it has fired the
        // game's end; the evidence compares them around each point.
        internal static int NextRoundsTaken;
        internal static bool GameOverFiredForEvidence;

        // Whether the FFA engine runs the current room.
        internal static bool EngineActive()
        {
            return _engineActive;
        }

        // The fighter ahead on points; none while the engine does not run the room.
        internal static Player CurrentLeader()
        {
            return null;
        }
    }
}
