using UnityEngine;

namespace CompetitiveRounds
{
    // How this client last left the transport: the disconnect's cause and time, and the notice
    // that told the player. A notice is raised once per exit: further disconnects stay silent
    // until the room is left (the leave ends the exit) or a new room is joined.
    internal static class TransportExit
    {
        private static string _cause;
        private static double _causeAt = -1d;
        private static bool _silenced;

        // Unscaled, so a paused or slowed game does not stretch the exit's timing.
        internal static double NowSeconds()
        {
            return Time.realtimeSinceStartup;
        }

        internal static void NoteDisconnect(string cause, double now)
        {
            _cause = cause;
            _causeAt = now;
            Plugin.Log.LogInfo("[LAG-DIAG] transport exit cause=" + cause + " at=" + now.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
        }

        // Raises the player's notice for a transport fault; a disconnect the client asked for
        // (a leave, the queue's reconnect) is no fault and tells nothing.
        internal static bool NoteDisconnectNotice(string cause, double now)
        {
            if (_silenced || !IsFault(cause)) return false;
            _silenced = true;
            if (LagNotices.Enabled)
                CompetitiveUI.ShowNotification(I18n.TrF("Connection lost ({0})", new object[] { cause }), new Color(1f, 0.6f, 0.3f), 6f);
            return true;
        }

        private static bool IsFault(string cause)
        {
            return !string.IsNullOrEmpty(cause) && cause != "None" && cause != "DisconnectByClientLogic";
        }

        // The cause stays for whoever reports the exit; a give-up that is no transport exit
        // clears it first.
        internal static void ClearCause()
        {
            _cause = null;
            _causeAt = -1d;
        }

        internal static void ClearSilence()
        {
            _silenced = false;
        }

        internal static void ResetAll()
        {
            ClearCause();
            ClearSilence();
        }
    }
}
