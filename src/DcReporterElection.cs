using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    // The floor election: who reports a 2v2 disconnect when the strict census path of
    // TeamHoldRules.DecideDc cannot elect one seat. Every seat decides from its own view, so the
    // rule over-reports rather than leave a disconnect unreported: the server keeps the first
    // report from the team that stayed and refuses the rest.
    internal static class DcReporterElection
    {
        internal const string SentinelTag = "[REPORTER-ELECTION-SENTINEL]";

        // One other surviving fighter: its replicated Steam id (null when it has none) and team.
        internal struct Peer
        {
            internal readonly string Uid;
            internal readonly int Team;
            internal Peer(string uid, int team) { Uid = uid; Team = team; }
        }

        // A replicated team id (a number or its text), or -1 when missing, unreadable or negative.
        internal static int ParseTeamId(object v)
        {
            int t;
            if (v == null || !int.TryParse(System.Convert.ToString(v, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) return -1;
            return t >= 0 ? t : -1;
        }

        private static long IdOf(Peer p)
        {
            long v;
            return p.Uid != null && long.TryParse(p.Uid, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v > 0 ? v : -1;
        }

        /// <summary>
        /// onFloor: this seat is one of the two lowest ids in the room (a peer with no readable id
        /// ranks below nobody). mirrors: this seat advertises the leaver's team. consistent: teams
        /// known, two peers with readable distinct ids and teams, and a 2/2 split counting the
        /// leaver. A consistent view reports from the lower id of the team that stayed and from
        /// the leaver's teammate (the server refuses that one if its team is true); otherwise the
        /// floor reports, and with the teams known so does the stayed team's lowest id.
        /// </summary>
        internal static bool ShouldReport(long myId, int myTeam, int dcTeam, List<Peer> census,
            out bool onFloor, out bool mirrors, out bool consistent)
        {
            bool teamsKnown = myTeam >= 0 && dcTeam >= 0;
            mirrors = teamsKnown && myTeam == dcTeam;
            // Sides count the leaver and this seat; the stayed side must be one team.
            int below = 0, dcSide = mirrors ? 2 : 1, stayed = mirrors ? 0 : 1, stayedTeam = mirrors ? -1 : myTeam;
            bool lowestOfMine = true, readable = census != null && census.Count == 2;
            var seen = new HashSet<long> { myId };
            if (census != null)
                foreach (var p in census)
                {
                    long id = IdOf(p);
                    if (id > 0 && id < myId) below++;
                    if (id <= 0 || p.Team < 0 || !seen.Add(id)) readable = false;
                    if (p.Team == dcTeam) { dcSide++; continue; }
                    if (stayedTeam < 0) stayedTeam = p.Team;
                    if (p.Team != stayedTeam) readable = false;
                    stayed++;
                    if (p.Team == myTeam && id > 0 && id < myId) lowestOfMine = false;
                }
            onFloor = below < 2;
            consistent = teamsKnown && readable && dcSide == 2 && stayed == 2;
            if (consistent) return mirrors || lowestOfMine;
            return onFloor || (teamsKnown && !mirrors && lowestOfMine);
        }

        private static void Case(StringBuilder report, ref bool pass, ref int checks, string name,
            long me, int myTeam, int dcTeam, bool want, bool wantFloor, bool wantConsistent, params Peer[] census)
        {
            bool floor, mirrors, consistent;
            bool got = ShouldReport(me, myTeam, dcTeam, new List<Peer>(census), out floor, out mirrors, out consistent);
            bool ok = got == want && floor == wantFloor && consistent == wantConsistent;
            Line(report, ref pass, ref checks, name, ok, "report=" + got + " floor=" + floor
                + " mirrors=" + mirrors + " consistent=" + consistent);
        }

        private static void Line(StringBuilder report, ref bool pass, ref int checks, string name, bool ok, string detail)
        {
            checks++;
            if (!ok) pass = false;
            report.Append('\n').Append(ok ? "  ok   " : "  FAIL ").Append(name).Append(": ").Append(detail);
        }

        // The election over its cases, a line each; PASS only when every case holds.
        internal static string RunSentinel(out bool pass)
        {
            pass = true;
            int checks = 0;
            var r = new StringBuilder();
            Case(r, ref pass, ref checks, "consistent 2/2, stayed team's lower id reports", 10, 0, 1, true, true, true,
                new Peer("20", 0), new Peer("30", 1));
            Case(r, ref pass, ref checks, "consistent 2/2, stayed team's higher id off the floor stands by", 40, 0, 1, false, false, true,
                new Peer("20", 0), new Peer("30", 1));
            Case(r, ref pass, ref checks, "consistent 2/2, the leaver's teammate reports", 40, 1, 1, true, false, true,
                new Peer("20", 0), new Peer("30", 0));
            Case(r, ref pass, ref checks, "teams unreadable, a floor id reports", 20, -1, 1, true, true, false,
                new Peer("10", 0), new Peer("30", 1));
            Case(r, ref pass, ref checks, "teams unreadable, the third id stands by", 40, 0, -1, false, false, false,
                new Peer("20", 0), new Peer("30", 1));
            Case(r, ref pass, ref checks, "3/1 view, the stayed team's lowest id reports off the floor", 50, 0, 1, true, false, false,
                new Peer("20", 1), new Peer("30", 1));
            Case(r, ref pass, ref checks, "3/1 view, the leaver's side off the floor stands by", 50, 1, 1, false, false, false,
                new Peer("20", 0), new Peer("30", 1));
            Case(r, ref pass, ref checks, "a peer without an id ranks below nobody", 30, 0, 1, true, true, false,
                new Peer(null, 0), new Peer("20", 1));
            Case(r, ref pass, ref checks, "a duplicated id is not a consistent view", 40, 0, 1, false, false, false,
                new Peer("20", 0), new Peer("20", 1));
            object[] raw = { 1, (byte)0, "1", "-1", "x", null, 1.5 };
            int[] want = { 1, 0, 1, -1, -1, -1, -1 };
            var got = new StringBuilder();
            bool same = true;
            for (int i = 0; i < raw.Length; i++)
            {
                int t = ParseTeamId(raw[i]);
                same &= t == want[i];
                got.Append(i == 0 ? "" : ",").Append(t.ToString(CultureInfo.InvariantCulture));
            }
            Line(r, ref pass, ref checks, "team ids: numbers and their text, else -1", same, got.ToString());
            r.Insert(0, SentinelTag + " " + (pass ? "PASS" : "FAIL") + ": " + checks + " checks");
            return r.ToString();
        }
    }
}
