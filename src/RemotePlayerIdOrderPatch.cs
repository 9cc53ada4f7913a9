/*
 * Holds back Player.Start for a remote fighter whose owner has not yet published the
 * Player.VAR_PLAYERID and VAR_TEAMID custom properties. The prefix lets offline, out-of-room,
 * local, ownerless and already-ready cases run. Otherwise it starts StartWhenIdsLand on
 * Plugin.Instance and skips the original. The coroutine checks each frame until the properties
 * arrive or MaxWaitSeconds of unscaled time pass, and in rooms of at most two fighters it derives
 * ids from the master-client rule. It then calls player.Start again, and the released set carries
 * the view id across that re-entry so the prefix lets the second call through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    // A remote player's body can reach `Player.Start` before its owner has
    // published the player and team id properties. Defer `Player.Start` until
    // they land, for a bounded time.
    [HarmonyPatch(typeof(Player), "Start")]
    internal static class RemotePlayerIdOrderPatch
    {
        private const float MaxWaitSeconds = 5f;

        /// <summary>
        /// These are view ids whose next Start call comes from the coroutine; the prefix removes
        /// each one when it sees it, so each marker is used once.
        /// </summary>
        private static readonly HashSet<int> released = new HashSet<int>();

        private static bool Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
                    return true;

                PhotonView view = __instance.data != null ? __instance.data.view : null;
                // A body owned by this client is never deferred.
                if (view == null || view.IsMine) return true; // local fighter

                int viewId = view.ViewID;
                if (released.Remove(viewId)) return true; // our own requeued call
                Photon.Realtime.Player owner = view.Owner;
                if (owner == null || HasIds(owner)) return true; // nothing to wait for

                // The coroutine needs a MonoBehaviour host; without the plugin instance the
                // original runs unchanged.
                MonoBehaviour instance = Plugin.Instance;
                if (instance == null) return true;

                VanillaFixSupport.DiagLimited(
                    "RemotePlayerIdOrder-deferred",
                    "remote player body arrived before its p_id/t_id (actor " + owner.ActorNumber +
                    ") — deferring Player.Start until they land (bug 329)",
                    20);
                // ownerWasMaster is captured at deferral time and only used if the wait times out.
                instance.StartCoroutine(StartWhenIdsLand(__instance, view, viewId, owner.IsMasterClient));
                return false;
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("RemotePlayerIdOrder", ex);
                return true;
            }
        }

        private static bool HasIds(Photon.Realtime.Player owner)
        {
            ExitGames.Client.Photon.Hashtable props = owner.CustomProperties;
            return props != null && props.ContainsKey(Player.VAR_PLAYERID) && props.ContainsKey(Player.VAR_TEAMID);
        }

        // Resume by calling the vanilla method again rather than copying its body.
        private static IEnumerator StartWhenIdsLand(
            Player player, PhotonView view, int id, bool ownerWasMaster)
        {
            float started = Time.unscaledTime;
            int frames = 0;
            while (true)
            {
                // Yielding first means the first check happens on the frame after the deferral.
                yield return null;
                frames++;
                // If the body is destroyed, the view is gone or the room is left, the coroutine
                // stops and never calls Start.
                if (player == null || view == null || !PhotonNetwork.InRoom) yield break;
                Photon.Realtime.Player owner = view.Owner;
                if (owner == null) yield break;
                if (HasIds(owner))
                {
                    VanillaFixSupport.DiagLimited(
                        "RemotePlayerIdOrder-landed",
                        "p_id/t_id landed after " + frames + " frame(s) for actor " + owner.ActorNumber +
                        " — running Player.Start now",
                        20);
                    break;
                }
                // The clock is unscaled time measured from when the coroutine started. The timeout
                // branch always breaks out to run Start, with or without derived ids.
                if (Time.unscaledTime - started >= MaxWaitSeconds)
                {
                    // Prefer the current fighter count; fall back to the room's
                    // player count.
                    int alive = 0;
                    try { alive = RoomActors.ActiveFighterCount(); } catch { }
                    if (alive <= 0)
                    {
                        try
                        {
                            alive = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
                        }
                        catch
                        {
                        }
                    }
                    // An unreadable count of 0 also lands in the two-fighter branch. Example:
                    // alive=2 is derived, while alive=3 runs Start unchanged.
                    bool twoFighterRoom = alive <= 2;
                    if (twoFighterRoom)
                    {
                        // With two fighters, the master client's fighter takes
                        // slot 0 and the other slot 1.
                        int derived = ownerWasMaster ? 0 : 1;
                        // Both ids are set to the same value, so each of the two fighters gets its
                        // own slot and its own team.
                        player.m_playerID = derived;
                        player.m_teamID = derived;
                        Plugin.Log?.LogWarning(
                            "[VANILLA-FIX] RemotePlayerIdOrder: actor " + owner.ActorNumber +
                            " never published p_id/t_id in " + MaxWaitSeconds + "s — deriving slot " +
                            derived + " from the master rule and running Player.Start (bug 329)");
                    }
                    else
                    {
                        // With three or more fighters the master rule cannot
                        // derive the slot; run Player.Start unchanged.
                        Plugin.Log?.LogWarning(
                            "[VANILLA-FIX] RemotePlayerIdOrder: actor " + owner.ActorNumber +
                            " never published p_id/t_id in " + MaxWaitSeconds + "s with " +
                            alive + " fighters present — running Player.Start as vanilla would");
                    }
                    break;
                }
            }
            if (player == null) yield break;
            // The marker is added before the call so the prefix sees it and lets this Start run
            // the original.
            released.Add(id);
            try
            {
                player.Start();
            }
            catch (Exception ex)
            {
                // Removing the marker on failure keeps an unconsumed id from waving through a
                // later Start call for this view.
                released.Remove(id);
                VanillaFixSupport.LogError("RemotePlayerIdOrder", ex);
            }
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            // Per-method cleanup calls return the exception unchanged; the class-level call, with
            // original null, delegates to VanillaFixSupport.Cleanup.
            return original != null ? exception : VanillaFixSupport.Cleanup("RemotePlayerIdOrder", exception);
        }
    }
}
