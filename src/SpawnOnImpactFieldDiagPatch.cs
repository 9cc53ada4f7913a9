using System;
using HarmonyLib;

namespace CompetitiveRounds
{
    // What a bullet spawns where it lands takes the bullet's owner as its spawner; a bullet
    // that lands with no owner set hands its spawns none, and a later read of the spawner
    // throws. The impact is logged (a few lines a room) with what the bullet carried.
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class SpawnOnImpactFieldDiagPatch
    {
        private const string DiagKey = "spawn-on-impact-field";
        private const int DiagLines = 3;

        [HarmonyPrefix]
        private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            try
            {
                if (__instance == null || __instance.ownPlayer != null) return;
                VanillaFixSupport.DiagLimited(DiagKey, "spawn-on-impact: bullet '" + __instance.gameObject.name
                    + "' landed with no ownPlayer (viewID=" + viewID + " blocked=" + wasBlocked + "); what it spawns gets no spawner", DiagLines);
            }
            catch { }
        }

        // A room boundary gives the line budget back.
        internal static void ResetBudgets()
        {
            VanillaFixSupport.ResetDiag(DiagKey);
        }
    }
}
