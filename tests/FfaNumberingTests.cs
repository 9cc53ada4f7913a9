using System.Collections.Generic;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // The FFA numbering rules: the unit batteries and the simulated walks, then rules whose faults
    // the batteries would show only as a walk gone wrong.
    public class FfaNumberingTests
    {
        [Fact]
        public void SelfTestHasNoFailure()
        {
            FfaNumberingRules.SelfTestResult r = FfaNumberingRules.SelfTest();
            // Inherited rows are taken off the walks' failures by the model itself.
            Assert.True(r.Failed == 0 && r.Passed > 0, r.Report.ToString());
        }

        [Fact]
        public void HeldNeedsTheMasterOrASeatHoldingTheCandidate()
        {
            string why;
            Assert.False(FfaNumberingRules.HeldByRoom(3, false, true, -1, new[] { -1, -1 }, out why), why);
            Assert.True(FfaNumberingRules.HeldByRoom(3, false, true, 3, new[] { -1 }, out why), why);
            // Outside the gate another seat's game does not refuse a candidate one seat holds.
            Assert.True(FfaNumberingRules.HeldByRoom(3, false, false, -1, new[] { 4, 3 }, out why), why);
            Assert.False(FfaNumberingRules.HeldByRoom(3, true, false, -1, new[] { 4, 3 }, out why), why);
        }

        [Fact]
        public void ResultsComeOnlyFromTheMastersEnvelopeOrWellFormedPairs()
        {
            bool legacy;
            var none = new HashSet<string>();
            Assert.Null(FfaNumberingRules.PhaseResult(false, "e1:4:4:3:2=Decay", null, "e1", 5, false, false,
                none, 4, 3, out legacy));
            Assert.False(legacy);
            Assert.Null(FfaNumberingRules.ResultFromLegacy("4:3:2=Decay|x=Leach", 4, 3));
            Assert.Null(FfaNumberingRules.ResultFromEnvelope("e1:4:4:3:=Decay", "e1", 4, 4, 3));
        }

        [Fact]
        public void LiveRegimeOnlyInsideTheGate()
        {
            Assert.False(FfaNumberingRules.LiveRegime(false, -1, true, 4));
            Assert.True(FfaNumberingRules.LiveRegime(true, -1, false, -1));
            Assert.False(FfaNumberingRules.LiveRegime(true, 4, false, -1));
            Assert.True(FfaNumberingRules.LiveRegime(true, 4, true, -1));
        }
    }
}
