using Xunit;

namespace CompetitiveRounds.Tests
{
    // The team game-number tracker's sentinel and the token rules it relies on.
    public class TeamGameNumberTests
    {
        [Fact]
        public void SentinelPasses()
        {
            string report = TeamGameNumber.RunSentinel(out bool pass);
            Assert.True(pass, report);
        }
    }
}
