namespace CompetitiveRounds
{
    // The trail cosmetic: whether trails are shown at all.
    internal static class TrailCosmetic
    {
        internal static bool ShowTrails => Plugin.ShowTrails.Value;

        internal static void SetShowTrails(bool on)
        {
            Plugin.ShowTrails.Value = on;
        }
    }
}
