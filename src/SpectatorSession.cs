using Photon.Pun;

namespace CompetitiveRounds
{
    // The local client's spectating: a session runs while this client sits in a room as a
    // spectator (its own cr_spec prop) and lasts past the leave until EndSession closes it, so
    // the leave's housekeeping still sees what the room was.
    internal static class SpectatorSession
    {
        private static bool _active;

        internal static bool IsLocalSpectator
        {
            get
            {
                if (PhotonNetwork.InRoom) _active = RoomActors.LocalIsSpectator;
                return _active;
            }
        }

        internal static void EndSession(string why)
        {
            if (!_active) return;
            _active = false;
            Plugin.Log.LogInfo("[SPECTATE] session ended (" + why + ")");
            // The map tint the spectator cycled through goes back to the vanilla backdrop.
            MapColorState.OnSpectatorSessionEnd();
        }
    }
}
