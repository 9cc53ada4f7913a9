namespace CompetitiveRounds
{
    // The fighters' effect cosmetic.
    internal static class PlayerEffectCosmetic
    {
        // Re-decorates the fighters a rematch rebuilt; no effect is applied while no source of
        // effects is loaded.
        internal static void OnRoundStart()
        {
        }

        // One fighter rebuilt after a rejoin; as with OnRoundStart, no effect applies while no
        // source of effects is loaded.
        internal static void ReapplyForActor(int actorNumber)
        {
        }

        internal static bool Animated => Plugin.AnimatedCosmetics.Value;

        internal static void SetAnimatedCosmetics(bool on)
        {
            Plugin.AnimatedCosmetics.Value = on;
        }
    }
}
