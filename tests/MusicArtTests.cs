/*
 * Music tests put a track file in the music folder and drive match state, focus, menu mode and
 * config values through EngineLoop. They then read the MusicEngine source's clip and volume and
 * the log, comparing volumes against Expected, the slider gain times the track's own gain. Art
 * tests build an ArtHandler over two arts with known bloom, chromatic aberration and a light,
 * change the MapPhysicalColorPatch settings and read those objects back. Settings, broadcast
 * identity and focus are static, so each test puts them back in a finally block.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The mod's music (MusicEngine on MusicLevels) and the map art's settings (the ArtHandler
    // patches, MapPhysicalColorPatch, MapColorState).
    public class MusicArtTests
    {
        /// <summary>
        /// The track every music test uses; its name without the extension is what the credit strip
        /// shows.
        /// </summary>
        private const string Track = "mus_ar_07_another_round.ogg";

        // The catalog's track lies in the music folder and is loaded.
        private static void TrackOnDisk()
        {
            World.Reset();
            Directory.CreateDirectory(MusicAssets.Folder);
            // Three bytes under the track's name; the helper only checks that the name appears in
            // Clips after a tenth of a second of engine time.
            File.WriteAllBytes(Path.Combine(MusicAssets.Folder, Track), new byte[] { 1, 2, 3 });
            MusicAssets.Initialize();
            EngineLoop.Run(0.1f);
            Assert.True(MusicAssets.Clips.ContainsKey(Track));
        }

        // Leaves the menu (if one is up) for a match, or goes back to it.
        private static void InMatch(bool on, MainMenuHandler menu = null)
        {
            // The menu object is shown exactly when leaving the match; the second of engine time
            // lets fades and polling run.
            if (menu != null) menu.gameObject.SetActive(!on);
            GameManager.instance.isPlaying = on;
            EngineLoop.Run(1f);
        }

        /// <summary>
        /// Returns only the log written since mark, so a Contains cannot match lines left by
        /// earlier tests.
        /// </summary>
        private static string Since(int mark) => Host.Log.Substring(mark);

        // The test levers act only on the broadcast identity: the server makes this client it.
        private static void BroadcastIdentity(bool on)
        {
            // A session token must exist before the server is asked. The method returns only once
            // IsBroadcastIdentity equals on, so later lever asserts run in the new mode.
            ApiTests.Until(() => !string.IsNullOrEmpty(SteamAuth.SessionToken));
            ApiTests.Server.SetBroadcast(ApiTests.Me, on);
            SteamAuth.Reject();
            ApiTests.Until(() => BroadcastMode.IsBroadcastIdentity == on);
            EngineLoop.Run(0.2f);
        }

        private static float Expected(int percent)
        {
            // The bool TryTrackGain returns is not checked; gain is whatever it outputs. For
            // example, percent 41 gives SliderGain(41) times that gain.
            MusicLevels.TryTrackGain(Track, out float gain);
            return MusicLevels.SliderGain(percent) * gain;
        }

        [Fact]
        public void MusicLevelIsMigratedOnceAndReachesTheSource()
        {
            TrackOnDisk();
            // A legacy-default level with the migrated flag cleared is the case Initialize
            // rewrites once and then marks as done.
            MusicEngine.Volume.Value = MusicLevels.LEGACY_DEFAULT_PERCENT;
            MusicEngine.VolumeMigrated.Value = false;
            MusicEngine.Initialize();
            // The volume check below expects Expected(DEFAULT_PERCENT), so the test takes this
            // migrated value to be DEFAULT_PERCENT.
            Assert.Equal(MusicLevels.MigratedPercent(MusicLevels.LEGACY_DEFAULT_PERCENT, false), MusicEngine.Volume.Value);
            Assert.True(MusicEngine.VolumeMigrated.Value);
            // Turned on before the match starts so the credit is drawn when the track begins.
            NativeUI.SetMusicCreditToast(true);
            try
            {
                InMatch(true);
                Assert.True(MusicEngine.Source.isPlaying);
                Assert.Equal(Track, MusicEngine.Source.clip.name);
                Assert.Equal(Expected(MusicLevels.DEFAULT_PERCENT), MusicEngine.Source.volume, 6);
                // Music credits name the started track bottom-left; mute in background silences
                // the match's music while the window is unfocused.
                Assert.Contains(GUI.Drawn, d => d.text == "♪ mus_ar_07_another_round");
                NativeUI.SetMuteAudioInBackground(true);
                // One step after each focus change already shows the new level, with no fade
                // between 0 and full.
                EngineLoop.SetFocus(false);
                EngineLoop.Step();
                Assert.Equal(0f, MusicEngine.Source.volume);
                EngineLoop.SetFocus(true);
                EngineLoop.Step();
                Assert.Equal(Expected(MusicLevels.DEFAULT_PERCENT), MusicEngine.Source.volume, 6);

                // A chosen 100 stays once the migration has run; the lever's level reaches the
                // source on the broadcast identity only.
                MusicEngine.Volume.Value = MusicLevels.LEGACY_DEFAULT_PERCENT;
                // With VolumeMigrated already true, this second Initialize leaves the chosen
                // legacy value unchanged.
                MusicEngine.Initialize();
                Assert.Equal(MusicLevels.LEGACY_DEFAULT_PERCENT, MusicEngine.Volume.Value);
                var lever = Plugin.ConfigFileForLevers.Bind("Test", "BroadcastTestMusicScript", "");
                // Without the broadcast identity, "40" changes neither the configured level nor
                // the log.
                lever.Value = "40";
                EngineLoop.Step();
                Assert.Equal(MusicLevels.LEGACY_DEFAULT_PERCENT, MusicEngine.Volume.Value);
                Assert.DoesNotContain("[MUSIC] test script '40'", Host.Log);
                BroadcastIdentity(true);
                // A fresh value is written after the switch. It sets the source to Expected(41)
                // and logs the menu mode, the level and the clip.
                lever.Value = "41";
                EngineLoop.Step();
                Assert.Equal(Expected(41), MusicEngine.Source.volume, 6);
                Assert.Contains("[MUSIC] test script '41': menu vanilla, volume 41%, clip " + Track, Host.Log);
            }
            finally
            {
                // Everything turned on above is undone here even if an assert fails.
                BroadcastIdentity(false);
                NativeUI.SetMusicCreditToast(false);
                NativeUI.SetMuteAudioInBackground(false);
                EngineLoop.SetFocus(true);
                MusicEngine.Volume.Value = MusicLevels.DEFAULT_PERCENT;
                InMatch(false);
            }
            // Checked after the cleanup: leaving the match stops the source.
            Assert.False(MusicEngine.Source.isPlaying);
        }

        // The menu mode decides the menu's music and, through the menu's samples, how the first
        // match track fades in; a stopped stream is started again.
        [Fact]
        public void MenuModeDecidesMenuMusicAndTheFirstFade()
        {
            TrackOnDisk();
            // Log length before the test, for Since.
            int mark = Host.Log.Length;
            // A MainMenuHandler in the scene gives InMatch a menu to hide and show, which the menu
            // music and the fade choice depend on.
            var menu = new GameObject("MainMenu").AddComponent<MainMenuHandler>();
            try
            {
                // "mod" plays the mod's track in the menu after one step; "off" leaves no current
                // clip after 0.1 s.
                NativeUI.SetMenuMusicMode("mod");
                EngineLoop.Step();
                Assert.Equal(Track, MusicEngine.CurrentClip);
                NativeUI.SetMenuMusicMode("off");
                EngineLoop.Run(0.1f);
                Assert.Null(MusicEngine.CurrentClip);

                // A silent menu: the first track fades in over the long fade.
                InMatch(true, menu);
                // The first match track after a silent menu is logged as started by the poll with
                // the long fade, and it reaches the full level once LONG_FADE_SECONDS have passed.
                Assert.Contains("[MUSIC] playing " + Track + " (poll), long fade", Since(mark));
                EngineLoop.Run(MusicLevels.LONG_FADE_SECONDS);
                Assert.Equal(Expected(MusicLevels.DEFAULT_PERCENT), MusicEngine.Source.volume, 6);

                // Stopping the source by hand, then calling OnRoomJoined, makes the probe find it
                // stopped and restart it within a step.
                MusicEngine.Source.Stop();
                MusicStreamProbe.OnRoomJoined();
                EngineLoop.Step();
                Assert.True(MusicEngine.Source.isPlaying);
                Assert.Contains("[MUSIC] stream probe: " + Track + " had stopped; restarted", Host.Log);

                // The game's menu music: a short fade that names it.
                NativeUI.SetMenuMusicMode("vanilla");
                // Going back to the menu and into a match again gives the vanilla case its own
                // first start to log.
                InMatch(false, menu);
                InMatch(true, menu);
                Assert.Contains("[MUSIC] playing " + Track + " (poll), short fade after the game's menu music", Since(mark));
            }
            finally
            {
                // Puts vanilla back and destroys the menu, so later InMatch calls run with no
                // menu.
                NativeUI.SetMenuMusicMode("vanilla");
                Object.Destroy(menu.gameObject);
                InMatch(false);
            }
        }

        /// <summary>
        /// Holds the objects each art's settings live on, index i for art i, so tests can read
        /// bloom, aberration and light after a setting changes.
        /// </summary>
        private sealed class Map
        {
            internal ArtHandler Handler;
            internal Bloom[] Bloom = new Bloom[2];
            internal ChromaticAberration[] Ca = new ChromaticAberration[2];
            internal Light[] Light = new Light[2];
        }

        // Two arts, each a backdrop with a light and a profile with bloom 4 and chromatic
        // aberration.
        private static Map Arts()
        {
            // The backdrop names Art0 and Art1 are the names the tests later expect from
            // MapColorState and in the log, and the handler keeps the arts in this order.
            World.Reset();
            var map = new Map();
            var arts = new ArtInstance[2];
            for (int i = 0; i < 2; i++)
            {
                var profile = new PostProcessProfile();
                map.Bloom[i] = profile.AddSettings<Bloom>();
                map.Bloom[i].intensity.value = 4f;
                map.Ca[i] = profile.AddSettings<ChromaticAberration>();
                var backdrop = new GameObject("Art" + i);
                var lamp = new GameObject("Lamp");
                lamp.transform.parent = backdrop.transform;
                map.Light[i] = lamp.AddComponent<Light>();
                arts[i] = new ArtInstance { parent = backdrop, profile = profile };
            }
            map.Handler = new GameObject("ArtHandler").AddComponent<ArtHandler>();
            map.Handler.arts = arts;
            return map;
        }

        private static void Defaults(Map map)
        {
            // Puts every setting back to full or on and destroys the arts and the handler; the
            // step lets Unity's deferred Destroy finish before the next test.
            MapPhysicalColorPatch.BloomStrengthSetting.Set("Full");
            MapPhysicalColorPatch.ChromaticAberrationSetting.Set(true);
            MapPhysicalColorPatch.RenderPerfSettings.SetLighting(true);
            MapPhysicalColorPatch.RenderPerfSettings.SetShadows(true);
            ScreenshakerDisablePatch.Set("Full");
            foreach (ArtInstance art in map.Handler.arts) Object.Destroy(art.parent);
            Object.Destroy(map.Handler.gameObject);
            EngineLoop.Step();
        }

        [Fact]
        public void NewArtIsTheCurrentMapAndTakesTheMapSettings()
        {
            Map map = Arts();
            try
            {
                // Set through the config entries rather than the setters, so NextArt is what
                // applies them. Bloom 4 halves to 2 and stays active, and aberration goes
                // inactive.
                Plugin.BloomStrength.Value = "Half";
                Plugin.ChromaticAberration.Value = false;
                map.Handler.NextArt();
                EngineLoop.Step();
                Assert.Equal("Art0", MapColorState.CurrentMapName);
                Assert.Contains(GUI.Drawn, d => d.text == "Art0");
                Assert.Equal(2f, map.Bloom[0].intensity.value);
                Assert.True(map.Bloom[0].active);
                Assert.False(map.Ca[0].active);
                Assert.Contains("[MAPCOLOR] 'Art0' tinted: bloom Half, chromatic aberration off", Host.Log);
            }
            finally { Defaults(map); }
        }

        // The setters reach the loaded arts at once, always from the art's own values; a session
        // end drops the tint still waiting and puts the art's own values back.
        [Fact]
        public void SettersScaleTheArtsOwnValuesAndSessionEndRestoresThem()
        {
            Map map = Arts();
            try
            {
                // Off gives intensity 0 and switches bloom off; Half then gives 2, half of the
                // art's own 4 rather than half of 0.
                MapPhysicalColorPatch.BloomStrengthSetting.Set("Off");
                Assert.Equal(0f, map.Bloom[1].intensity.value);
                Assert.False(map.Bloom[1].active);
                MapPhysicalColorPatch.BloomStrengthSetting.Set("Half");
                Assert.Equal(2f, map.Bloom[1].intensity.value);
                // Lighting off disables the lamp; shadows turned back on come back as Soft.
                MapPhysicalColorPatch.RenderPerfSettings.SetLighting(false);
                MapPhysicalColorPatch.RenderPerfSettings.SetShadows(false);
                Assert.False(map.Light[1].enabled);
                Assert.Equal(LightShadows.None, map.Light[1].shadows);
                MapPhysicalColorPatch.RenderPerfSettings.SetShadows(true);
                Assert.Equal(LightShadows.Soft, map.Light[1].shadows);

                // The session end clears the map name and the cycle count. It puts art 0 back to
                // bloom 4 with its light on, even though Half and lighting off are still set.
                map.Handler.NextArt();
                MapColorState.OnSpectatorSessionEnd();
                EngineLoop.Step();
                Assert.Null(MapColorState.CurrentMapName);
                Assert.Equal(0, ArtHandlerNextArtPatch.SpectatorCycle);
                Assert.Equal(4f, map.Bloom[0].intensity.value);
                Assert.True(map.Light[0].enabled);
                Assert.Contains("[MAPCOLOR] vanilla backdrop restored (spectator session end)", Host.Log);

                BroadcastIdentity(true);
                // Under the broadcast identity, the next-art lever moves to Art1, numbered #1 in
                // the log.
                Plugin.ConfigFileForLevers.Bind("Test", "BroadcastTestNextArt", "").Value = "go";
                EngineLoop.Step();
                Assert.Contains("[MAPCOLOR] test lever: next art 'Art1' (#1)", Host.Log);
            }
            finally
            {
                BroadcastIdentity(false);
                Defaults(map);
            }
        }

        [Fact]
        public void ScreenShakeLevelScalesEachKick()
        {
            World.Reset();
            var shaker = new GameObject("Shaker").AddComponent<Screenshaker>();
            try
            {
                // Half turns a kick of 2 into a shake of 1.
                ScreenshakerDisablePatch.Set("Half");
                shaker.OnGameFeel(new Vector2(2f, 0f));
                Assert.Equal(1f, shaker.shake.x);
                ScreenshakerDisablePatch.Set("Off");
                // Off adds nothing, so shake.x is still 1 from the first kick.
                shaker.OnGameFeel(new Vector2(2f, 0f));
                Assert.Equal(1f, shaker.shake.x);
            }
            finally
            {
                ScreenshakerDisablePatch.Set("Full");
                Object.Destroy(shaker.gameObject);
            }
        }
    }
}
