using UnityEngine;

namespace CompetitiveRounds
{
    internal static class MapColorState
    {
        public static string CurrentMapName;
        public static string ToastText = "";
        /// <summary>
        /// The sentinel sits far in the past, so a toast reads as expired until ShowToast sets a
        /// real deadline.
        /// </summary>
        public static float ToastUntil = -999f;

        // Shows the map name for a short time.
        public static void ShowToast(string name)
        {
            try
            {
                ToastText = name ?? "";
                // Unscaled time keeps the 2.5 second display the same length when the game is
                // paused or slowed.
                ToastUntil = Time.unscaledTime + 2.5f;
            }
            catch { }
        }

        // Drops any pending tint, forgets the current map and restores the vanilla backdrop.
        public static void OnSpectatorSessionEnd()
        {
            try
            {
                // Pending tints are superseded before the map is forgotten, so a late tint cannot
                // repaint the restored backdrop.
                MapPhysicalColorPatch.SupersedePendingTints();
                CurrentMapName = null;
                MapPhysicalColorPatch.RestoreVanillaBackdrop("spectator session end");
                ArtHandlerNextArtPatch.ResetSpectatorCycle();
            }
            catch { }
        }
    }
}
