/*
 * Runs the example host assembly in a child dotnet process with a per-process temp BepInEx root
 * and another mod present, then checks its captured output: the mod is disabled and revokes its
 * capability, skips its later stages, posts its compat outcome and is destroyed at quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using CompetitiveRounds.Example;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The other-mod check, run by the example host in a process of its own: a disabled mod stays
    // disabled for the rest of a process.
    public class CompatTests
    {
        [Fact]
        public void AnotherPluginDisablesTheModRevokesItsCapabilitiesAndPostsTheOutcome()
        {
            // The process id keeps this root apart from other test runs going at the same time.
            string root = Path.Combine(Path.GetTempPath(), "competitiverounds-compat-" + Environment.ProcessId, "BepInEx");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList passes each value as a separate argument, so a temp path with spaces
            // stays whole.
            foreach (string a in new[] { typeof(ExampleHost).Assembly.Location, root, "8", "othermod" }) start.ArgumentList.Add(a);
            string output;
            using (Process run = Process.Start(start))
            {
                // Standard output is read to its end before waiting, so the child cannot stall on
                // a full pipe.
                output = run.StandardOutput.ReadToEnd();
                // WaitForExit returns false once 60 seconds pass, and that fails the test.
                Assert.True(run.WaitForExit(60000));
            }
            Assert.Contains("[COMPAT] 1 other mod(s) detected!", output);
            Assert.Contains("[COMPAT]   - Other Mod (com.example.othermod)", output);
            Assert.Contains("[COMPAT] Mod DISABLED", output);
            Assert.Contains("[POISON-SYNC] capability revoked", output);
            Assert.DoesNotContain("[GROW] staged", output);
            Assert.DoesNotContain("[PERSIST] All systems active!", output);
            Assert.Contains("[SEAT-EV] compat outcome queued: finding plugins=1", output);
            Assert.Contains("[SEAT-EV] compat outcome settled: recorded", output);
            Assert.Contains("POST /api/v1/client/compat-outcome", output);
            // The host's quit destroys it without a respawn.
            Assert.Contains("[PERSIST] host destroyed at application quit; no respawn", output);
        }
    }
}
