namespace CompetitiveRounds
{
    // The weapon cooldown reset's capability (cr_wcd1), advertised like the saw fix's.
    internal static class WeaponCooldownReset
    {
        internal const string CapabilityProp = "cr_wcd1";
        private static readonly SeatCapability Cap = new SeatCapability(CapabilityProp, "[WEAPON-COOLDOWN]");

        internal static void StageCapability(string source) => Cap.Stage(source, 1);

        internal static void RevokeCapability() => Cap.Revoke();

        // No cooldown patch runs in this build, so a room change leaves nothing to clear; the
        // room-leave path already resets its diagnostic budgets.
        internal static void ResetForRoomChange()
        {
        }
    }
}
