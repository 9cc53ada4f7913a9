using BepInEx.Configuration;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's music on one source on a persistent object: in a match the first loaded track
    // plays, in the menu only under the "mod" menu music mode. The level is MusicLevels' slider
    // curve times the clip's calibrated gain times the fade; the first track after the menu fades
    // in long or short as MusicLevels.FirstTrackFade decides from the menu's samples.
    internal static class MusicEngine
    {
        private static readonly string[] MenuModes = { "vanilla", "mod", "off" };

        internal static ConfigEntry<int> Volume;
        internal static ConfigEntry<bool> VolumeMigrated;
        internal static AudioSource Source;
        internal static string CurrentClip { get; private set; }
        private static ConfigEntry<string> _testScript;
        private static string _lastTestScript;
        private static readonly MusicLevels.FirstTrackFade Fade = new MusicLevels.FirstTrackFade();
        private static float _progress;
        private static bool _longFade;
        private static bool _inMenu;
        // The music credit: the started track's name, shown bottom-left until CreditUntil.
        internal static string Credit { get; private set; }
        internal static float CreditUntil { get; private set; } = -999f;

        // Binds the volume and its migration flag, moves a stored legacy default once and makes
        // the source; a later call only runs the migration again, which the flag makes a no-op.
        internal static void Initialize()
        {
            ConfigFile cfg = Plugin.ConfigFileForLevers;
            Volume = cfg.Bind("Sound", "MusicVolume", MusicLevels.DEFAULT_PERCENT, "Volume of the mod's music, 0..100.");
            VolumeMigrated = cfg.Bind("Sound", "MusicVolumeMigrated", false, "Set once the old default volume has been moved; leave as is.");
            _testScript = cfg.Bind("Test", "BroadcastTestMusicScript", "", "Test lever: a new value (a volume percent or a menu music mode) is applied and reported.");
            int stored = Volume.Value;
            int now = MusicLevels.MigratedPercent(stored, VolumeMigrated.Value);
            if (now != stored)
            {
                Volume.Value = now;
                Plugin.Log.LogInfo("[MUSIC] stored volume " + stored + "% moved to the default " + now + "%");
            }
            VolumeMigrated.Value = true;
            if (Source == null)
            {
                var go = new GameObject("CompetitiveRounds_Music");
                Object.DontDestroyOnLoad(go);
                Source = go.AddComponent<AudioSource>();
                Source.playOnAwake = false;
                Source.loop = true;
            }
            Reconcile("init");
        }

        // Every frame: the menu's edges and samples feed the fade decision, the wanted clip is
        // reconciled and the level follows the volume setting and the fade.
        internal static void PollHost()
        {
            if (Source == null) return;
            bool inMenu = Object.FindObjectOfType<MainMenuHandler>() != null;
            if (inMenu)
            {
                if (!_inMenu) Fade.EnterMenu();
                Fade.SampleMenu(Source.isPlaying && Source.volume > 0f, Plugin.MenuMusicMode.Value == "vanilla", false, "the game's menu music");
            }
            else if (_inMenu) Fade.LeaveMenu();
            _inMenu = inMenu;
            Reconcile("poll");
            _progress = MusicLevels.AdvanceFade(_progress, Time.deltaTime, _longFade);
            Source.volume = Level();
        }

        internal static void Reconcile(string reason)
        {
            if (Source == null) return;
            bool wanted = _inMenu ? Plugin.MenuMusicMode.Value == "mod" : GameStateWatcher.IsInMatch;
            string clip = wanted ? MusicAssets.FirstTrack() : null;
            if (clip == CurrentClip) return;
            CurrentClip = clip;
            if (clip == null)
            {
                Source.Stop();
                Source.clip = null;
                Plugin.Log.LogInfo("[MUSIC] stopped (" + reason + ")");
                return;
            }
            _longFade = Fade.Arm(_inMenu, out string why);
            _progress = 0f;
            Source.clip = MusicAssets.Clips[clip];
            Source.volume = Level();
            Source.Play();
            // Every track this engine plays is the mod's own (a custom track), so each may be credited.
            if (Plugin.MusicCreditToast.Value)
            {
                Credit = System.IO.Path.GetFileNameWithoutExtension(clip);
                CreditUntil = Time.unscaledTime + 6f;
            }
            Plugin.Log.LogInfo("[MUSIC] playing " + clip + " (" + reason + "), " + (_longFade ? "long fade" : "short fade") + (why != null ? " after " + why : ""));
        }

        private static float Level()
        {
            // Mute in background: an unfocused window silences the match's music; the menu stays
            // audible either way.
            if (Plugin.MuteAudioInBackground.Value && !_inMenu && !Application.isFocused) return 0f;
            MusicLevels.TryTrackGain(CurrentClip, out float gain);
            return MusicLevels.SliderGain(Volume.Value) * gain * MusicLevels.FadeGain(_progress, _longFade);
        }

        // Test lever (broadcast identity only): a new value, a volume percent or a menu music
        // mode, is applied and the resulting clip and level are logged.
        internal static void TickTestScript()
        {
            if (!BroadcastMode.IsBroadcastIdentity || !ApiClient.LeverChanged(_testScript, ref _lastTestScript)) return;
            string v = _testScript.Value.Trim();
            if (int.TryParse(v, out int percent)) Volume.Value = percent;
            else if (System.Array.IndexOf(MenuModes, v) >= 0) NativeUI.SetMenuMusicMode(v);
            else
            {
                Plugin.Log.LogInfo("[MUSIC] test script '" + v + "': neither a percent nor a menu mode");
                return;
            }
            Reconcile("test script");
            Source.volume = Level();
            Plugin.Log.LogInfo("[MUSIC] test script '" + v + "': menu " + Plugin.MenuMusicMode.Value + ", volume " + Volume.Value + "%, clip " + (CurrentClip ?? "-")
                + ", level " + Source.volume.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
