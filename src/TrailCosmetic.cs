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

        // A fighter rebuilt after a rejoin gets its trail again; no trail is attached while no
        // source of trails is loaded.
        internal static void ReattachForActor(int actorNumber)
        {
        }
    }
}
