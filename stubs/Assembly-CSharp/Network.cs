// Stand-in for the game's network handler (see Game.cs): the room callbacks and the members the
// mod's patches bind, each doing the plainest thing its name says to the Photon stand-in.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;

public class NetworkConnectionHandler : MonoBehaviourPunCallbacks
{
    public static NetworkConnectionHandler instance;
    public bool m_restarting;
    public string m_localizedDisconnect = "DISCONNECTED";
    public string m_localizedOtherLeft = "OTHER PLAYER LEFT";
    // What the last disconnect showed, title and reason.
    public string lastDisconnect;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom() { }

    // A player leaving ends the game for this client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        StartCoroutine(DoDisconnect(m_localizedDisconnect, m_localizedOtherLeft));
    }

    public IEnumerator DoDisconnect(string title, string reason)
    {
        lastDisconnect = title + ": " + reason;
        yield return null;
        PhotonNetwork.LeaveRoom();
    }

    // Leaves the room and connects again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkRestart()
    {
        m_restarting = true;
        PhotonNetwork.LeaveRoom();
        m_restarting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectToRegion(string region)
    {
        PhotonNetwork.CloudRegion = region;
    }
}
