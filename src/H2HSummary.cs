using Photon.Pun;

namespace CompetitiveRounds
{
    // The head-to-head summary of a room's opponents. No view shows one in this build, so it keeps
    // only the room a summary is due for: a join sets it, leaving or disconnecting drops it.
    internal static class H2HSummary
    {
        internal static string DueRoom { get; private set; }

        internal static void OnJoinedRoom()
        {
            DueRoom = PhotonNetwork.CurrentRoom?.Name;
        }

        internal static void Invalidate()
        {
            DueRoom = null;
        }

        // A room left without its callback (a host-side drop) drops the summary too.
        internal static void Tick()
        {
            if (DueRoom != null && (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.Name != DueRoom)) DueRoom = null;
        }
    }
}
