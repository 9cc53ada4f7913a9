/*
 * Runs the plugin inside the example host for the upload tests and calls LogBundleCore and
 * LogScrub directly for the rest. The two room tests share the host's world, log and server. Each
 * resets the world first and counts the server's auto-log posts before acting. Each restores
 * consent, the setting and the battle flag in a finally block, so that a failure does not carry
 * into later tests. The remaining tests use temporary files or pure functions, and only read the
 * host log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using CompetitiveRounds.Example;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The automatic log upload on leaving a room, started as the example host starts the plugin:
    // consent and the setting gate it, the bundle reaching the server is scrubbed; then the
    // scrub's self-test, the consent sentinel and LogBundleCore's capture, compose and clock rules.
    public class LogUploadTests
    {
        /// <summary>
        /// The example host's API server. Its recorded posts are how these tests see what was
        /// uploaded.
        /// </summary>
        private static ApiServer.ApiServer Server => ExampleHost.Server;

        // A room in which a game ran, then left.
        private static void PlayAndLeave(string room)
        {
            // One engine step runs with the battle flag set, before the leave.
            PhotonHost.EnterRoom(room);
            GameManager.instance.battleOngoing = true;
            EngineLoop.Step();
            PhotonNetwork.LeaveRoom();
        }

        private static void Restore()
        {
            // Undoes what the tests turn on, then runs the engine one second past the chat overlay
            // time so that anything this test put on the overlay has timed out before the next
            // test.
            NativeUI.SetDataConsent(false);
            AutoLogUpload.SetEnabled(false);
            GameManager.instance.battleOngoing = false;
            EngineLoop.Run(Plugin.ChatOverlaySeconds.Value + 1f);
        }

        [Fact]
        public void LeavingARoomWithConsentUploadsOneScrubbedBundleOfTheLog()
        {
            World.Reset();
            // Waits for sign-in, because the session token must exist before it can be logged and
            // checked for scrubbing.
            ApiTests.Until(() => !string.IsNullOrEmpty(SteamAuth.SessionToken));
            // Posts are counted before acting, so the assertions hold however many earlier tests
            // uploaded.
            int before = Server.Posts(ApiClient.AutoLogPath).Count;
            try
            {
                NativeUI.SetDataConsent(true);
                AutoLogUpload.SetEnabled(true);
                // Logs the live session token so that the upload can be checked for its
                // replacement mark.
                Plugin.Log.LogInfo("[TEST] session " + SteamAuth.SessionToken);
                PlayAndLeave("ranked_autolog");
                // The upload is asynchronous, so the test waits for its log line before reading
                // the server's posts.
                ApiTests.Until(() => Host.Log.Contains("[AUTO-LOG] uploaded"));
                var posts = Server.Posts(ApiClient.AutoLogPath);
                Assert.Equal(before + 1, posts.Count);
                // The post at index before is the new one. Its log field must hold the BepInEx
                // section, with the Steam id and the token replaced by their marks and neither raw
                // value anywhere.
                string log = (string)JsonNode.Parse(posts[before].Body)["log"];
                Assert.Contains("===== BepInEx LogOutput.log", log);
                Assert.Contains("[AUTH] signed in as " + LogScrub.SteamIdMark, log);
                Assert.Contains("[TEST] session " + LogScrub.TokenMark, log);
                Assert.DoesNotContain(SteamUser.GetSteamID().ToString(), log);
                Assert.DoesNotContain(SteamAuth.SessionToken, log);
                Assert.Equal("1v1", (string)JsonNode.Parse(posts[before].Body)["mode"]);
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void WithoutConsentLeavingARoomSendsNothing()
        {
            World.Reset();
            int before = Server.Posts(ApiClient.AutoLogPath).Count;
            try
            {
                // Only the setting is turned on. Consent stays as Restore left it, off.
                AutoLogUpload.SetEnabled(true);
                // Past the skip line's 30-second window, so this room's reason is logged.
                EngineLoop.Run(31f);
                // Only log text written after this point is searched.
                int logged = Host.Log.Length;
                PlayAndLeave("ranked_noconsent");
                Assert.Contains("[AUTO-LOG] no upload for that room: data reporting is not consented", Host.Log.Substring(logged));
                // Gives any stray upload fifty engine steps, about 100 ms, to reach the server
                // before the count is checked.
                for (int i = 0; i < 50; i++) { EngineLoop.Step(); Thread.Sleep(2); }
                Assert.Equal(before, Server.Posts(ApiClient.AutoLogPath).Count);
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void TheScrubSelfTestAndTheConsentSentinelPass()
        {
            _ = Host.Plugin;
            LogScrub.SelfTestResult result = LogScrub.SelfTest();
            // All eight scrub self-test cases must pass and none may fail.
            Assert.Equal((8, 0), (result.Passed, result.Failed));
            AutoLogUpload.DevConsentSentinelTest();
            Assert.Contains(AutoLogUpload.ConsentSentinelTag + " PASS", Host.Log);
        }

        private static string TempFile(byte[] bytes)
        {
            // A fresh name on every call, so test files do not collide.
            string path = Path.Combine(Path.GetTempPath(), "cr-logbundle-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void CaptureKeepsHeadAndTailUnderTheCapAndNeverSplitsACharacter()
        {
            // A missing file reads as empty text, not as an error.
            Assert.Equal("", LogBundleCore.ReadCapped(Path.Combine(Path.GetTempPath(), "cr-no-such.log"), 100));
            // A small file is read whole, its byte-order mark dropped.
            string small = TempFile(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("hello\n")).ToArray());
            Assert.Equal("hello\n", LogBundleCore.ReadCapped(small, 100));
            // A cap of 0 returns empty text even for a readable file.
            Assert.Equal("", LogBundleCore.ReadCapped(small, 0));
            // Sampled longer than the file is now: it shrank, so it is unreadable.
            Assert.Equal(LogBundleCore.ReadUnavailable, LogBundleCore.ReadCappedSnapshot(small, 50, 100));

            var text = new StringBuilder();
            // 400 lines with two non-ASCII characters each, so byte and character counts differ
            // and a cut could fall inside a character.
            for (int i = 0; i < 400; i++) text.Append("line ").Append(i.ToString("D3")).Append(" é€\n");
            string big = TempFile(Encoding.UTF8.GetBytes(text.ToString()));
            string got = LogBundleCore.ReadCapped(big, 1000);
            Assert.True(got.Length <= 1000);
            // Under a 1000-character cap, the text keeps the first 500 characters, then the cap
            // marker with the omitted byte count, then a tail ending at the last line. No
            // replacement character means no multi-byte character was split.
            Assert.StartsWith(text.ToString().Substring(0, 500), got);
            Assert.EndsWith("line 399 é€\n", got);
            Assert.Contains(LogBundleCore.CapMarkerTag + " omitted bytes ", got);
            Assert.DoesNotContain("\uFFFD", got);
            // Only the sampled bytes are read: the tail ends where the sample did.
            int sampled = Encoding.UTF8.GetByteCount(text.ToString().Substring(0, 2000));
            Assert.EndsWith(text.ToString().Substring(1900, 100), LogBundleCore.ReadCappedSnapshot(big, sampled, 1000));

            // The last multi-byte sequence lacks its final byte, so the boundary backs up to 1.
            // Once the sequence is complete, the boundary is the full length of 4.
            Assert.Equal(1, LogBundleCore.Utf8BoundaryAtOrBefore(new byte[] { 0x41, 0xE2, 0x82 }, 3));
            Assert.Equal(4, LogBundleCore.Utf8BoundaryAtOrBefore(new byte[] { 0x41, 0xE2, 0x82, 0xAC }, 4));
            File.Delete(small);
            File.Delete(big);
        }

        [Fact]
        public void ComposeScrubsFitsTheTotalCapAndWithholdsWhatItCannotScrubOrFit()
        {
            var text = new StringBuilder();
            // 300 lines each holding a user folder path, so the scrub reports 300 changes, one per
            // line.
            for (int i = 0; i < 300; i++) text.Append("loaded C:\\Users\\bob\\mods\\").Append(i).Append(".dll\n");
            string bep = TempFile(Encoding.UTF8.GetBytes(text.ToString()));
            string missing = Path.Combine(Path.GetTempPath(), "cr-no-such.log");
            // The scrub delegate reports its change count through n, which ends up in
            // info.Scrubbed.
            LogBundleCore.ScrubFn scrub = (string t, out int n) => LogScrub.Scrub(t, new[] { "alice" }, null, null, out n);

            var info = new LogBundleCore.ComposeInfo();
            // A missing file still gets its section header with "(not found)", while the third
            // path, also missing, adds no section at all. The null argument is noted as the audio
            // self-check not being captured.
            string whole = LogBundleCore.Compose(bep, missing, missing, null, 100000, 1000, 1000, 100000, scrub, info);
            Assert.Contains("===== BepInEx LogOutput.log [" + bep + "]", whole);
            Assert.Contains("===== Unity Player.log [" + missing + "]", whole);
            Assert.Contains("(not found)", whole);
            Assert.DoesNotContain("LogOutput-prev.log", whole);
            Assert.Contains("(audio self-check not captured)", whole);
            Assert.DoesNotContain("bob", whole);
            Assert.Equal(300, info.Scrubbed);
            Assert.Equal(1, info.Attempts);

            // Over the total cap the tails shrink until the bundle fits.
            info = new LogBundleCore.ComposeInfo();
            // A total cap of 6000 makes Compose retry with shorter tails, so Attempts rises above
            // 1 and the cap marker appears.
            string fitted = LogBundleCore.Compose(bep, missing, missing, null, 8000, 1000, 1000, 6000, scrub, info);
            Assert.True(fitted.Length <= 6000 && info.Attempts > 1 && info.Scrubbed > 0);
            Assert.Contains(LogBundleCore.CapMarkerTag, fitted);

            // Heads alone over the cap, or a scrub that fails: withheld, never sent unscrubbed.
            info = new LogBundleCore.ComposeInfo();
            // A 40-character total cannot hold even the section heads, so the bundle is empty and
            // Scrubbed is -1.
            Assert.Equal("", LogBundleCore.Compose(bep, missing, missing, null, 100000, 1000, 1000, 40, scrub, info));
            Assert.Equal(-1, info.Scrubbed);
            info = new LogBundleCore.ComposeInfo();
            // A scrub that returns null withholds the raw log: no path text appears, and Scrubbed
            // is again -1.
            string failed = LogBundleCore.Compose(bep, missing, missing, null, 100000, 1000, 1000, 100000, (string t, out int n) => { n = 0; return null; }, info);
            Assert.DoesNotContain("bob", failed);
            Assert.Equal(-1, info.Scrubbed);
            File.Delete(bep);
        }

        [Fact]
        public void TheClockLineComesOncePerMinuteWithThePhotonOffsetWhenConnected()
        {
            _ = Host.Plugin;
            // Starting the plugin writes a clock line at once.
            Assert.Contains(LogBundleCore.ClockTag + " utc=", Host.Log);
            // ClockDue(now, last): a last of -1 is always due. Otherwise it is due again 60
            // seconds after last but not at 59.9, and at once if now is earlier than last.
            Assert.True(LogBundleCore.ClockDue(5.0, -1.0));
            Assert.True(LogBundleCore.ClockDue(160.0, 100.0));
            Assert.False(LogBundleCore.ClockDue(159.9, 100.0));
            Assert.True(LogBundleCore.ClockDue(50.0, 100.0));
            var at = new DateTime(2026, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            // Offline, the line carries only the UTC time with milliseconds and the real time to
            // three decimals.
            Assert.Equal("[CLOCK] utc=2026-01-02T03:04:05.006Z rt=1.500 photon=offline",
                LogBundleCore.FormatClockLine(at, 1.5, false, 0, 0));
            // When connected, the offset is the server value minus the last argument in wrapping
            // int arithmetic: int.MinValue minus int.MaxValue wraps to 1.
            Assert.Equal("[CLOCK] utc=2026-01-02T03:04:05.006Z rt=2.000 photon_server_ms=-2147483648 photon_offset_ms=1",
                LogBundleCore.FormatClockLine(at, 2.0, true, int.MinValue, int.MaxValue));
        }

        [Fact]
        public void TheBundleJobRunsOffTheMainThreadAndHandsItsResultOverOnce()
        {
            // An OffMainJob runs one job at a time on a worker thread and hands its result to the
            // caller once.
            var job = new LogBundleCore.OffMainJob<string>();
            var release = new ManualResetEventSlim();
            Assert.True(job.Start("test", () => { release.Wait(); return "done"; }, e => "error"));
            // A second Start is refused while the first job is still busy.
            Assert.False(job.Start("test", () => "second", e => "error"));
            Assert.Null(job.TakeFinished(out int none));
            Assert.True(job.Busy);
            release.Set();
            string got = null;
            int worker = 0;
            // TakeFinished returns null until the job is done, then returns the result together
            // with the worker's thread id.
            SpinWait.SpinUntil(() => (got = job.TakeFinished(out worker)) != null, 5000);
            Assert.Equal("done", got);
            Assert.NotEqual(Environment.CurrentManagedThreadId, worker);
            Assert.False(job.Busy);
            // Once taken, the result is gone.
            Assert.Null(job.TakeFinished(out worker));
            // A throwing job's exception goes to the error function, whose return value becomes
            // the result.
            Assert.True(job.Start("test", () => throw new InvalidOperationException(), e => e.GetType().Name));
            SpinWait.SpinUntil(() => (got = job.TakeFinished(out worker)) != null, 5000);
            Assert.Equal("InvalidOperationException", got);
        }
    }
}
