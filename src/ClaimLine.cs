using System.Runtime.CompilerServices;
using static CompetitiveRounds.PoisonLedgerCore;

namespace CompetitiveRounds
{
    // The diagnostic log line formatters, pure so a test can hold the exact operator-facing
    // contract.
    internal static class ClaimLine
    {
        internal const int OutcomeMax = 200, NameMax = 48, FaultMax = 58, RecvMax = 295, RateMax = 294;
        // Clamped to max printable characters; longer text is cut and ends in "...".
        internal static string Cap(string s, int max)
        {
            if (s == null) return "";
            // Example: max 8 and "abcdefghij" give "abcde...", eight characters in all.
            int n = s.Length <= max ? s.Length : max - 3;
            char[] b = new char[n];
            // Anything outside printable ASCII, including newlines, becomes '?', so a value cannot
            // split or forge a log line.
            for (int i = 0; i < n; i++) b[i] = s[i] >= ' ' && s[i] <= '~' ? s[i] : '?';
            return s.Length > max ? new string(b) + "..." : new string(b);
        }

        // long -> decimal, assembled in a right-aligned buffer.
        internal static string N(long v)
        {
            if (v == 0) return "0";
            // Twenty characters hold long.MinValue: nineteen digits plus the sign.
            char[] b = new char[20];
            int p = b.Length;
            // Negating v+1 before adding 1 avoids overflow; long.MinValue still becomes
            // 9223372036854775808.
            ulong u = v < 0 ? unchecked((ulong)-(v + 1) + 1) : (ulong)v;
            while (u > 0) { b[--p] = (char)('0' + (int)(u % 10)); u /= 10; }
            if (v < 0) b[--p] = '-';
            return new string(b, p, b.Length - p);
        }

        // A bounded result token.
        internal static string Arm(int from, int claimId, int projView, int victimView, string outcome)
        {
            return "[POISON-CLAIM] arm from=" + N(from) + " c=" + N(claimId) + " proj=" + N(projView)
                + " victim=" + N(victimView) + " outcome=" + Cap(outcome, OutcomeMax);
        }

        // One line per inbound claim, with our decoded view of it.
        internal static string Recv(int from, int claimId, int projView, int victimView, string outcome)
        {
            return "[POISON-CLAIM] recv from=" + N(from) + " c=" + N(claimId) + " proj=" + N(projView) + " victim="
                + N(victimView) + " outcome=" + Cap(outcome, OutcomeMax);
        }

        internal static string Started(int streams, int firstStream, int children, int threw, int contained, string firstFault)
        {
            // The stream range is s-prefixed and only written when there is one, so a
            // streams=0 line carries no stray "first=".
            return "started streams=" + N(streams)
                + (streams > 0 ? " first=s" + N(firstStream) + " last=s" + N(firstStream + streams - 1) : "")
                + " children=" + N(children) + " threw=" + N(threw) + " contained=" + N(contained)
                + (threw > 0 || contained > 0 ? " first_fault=" + Cap(firstFault ?? "unknown", FaultMax) : "");
        }

        // Bounded type name only, never the exception message.
        internal static string StartFault(string typeName)
        {
            return "started fault:" + Cap(typeName, NameMax);
        }

        // The rate breach line: the first and last claims seen and the totals.
        internal static string Rate(int from, long second, int excess, object[] first, object[] last,
            long total, long roomTotal, int hw)
        {
            return "[POISON-CLAIM] rate from=" + N(from) + " second=" + N(second) + " excess=" + N(excess)
                + " first=(" + Tuple(first) + ") last=(" + Tuple(last) + ") total=" + N(total)
                + " room_total=" + N(roomTotal) + " hw=" + N(hw) + " outcome=drop reason=rate";
        }
        private static string Tuple(object[] a)
        {
            // Indices 4, 3 and 2 match claimId, projView and victimView in the V3Wire.Claim
            // layout.
            return "c=" + N(ClaimCore.Field(a, 4))
                + " proj=" + N(ClaimCore.Field(a, 3))
                + " victim=" + N(ClaimCore.Field(a, 2));
        }

        // Every claim line names its outcome, so "named drop" and "never seen at all"
        // produce visibly different lines.
        internal static string Outcome(string result)
        {
            if (result == "started" || result == "sent" || result == "send-failed") return result;
            // Null or empty results are named "unnamed", so no drop line lacks a reason.
            return "drop reason=" + (string.IsNullOrEmpty(result) ? "unnamed" : result);
        }
    }
}
