namespace CompetitiveRounds
{
    // The head-to-head summary of a room's opponents. No view shows one in this build, so its room
    // edges and its tick have nothing to keep or do.
    internal static class H2HSummary
    {
        internal static void OnJoinedRoom() { }

        internal static void Invalidate() { }

        internal static void Tick() { }
    }
}
