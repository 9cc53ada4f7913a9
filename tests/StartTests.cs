using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeAppliesEveryPatchClassOfTheBuild()
        {
            Plugin p = Host.Plugin;
            Assert.Same(p, Plugin.Instance);
            Assert.Same(p.Config, Plugin.ConfigFileForLevers);
            Assert.Same(p, Chainloader.PluginInfos["com.competitiverounds.mod"].Instance);

            Type[] patchClasses = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToArray();
            Assert.NotEmpty(patchClasses);
            foreach (Type t in patchClasses)
            {
                // Classes that name their target in attributes are checked one by one; the log line
                // below covers those that pick it in TargetMethod, and the hold's reverse patch,
                // which names its method on the stub and owns no patch on the game's.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(t));
                if (target.declaringType == null || target.methodName == null) continue;
                var method = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                Assert.Contains("com.competitiverounds.mod", Harmony.GetPatchInfo(method).Owners);
            }
            // The region diagnostic carries no [HarmonyPatch] and is applied by hand.
            Assert.Contains("[PATCH] applied " + (patchClasses.Length + 1) + " patch classes, 0 failed", Host.Log);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(NetworkConnectionHandler), "ConnectToRegion")));
        }

        [Fact]
        public void TheHostBehaviourAndItsCompanionsStartAndDoInitializeLogsTheBootLines()
        {
            _ = Host.Plugin;
            GameObject host = UnityEngine.Object.FindObjectOfType<CompetitiveRoundsBehaviour>().gameObject;
            Assert.Equal("CompetitiveRounds_Host", host.name);
            Assert.NotNull(host.GetComponent<QueueRoomJoiner>());
            Assert.NotNull(host.GetComponent<Cr2v2DiagCallbacks>());
            Assert.NotNull(host.GetComponent<DamageNumberDriver>());
            Assert.NotNull(host.GetComponent<PlayerNicknameRepairDriver>());
            string log = Host.Log;
            Assert.Contains("[COMPAT] No other mods detected", log);
            foreach (string boot in new[] { "[DMGNUM] hooks attached", "[HOLD] stage 2 patches attached", "[COMBAT-EV] combat evidence patches attached", "[CARD-EV] card draw evidence patches attached", "[IDENTITY-CLOCK] patches attached" })
                Assert.Single(log.Split('\n'), l => l.Contains(boot));
            Assert.Contains("[PERSIST] All systems active!", log);
        }
    }
}
