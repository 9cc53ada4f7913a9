namespace CompetitiveRounds
{
    // The FFA map's scale for the room's fighter count follows the room's master and ends with
    // the room. No part of this build scales the map (the FFA engine that would is not in it,
    // FfaMode.EngineActive stays false), so the edges have nothing to hand over or restore.
    internal static class FfaMapScale
    {
        internal static void OnMasterClientSwitched() { }

        internal static void OnRoomLeft() { }
    }
}
