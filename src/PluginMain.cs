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
        }

        // The avatar rings and restoration, the popup-face retry and the game state, every frame.
        private void Update()
        {
            try { AvatarDefaults.Tick(); } catch { }
            try { PopupCarriers.Tick(); } catch { }
            try { GameStateWatcher.Poll(); } catch (Exception ex) { Log.LogError("[INIT] Poll error: " + ex.Message); }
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
