using System;
using System.IO;
using CompetitiveRounds.Example;
using UnityEngine;
using Xunit;

// Harmony patches and the engine loop are process-wide: one plugin, no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompetitiveRounds.Tests
{
    // Starts the plugin once per process, as the example host does.
    internal static class Host
    {
        private static Plugin plugin;

        internal static Plugin Plugin
        {
            get
            {
                if (plugin == null)
                {
                    string root = Path.Combine(Path.GetTempPath(), "competitiverounds-tests-" + Environment.ProcessId, "BepInEx");
                    plugin = ExampleHost.Start(root);
                    // The host behaviour's DoInitialize runs 3 s in.
                    EngineLoop.Run(3.5f);
                }
                return plugin;
            }
        }

        internal static string Log => File.ReadAllText(ExampleHost.LogPath);
    }
}
