using System;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace CompetitiveRounds
{
    // A capability this seat advertises on its Photon player, as SawTargetSync does for saws:
    // staged once a session after the compatibility verdict and outside a room; a seat with the
    // mod disabled never writes, and a revoke writes 0 rather than removing the key.
    internal sealed class SeatCapability
    {
        internal readonly string Prop;
        private readonly string _tag;
        private bool _staged, _stopped;

        internal SeatCapability(string prop, string tag)
        {
            Prop = prop;
            _tag = tag;
        }

        // The value the local player carries now; 0 when it carries none.
        internal int Carried => PhotonNetwork.LocalPlayer.CustomProperties[Prop] is int v ? v : 0;

        internal void Stage(string source, int value)
        {
            if (_staged || _stopped) return;
            if (Plugin.modDisabled) { _stopped = true; return; }
            if (!Plugin.compatCheckComplete || PhotonNetwork.InRoom) return;
            _staged = Write(value, "staged", source);
            // A failed write leaves this seat unadvertised for the session.
            _stopped = !_staged;
        }

        // A staged capability follows a changed value, outside a room only.
        internal void Restage(string source, int value)
        {
            if (!_staged || _stopped || PhotonNetwork.InRoom || Carried == value) return;
            Write(value, "restaged", source);
        }

        internal void Revoke()
        {
            _stopped = true;
            if (!_staged) return;
            _staged = false;
            Write(0, "revoked", "mod disabled");
        }

        private bool Write(int value, string what, string source)
        {
            try
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Prop, value } });
                Plugin.Log.LogInfo(_tag + " " + what + " " + Prop + "=" + value + " (" + source + ")");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(_tag + " " + what + " " + Prop + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
