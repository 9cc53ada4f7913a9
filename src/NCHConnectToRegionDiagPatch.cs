/*
 * Logs each ConnectToRegion call made while a competitive room is active, with the first string
 * argument as the region and up to twelve calling frames. TargetMethods collects every
 * ConnectToRegion declared on NetworkConnectionHandler and PhotonNetwork, and the HashSet keeps
 * any method from being yielded twice. In broadcast identity mode, the region and room name are
 * replaced before logging.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CompetitiveRounds
{
    // Diagnostic: logs every ConnectToRegion call made while in a competitive room,
    // with a trimmed stack, to show who triggers the reconnect.
    internal class NCHConnectToRegionDiagPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var seen = new HashSet<MethodBase>();
            foreach (Type t in new Type[] { typeof(NetworkConnectionHandler), typeof(PhotonNetwork) })
            {
                if (t == null) continue;
                List<MethodInfo> declared = null;
                // If the declared methods of a type cannot be read, that type is skipped.
                try { declared = HarmonyLib.AccessTools.GetDeclaredMethods(t); }
                catch { declared = null; }
                if (declared == null) continue;
                foreach (MethodInfo m in declared)
                {
                    if (m != null && m.Name == "ConnectToRegion" && seen.Add(m))
                        yield return m;
                }
            }
        }

        static void Prefix(object[] __args)
        {
            try
            {
                if (!CompetitiveRoomDetect.IsCompetitiveRoom()) return;
                string region = "?";
                if (__args != null)
                {
                    foreach (object o in __args)
                    {
                        // The first string argument is taken as the region; if there is none, the
                        // log shows "?".
                        if (o is string s) { region = s; break; }
                    }
                }
                string room = "(none)";
                try { if (PhotonNetwork.CurrentRoom != null) room = PhotonNetwork.CurrentRoom.Name ?? "(none)"; } catch { }

                // Broadcast mode: hide the region and the literal room name.
                bool masked = BroadcastMode.IsBroadcastIdentity;
                if (masked) { region = "(masked)"; room = BroadcastMode.SafeRoomDesc(); }

                // Skipping one frame leaves out the prefix itself, and false omits file and line
                // info.
                StackTrace st = new StackTrace(1, false);
                StringBuilder sb = new StringBuilder();
                // The stack is capped at 12 frames; frames whose method cannot be resolved are
                // dropped.
                int max = Math.Min(st.FrameCount, 12);
                for (int i = 0; i < max; i++)
                {
                    MethodBase mb = st.GetFrame(i)?.GetMethod();
                    if (mb == null) continue;
                    sb.Append("  at ").Append(mb.DeclaringType?.FullName ?? "?").Append('.').Append(mb.Name).Append('\n');
                }
                Plugin.Log.LogWarning("[NCH-DIAG] ConnectToRegion('" + region + "') called " +
                    $"while in comp room='{room}'. Stack:\n{sb}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[NCH-DIAG] log error: " + e.Message);
            }
        }
    }
}
