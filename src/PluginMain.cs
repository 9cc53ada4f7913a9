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

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            ConfigFileForLevers = Config;
            Log.LogInfo("[INIT] Awake");
            ApplyPatches();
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
