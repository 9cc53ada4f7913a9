using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CompetitiveRounds
{
    // The FFA lobby the server assembled for this client: the readmit pin of its room (from the
    // queue's match answer), the grants still unresolved in it, the assembly lane's posts
    // (presence census, the room joiner's attempts, arrival and failures) and the JSON readers
    // its answers are read with.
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
            _assembly = assembly;
            _arrival = null;
            // A claimed readmission couriers its round and token on the join (cr_rdt).
            StagedPrejoin = new Hashtable();
            FfaReadmit.StageInto(StagedPrejoin, lobby);
            PrejoinAtJoin = StagedPrejoin.Count > 0;
            Plugin.Log.LogInfo("[FFA-ASM] pinned lobby=" + JoinTimeline.Id8(lobby) + " room=" + room + " readmit=" + (ReadmitPin.Flag ? 1 : 0));
        }

        // A new queue ends the left lobby's candidacy, so its discovery does not run again and
        // the next lobby's leave asks for its own offer.
        internal static void EndCandidacy() { _pinnedRoomLeft = null; }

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
                    Cr2v2DiagCallbacks.ShowGuardToast(_owedPresent, _owedWanted);
                _owedPresent = -1;
            }
        }

        // Tells the server who is in the lobby's room: each player's Steam id (u_id) and actor.
        internal static bool SendPresenceCensus(string lobby)
        {
            if (!PhotonNetwork.InRoom) return false;
            var sb = new StringBuilder("\"present\":[");
            bool first = true;
            foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
            {
                object uid;
                if (p == null || !p.CustomProperties.TryGetValue("u_id", out uid) || uid == null) continue;
                sb.Append(first ? "" : ",").Append("{\"steam_id\":\"").Append(ApiClient.JsonEscapeFullPublic(uid.ToString()))
                  .Append("\",\"actor\":").Append(p.ActorNumber).Append('}');
                first = false;
            }
            sb.Append("]");
            return LanePost(lobby, "presence", sb.ToString(), resp =>
            {
                // The server names the actors whose presence it has now seen; their grants resolve.
                foreach (string a in JsonObjects(ExtractJsonRaw(Members(resp), "seen")))
                {
                    int actor = ExtractJsonInt(Members(a), "actor", 0);
                    Granted.RemoveAll(g => g.Actor == actor);
                }
            });
        }

        // A join or spawn of the lobby's room that failed, told to the server.
        internal static void PostFailed(string step, int code)
        {
            Plugin.Log.LogWarning("[FFA-ASM] " + step + " failed code=" + code);
            LanePost(ReadmitPin?.Lobby, "failed", "\"step\":\"" + ApiClient.JsonEscapeFullPublic(step) + "\",\"code\":" + code, null);
        }

        // ---- the room joiner's gate ----

        // Player properties the joiner sets right before joining the lobby's room, once.
        internal static bool PrejoinAtJoin;
        internal static Hashtable StagedPrejoin;
        private static int _assembly;
        private static Answer _arrival;

        // The pinned room of an assembled lobby: the joiner reports its attempts and arrival.
        internal static bool IsGatedRoom(string room)
        {
            return _assembly == 1 && ReadmitPin != null && !string.IsNullOrEmpty(room) && room == ReadmitPin.Room;
        }

        // A readmitting lobby admits each arrival itself, so the spawn waits for its admission.
        internal static bool IsAdmissionRoom(string room) { return IsGatedRoom(room) && ReadmitPin.Flag; }

        internal static void PostAttempt(int ordinal, string step)
        {
            LanePost(ReadmitPin?.Lobby, "attempt", "\"ordinal\":" + ordinal + ",\"step\":\"" + ApiClient.JsonEscapeFullPublic(step) + "\"", null);
        }

        internal static void OnArrived(string room)
        {
            _arrival = null;
            string lobby = ReadmitPin.Lobby;
            int actor = 0;
            try { actor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
            LanePost(lobby, "arrived", "\"room\":\"" + ApiClient.JsonEscapeFullPublic(room) + "\",\"actor\":" + actor, resp =>
            {
                var m = Members(resp);
                _arrival = new Answer { Route = "arrive", Step = "arrived", Lobby = lobby, Room = room, Status = ExtractJsonString(m, "status") ?? "",
                                        Assembly = _assembly, Game = ExtractJsonInt(m, "game", 0), Rt = Time.realtimeSinceStartup };
                // A claimed readmission is admitted by its own bind, not by the arrival.
                if (_arrival.Status == "admitted_late" && !FfaReadmit.ClaimedFor(lobby)) FfaLateEntry.OnAdmittedLate(_arrival);
            });
        }

        // Spawns once admitted: by the arrival's answer, or for a claimed readmission by its bind;
        // after twelve seconds without, the failure goes to the server.
        internal static IEnumerator GatedSpawn(Func<IEnumerator> spawn)
        {
            string lobby = ReadmitPin != null ? ReadmitPin.Lobby : null;
            float until = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < until)
            {
                if (FfaReadmit.ClaimedFor(lobby) ? FfaReadmit.ReadmittedInto(lobby)
                    : _arrival != null && (_arrival.Status == "admitted" || _arrival.Status == "admitted_late"))
                {
                    yield return spawn();
                    yield break;
                }
                yield return null;
            }
            Plugin.Log.LogWarning("[FFA-ASM] no admission for lobby=" + JoinTimeline.Id8(lobby));
            PostFailed("admission", int.MinValue);
        }

        // A post of the assembly lane to the lobby's route, with the player's id first.
        private static bool LanePost(string lobby, string route, string fields, Action<string> answered)
        {
            if (string.IsNullOrEmpty(lobby) || string.IsNullOrEmpty(ApiClient.BaseUrl)) return false;
            string body = "{\"steam_id\":\"" + ApiClient.JsonEscapeFullPublic(MatchTracker.LocalSteamId ?? "") + "\"," + fields + "}";
            ApiClient.AsmPost(ApiClient.BaseUrl + "/api/v1/ffa/lobby/" + lobby + "/" + route, body, (ok, resp) =>
            {
                if (!ok) Plugin.Log.LogWarning("[FFA-ASM] " + route + " post failed: " + resp);
                else if (answered != null) answered(resp);
            }, 4, null);
            return true;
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
