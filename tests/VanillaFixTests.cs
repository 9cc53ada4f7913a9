/*
 * Exercises the game fixes through the game's own entry points, with no direct calls into the fix
 * code. Each test rebuilds the scene with World, usually enters a room and spawns fighters, then
 * drives frames with EngineLoop before checking game state and the lines written to Host.Log.
 * World, PhotonHost and Host are static and shared, so every test starts with World.Reset, either
 * directly or through LocalFighterInRoom. A fighter's Player.Start only runs after a frame step,
 * so steps come before anything that depends on the players list.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The vanilla fixes, applied at the start, on the game stand-in.
    public class VanillaFixTests
    {
        // Stands in for the text component of a nametag.
        private sealed class TextMeshProUGUI : MonoBehaviour
        {
            public string text { get; set; }
        }

        /// <summary>
        /// Resets the scene, joins the named room and spawns a local fighter with view id 1001 on
        /// team 0. The single Step lets that fighter's Start run before the caller uses it.
        /// </summary>
        private static Player LocalFighterInRoom(string room = "ranked_1")
        {
            World.Reset();
            PhotonHost.EnterRoom(room);
            Player me = World.Fighter(World.Local, 1001);
            EngineLoop.Step();
            return me;
        }

        [Fact]
        public void SawOrdersTheDeadFirstForItsUpdateOnlyWhenEveryFighterRunsTheFix()
        {
            World.Reset();
            // Marks the compatibility check done and stages the local capability. The remote
            // seat's property, set later, is then what changes between the two Update calls.
            Plugin.compatCheckComplete = true;
            SawTargetSync.StageCapability("test");
            PhotonHost.EnterRoom("ranked_saw");
            var other = PhotonHost.AddRemotePlayer(2, "Other", World.Ids(1));
            Player owner = World.Fighter(World.Local, 1001, x: 0f);
            // Both targets are on the remote seat's team 1. The living one, at x 1, is nearer the
            // owner at x 0 than the dead one at x 2.
            Player living = World.Fighter(other, 2001, x: 1f, team: 1);
            Player dead = World.Fighter(other, 2002, x: 2f, team: 1);
            EngineLoop.Step();
            dead.data.dead = true;
            Saw saw = new GameObject("Saw").AddComponent<Saw>();
            saw.owner = owner;
            // Snapshot of the shared players list. It is compared after the second Update to show
            // that any reordering done for the saw was put back.
            var before = new List<Player>(PlayerManager.instance.players);

            // The remote seat has not advertised the fix: vanilla order.
            saw.Update();
            Assert.Same(living, saw.target);

            // Once the remote seat advertises the capability, every fighter runs the fix, and the
            // next Update picks the dead fighter first.
            other.SetCustomProperties(new Hashtable { { SawTargetSync.CapabilityProp, SawTargetSync.CapabilityValue } });
            saw.Update();
            Assert.Same(dead, saw.target);
            Assert.Equal(before, PlayerManager.instance.players);
            Assert.Contains("[SAW-TARGET] masked/restored same-list=true same-count=true same-members=true", Host.Log);
        }

        [Fact]
        public void RemotePlayerStartWaitsForItsIdsThenRuns()
        {
            LocalFighterInRoom();
            // The late seat joins with no id properties, so its fighter's Start is held. After two
            // frames it is still missing from the players list.
            var late = PhotonHost.AddRemotePlayer(3, "Late");
            Player body = World.Fighter(late, 3001);
            EngineLoop.Step();
            EngineLoop.Step();
            Assert.DoesNotContain(body, PlayerManager.instance.players);

            // Publishing ids 1/1 releases the held Start on the next frame, and the fighter takes
            // PlayerID 1 from the property.
            late.SetCustomProperties(World.Ids(1));
            EngineLoop.Step();
            Assert.Contains(body, PlayerManager.instance.players);
            Assert.Equal(1, body.PlayerID);
            Assert.Contains("[VANILLA-FIX] p_id/t_id landed after", Host.Log);
        }

        [Fact]
        public void RemotePlayerWhoseIdsNeverLandTakesTheMasterRuleSlotInATwoFighterRoom()
        {
            LocalFighterInRoom();
            var silent = PhotonHost.AddRemotePlayer(4, "Silent");
            Player body = World.Fighter(silent, 4001);
            // Seeding 7 shows that the derived slot overwrites whatever id the body already
            // carried.
            body.m_playerID = 7;
            // Six seconds of frames runs past the five-second wait named in the expected log line,
            // so the slot is derived rather than read.
            EngineLoop.Run(6f);
            Assert.Contains(body, PlayerManager.instance.players);
            // The local seat is master, so the silent owner takes slot 1.
            Assert.Equal(1, body.PlayerID);
            Assert.Contains("never published p_id/t_id in 5s — deriving slot 1", Host.Log);
        }

        [Fact]
        public void OverpowerSkipsATargetWithoutHealthAndAHitWithoutSpawner()
        {
            Player me = LocalFighterInRoom();
            var blast = new GameObject("Overpower").AddComponent<Explosion_Overpower>();
            CharacterData crate = new GameObject("Crate").AddComponent<CharacterData>();
            // The crate has no HealthHandler, so the first hit is skipped. The second hit, on the
            // local fighter, is skipped because the blast has no SpawnedAttack yet.
            blast.HitPlayer(crate);
            blast.HitPlayer(me.data);
            Assert.Equal(100f, me.data.health);
            Assert.Contains("Overpower skipped a non-player target in the blast (no HealthHandler)", Host.Log);
            Assert.Contains("Overpower skipped a hit with no spawner data (spawned=False)", Host.Log);

            // With a spawner attached the same hit lands, and health drops from 100 to 70.
            blast.gameObject.AddComponent<SpawnedAttack>().spawner = me;
            blast.HitPlayer(me.data);
            Assert.Equal(70f, me.data.health);
        }

        [Fact]
        public void ExplosionFaultOnOneColliderIsSwallowed()
        {
            World.Reset();
            var blast = new GameObject("Explosion").AddComponent<Explosion>();
            Collider2D wall = new GameObject("Wall").AddComponent<Collider2D>();
            // The bare wall collider makes DoExplosionEffects throw a NullReferenceException. The
            // test passes only because that fault is caught and logged instead of escaping the
            // call.
            blast.DoExplosionEffects(wall, 1f, 0f);
            Assert.Contains("DoExplosionEffects threw NullReferenceException for one collider", Host.Log);
        }

        [Fact]
        public void CardDealOntoADeadOfferPrunesItFirstAndAMixedOneWaitsThenDeals()
        {
            World.Reset();
            CardChoice choice = new GameObject("CardChoice").AddComponent<CardChoice>();
            var old = new GameObject("Old card");
            choice.spawnedCards.Add(old);
            // Destroying the only entry leaves a dead reference in spawnedCards. The deal has to
            // prune it before it adds its five new cards.
            UnityEngine.Object.Destroy(old);
            choice.StartCoroutine(choice.ReplaceCards(null, false));
            // A fifth of a second of frames is enough for the coroutine to finish this deal.
            EngineLoop.Run(0.2f);
            Assert.Equal(5, choice.spawnedCards.Count);
            Assert.DoesNotContain(choice.spawnedCards, c => c == null);
            Assert.Contains("CardChoice pruned 1 destroyed entr(ies) from spawnedCards", Host.Log);

            // A live previous offer holds the deal until it is gone.
            var live = new List<GameObject>(choice.spawnedCards);
            // A second deal is started while the previous five cards are still alive. After one
            // frame the count is unchanged and isPlaying is still true, so the deal is waiting.
            choice.StartCoroutine(choice.ReplaceCards(null, false));
            EngineLoop.Step();
            Assert.Equal(5, choice.spawnedCards.Count);
            Assert.True(choice.isPlaying);
            // Destroying every held card while the deal waits leaves only dead entries. The log
            // reports the list as emptied, and then five fresh cards are dealt.
            foreach (GameObject card in live) UnityEngine.Object.Destroy(card);
            EngineLoop.Run(2.5f);
            Assert.Equal(5, choice.spawnedCards.Count);
            Assert.DoesNotContain(choice.spawnedCards, c => c == null);
            Assert.Contains("every remaining entry had died meanwhile, so the list was emptied", Host.Log);
        }

        [Fact]
        public void EmptyFirstTeamSlotFallsBackToAnotherPlayer()
        {
            Player me = LocalFighterInRoom();
            // Team 5 has no fighter, so both lookups fall back. The colour index comes out as 2,
            // matching the local fighter's id, and the first player is the local fighter.
            me.m_playerID = 2;
            Assert.Equal(2, PlayerManager.instance.GetColorFromTeam(5).index);
            Assert.Same(me, PlayerManager.instance.GetFirstPlayerInTeam(5));
            // With the players list empty, team -1 yields colour index 3 and team 0 yields no
            // player at all.
            PlayerManager.instance.players.Clear();
            Assert.Equal(3, PlayerManager.instance.GetColorFromTeam(-1).index);
            Assert.Null(PlayerManager.instance.GetFirstPlayerInTeam(0));
        }

        [Fact]
        public void PlaceholderNicknameIsRepairedFromSteamAndTheLabelFollows()
        {
            Player me = LocalFighterInRoom();
            var label = new GameObject("Name");
            label.transform.parent = me.transform;
            TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
            label.AddComponent<PlayerName>();
            // The nickname is set to the placeholder text and a Steam persona name is supplied.
            // After an explicit check request and a frame, both the network nickname and the
            // nametag read the persona name.
            PhotonNetwork.NickName = "PlayerName";
            Steamworks.SteamFriends.PersonaName = "Ada";
            EngineLoop.Step();
            PlayerNicknameRepairDriver.RequestImmediateCheck();
            EngineLoop.Step();
            Assert.Equal("Ada", PhotonNetwork.NickName);
            Assert.Equal("Ada", text.text);
            Assert.Contains("[VANILLA-FIX] PlayerNicknameRepair healed the local actor nickname", Host.Log);
        }

        [Fact]
        public void StartGameScrubsDeadCardHandlersAndReadiesBlocksInACompetitiveRoom()
        {
            Player me = LocalFighterInRoom();
            Card card = new GameObject("Card").AddComponent<Card>();
            int calls = 0;
            // There are two subscribers: a live lambda and the handler of a card that is then
            // destroyed. StartGame must leave only the lambda in the invocation list.
            me.data.block.BlockAction += t => calls++;
            me.data.block.BlockAction += card.OnBlock;
            UnityEngine.Object.Destroy(card);
            // Zeroing the counter shows that StartGame readies the block by setting the counter to
            // the block's cooldown.
            me.data.block.counter = 0f;
            GM_ArmsRace.instance.StartGame();
            Assert.Equal(me.data.block.cooldown, me.data.block.counter);
            Assert.Single(me.data.block.BlockAction.GetInvocationList());
            Assert.Contains("[BLOCK-RESET] StartGame v2: scrubbed 1 zombie delegate entry(ies) across 1 player(s) (competitive=True)", Host.Log);
        }

        // A card that hooked the block and was destroyed without unhooking.
        private sealed class Card : MonoBehaviour
        {
            public void OnBlock(BlockTrigger.BlockTriggerType t) { }
        }

        [Fact]
        public void ForcesOnAnInactivePlayerAreSkipped()
        {
            Player me = LocalFighterInRoom();
            // Both forces sent while the object is inactive are ignored. Only the one sent after
            // reactivation counts, so forcesTaken ends at 1.
            me.gameObject.SetActive(false);
            me.data.healthHandler.RPCA_SendForceOverTime(new Vector2(1f, 0f), 1f);
            me.data.healthHandler.RPCA_SendForceTowardsPointOverTime(1f, default(Vector3), 1f);
            me.gameObject.SetActive(true);
            me.data.healthHandler.RPCA_SendForceOverTime(new Vector2(1f, 0f), 1f);
            Assert.Equal(1, me.data.healthHandler.forcesTaken);
        }
    }
}
