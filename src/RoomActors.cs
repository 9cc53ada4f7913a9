using System.Collections.Generic;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Who is in the room as a fighter: every actor but the spectators, by actor number.
    internal static class RoomActors
    {
        internal const string SpectatorProp = "cr_spec";

        internal static bool IsSpectator(Photon.Realtime.Player p)
        {
            return p != null && p.CustomProperties[SpectatorProp] is bool spec && spec;
        }

        internal static bool LocalIsSpectator => PhotonNetwork.InRoom && IsSpectator(PhotonNetwork.LocalPlayer);

        internal static Photon.Realtime.Player[] ActiveFighters()
        {
            var fighters = new List<Photon.Realtime.Player>();
            if (!PhotonNetwork.InRoom) return fighters.ToArray();
            foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values)
                if (!IsSpectator(p)) fighters.Add(p);
            fighters.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            return fighters.ToArray();
        }

        internal static int ActiveFighterCount()
        {
            return ActiveFighters().Length;
        }

        internal static Photon.Realtime.Player[] OtherActiveFighters()
        {
            return System.Array.FindAll(ActiveFighters(), p => !p.IsLocal);
        }
    }
}
