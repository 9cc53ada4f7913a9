/*
 * Harmony prefix and postfix around CardChoice.DoPick. The prefix records the pick and may skip
 * the stock method, returning TeamHoldPick.Empty() instead; the postfix wraps the returned
 * coroutine in TeamHoldPick.WaitRecord only for flagged rooms and the player whose view is local.
 */
using System.Collections;
using HarmonyLib;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(CardChoice), "DoPick")]
    internal static class TeamHold_DoPickPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        static bool Prefix(int picketIDToSet, ref IEnumerator __result, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix already skipped DoPick, so returning
            // false keeps it skipped.
            if (!__runOriginal)
            {
                return false;
            }
            // Recording is isolated, so a fault there is only logged and the skip decision still
            // runs.
            try
            {
                TeamHoldPick.MasterRecord(picketIDToSet);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[HOLD] record: " + e.Message);
            }
            try
            {
                if (!TeamHoldPick.SkipDeal(picketIDToSet))
                {
                    return true;
                }
                // The caller still receives an enumerator when the original is skipped.
                __result = TeamHoldPick.Empty();
                TeamHoldPick.OnSkipped(picketIDToSet);
                return false;
            }
            catch
            {
                return true; // on ANY fault, run the stock method untouched
            }
        }

        [HarmonyPostfix]
        static void Postfix(int picketIDToSet, ref IEnumerator __result, bool __runOriginal)
        {
            try
            {
                // Nothing is wrapped when the original was skipped or returned no coroutine.
                if (!__runOriginal || __result == null || TeamHoldRules.RecordEntry0 == null)
                {
                    return;
                }
                if (!TeamHoldRules.Flagged(TeamHoldWriter.CurrentRoom()))
                {
                    return;
                }
                Player p = PlayerManager.instance != null ? PlayerManager.instance.GetPlayerWithID(picketIDToSet) : null;
                if (p == null || p.data == null || p.data.view == null || !p.data.view.IsMine)
                {
                    return;
                }
                __result = TeamHoldPick.WaitRecord(__result, picketIDToSet);
            }
            catch
            {
                // postfix faults leave __result untouched
            }
        }
    }
}
