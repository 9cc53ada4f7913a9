using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // The FFA lobby the server assembled for this client: the readmit pin of its room (from the
    // queue's match answer), the grants still unresolved in it, the presence census and the
    // failure posts of the assembly lane, and the JSON readers its answers are read with.
    internal static class FfaAssembly
    {
        // An assembly-lane answer: what the server said to which step of which lobby, and when.
        internal sealed class Answer
        {
            public string Route;
            public string Step;
            public string Lobby;
            public string Room;
            public string Status;
            public int Assembly;
            public int Game;
            public float Rt;
        }

        // The lobby's room is pinned when the queue matches it; the pin's flag says whether the
        // lobby readmits (assembly and readmission both on).
        internal static FfaReadmitRules.ReadmitPin ReadmitPin;

        // Grants made to this client in the lobby whose presence the server has not seen yet.
        internal static readonly List<FfaLateRules.GrantEntry> Granted = new List<FfaLateRules.GrantEntry>();

        // In the pinned room of a readmitting lobby.
        internal static bool ReadmitLobby =>
            FfaReadmitRules.GateOn(new FfaReadmitRules.GateView { Pin = ReadmitPin, Room = CurrentRoomName() });

        // While a late entry is underway the start guard's timeout is not the match failing: its
        // toast is owed until the entry ends.
        internal static bool SuppressGuardToast => FfaLateEntry.EntryPending;

        private static int _owedPresent = -1, _owedWanted;
        private static string _pinnedRoomLeft;
        private static bool _wasInPinnedRoom;

        internal static void Pin(string lobby, string room, int assembly, int readmit)
        {
            ReadmitPin = FfaReadmitRules.PinFromLock(ReadmitPin, lobby, room, FfaReadmitRules.LockReadmit(assembly, readmit));
            Plugin.Log.LogInfo("[FFA-ASM] pinned lobby=" + JoinTimeline.Id8(lobby) + " room=" + room + " readmit=" + (ReadmitPin.Flag ? 1 : 0));
        }

        internal static void OweGuardToast(int present, int wanted)
        {
            _owedPresent = present;
            _owedWanted = wanted;
        }

        internal static string CurrentRoomName()
        {
            try { return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null; }
            catch { return null; }
        }

        internal static string LiveRegionCode() { return ApiClient.LiveOnlineRegion(); }

        // Once a frame: a readmitting lobby's room that was left is a candidate for readmission;
        // the late entry moves on; an owed guard toast is shown once the entry ended without the
        // local fighter in the game.
        internal static void Tick()
        {
            bool inPinned = ReadmitLobby;
            if (_wasInPinnedRoom && !inPinned && CurrentRoomName() == null)
            {
                _pinnedRoomLeft = ReadmitPin.Lobby;
                Plugin.Log.LogInfo("[FFA-ASM] left the room of lobby=" + JoinTimeline.Id8(_pinnedRoomLeft));
            }
            _wasInPinnedRoom = inPinned;
            if (_pinnedRoomLeft != null && !FfaReadmit.ClaimedFor(_pinnedRoomLeft))
                FfaReadmit.DiscoverThenProbe();
            // Any room joined since ends the candidacy.
            if (CurrentRoomName() != null) _pinnedRoomLeft = null;
            FfaLateEntry.Tick();
            if (_owedPresent >= 0 && !SuppressGuardToast)
            {
                if (!FfaLateEntry.ReadmitEntryCompleted(FfaReadmit.State.Lobby, FfaReadmit.State.Game))
                    CompetitiveUI.ShowNotificationCritical(I18n.TrF(
                        "Match could not start — only {0} of {1} players connected. Leave to the menu to requeue.",
                        new object[] { _owedPresent, _owedWanted }), new Color(1f, 0.5f, 0.3f), 12f);
                _owedPresent = -1;
            }
        }

        // Tells the server who is in the lobby's room: each player's Steam id (u_id) and actor.
        internal static bool SendPresenceCensus(string lobby)
        {
            if (string.IsNullOrEmpty(lobby) || !PhotonNetwork.InRoom || string.IsNullOrEmpty(ApiClient.BaseUrl)) return false;
            var sb = new StringBuilder("{\"steam_id\":\"").Append(ApiClient.JsonEscapeFullPublic(MatchTracker.LocalSteamId ?? "")).Append("\",\"present\":[");
            bool first = true;
            foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
            {
                object uid;
                if (p == null || !p.CustomProperties.TryGetValue("u_id", out uid) || uid == null) continue;
                sb.Append(first ? "" : ",").Append("{\"steam_id\":\"").Append(ApiClient.JsonEscapeFullPublic(uid.ToString()))
                  .Append("\",\"actor\":").Append(p.ActorNumber).Append('}');
                first = false;
            }
            sb.Append("]}");
            ApiClient.AsmPost(ApiClient.BaseUrl + "/api/v1/ffa/lobby/" + lobby + "/presence", sb.ToString(), (ok, resp) =>
            {
                if (!ok) { Plugin.Log.LogWarning("[FFA-ASM] presence post failed: " + resp); return; }
                // The server names the actors whose presence it has now seen; their grants resolve.
                foreach (string a in JsonObjects(ExtractJsonRaw(Members(resp), "seen")))
                {
                    int actor = ExtractJsonInt(Members(a), "actor", 0);
                    Granted.RemoveAll(g => g.Actor == actor);
                }
            }, 4, null);
            return true;
        }

        // A join or spawn of the lobby's room that failed, told to the server.
        internal static void PostFailed(string step, int code)
        {
            var pin = ReadmitPin;
            if (pin == null || string.IsNullOrEmpty(pin.Lobby) || string.IsNullOrEmpty(ApiClient.BaseUrl)) return;
            Plugin.Log.LogWarning("[FFA-ASM] " + step + " failed code=" + code);
            string body = "{\"steam_id\":\"" + ApiClient.JsonEscapeFullPublic(MatchTracker.LocalSteamId ?? "") + "\",\"step\":\""
                + ApiClient.JsonEscapeFullPublic(step) + "\",\"code\":" + code + "}";
            ApiClient.AsmPost(ApiClient.BaseUrl + "/api/v1/ffa/lobby/" + pin.Lobby + "/failed", body, (ok, resp) => { }, 4, null);
        }

        // ---- JSON readers: an object's members by key (raw text), read once ----

        internal static Dictionary<string, string> Members(string json)
        {
            var m = new Dictionary<string, string>();
            foreach (var kv in SessionReportRules.Members(json)) m[kv.Key] = kv.Value;
            return m;
        }

        internal static string ExtractJsonRaw(Dictionary<string, string> m, string key)
        {
            string raw;
            return m != null && m.TryGetValue(key, out raw) ? raw : null;
        }

        internal static string ExtractJsonString(Dictionary<string, string> m, string key)
        {
            string raw = ExtractJsonRaw(m, key);
            return raw != null && raw.StartsWith("\"", StringComparison.Ordinal) ? SessionReportRules.Str(raw) : null;
        }

        internal static int ExtractJsonInt(Dictionary<string, string> m, string key, int fallback)
        {
            int v;
            return int.TryParse(ExtractJsonRaw(m, key), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        // The objects of a JSON array.
        internal static List<string> JsonObjects(string rawArray)
        {
            return SessionReportRules.Elements(rawArray).FindAll(e => e.TrimStart().StartsWith("{", StringComparison.Ordinal));
        }
    }
}
