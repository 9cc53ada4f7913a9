// TEMPORARY scaffold: placeholder declarations so the evidence cluster's method bodies can be
// checked by the compiler while the real classes are written. Each helper deletes its part.
namespace CompetitiveRounds
{
    internal static partial class IdentityClockCore
    {
        internal class ProcLedger { } internal class Privacy { } internal class FileTarget { } internal class Cost { }
        internal class WitnessFs { } internal class Survey { } internal class RpcNames { } internal class PatchedIn { }
        internal class KeySource { } internal class GameRuns { } internal class ClockBook { } internal class AsmIn { }
    }
}
