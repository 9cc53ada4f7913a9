using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    // Shared plumbing of the vanilla fixes: diagnostic lines capped per key, so a fix that
    // fires every frame cannot flood the log, and the [HarmonyCleanup] hook that reports a
    // patch that failed to attach while the other fixes stand.
    internal static class VanillaFixSupport
    {
        private const int ErrorLinesPerTag = 10;
        private static readonly Dictionary<string, int> _diagLines = new Dictionary<string, int>();

        // Takes one line from the key's budget; false once cap lines were written.
        internal static bool TryReserveDiag(string key, int cap)
        {
            _diagLines.TryGetValue(key, out int used);
            if (used >= cap) return false;
            _diagLines[key] = used + 1;
            return true;
        }

        internal static void DiagLimited(string key, string message, int cap)
        {
            if (TryReserveDiag(key, cap)) Plugin.Log?.LogInfo("[VANILLA-FIX] " + message);
        }

        // A room boundary or a committed fix gives the key its whole budget back.
        internal static void ResetDiag(string key)
        {
            _diagLines.Remove(key);
        }

        internal static void LogError(string tag, Exception ex)
        {
            if (TryReserveDiag("error:" + tag, ErrorLinesPerTag))
                Plugin.Log?.LogError("[VANILLA-FIX] " + tag + " threw " + ex.GetType().Name + ": " + ex.Message);
        }

        // The class-wide cleanup: a patch that could not attach is logged and its exception
        // swallowed, so the game keeps its vanilla behaviour there and the start goes on.
        internal static Exception Cleanup(string tag, Exception exception)
        {
            if (exception != null)
                Plugin.Log?.LogError("[VANILLA-FIX] " + tag + " did not attach; vanilla behaviour stays: " + (exception.InnerException ?? exception).Message);
            return null;
        }

        // True while a game is being played, online or local.
        internal static bool AnyGameScope()
        {
            return GameManager.instance != null && GameManager.instance.isPlaying;
        }

        internal static string Float(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
