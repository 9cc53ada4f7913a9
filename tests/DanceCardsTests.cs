/*
 * Each test drives a class through its static Dev lever or toggle, advances engine time with
 * EngineLoop.Step or Run, and reads the outcome from static properties, on-screen texts or the new
 * tail of Host.Log. Dancer builds the local fighter rig that dances move, Menu builds a character
 * creator whose faces the portrait tests read, and Texts collects the text under one UI root. All
 * these classes keep global state, so most tests begin or end with World.Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The dances, the player cards, the showcase and the session report, each through the member
    // its test lever calls; then the rules these classes add to the libraries they stand on.
    public class DanceCardsTests
    {
        // The local fighter with the rig a dance moves: the body's wobble point and an arm target.
        private static Player Dancer(out Transform wobble, out Transform armTarget)
        {
            // Reset first so dances, fighters or rooms left by an earlier test do not carry over.
            World.Reset();
            Player p = World.Fighter(World.Local, 901);
            var body = new GameObject("Wobble");
            body.transform.parent = p.transform;
            // The wobble component marks this child as the body point a dance lifts; the preview
            // test checks that its y rises.
            body.AddComponent<PlayerWobblePosition>();
            var target = new GameObject("ArmTarget");
            target.transform.parent = p.transform;
            var arm = new GameObject("Arm");
            arm.transform.parent = p.transform;
            // The arm target is a sibling the IK arm follows; a dance moves it on x.
            arm.AddComponent<IKArmMove>().target = target.transform;
            // One frame passes so the new components have run before the caller records the rig's
            // home positions.
            EngineLoop.Step();
            wobble = body.transform;
            armTarget = target.transform;
            return p;
        }

        private static CharacterCreatorHandler Menu(int faces)
        {
            var cch = new GameObject("Menu").AddComponent<CharacterCreatorHandler>();
            // Face i is built with i as its first id and i + 10 as its third, so slot 0 reads back
            // as eyes 0 and mouth 10 in the portrait test.
            cch.playerFaces = Enumerable.Range(0, faces)
                .Select(i => PlayerFace.CreateFace(i, Vector2.zero, i + 10, Vector2.zero, 0, Vector2.zero, 0, Vector2.zero)).ToArray();
            return cch;
        }

        private static string[] Texts(string root) =>
            UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Where(t => t.transform.root.gameObject.name == root).Select(t => t.text).ToArray();

        [Fact]
        public void ADancePreviewTogglesOnAndOff()
        {
            Dancer(out Transform wobble, out Transform arm);
            // Home positions are taken before the preview starts, so the test can show that the
            // dance moves the rig and then puts it back.
            Vector3 home = wobble.position, armHome = arm.position;
            DanceEmotes.TogglePreview("3");
            EngineLoop.Run(0.25f);
            Assert.Equal(1, DanceEmotes.ActiveCount);
            Assert.True(wobble.position.y > home.y);
            Assert.True(arm.position.x != armHome.x);
            // Toggling the same id a second time turns the preview off and restores both positions
            // exactly.
            DanceEmotes.TogglePreview("3");
            EngineLoop.Step();
            Assert.Equal(0, DanceEmotes.ActiveCount);
            Assert.Equal(home.y, wobble.position.y);
            Assert.Equal(armHome.x, arm.position.x);
            Assert.Contains("[DANCE] preview 3 ended: preview off", Host.Log);
            World.Reset();
        }

        [Fact]
        public void SeededTilesActedOnEndAsThePlayerCardRulesSay()
        {
            World.Reset();
            // Tiles a and b plus a group of a, a and c: a appears three times, so the dupes pass
            // keeps one a and turns the other two into shards.
            PlayerCardsUI.DevSeedTiles("a,b|a,a,c");
            PlayerCardsUI.DevAct("dupes");
            // Each face keeps one copy; the pack's two extra a's become shards.
            Assert.Equal(new[] { "a", "b", "c" }, PlayerCardsUI.Tiles.Select(t => t.Name));
            Assert.Equal(2, PlayerCardsUI.Shards);
            // A second pass finds nothing left to turn in, so the shard count stays at 2.
            PlayerCardsUI.DevAct("dupes");
            Assert.Equal(2, PlayerCardsUI.Shards);
            PlayerCardsUI.DevAct("sort");
            Assert.Equal(BinderSortRules.Mode.Rarity, PlayerCardsUI.Sort);
            // Offer positions count from one: offer:2 puts Tiles[1] on the give side, which is the
            // print id the digest below uses.
            PlayerCardsUI.DevAct("offer:2");
            PlayerCardsUI.DevAct("propose:22222222222222222");
            // The digest is computed again from the local id, the one given print, the partner and
            // an empty take list, and must match the one the proposal logged.
            string digest = PcTradeRules.Digest(GameStateWatcher.LocalSteamId, new[] { PlayerCardsUI.Tiles[1].PrintId }, "22222222222222222", new string[0]);
            Assert.NotNull(digest);
            Assert.Contains("[PC] proposal to 22222222222222222: pctl1|", Host.Log);
            Assert.Contains(" digest " + digest, Host.Log);
        }

        [Fact]
        public void AShowcaseRotationWalksTheScriptOnce()
        {
            World.Reset();
            var clock = Stopwatch.StartNew();
            // Waits up to 8 seconds, stepping the loop, for the player stats to arrive, because
            // the rotation takes its metrics from them.
            while (ApiClient.PlayerStats == null && clock.ElapsedMilliseconds < 8000) { EngineLoop.Step(); Thread.Sleep(2); }
            // Only log text written after this offset is read, so earlier rotations cannot match.
            int from = Host.Log.Length;
            IdleShowcase.DevRunOneRotation();
            EngineLoop.Run(80f);
            // The stats carry rating, wins and losses; with no candidates only the first metric
            // and neither profile shows.
            string[] lines = Host.Log.Substring(from).Split('\n').Where(l => l.Contains("[SHOWCASE]")).Select(l => l.Substring(l.IndexOf("[SHOWCASE]")).Trim()).ToArray();
            // Of 8 planned views, two metrics and both profiles are skipped with no candidates: 8
            // − 2 − 2 = 4 views shown.
            Assert.Equal(new[]
            {
                "[SHOWCASE] rotation: 8 views, 3 metrics, 0 candidates",
                "[SHOWCASE] home 0",
                "[SHOWCASE] metric 1/3: rating",
                "[SHOWCASE] 2v2 0",
                "[SHOWCASE] ffa 0",
                "[SHOWCASE] rotation done after 4 views",
                "[SHOWCASE] overlay ownership released",
            }, lines);
            Assert.False(IdleShowcase.Running);
        }

        [Fact]
        public void ASessionReportDirectiveShowsWhatTheRulesDerive()
        {
            // Worked: a wins g1 (5–3) and g3 (5–1), b wins g2 (5–2), so wins are 2 and 1; Ann's
            // points are 10 + 4 + 10 = 24 against Bo's 6 + 10 + 2 = 18.
            const string envelope = "{\"v\":1,\"kind\":\"ranked\",\"players\":[{\"id\":\"a\",\"name\":\"Ann\"},{\"id\":\"b\",\"name\":\"Bo\"}],\"games\":["
                + "{\"match_id\":\"g1\",\"scores\":{\"a\":5,\"b\":3},\"points\":{\"a\":10,\"b\":6}},"
                + "{\"match_id\":\"g2\",\"scores\":{\"a\":2,\"b\":5},\"points\":{\"a\":4,\"b\":10}},"
                + "{\"match_id\":\"g3\",\"scores\":{\"a\":5,\"b\":1},\"points\":{\"a\":10,\"b\":2}}]}";
            World.Reset();
            SessionReportView.DevDirective(envelope);
            Assert.Equal(new[] { 2, 1 }, SessionReportView.Shown.Set.Wins);
            string[] screen = Texts("CompetitiveRounds_SessionReport");
            Assert.Contains("Session report: 3 games", screen);
            // The games carry no kills, so the kills column shows a dash.
            Assert.Contains("Ann: 2 wins, points 24/18, kills -", screen);
            Assert.Contains("Bo: 1 wins, points 18/24, kills -", screen);
            SessionReportView.DevDirective("close");
            Assert.Empty(Texts("CompetitiveRounds_SessionReport"));
        }

        // Dances: a fight ends a dance but not a preview, a dance refuses without a dancer or a
        // window, a rig without an arm leaves that channel dead, and leaving the room ends all.
        [Fact]
        public void DancesKeepToTheWindowTheRigAndTheRoom()
        {
            Player me = Dancer(out Transform wobble, out _);
            // Id 0 is refused while id 4 installs on the same dancer.
            Assert.False(DanceEmotes.DevInstallLocal(0));
            Assert.True(DanceEmotes.DevInstallLocal(4));
            // With a battle on, a new dance is refused and the next step ends the one already
            // playing; a preview still starts.
            GameManager.instance.battleOngoing = true;
            Assert.False(DanceEmotes.DevInstallLocal(4));
            EngineLoop.Step();
            Assert.Equal(0, DanceEmotes.ActiveCount);
            DanceEmotes.TogglePreview("2");
            EngineLoop.Step();
            Assert.Equal(1, DanceEmotes.ActiveCount);
            GameManager.instance.battleOngoing = false;
            // One dance a player: the installed dance replaces the preview.
            Assert.True(DanceEmotes.DevInstallLocal(5));
            Assert.Equal(1, DanceEmotes.ActiveCount);
            // With the arm object destroyed, the rig reinstalled after leaving the room has a dead
            // arm channel and a live wobble channel.
            UnityEngine.Object.Destroy(me.GetComponentInChildren<IKArmMove>(true).gameObject);
            DanceEmotes.OnRoomLeft();
            DanceEmotes.DevInstallLocal(5);
            EngineLoop.Step();
            Assert.Equal(1, DanceEmotes.ActiveCount);
            Assert.False(DanceEmotes.WobbleChannelDead);
            Assert.True(DanceEmotes.ArmChannelDead);
            DanceEmotes.OnRoomLeft();
            Assert.Equal(0, DanceEmotes.ActiveCount);
            World.Reset();
            // After the reset there is no local fighter, so the install is refused.
            Assert.False(DanceEmotes.DevInstallLocal(5));
            Assert.Equal(new Vector3(0f, 0f, 0f), PlayerCardMotion.At("0", 0.25f));
        }

        // Portraits: warmed a slot a frame only while a dance plays, dropped with the host, and
        // the preset-slot sentinel passes on a loaded menu and fails before it.
        [Fact]
        public void PortraitsWarmWithADanceAndTheSentinelChecksTheSlots()
        {
            CharacterCreatorHandler cch = Menu(3);
            int from = Host.Log.Length;
            // The finally block destroys the menu and resets the world even when an assert fails,
            // so later tests do not find this menu.
            try
            {
                PortraitRender.DevRun("0");
                // Once the host is gone the renderer is dropped, so the shot right after finds no
                // portrait.
                PortraitRender.OnHostDestroyed(Host.Plugin);
                PortraitRender.DevShot("0");
                EngineLoop.Step();
                Assert.Contains("[PC] shot 0: no portrait rendered", Host.Log.Substring(from));
                Dancer(out _, out _);
                // Portraits are warmed only while a dance plays, so the preview is started before
                // the shots.
                DanceEmotes.TogglePreview("1");
                EngineLoop.Step();
                PortraitRender.DevShot("0");
                // One frame warms one slot, so slot 0 has a portrait and slot 2 does not yet.
                PortraitRender.DevShot("2");
                Assert.Contains("[PC] shot slot 0: eyes 0 mouth 10 details 0/0", Host.Log.Substring(from));
                Assert.Contains("[PC] shot 2: no portrait rendered", Host.Log.Substring(from));
                DanceEmotes.StopPreview();
                PortraitRender.DevPresetSlotSentinelTest();
                Assert.Contains("[PRESET-SLOT-SENTINEL] PASS: 3 preset slots, 3 option ids", Host.Log.Substring(from));
                // With no faces the sentinel finds 0 preset slots and logs FAIL.
                cch.playerFaces = new PlayerFace[0];
                PortraitRender.DevPresetSlotSentinelTest();
                Assert.Contains("[PRESET-SLOT-SENTINEL] FAIL: 0 preset slots", Host.Log.Substring(from));
            }
            finally
            {
                UnityEngine.Object.Destroy(cch.gameObject);
                World.Reset();
            }
        }

        // Cards, showcase and report: a tile goes on the give side once and the side holds five;
        // taking the overlay back stops a rotation at its next view; a directive that is no
        // envelope shows nothing; a watched set is a mode and its roster.
        [Fact]
        public void TheGiveSideTheShowcaseReleaseAndTheReportLevers()
        {
            World.Reset();
            PlayerCardsUI.DevSeedTiles("a,b,c,d,e,f");
            PlayerCardsUI.DevAct("offer:1");
            // Offering the same tile again does not add a second copy.
            PlayerCardsUI.DevAct("offer:1");
            // Tiles 2 to 6 are offered, but the side holds five, so f is left off.
            for (int i = 2; i <= 6; i++) PlayerCardsUI.DevAct("offer:" + i);
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, PlayerCardsUI.Give.Select(id => PlayerCardsUI.Tiles.Find(t => t.PrintId == id).Name));

            int from = Host.Log.Length;
            IdleShowcase.DevRunOneRotation();
            // Taking ownership back right after the start stops the rotation at its next view,
            // after one view.
            NativeUI.ReleaseShowcaseOwnership();
            EngineLoop.Run(19f);
            Assert.False(IdleShowcase.Running);
            Assert.Contains("[SHOWCASE] rotation taken back after 1 views", Host.Log.Substring(from));

            // A directive that is no envelope leaves the report closed.
            SessionReportView.DevDirective("page");
            Assert.False(SessionReportView.IsOpen);

            PostSessionReport.DevWatchSet("2v2:a,b,c,d");
            Assert.Equal("2v2", PostSessionReport.WatchedMode);
            Assert.Equal(new[] { "a", "b", "c", "d" }, PostSessionReport.WatchedIds);
            // A set that is not taken leaves the watched mode as 2v2.
            PostSessionReport.DevWatchSet("1v1:a,b,c");
            Assert.Equal("2v2", PostSessionReport.WatchedMode);
        }
    }
}
