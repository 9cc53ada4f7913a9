/*
 * Checks the local player's per-match counters that GameStateWatcher exposes: shots fired, hits
 * landed, hits and damage taken, and blocks activated and successful. Each test first calls
 * OnlineMatch to build a fresh room with three fighters and start the game. It then drives guns,
 * hits, damage and blocks directly and reads the counters back. Tracking ends when isPlaying
 * drops.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The local player's match counters, fed by the shot, hit and block patches.
    public class MatchCounterTests
    {
        /// <summary>
        /// Static and shared by every test; OnlineMatch reassigns all three, so a test must call it
        /// before touching them.
        /// </summary>
        private static Player me, enemy, mate;

        /// <summary>
        /// Resets the world, then builds the local fighter (1001), the remote Enemy (2001,
        /// World.Ids(1)) at x 5 and the remote Mate (3001, World.Ids(0)) at x 6. One step before
        /// StartGame lets the fighters come up, and one step after lets the match start before
        /// anything is counted.
        /// </summary>
        private static void OnlineMatch()
        {
            World.Reset();
            PhotonHost.EnterRoom("ranked_match");
            me = World.Fighter(World.Local, 1001);
            enemy = World.Fighter(PhotonHost.AddRemotePlayer(2, "Enemy", World.Ids(1)), 2001, x: 5f);
            mate = World.Fighter(PhotonHost.AddRemotePlayer(3, "Mate", World.Ids(0)), 3001, x: 6f);
            EngineLoop.Step();
            GM_ArmsRace.instance.StartGame();
            EngineLoop.Step();
        }

        /// <summary>
        /// Fires the local gun once and returns the last ProjectileHit found, which the tests treat
        /// as the bullet this shot made; forced goes straight to Attack.
        /// </summary>
        private static ProjectileHit Fire(bool forced = false)
        {
            me.data.weaponHandler.gun.Attack(1f, forced);
            ProjectileHit[] bullets = Object.FindObjectsOfType<ProjectileHit>();
            return bullets[bullets.Length - 1];
        }

        [Fact]
        public void LocalBulletThatHitsCountsAndTheMatchEndReportsIt()
        {
            OnlineMatch();
            Assert.True(GameStateWatcher.IsTracking);
            // The hit names 2001, the number the enemy fighter was built with, and passes false as
            // its final argument.
            Fire().RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 2001, -1, false);
            Assert.Equal(1, GameStateWatcher.LocalBulletsFiredThisMatch);
            Assert.Equal(1, GameStateWatcher.LocalBulletsHitThisMatch);

            // Dropping isPlaying and stepping once ends tracking and writes the summary line with
            // the totals.
            GameManager.instance.isPlaying = false;
            EngineLoop.Step();
            Assert.False(GameStateWatcher.IsTracking);
            Assert.Contains("[MATCH] tracking ended: fired=1 hit=1", Host.Log);
        }

        [Fact]
        public void OnlyDeliberateUnblockedHitsOnEnemiesOfTheCurrentGenerationCount()
        {
            OnlineMatch();
            // Neither counter moves for a forced shot, which is why four shots leave fired at 3.
            Fire(forced: true).RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 2001, -1, false);
            // 3001 is the teammate, so this hit is not counted.
            Fire().RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 3001, -1, false);
            // Same enemy as a counted hit, but with the final argument true; not counted.
            Fire().RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 2001, -1, true);
            ProjectileHit old = Fire();
            // ResetCharacters between firing and hitting leaves this bullet from an earlier
            // generation, so its hit is ignored.
            PlayerManager.instance.ResetCharacters();
            old.RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 2001, -1, false);
            Assert.Equal(3, GameStateWatcher.LocalBulletsFiredThisMatch);
            Assert.Equal(0, GameStateWatcher.LocalBulletsHitThisMatch);

            // Outside a tracked match nothing moves, and the bullet is not marked counted.
            GameManager.instance.isPlaying = false;
            EngineLoop.Step();
            // Tracking is off after the step above, so this shot moves neither counter.
            Fire().RPCA_DoHit(default(Vector2), default(Vector2), default(Vector2), 2001, -1, false);
            Assert.Equal(3, GameStateWatcher.LocalBulletsFiredThisMatch);
            Assert.Equal(0, GameStateWatcher.LocalBulletsHitThisMatch);
        }

        [Fact]
        public void HitsTakenFromRemotePlayersAndBlocksAreCounted()
        {
            OnlineMatch();
            // Damage from the enemy counts once, with the vector's length 20 as the damage; the
            // self-inflicted call after it adds to neither counter.
            me.data.healthHandler.TakeDamage(new Vector2(20f, 0f), default(Vector2), null, enemy);
            me.data.healthHandler.TakeDamage(new Vector2(20f, 0f), default(Vector2), null, me);
            Assert.Equal(1, GameStateWatcher.LocalHitsTakenThisMatch);
            Assert.Equal(20f, GameStateWatcher.LocalDamageTakenThisMatch);

            Block block = me.data.block;
            block.counter = 0f;
            // Of these two TryBlock calls, one with the counter at 0 and one at the full cooldown,
            // only one counts as an activation.
            block.TryBlock();
            block.counter = block.cooldown;
            block.TryBlock();
            // DoBlock on the local block raises both the plain and the user success counters; the
            // enemy's DoBlock moves neither.
            block.DoBlock(null, default(Vector3), default(Vector3));
            enemy.data.block.DoBlock(null, default(Vector3), default(Vector3));
            Assert.Equal(1, GameStateWatcher.LocalBlocksActivatedThisMatch);
            Assert.Equal(1, GameStateWatcher.LocalBlocksSuccessfulThisMatch);
            Assert.Equal(1, GameStateWatcher.LocalUserBlocksSuccessfulThisMatch);
        }
    }
}
