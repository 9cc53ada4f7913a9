/*
 * Harmony patches that only write log lines and join-timeline steps around network restarts, room
 * leaving, player start-up, and the ArmsRace game mode's join and start handlers. Every patch here
 * returns void, so none of them change arguments or skip the patched method. Each wraps its
 * logging in a try. The restart and leave-room logs always run, while the player and game-mode
 * logs run only when Diag2v2 reports that it is active.
 */
using HarmonyLib;
using System;

namespace CompetitiveRounds
{
    // [NCH-DIAG] Logs each NetworkRestart with the caller's stack so the log
    // shows which site requested each reconnect.
    [HarmonyPatch(typeof(NetworkConnectionHandler), "NetworkRestart")]
    internal class NetworkConnectionHandler_NetworkRestart_Diag_Patch
    {
        /// <summary>
        /// The prefix runs before NetworkRestart itself, so m_restarting reflects a restart already
        /// under way, not the one being entered now.
        /// </summary>
        static void Prefix()
        {
            try
            {
                // Skip when a restart is already in progress.
                var nch = NetworkConnectionHandler.instance;
                if (nch != null && nch.m_restarting) return;

                string stack = Diag2v2.ShortStack();
                Plugin.Log.LogWarning("[NCH-DIAG] NetworkRestart() entered " + Diag2v2.DescribeRoom()
                    + " stack=" + stack);
                // The timeline step keeps only the text before the first " <- " separator, or the
                // whole stack when there is no separator.
                int arrow = stack.IndexOf(" <- ", StringComparison.Ordinal);
                JoinTimeline.Step("restart", "caller=" + (arrow >= 0 ? stack.Substring(0, arrow) : stack));
            }
            catch { }
        }
    }

    // [NCH-DIAG] Logs every PhotonNetwork.LeaveRoom call with the room state
    // and stack.
    [HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "LeaveRoom", new Type[] { typeof(bool) })]
    internal class PhotonNetwork_LeaveRoom_Diag_Patch
    {
        // Bound only to the LeaveRoom(bool) overload, selected by the Type array on the attribute.
        static void Prefix(bool becomeInactive)
        {
            try
            {
                Plugin.Log.LogWarning("[NCH-DIAG] PhotonNetwork.LeaveRoom(becomeInactive=" + becomeInactive
                    + ") " + Diag2v2.DescribeRoom() + " stack=" + Diag2v2.ShortStack());
            }
            catch { }
        }
    }

    // Player.Start postfix: logs which Player instances get Start() called and
    // whether each one is the local fighter or a remote one.
    [HarmonyPatch(typeof(Player), "Start")]
    internal class Player_Start_Diag_Patch
    {
        static void Postfix(Player __instance)
        {
            if (!Diag2v2.IsActive()) return;
            try
            {
                bool isMine = false;
                // Each read is guarded separately, so a failed lookup leaves isMine false or the
                // actor at -1 while the line is still logged.
                try { isMine = __instance.data?.view?.IsMine == true; } catch { }
                int ownerActor = -1;
                try { ownerActor = __instance.data?.view?.OwnerActorNr ?? -1; } catch { }
                Plugin.Log.LogInfo($"[2v2-DIAG] Player.Start: pid={__instance.PlayerID} team={__instance.TeamID} isLocal={isMine} actor={ownerActor}");
            }
            catch (Exception ex)
            { Plugin.Log.LogWarning("[2v2-DIAG] Player.Start log error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "PlayerJoined")]
    internal class GMArmsRace_PlayerJoined_Diag_Patch
    {
        static void Prefix(GM_ArmsRace __instance, Player player)
        {
            if (!Diag2v2.IsActive()) return;
            try
            {
                // counted skips null entries while listSize includes them, so any difference
                // between the two shows null slots in the players list; both are taken before
                // PlayerJoined runs.
                int counted = 0;
                int listSize = 0;
                if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                {
                    listSize = PlayerManager.instance.players.Count;
                    foreach (var p in PlayerManager.instance.players)
                    {
                        if (p == null) continue;
                        counted++;
                    }
                }
                int needed = __instance.playersNeededToStart;
                Plugin.Log.LogInfo($"[2v2-DIAG] GM_ArmsRace.PlayerJoined fired: counted={counted} listSize={listSize} playersNeededToStart={needed}");
            }
            catch (Exception ex)
            { Plugin.Log.LogWarning("[2v2-DIAG] GM_ArmsRace.PlayerJoined log error: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
    internal class GMArmsRace_StartGame_Diag_Patch
    {
        static void Prefix()
        {
            if (!Diag2v2.IsActive()) return;
            try
            {
                Plugin.Log.LogInfo("[2v2-DIAG] GM_ArmsRace.StartGame() fired " + Diag2v2.DescribeRoom());
            }
            catch { }
        }
    }
}
