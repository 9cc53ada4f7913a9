using BepInEx.Configuration;
using HarmonyLib;

namespace CompetitiveRounds
{
    // Each new art the game loads is the current map: its name shows in the map toast and the
    // map settings are applied to it (MapPhysicalColorPatch).
    [HarmonyPatch(typeof(ArtHandler), "NextArt")]
    internal static class ArtHandlerNextArtPatch
    {
        // Arts loaded since the spectator cycle last began.
        internal static int SpectatorCycle;
        private static ConfigEntry<string> _lever;
        private static string _lastLever;

        private static void Postfix(ArtHandler __instance)
        {
            try
            {
                string map = CurrentMap(__instance);
                if (map == null) return;
                SpectatorCycle++;
                MapColorState.CurrentMapName = map;
                MapColorState.ShowToast(map);
                MapPhysicalColorPatch.QueueTint(map);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[MAPCOLOR] next art failed: " + e.Message);
            }
        }

        // The art shown is the one whose backdrop is active.
        private static string CurrentMap(ArtHandler handler)
        {
            if (handler == null || handler.arts == null) return null;
            foreach (ArtInstance art in handler.arts)
                if (art != null && art.parent != null && art.parent.activeSelf) return art.parent.name;
            return null;
        }

        internal static void ResetSpectatorCycle()
        {
            SpectatorCycle = 0;
        }

        // Test lever (broadcast identity only): a new value loads the game's next art, as a round
        // change does.
        internal static void TickTestLever()
        {
            if (_lever == null && Plugin.ConfigFileForLevers != null)
                _lever = Plugin.ConfigFileForLevers.Bind("Test", "BroadcastTestNextArt", "", "Test lever: a new value loads the next map art.");
            if (!BroadcastMode.IsBroadcastIdentity || !ApiClient.LeverChanged(_lever, ref _lastLever)) return;
            ArtHandler handler = ArtHandler.instance;
            if (handler == null)
            {
                Plugin.Log.LogInfo("[MAPCOLOR] test lever: no art handler loaded");
                return;
            }
            handler.NextArt();
            Plugin.Log.LogInfo("[MAPCOLOR] test lever: next art '" + (MapColorState.CurrentMapName ?? "-") + "' (#" + SpectatorCycle + ")");
        }
    }
}
