using Photon.Pun;

namespace CompetitiveRounds
{
    // A join as a spectator: the local player carries its spectator prop (cr_spec) into the
    // room. The joiner hears how each join settled and logs the spectator's ones.
    internal static class SpectatorJoiner
    {
        private static bool Spectating()
        {
            return RoomActors.IsSpectator(PhotonNetwork.LocalPlayer);
        }

        internal static void NoteJoinSettled(string outcome)
        {
            if (Spectating()) Plugin.Log.LogInfo("[SPECTATE] join settled: " + outcome);
        }

        internal static void OnJoinRoomFailed(short returnCode, string message)
        {
            if (Spectating()) Plugin.Log.LogWarning("[SPECTATE] join failed: code=" + returnCode + " msg=" + message);
        }
    }
}
