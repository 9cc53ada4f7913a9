/*
 * Hooks the game's card-pick flow with Harmony and forwards each step to CardDrawEvidence: a pick
 * phase starting, a card object waking, the end-pick and done-picking RPCs, and card stats being
 * applied online or offline. Each hook wraps its forwarding call in a catch-all, so an error while
 * recording never reaches the game's method. Both pick-apply hooks report an outcome code: 0 when
 * the original ran, 1 when another prefix skipped it, 2 when it threw.
 */
using System;
using HarmonyLib;

namespace CompetitiveRounds
{
    internal static class CardDrawEvidenceTestGate
    {
        /// <summary>
        /// Always false as written.
        /// </summary>
        internal static bool On => false;

        internal static string Marker = "COMP(status) BAD brain MenuSprite + OpponentBrain + Bot";
    }

    /// <summary>
    /// Priority.Last orders this postfix after other patches' postfixes, so the recorded phase
    /// start follows their changes.
    /// </summary>
    [HarmonyPatch(typeof(CardChoice), "StartPick")]
    [HarmonyPriority(Priority.Last)]
    internal static class CardDrawEvidence_StartPickPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CardChoice __instance)
        {
            // An exception thrown by CardDrawEvidence is swallowed here, so StartPick finishes as
            // if it were unpatched.
            try
            {
                CardDrawEvidence.PhaseStarted(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(CardInfo), "Awake")]
    internal static class CardDrawEvidence_CardAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(CardInfo __instance)
        {
            try
            {
                CardDrawEvidence.CardAwake(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A prefix runs before the RPC body, so the pick arguments are recorded before the game acts
    /// on them.
    /// </summary>
    [HarmonyPatch(typeof(CardChoice), "RPCA_DoEndPick")]
    internal static class CardDrawEvidence_EndPickPatch
    {
        /// <summary>
        /// __0 to __3 bind to the first four parameters by position, not by name.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(int[] __0, int __1, int __2, int __3)
        {
            try
            {
                CardDrawEvidence.EndPick(__0, __1, __2, __3);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(CardChoice), "RPCA_DonePicking")]
    internal static class CardDrawEvidence_DonePickingPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try
            {
                CardDrawEvidence.DonePicking();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "RPCA_Pick")]
    [HarmonyPriority(Priority.Last)]
    internal static class CardDrawEvidence_PickPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ApplyCardStats __instance, int[] __0, bool __runOriginal)
        {
            try
            {
                // __runOriginal is false when an earlier prefix returned false, giving code 1;
                // otherwise 0.
                CardDrawEvidence.PickApplied(__instance, __0, __runOriginal ? 0 : 1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Harmony skips postfixes when the original throws, so this finalizer is what reports that
        /// case, as code 2.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(ApplyCardStats __instance, int[] __0, Exception __exception)
        {
            try
            {
                if (__exception != null)
                {
                    CardDrawEvidence.PickApplied(__instance, __0, 2);
                }
            }
            catch
            {
            }
            // Returning the same exception rethrows it; returning null would hide it from the
            // game.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "OFFLINE_Pick")]
    [HarmonyPriority(Priority.Last)]
    internal static class CardDrawEvidence_OfflinePickPatch
    {
        /// <summary>
        /// Same outcome codes as the online RPCA_Pick patch above, but the picked players come as a
        /// Player array.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ApplyCardStats __instance, Player[] __0, bool __runOriginal)
        {
            try
            {
                CardDrawEvidence.OfflinePickApplied(__instance, __0, __runOriginal ? 0 : 1);
            }
            catch
            {
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(ApplyCardStats __instance, Player[] __0, Exception __exception)
        {
            try
            {
                if (__exception != null)
                {
                    CardDrawEvidence.OfflinePickApplied(__instance, __0, 2);
                }
            }
            catch
            {
            }
            return __exception;
        }
    }
}
