namespace CompetitiveRounds
{
    // Notices when the connection lags: whether they are on.
    internal static class LagNotices
    {
        internal static bool Enabled => Plugin.LagNoticesEnabled.Value;

        internal static void SetEnabled(bool on)
        {
            Plugin.LagNoticesEnabled.Value = on;
        }
    }
}
