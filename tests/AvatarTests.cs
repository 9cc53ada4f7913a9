using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The avatar defaults: the switch to the vanilla preset, its rings and the face carrier.
    public class AvatarTests
    {
        private static PlayerFace Face(int eye, int mouth) =>
            PlayerFace.CreateFace(eye, Vector2.zero, mouth, Vector2.zero, 0, Vector2.zero, 0, Vector2.zero);

        private static string RingOn(CharacterCreatorPortrait p)
        {
            Transform ring = p.transform.Find("CR_AvatarRing");
            return ring == null || !ring.gameObject.activeSelf ? null : ring.GetComponent<UnityEngine.UI.Image>().sprite.name;
        }

        [Fact]
        public void AVanillaOpponentSwitchesTheFaceToTheVanillaPresetUntilTheRoomIsLeft()
        {
            World.Reset();
            var loader = new GameObject("Loader").AddComponent<CharacterCreatorItemLoader>();
            CharacterItem item = loader.gameObject.AddComponent<CharacterItem>();
            loader.eyes = loader.mouths = loader.accessories = new[] { item, item, item };
            var menu = new GameObject("Menu", typeof(RectTransform));
            var grid = new GameObject("Grid", typeof(RectTransform));
            grid.transform.SetParent(menu.transform, false);
            CharacterCreatorHandler cch = menu.AddComponent<CharacterCreatorHandler>();
            // Slot 0 wears a modded eye (1000), slot 1 only base-game items.
            cch.playerFaces = new[] { Face(1000, 1), Face(2, 1) };
            var portraits = new List<CharacterCreatorPortrait>();
            foreach (PlayerFace f in cch.playerFaces)
            {
                var p = new GameObject("Portrait").AddComponent<CharacterCreatorPortrait>();
                p.transform.SetParent(grid.transform, false);
                p.myFace = f;
                portraits.Add(p);
            }
            Plugin.AvatarAutoSwitch.Value = true;
            Plugin.AvatarModdedPreset.Value = 0;
            Plugin.AvatarVanillaPreset.Value = 1;
            Plugin.AvatarHomeSlot.Value = AvatarRules.DefaultNotSet;
            cch.selectedFaceID = new[] { 0 };
            cch.LoadFaces();
            EngineLoop.Run(0.5f);
            Assert.Equal("CR_AvRingGold", RingOn(portraits[0]));
            Assert.Equal("CR_AvRingBlue", RingOn(portraits[1]));
            Assert.Contains("Gold ring: your modded default", menu.transform.Find("CR_AvatarLegend").GetComponent<TMPro.TextMeshProUGUI>().text);

            PhotonHost.EnterRoom("team_avatar");
            PhotonHost.AddRemotePlayer(2, "Vanilla");
            new GameObject("Assigner").AddComponent<PlayerAssigner>().CreatePlayer();
            Assert.Equal(1, cch.selectedFaceID[0]);
            Assert.Equal(0, Plugin.AvatarHomeSlot.Value);
            Assert.Equal("2|0.000|0.000|1|0.000|0.000|0|0.000|0.000|0|0.000|0.000", World.Local.CustomProperties[FacePublisher.PROP_FACE]);
            // The room callbacks evaluate at the entrance, before the spawn.
            Assert.Contains("[AVATAR] E3-entered applied slot 1 (facing Vanilla, nominee 1, other fighters 1, issued room yes, want 1, was 0, home -1->0)", Host.Log);
            Assert.Contains("[NOTIFY] Switched to your vanilla avatar for this room.", Host.Log);

            // The room leave puts the home preset back and lets the home go.
            PhotonNetwork.LeaveRoom();
            EngineLoop.Run(0.5f);
            Assert.Equal(0, cch.selectedFaceID[0]);
            Assert.Equal(AvatarRules.DefaultNotSet, Plugin.AvatarHomeSlot.Value);
            Assert.Contains("[AVATAR] E6-left applied slot 0 (facing Undecided", Host.Log);
            Object.Destroy(menu);
            Object.Destroy(loader.gameObject);
        }

        private static AvatarFacingIn Room(params IList<string>[] others) =>
            new AvatarFacingIn { InRoom = true, RoomExists = true, FaceKey = FacePublisher.PROP_FACE, OtherFighterKeys = others };

        [Fact]
        public void TheFacingLocksWhileAGameIsLiveAndTurnsVanillaOnAnyFighterWithoutTheModsKeys()
        {
            var rules = new AvatarRules();
            var idle = new AvatarLivenessIn { ManagerExists = true };
            // The face key alone is no sign of the mod; any other cr_ key is.
            Assert.Equal(AvatarFacing.Vanilla, rules.Census(idle, Room(new[] { "cr_face", "p_id" })));
            Assert.Equal(AvatarFacing.Modded, rules.Census(idle, Room(new[] { "cr_spec" }, new[] { "cr_face", "cr_ff" })));
            // A fighter whose properties cannot be read counts as vanilla.
            Assert.Equal(AvatarFacing.Vanilla, rules.Census(idle, Room(new[] { "cr_spec" }, null)));
            Assert.Equal(AvatarFacing.Undecided, rules.Census(idle, Room()));
            Assert.Equal(AvatarFacing.Locked, rules.Census(new AvatarLivenessIn { ManagerExists = true, BattleOngoing = true }, Room(new[] { "p_id" })));
            Assert.Equal(AvatarFacing.Locked, rules.Census(new AvatarLivenessIn { Unreadable = true }, Room(new[] { "p_id" })));
            // Outside any room an unreadable game does not lock.
            Assert.Equal(AvatarFacing.Undecided, rules.Census(new AvatarLivenessIn { Unreadable = true }, new AvatarFacingIn()));
        }

        [Fact]
        public void EvaluateAdoptsAHandPickedHomeRefusesAnUnseenPresetAndHoldsTheHomeUntilItLands()
        {
            var rules = new AvatarRules();
            AvatarFaceIds[] faces = { AvatarFaceIds.Of(1000, 1, 0, 0), AvatarFaceIds.Of(2, 1, 0, 0), AvatarFaceIds.Of(3, 1, 0, 0) };
            var seats = new[] { true, true, true, true };
            var loader = new AvatarLoaderView { Eyes = seats, Mouths = seats, Accessories = seats };
            AvatarEvalIn In(AvatarFacingIn facing, int live, int home, int modded, int vanilla) => new AvatarEvalIn
            {
                Liveness = new AvatarLivenessIn { ManagerExists = true },
                Facing = facing,
                Setting = new AvatarSetting { Auto = true, Modded = modded, Vanilla = vanilla },
                Faces = faces,
                Loader = loader,
                Live = live,
                Home = home,
            };
            AvatarFacingIn vanillaRoom = Room(new[] { "p_id" });

            // Slot 2 was picked by hand over home 0: it becomes the home the switch returns to.
            AvatarDecision d = rules.Evaluate(In(vanillaRoom, live: 2, home: 0, modded: 0, vanilla: 1));
            Assert.Equal(1, d.Apply);
            Assert.Equal(2, d.NewHome);
            Assert.Equal(AvatarSwitched.ToVanilla, d.Switched);

            // A vanilla preset with a modded eye is refused with its reason; the face stays.
            d = rules.Evaluate(In(vanillaRoom, live: 2, home: -1, modded: 1, vanilla: 0));
            Assert.Equal(-1, d.Apply);
            Assert.Equal(AvatarUnusable.NotClean, d.Unusable);

            // Back home outside a room: the home is let go only once the read-back shows it landed.
            d = rules.Evaluate(In(new AvatarFacingIn(), live: 1, home: 2, modded: 0, vanilla: 1));
            Assert.Equal(2, d.Apply);
            Assert.Equal(2, rules.HomeAfterApply(2, d, liveAfter: 1));
            Assert.Equal(-1, rules.HomeAfterApply(2, d, liveAfter: 2));
        }

        [Fact]
        public void APopupFaceIsPaintedOnlyByTheCarrierBoundToItsPickAndIsOwedForTenSeconds()
        {
            var ledger = new PopupCarrierLedger(new AvatarRules());
            object room = new object();
            const string face = "2|0.000|0.000|1|0.000|0.000|0|0.000|0.000|0|0.000|0.000";
            ledger.GameStarted(room);
            string pick = ledger.PopupPick(room, 3);
            Assert.Equal("pick1.3", pick);
            // The popup opens before the carrier: nothing to paint yet, the face is owed.
            Assert.Null(ledger.Show(room, 2, pick, 0));
            // A publish made outside a pick binds to no popup.
            Assert.Null(ledger.Arrived(room, 2, face, pick, 1));
            string bound = PopupCarrierLedger.BoundFace(face, pick);
            Assert.Equal(bound, ledger.Arrived(room, 2, bound, pick, 2));
            ledger.Applied(2, true, 2);

            // The next pick finds only the older pick's carrier: owed again, then lapsed after 10 s.
            string next = ledger.PopupPick(room, 4);
            Assert.Null(ledger.Show(room, 2, next, 10));
            Assert.Null(ledger.Tick(room, 20));
            Assert.Null(ledger.Note);
            Assert.Null(ledger.Tick(room, 20.5));
            Assert.Contains("is no longer owed", ledger.Note);
        }
    }
}
