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

        // No settings row of this build rebinds a key, so no capture ever holds the keyboard.
        internal static bool CaptureOwnsInput => false;

        // True in the frame the action's key goes down; an unbound action never fires.
        internal static bool Down(int action)
        {
            string name = Bound(action);
            return name.Length > 0 && Enum.TryParse(name, true, out KeyCode key) && Input.GetKeyDown(key);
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

        // Per frame: keys are read as they go down (Down) and no capture runs, so nothing carries
        // over between frames.
        internal static void FrameTick()
        {
        }

        // The keyboard hook a key capture would install; none is installed in this build, so
        // quitting has nothing to remove.
        internal static class KeyboardEvents
        {
            internal static void Uninstall()
            {
            }
        }
    }
}
