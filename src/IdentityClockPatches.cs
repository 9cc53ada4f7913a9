/*
 * Hooks Photon and game methods with Harmony and hands each hook to IdentityClockEvidence. RPC
 * execution is bracketed by an EnterRpc/ExitRpc pair that shares a state value, map loads and
 * player moves are reported as they start, and movement deserialization is reported only when it
 * added a package. Every hook swallows its own exceptions, so a failure in the evidence code never
 * reaches the patched method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;

namespace CompetitiveRounds;

[HarmonyPatch]
internal static class IdentityClock_ExecuteRpcPatch
{
    /// <summary>
    /// The method is found by name and exact parameter types; throwing when that overload is absent
    /// makes patching this class fail instead of patching nothing.
    /// </summary>
    static MethodBase TargetMethod()
    {
        MethodInfo method = AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc",
            new Type[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Photon.Realtime.Player) });
        if (method == null)
            throw new Exception("PhotonNetwork.ExecuteRpc(Hashtable, Player) not found");
        return method;
    }

    [HarmonyPrefix]
    static void Prefix(ExitGames.Client.Photon.Hashtable __0, Photon.Realtime.Player __1, out int __state)
    {
        // Preset so the finalizer still gets -1 if EnterRpc throws; the finalizer runs whether or
        // not ExecuteRpc throws, so each prefix is matched by one ExitRpc.
        __state = -1;
        try { __state = IdentityClockEvidence.EnterRpc(__0, __1); } catch { }
    }

    [HarmonyFinalizer]
    static Exception Finalizer(int __state, Exception __exception)
    {
        try { IdentityClockEvidence.ExitRpc(__state); } catch { }
        // Returning the captured exception unchanged leaves ExecuteRpc's own outcome as it was.
        return __exception;
    }
}

[HarmonyPatch(typeof(MapManager), "RPCA_CallInNewMapAndMovePlayers")]
internal static class IdentityClock_PointStartPatch
{
    [HarmonyPrefix]
    static void Prefix()
    {
        // Every new map load starts one watcher window. Measurement only.
        try { IdentityClockEvidence.PointStart(); } catch { }
    }
}

[HarmonyPatch(typeof(PlayerManager), "MovePlayers")]
internal static class IdentityClock_MovePlayersPatch
{
    [HarmonyPrefix]
    static void Prefix(global::SpawnPoint[] __0)
    {
        try { IdentityClockEvidence.MovePlayers(__0); } catch { }
    }
}

[HarmonyPatch(typeof(SyncPlayerMovement), "OnPhotonSerializeView")]
internal static class IdentityClock_MovementPatch
{
    [HarmonyPrefix]
    static void Prefix(SyncPlayerMovement __instance, PhotonStream __0, out int __state)
    {
        __state = -1;
        try
        {
            // Only incoming streams are measured; -1 tells the postfix to skip writes and failed
            // reads.
            if (__0 == null || !__0.IsReading) return;
            List<PlayerSyncPackage> packages = __instance.syncPackages;
            __state = packages != null ? packages.Count : -1;
        }
        catch { __state = -1; }
    }

    [HarmonyPostfix]
    static void Postfix(SyncPlayerMovement __instance, PhotonMessageInfo __1, int __state)
    {
        if (__state < 0) return;
        try
        {
            List<PlayerSyncPackage> packages = __instance.syncPackages;
            // A report is made only when deserialization grew syncPackages past the count saved in
            // the prefix, e.g. 3 before and 4 after.
            if (packages == null || packages.Count <= __state) return;
            IdentityClockEvidence.Package(__instance, __1.SentServerTimestamp);
        }
        catch { }
    }
}
