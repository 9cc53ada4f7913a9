/*
 * Harmony hooks pass Photon RPC sends on the matched overload to SeatEvidence and CombatEvidence,
 * and run SeatEvidence.UnkeyedReset after each Block.DoBlock or Block.TryBlockMe call. Each hook
 * swallows its own errors.
 */
namespace CompetitiveRounds
{
    using HarmonyLib;
    using System;
    using System.Reflection;
    using Photon.Pun;
    using Photon.Realtime;

    [HarmonyPatch]
    internal static class SeatEvidence_RpcSendPatch
    {
        private static MethodBase TargetMethod()
        {
            MethodInfo m = AccessTools.Method(typeof(PhotonNetwork), "RPC",
                new[] { typeof(PhotonView), typeof(string), typeof(RpcTarget), typeof(Player), typeof(bool), typeof(object[]) }, null);
            // Throwing stops this patch from being applied when the overload is absent.
            return m != null ? m : throw new Exception(
                "PhotonNetwork.RPC(PhotonView, string, RpcTarget, Player, bool, object[]) not found - no block send stamp");
        }

        /// <summary>
        /// __0 to __2 bind by position to the view, method name and target.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PhotonView __0, string __1, RpcTarget __2)
        {
            try { SeatEvidence.BlockSent(__0, __1, __2); }
            catch { }
            // Separate try blocks keep a SeatEvidence failure from skipping CombatEvidence.
            try { CombatEvidence.RpcSent(__0, __1, __2); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Block), "DoBlock")]
    internal static class SeatEvidence_DoBlockPatch
    {
        /// <summary>
        /// A finalizer runs even when DoBlock throws, so the reset happens on both paths.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Block __instance, Exception __exception)
        {
            try { SeatEvidence.UnkeyedReset(__instance); }
            catch { }
            // Returning the original exception leaves the caller's outcome unchanged.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Block), "TryBlockMe")]
    internal static class SeatEvidence_TryBlockMePatch
    {
        [HarmonyFinalizer]
        private static Exception Finalizer(Block __instance, Exception __exception)
        {
            try { SeatEvidence.UnkeyedReset(__instance); }
            catch { }
            return __exception;
        }
    }
}
