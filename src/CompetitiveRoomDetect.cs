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
                var props = (PhotonNetwork.CurrentRoom).CustomProperties;
                // Checks only that the key is present, whatever its value.
                if (props != null && props.ContainsKey("cr_ff")) return true; // key present, whatever its value
                string name = PhotonNetwork.CurrentRoom.Name ?? "";
                // An ffa_ room counts as live only while the FFA engine runs. IsModIssuedRoom
                // accepts every ffa_ name.
                return name.StartsWith("ranked_") || name.StartsWith("team_") || name.StartsWith("sct-") || name.StartsWith("ovt_") || (name.StartsWith("ffa_") && FfaMode.EngineActive());
            }
            catch { return false; }
        }

        // Same test for a room given by name and properties; every ffa_ room counts here.
        public static bool IsModIssuedRoom(string name, ExitGames.Client.Photon.Hashtable props)
        {
            try
            {
                if (props != null && props.ContainsKey("cr_ff")) return true;
                string roomName = name ?? "";
                return roomName.StartsWith("ranked_", StringComparison.Ordinal) || roomName.StartsWith("team_", StringComparison.Ordinal) || roomName.StartsWith("sct-", StringComparison.Ordinal) || roomName.StartsWith("ovt_", StringComparison.Ordinal) || roomName.StartsWith("ffa_", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
