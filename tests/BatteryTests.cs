using System;
using System.Reflection;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The rule libraries' own self-test batteries: each runs whole and must report no failure.
    public class BatteryTests
    {
        [Theory]
        [InlineData(typeof(BinderSortRules))]
        [InlineData(typeof(DamageNumberRules))]
        [InlineData(typeof(FfaReportRules))]
        [InlineData(typeof(MusicLevels))]
        [InlineData(typeof(PcQuickShardRules))]
        [InlineData(typeof(PcTradeRules))]
        [InlineData(typeof(RoomRulesStrip))]
        [InlineData(typeof(RosterCensusRules))]
        [InlineData(typeof(ShowcaseRules))]
        [InlineData(typeof(TopStripBand))]
        public void SelfTestHasNoFailure(Type rules)
        {
            object result = rules.GetMethod("SelfTest", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Type r = result.GetType();
            const BindingFlags field = BindingFlags.Instance | BindingFlags.NonPublic;
            int failed = (int)r.GetField("Failed", field).GetValue(result);
            int passed = (int)r.GetField("Passed", field).GetValue(result);
            string report = r.GetField("Report", field).GetValue(result).ToString();
            Assert.True(failed == 0 && passed > 0, report);
        }

        [Fact]
        public void PeerFreezeEpochSentinelPasses()
        {
            string line = PeerFreezeStats.RunSentinel(out bool pass);
            Assert.True(pass, line);
        }
    }
}
