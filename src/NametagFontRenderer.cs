using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CompetitiveRounds
{
    // The fonts nametags can be drawn with: the TextMeshPro font assets the game has loaded.
    internal static class NametagFontRenderer
    {
        internal static void LogAvailableTmpFonts()
        {
            Type tFont = AccessTools.TypeByName("TMPro.TMP_FontAsset");
            var names = new List<string>();
            if (tFont != null)
                foreach (UnityEngine.Object o in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
                    if (tFont.IsInstanceOfType(o)) names.Add(o.name);
            Plugin.Log.LogInfo("[NAMETAG] TMP fonts: " + (names.Count == 0 ? "none loaded" : string.Join(", ", names)));
        }
    }
}
