using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // The broadcast seat: an account the server names as the broadcast identity. No id is kept
    // here; the server answers for the signed-in session's account, asked once per session. On
    // that identity the director runs (frame cap, window pin, test levers), rooms it joins
    // unplaced by a queue are held by the director, and logs mask the region and room name.
    internal static class BroadcastMode
    {
        internal const string IdentityPath = "/api/v1/broadcast/identity";
        private const float RetrySeconds = 10f;

        // False until the server says otherwise for this session's account.
        internal static bool IsBroadcastIdentity { get; private set; }

        internal static bool DirectorActive => IsBroadcastIdentity && !Plugin.modDisabled;

        // The director holds a room it joined, until the client leaves it.
        internal static bool DirectorBusy => DirectorActive && _heldRoom != null;

        private static string _askedWith;
        private static float _askAgainAt;
        private static string _heldRoom;
        private static bool _wasActive;

        // Per frame: ask about a new session's account, drop a room the client left, and log the
        // director's edges.
        internal static void Step()
        {
            string token = SteamAuth.SessionToken;
            if (!string.IsNullOrEmpty(token) && token != _askedWith && Time.realtimeSinceStartup >= _askAgainAt)
            {
                _askedWith = token;
                ApiClient.Get(IdentityPath, (status, body) =>
                {
                    if (token != SteamAuth.SessionToken) return;
                    if (status == 0)
                    {
                        // No server: what the last answer said stands, and it is asked again later.
                        _askedWith = null;
                        _askAgainAt = Time.realtimeSinceStartup + RetrySeconds;
                        return;
                    }
                    // A refusal is an answer too: not the broadcast identity.
                    bool on = status == 200 && ApiClient.ExtractJsonBool(body, "broadcast");
                    if (on != IsBroadcastIdentity) Plugin.Log.LogInfo("[BROADCAST] this account is " + (on ? "" : "not ") + "the broadcast identity");
                    IsBroadcastIdentity = on;
                });
            }
            if (_heldRoom != null && (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.Name != _heldRoom))
            {
                _heldRoom = null;
                Plugin.Log.LogInfo("[BROADCAST] director left its room");
            }
            bool active = DirectorActive;
            if (active == _wasActive) return;
            _wasActive = active;
            Plugin.Log.LogInfo("[BROADCAST] director " + (active ? "active" : "inactive"));
        }

        // A join the queue did not place this seat in is the director's: it holds the room and
        // the seat steps (roster, face, banners) are skipped. Spectating, offline play and a
        // queued seat take their own paths.
        internal static bool OnJoinedRoomFence()
        {
            if (!DirectorActive || PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return false;
            if (SpectatorSession.IsLocalSpectator) return false;
            if (!string.IsNullOrEmpty(Plugin.PendingRankedRoom) || Plugin.Pending2v2Slot >= 0
                || Plugin.PendingOvtSlot >= 0 || Plugin.PendingFfaSlot >= 0) return false;
            _heldRoom = PhotonNetwork.CurrentRoom.Name;
            Plugin.Log.LogInfo("[BROADCAST] director holds " + SafeRoomDesc());
            return true;
        }

        // The current room without its joinable name: its kind by prefix and its head count.
        internal static string SafeRoomDesc()
        {
            Photon.Realtime.Room r = PhotonNetwork.CurrentRoom;
            if (r == null) return "(no room)";
            string name = r.Name ?? "";
            string kind = "room";
            foreach (string prefix in new[] { "ranked_", "team_", "ovt_", "ffa_", "sct-" })
                if (name.StartsWith(prefix, System.StringComparison.Ordinal)) kind = prefix.Substring(0, prefix.Length - 1) + " room";
            return "(" + kind + ", " + r.PlayerCount + " players)";
        }
    }
}
