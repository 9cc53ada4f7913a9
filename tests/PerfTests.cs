/*
 * Switches each patch in PerfPatches by id, sets up the game objects a patch guards and counts
 * whether the guarded behavior ran. The constructor resets the world, and Dispose switches every
 * patch back on except OOB, which it leaves off, so each test starts from those settings.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The performance patches and their config toggles.
    public class PerfTests : IDisposable
    {
        public PerfTests()
        {
            World.Reset();
        }

        public void Dispose()
        {
            foreach (string id in PerfPatches.Ids) PerfPatches.SetPatch(id, id != "OOB");
        }

        /// <summary>
        /// Makes or reuses the particle system and steps once so the calls land in a fresh frame.
        /// It then zeroes played, makes the requested number of bullet-hit calls in that frame and
        /// returns how many played.
        /// </summary>
        private static int BulletHitsPlayedInOneFrame(int calls)
        {
            DynamicParticles particles = DynamicParticles.instance ?? new GameObject("Particles").AddComponent<DynamicParticles>();
            EngineLoop.Step();
            particles.played = 0;
            for (int i = 0; i < calls; i++) particles.PlayBulletHit(10f, null);
            return particles.played;
        }

        [Fact]
        public void ToggleInTheConfigDecidesWhetherTheOriginalRuns()
        {
            // With the cap on, 3 requests in one frame play only 2.
            Assert.Equal(2, BulletHitsPlayedInOneFrame(3));

            // With the cap off, all 3 play, the false value is written to the plugin's config file
            // and NativeUI.Dirty is set.
            PerfPatches.SetPatch("BulletCap", false);
            Assert.Equal(3, BulletHitsPlayedInOneFrame(3));
            Assert.Contains("PerfBulletHitParticleCap = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg")));
            Assert.True(NativeUI.Dirty);
        }

        [Fact]
        public void MasterSwitchOffRestoresEveryGuardedOriginal()
        {
            StunPlayer stray = new GameObject("Stun").AddComponent<StunPlayer>();
            RayHitBulletSound sound = new GameObject("Sound").AddComponent<RayHitBulletSound>();
            // Both calls return while the guard patches are on; with Master off, the unpatched
            // methods run on these bare objects and throw.
            stray.Go();
            sound.DoHitEffect();

            PerfPatches.SetPatch("Master", false);
            Assert.Throws<NullReferenceException>(() => stray.Go());
            Assert.Throws<NullReferenceException>(() => sound.DoHitEffect());
        }

        [Fact]
        public void PoolClampAndMenuSkipHoldOnlyDuringAMatch()
        {
            var prefab = new GameObject("Bullet");
            MenuControllerHandler menu = new GameObject("Menu").AddComponent<MenuControllerHandler>();
            EngineLoop.Step();
            // Outside a match, a pool asked for 10 keeps 10 and the menu updates once per step.
            // During a match the pool keeps 4, and the menu update is skipped unless the escape
            // menu is open.
            Assert.Equal(10, new ObjectPool(prefab, 10, null).pooled.Count);
            int updates = menu.updates;
            EngineLoop.Step();
            Assert.Equal(updates + 1, menu.updates);

            GameManager.instance.isPlaying = true;
            EngineLoop.Step();
            Assert.Equal(4, new ObjectPool(prefab, 10, null).pooled.Count);
            updates = menu.updates;
            EngineLoop.Step();
            Assert.Equal(updates, menu.updates);
            EscapeMenuHandler.isEscMenu = true;
            EngineLoop.Step();
            EscapeMenuHandler.isEscMenu = false;
            Assert.Equal(updates + 1, menu.updates);
            UnityEngine.Object.Destroy(menu.gameObject);
        }

        [Fact]
        public void OwnBulletFarOffScreenIsDespawnedAfterTwoChecks()
        {
            // OOB is left off by Dispose, so this test turns it on itself.
            PerfPatches.SetPatch("OOB", true);
            World.MainCamera();
            Photon.Pun.PhotonHost.EnterRoom("ranked_oob");
            Player me = World.Fighter(World.Local, 1001);
            ProjectileHit bullet = new GameObject("Bullet").AddComponent<ProjectileHit>();
            bullet.ownPlayer = me;
            bullet.transform.position = new Vector3(-100f, 0f, 0f);
            EngineLoop.Step();
            // Unity's overloaded == reports destroyed objects as null. One step leaves the bullet
            // at x -100 in place, and 0.6 s of engine time removes it.
            Assert.True(bullet != null);
            EngineLoop.Run(0.6f);
            Assert.True(bullet == null);
        }
    }
}
