using Photon.Pun;

namespace CompetitiveRounds
{
    // Hands the local client's room exit to the automatic log upload, as Cr2v2DiagCallbacks'
    // OnLeftRoom does; it stands in for that call until Cr2v2DiagCallbacks.cs is built.
    internal sealed class AutoLogRoomExit : MonoBehaviourPunCallbacks
    {
        public override void OnLeftRoom()
        {
            try { AutoLogUpload.OnRoomLeft(); }
            catch { }
        }
    }
}
