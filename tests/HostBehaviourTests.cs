using System.Linq;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The host behaviour's own frame work: the frame cap and the broadcast identity's test levers.
    public class HostBehaviourTests
    {
        private static int Lines(string tag) => Host.Log.Split('\n').Count(l => l.Contains(tag));

        [Fact]
        public void TheFrameCapEngagesWhenTheWindowLosesFocusAndDeepIdleFollowsOutOfPlay()
        {
            ApiTests.SignedIn();
            try
            {
                EngineLoop.SetFocus(false);
                EngineLoop.Step();
                Assert.Equal(120, Application.targetFrameRate);
                Assert.Equal(0, QualitySettings.vSyncCount);
                Assert.Contains("[FPSCAP] engaged unfocused cap: target=120 (baseline target=-1 vsync=0)", Host.Log);
                // A minute unfocused with nothing in play drops to the deep idle cap.
                EngineLoop.Run(61f, 0.25f);
                Assert.Equal(15, Application.targetFrameRate);
                Assert.Contains("[FPSCAP] deep idle (60s+ unfocused, out of room): target=15", Host.Log);
            }
            finally
            {
                EngineLoop.SetFocus(true);
                EngineLoop.Step();
            }
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Contains("[FPSCAP] released (restored target=-1 vsync=0, focused=True)", Host.Log);
        }

        [Fact]
        public void ABroadcastTestLeverFiresOnlyOnAChangeAndOnlyOnTheBroadcastIdentity()
        {
            ApiTests.SignedIn();
            const string tag = "[TEAM-GAME-NUMBER-SENTINEL]";
            int before = Lines(tag);
            Plugin.BroadcastTestTeamGameNumberSentinel.Value = "a";
            EngineLoop.Run(0.2f);
            Assert.Equal(before, Lines(tag));
            try
            {
                ApiTests.Server.SetBroadcast(ApiTests.Me, true);
                SteamAuth.Reject();
                ApiTests.Until(() => BroadcastMode.IsBroadcastIdentity);
                // The first tick on the identity takes the value as it stands (unless another
                // test's identity recorded one before, MusicArtTests'); from then only a change fires.
                EngineLoop.Run(0.2f);
                before = Lines(tag);
                Plugin.BroadcastTestTeamGameNumberSentinel.Value = "b";
                EngineLoop.Run(0.2f);
                Assert.Equal(before + 1, Lines(tag));
                EngineLoop.Run(0.2f);
                Assert.Equal(before + 1, Lines(tag));
            }
            finally
            {
                ApiTests.Server.SetBroadcast(ApiTests.Me, false);
                SteamAuth.Reject();
                ApiTests.Until(() => !BroadcastMode.IsBroadcastIdentity);
                EngineLoop.Run(0.2f);
            }
        }
    }
}
