using System;
using HarmonyLib;

namespace CompetitiveRounds
{
    /// <summary>
    /// A fighter's death in play, classified once: in a seat-log room only the won die claim for
    /// the current score is recorded, so a repeated death RPC is not counted twice, and the match
    /// watcher sees it as a death in play (source 1; a departure is source 0).
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class DeathClassifierPatch
    {
        [HarmonyPrefix]
        static void Prefix(HealthHandler __instance)
        {
            try
            {
                CharacterData d = __instance != null ? __instance.data : null;
                if (d == null || d.player == null || !d.isPlaying || d.dead)
                {
                    return; // not playing, or already dead
                }
                if (!TeamHoldGlue.ClaimDieAllowsRecord(__instance))
                {
                    return;
                }
                GameStateWatcher.RecordDeathObserved(d.view != null && d.view.IsMine, 1);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HOLD] death classifier: " + e.Message);
            }
        }
    }
}
