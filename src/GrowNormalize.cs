namespace CompetitiveRounds
{
    // The grow normalisation's capability (cr_grow2). It carries the seat's ranked intent: 1
    // while the player stands for ranked, 0 otherwise, so only ranked-minded rooms agree on it.
    internal static class GrowNormalize
    {
        internal const string CapabilityProp = "cr_grow2";
        private static readonly SeatCapability Cap = new SeatCapability(CapabilityProp, "[GROW]");

        private static int Intent => Plugin.RankedEnabled != null && Plugin.RankedEnabled.Value ? 1 : 0;

        internal static void StageCapability(string source) => Cap.Stage(source, Intent);

        // A ranked toggle made since staging reaches the capability before the next join.
        internal static void SyncRankedIntent(string source) => Cap.Restage(source, Intent);

        internal static void RevokeCapability() => Cap.Revoke();
    }
}
