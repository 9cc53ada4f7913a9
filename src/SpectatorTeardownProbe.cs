using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // Watches a spectating session's end: the window opens while this client spectates in a room,
    // closes when the room is left or the connection drops, and a few seconds later the probe
    // logs whether the spectator state went with the room.
    internal static class SpectatorTeardownProbe
    {
        private const float SettleSeconds = 3f;
        private static bool _open;
        private static float _openedAt;
        private static float _checkAt = -1f;
        private static string _closedBy;

        internal static void Tick()
        {
            bool spectating = false;
            try { spectating = SpectatorSession.IsLocalSpectator; } catch { }
            float now = Time.realtimeSinceStartup;
            if (_checkAt >= 0f)
            {
                if (now < _checkAt) return;
                _checkAt = -1f;
                if (spectating && !PhotonNetwork.InRoom)
                    Plugin.Log.LogWarning("[SPEC-TEARDOWN] spectator state outlived the room (" + _closedBy + ") by " + SettleSeconds + "s");
                else
                    Plugin.Log.LogInfo("[SPEC-TEARDOWN] teardown clean (" + _closedBy + ")");
                return;
            }
            if (_open || !spectating || !PhotonNetwork.InRoom) return;
            _open = true;
            _openedAt = now;
            Plugin.Log.LogInfo("[SPEC-TEARDOWN] window open");
        }

        internal static void CloseWindow(string reason)
        {
            if (!_open) return;
            _open = false;
            _closedBy = reason;
            _checkAt = Time.realtimeSinceStartup + SettleSeconds;
            Plugin.Log.LogInfo("[SPEC-TEARDOWN] window closed (" + reason + ") after " + (Time.realtimeSinceStartup - _openedAt).ToString("F1") + "s");
        }
    }
}
