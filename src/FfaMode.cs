namespace CompetitiveRounds
{
    // Free-for-all rooms.
    internal static class FfaMode
    {
        private static bool _engineActive;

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
