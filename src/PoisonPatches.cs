/*
 * Harmony hooks that report to PoisonSync the moments it tracks: a revive, a Phoenix death, a
 * plain death, the span of a projectile hit, and the RPC currently executing. Each hook body goes
 * through HookGuard.Run. Each class's Cleanup sets its own live flag only when its patching
 * finished without an exception. The RPC hook keeps the executing call's view id and timestamp in
 * a static frame, which TryFor reads while that call runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(HealthHandler), "Revive")]
    internal static class PoisonReviveFencePatch
    {
        [HarmonyPostfix]
        internal static void Postfix(HealthHandler __instance)
        {
            // -2 means the lookup did not finish, and -1 means there is no PhotonView. Only an id
            // of 0 or more reaches the three calls below, which run in this order.
            int id = -2;
            HookGuard.Run(() =>
            {
                PhotonView view = __instance != null ? __instance.GetComponent<PhotonView>() : null;
                id = view != null ? view.ViewID : -1;
            });
            HookGuard.Run(() => { if (id == -2) PoisonSync.FenceNotRecorded("revive fence not recorded: view lookup fault"); });
            if (id < 0) return;
            HookGuard.Run(() => PoisonSync.FlushOpenV3(id));
            HookGuard.Run(() => PoisonSync.OnLocalRevive(id));
            HookGuard.Run(() => PoisonSync.ResetForView(id));
        }

        /// <summary>
        /// When Revive throws, the postfix above does not run, so the missed fence is reported here
        /// instead.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Threw(HealthHandler __instance, Exception __exception)
        {
            HookGuard.Run(() => { if (__exception != null) PoisonSync.FenceNotRecorded("revive threw", __instance); });
            return __exception;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.ReviveFenceLive = true;
            return exception;
        }
    }

    [HarmonyPatch]
    internal static class PoisonRpcStampPatch
    {
        private static Frame _cur;

        /// <summary>
        /// Answers true only for the view of the RPC now executing. ts is copied from the frame
        /// even on a false result, and is 0 when there is no frame.
        /// </summary>
        internal static bool TryFor(int viewId, out int ts)
        {
            ts = _cur.Ts;
            return _cur.Has && _cur.View == viewId;
        }

        /// <summary>
        /// Throwing here makes patching of this class fail, so Cleanup leaves RpcStampLive unset.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo method = AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc",
                new Type[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Photon.Realtime.Player) });
            if (method == null)
            {
                throw new Exception("PhotonNetwork.ExecuteRpc(Hashtable, Player) not found - poison v3 has no boundary stamp");
            }
            return method;
        }

        /// <summary>
        /// Saves the outer frame in __state and installs a new one, so a nested ExecuteRpc sees its
        /// own values. A frame is marked Has only when keys (byte)0 and (byte)2 both hold ints.
        /// Otherwise the empty frame hides the outer one for the duration of the call.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ExitGames.Client.Photon.Hashtable __0, out Frame __state)
        {
            __state = _cur;
            Frame frame = default(Frame);
            try
            {
                object view, ts;
                if (__0 != null
                    && ((Dictionary<object, object>)__0).TryGetValue((byte)0, out view) && view is int
                    && ((Dictionary<object, object>)__0).TryGetValue((byte)2, out ts) && ts is int)
                {
                    frame.Has = true;
                    frame.View = (int)view;
                    frame.Ts = (int)ts;
                }
            }
            catch { }
            _cur = frame;
        }

        /// <summary>
        /// Runs even when ExecuteRpc throws, so _cur never keeps a finished call's frame.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Frame __state, Exception __exception)
        {
            _cur = __state;
            return __exception;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.RpcStampLive = true;
            return exception;
        }

        private struct Frame
        {
            internal bool Has;
            internal int View;
            internal int Ts;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class PoisonPhoenixBoundaryPatch
    {
        /// <summary>
        /// Notes the Phoenix boundary first, then calls FlushOpenV3 for the dying player's view.
        /// </summary>
        [HarmonyPostfix]
        internal static void Postfix(HealthHandler __instance)
        {
            HookGuard.Run(() => PoisonSync.NotePhoenixBoundary(__instance));
            HookGuard.Run(() =>
            {
                PhotonView view = __instance != null ? __instance.GetComponent<PhotonView>() : null;
                if (view != null) PoisonSync.FlushOpenV3(view.ViewID);
            });
        }

        [HarmonyFinalizer]
        private static Exception Threw(HealthHandler __instance, Exception __exception)
        {
            HookGuard.Run(() => { if (__exception != null) PoisonSync.FenceNotRecorded("Phoenix threw", __instance); });
            return __exception;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.PhoenixBoundaryLive = true;
            return exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class PoisonDeathFlushPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(HealthHandler __instance)
        {
            HookGuard.Run(() =>
            {
                PhotonView view = __instance != null ? __instance.GetComponent<PhotonView>() : null;
                if (view != null) PoisonSync.FlushOpenV3(view.ViewID);
            });
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.DeathFlushLive = true;
            return exception;
        }
    }

    /// <summary>
    /// HitEnter and HitExit bracket ProjectileHit.Hit. The exit sits in a finalizer, so it runs
    /// even when Hit throws.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    internal static class PoisonHitBracketPatch
    {
        [HarmonyPrefix]
        internal static void Prefix(ProjectileHit __instance)
        {
            HookGuard.Run(() => PoisonSync.HitEnter(__instance));
        }

        [HarmonyFinalizer]
        internal static Exception Finalizer(ProjectileHit __instance, Exception __exception)
        {
            HookGuard.Run(() => PoisonSync.HitExit(__instance));
            return __exception;
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            if (original != null) return exception;
            if (exception == null) PoisonSync.HitBracketLive = true;
            return exception;
        }
    }
}
