namespace CompetitiveRounds
{
    // The fighters' colour cosmetic.
    internal static class PlayerColorCosmetic
    {
        // Re-decorates the fighters a rematch rebuilt; no colour is applied while no source of
        // colours is loaded.
        internal static void OnRoundStart()
        {
        }

        // Off falls every fighter back to orange/blue (Plugin.ShowPlayerColors).
        internal static void SetShowPlayerColors(bool on)
        {
            Plugin.ShowPlayerColors.Value = on;
        }
    }
}
