/*
 * Harmony prefix and postfix around CardChoice.ReplaceCards that cope with spawnedCards still
 * holding the previous offer's GameObjects when a new offer is dealt. The prefix counts destroyed
 * entries and removes them only when none are live or the call clears anyway; in every other case
 * it logs what it found and leaves the list untouched. The postfix replaces the returned coroutine
 * for a non-clearing call with picks above zero and a non-empty list. The replacement marks the
 * CardChoice as playing, polls each frame up to StaleWaitSeconds for the list to empty, and then
 * runs the original enumerator. On timeout, FinalPruneIfAllDead clears the list only if no entry
 * is live.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // `CardChoice.ReplaceCards` can deal a new offer while `spawnedCards` still
    // holds the previous offer's cards, some of them already destroyed.
    // Dead entries are pruned when nothing live remains or the list is being
    // cleared anyway; a deal onto a non-empty list waits a bounded time for the
    // previous offer to go away.
    [HarmonyPatch(typeof(CardChoice), "ReplaceCards")]
    internal static class CardChoiceStaleSpawnedCardsPatch
    {
        /// <summary>
        /// Diagnostic keys for VanillaFixSupport.DiagLimited: WaitKey is used by
        /// FinalPruneIfAllDead, and the other three by Prefix.
        /// </summary>
        internal const string PrunedKey = "CardChoice-stale-pruned";
        internal const string NonEmptyDealKey = "CardChoice-nonempty-deal";
        internal const string StateKey = "CardChoice-replace-state";
        internal const string WaitKey = "CardChoice-stale-wait";

        /// <summary>
        /// Real-time budget for the wrapped deal, measured against Time.realtimeSinceStartup so
        /// that changes to time scale do not stretch or shrink it.
        /// </summary>
        private const float StaleWaitSeconds = 2f;

        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes on ReplaceCards; it returns
        /// void, so it never skips the original.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(CardChoice __instance, bool clear)
        {
            try
            {
                if (__instance == null) return;
                List<GameObject> cards = __instance.spawnedCards;
                if (cards == null) return;

                // Destroyed GameObjects compare equal to null through Unity's overloaded ==, so
                // they are counted here even though the list still holds their references. For
                // example, 3 entries with 2 destroyed gives dead=2 and live=1.
                int before = cards.Count;
                int dead = 0;
                for (int i = 0; i < cards.Count; i++)
                    if (cards[i] == null) dead++;
                int live = before - dead;

                // Compacting a mixed list would shift the indices PublicInt.theInt
                // refers to, so only all-dead lists or clearing calls are pruned.
                if (dead > 0 && (live == 0 || clear))
                {
                    // Iterating backwards keeps RemoveAt from shifting entries not yet visited:
                    // [null, A, null] removes index 2 and then 0, leaving [A].
                    for (int i = cards.Count - 1; i >= 0; i--)
                        if (cards[i] == null) cards.RemoveAt(i);
                    VanillaFixSupport.DiagLimited(PrunedKey,
                        "CardChoice pruned " +
                        dead.ToString(CultureInfo.InvariantCulture) +
                        " destroyed entr(ies) from spawnedCards before vanilla read the list (bug #309). before=" +
                        before.ToString(CultureInfo.InvariantCulture) +
                        " after=" + cards.Count.ToString(CultureInfo.InvariantCulture) +
                        " live=" + live.ToString(CultureInfo.InvariantCulture) +
                        " clear=" + clear.ToString() +
                        " picks=" + __instance.picks.ToString(CultureInfo.InvariantCulture) +
                        " pickrID=" + __instance.pickrID.ToString(CultureInfo.InvariantCulture) +
                        " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture) +
                        " t=" + VanillaFixSupport.Float(Time.realtimeSinceStartup),
                        20);
                    // Returning after each branch means the prefix logs at most one diagnostic per
                    // call.
                    return;
                }

                // This is a mixed list on a non-clearing call. It is only logged here, and any
                // waiting is left to the Postfix.
                if (dead > 0)
                {
                    VanillaFixSupport.DiagLimited(PrunedKey,
                        "CardChoice found a MIXED spawnedCards (dead=" +
                        dead.ToString(CultureInfo.InvariantCulture) +
                        " live=" + live.ToString(CultureInfo.InvariantCulture) +
                        ") with clear=false — NOT pruning: compacting would misalign PublicInt.theInt, leaving a stale offer selectable and the trailing cards without a PublicInt. Observation only. When picks>0 the Postfix wrapper then waits for the owning IDoEndPick to clear this list; when picks<=0 there is no deal to protect and no wait happens (bug #309). picks=" +
                        __instance.picks.ToString(CultureInfo.InvariantCulture) +
                        " pickrID=" + __instance.pickrID.ToString(CultureInfo.InvariantCulture) +
                        " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture) +
                        " t=" + VanillaFixSupport.Float(Time.realtimeSinceStartup),
                        20);
                    return;
                }

                // An all-live, non-empty list on a non-clearing deal with picks above zero meets
                // the Postfix's wrap condition, so this log is written just before the wait
                // begins.
                if (!clear && __instance.picks > 0 && before > 0)
                {
                    VanillaFixSupport.DiagLimited(NonEmptyDealKey,
                        "CardChoice entering a deal with clear=false and a NON-EMPTY spawnedCards (count=" +
                        before.ToString(CultureInfo.InvariantCulture) +
                        ") — pre-wait observation; if the owning IDoEndPick does not clear it before the deadline, PublicInt.theInt alignment will be wrong picks=" +
                        __instance.picks.ToString(CultureInfo.InvariantCulture) +
                        " pickrID=" + __instance.pickrID.ToString(CultureInfo.InvariantCulture) +
                        " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                        20);
                    return;
                }

                // The remaining cases have no dead entries: an empty list, a clearing call, or
                // picks at zero or below.
                VanillaFixSupport.DiagLimited(StateKey,
                    "CardChoice ReplaceCards count=" + before.ToString(CultureInfo.InvariantCulture) +
                    " clear=" + clear.ToString() +
                    " picks=" + __instance.picks.ToString(CultureInfo.InvariantCulture) +
                    " pickrID=" + __instance.pickrID.ToString(CultureInfo.InvariantCulture) +
                    " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    24);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the original ReplaceCards still runs.
                VanillaFixSupport.LogError("CardChoiceStaleSpawnedCards", ex);
            }
        }

        // Wraps a non-clearing deal onto a non-empty list in the bounded wait.
        [HarmonyPostfix]
        private static void Postfix(CardChoice __instance, bool clear, ref IEnumerator __result)
        {
            try
            {
                // Harmony passes the IEnumerator that ReplaceCards returned; reassigning __result
                // by ref hands the caller the wrapper instead.
                if (__result == null || __instance == null) return;
                // Clearing calls and calls with picks at or below zero return the original
                // coroutine unchanged, which matches the Prefix's observation-only branches.
                if (clear) return;
                CardChoice cc = __instance;
                if (cc.picks <= 0)
                    return;
                List<GameObject> cards = cc.spawnedCards;
                if (cards == null || cards.Count == 0) return;

                // The original enumerator has not been stepped yet, so none of its code runs until
                // the wait is over.
                __result = WaitForStaleListThenDeal(cc, __result);
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("CardChoiceStaleDealWrap", ex);
            }
        }

        // Hold the new offer until the previous one has destroyed itself.
        // Release is deadline-bounded: once the deadline passes, the deal
        // proceeds whether or not the previous offer cleared.
        private static IEnumerator WaitForStaleListThenDeal(CardChoice cc, IEnumerator inner)
        {
            // This is set before the first yield, so isPlaying is already true during the wait as
            // well as during the deal.
            try { cc.isPlaying = true; } catch { }

            float deadline = 0f;
            bool armed = false;
            // armed stays false only if reading the clock threw; the wait and the final prune are
            // then skipped, and the original deal runs at once.
            try { deadline = Time.realtimeSinceStartup + StaleWaitSeconds; armed = true; }
            catch { armed = false; }

            bool emptied = false;
            // Each pass ends the wait as soon as the list is null or empty, and otherwise yields
            // one frame while the deadline has not passed. Example: with the deadline at now+2s
            // and the list emptied at 0.5s, the loop breaks and the deal starts in that same
            // frame.
            while (armed)
            {
                bool waiting = false;
                try
                {
                    List<GameObject> cards = cc.spawnedCards;
                    if (cards == null || cards.Count == 0) { emptied = true; break; }
                    waiting = Time.realtimeSinceStartup < deadline;
                }
                catch { waiting = false; }

                if (emptied || !waiting) break;
                yield return null;
            }

            // This is reached on timeout or after a read error. Whichever way the wait ended, the
            // original enumerator is then stepped to completion, with every value it yields passed
            // on.
            if (armed && !emptied)
            {
                // One more frame to let the last onDestroy land, then prune —
                // but NEVER wipe a list that still has live entries.
                yield return null;
                // Exceptions from the prune are swallowed so that the deal still runs.
                try { FinalPruneIfAllDead(cc); } catch { }
            }

            while (inner.MoveNext()) yield return inner.Current;
        }

        // Blind list clear is legal only once zero entries are live.
        private static void FinalPruneIfAllDead(CardChoice cc)
        {
            // Liveness is recounted here because entries may have been destroyed during the wait.
            List<GameObject> cards = cc == null ? null : cc.spawnedCards;
            if (cards == null || cards.Count == 0) return;
            int before = cards.Count;
            int live = 0;
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] != null) live++;
            }
            if (live == 0)
            {
                // Every entry is already destroyed, so clearing removes no live card and leaves no
                // index mismatch. Example: [null, null] gives before=2, and the list becomes
                // empty.
                cards.Clear();
                VanillaFixSupport.DiagLimited(CardChoiceStaleSpawnedCardsPatch.WaitKey,
                    "CardChoice stale-list wait hit the " +
                    StaleWaitSeconds.ToString("0.0", CultureInfo.InvariantCulture) +
                    "s deadline; every remaining entry had died meanwhile, so the list was emptied and the deal proceeds cleanly (bug #309 fallback). before=" +
                    before.ToString(CultureInfo.InvariantCulture) +
                    " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    20);
                return;
            }
            // With one or more live entries the list is left exactly as it is and the original
            // deal runs on it; the only effect is this log line.
            VanillaFixSupport.DiagLimited(CardChoiceStaleSpawnedCardsPatch.WaitKey,
                "CardChoice stale-list wait hit the " +
                StaleWaitSeconds.ToString("0.0", CultureInfo.InvariantCulture) +
                "s deadline with the previous offer still present (count=" +
                before.ToString(CultureInfo.InvariantCulture) +
                " live=" + live.ToString(CultureInfo.InvariantCulture) +
                "). NOT pruning a non-all-dead list — entering vanilla unchanged, which may throw and softlock exactly as it does today (bug #309, uncovered shape). frame=" +
                Time.frameCount.ToString(CultureInfo.InvariantCulture),
                20);
        }
    }
}
