using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The match evidence through the plugin as the example host starts it: a ranked one-on-one
    // game in the Photon stand-in's room, played to its end, uploads its four records to the API
    // stand-in with what was played in them; a game left mid-way is sent once, after the leave,
    // with its end; with the server down the records wait in the queue.
    public class EvidenceTests
    {
        private const string Rival = "76561198000000002";
        private static readonly string[] Routes = { "seat-evidence", "combat-evidence", "card-evidence", "identity-clock-evidence" };

        // The game as it is played: the local fighter takes the second of three cards, shoots
        // twice and blocks; the rival shoots once and hits; the local fighter takes the point,
        // which ends a game of one round.
        private static void Play(string room, int rounds = 1)
        {
            PhotonHost.EnterRoom(room, null, 1);
            Hashtable props = World.Ids(1);
            props["u_id"] = Rival;
            var rival = PhotonHost.AddRemotePlayer(2, "Rival", props);
            Player mine = World.Fighter(World.Local, 1001), theirs = World.Fighter(rival, 2001, 5f, 1);
            PhotonView gm = GM_ArmsRace.instance.GetComponent<PhotonView>() ?? GM_ArmsRace.instance.gameObject.AddComponent<PhotonView>();
            gm.ViewID = 5;
            GM_ArmsRace.instance.roundsToWinGame = rounds;
            GM_ArmsRace.instance.pointsToWinRound = 1;
            CardChoice choice = CardChoice.instance ?? new GameObject("CardChoice").AddComponent<CardChoice>();
            PhotonView offer = choice.GetComponent<PhotonView>() ?? choice.gameObject.AddComponent<PhotonView>();
            offer.ViewID = 6;
            choice.cards = new[] { "Quick Reload", "Big Bullet", "Poison" }.Select(n => new GameObject(n).AddComponent<CardInfo>()).ToArray();
            EngineLoop.Step();

            choice.StartPick(1, mine.PlayerID);
            int[] cards = new int[3];
            for (int i = 0; i < 3; i++)
            {
                var card = new GameObject(choice.cards[i].name + "(Clone)");
                PhotonView view = card.AddComponent<PhotonView>();
                view.Owner = World.Local;
                view.ViewID = cards[i] = 1100 + i;
                card.AddComponent<ApplyCardStats>();
                card.AddComponent<CardInfo>().sourceCard = choice.cards[i];
            }
            offer.RPC("RPCA_DoEndPick", RpcTarget.All, cards, cards[1], 0, mine.PlayerID);
            offer.RPC("RPCA_DonePicking", RpcTarget.All);
            Assert.Equal("Big Bullet", mine.data.currentCards.Single().name);

            GM_ArmsRace.instance.StartGame();
            EngineLoop.Run(1f);
            mine.data.weaponHandler.gun.Attack(0f);
            mine.data.weaponHandler.gun.Attack(0f);
            PhotonView shot = theirs.data.weaponHandler.gun.SpawnBullet();
            PhotonHost.Deliver(rival, shot.ViewID, "RPCA_Init", 2);
            PhotonHost.Deliver(rival, shot.ViewID, "RPCA_DoHit", Vector2.zero, Vector2.zero, Vector2.zero, 1001, -1, false);
            mine.data.block.counter = mine.data.block.cooldown;
            mine.data.block.TryBlock();
            EngineLoop.Run(1f);
            gm.RPC("RPCA_NextRound", RpcTarget.All, 0, 0, 0, 0, 0, 0);
        }

        // The record an evidence route received for the game, as the envelope carries it.
        private static JsonElement Record(string route, string attach)
        {
            JsonElement envelope = ApiTests.Server.Posts("/api/v1/matches/" + route)
                .Select(r => JsonDocument.Parse(r.Body).RootElement).Single(e => e.GetProperty("attach_key").GetString() == attach);
            Assert.Equal(ApiTests.Me, envelope.GetProperty("seat_steam_id").GetString());
            Assert.Equal(Rival, envelope.GetProperty("other_steam_id").GetString());
            return JsonDocument.Parse(envelope.GetProperty("record").GetString()).RootElement;
        }

        private static int Uploaded(string attach) =>
            Routes.Sum(r => ApiTests.Server.Posts("/api/v1/matches/" + r).Count(p => p.Body.Contains("\"attach_key\":\"" + attach + "\"")));

        private static int[] Ints(JsonElement e) => e.EnumerateArray().Select(x => x.GetInt32()).ToArray();

        [Fact]
        public void APlayedRankedGameUploadsOneRecordToEachRouteWithWhatWasPlayed()
        {
            ApiTests.SignedIn();
            NativeUI.SetDataConsent(true);
            try
            {
                Play("ranked_evidence_a");
                ApiTests.Until(() => Uploaded("ranked_evidence_a_r1") == 4, 30000);

                JsonElement seat = Record("seat-evidence", "ranked_evidence_a_r1");
                Assert.Equal(new[] { 1, 0 }, Ints(seat.GetProperty("rounds")));     // the point, and with it the game, is ours
                Assert.Equal(new[] { 1, 0, 0 }, Ints(seat.GetProperty("shots")));   // the rival's one shot, with ammo
                JsonElement combat = Record("combat-evidence", "ranked_evidence_a_r1");
                Assert.Equal(2, combat.GetProperty("p3self")[0].GetInt32());       // our two shots
                Assert.Equal(1, combat.GetProperty("p3n")[0].GetInt32());          // the rival's shot
                Assert.Equal(1, combat.GetProperty("p3n")[2].GetInt32());          // and its hit
                JsonElement card = Record("card-evidence", "ranked_evidence_a_r1");
                Assert.Equal("Big Bullet", card.GetProperty("cards")[1][1].GetString());
                Assert.Equal(new[] { 0, 1, 0, 1101 }, Ints(card.GetProperty("ap")[0])); // census card 1 applied to us from view 1101
                JsonElement clock = Record("identity-clock-evidence", "ranked_evidence_a_r1");
                Assert.Contains(clock.GetProperty("rpc").EnumerateArray(), r => r[0].GetString() == "RPCA_DoHit" && r[1].GetInt32() == 1);
            }
            finally
            {
                NativeUI.SetDataConsent(false);
                ApiTests.Settle();
            }
        }

        // Games of two rounds cut short at 1-0 while the server is down, one left by this seat and
        // one by the rival first: the records are sent once, after the leave, and say which.
        [Fact]
        public void AGameLeftMidWayIsSentOnceWithItsEndAndWithTheServerDownItWaitsInTheQueue()
        {
            ApiTests.SignedIn();
            NativeUI.SetDataConsent(true);
            int port = ApiTests.Server.Port;
            string queue = Path.Combine(Paths.ConfigPath, "CompetitiveRounds.seat-evidence.jsonl");
            bool down = true;
            try
            {
                ApiTests.Server.Stop();
                SteamAuth.Reject();
                Play("ranked_evidence_b", 2);
                EngineLoop.Run(1f);
                Assert.False(File.Exists(queue) && File.ReadAllText(queue).Contains("ranked_evidence_b_r1"));
                PhotonNetwork.LeaveRoom();
                ApiTests.Until(() => File.Exists(queue) && File.ReadAllLines(queue).Count(l => l.Contains("ranked_evidence_b_r1")) == 4, 30000);
                World.Reset();
                Play("ranked_evidence_c", 2);
                PhotonHost.RemovePlayer(PhotonNetwork.CurrentRoom.GetPlayer(2));
                PhotonNetwork.LeaveRoom();
                ApiTests.Until(() => File.ReadAllLines(queue).Count(l => l.Contains("ranked_evidence_c_r1")) == 4, 30000);
                EngineLoop.Run(5f);
                Assert.Equal(0, Uploaded("ranked_evidence_b_r1"));

                ApiTests.Server.Start(port);
                down = false;
                ApiTests.Until(() => Uploaded("ranked_evidence_b_r1") == 4, 60000);
                ApiTests.Until(() => !File.ReadAllText(queue).Contains("ranked_evidence_b_r1"));
                JsonElement seat = Record("seat-evidence", "ranked_evidence_b_r1");
                Assert.Equal(new[] { 1, 0 }, Ints(seat.GetProperty("rounds")));
                Assert.Equal("left", seat.GetProperty("end").GetString());
                Assert.Equal("left", Record("card-evidence", "ranked_evidence_b_r1").GetProperty("end").GetString());
                ApiTests.Until(() => Uploaded("ranked_evidence_c_r1") == 4, 60000);
                Assert.Equal("other_left", Record("seat-evidence", "ranked_evidence_c_r1").GetProperty("end").GetString());
            }
            finally
            {
                if (down) ApiTests.Server.Start(port);
                NativeUI.SetDataConsent(false);
                ApiTests.Settle();
            }
        }
    }
}
