// TEMPORARY placeholder so the hold files compile while DcReporterElection is written; deleted at merge.
using System.Collections.Generic;
namespace CompetitiveRounds
{
    internal static class DcReporterElection
    {
        internal struct Peer { internal Peer(string uid, int team) { } }
        internal static bool ShouldReport(long myVal, int myTeam, int dcTeam, List<Peer> census, out bool onFloor, out bool mirrors, out bool consistent) { onFloor = mirrors = consistent = false; return false; }
    }
}
