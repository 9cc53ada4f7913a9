using System.Globalization;

namespace CompetitiveRounds
{
    internal static class PeerFreezeStats
    {
        // Schema epoch of the freeze-count fields (8 and 9) in a peer's cr_msv2 payload.
        // Older peers send no epoch field, or one that differs from Epoch; their counts are
        // reported as unknown rather than guessed, since "0" is valid data.
        internal const int Epoch = 2;
        /// <summary>
        /// The epoch sits after field 22, so a payload needs 24 fields to carry it.
        /// </summary>
        internal const int EpochFieldIndex = 23;

        // Log tag of the self-check below.
        internal const string SentinelTag = "[FREEZE-EPOCH-SENTINEL]";
        /// <summary>
        /// These two strings are what RunSentinel expects from ReportFields; the format must match
        /// it character for character.
        /// </summary>
        private const string Unknown = "\"opp_freeze_count\":null,\"opp_freeze_focused_count\":null,";
        private const string TrustedFour = "\"opp_freeze_count\":4,\"opp_freeze_focused_count\":4,";

        internal static int ReadEpoch(string[] parts)
        {
            // A missing field or an unparseable value reads as 0, and 0 never equals Epoch.
            int epoch = 0;
            if (parts != null && parts.Length > EpochFieldIndex
                && !int.TryParse(parts[EpochFieldIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out epoch))
                epoch = 0;
            return epoch;
        }

        internal static bool TryRead(string[] parts, out int count, out int focused, out int epoch)
        {
            count = 0; focused = 0; epoch = 0;
            // Fields 8 and 9 need at least 11 parts. Below that, nothing is read and false is
            // returned.
            if (parts == null || parts.Length < 11) return false;
            // int.Parse throws on non-numeric counts; only the epoch field is parsed tolerantly.
            count = int.Parse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture);
            focused = int.Parse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture);
            epoch = ReadEpoch(parts);
            return true;
        }

        // Only peers at the current epoch have counts worth reporting.
        internal static bool Usable(int epoch) { return epoch == Epoch; }

        // JSON fragment with a peer's freeze counts, or nulls when they are not known.
        internal static string ReportFields(bool known, int count, int focused)
        {
            if (!known) return Unknown;
            return "\"opp_freeze_count\":" + count.ToString(CultureInfo.InvariantCulture)
                + ",\"opp_freeze_focused_count\":" + focused.ToString(CultureInfo.InvariantCulture) + ",";
        }

        // Test payload: all zeros, freeze counts 4/4, field 22 set when present, and the
        // epoch field when one is given.
        private static string[] Payload(int fields, string freezeEpoch)
        {
            string[] p = new string[fields];
            for (int i = 0; i < fields; i++) p[i] = "0";
            // 4/4 is used instead of 0 so that a wrongly trusted payload shows up as different
            // from the Unknown result.
            p[8] = "4"; p[9] = "4";
            if (fields > 22) p[22] = "2";
            // The epoch is written only when the array is long enough, which is how the "old"
            // cases leave it out.
            if (fields > EpochFieldIndex && freezeEpoch != null) p[EpochFieldIndex] = freezeEpoch;
            return p;
        }

        private static string Verdict(string[] parts)
        {
            int c, f, e;
            if (!TryRead(parts, out c, out f, out e)) return "no-fields";
            return ReportFields(Usable(e), c, f);
        }

        // Table-driven self-check of the epoch gate. When the caller hands over a payload
        // built by this build, it also checks that the payload declares the current epoch.
        internal static string RunSentinel(out bool pass, string[] builtPayload = null)
        {
            pass = true;
            int checks = 0;
            string failed = "";
            var cases = new[] {
                new { Name = "old-11-fields", Parts = Payload(11, null), Want = Unknown },
                new { Name = "old-22-fields", Parts = Payload(22, null), Want = Unknown },
                new { Name = "old-23-fields", Parts = Payload(EpochFieldIndex, null), Want = Unknown },
                new { Name = "new-epoch", Parts = Payload(24, Epoch.ToString(CultureInfo.InvariantCulture)), Want = TrustedFour },
                new { Name = "new-epoch-extra", Parts = Payload(26, Epoch.ToString(CultureInfo.InvariantCulture)), Want = TrustedFour },
                new { Name = "epoch-zero", Parts = Payload(24, "0"), Want = Unknown },
                new { Name = "epoch-pre-fix", Parts = Payload(24, "1"), Want = Unknown },
                new { Name = "epoch-future", Parts = Payload(24, (Epoch + 1).ToString(CultureInfo.InvariantCulture)), Want = Unknown },
                new { Name = "epoch-garbled", Parts = Payload(24, "x"), Want = Unknown },
                new { Name = "epoch-empty", Parts = Payload(24, ""), Want = Unknown },
            };
            foreach (var c in cases)
            {
                checks++;
                string got = Verdict(c.Parts);
                if (got != c.Want) { pass = false; failed += " " + c.Name + ":" + got; }
            }
            // A payload too short to carry the freeze fields must not be read at all.
            checks++;
            // Ten fields is one short of the 11 that TryRead needs.
            if (Verdict(Payload(10, null)) != "no-fields")
            {
                pass = false; failed += " ten-fields:read";
            }
            // This build's own payload must declare the current epoch.
            if (builtPayload != null)
            {
                checks++;
                int e = ReadEpoch(builtPayload);
                // The failure detail shows the epoch that was read, with 0 for a missing or
                // garbled field.
                if (e != Epoch) { pass = false; failed += " builder-declares:" + e; }
            }
            return SentinelTag + " " + (pass ? "PASS" : "FAIL") + ": " + checks + " checks" + failed;
        }
    }
}
