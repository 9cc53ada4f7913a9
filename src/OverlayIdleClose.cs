using UnityEngine;

namespace CompetitiveRounds
{
    // Closes the mod's menu when it has stood open with no key or click for five minutes, so a
    // forgotten menu does not sit over the next game.
    internal static class OverlayIdleClose
    {
        internal const float IdleSeconds = 300f;
        private static float _lastInput = -1f;

        internal static void Tick()
        {
            if (!NativeUI.IsOpen) { _lastInput = -1f; return; }
            if (_lastInput < 0f || Input.anyKeyDown) _lastInput = Time.unscaledTime;
            if (Time.unscaledTime - _lastInput < IdleSeconds) return;
            Plugin.Log.LogInfo("[UI] menu closed after " + IdleSeconds + " s idle");
            NativeUI.Close();
        }
    }
}
