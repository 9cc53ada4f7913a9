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
                // below covers those that pick it in TargetMethod.
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(t));
                if (target.declaringType == null) continue;
                var method = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                Assert.Contains("com.competitiverounds.mod", Harmony.GetPatchInfo(method).Owners);
            }
            Assert.Contains("[PATCH] applied " + patchClasses.Length + " patch classes, 0 failed", Host.Log);
        }
    }
}
