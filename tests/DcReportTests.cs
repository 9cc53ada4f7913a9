using System.Linq;
using System.Text.Json;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static CompetitiveRounds.Tests.ApiTests;

namespace CompetitiveRounds.Tests
{
    // A 2v2 disconnect through the room callbacks as the start registers them: the plan the
    // leave gets, the capability props every seat advertises, the report the elected seat posts
    // and the outcome it publishes; then the branches under it: a seat without the capability
    // sends the election to the floor, and the fallback seat posts only on a refused report.
    public class DcReportTests
    {
        private const string Mate = "76561190000000032", Foe = "76561190000000033", Leaver = "76561190000000034";

        // Four seats queued for teams: the server's answer names the room and the series, and
        // the client takes the series and the room's pin as the team queue's answer sets them.
        internal static (string room, string series) Placed(params string[] others)
        {
            Server.Call("POST", "/api/v1/queue/team/join", "{\"steam_id\":\"" + Me + "\"}", SteamAuth.SessionToken);
            foreach (string id in others)
                Server.Call("POST", "/api/v1/queue/team/join", "{\"steam_id\":\"" + id + "\"}", Rival(id));
            string answer = Server.Call("GET", "/api/v1/queue/team?steam_id=" + Me, null, SteamAuth.SessionToken).body;
            string series = ApiClient.ExtractJsonString(answer, "series_id");
            SetSeries(series);
            string room = ApiClient.ExtractJsonString(answer, "room");
            TeamHoldNet.PinFromJoin(answer, "team", room, series, TeamHoldNet.RosterIds(answer));
            return (room, series);
        }

