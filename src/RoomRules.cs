namespace CompetitiveRounds
{
    // The rules the room was made with (same cards, friendly fire), latched when the fighter
    // joins so a later property change can't move them mid-game.
    internal static class RoomRules
    {
        internal static bool SameCards;
        // The rules property as it was latched; null before a latch.
        internal static string LatchedProp;
    }
}
