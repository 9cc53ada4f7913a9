namespace CompetitiveRounds
{
    // Whose card pick the screen shows now.
    internal static class CardPickSelectionTracker
    {
        internal static bool CurrentPickerIsLocal;
    }
}
