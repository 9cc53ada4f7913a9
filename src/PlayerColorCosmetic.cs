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

        // Nothing of the cosmetic runs on the host while no source of colours is loaded, so a host
        // that goes leaves nothing to stop; the new host re-decorates as a round start does.
        internal static void OnHostDestroyed(UnityEngine.MonoBehaviour host)
        {
        }

        internal static void OnHostRespawned()
        {
            OnRoundStart();
        }

        // One fighter rebuilt after a rejoin, decorated as OnRoundStart decorates them all.
        internal static void ReapplyForActor(int actorNumber)
        {
        }

        // Off falls every fighter back to orange/blue (Plugin.ShowPlayerColors).
        internal static void SetShowPlayerColors(bool on)
        {
            Plugin.ShowPlayerColors.Value = on;
        }
    }
}
