// TEMPORARY scaffold: placeholder declarations so the evidence cluster's method bodies can be
// checked by the compiler while the real classes are written. Each helper deletes its part.
namespace CompetitiveRounds
{
    internal static partial class CombatEvidenceCore
    {
        internal class FixedRows { } internal class AimSet { } internal class Rec { } internal class PointClock { }
        internal class GunAccount { } internal class FrameHist { }
    }
    internal static partial class CombatEvidenceWire { }
}
