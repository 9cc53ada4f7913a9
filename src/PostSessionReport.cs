namespace CompetitiveRounds
{
    // The set the post-session report watches: a play mode and its roster.
    internal static class PostSessionReport
    {
        internal static string WatchedMode { get; private set; }
        internal static string[] WatchedIds { get; private set; } = new string[0];

        // Test lever: "mode:id,id,..." (1v1, 2v2 or ffa), held to SessionReportRules.StatusTarget.
        internal static void DevWatchSet(string value)
        {
            string v = value ?? "";
            int colon = v.IndexOf(':');
            string mode = colon < 0 ? v : v.Substring(0, colon);
            string roster = colon < 0 ? "" : v.Substring(colon + 1);
            if (!SessionReportRules.StatusTarget(mode, roster, out string playMode, out string[] ids))
            {
                Plugin.Log.LogWarning("[REPORT] test watched set '" + v + "' refused: not a 1v1, 2v2 or ffa roster of distinct ids");
                return;
            }
            WatchedMode = playMode;
            WatchedIds = ids;
            Plugin.Log.LogInfo("[REPORT] watching a " + playMode + " set of " + string.Join(",", ids));
        }
    }
}
