using System;
using System.Collections.Generic;
using System.Text;

namespace CompetitiveRounds
{
    // The settings menu's rules, free of Unity: the sub-tab <-> body map, the
    // label/value split of a settings row, tag stripping, the per-tab reset sets,
    // the activation rule and the keyboard/pad interpretation.
    internal static class SettingsModel
    {
        // Sub-tab order as the bar lists them: body K sits under the bar's
        // child homeK.
        internal static readonly string[] SubTabHomes =
        {
            "ingame", "chatmail", "sound", "visuals", "perf", "langmenus", "privacy", "controls"
        };
        /// <summary>
        /// Parallel to SubTabHomes: entry i here is the body for home i, so the two arrays must
        /// keep the same length and order.
        /// </summary>
        internal static readonly string[] SubTabBodies =
        {
            "SubIngame", "SubChatMail", "SubSound", "SubVisuals", "SubPerf", "SubLangMenus", "SubPrivacy", "SubControls"
        };

        // Index of the tab a home-or-body name denotes, -1 for a stranger.
        internal static int SubTabIndex(string homeOrBody)
        {
            // Null or empty never matches, so it gets the same -1 as an unknown name.
            if (string.IsNullOrEmpty(homeOrBody)) return -1;
            // Both names are compared ignoring case, and the first index that matches wins.
            for (int i = 0; i < SubTabHomes.Length; i++)
                if (string.Equals(SubTabHomes[i], homeOrBody, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(SubTabBodies[i], homeOrBody, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        // End of the tag starting at s[i] (s[i] == '<'), that index's '>', -1
        // when this is not a closed tag rather than literal '<'.
        private static int TagEnd(string s, int i)
        {
            for (int j = i + 1; j < s.Length; j++)
            {
                if (s[j] == '>') return j;
                // A second '<' before any '>' makes the opening one a literal character. In
                // "a<b<i>" the first '<' is text and "<i>" is the tag.
                if (s[j] == '<') return -1;
            }
            // An unclosed '<' at the end of the string is also literal, so the callers keep it as
            // text.
            return -1;
        }

        // A settings row's composed text: the label part owns its first colon
        // outside any tag, then the value. False for a valueless row.
        internal static bool SplitSettingLabel(string s, out string label, out string value)
        {
            label = "";
            // A valueless row still returns its text as the value, untrimmed, with an empty label.
            // Null becomes "".
            value = s ?? "";
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    int e = TagEnd(s, i);
                    // skip a closed tag so a colon inside it is never taken for
                    // the label's colon
                    if (e > i) i = e;
                }
                else if (c == ':')
                {
                    // Only the first colon outside a tag splits the row. In "Volume: 5:1" the
                    // label is "Volume" and the value is "5:1".
                    label = s.Substring(0, i).Trim();
                    value = s.Substring(i + 1).Trim();
                    return true;
                }
            }
            return false;
        }

        // Visible text of the same composition (tags out, whitespace trimmed).
        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    int e = TagEnd(s, i);
                    // A literal '<' falls through and is kept, matching SplitSettingLabel's
                    // reading of the same text.
                    if (e > i) { i = e; continue; }
                }
                b.Append(c);
            }
            return b.ToString().Trim();
        }

        // The definitions whose KEYS form a home's reset set, in descriptor order --
        // derived live from SettingsDescriptors so a reset set is never a second,
        // divergent list.
        internal static List<string> ResetSet(string home)
        {
            var keys = new List<string>();
            foreach (SettingsDescriptor d in SettingsDescriptors.All)
                if (d.Home == home && d.BulkReset) keys.Add(d.Key);
            return keys;
        }

        // One activation rule per row Kind: ACTION/DROPDOWN/KEYBIND act on any
        // activation; DESTRUCTIVE only on the explicit Enter accept.
        internal enum SettingsActivation { Enter, Space, Pad }
        internal static bool ActivationAccepts(string kind, SettingsActivation source)
        {
            switch (kind)
            {
                case "ACTION":
                case "DROPDOWN":
                case "KEYBIND":
                    return true;
                case "DESTRUCTIVE":
                    return source == SettingsActivation.Enter;
                // An unknown or null kind never activates.
                default:
                    return false;
            }
        }

        // The logical keys the panel reads from the keyboard and the pad.
        internal enum SettingsKey { None, Tab, ShiftTab, Up, Down, Left, Right, Enter, Space, Pin, PadActivate }

        // Decide a key against the CURRENT sub-tab through plain callbacks:
        // Tab/Shift+Tab walk the sub-tabs (wrapping), Up/Down move the focus,
        // Left/Right step a value, Enter/Space/PadActivate activate the current
        // row, Pin toggles its pin.
        internal static void DispatchKey(SettingsKey key, int subTab, int tabs,
            Action<int> switchSubTab, Action<int> moveFocus, Action<int> step,
            Action<SettingsActivation> activate, Action togglePin)
        {
            // This guard also stops the modulo below from dividing by zero.
            if (tabs <= 0) return;
            switch (key)
            {
                case SettingsKey.Tab: switchSubTab((subTab + 1) % tabs); break;
                // Adding tabs keeps the left operand non-negative for subTab 0. With 8 tabs, 0
                // goes back to 7.
                case SettingsKey.ShiftTab: switchSubTab((subTab + tabs - 1) % tabs); break;
                case SettingsKey.Up: moveFocus(-1); break;
                case SettingsKey.Down: moveFocus(1); break;
                case SettingsKey.Left: step(-1); break;
                case SettingsKey.Right: step(1); break;
                case SettingsKey.Enter: activate(SettingsActivation.Enter); break;
                case SettingsKey.Space: activate(SettingsActivation.Space); break;
                case SettingsKey.Pin: togglePin(); break;
                // None and any unlisted key do nothing.
                case SettingsKey.PadActivate: activate(SettingsActivation.Pad); break;
            }
        }

        // The pad's tab and activate buttons as the logical key they stand for,
        // previous tab first.
        internal static SettingsKey PadKey(bool prevTabDown, bool nextTabDown, bool activateDown)
        {
            // When several buttons are down at once, only one key results: previous tab, then next
            // tab, then activate.
            if (prevTabDown) return SettingsKey.ShiftTab;
            if (nextTabDown) return SettingsKey.Tab;
            if (activateDown) return SettingsKey.PadActivate;
            return SettingsKey.None;
        }

        // Controller button indices the panel reads.
        internal const int PadNextTabButton = 5;  // Xbox RB
        internal const int PadPrevTabButton = 4;  // Xbox LB
        internal const int PadActivateButton = 0; // Xbox A

    }
}
