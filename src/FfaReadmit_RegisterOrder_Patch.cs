using System.Collections.Generic;
using HarmonyLib;

namespace CompetitiveRounds
{
    /// <summary>
    /// Fighters register in PlayerID order: a readmitted or returning fighter whose id is below
    /// others' takes its place among them rather than the end, so every peer walks the roster in
    /// the same order. An id already registered is left to the stock registration.
    /// </summary>
    [HarmonyPatch(typeof(PlayerManager), "RegisterPlayer")]
    internal static class FfaReadmit_RegisterOrder_Patch
    {
        [HarmonyPrefix]
        static bool Prefix(PlayerManager __instance, Player player)
        {
            try
            {
                if (__instance == null || player == null || __instance.players.Contains(player))
                {
                    return true;
                }
                var ids = new List<int>();
                foreach (Player p in __instance.players)
                {
                    ids.Add(p != null ? p.PlayerID : -1);
                }
                int idx = FfaReadmitEntryRules.RegisterIndex(ids, player.PlayerID);
                if (idx < 0)
                {
                    return true;
                }
                __instance.players.Insert(idx, player);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
