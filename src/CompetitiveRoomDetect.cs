using System;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Room detector: a room counts as competitive when it carries the cr_ff
    // property or its name uses one of the mod's room prefixes.
    internal static class CompetitiveRoomDetect
    {
        public static bool IsCompetitiveRoom()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
                var _p = (PhotonNetwork.CurrentRoom).CustomProperties;
                // Checks only that the key is present, whatever its value.
                if (_p != null && _p.ContainsKey("cr_ff")) return true; // key present, whatever its value
                string _n = PhotonNetwork.CurrentRoom.Name ?? "";
                // An ffa_ room counts as live only while the FFA engine runs. IsModIssuedRoom
                // accepts every ffa_ name.
                return _n.StartsWith("ranked_") || _n.StartsWith("team_") || _n.StartsWith("sct-") || _n.StartsWith("ovt_") || (_n.StartsWith("ffa_") && FfaMode.EngineActive());
            }
            catch { return false; }
        }

        // Same test for a room given by name and properties; every ffa_ room counts here.
        public static bool IsModIssuedRoom(string name, ExitGames.Client.Photon.Hashtable props)
        {
            try
            {
                if (props != null && props.ContainsKey("cr_ff")) return true;
                string name2 = name ?? "";
                return name2.StartsWith("ranked_", StringComparison.Ordinal) || name2.StartsWith("team_", StringComparison.Ordinal) || name2.StartsWith("sct-", StringComparison.Ordinal) || name2.StartsWith("ovt_", StringComparison.Ordinal) || name2.StartsWith("ffa_", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
