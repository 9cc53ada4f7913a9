using HarmonyLib;

namespace CompetitiveRounds
{
    // Free-for-all rooms.
    internal static class FfaMode
    {
        private static bool _engineActive;

        // Points the engine has taken with RPCA_NextRound this game, and whether it has fired the
        // game's end; the evidence compares them around each point.
        internal static int NextRoundsTaken;
        internal static bool GameOverFiredForEvidence;

        // Whether the FFA engine runs the current room.
        internal static bool EngineActive()
        {
            return _engineActive;
        }

        // The fighter ahead on points; none while the engine does not run the room.
        internal static Player CurrentLeader()
        {
            return null;
        }

        // The name a seat goes by in notices: its fighter's player name while one sits in it,
        // else its number counted from one.
        internal static string SeatName(int slot)
        {
            try
            {
                Player p = PlayerManager.instance != null ? PlayerManager.instance.players.Find(x => x != null && x.PlayerID == slot) : null;
                string name = p != null && p.data != null && p.data.view != null && p.data.view.Owner != null ? p.data.view.Owner.NickName : null;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            return I18n.TrF("Seat {0}", new object[] { slot + 1 });
        }

        // Drops the fighters whose owners have left the room, so the game counts only those
        // still playing.
        internal static void PurgeDepartedPlayers(string why)
        {
            PlayerManager pm = PlayerManager.instance;
            if (pm == null || !Photon.Pun.PhotonNetwork.InRoom) return;
            var room = Photon.Pun.PhotonNetwork.CurrentRoom;
            int n = pm.players.RemoveAll(p => p == null || p.data == null || p.data.view == null
                || !room.Players.ContainsKey(p.data.view.OwnerActorNr));
            if (n > 0) Plugin.Log.LogInfo("[FFA] purged " + n + " departed fighter(s) (" + why + ")");
        }

        // A card put on a fighter's body here only, as a spectator replays a pick it saw.
        internal static bool SpectatorApplyCard(Player body, CardInfo card)
        {
            if (body == null || body.data == null || card == null) return false;
            body.data.currentCards.Add(card.sourceCard != null ? card.sourceCard : card);
            return true;
        }

        // A master that left took its seat with it: the new master's game counts only the
        // fighters still in the room.
        internal static void OnMasterClientSwitched()
        {
            if (EngineActive()) PurgeDepartedPlayers("master switched");
        }
    }

    // The game's handler ends the match for everyone when a player leaves; an FFA match goes on
    // for those who stay, without the departed fighter. The team hold's prefix passes the skip on.
    [HarmonyPatch(typeof(NetworkConnectionHandler), "OnPlayerLeftRoom")]
    internal static class FfaMode_OnPlayerLeftRoom_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static bool Prefix()
        {
            try
            {
                if (!Diag2v2.IsFfa()) return true;
                FfaMode.PurgeDepartedPlayers("left");
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
