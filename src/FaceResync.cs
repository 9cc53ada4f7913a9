using System;
using System.Collections;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace CompetitiveRounds
{
    // After a rejoin in a team/OVT room, re-send the local face directly via
    // RPC_SetFace to every peer once the rejoin has settled. Gated to
    // non-spectators and to team/OVT rooms only. Repeated scheduling pushes the
    // due time back; only one resync runs at a time.
    internal static class FaceResync
    {
        /// <summary>
        /// Quiet period after the last Schedule call before the face is re-sent, measured in real
        /// time so a paused or scaled game clock doesn't stretch it.
        /// </summary>
        private const float SettleSeconds = 2.5f;
        private static bool pending;
        private static float dueAt;

        // Is the current room one where rejoin bookkeeping / face backstops run?
        // Matches by room-name prefix or by the cr_ff room property.
        internal static bool InTeamOrOvtRoom()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
                var rn = PhotonNetwork.CurrentRoom.Name ?? "";
                if (rn.StartsWith("team_") || rn.StartsWith("ovt_")) return true;
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                return props != null && props.ContainsKey("cr_ff");
            }
            catch { return false; }
        }

        internal static void Schedule(string reason)
        {
            try
            {
                if (RoomActors.LocalIsSpectator) return;
                if (!InTeamOrOvtRoom()) return;
                if (Plugin.Instance == null) return;
                // The due time moves back on every call, even while a run is pending, so a burst
                // of rejoin events leads to one send 2.5 s after the last one.
                dueAt = Time.realtimeSinceStartup + SettleSeconds;
                // Only one coroutine is ever started; later calls just move dueAt.
                if (pending) return;
                pending = true;
                VanillaFixSupport.DiagLimited("face-resync-sched", "face resync scheduled (" + reason + ")", 20);
                Plugin.Instance.StartCoroutine(Run());
            }
            catch { }
        }

        private static IEnumerator Run()
        {
            while (Time.realtimeSinceStartup < dueAt) yield return null;
            // Cleared before the checks so a later Schedule can start a new run even when this one
            // exits early.
            pending = false;
            // The room can change during the wait, so the spectator and room checks run again.
            if (RoomActors.LocalIsSpectator) yield break;
            if (!InTeamOrOvtRoom()) yield break;
            TrySendLocalFace("FACE-RESYNC");
        }

        // Send this client's face via RPC_SetFace to every peer.
        // Returns false when there is nothing to send yet (no local fighter, or
        // all-zero default face).
        internal static bool TrySendLocalFace(string tag)
        {
            try
            {
                if (!PhotonNetwork.InRoom) return false;
                if (RoomActors.LocalIsSpectator) return false;
                Player me = null;
                var pl = PlayerManager.instance?.players;
                if (pl != null)
                    foreach (var p in pl)
                        if (p != null && p.gameObject != null && p.data != null && p.data.view != null && p.data.view.IsMine)
                        { me = p; break; }
                if (me == null) return false;
                // Only the first slot is read; no bounds or null check here, so an empty pool ends
                // in the catch and returns false.
                var pf = CharacterCreatorHandler.instance.selectedPlayerFaces[0];
                // With no local cosmetic pick the game yields an all-zero default
                // face; sending that to peers changes nothing, so skip it.
                if (pf.eyeID == 0 && pf.mouthID == 0 && pf.detailID == 0 && pf.detail2ID == 0)
                {
                    VanillaFixSupport.DiagLimited("face-resync-zero", "[" + tag + "] face resync skipped — all-zero default face", 5);
                    return false;
                }
                // RpcTarget.Others: the local client already shows its own face.
                me.data.view.RPC("RPCA_SetFace", RpcTarget.Others,
                    new object[] { pf.eyeID, pf.eyeOffset, pf.mouthID, pf.mouthOffset, pf.detailID, pf.detailOffset, pf.detail2ID, pf.detail2Offset });
                Plugin.Log.LogInfo("[" + tag + "] face resync sent (#226)");
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[" + tag + "] face resync: " + ex.Message); return false; }
        }
    }
}
