namespace CompetitiveRounds
{
    internal enum ProximityPrefixAction { RunOriginal, SkipOriginal }

    // The decisions of the guards that sit in front of a proximity effect's vanilla method.
    internal static class ProximityVictim
    {
        // A guard that is switched off always lets vanilla run; a switched-on guard skips it
        // when the instance is gone or belongs to no player.
        internal static ProximityPrefixAction NullGuardAction(bool patchEnabled, bool unityAlive, bool ok)
        {
            if (!patchEnabled) return ProximityPrefixAction.RunOriginal;
            return unityAlive && ok ? ProximityPrefixAction.RunOriginal : ProximityPrefixAction.SkipOriginal;
        }

        // What a Harmony prefix returns for the action: false skips the original.
        internal static bool PrefixReturn(ProximityPrefixAction action)
        {
            return action != ProximityPrefixAction.SkipOriginal;
        }
    }
}
