// Stand-in for the game's network handler (see Game.cs): the room callbacks and the members the
// mod's patches bind, each doing the plainest thing its name says to the Photon stand-in.
using System;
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
    // Connect to the selected region rather than the best one; here there is no best-region ping,
    // so a connect always goes to RegionSelector.region.
    public bool m_ForceRegion;
    public bool isConnectedToMaster;
    public SearchingType m_searchingType;

    public enum SearchingType { None, PlayLive }

    private void Awake() => instance = this;

    public override void OnConnectedToMaster()
    {
        isConnectedToMaster = true;
        m_restarting = false;
    }

    public override void OnDisconnected(Photon.Realtime.DisconnectCause cause) => isConnectedToMaster = false;

    // Connects unless the master server is already reached, waits for it, then runs the action.
    public IEnumerator DoActionWhenConnected(Action action)
    {
        if (!isConnectedToMaster && !PhotonNetwork.IsConnected) ConnectToRegion(RegionSelector.region);
        while (!isConnectedToMaster) yield return null;
        action();
    }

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

    // Leaves the room, drops the connection and connects to the same region again; the restart
    // lasts until the master server is reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkRestart()
    {
        m_restarting = true;
        string region = PhotonNetwork.CloudRegion;
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.Disconnect();
        if (string.IsNullOrEmpty(region)) m_restarting = false;
        else ConnectToRegion(region);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectToRegion(string region)
    {
        PhotonNetwork.ConnectToRegion(region);
    }
}
