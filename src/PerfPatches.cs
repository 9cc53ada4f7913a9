using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CompetitiveRounds
{
    // Per-patch and master toggles for the performance patches. Each patch asks
    // PerfGate.Check with its own config entry and runs only when both that entry and
    // the master switch are on, so the master switch turns all of them off at once.
    internal static class PerfPatches
    {
        // Toggle ids, in display order.
        internal static readonly string[] Ids = { "Master", "Stun", "OOB", "HitSnd", "EdgeBn", "Menu", "BulletCap", "PoolInit" };

        internal static bool? IsOn(string id)
        {
            switch (id)
            {
                // Null when the config entry is not bound yet; unknown ids also give null.
                case "Master": return Plugin.PerfOptimizations?.Value;
                case "Stun": return Plugin.PerfStunPlayerNullGuard?.Value;
                case "OOB": return Plugin.PerfDespawnOffscreenBullets?.Value;
                case "HitSnd": return Plugin.PerfSwallowHitSoundNREs?.Value;
                case "EdgeBn": return Plugin.PerfSwallowEdgeBounceNREs?.Value;
                case "Menu": return Plugin.PerfSkipMenuUpdateInMatch?.Value;
                case "BulletCap": return Plugin.PerfBulletHitParticleCap?.Value;
                case "PoolInit": return Plugin.PerfClampObjectPoolInit?.Value;
                default: return null;
            }
        }

        internal static void SetPatch(string id, bool value)
        {
            switch (id)
            {
                case "Master": if (Plugin.PerfOptimizations != null) Plugin.PerfOptimizations.Value = value; break;
                case "Stun": if (Plugin.PerfStunPlayerNullGuard != null) Plugin.PerfStunPlayerNullGuard.Value = value; break;
                case "OOB": if (Plugin.PerfDespawnOffscreenBullets != null) Plugin.PerfDespawnOffscreenBullets.Value = value; break;
                case "HitSnd": if (Plugin.PerfSwallowHitSoundNREs != null) Plugin.PerfSwallowHitSoundNREs.Value = value; break;
                case "EdgeBn": if (Plugin.PerfSwallowEdgeBounceNREs != null) Plugin.PerfSwallowEdgeBounceNREs.Value = value; break;
                case "Menu": if (Plugin.PerfSkipMenuUpdateInMatch != null) Plugin.PerfSkipMenuUpdateInMatch.Value = value; break;
                case "BulletCap": if (Plugin.PerfBulletHitParticleCap != null) Plugin.PerfBulletHitParticleCap.Value = value; break;
                case "PoolInit": if (Plugin.PerfClampObjectPoolInit != null) Plugin.PerfClampObjectPoolInit.Value = value; break;
                // An unknown id returns before MarkDirty, so the UI is only refreshed on a real
                // change.
                default: return;
            }
            NativeUI.MarkDirty();
        }
    }

    internal static class PerfGate
    {
        // False when the master switch or the patch's own entry is off.
        public static bool Check(ConfigEntry<bool> perPatch)
        {
            // A missing entry counts as on; only an entry explicitly set to false disables a
            // patch.
            if (Plugin.PerfOptimizations != null && !Plugin.PerfOptimizations.Value) return false;
            if (perPatch != null && !perPatch.Value) return false;
            return true;
        }

        // Counts a hit per match and since start; the first hit of each patch is logged.
        public static void Hit(string patch)
        {
            try
            {
                long v;
                _counts.TryGetValue(patch, out v);
                _counts[patch] = v + 1;
                // _lifetime has the same keys as _counts but is never cleared.
                long l; _lifetime.TryGetValue(patch, out l); _lifetime[patch] = l + 1;
                // HashSet.Add is true only the first time, so each patch logs FIRST FIRE once per
                // process, not once per match.
                if (_firstFireLogged.Add(patch))
                    Plugin.Log.LogInfo($"[PERF] {patch} FIRST FIRE (frame {UnityEngine.Time.frameCount})");
            }
            catch { }
        }

        // Logs this match's hit counts and resets them.
        public static void DumpAndReset()
        {
            try
            {
                if (_counts.Count == 0)
                {
                    Plugin.Log.LogInfo("[PERF] No perf patches fired this match (toggles off, or none triggered).");
                    return;
                }
                var sb = new System.Text.StringBuilder("[PERF] Per-match patch hits: ");
                foreach (var kv in _counts)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append("  ");
                Plugin.Log.LogInfo(sb.ToString());
                // Only the per-match counts are reset; the lifetime counts and the first-fire set
                // stay.
                _counts.Clear();
            }
            catch { }
        }

        // Copy of the hit counts since start.
        public static System.Collections.Generic.Dictionary<string, long> LifetimeSnapshot()
        {
            try { return new System.Collections.Generic.Dictionary<string, long>(_lifetime); }
            catch { return new System.Collections.Generic.Dictionary<string, long>(); }
        }
        private static readonly System.Collections.Generic.Dictionary<string, long> _counts
            = new System.Collections.Generic.Dictionary<string, long>();
        // Counts since start - never cleared by DumpAndReset, so a patch can be seen firing
        // without waiting for a match to end.
        private static readonly System.Collections.Generic.Dictionary<string, long> _lifetime
            = new System.Collections.Generic.Dictionary<string, long>();
        private static readonly System.Collections.Generic.HashSet<string> _firstFireLogged
            = new System.Collections.Generic.HashSet<string>();
    }

    // -----------------------------------------------------------------------
    // Patch 1 - PlayerManager.SetInputActive NRE tolerance.
    // During scene transitions a player's data, view or input actions may not
    // exist yet. This prefix replaces the original: it enables or disables input
    // only for local players whose parts are all present, and swallows what a
    // half-torn-down player list throws.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.SetInputActive))]
    internal class PlayerManagerSetInputActiveNullGuard
    {
        /// <summary>
        /// Always returns false, so the original method never runs, even when no perf toggle is on.
        /// This patch is not gated by PerfGate.
        /// </summary>
        private static bool Prefix(PlayerManager __instance, bool inputActive)
        {
            try
            {
                var list = __instance != null ? __instance.players : null;
                if (list == null) return false;
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    // A per-player try keeps one broken player from stopping input changes for the
                    // others.
                    try
                    {
                        if (p == null) continue;
                        var d = p.data;
                        if (d == null || d.view == null || d.playerActions == null) continue;
                        // Only players owned by this client have their input changed.
                        if (d.view.IsMine)
                            d.playerActions.Enabled = inputActive;
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[INPUTFIX] SetInputActive guard error: " + e.Message);
            }
            return false;
        }
    }

    // EscapeMenuHandler.ToggleEsc can throw when its menu is dismissed. The finalizer lets
    // the original run fully, then logs and swallows whatever it threw.
    [HarmonyPatch(typeof(EscapeMenuHandler), nameof(EscapeMenuHandler.ToggleEsc))]
    internal class EscapeMenuToggleEscFinalizer
    {
        /// <summary>
        /// Runs whether or not any perf toggle is on, and swallows every exception type.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
                Plugin.Log.LogWarning("[INPUTFIX] EscapeMenuHandler.ToggleEsc threw (swallowed): " + __exception.Message);
            return null; // swallow
        }
    }

    // -----------------------------------------------------------------------
    // Patch 2 - StunPlayer.Go guard.
    // Whether the original runs is decided by ProximityVictim.NullGuardAction
    // from whether the patch is enabled, the instance is still alive, and it
    // belongs to a player.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(StunPlayer), nameof(StunPlayer.Go))]
    internal class StunPlayerGoNullGuard
    {
        private static bool Prefix(StunPlayer __instance)
        {
            bool patchEnabled = PerfGate.Check(Plugin.PerfStunPlayerNullGuard);
            // Unity's overloaded equality counts a destroyed object as null, not just a C# null.
            bool unityAlive = __instance != null;
            // Non-short-circuit '&' evaluates both flags; '&&' then guards the
            // GetComponentInParent lookup.
            bool ok = patchEnabled & unityAlive && (__instance.GetComponentInParent<Player>() != null);
            var action = ProximityVictim.NullGuardAction(patchEnabled, unityAlive, ok);
            // A hit is counted only when the original is skipped.
            if (action == ProximityPrefixAction.SkipOriginal) PerfGate.Hit("StunPlayerGoNullGuard");
            return ProximityVictim.PrefixReturn(action);
        }
    }

    // -----------------------------------------------------------------------
    // Patch 3 - Out-of-bounds projectile cleanup.
    // Despawns synced bullets that have drifted off-screen, checked at most every
    // CHECK_INTERVAL seconds per bullet and only after two out-of-bounds checks
    // in a row. Only the local owner destroys (gated by ownPlayer.data.view.IsMine
    // so we don't destroy foreign-owned objects).
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(ProjectileHit), "Update")]
    internal class ProjectileHitOutOfBoundsCleanup
    {
        private const float CHECK_INTERVAL = 0.5f;
        private const float X_MIN = -0.25f;
        private const float X_MAX = 1.25f;
        private const float Y_MIN = -1.0f;
        /// <summary>
        /// Keyed by instance ID. Entries are dropped only when the streak ends, on despawn, or by
        /// the stale prune.
        /// </summary>
        private static readonly Dictionary<int, float> _lastChecked
            = new Dictionary<int, float>(64);
        private static readonly Dictionary<int, int> _oobStreak
            = new Dictionary<int, int>(64);
        private static void Prefix(ProjectileHit __instance)
        {
            if (!PerfGate.Check(Plugin.PerfDespawnOffscreenBullets)) return;
            if (__instance == null) return;
            int id;
            try { id = __instance.GetInstanceID(); } catch { return; }

            float now = Time.time;
            float last;
            // On the first sight of a bullet, last stays 0, so the streak gap check further down
            // treats it as a fresh start.
            if (_lastChecked.TryGetValue(id, out last) && now < last + CHECK_INTERVAL)
                return;
            _lastChecked[id] = now;

            // Prune entries not checked for 30s once the table grows large.
            if (_lastChecked.Count > 512)
            {
                var stale = new System.Collections.Generic.List<int>();
                foreach (var kv in _lastChecked)
                    if (now - kv.Value > 30f) stale.Add(kv.Key);
                foreach (int k in stale)
                {
                    _lastChecked.Remove(k);
                    _oobStreak.Remove(k);
                }
            }

            try
            {
                if (!IsOutOfBounds(__instance.transform))
                {
                    _oobStreak.Remove(id);
                    return;
                }

                int streak;
                _oobStreak.TryGetValue(id, out streak);
                // If the previous check was more than 1.5s ago, the old streak counts as stale and
                // the count restarts.
                if (now - last > CHECK_INTERVAL * 3f) streak = 0;
                streak++;
                _oobStreak[id] = streak;
                if (streak < 2) return;
                // The streak is cleared before the ownership check, so a bullet owned by another
                // player restarts its count instead of staying at 2.
                _oobStreak.Remove(id);

                if (__instance.ownPlayer == null
                    || __instance.ownPlayer.data == null
                    || __instance.ownPlayer.data.view == null)
                    return;
                if (!__instance.ownPlayer.data.view.IsMine) return;

                if (__instance.gameObject != null)
                {
                    // PhotonNetwork.Destroy is a networked destroy, which is why only the owner
                    // may call it.
                    Photon.Pun.PhotonNetwork.Destroy(__instance.gameObject);
                    PerfGate.Hit("DespawnOffscreenBullets");
                }
            }
            catch { }
        }

        // Bounds in screen fractions: a quarter screen beyond the left or right edge, or a
        // full screen below the bottom edge. There is no upper bound.
        private static bool IsOutOfBounds(Transform t)
        {
            try
            {
                // With no camera the bullet counts as in bounds, so nothing is destroyed.
                var cam = MainCam.instance?.transform?.GetComponent<Camera>();
                if (cam == null) return false;
                Vector3 vp = cam.WorldToScreenPoint(new Vector3(t.position.x, t.position.y, 0f));
                // Max(1, ...) avoids dividing by zero when the screen size is zero.
                float xFrac = vp.x / Mathf.Max(1f, Screen.width);
                float yFrac = vp.y / Mathf.Max(1f, Screen.height);
                return xFrac <= X_MIN || xFrac >= X_MAX || yFrac <= Y_MIN;
            }
            catch { return false; }
        }
    }

    // -----------------------------------------------------------------------
    // Patch 4 - Swallow RayHitBulletSound.DoHitEffect NRE.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(RayHitBulletSound), "DoHitEffect")]
    internal class RayHitBulletSoundDoHitEffectFinalizer
    {
        private static Exception Finalizer(Exception __exception)
        {
            // When the patch is off, the exception is returned unchanged, so Harmony rethrows it
            // as normal.
            if (!PerfGate.Check(Plugin.PerfSwallowHitSoundNREs)) return __exception;
            // Swallow only NRE and MissingReferenceException.
            // ArgumentException, InvalidOperationException, etc propagate - those would
            // signal real bugs we don't want to silently mask.
            if (__exception is NullReferenceException
                || __exception is UnityEngine.MissingReferenceException)
            {
                PerfGate.Hit("SwallowHitSoundNRE");
                return null;
            }
            return __exception;
        }
    }

    // -----------------------------------------------------------------------
    // Patch 5 - Swallow ScreenEdgeBounce.DoHit / Update NRE.
    // Gate: Plugin.PerfSwallowEdgeBounceNREs, counter: "SwallowEdgeBounceNRE".
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(ScreenEdgeBounce), "DoHit")]
    internal class ScreenEdgeBounceDoHitFinalizer
    {
        private static Exception Finalizer(ScreenEdgeBounce __instance, Exception __exception)
        {
            if (!PerfGate.Check(Plugin.PerfSwallowEdgeBounceNREs)) return __exception;
            return _PerfHelpers.SwallowNullRefs(__instance, __exception);
        }
    }

    [HarmonyPatch(typeof(ScreenEdgeBounce), "Update")]
    internal class ScreenEdgeBounceUpdateFinalizer
    {
        private static Exception Finalizer(ScreenEdgeBounce __instance, Exception __exception)
        {
            if (!PerfGate.Check(Plugin.PerfSwallowEdgeBounceNREs)) return __exception;
            return _PerfHelpers.SwallowNullRefs(__instance, __exception);
        }
    }

    // Static helper, no overloads. Called via _PerfHelpers.SwallowNullRefs(...).
    internal static class _PerfHelpers
    {
        /// <summary>
        /// Swallows only null and missing-reference exceptions and counts them; it destroys
        /// nothing, and mb is unused.
        /// </summary>
        internal static Exception SwallowNullRefs(MonoBehaviour mb, Exception ex)
        {
            if (ex is NullReferenceException
                || ex is UnityEngine.MissingReferenceException)
            {
                PerfGate.Hit("SwallowEdgeBounceNRE");
                return null;
            }
            return ex;
        }
    }

    // -----------------------------------------------------------------------
    // Patch 6 - DynamicParticles.PlayBulletHit cap.
    // A salvo of pellets can fire many PlayBulletHit calls in the same frame.
    // At most MAX_PER_FRAME calls run per frame; the rest are skipped.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(DynamicParticles), nameof(DynamicParticles.PlayBulletHit))]
    internal class DynamicParticlesPlayBulletHitCap
    {
        /// <summary>
        /// The frame counter resets on the first call of each new frame, so the 3rd and later calls
        /// in the same frame are skipped.
        /// </summary>
        private const int MAX_PER_FRAME = 2;
        private static int _lastFrame = -1;
        private static int _countThisFrame;

        private static bool Prefix()
        {
            if (!PerfGate.Check(Plugin.PerfBulletHitParticleCap)) return true;
            int frame = Time.frameCount;
            if (frame != _lastFrame) { _lastFrame = frame; _countThisFrame = 0; }
            if (_countThisFrame >= MAX_PER_FRAME)
            {
                PerfGate.Hit("BulletHitParticleCap");
                return false;
            }
            _countThisFrame++;
            return true;
        }
    }

    // ObjectPool clamp: while a match is running, the initial spawn count passed to the
    // first ObjectPool constructor taking (GameObject, int, ...) is clamped to 4. Outside a
    // match pools keep their vanilla size. The constructor itself always runs.
    [HarmonyPatch]
    internal class ObjectPoolInitClamp
    {
        /// <summary>
        /// Returning null leaves Harmony with no target for this patch.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            try
            {
                var ctors = typeof(ObjectPool).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var c in ctors)
                {
                    var ps = c.GetParameters();
                    // Takes the first matching constructor in reflection order; that order is not
                    // guaranteed if there are several.
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(GameObject)
                        && ps[1].ParameterType == typeof(int)) return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The parameter name must match the constructor's parameter name for Harmony to bind it by
        /// ref.
        /// </summary>
        private static void Prefix(ref int initSpawn)
        {
            if (!PerfGate.Check(Plugin.PerfClampObjectPoolInit)) return;
            // If the match state cannot be read, the size is left alone.
            try { if (!GameStateWatcher.IsInMatch) return; } catch { return; }
            // Only a larger count is lowered; values of 4 or less pass through unchanged.
            if (initSpawn > 4) { initSpawn = 4; PerfGate.Hit("ClampObjectPoolInit"); }
        }
    }

    // -----------------------------------------------------------------------
    // Patch 7 - skip MenuControllerHandler.Update while a match is active and
    // the escape menu is closed. Runs with first priority. A hit is counted only
    // when a skip streak starts, so the log stays short.
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(MenuControllerHandler), "Update")]
    [HarmonyPriority(Priority.First)]
    internal class MenuControllerHandlerUpdateBail
    {
        /// <summary>
        /// Whether the previous call skipped. A hit is counted only on the step from not skipping
        /// to skipping.
        /// </summary>
        private static bool _wasSkipping;

        private static bool Prefix()
        {
            // PerfGate gate FIRST so a disabled patch restores the vanilla body at once.
            if (!PerfGate.Check(Plugin.PerfSkipMenuUpdateInMatch))
            {
                _wasSkipping = false;
                return true;
            }
            try
            {
                bool inMatch = GameStateWatcher.IsInMatch;
                bool paused = false;
                // If the menu state cannot be read, it counts as not paused, so the skip still
                // applies.
                try { paused = EscapeMenuHandler.isEscMenu; } catch { }
                bool skip = inMatch && !paused;
                if (skip && !_wasSkipping) PerfGate.Hit("SkipMenuUpdateInMatch");
                _wasSkipping = skip;
                return !skip;
            }
            catch { _wasSkipping = false; return true; }
        }
    }
}
