/*
 * Publishes the nametag style to Photon after each room join, only in competitive rooms, and logs
 * a warning instead of throwing when that fails.
 */
using HarmonyLib;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(NetworkConnectionHandler), "OnJoinedRoom")]
    internal class NetworkConnectionHandler_OnJoinedRoom_RestyleNick_Patch
    {
        static void Postfix()
        {
            try
            {
                if (!CompetitiveRoomDetect.IsCompetitiveRoom()) return;
                NametagStyler.PublishToPhoton();
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[POPUP] OnJoinedRoom restyle failed: " + ex.Message); }
        }
    }
}
