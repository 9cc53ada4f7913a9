/*
 * Decides whether the local player's blocks come from their own input and reports activations and
 * successes to GameStateWatcher. The TryBlock prefix sets BlockChain.InTryBlock and records
 * whether the block was ready, and the finalizer clears the flag. The RPCA_DoBlock prefix reads
 * the flag and the stored times to classify each trigger and stamps the user window. The DoBlock
 * postfix then asks AbsorbIsUserChain whether that window is recent. A Default trigger counts as
 * the user's only if RPCA_DoBlock runs inside TryBlock.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompetitiveRounds
{
    // Tracks whether a block chain was started by the local user.
    internal static class BlockChain
    {
        /// <summary>
        /// True only between the TryBlock prefix and its finalizer.
        /// </summary>
        internal static bool InTryBlock;
        /// <summary>
        /// The -999 start places both windows far in the past, so at Time.time 0 the gap is 999 and
        /// no window checks pass.
        /// </summary>
        internal static float LastUserWindowTime = -999f;
        internal static float LastUserDefaultTime = -999f;

        internal static void Reset()
        {
            InTryBlock = false;
            LastUserWindowTime = LastUserDefaultTime = -999f;
        }

        internal static bool AbsorbIsUserChain()
        {
            // For example, with a window stamped at 10.0, a query at 10.5 gives 0.5 and returns
            // true; a query at 11.0 returns false.
            return Time.time - LastUserWindowTime <= 0.8f;
        }
    }

    // Classifies each local RPCA_DoBlock as user-started or not, by trigger type and timing.
    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal class BlockRpcaDoBlockChainClassifierPatch
    {
        private static void Prefix(Block __instance, bool firstBlock, BlockTrigger.BlockTriggerType triggerType, bool onlyBlockEffects)
        {
            try
            {
                PhotonView view = __instance != null ? __instance.GetComponentInParent<PhotonView>() : null;
                // Only blocks on the locally owned view are classified; RPCs for remote players
                // are ignored.
                if (view == null || !view.IsMine) return;
                // Effect-only calls neither get classified nor stamp a window.
                if (onlyBlockEffects) return;
                bool userChain;
                switch (triggerType)
                {
                    case BlockTrigger.BlockTriggerType.Default:
                        // Only the first Default block inside TryBlock counts, and only that case
                        // stamps LastUserDefaultTime.
                        userChain = firstBlock && BlockChain.InTryBlock;
                        if (userChain) BlockChain.LastUserDefaultTime = Time.time;
                        break;
                    case BlockTrigger.BlockTriggerType.Echo:
                        // Echo counts if a user Default fired within 1.5 s; ShieldCharge counts if
                        // any user window opened within 3 s.
                        userChain = Time.time - BlockChain.LastUserDefaultTime <= 1.5f;
                        break;
                    case BlockTrigger.BlockTriggerType.ShieldCharge:
                        userChain = Time.time - BlockChain.LastUserWindowTime <= 3f;
                        break;
                    default:
                        userChain = false;
                        break;
                }
                // Any user-classified trigger refreshes the window, so chained Echo or
                // ShieldCharge triggers keep extending it.
                if (userChain) BlockChain.LastUserWindowTime = Time.time;
                if (GameStateWatcher.IsTracking && Plugin.ShowBlockDebug != null && Plugin.ShowBlockDebug.Value)
                {
                    Plugin.Log.LogInfo(string.Format("[BLOCK-DBG] WINDOW type={0} first={1} user={2}", triggerType, firstBlock, userChain));
                }
            }
            catch { }
        }
    }

    // Counts local block activations; the prefix notes whether the block was ready.
    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal class BlockTryBlockCounterPatch
    {
        private static float _lastDiagLogTime;

        private static void Prefix(Block __instance, out bool __state)
        {
            __state = false;
            try
            {
                // The block is ready when counter is at least Cooldown(); if reading either
                // throws, it is treated as ready.
                __state = !(__instance.counter < __instance.Cooldown());
            }
            catch
            {
                __state = true;
            }
            BlockChain.InTryBlock = true;
        }

        /// <summary>
        /// This runs even if TryBlock throws, so the flag never stays set. The exception is
        /// returned unchanged so Harmony rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            BlockChain.InTryBlock = false;
            return __exception;
        }

        private static void Postfix(Block __instance, bool __state, bool __runOriginal)
        {
            if (NativeUI.IsOpen) return;
            // __runOriginal is false when a prefix skipped TryBlock; nothing is counted then.
            if (!__runOriginal) return;
            try
            {
                PhotonView view = __instance != null ? __instance.GetComponentInParent<PhotonView>() : null;
                if (view == null || !view.IsMine) return;
                try
                {
                    if (Plugin.ShowBlockDebug != null && Plugin.ShowBlockDebug.Value && CompetitiveRoomDetect.IsCompetitiveRoom() && !DiagThrottled())
                    {
                        Player player = __instance.GetComponentInParent<Player>();
                        int team = -1;
                        int playerId = -1;
                        try { team = player != null ? player.TeamID : -1; } catch { }
                        try { playerId = player != null ? player.PlayerID : -1; } catch { }
                        int actor = -1;
                        bool isMaster = false;
                        try { actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1; } catch { }
                        try { isMaster = PhotonNetwork.IsMasterClient; } catch { }
                        Plugin.Log.LogInfo(string.Format("[BLOCK-TEAM] tryBlock ready={0} team={1} playerID={2} actor={3} isMaster={4}",
                            __state, team, playerId, actor, isMaster));
                    }
                }
                catch { }
                // The diagnostic line is logged whether or not the block was ready, but only ready
                // presses count as activations.
                if (!__state) return;
                GameStateWatcher.OnLocalBlockActivated();
            }
            catch { }
        }

        private static bool DiagThrottled()
        {
            float now = Time.unscaledTime;
            // This allows at most one line per 0.5 s of unscaled time, so a time-scale change does
            // not affect it.
            if (now - _lastDiagLogTime < 0.5f) return true;
            _lastDiagLogTime = now;
            return false;
        }
    }

    // Counts successful local blocks on the DoBlock overload with the most parameters.
    [HarmonyPatch]
    internal class BlockDoBlockCounterPatch
    {
        private static bool _firstEntryLogged;

        private static MethodBase TargetMethod()
        {
            // The DoBlock overload with the most parameters is chosen; on a tie, the first one
            // found is kept.
            MethodInfo best = null;
            int bestCount = -1;
            foreach (MethodInfo m in typeof(Block).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "DoBlock") continue;
                int count = m.GetParameters().Length;
                if (count > bestCount)
                {
                    bestCount = count;
                    best = m;
                }
            }
            return best;
        }

        private static void Postfix(Block __instance)
        {
            if (!_firstEntryLogged)
            {
                _firstEntryLogged = true;
                Plugin.Log.LogInfo("[BLOCK] DoBlock Postfix first invocation (patch attached)");
            }
            try
            {
                PhotonView view = __instance != null ? __instance.GetComponentInParent<PhotonView>() : null;
                if (view == null || !view.IsMine) return;
                // The success is flagged as user-started only when a user window opened within the
                // last 0.8 s.
                GameStateWatcher.OnLocalBlockSuccessful(BlockChain.AbsorbIsUserChain());
            }
            catch { }
        }
    }
}
