using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's key bindings, one per action, kept in the config by key name; an empty name
    // leaves the action unbound. Action 13 readies up and joins (the game's own key is Space).
    internal static class Keybinds
    {
        internal const int ReadyAction = 13;
        private static readonly Dictionary<int, ConfigEntry<string>> _entries = new Dictionary<int, ConfigEntry<string>>();

        // The mapping is read once the config is there.
        internal static bool MappingReady => Plugin.ConfigFileForLevers != null;

        // The action whose next key is being captured (the settings' controls rows), -1 for none;
        // the frame the capture began and the frame its key was taken.
        private static int _capturing = -1;
        private static int _captureBeganFrame = -1;
        private static int _capturedFrame = -1;

        internal static int Capturing => _capturing;

        // A capture holds the keyboard until the end of the frame its key was taken in, so that
        // key neither moves the menu nor fires the action it was just bound to.
        internal static bool CaptureOwnsInput => _capturing >= 0 || _capturedFrame == Time.frameCount;

        // True in the frame the action's key goes down; an unbound action never fires.
        internal static bool Down(int action)
        {
            string name = Bound(action);
            return name.Length > 0 && !CaptureOwnsInput && Enum.TryParse(name, true, out KeyCode key) && Input.GetKeyDown(key);
        }

        // The next key pressed (from the next frame on) is bound to the action; Escape cancels.
        internal static void BeginCapture(int action)
        {
            Bound(action);
            _capturing = action;
            _captureBeganFrame = Time.frameCount;
            Plugin.Log.LogInfo("[KEYBIND] Action" + action + ": press a key");
        }

        internal static string Bound(int action)
        {
            if (!_entries.TryGetValue(action, out ConfigEntry<string> e))
            {
                if (!MappingReady) return "";
                e = Plugin.ConfigFileForLevers.Bind("Keybinds", "Action" + action, action == ReadyAction ? KeybindRules.VanillaReadyKey : "", "Key name bound to this action; empty: unbound.");
                _entries[action] = e;
            }
            return (e.Value ?? "").Trim();
        }

        // Per frame: a running capture takes the first key that went down since the frame it began.
        internal static void FrameTick()
        {
            if (_capturing < 0 || Time.frameCount == _captureBeganFrame) return;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || !Input.GetKeyDown(key)) continue;
                int action = _capturing;
                _capturing = -1;
                _capturedFrame = Time.frameCount;
                if (key != KeyCode.Escape) _entries[action].Value = key.ToString();
                Plugin.Log.LogInfo("[KEYBIND] Action" + action + (key == KeyCode.Escape ? ": capture cancelled" : " = " + key));
                NativeUI.MarkDirty();
                return;
            }
        }

        // Keys are polled each frame, so no hook is installed; quitting drops a running capture.
        internal static class KeyboardEvents
        {
            internal static void Uninstall()
            {
                _capturing = -1;
            }
        }
    }
}
