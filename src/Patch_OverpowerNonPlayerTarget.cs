/*
 * Two Harmony patches for explosion handling. The prefix on Explosion_Overpower.HitPlayer returns
 * false, skipping the original, when the hit CharacterData or its healthHandler is null, or when
 * the explosion's SpawnedAttack lacks a spawner with data. The finalizer on
 * Explosion.DoExplosionEffects logs any exception and discards it. Each class's Cleanup hands back
 * per-method exceptions unchanged and sends the class-level one to VanillaFixSupport.Cleanup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // The Overpower blast hits any collider carrying `CharacterData`, but
    // `Explosion_Overpower.HitPlayer` dereferences `data.healthHandler` and the
    // spawner's data unconditionally. Skip targets or hits without them instead
    // of throwing.
    [HarmonyPatch(typeof(Explosion_Overpower), "HitPlayer")]
    internal static class OverpowerNonPlayerTargetPatch
    {
        /// <summary>
        /// Harmony skips HitPlayer when this returns false; true lets it run with the values
        /// checked here.
        /// </summary>
        private static bool Prefix(Explosion_Overpower __instance, CharacterData data)
        {
            try
            {
                if (data == null || data.healthHandler == null)
                {
                    VanillaFixSupport.DiagLimited(
                        "OverpowerNonPlayerTarget",
                        "Overpower skipped a non-player target in the blast (" +
                        (data == null ? "no CharacterData" : "no HealthHandler") +
                        ") — vanilla would have thrown here and skipped the remaining colliders (bug 327)",
                        20);
                    return false;
                }

                // The spawner is read from a SpawnedAttack component on the explosion object; a
                // missing component is treated like missing spawner data.
                SpawnedAttack sa = __instance != null ? __instance.GetComponent<SpawnedAttack>() : null;
                if (sa == null || sa.spawner == null || sa.spawner.data == null)
                {
                    VanillaFixSupport.DiagLimited(
                        "OverpowerNoSpawner",
                        "Overpower skipped a hit with no spawner data (spawned=" +
                        (sa != null).ToString() + ")",
                        20);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception during the checks falls through to return true, so the original
                // HitPlayer still runs.
                VanillaFixSupport.LogError("OverpowerNonPlayerTarget", ex);
            }
            return true;
        }

        /// <summary>
        /// Harmony calls this once for each patched method, with original set, and once for the
        /// whole class with original null. The exception returned is rethrown by Harmony, and null
        /// suppresses it.
        /// </summary>
        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            return original != null ? exception : VanillaFixSupport.Cleanup("OverpowerNonPlayerTarget", exception);
        }
    }

    // `DoExplosionEffects` runs once per collider; an exception from one
    // collider must not abort the caller's loop over the rest.
    [HarmonyPatch(typeof(Explosion), "DoExplosionEffects")]
    internal static class ExplosionPerColliderIsolationPatch
    {
        /// <summary>
        /// Harmony runs this finalizer after DoExplosionEffects whether or not it threw, passing in
        /// the thrown exception or null.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // One collider threw: log it and swallow it.
            if (__exception != null)
                VanillaFixSupport.DiagLimited(
                    "ExplosionPerCollider-swallowed",
                    "DoExplosionEffects threw " + __exception.GetType().Name +
                    " for one collider — swallowed so the remaining colliders are still processed (" +
                    __exception.Message + ")",
                    20);
            // Returning null tells Harmony not to rethrow, so the caller's loop goes on to the
            // next collider.
            return null;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            return original != null ? exception : VanillaFixSupport.Cleanup("ExplosionPerColliderIsolation", exception);
        }
    }
}
