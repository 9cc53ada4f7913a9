/*
 * Routes RayHitPoison.DoHitEffect through PoisonSync. The prefix's result decides whether the
 * original runs, and the int state it produces is handed to PoisonEffectExit.
 */
using System;
using HarmonyLib;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(RayHitPoison), "DoHitEffect")]
    internal static class PoisonArmPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(RayHitPoison __instance, HitInfo hit, out int __state)
        {
            __state = 0;
            // A fault in PoisonEffectEnter goes to PrefixFaultDecision, which decides whether the
            // original runs.
            try { return PoisonSync.PoisonEffectEnter(__instance, hit, out __state); }
            catch (Exception e) { return PoisonSync.PrefixFaultDecision(e); }
        }
        /// <summary>
        /// Runs whether or not the original threw, so each entry gets its exit.
        /// </summary>
        [HarmonyFinalizer]
        internal static Exception Finalizer(int __state, Exception __exception)
        {
            HookGuard.Run(() => PoisonSync.PoisonEffectExit(__state));
            return __exception;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(System.Reflection.MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.PoisonArmLive = true;
            return exception;
        }
    }
}
