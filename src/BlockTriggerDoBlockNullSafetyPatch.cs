/*
 * Guards BlockTrigger.DoBlock so a destroyed trigger is skipped by the prefix. The finalizer logs
 * and suppresses null or missing-reference exceptions from the original method; other exceptions
 * pass through.
 */
using HarmonyLib;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompetitiveRounds
{
    // BLOCK-NRE-SAFETY around BlockTrigger.DoBlock: a destroyed trigger is skipped, and a
    // null/missing-reference exception thrown inside the vanilla method is logged and
    // swallowed so the calling block iterator keeps running.
    [HarmonyPatch(typeof(BlockTrigger), "DoBlock")]
    internal class BlockTriggerDoBlockNullSafetyPatch
    {
        private static bool Prefix(BlockTrigger __instance, BlockTrigger.BlockTriggerType triggerType)
        {
            // Unity's null overload is true for a destroyed trigger; returning false skips the
            // original method.
            if (__instance == null)
            {
                Plugin.Log.LogWarning(string.Format("[BLOCK-SAFETY] DoBlock skipped: triggerType={0} owner={1}. ", triggerType, "(GameObject destroyed)") +
                    "If a player's block isn't proccing this round, this is the cause — main BlockTrigger was destroyed.");
                return false;
            }
            return true;
        }

        private static Exception Finalizer(Exception __exception, BlockTrigger __instance, BlockTrigger.BlockTriggerType triggerType)
        {
            if (__exception is NullReferenceException || __exception is MissingReferenceException)
            {
                string state = "alive";
                try
                {
                    // The destroyed check is guarded too, so the warning is logged even if it
                    // throws.
                    if (__instance == null) state = "destroyed";
                }
                catch
                {
                    state = "introspection-failed";
                }
                Plugin.Log.LogWarning("[BLOCK-SAFETY] NRE inside vanilla DoBlock " +
                    string.Format("(triggerType={0} instance={1}) — swallowed so iterator continues. ", triggerType, state) +
                    "Stack: " + (__exception.StackTrace ?? "(none)").Replace("\n", " | "));
                // Returning null from a Harmony finalizer suppresses the exception; any other type
                // is returned and rethrown.
                return null;
            }
            return __exception;
        }
    }
}
