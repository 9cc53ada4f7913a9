using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's overlay: toasts shown for a while, and whether chat input holds the keyboard.
    internal static class CompetitiveUI
    {
        private sealed class Toast
        {
            internal string Text;
            internal Color Color;
            internal float Until;
        }

        private static readonly List<Toast> _toasts = new List<Toast>();

        internal static bool IsChatInputOpen { get; private set; }

        internal static void ShowNotification(string message, Color color, float seconds)
        {
            float now = Time.unscaledTime;
            _toasts.RemoveAll(t => t.Until <= now);
            _toasts.Add(new Toast { Text = message, Color = color, Until = now + seconds });
            Plugin.Log.LogInfo("[NOTIFY] " + message);
        }

        // Whether this message is on screen now, so a caller does not stack the same toast.
        internal static bool IsShowing(string message)
        {
            float now = Time.unscaledTime;
            return _toasts.Exists(t => t.Text == message && t.Until > now);
        }
    }
}
