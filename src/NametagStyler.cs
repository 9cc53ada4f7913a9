using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CompetitiveRounds
{
    // The local nametag as the room shows it.
    internal static class NametagStyler
    {
        // Publishes the local name, cleaned, as the actor's name property, so every peer
        // relabels this fighter.
        internal static void PublishToPhoton()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            string name = GameStateWatcher.CleanPlayerName(PhotonNetwork.NickName);
            if (name.Length == 0) return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { ActorProperties.PlayerName, name } });
        }
    }
}
