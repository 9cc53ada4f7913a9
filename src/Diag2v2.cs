using System;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Which multi-seat mode the current room plays, read from the name the queue gave it:
    // team_ is 2v2, ovt_ is one against two, ffa_ is free-for-all.
    internal static class Diag2v2
    {
        private static bool RoomStarts(string prefix)
        {
            return PhotonNetwork.InRoom && (PhotonNetwork.CurrentRoom.Name ?? "").StartsWith(prefix, StringComparison.Ordinal);
        }

        internal static bool IsActive()
        {
            return RoomStarts("team_") || IsOvt() || IsFfa();
        }

        internal static bool IsOvt()
        {
            return RoomStarts("ovt_");
        }

        internal static bool IsFfa()
        {
            return RoomStarts("ffa_");
        }

        // Fighters a game of the mode starts with; an FFA game starts with whoever is seated.
        internal static int PlayersNeeded()
        {
            if (IsFfa()) return RoomActors.ActiveFighterCount();
            return IsOvt() ? 3 : 4;
        }

        // 2v2 seats pair up, 0 and 1 against 2 and 3; one against two puts seat 0 alone.
        internal static int SlotToTeam(int slot)
        {
            if (slot < 0) return -1;
            if (IsOvt()) return slot == 0 ? 0 : 1;
            return slot / 2;
        }
    }
}
