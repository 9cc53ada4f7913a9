namespace CompetitiveRounds
{
    // How much the screen shakes: Full, Half or Off, as the settings menu stores it.
    internal static class ScreenshakerDisablePatch
    {
        internal static readonly string[] Levels = { "Full", "Half", "Off" };

        internal static string Level => Plugin.ScreenShake.Value;

        // An unknown level is stored as Full.
        internal static void Set(string level)
        {
            Plugin.ScreenShake.Value = System.Array.IndexOf(Levels, level) >= 0 ? level : Levels[0];
        }
    }
}
