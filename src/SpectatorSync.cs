using System.Collections.Generic;
using Photon.Pun;

namespace CompetitiveRounds
{
    // The spectator side of a room: the master notes the spectators that entered (one client
    // answers for them), and a spectating client follows its own room's edges.
    internal static class SpectatorSync
    {
        private static readonly HashSet<int> _notedSpectators = new HashSet<int>();

        internal static void MasterNoteSpectatorEntered(Photon.Realtime.Player p)
        {
            if (p == null || !PhotonNetwork.IsMasterClient) return;
            if (_notedSpectators.Add(p.ActorNumber))
                Plugin.Log.LogInfo("[SPECTATE] master noted spectator actor " + p.ActorNumber + " (" + _notedSpectators.Count + " watching)");
        }

        // A new room (or none) starts with no spectator noted.
        internal static void MasterResetSpectatorState()
        {
            _notedSpectators.Clear();
        }

        // Back to the main menu the way the game leaves a room: its network restart, else a
        // plain leave.
        internal static void LeaveToMenu(string why)
        {
            Plugin.Log.LogWarning("[SPECTATE] leaving to the menu: " + why);
            NetworkConnectionHandler nch = NetworkConnectionHandler.instance;
            if (nch != null) nch.NetworkRestart();
            else if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        }

        internal static void OnJoinedSpectatorRoom()
        {
            Plugin.Log.LogInfo("[SPECTATE] watching room '" + (PhotonNetwork.CurrentRoom?.Name ?? "") + "' fighters=" + RoomActors.ActiveFighterCount());
        }

        internal static void OnLeftSpectatorRoom()
        {
            Plugin.Log.LogInfo("[SPECTATE] left the watched room");
        }
    }
}
