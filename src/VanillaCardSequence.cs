namespace CompetitiveRounds
{
    // The game's own card deal as the room's games run it.
    internal static class VanillaCardSequence
    {
        // The game being dealt: the watcher's count of games started.
        internal static int Game => GameStateWatcher.GamesStarted;

        // Offers dealt from the shared slot sequence this game; the same-cards dealer counts them.
        internal static int SharedSlotsServed;

        // A room's games end with it, so the count starts over for the next room.
        internal static void OnRoomLeft()
        {
            SharedSlotsServed = 0;
        }

        private static bool _selfTested;

        // Once a process: the game follows the watcher's count, and a room leave clears the
        // served count; the live count is put back afterwards.
        internal static void EnsureSelfTest()
        {
            if (_selfTested) return;
            _selfTested = true;
            int saved = SharedSlotsServed;
            SharedSlotsServed = 3;
            OnRoomLeft();
            bool cleared = SharedSlotsServed == 0;
            SharedSlotsServed = saved;
            bool game = Game == GameStateWatcher.GamesStarted;
            if (cleared && game) Plugin.Log.LogInfo("[CARD-SEQ] self-test pass");
            else Plugin.Log.LogWarning("[CARD-SEQ] self-test FAIL: room-leave cleared=" + cleared + " game follows watcher=" + game);
        }
    }
}
