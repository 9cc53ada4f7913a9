namespace CompetitiveRounds
{
    // The proximity victim gate's capability (cr_prox1). Republished every frame, even with the
    // mod disabled: a disabled seat withdraws what it advertised, an enabled one stages it and
    // puts it back if it went missing outside a room.
    internal static class ProximityVictimGate
    {
        internal const string CapabilityProp = "cr_prox1";
        private static readonly SeatCapability Cap = new SeatCapability(CapabilityProp, "[PROX-GATE]");

        internal static void RepublishCapability()
        {
            if (Plugin.modDisabled) { Cap.Revoke(); return; }
            Cap.Stage("republish", 1);
            Cap.Restage("republish", 1);
        }
    }
}
