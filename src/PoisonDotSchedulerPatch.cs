/*
 * Takes over DamageOverTime.TakeDamageOverTime for victims that PoisonSync accepts. When a sound
 * argument is present, a local tick sound starts. The view's owner then runs the authoritative
 * damage coroutine and other peers run a shadow one, with vanilla skipped in both cases. Bad
 * timings, missing components, unaccepted victims or a fault fall back to vanilla.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(DamageOverTime), "TakeDamageOverTime")]
    internal static class PoisonDotSchedulerPatch
    {
        internal static bool Prefix(DamageOverTime __instance, Vector2 damage, float time, float interval,
                                    Color color, Player damagingPlayer, bool lethal,
                                    HealthHandler.DamageSource damageSource, object[] __args)
        {
            try
            {
                // An inactive object cannot start coroutines, so the call is dropped without
                // running vanilla either.
                if (__instance == null || !__instance.gameObject.activeInHierarchy) return false;
                if (time <= 0f || interval <= 0f) return true;

                PhotonView view = __instance.GetComponent<PhotonView>();
                CharacterData data = __instance.GetComponent<CharacterData>();
                if (view == null || data == null) return true;
                if (!PoisonSync.CapableVictim(view)) return true;
                // The sixth original argument, when present and not null, is passed on as the
                // sound.
                object sound = __args != null && __args.Length > 5 ? __args[5] : null;
                if (sound != null)
                    __instance.StartCoroutine(PoisonSync.ClaimContained(
                        PoisonSync.LocalTickSound(
                            __instance, data, sound, PoisonSync.Quantise(damage.magnitude), time, interval),
                        "sound"));

                if (!view.IsMine)
                {
                    __instance.StartCoroutine(PoisonSync.ShadowDot(__instance, data, view, damage, time, interval));
                    return false;
                }

                __instance.StartCoroutine(PoisonSync.ClaimContained(
                    PoisonSync.AuthoritativeDot(__instance, data, view, damage, time, interval, color,
                                                damagingPlayer, lethal, (int)damageSource), "stream"));
                return false;
            }
            catch (Exception e)
            {
                // Vanilla runs either way. The error is logged here only if PoisonSync did not
                // claim the fault.
                bool claimed = false;
                try { claimed = PoisonSync.ClaimStartFault("scheduler", e); } catch { }
                if (!claimed) Plugin.Log.LogError("[POISON-SYNC] scheduler failed, using vanilla: " + e.Message);
                return true;
            }
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            // On successful patching the scheduler is marked live and VanillaFixSupport.Cleanup is
            // called.
            if (original != null) return exception;
            if (exception == null)
            {
                PoisonSync.PatchesLive = true;
                VanillaFixSupport.Cleanup("PoisonDotScheduler", null);
            }
            return exception;
        }
    }
}
