/*
 * BepInEx entry point. Awake sets the shared log and host references, binds every config entry
 * into static fields, and applies the Harmony patch classes. It then creates a persistent host
 * object carrying the main behaviour and its companions, and starts the API client and the
 * team-hold transport. Other code reads the static entries and the pending-room state directly, so
 * they hold values only once Awake has run. On quit the class sets Quitting and flushes four
 * evidence stores, each in its own try.
 */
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

        /// <summary>
        /// The plugin's logger as a static, so static classes can log; null until Awake.
        /// </summary>
        internal static ManualLogSource Log;

        // The live host MonoBehaviour: this plugin first, the respawned behaviour later.
        internal static MonoBehaviour Instance;

        /// <summary>
        /// The plugin's ConfigFile kept as a static, for use outside this instance.
        /// </summary>
        internal static ConfigFile ConfigFileForLevers;

        // Set when another mod is found (the mod then stands down) and once that check is done.
        internal static bool modDisabled;
        internal static bool compatCheckComplete;
        // Set at application quit, so the destroyed host is not respawned.
        internal static bool Quitting;

        /// <summary>
        /// Every entry below is null until BindConfig runs. The avatar code checks its entries for
        /// null before reading them.
        /// </summary>
        internal static ConfigEntry<bool> ShowBlockDebug;
        internal static ConfigEntry<bool> ShowPlayerColors;
        /// <summary>
        /// The four avatar entries: auto-switch, the two preset slots, and the home slot that
        /// switches return to. AvatarDefaults both reads and writes them.
        /// </summary>
        internal static ConfigEntry<bool> AvatarAutoSwitch;
        internal static ConfigEntry<int> AvatarModdedPreset;
        internal static ConfigEntry<int> AvatarVanillaPreset;
        internal static ConfigEntry<int> AvatarHomeSlot;
        /// <summary>
        /// Master switch for the performance entries that follow; each of those controls one patch.
        /// </summary>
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
        internal static ConfigEntry<bool> ShowRegionPing;
        internal static ConfigEntry<bool> ShowRoomRules;
        internal static ConfigEntry<bool> UiHeavyFont;
        internal static ConfigEntry<string> Language;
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
        // The broadcast seat's display levers and the host behaviour's test levers.
        internal static ConfigEntry<bool> BroadcastWindowed1080;
        internal static ConfigEntry<bool> BroadcastIdleFpsCap;
        internal static ConfigEntry<int> BroadcastFpsCap;
        internal static ConfigEntry<string> BroadcastTestGstatsSentinel;
        internal static ConfigEntry<string> BroadcastTestReporterElectionSentinel;
        internal static ConfigEntry<string> BroadcastTestChatRevokeSentinel;
        internal static ConfigEntry<string> BroadcastTestHeartbeatAbortSentinel;
        internal static ConfigEntry<string> BroadcastTestPresetSlotSentinel;
        internal static ConfigEntry<string> BroadcastTestTeamGameNumberSentinel;
        internal static ConfigEntry<string> BroadcastTestPlayerCards;
        internal static ConfigEntry<string> BroadcastTestQuit;
        internal static ConfigEntry<string> BroadcastTestPress;
        internal static ConfigEntry<string> BroadcastTestOpenTab;
        internal static ConfigEntry<string> BroadcastTestQuickChatWheel;
        internal static ConfigEntry<string> BroadcastTestRoomRules;
        internal static ConfigEntry<string> BroadcastTestDance;
        internal static ConfigEntry<string> BroadcastTestShowcase;
        internal static ConfigEntry<string> BroadcastTestWatchedSet;
        internal static ConfigEntry<string> BroadcastTestSessionReport;
        internal static ConfigEntry<bool> BroadcastTestSilence;

        // The room a queue assigned (with its region and this player's seat) until it is joined.
        internal static string PendingRankedRoom { get; private set; }
        internal static string PendingRankedRegion { get; private set; }
        /// <summary>
        /// -1 means no seat is held; the Clear methods put each field back to -1.
        /// </summary>
        internal static int Pending2v2Slot = -1;
        internal static int PendingOvtSlot = -1;
        internal static int PendingFfaSlot = -1;
        internal static int PendingFfaCount;

        // The player's own grant in the settings row "SCT"; nothing grants it by default.
        internal static bool DataConsentGranted => DataConsent != null && DataConsent.Value;

        private void Awake()
        {
            // Log and Instance are set first, so binding, patching and the host all find a logger
            // and a host reference.
            Log = Logger;
            Instance = this;
            ConfigFileForLevers = Config;
            Log.LogInfo("[INIT] Awake");
            // Binding comes before ApplyPatches and the host object, so every static entry is set
            // before any patch or behaviour can run.
            BindConfig(Config);
            ApplyPatches();
            // The persistent host: the behaviour runs everything from its Update, DoInitialize 3 s in.
            var host = new GameObject("CompetitiveRounds_Host");
            // DontDestroyOnLoad keeps the host and its components through scene loads.
            DontDestroyOnLoad(host);
            host.AddComponent<CompetitiveRoundsBehaviour>();
            AttachPersistentCompanions(host);
            // The API client starts at once, so the session and the account's evidence key, which signs
            // a compat outcome, are there by the other-mod check; DoInitialize starts it again after.
            ApiClient.Initialize(ApiBaseUrl.Value);
            // The team hold's transport: the client's sender, only with a session and a server set.
            // A hold's open is signed with the account's key from the session; without a key the
            // signer gives null and the writer's unsigned path stands.
            TeamHoldNet.Send = TeamHoldNet.Bound(() => SteamAuth.SessionToken, path => ApiClient.BaseUrl.Length > 0, ApiClient.SendShared);
            TeamHoldNet.Sign = ApiClient.SeatEvidenceSig;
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
        internal static void ClearPendingFfaSlot() { PendingFfaSlot = -1; }

        // Finished evidence records that haven't reached the queue are parked for the next launch.
        private void OnApplicationQuit()
        {
            // Set before the flushes, so anything that runs during shutdown already sees the flag.
            Quitting = true;
            // Each flush has its own catch, so one store failing does not stop the rest from being
            // written.
            try { SeatEvidence.FlushOnQuit(); } catch { }
            try { CardDrawEvidence.FlushOnQuit(); } catch { }
            try { CombatEvidence.FlushOnQuit(); } catch { }
            try { IdentityClockEvidence.FlushOnQuit(); } catch { }
        }

        /// <summary>
        /// Each Bind returns the value stored in the config file, or writes the default and
        /// description when the key is new. Its section and key name where the value is kept.
        /// </summary>
        private static void BindConfig(ConfigFile config)
        {
            ShowBlockDebug = config.Bind("Debug", "ShowBlockDebug", false, "Log block windows, block team lines and friendly-fire hits.");
            ShowPlayerColors = config.Bind("UI", "ShowPlayerColors", true, "Team colours on fighters; off falls everyone back to orange/blue.");
            // The avatar entries default to AvatarRules' not-set value, the same value
            // AvatarDefaults reads when an entry is missing.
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
            // The two focus entries and the others in this block are read through the settings
            // menu, as their field comment says.
            DeepIdleUnfocused = config.Bind("Performance", "DeepIdleUnfocused", true, "Idle deeper after a minute unfocused, never in a room.");
            CapFpsUnfocused = config.Bind("Performance", "CapFpsUnfocused", true, "Cap the frame rate while the window is unfocused.");
            ShowFps = config.Bind("UI", "ShowFps", true, "Show the frame rate in a corner.");
            ShowNotifications = config.Bind("UI", "ShowNotifications", true, "Show the mod's notifications; critical ones always show.");
            ShowRegionPing = config.Bind("UI", "ShowRegionPing", true, "Show the ping to the region.");
            ShowRoomRules = config.Bind("UI", "ShowRoomRules", true, "Name a room's rules in a strip when they are not the defaults.");
            UiHeavyFont = config.Bind("UI", "UiHeavyFont", true, "Heavier weight for the mod's text.");
            Language = config.Bind("UI", "Language", "en", "Language of the mod's texts.");
            // The default of 25 s lies inside the 0–60 range that SetChatOverlaySeconds enforces.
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
            // Off by default; DataConsentGranted reads this entry, and the description makes
            // ranked and chat depend on it.
            DataConsent = config.Bind("Privacy", "DataConsent", false, "Your consent to send match data; ranked and chat need it.");
            // Test entries default to an empty string. Their descriptions say a new value runs the
            // lever, so the empty default runs nothing.
            BroadcastTestAutoLogConsentSentinel = config.Bind("Test", "BroadcastTestAutoLogConsentSentinel", "", "Test lever: a new value runs the automatic log upload's consent sentinel.");
            // Empty means no server. Awake passes this value to ApiClient.Initialize, and the
            // team-hold sender checks the client's BaseUrl length before each send.
            ApiBaseUrl = config.Bind("Api", "ApiBaseUrl", "", "The mod's web API server, as scheme://host[:port]; empty: none.");
            RankedEnabled = config.Bind("Api", "RankedEnabled", true, "Stand in the ranked queue (needs data consent).");
            BroadcastTestQueueReport = config.Bind("Test", "BroadcastTestQueueReport", "", "Test lever: a new value logs the queues' state.");
            BroadcastTestStaleToken = config.Bind("Test", "BroadcastTestStaleToken", "", "Test lever: a new value makes the session token stale.");
            AutoLogUploadEnabled = config.Bind("Privacy", "AutoLogUpload", false, "Send your logs when you leave a room, as the report form would.");
            BroadcastWindowed1080 = config.Bind("Broadcast", "BroadcastWindowed1080", false, "While directing a broadcast, pin the window to 1920x1080 windowed.");
            BroadcastIdleFpsCap = config.Bind("Broadcast", "BroadcastIdleFpsCap", true, "Drop the broadcast seat to 15 fps after 16 minutes out of play.");
            // 0 means no cap, as the description says.
            BroadcastFpsCap = config.Bind("Broadcast", "BroadcastFpsCap", 60, "The broadcast seat's frame cap while directing; 0: none.");
            BroadcastTestGstatsSentinel = config.Bind("Test", "BroadcastTestGstatsSentinel", "", "Test lever: a new value runs the game-stats sentinels.");
            BroadcastTestReporterElectionSentinel = config.Bind("Test", "BroadcastTestReporterElectionSentinel", "", "Test lever: a new value runs the DC reporter election sentinel.");
            BroadcastTestChatRevokeSentinel = config.Bind("Test", "BroadcastTestChatRevokeSentinel", "", "Test lever: a new value runs the chat revoke sentinel.");
            BroadcastTestHeartbeatAbortSentinel = config.Bind("Test", "BroadcastTestHeartbeatAbortSentinel", "", "Test lever: a new value runs the heartbeat abort sentinel.");
            BroadcastTestPresetSlotSentinel = config.Bind("Test", "BroadcastTestPresetSlotSentinel", "", "Test lever: a new value runs the preset slot sentinel.");
            BroadcastTestTeamGameNumberSentinel = config.Bind("Test", "BroadcastTestTeamGameNumberSentinel", "", "Test lever: a new value runs the team game number sentinel.");
            BroadcastTestPlayerCards = config.Bind("Test", "BroadcastTestPlayerCards", "", "Test lever: portrait:, shot:, motion:, ui:, act: or a tile seed.");
            BroadcastTestQuit = config.Bind("Test", "BroadcastTestQuit", "", "Test lever: a new value quits the game.");
            BroadcastTestPress = config.Bind("Test", "BroadcastTestPress", "", "Test lever: a new value presses the named overlay button.");
            BroadcastTestOpenTab = config.Bind("Test", "BroadcastTestOpenTab", "", "Test lever: tab[:scroll|article|metric|catN[:ladder]] opens an overlay tab.");
            BroadcastTestQuickChatWheel = config.Bind("Test", "BroadcastTestQuickChatWheel", "", "Test lever: main, more or send:id.");
            BroadcastTestRoomRules = config.Bind("Test", "BroadcastTestRoomRules", "", "Test lever: ff=X;sc=Y latches the room rules; empty releases them.");
            BroadcastTestDance = config.Bind("Test", "BroadcastTestDance", "", "Test lever: wheel, preview:, bodyprobe[:note] or play:id.");
            BroadcastTestShowcase = config.Bind("Test", "BroadcastTestShowcase", "", "Test lever: a new value runs one showcase rotation.");
            BroadcastTestWatchedSet = config.Bind("Test", "BroadcastTestWatchedSet", "", "Test lever: sets the session report's watched set (local API only).");
            BroadcastTestSessionReport = config.Bind("Test", "BroadcastTestSessionReport", "", "Test lever: a session report directive, run with the overlay open.");
            // A bool lever, unlike the string levers above it.
            BroadcastTestSilence = config.Bind("Test", "BroadcastTestSilence", false, "Test lever: on silences the first live player for 3 s (offline only).");
        }

        internal static void SetChatOverlaySeconds(float seconds)
        {
            // Clamped to 0–60 before it is stored: 75 stores 60, and -5 stores 0.
            ChatOverlaySeconds.Value = Mathf.Clamp(seconds, 0f, 60f);
        }

        // 0 is a mode, not a timer: chat then never shows in game.
        internal static string ChatOverlaySecondsLabel(float seconds)
        {
            // Rounded to whole seconds for the label: 24.6 reads "25 S".
            return seconds <= 0f ? I18n.Tr("NEVER IN GAME") : I18n.TrF("{0} S", Mathf.RoundToInt(seconds));
        }

        // The companions that live on the persistent host object, here and again when it respawns.
        internal static void AttachPersistentCompanions(GameObject host)
        {
            // Each call adds a new instance of the four components to the given host.
            host.AddComponent<QueueRoomJoiner>();
            host.AddComponent<Cr2v2DiagCallbacks>();
            host.AddComponent<DamageNumberDriver>();
            host.AddComponent<PlayerNicknameRepairDriver>();
        }

        // Each [HarmonyPatch] class is applied on its own, so one that fails to bind is logged
        // and the others still stand.
        private static void ApplyPatches()
        {
            // The Harmony instance takes PluginGuid as its id.
            var harmony = new Harmony(PluginGuid);
            int applied = 0, failed = 0;
            // Scans this plugin's assembly. GetTypesFromAssembly returns the types that can be
            // loaded even when some cannot.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // With inherit set to false, only classes that declare the attribute themselves
                // are patched.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    // Applies every patch method of this class. A throw is counted for this class
                    // only, and the loop goes on.
                    harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception ex)
                {
                    failed++;
                    // The inner exception is preferred when there is one, since a wrapping
                    // exception's message says less about the cause.
                    Log.LogError("[PATCH] " + type.Name + " failed: " + (ex.InnerException ?? ex).Message);
                }
            }
            // NCHConnectToRegionDiagPatch carries no [HarmonyPatch]: its targets are patched by hand.
            try
            {
                Type nch = typeof(NCHConnectToRegionDiagPatch);
                var prefix = new HarmonyMethod(AccessTools.Method(nch, "Prefix"));
                // TargetMethods is called by reflection as a static method with no arguments. Its
                // result is cast to a sequence of methods, and each gets the same Prefix.
                foreach (System.Reflection.MethodBase m in (System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>)AccessTools.Method(nch, "TargetMethods").Invoke(null, null))
                    harmony.Patch(m, prefix);
                // Counted as one class, however many methods TargetMethods returned.
                applied++;
            }
            catch (Exception ex)
            {
                failed++;
                Log.LogError("[PATCH] NCHConnectToRegionDiagPatch failed: " + (ex.InnerException ?? ex).Message);
            }
            // One summary line: patch classes applied and failed, including the hand-patched
            // class.
            Log.LogInfo("[PATCH] applied " + applied + " patch classes, " + failed + " failed");
        }
    }
}
