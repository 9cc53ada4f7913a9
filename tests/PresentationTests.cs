/*
 * Drives the competitive-room presentation through a stepped engine loop. Each test resets the
 * world, enters a named room, seats fighters and steps the loop. It then checks what players see:
 * crowns, spawn order, the continue popup, opening pick counts, the picker's tint and the
 * leftmost-card flag. The room name passed to PhotonHost.EnterRoom is what the tests vary to
 * switch behaviour, sometimes mid-test. TwoVersusTwo fills the shared seats array that later
 * assertions index, so it must run before any test reads seats.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // Competitive-room presentation (CompetitiveRoomPatches.cs, CardPickBodyTinter.cs) on the game stand-in.
    public class PresentationTests
    {
        /// <summary>
        /// Indexed by seat slot. Slots 0 and 1 are team 0 and slots 2 and 3 are team 1, as
        /// TwoVersusTwo assigns them.
        /// </summary>
        private static Player[] seats;

        /// <summary>
        /// Custom properties a remote player joins with: its player id slot and its team id. For
        /// example, Seat(3, 1) gives slot 3 on team 1.
        /// </summary>
        private static Hashtable Seat(int slot, int team) => new Hashtable { { Player.VAR_PLAYERID, slot }, { Player.VAR_TEAMID, team } };

        // A 2v2 room: seats 0 and 1 against 2 and 3, each fighter with a crown anchor.
        private static void TwoVersusTwo(string room = "team_1")
        {
            World.Reset();
            PhotonHost.EnterRoom(room);
            seats = new Player[4];
            seats[0] = World.Fighter(World.Local, 1001, x: 0f, team: 0);
            // Integer division slot / 2 gives team 0 for slot 1 and team 1 for slots 2 and 3. Slot
            // 2, for example, becomes actor 3 with id 3001 at x = 6.
            for (int slot = 1; slot < 4; slot++)
                seats[slot] = World.Fighter(PhotonHost.AddRemotePlayer(slot + 1, "P" + slot, Seat(slot, slot / 2)), (slot + 1) * 1000 + 1, x: slot * 3f);
            foreach (Player p in seats)
            {
                // Each fighter's crown anchor sits 2 units above it. The crown test compares the
                // crown's x against GetCrownPos of the leading seat.
                p.data.crownPos = new GameObject("CrownPos").transform;
                p.data.crownPos.position = p.transform.position + new Vector3(0f, 2f, 0f);
            }
            // One step lets the engine take in the seated players before the test acts on them.
            EngineLoop.Step();
        }

        private static GameCrownHandler Crown()
        {
            // The handler is tied to the arms-race instance and given one child, "Crown". That
            // child is the primary crown the crown test reads through GetChild(0).
            var handler = new GameObject("GameCrown").AddComponent<GameCrownHandler>();
            handler.gm = GM_ArmsRace.instance;
            new GameObject("Crown").transform.parent = handler.transform;
            return handler;
        }

        [Fact]
        public void TwoVersusTwoRoomCrownsBothMembersOfTheLeadingTeam()
        {
            TwoVersusTwo();
            GameCrownHandler handler = Crown();
            GM_ArmsRace gm = GM_ArmsRace.instance;
            // Rounds 0 against 2 put the second team ahead, so seats 2 and 3 are the pair expected
            // to wear crowns.
            gm.p1Rounds = 0;
            gm.p2Rounds = 2;
            EngineLoop.Step();

            GameObject primary = handler.transform.GetChild(0).gameObject;
            // The teammate's crown is found anywhere in the scene by its name. Single fails the
            // test if there is none or more than one.
            GameObject mate = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Single(g => g.name == "cr_mate_crown");
            Assert.True(primary.activeSelf && mate.activeSelf);
            // The primary crown follows seat 2, the first member of the leading team.
            Assert.Equal(seats[2].data.GetCrownPos().x, handler.transform.position.x);

            // A tie on rounds and points crowns nobody.
            gm.p2Rounds = 0;
            EngineLoop.Step();
            Assert.False(primary.activeSelf || mate.activeSelf);
        }

        [Fact]
        public void SpawnsSortLeftToRightAndOneAgainstTwoPairsThem()
        {
            TwoVersusTwo("ovt_1");
            MapManager map = new GameObject("Map").AddComponent<MapManager>();
            // Deliberately unordered x positions, so any ordering the map applies is visible.
            float[] xs = { 9f, -3f, 4f, 0f };
            map.spawnPoints = xs.Select(x => { var s = new GameObject("Spawn").AddComponent<SpawnPoint>(); s.localStartPos = new Vector3(x, 0f, 0f); return s; }).ToArray();
            // In the "ovt_1" room the first three spawns come back ascending (-3, 4, 9) while the
            // fourth, 0, stays last.
            Assert.Equal(new[] { -3f, 4f, 9f, 0f }, map.GetSpawnPoints().Select(s => s.localStartPos.x));

            // The map is not rebuilt, so this shows the order is worked out again on each
            // GetSpawnPoints call. In "team_2" all four are sorted.
            PhotonHost.EnterRoom("team_2");
            Assert.Equal(new[] { -3f, 0f, 4f, 9f }, map.GetSpawnPoints().Select(s => s.localStartPos.x));
        }

        [Fact]
        public void CompetitiveRoomAnswersTheContinuePromptAndOthersShowIt()
        {
            TwoVersusTwo();
            PopUpHandler popup = new GameObject("PopUp").AddComponent<PopUpHandler>();
            PopUpHandler.YesNo? answer = null;
            // In a competitive room the callback fires with Yes before StartPicking returns, and
            // nothing is left pending.
            popup.StartPicking(seats[1], a => answer = a);
            Assert.Equal(PopUpHandler.YesNo.Yes, answer);
            Assert.Null(popup.pending);

            // Entering a casual room on the same popup leaves the question pending for the player.
            PhotonHost.EnterRoom("casual");
            popup.StartPicking(seats[1], a => answer = a);
            Assert.NotNull(popup.pending);
        }

        [Fact]
        public void LonePlayerOfOneAgainstTwoGetsTwoOpeningPicksWhenTheRoomSaysSo()
        {
            World.Reset();
            // The room property "cr_ovt_xp" is what turns on the double opening pick.
            PhotonHost.EnterRoom("ovt_xp", new Hashtable { { "cr_ovt_xp", true } });
            // The local player is alone on team 0, and the two remote players share team 1.
            World.Fighter(World.Local, 1001, team: 0);
            Player mate = World.Fighter(PhotonHost.AddRemotePlayer(2, "B", Seat(1, 1)), 2001);
            World.Fighter(PhotonHost.AddRemotePlayer(3, "C", Seat(2, 1)), 3001);
            EngineLoop.Step();
            CardChoice choice = CardChoice.instance ?? new GameObject("CardChoice").AddComponent<CardChoice>();
            // All points and rounds are zeroed so the next pick counts as an opening pick.
            GM_ArmsRace.instance.p1Points = GM_ArmsRace.instance.p2Points = GM_ArmsRace.instance.p1Rounds = GM_ArmsRace.instance.p2Rounds = 0;
            // Picker 0, the lone player, gets 2 picks. Picker mate, on the pair's side, gets 1.
            choice.StartPick(1, 0);
            Assert.Equal(2, choice.picks);
            choice.StartPick(1, mate.PlayerID);
            Assert.Equal(1, choice.picks);
        }

        [Fact]
        public void PickerBodyOnThePopupWearsThePickersTeamColour()
        {
            TwoVersusTwo();
            CardChoiceVisuals visuals = CardChoiceVisuals.instance ?? new GameObject("CardChoiceVisuals").AddComponent<CardChoiceVisuals>();
            // Picker id 2 sits on team 1 according to its seat properties.
            visuals.Show(2, true);
            // Running 0.3 seconds gives the tinting time to apply before the colour is read.
            EngineLoop.Run(0.3f);
            SpriteRenderer body = visuals.GetComponentsInChildren<SpriteRenderer>(true).Single();
            // Skin colour index 1 is compared with team 1's body. Only red and blue are checked,
            // within 0.01.
            Color blue = PlayerSkinBank.GetPlayerSkinColors(1).color;
            Assert.True(Mathf.Abs(body.color.r - blue.r) < 0.01f && Mathf.Abs(body.color.b - blue.b) < 0.01f, body.color.ToString());
            // The log line records both the picker id and the team the tint was resolved from.
            Assert.Contains("[CARDPICK-TINT] pickerID=2 team=1", Host.Log);
        }

        [Fact]
        public void InstinctBreaksWhenTheLocalPickerLeavesTheLeftmostCard()
        {
            TwoVersusTwo("ranked_inst");
            // Starting the game puts the watcher into a running game so that selections are
            // judged.
            GM_ArmsRace.instance.StartGame();
            EngineLoop.Step();
            CardChoiceVisuals visuals = CardChoiceVisuals.instance ?? new GameObject("CardChoiceVisuals").AddComponent<CardChoiceVisuals>();
            // A selection made while the picker is not local never sets the flag.
            CardPickSelectionTracker.CurrentPickerIsLocal = false;
            visuals.RPCA_SetCurrentSelected(2);
            Assert.False(GameStateWatcher.achLeftmostViolated);
            CardPickSelectionTracker.CurrentPickerIsLocal = true;
            // Hovering index 0, the leftmost card, keeps the flag clear. Moving to index 1 sets
            // it.
            visuals.RPCA_SetCurrentSelected(0);
            Assert.False(GameStateWatcher.achLeftmostViolated);
            visuals.RPCA_SetCurrentSelected(1);
            Assert.True(GameStateWatcher.achLeftmostViolated);
        }
    }
}
