using System;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace CompetitiveRounds
{
    // The saw fix changes whom a saw cuts, so it runs only when every fighter in the room runs
    // it: each seat advertises cr_saw1 before it joins, and a seat with the mod disabled never does.
    internal static class SawTargetSync
    {
        internal const string CapabilityProp = "cr_saw1";
        internal const int CapabilityValue = 1;

        // Set by the patch's cleanup once it attached.
        internal static bool PatchesLive;
        private static bool _staged;
        private static bool _stageFailedPermanently;

        internal static bool ShouldApply()
        {
            if (!PatchesLive || Plugin.modDisabled || !PhotonNetwork.InRoom) return false;
            foreach (Photon.Realtime.Player p in RoomActors.ActiveFighters())
                if (!(p.CustomProperties[CapabilityProp] is int v && v == CapabilityValue)) return false;
            return true;
        }

        // Staged once per session, after the compatibility verdict and outside a room.
        internal static void StageCapability(string source)
        {
            if (_staged || _stageFailedPermanently) return;
            if (Plugin.modDisabled) { _stageFailedPermanently = true; return; }
            if (!Plugin.compatCheckComplete || PhotonNetwork.InRoom || !PatchesLive) return;
            try
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { CapabilityProp, CapabilityValue } });
                _staged = true;
                Plugin.Log.LogInfo("[SAW-TARGET] staged " + CapabilityProp + "=" + CapabilityValue + " pre-join (" + source + ")");
            }
            catch (Exception ex)
            {
                _stageFailedPermanently = true;
                Plugin.Log.LogWarning("[SAW-TARGET] staging " + CapabilityProp + " failed; saws stay vanilla this session: " + ex.Message);
            }
        }

        // Writes 0 rather than removing the key, and stops any later staging.
        internal static void RevokeCapability()
        {
            _stageFailedPermanently = true;
            if (!_staged) return;
            _staged = false;
            try
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { CapabilityProp, 0 } });
                Plugin.Log.LogWarning("[SAW-TARGET] revoked " + CapabilityProp + " — mod disabled");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SAW-TARGET] revoke failed: " + ex.Message); }
        }

        internal static void ResetForRoomChange()
        {
            SawLiveTargetPatch.ResetForRoomChange();
        }
    }
}
