using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's start: BepInEx loads this class, Awake binds the config and applies the patches.
    [BepInPlugin(PluginGuid, "Competitive Rounds", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // The id the other-mod check and the identity census skip; also the Harmony id.
        internal const string PluginGuid = "com.competitiverounds.mod";

        internal static ManualLogSource Log;

        // The live host MonoBehaviour: this plugin first, the respawned behaviour later.
        internal static MonoBehaviour Instance;

        internal static ConfigFile ConfigFileForLevers;

        // Set when another mod is found (the mod then stands down) and once that check is done.
        internal static bool modDisabled;
        internal static bool compatCheckComplete;

        internal static ConfigEntry<bool> ShowBlockDebug;
        internal static ConfigEntry<bool> ShowPlayerColors;
        internal static ConfigEntry<bool> AvatarAutoSwitch;
        internal static ConfigEntry<int> AvatarModdedPreset;
        internal static ConfigEntry<int> AvatarVanillaPreset;
        internal static ConfigEntry<int> AvatarHomeSlot;
        internal static ConfigEntry<bool> PerfOptimizations;
        internal static ConfigEntry<bool> PerfStunPlayerNullGuard;
        internal static ConfigEntry<bool> PerfDespawnOffscreenBullets;
        internal static ConfigEntry<bool> PerfSwallowHitSoundNREs;
        internal static ConfigEntry<bool> PerfSwallowEdgeBounceNREs;
        internal static ConfigEntry<bool> PerfSkipMenuUpdateInMatch;
        internal static ConfigEntry<bool> PerfBulletHitParticleCap;
        internal static ConfigEntry<bool> PerfClampObjectPoolInit;

        // The settings menu's values that live in the config (SettingsDescriptors' rows).
        internal static ConfigEntry<bool> DeepIdleUnfocused;
        internal static ConfigEntry<bool> CapFpsUnfocused;
        internal static ConfigEntry<bool> ShowFps;
        internal static ConfigEntry<bool> ShowNotifications;
        internal static ConfigEntry<bool> ShowInputOverlay;
        internal static ConfigEntry<bool> ShowRegionPing;
        internal static ConfigEntry<bool> ShowInactiveOnBoards;
        internal static ConfigEntry<bool> UiHeavyFont;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<string> DateFormat;
        internal static ConfigEntry<float> ChatOverlaySeconds;
        internal static ConfigEntry<string> ChatOverlayMode;
        internal static ConfigEntry<string> MenuMusicMode;
        internal static ConfigEntry<bool> MusicCreditToast;
        internal static ConfigEntry<bool> MuteAudioInBackground;
        internal static ConfigEntry<bool> AnimatedCosmetics;
        internal static ConfigEntry<bool> ShowTrails;
        internal static ConfigEntry<string> CursorShape;
        internal static ConfigEntry<string> BloomStrength;
        internal static ConfigEntry<bool> ChromaticAberration;
        internal static ConfigEntry<bool> MapLighting;
        internal static ConfigEntry<bool> MapShadows;
        internal static ConfigEntry<string> ScreenShake;
        internal static ConfigEntry<bool> LagNoticesEnabled;
        internal static ConfigEntry<bool> DataConsent;
        internal static ConfigEntry<bool> AutoLogUploadEnabled;
        internal static ConfigEntry<string> BroadcastTestAutoLogConsentSentinel;
        internal static ConfigEntry<string> ApiBaseUrl;
        internal static ConfigEntry<bool> RankedEnabled;
        internal static ConfigEntry<string> BroadcastTestQueueReport;
        internal static ConfigEntry<string> BroadcastTestStaleToken;

        // The room a queue assigned (with its region and this player's seat) until it is joined.
        internal static string PendingRankedRoom { get; private set; }
        internal static string PendingRankedRegion { get; private set; }
        internal static int Pending2v2Slot = -1;
        internal static int PendingOvtSlot = -1;
        internal static int PendingFfaSlot = -1;
        internal static int PendingFfaCount;
        private static bool _steamInitDone;

        // The player's own grant in the settings row "SCT"; nothing grants it by default.
        internal static bool DataConsentGranted => DataConsent != null && DataConsent.Value;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            ConfigFileForLevers = Config;
            Log.LogInfo("[INIT] Awake");
            BindConfig(Config);
            ApplyPatches();
            var host = new GameObject("CompetitiveRounds_Host");
            DontDestroyOnLoad(host);
            AttachPersistentCompanions(host);
            // The room exit that starts the automatic log upload, until Cr2v2DiagCallbacks is built.
            host.AddComponent<AutoLogRoomExit>();
            // The API client's start, as the host behaviour's init chain will run it.
            ApiClient.Initialize(ApiBaseUrl.Value);
            // The team hold's transport: the client's sender, only with a session and a server set.
            // A hold's open is signed with the account's key from the session; without a key the
            // signer gives null and the writer's unsigned path stands.
            TeamHoldNet.Send = TeamHoldNet.Bound(() => SteamAuth.SessionToken, path => ApiClient.BaseUrl.Length > 0, ApiClient.SendShared);
            TeamHoldNet.Sign = ApiClient.SeatEvidenceSig;
            ChatClient.OnMessage = NativeUI.OnChatMessage;
            I18n.LocaleChanged += ChatClient.ResubscribeAndRefresh;
            I18n.LocaleChanged += ApiClient.FetchI18nPack;
            ApiClient.FetchI18nPack();
            if (DataConsentGranted) ChatClient.Connect();
            // The music's start, as the host behaviour's init chain will run it.
            try { MusicAssets.Initialize(); } catch (Exception ex) { Log.LogWarning("[MUSIC] assets init failed: " + ex.Message); }
            try { MusicEngine.Initialize(); } catch (Exception ex) { Log.LogWarning("[MUSIC] engine init failed: " + ex.Message); }
        }

        // announce: a fresh assignment from a queue, not a region filled in later.
        internal static void SetPendingRoom(string room, string region, bool announce)
        {
            PendingRankedRoom = room;
            PendingRankedRegion = region;
            if (announce) Log.LogInfo("[QUEUE] pending room " + room + " (" + (string.IsNullOrEmpty(region) ? "-" : region) + ")");
        }

        internal static void ClearPendingRoom()
        {
            PendingRankedRoom = null;
            PendingRankedRegion = null;
        }

        // The seat a team (2v2) or one-versus-two room holds for this player, -1 when none.
        internal static void SetPending2v2Slot(int slot) { Pending2v2Slot = slot; }
        internal static void SetPendingOvtSlot(int slot) { PendingOvtSlot = slot; }
        internal static void ClearPending2v2Slot() { Pending2v2Slot = -1; }
        internal static void ClearPendingOvtSlot() { PendingOvtSlot = -1; }

        // The match evidence, the main-menu entry, the game's labels in the mod's language, the
        // overlay (F5 or keybind 0) and its idle close, the avatar rings and restoration, the
        // popup-face retry, the game state, the card census dump lever, the dances, the automatic
        // log upload and the log's clock line, the map art and the music, and the poison sync,
        // every frame, as the host behaviour will run them.
        private void Update()
        {
            try { PeerBuild.StageBuildProp("tick"); PeerBuild.Tick(); } catch { }
            try { SeatEvidence.CompatTick(); } catch { }
            try { PointEvidence.Drain(); } catch { }
            try { SeatEvidence.Tick(); } catch { }
            try { CardDrawEvidence.Tick(); } catch { }
            try { CombatEvidence.Tick(); } catch { }
            try { IdentityClockEvidence.Tick(); } catch { }
            try { MainMenuInjector.TryInject(); } catch { }
            try { GameLocaleInjector.Step(); } catch { }
            try { CompetitiveUI.Tick(); } catch { }
            bool overlayKey;
            try { overlayKey = (Input.GetKeyDown(KeyCode.F5) && !Keybinds.CaptureOwnsInput) || Keybinds.Down(0); } catch { overlayKey = false; }
            if (overlayKey) CompetitiveUI.ToggleOverlay();
            try { OverlayIdleClose.Tick(); } catch { }
            try { AvatarDefaults.Tick(); } catch { }
            try { PopupCarriers.Tick(); } catch { }
            try { GameStateWatcher.Poll(); } catch (Exception ex) { Log.LogError("[INIT] Poll error: " + ex.Message); }
            try { CardDrawEvidence.EnsureCensusDump(); } catch { }
            // The dances and the portraits they warm.
            try { PortraitRender.DanceWarmTick(); } catch { }
            try { DanceEmotes.Hook(); DanceEmotes.Tick(); } catch { }
            try { AutoLogUpload.Tick(); } catch { }
            try { LogClock.Tick(); } catch { }
            TickApi();
            // The map art's and the music's upkeep and their test levers.
            try { ArtHandlerNextArtPatch.TickTestLever(); } catch { }
            try { MusicStreamProbe.Tick(); } catch { }
            try { MusicEngine.PollHost(); } catch { }
            try { MusicEngine.TickTestScript(); } catch { }
            try { PoisonSync.Hook(); PoisonSync.Tick(); } catch { }
            try { FfaAssembly.Tick(); } catch { }
            try { FfaReadmit.Tick(); } catch { }
        }

        // The API client's upkeep and the Steam one-shot, as the host behaviour will run them.
        private static void TickApi()
        {
            try { ApiClient.OutboxTick(); } catch { }
            try { ApiClient.SecureRouteTick(); } catch { }
            // The Steam id is read only while something waits for it.
            bool polling = ApiClient.IsQueuePolling || ApiClient.IsTeamQueuePolling;
            string sid = !_steamInitDone || polling ? GameStateWatcher.LocalSteamId : null;
            if (!_steamInitDone && !string.IsNullOrEmpty(sid))
            {
                _steamInitDone = true;
                try { ApiClient.ToggleRanked(sid, RankedEnabled.Value); } catch (Exception ex) { Log.LogWarning("[INIT] ToggleRanked failed: " + ex.Message); }
                try { ApiClient.FetchPlayerStats(sid); } catch { }
                try { ApiClient.FetchMatchHistory(sid); } catch { }
                try { ApiClient.FetchBlockedPlayers(sid); } catch { }
                try { ApiClient.CheckAdminStatus(sid); } catch { }
                try { ApiClient.FetchShopItems(sid); } catch { }
            }
            if (ApiClient.IsQueuePolling) { try { ApiClient.UpdateQueuePoll(sid); } catch { } }
            if (ApiClient.IsTeamQueuePolling) { try { ApiClient.UpdateTeamQueuePoll(sid); } catch { } }
            try { ApiClient.TickLeaveRecovery(); } catch { }
            if (ApiClient.IsOvtQueuePolling) { try { ApiClient.UpdateOvtQueuePoll(false); } catch { } }
            if (ApiClient.IsFfaQueuePolling) { try { ApiClient.UpdateFfaQueuePoll(false); } catch { } }
            if (NativeUI.IsOpen)
            {
                try { ApiClient.UpdateQueueCount(); } catch { }
                try { ApiClient.UpdateTeamQueueCount(); } catch { }
            }
        }

        private void OnGUI()
        {
            CompetitiveUI.DrawUI();
            try { FfaReadmit.DrawBar(); } catch { }
        }

        // Finished evidence records that haven't reached the queue are parked for the next launch.
        private void OnApplicationQuit()
        {
            try { SeatEvidence.FlushOnQuit(); } catch { }
            try { CardDrawEvidence.FlushOnQuit(); } catch { }
            try { CombatEvidence.FlushOnQuit(); } catch { }
            try { IdentityClockEvidence.FlushOnQuit(); } catch { }
        }

        private static void BindConfig(ConfigFile config)
        {
            ShowBlockDebug = config.Bind("Debug", "ShowBlockDebug", false, "Log block windows, block team lines and friendly-fire hits.");
            ShowPlayerColors = config.Bind("UI", "ShowPlayerColors", true, "Team colours on fighters; off falls everyone back to orange/blue.");
            AvatarAutoSwitch = config.Bind("Avatar", "AvatarAutoSwitch", true, "Wear the vanilla preset where an opponent cannot render the modded one.");
            AvatarModdedPreset = config.Bind("Avatar", "AvatarModdedPreset", AvatarRules.DefaultNotSet, "Preset slot worn everywhere else (-1: not set).");
            AvatarVanillaPreset = config.Bind("Avatar", "AvatarVanillaPreset", AvatarRules.DefaultNotSet, "Preset slot worn for unmodded opponents (-1: not set).");
            AvatarHomeSlot = config.Bind("Avatar", "AvatarHomeSlot", AvatarRules.DefaultNotSet, "The preset slot the face returns to after a switch (-1: not set).");
            PerfOptimizations = config.Bind("Performance", "PerfOptimizations", true, "Master switch of the performance patches below.");
            PerfStunPlayerNullGuard = config.Bind("Performance", "PerfStunPlayerNullGuard", true, "Skip a stun whose instance is gone or has no player.");
            PerfDespawnOffscreenBullets = config.Bind("Performance", "PerfDespawnOffscreenBullets", false, "Despawn own bullets that stay far off screen.");
            PerfSwallowHitSoundNREs = config.Bind("Performance", "PerfSwallowHitSoundNREs", true, "Swallow null-reference errors of bullet hit sounds.");
            PerfSwallowEdgeBounceNREs = config.Bind("Performance", "PerfSwallowEdgeBounceNREs", true, "Swallow null-reference errors of screen-edge bounces.");
            PerfSkipMenuUpdateInMatch = config.Bind("Performance", "PerfSkipMenuUpdateInMatch", true, "Skip the menu controller's update during a match.");
            PerfBulletHitParticleCap = config.Bind("Performance", "PerfBulletHitParticleCap", true, "At most two bullet-hit particle bursts a frame.");
            PerfClampObjectPoolInit = config.Bind("Performance", "PerfClampObjectPoolInit", true, "Pools made during a match start with at most four objects.");
            DeepIdleUnfocused = config.Bind("Performance", "DeepIdleUnfocused", true, "Idle deeper after a minute unfocused, never in a room.");
            CapFpsUnfocused = config.Bind("Performance", "CapFpsUnfocused", true, "Cap the frame rate while the window is unfocused.");
            ShowFps = config.Bind("UI", "ShowFps", true, "Show the frame rate in a corner.");
            ShowNotifications = config.Bind("UI", "ShowNotifications", true, "Show the mod's notifications; critical ones always show.");
            ShowInputOverlay = config.Bind("UI", "ShowInputOverlay", false, "Show the pressed inputs on screen.");
            ShowRegionPing = config.Bind("UI", "ShowRegionPing", true, "Show the ping to the region.");
            ShowInactiveOnBoards = config.Bind("UI", "ShowInactiveOnBoards", false, "List inactive players on the boards.");
            UiHeavyFont = config.Bind("UI", "UiHeavyFont", true, "Heavier weight for the mod's text.");
            Language = config.Bind("UI", "Language", "en", "Language of the mod's texts.");
            DateFormat = config.Bind("UI", "DateFormat", "MDY", "Date order in menus: MDY, DMY or YMD.");
            ChatOverlaySeconds = config.Bind("Chat", "ChatOverlaySeconds", 25f, "Seconds a chat line stays in game; 0: chat never shows in game.");
            ChatOverlayMode = config.Bind("Chat", "ChatOverlayMode", "Normal", "Chat in game: Normal, Off or Muted.");
            MenuMusicMode = config.Bind("Sound", "MenuMusicMode", "vanilla", "Menu music: vanilla, mod or off.");
            MusicCreditToast = config.Bind("Sound", "MusicCreditToast", false, "Name each track as it starts.");
            MuteAudioInBackground = config.Bind("Sound", "MuteAudioInBackground", false, "Mute while the window is unfocused.");
            AnimatedCosmetics = config.Bind("Visuals", "AnimatedCosmetics", true, "Animate cosmetic effects.");
            ShowTrails = config.Bind("Visuals", "ShowTrails", true, "Show trail cosmetics.");
            CursorShape = config.Bind("Visuals", "CursorShape", "default", "Cursor shape.");
            BloomStrength = config.Bind("Visuals", "BloomStrength", "Full", "Map bloom: Full, Half or Off.");
            ChromaticAberration = config.Bind("Visuals", "ChromaticAberration", true, "Map chromatic aberration.");
            MapLighting = config.Bind("Visuals", "MapLighting", true, "Map lighting.");
            MapShadows = config.Bind("Visuals", "MapShadows", true, "Map shadows.");
            ScreenShake = config.Bind("Visuals", "ScreenShake", "Full", "Screen shake: Full, Half or Off.");
            LagNoticesEnabled = config.Bind("UI", "LagNotices", true, "Notices when the connection lags.");
            DataConsent = config.Bind("Privacy", "DataConsent", false, "Your consent to send match data; ranked and chat need it.");
            BroadcastTestAutoLogConsentSentinel = config.Bind("Test", "BroadcastTestAutoLogConsentSentinel", "", "Test lever: a new value runs the automatic log upload's consent sentinel.");
            ApiBaseUrl = config.Bind("Api", "ApiBaseUrl", "", "The mod's web API server, as scheme://host[:port]; empty: none.");
            RankedEnabled = config.Bind("Api", "RankedEnabled", true, "Stand in the ranked queue (needs data consent).");
            BroadcastTestQueueReport = config.Bind("Test", "BroadcastTestQueueReport", "", "Test lever: a new value logs the queues' state.");
            BroadcastTestStaleToken = config.Bind("Test", "BroadcastTestStaleToken", "", "Test lever: a new value makes the session token stale.");
            AutoLogUploadEnabled = config.Bind("Privacy", "AutoLogUpload", false, "Send your logs when you leave a room, as the report form would.");
        }

        internal static void SetChatOverlaySeconds(float seconds)
        {
            ChatOverlaySeconds.Value = Mathf.Clamp(seconds, 0f, 60f);
        }

        // 0 is a mode, not a timer: chat then never shows in game.
        internal static string ChatOverlaySecondsLabel(float seconds)
        {
            return seconds <= 0f ? I18n.Tr("NEVER IN GAME") : I18n.TrF("{0} S", Mathf.RoundToInt(seconds));
        }

        // The companions that live on the persistent host object, here and again when it respawns.
        internal static void AttachPersistentCompanions(GameObject host)
        {
            host.AddComponent<DamageNumberDriver>();
            host.AddComponent<PlayerNicknameRepairDriver>();
        }

        // Each [HarmonyPatch] class is applied on its own, so one that fails to bind is logged
        // and the others still stand.
        private static void ApplyPatches()
        {
            var harmony = new Harmony(PluginGuid);
            int applied = 0, failed = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogError("[PATCH] " + type.Name + " failed: " + (ex.InnerException ?? ex).Message);
                }
            }
            Log.LogInfo("[PATCH] applied " + applied + " patch classes, " + failed + " failed");
        }
    }
}