        private static void SetSeries(string series) =>
            typeof(ApiClient).GetProperty(nameof(ApiClient.ActiveTeamSeriesId), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .SetValue(null, series);

        internal static Hashtable Seat(int slot, string steamId, bool capable = true)
        {
            var props = new Hashtable { { Player.VAR_PLAYERID, slot }, { Player.VAR_TEAMID, slot / 2 }, { "u_id", steamId } };
            if (capable) { props[DcReportSync.CapabilityProp] = 1; props[DcReportSync.OutcomeCapabilityProp] = 1; }
            return props;
        }

        // The local seat (slot 0) and three others in a playing team room; the last one added
        // (slot 3, on the other team) is returned to leave.
        internal static Photon.Realtime.Player Room(string room, string mate, bool mateCapable = true, string foe = Foe, string leaver = Leaver)
        {
            PhotonHost.EnterRoom(room, null, 1);
            World.Local.SetCustomProperties(new Hashtable { { Player.VAR_PLAYERID, 0 }, { Player.VAR_TEAMID, 0 }, { "u_id", Me } });
            PhotonHost.AddRemotePlayer(2, "Mate", Seat(1, mate, mateCapable));
            PhotonHost.AddRemotePlayer(3, "Foe", Seat(2, foe));
            var gone = PhotonHost.AddRemotePlayer(4, "Leaver", Seat(3, leaver));
            GameManager.instance.isPlaying = true;
            GM_ArmsRace.instance.p1Points = 1;
            GM_ArmsRace.instance.p2Points = 0;
            Until(() => GameStateWatcher.IsInMatch && GameStateWatcher.LastP1Points == 1);
            return gone;
        }

        private static JsonElement Report(string series) =>
            JsonDocument.Parse(Server.Posts("/api/v1/team-series/" + series + "/dc-report").Single().Body).RootElement;

        private static string SeriesStatus(string series) =>
            ApiClient.ExtractJsonString(Server.Call("GET", "/api/v1/team-series/" + series + "/state", null, SteamAuth.SessionToken).body, "status");

        // The room is left and the series and the pin it set go with it.
        internal static void Done()
        {
            GameManager.instance.isPlaying = false;
            GM_ArmsRace.instance.p1Points = 0;
            World.Local.SetCustomProperties(new Hashtable { { Player.VAR_PLAYERID, null }, { Player.VAR_TEAMID, null }, { "u_id", null },
                { DcReportSync.OutcomeProp, null }, { TeamHoldReturn.KEY_TBD, null } });
            PhotonNetwork.LeaveRoom();
            SetSeries(null);
            TeamHoldRules.ClearPins();
            EngineLoop.Step();
            Settle();
        }

        [Fact]
        public void ALeaverInA2v2RoomIsReportedByTheOneSeatTheCensusElects()
        {
            SignedIn();
            int mark = Host.Log.Length;
            try
            {
                // The seat advertised both protocols before it joined.
                Assert.Equal(1, World.Local.CustomProperties[DcReportSync.CapabilityProp]);
                Assert.Equal(1, World.Local.CustomProperties[DcReportSync.OutcomeCapabilityProp]);
                var (room, series) = Placed(Mate, Foe, Leaver);
                PhotonHost.RemovePlayer(Room(room, Mate));

                // Our id is the lower of the team that stayed: the prompt reporter.
                Assert.Contains("[2v2-DC] elected from the replicated census", Host.Log.Substring(mark));
                Until(() => DcReportSync.OutcomeOf(World.Local, series) == DcReportSync.OutcomeAnswered);
                Assert.Contains("[2v2-DC] published cr_dcr=" + series + ":send", Host.Log.Substring(mark));
                JsonElement report = Report(series);
                Assert.Equal((Me, Leaver, 1, 0, room, false), (report.GetProperty("reporter_steam_id").GetString(), report.GetProperty("dc_steam_id").GetString(),
                    report.GetProperty("t1_points").GetInt32(), report.GetProperty("t2_points").GetInt32(), report.GetProperty("observed_room").GetString(), report.GetProperty("fallback").GetBoolean()));
                Assert.Equal("dc_complete", SeriesStatus(series));
            }
            finally { Done(); }
        }
    
        [Fact]
        public void ASeatWithoutTheCapabilitySendsTheElectionToTheFloorAndNoFallbackArms()
        {
            SignedIn();
            int mark = Host.Log.Length;
            try
            {
                var (room, series) = Placed(Mate, Foe, Leaver);
                var leaver = Room(room, Mate, mateCapable: false);
                var seats = PhotonNetwork.PlayerList.ToList();
                Assert.False(DcReportSync.AllCapable(seats, out int missing));
                Assert.Equal(2, missing);
                Assert.False(DcReportSync.AllCapable(new System.Collections.Generic.List<Photon.Realtime.Player> { null }, out missing));
                Assert.Equal(-1, missing);
                Assert.False(DcReportSync.AllCapable(new System.Collections.Generic.List<Photon.Realtime.Player>(), out _));

                PhotonHost.RemovePlayer(leaver);
                string log = Host.Log.Substring(mark);
                Assert.Contains("[2v2-DC] census arm refused: actor 2 does not advertise cr_dc2", log);
                Assert.Contains("[2v2-DC] reporting from a consistent 2/2 view as the lower id of the team that stayed", log);
                Until(() => DcReportSync.OutcomeOf(World.Local, series) == DcReportSync.OutcomeAnswered);
                Assert.Equal(Leaver, Report(series).GetProperty("dc_steam_id").GetString());

                // A room where a seat runs without the outcome protocol arms no fallback watch.
                DcReportSync.ArmFallback(series, PhotonNetwork.CurrentRoom.GetPlayer(3), Me, Leaver, room, PhotonNetwork.PlayerList.ToList());
                Assert.Contains("[2v2-DC] fallback NOT armed — actor 2 does not advertise cr_dc3", Host.Log.Substring(mark));
            }
            finally { Done(); }
        }

        [Fact]
        public void TheFallbackSeatWatchesTheElectedSeatAndPostsZeroTotalsOnlyWhenItsReportWasRefused()
        {
            SignedIn();
            const string lower = "76561180000000009";
            int mark = Host.Log.Length;
            try
            {
                var (room, series) = Placed(lower, Foe, Leaver);
                PhotonHost.RemovePlayer(Room(room, lower));
                var elected = PhotonNetwork.CurrentRoom.GetPlayer(2);
                string dcReport = "/api/v1/team-series/" + series + "/dc-report";
                Assert.Contains("[2v2-DC] not the elected seat — watching actor 2", Host.Log.Substring(mark));

                // Silent, then unanswered: nothing is posted.
                Assert.Contains("[2v2-DC] fallback WAITING (armed)", Host.Log.Substring(mark));
                elected.SetCustomProperties(new Hashtable { { DcReportSync.OutcomeProp, series + ":" + DcReportSync.OutcomeUnknown } });
                Assert.Contains("[2v2-DC] fallback WITHHELD", Host.Log.Substring(mark));
                EngineLoop.Run(1f);
                Assert.Empty(Server.Posts(dcReport));

                // Refused on every attempt while the seat stays: the zero-total post.
                elected.SetCustomProperties(new Hashtable { { DcReportSync.OutcomeProp, series + ":" + DcReportSync.OutcomeFailed } });
                Until(() => Server.Posts(dcReport).Count == 1);
                JsonElement report = Report(series);
                Assert.Equal((Me, 0, 0, true), (report.GetProperty("reporter_steam_id").GetString(), report.GetProperty("t1_points").GetInt32(),
                    report.GetProperty("t2_points").GetInt32(), report.GetProperty("fallback").GetBoolean()));
                Until(() => SeriesStatus(series) == "dc_incomplete");

                // An answered report, or the elected seat leaving, stands the watch down.
                var seats = PhotonNetwork.PlayerList.ToList();
                elected.SetCustomProperties(new Hashtable { { DcReportSync.OutcomeProp, series + ":" + DcReportSync.OutcomeAnswered } });
                DcReportSync.ArmFallback(series, elected, Me, Leaver, room, seats);
                Assert.Contains("[2v2-DC] fallback stood down (armed)", Host.Log.Substring(mark));
                elected.SetCustomProperties(new Hashtable { { DcReportSync.OutcomeProp, "" } });
                DcReportSync.ArmFallback(series, elected, Me, Leaver, room, seats);
                DcReportSync.NoteActorLeft(elected);
                Assert.Contains("[2v2-DC] fallback STOOD DOWN (the elected seat left the room)", Host.Log.Substring(mark));
                EngineLoop.Run(1f);
                Assert.Single(Server.Posts(dcReport));
            }
            finally { Done(); }
        }
    }
}
