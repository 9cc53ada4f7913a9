namespace CompetitiveRounds
{
    // The ESC menu's leave row follows the room edges. This build draws no such row (the game's
    // ESC menu is not extended here), so the edges have nothing to show or hide.
    internal static class EscLeaveRow
    {
        internal static void OnRoomJoined() { }

        internal static void OnRoomLeft() { }
    }
}
