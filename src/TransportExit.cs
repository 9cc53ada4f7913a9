using UnityEngine;

namespace CompetitiveRounds
{
    // How this client last left the transport: the disconnect's cause, logged, and the notice
    // that told the player. A notice is raised once per exit: further disconnects stay silent
    // until the room is left (the leave ends the exit) or a new room is joined.
    internal static class TransportExit
    {
        private static bool _silenced;

        // Unscaled, so a paused or slowed game does not stretch the exit's timing.
        internal static double NowSeconds()
        {
            return Time.realtimeSinceStartup;
        }

        internal static void NoteDisconnect(string cause, double now)
        {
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

        internal static bool IsFault(string cause)
        {
            return !string.IsNullOrEmpty(cause) && cause != "None" && cause != "DisconnectByClientLogic";
        }

        // Nothing in this build reports the exit's cause beyond its log line, so none is kept
        // for a give-up to clear.
        internal static void ClearCause() { }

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
