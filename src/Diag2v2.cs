using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Which multi-seat mode the current room plays, read from the name the queue gave it:
    // team_ is 2v2, ovt_ is one against two, ffa_ is free-for-all.
    internal static class Diag2v2
    {
        private static bool RoomStarts(string prefix)
        {
            return PhotonNetwork.InRoom && (PhotonNetwork.CurrentRoom.Name ?? "").StartsWith(prefix, StringComparison.Ordinal);
        }

        internal static bool IsActive()
        {
            return RoomStarts("team_") || IsOvt() || IsFfa();
        }

        internal static bool IsOvt()
        {
            return RoomStarts("ovt_");
        }

        internal static bool IsFfa()
        {
            return RoomStarts("ffa_");
        }

        // Fighters a game of the mode starts with; an FFA game starts with whoever is seated.
        internal static int PlayersNeeded()
        {
            if (IsFfa()) return RoomActors.ActiveFighterCount();
            return IsOvt() ? 3 : 4;
        }

        // 2v2 seats pair up, 0 and 1 against 2 and 3; one against two puts seat 0 alone.
        internal static int SlotToTeam(int slot)
        {
            if (slot < 0) return -1;
            if (IsOvt()) return slot == 0 ? 0 : 1;
            return slot / 2;
        }

        // The seat the queue gave this client in a multi-seat room: the 2v2, one-against-two or
        // FFA slot, whichever is pending; -1 when none is.
        internal static int PendingSlot()
        {
            if (Plugin.Pending2v2Slot >= 0) return Plugin.Pending2v2Slot;
            if (Plugin.PendingOvtSlot >= 0) return Plugin.PendingOvtSlot;
            return Plugin.PendingFfaSlot >= 0 ? Plugin.PendingFfaSlot : -1;
        }

        // The room as a log line reads it: name, players, master and this client's actor and slot.
        internal static string DescribeRoom()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                return "room=none state=" + PhotonNetwork.NetworkClientState + " slot=" + PendingSlot();
            var room = PhotonNetwork.CurrentRoom;
            return "room='" + room.Name + "' players=" + room.PlayerCount
                + " master=" + room.MasterClientId
                + " local=" + (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1)
                + " slot=" + PendingSlot();
        }

        // Who called: the managed callers, innermost first, joined by " <- ". The diagnostics'
        // own frames (this method, the Harmony patch and the patched method's wrapper) are left
        // out, so the first entry is the code that asked for the logged call.
        internal static string ShortStack()
        {
            var sb = new StringBuilder();
            int kept = 0;
            bool ownWrapperSkipped = false;
            foreach (StackFrame frame in new StackTrace(1, false).GetFrames() ?? new StackFrame[0])
            {
                MethodBase m = frame.GetMethod();
                if (m == null) continue;
                Type t = m.DeclaringType;
                if (t == typeof(Diag2v2) || (t != null && t.IsDefined(typeof(HarmonyLib.HarmonyPatch), false))) continue;
                string name = t != null ? t.Name + "." + m.Name : m.Name;
                // Harmony's wrapper of a patched method is typeless and named
                // Namespace.Type.Method_PatchN: the logged method's own wrapper, the first, is no
                // caller; a later one stands for its method.
                if (t == null)
                {
                    int wrap = name.LastIndexOf("_Patch", StringComparison.Ordinal);
                    if (wrap <= 0) continue;
                    if (kept == 0 && !ownWrapperSkipped) { ownWrapperSkipped = true; continue; }
                    name = name.Substring(0, wrap);
                    int last = name.LastIndexOf('.');
                    int prev = last > 0 ? name.LastIndexOf('.', last - 1) : -1;
                    if (prev >= 0) name = name.Substring(prev + 1);
                }
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(name);
                if (++kept == ShortStackFrames) break;
            }
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        private const int ShortStackFrames = 6;
    }
}
