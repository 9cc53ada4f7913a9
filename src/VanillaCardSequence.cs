namespace CompetitiveRounds
{
    // The game's own card deal as the room's games run it.
    internal static class VanillaCardSequence
    {
        // The game being dealt: the watcher's count of games started.
        internal static int Game => GameStateWatcher.GamesStarted;

        // Offers dealt from the shared slot sequence this game; the same-cards dealer counts them.
        internal static int SharedSlotsServed;
    }
}
