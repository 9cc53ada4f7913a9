using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // How much the screen shakes: Full, Half or Off, as the settings menu stores it; the game's
    // shaker takes each kick scaled by it.
    [HarmonyPatch(typeof(Screenshaker), "OnGameFeel")]
    internal static class ScreenshakerDisablePatch
    {
        internal static readonly string[] Levels = { "Full", "Half", "Off" };

        internal static string Level => Plugin.ScreenShake.Value;

        // An unknown level is stored as Full.
        internal static void Set(string level)
        {
            Plugin.ScreenShake.Value = System.Array.IndexOf(Levels, level) >= 0 ? level : Levels[0];
        }

        private static bool Prefix(ref Vector2 feelDirection)
        {
            if (Level == "Off") return false;
            if (Level == "Half") feelDirection = 0.5f * feelDirection;
            return true;
        }
    }
}
