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
    }
}
