using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CompetitiveRounds
{
    // Pure decisions behind the binder's sort menu: the mode list, the order of the prints,
    // and what happens to a stored mode once the standings answer is known. Nothing here
    // reads the game, draws a frame, or touches the save, so each rule is testable on its own.
    //
    // THE ORDER. Front by REASON, back by NUMBER. A subject inside the top TOP_N is ranked
    // by competitive standing, best-placed first. A subject outside it is ranked by its
    // current rating, and subjects without a rating sort behind every rated one, in subject
    // order among themselves. The frozen mint number is not used to order the back group.
    //
    // A shared tail of tie-breakers ends in the print id, so two prints with different ids
    // never compare equal and the sorted list does not depend on the order it was handed.
    internal static class BinderSortRules
    {
        // Size of the front group under RatingPosition.
        internal const int TOP_N = 100;

        // Modes that need the standings answer to mean anything. They are withheld, not
        // rebuilt, until that answer arrives.
        internal static bool RequiresStandings(Mode m)
        {
            return m == Mode.RatingPosition;
        }

        // The single definition of "available right now". Next uses it too, so the cycle
        // only lands on modes that are offered.
        internal static bool Offers(Mode m, Standings standings)
        {
            return !RequiresStandings(m) || standings == Standings.Present;
        }

        // The next member after `current` that is offered under `standings`, coming round
        // from the top if need be.
        //
        // The bound is the member count, NOT a hardcoded modulus, so every member can be
        // reached. SelfTest checks this against the old arithmetic.
        internal static Mode Next(Mode current, Standings standings)
        {
            // Enum.GetValues returns members in ascending numeric order, so the cycle follows
            // declaration order for this enum.
            Array all = Enum.GetValues(typeof(Mode));
            if (all.Length == 0) return current;
            int at = Array.IndexOf(all, current);
            // An undeclared value starts the search as if it were the first member, so the result
            // is the first offered member after Name.
            if (at < 0) at = 0;
            // Steps 1..Length include a full lap back to `current` itself, so a current mode that
            // is still offered is returned when nothing else is.
            for (int step = 1; step <= all.Length; step++)
            {
                Mode candidate = (Mode)all.GetValue((at + step) % all.Length);
                if (Offers(candidate, standings)) return candidate;
            }
            // Only reached when no member is offered; with Name never requiring standings this
            // cannot happen for the declared members.
            return current;
        }

        // What to do with a stored mode when the answer arrives, given what it turned out to
        // hold. No save is reachable from here.
        internal static Restore Resolve(Mode pending, Standings standings)
        {
            // Modes that do not need standings apply at once, whatever the answer holds, including
            // Unknown.
            if (!RequiresStandings(pending)) return Restore.Apply;
            if (standings == Standings.Present) return Restore.Apply;
            if (standings == Standings.Absent) return Restore.DropForSession;
            // Only Unknown reaches here: the answer is still pending, so the stored mode is kept
            // rather than dropped.
            return Restore.Keep;
        }

        // The stored string becomes a member ONLY by name, never by cast. A raw number may
        // no longer mean what it meant when it was written, and casting it would sort by
        // something unasked for.
        internal static Mode Parse(string stored, Mode fallback)
        {
            if (string.IsNullOrEmpty(stored)) return fallback;
            Array all = Enum.GetValues(typeof(Mode));
            for (int i = 0; i < all.Length; i++)
            {
                // Ordinal and case-sensitive: "ratingposition" does not match and returns the
                // fallback.
                if (string.Equals(NameOf((Mode)all.GetValue(i)), stored, StringComparison.Ordinal))
                    return (Mode)all.GetValue(i);
            }
            return fallback;
        }

        internal static string NameOf(Mode m) { return m.ToString(); }

        // ---- The comparer -------------------------------------------------

        // A ranked subject is one with a real rank within TOP_N that is not flagged
        // inactive. Anything else is off the board.
        internal static bool IsFront(Subject s)
        {
            // Rank 0 or below means no rank; the window is inclusive at both ends, so rank 100 is
            // front and 101 is back.
            return s.Rank >= 1 && s.Rank <= TOP_N && !s.Inactive;
        }

        // The frozen mint board number, with "no number" sorting behind every real one.
        private static int MintBoardKey(Subject s)
        {
            return s.MintBoardRank > 0 ? s.MintBoardRank : int.MaxValue;
        }

        // Negative when `a` sorts first. TOTAL only when every print has its own PrintId.
        internal static int Compare(Subject a, Subject b, Mode mode)
        {
            int c;
            switch (mode)
            {
                case Mode.Rarity:
                    // Lower RarityOrder sorts first; Foil and Signed below are compared b-to-a, so
                    // true sorts ahead of false.
                    c = a.RarityOrder.CompareTo(b.RarityOrder);
                    if (c != 0) return c;
                    c = b.Foil.CompareTo(a.Foil);
                    if (c != 0) return c;
                    c = b.Signed.CompareTo(a.Signed);
                    if (c != 0) return c;
                    break;
                case Mode.Edition:
                    c = a.EditionNo.CompareTo(b.EditionNo);
                    if (c != 0) return c;
                    c = string.CompareOrdinal(a.EditionId ?? "", b.EditionId ?? "");
                    if (c != 0) return c;
                    c = a.RarityOrder.CompareTo(b.RarityOrder);
                    if (c != 0) return c;
                    break;
                case Mode.Date:
                    // Arguments are reversed, so later MintedAt strings sort first. This is
                    // ordinal string order, which matches time order only when every stamp shares
                    // one fixed-width layout; null reads as empty and sorts last here.
                    c = string.CompareOrdinal(b.MintedAt ?? "", a.MintedAt ?? "");
                    if (c != 0) return c;
                    break;
                case Mode.Position:
                    // MintBoardKey maps zero or negative to int.MaxValue, so prints with no mint
                    // number land behind every numbered one; PoolRank only splits equal keys.
                    c = MintBoardKey(a).CompareTo(MintBoardKey(b));
                    if (c != 0) return c;
                    c = a.PoolRank.CompareTo(b.PoolRank);
                    if (c != 0) return c;
                    break;
                case Mode.RatingPosition:
                    // Front group first: every subject on the board, in rank order.
                    c = (IsFront(a) ? 0 : 1).CompareTo(IsFront(b) ? 0 : 1);
                    if (c != 0) return c;
                    // Reaching here means both are in the same group, so testing only `a` is
                    // enough.
                    if (IsFront(a))
                    {
                        // Lower rank is better placed, so rank 1 leads. Equal ranks fall through
                        // to the shared tail.
                        c = a.Rank.CompareTo(b.Rank);
                        if (c != 0) return c;
                    }
                    else
                    {
                        // Back group: rated subjects by current rating, descending, and
                        // the unrated behind every rated one. The frozen mint number is
                        // deliberately NOT used here.
                        c = (a.Rated ? 0 : 1).CompareTo(b.Rated ? 0 : 1);
                        if (c != 0) return c;
                        if (a.Rated)
                        {
                            // Reversed so a higher rating sorts first: 2100 precedes 900.
                            c = b.Rating.CompareTo(a.Rating);
                            if (c != 0) return c;
                        }
                        else
                        {
                            // Two unrated subjects carry no rating to split them, so the
                            // subject order does.
                            c = string.CompareOrdinal(a.SubjectId ?? "", b.SubjectId ?? "");
                            if (c != 0) return c;
                        }
                    }
                    break;
            }

            // The shared tail closes every mode to a TOTAL order. Without it two copies of
            // one card compare equal, and the sort returns them in whatever order the prints
            // arrived.
            c = string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            c = string.CompareOrdinal(a.CardId ?? "", b.CardId ?? "");
            if (c != 0) return c;
            c = a.RarityOrder.CompareTo(b.RarityOrder);
            if (c != 0) return c;
            c = b.Foil.CompareTo(a.Foil);
            if (c != 0) return c;
            c = b.Signed.CompareTo(a.Signed);
            if (c != 0) return c;
            c = string.CompareOrdinal(a.MintedAt ?? "", b.MintedAt ?? "");
            if (c != 0) return c;
            // Last key. Two prints with the same PrintId, or both null, compare 0 even when they
            // differ nowhere else, so totality rests on ids being distinct.
            return string.CompareOrdinal(a.PrintId ?? "", b.PrintId ?? "");
        }

        // ---- The sort modes and what happens to a stored one --------------

        internal enum Mode
        {
            /// <summary>
            /// Parse matches by name, so renaming a member orphans stored values while reordering
            /// or inserting does not. Next cycles in this order.
            /// </summary>
            Name,
            Rarity,
            Edition,
            Date,
            Position,
            RatingPosition,
        }

        // Three outcomes and no more. Keep leaves the stored member as it is; Apply uses it;
        // DropForSession abandons it for this session. There is no "write a fallback"
        // outcome.
        internal enum Restore
        {
            Keep,
            Apply,
            DropForSession,
        }

        // What the standings answer is known to hold: not read yet, present, or absent.
        internal enum Standings
        {
            /// <summary>
            /// Unknown must stay distinct from Absent: Resolve keeps a pending mode under Unknown
            /// but drops it under Absent.
            /// </summary>
            Unknown,
            Present,
            Absent,
        }

        // ---- Self-test -----------------------------------------------------

        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        internal struct Subject
        {
            internal string PrintId;
            internal string CardId;
            internal string EditionId;
            internal string MintedAt;
            internal string Name;
            internal int RarityOrder;
            internal bool Foil;
            internal bool Signed;
            internal int EditionNo;
            internal int PoolRank;
            internal int MintBoardRank;
            internal string SubjectId;
            // Standings rank; only 1..TOP_N counts as on the board.
            internal int Rank;
            // Flagged inactive; such a subject is never in the front group.
            internal bool Inactive;
            // Whether the subject carried a rating entry at all.
            internal bool Rated;
            internal float Rating;
        }

        /// <summary>
        /// Every fixture shares card data, edition, mint time and rarity, so a pair built here
        /// differs only in the arguments and whatever a case changes afterwards.
        /// </summary>
        private static Subject P(string printId, string subjectId, int rank, bool inactive,
            bool rated, float rating)
        {
            return new Subject
            {
                PrintId = printId,
                CardId = "card-" + subjectId,
                EditionId = "1",
                MintedAt = "2026-09-01T00:00:00",
                Name = subjectId,
                RarityOrder = 4,
                Foil = false,
                Signed = false,
                EditionNo = 1,
                PoolRank = 1,
                MintBoardRank = 1,
                SubjectId = subjectId,
                Rank = rank,
                Inactive = inactive,
                Rated = rated,
                Rating = rating,
            };
        }

        private static int Sign(int n) { return n > 0 ? 1 : (n < 0 ? -1 : 0); }

        // The cycler as it was written before: a hardcoded modulus. Kept here as the control
        // that shows the old arithmetic cannot reach every mode.
        private static Mode NextWithHardcodedFive(Mode current)
        {
            // Casts through the number and wraps at 5, so from Position (4) it returns Name and
            // RatingPosition (5) is never produced.
            return (Mode)(((int)current + 1) % 5);
        }

        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();

            // ---- The front/back grouping is the whole point ---------------
            Subject championed = P("p1", "aaa", 3, false, true, 1500f);
            Subject offBoard = P("p2", "bbb", 0, false, true, 1900f);
            // Same pair under the same mode: rank 3 at 1500 against off-board 1900. Only the rank
            // is changed next, which shows the group key beats the rating.
            int fb = Sign(Compare(championed, offBoard, Mode.RatingPosition));
            Subject offBoardOnly = championed;
            offBoardOnly.Rank = 0;
            int ob = Sign(Compare(offBoardOnly, offBoard, Mode.RatingPosition));
            Check(r, "a ranked subject precedes an off-board subject", fb < 0, "cmp=" + fb);
            Check(r, "off the board, the order flips (group key, not rating)", ob > 0, "cmp=" + ob);

            // Inclusive at the window's edge.
            Subject atWindowEdge = P("p1", "aaa", TOP_N, false, true, 1000f);
            Subject justOutside = P("p2", "bbb", TOP_N + 1, false, true, 2500f);
            Check(r, "rank " + TOP_N + " is in the front group", IsFront(atWindowEdge),
                "front=" + IsFront(atWindowEdge));
            Check(r, "rank " + (TOP_N + 1) + " is NOT in the front group",
                !IsFront(justOutside), "front=" + IsFront(justOutside));
            Check(r, "the front card precedes the higher-rated card just outside",
                Compare(atWindowEdge, justOutside, Mode.RatingPosition) < 0,
                "cmp=" + Compare(atWindowEdge, justOutside, Mode.RatingPosition));

            // ---- An inactive subject is never in the front group ------------
            Subject deactivated = P("p1", "aaa", 5, true, true, 2000f);
            Subject rated = P("p2", "bbb", 90, false, true, 1200f);
            Check(r, "rank 5 AND inactive sorts to the back",
                Compare(deactivated, rated, Mode.RatingPosition) > 0,
                "cmp=" + Compare(deactivated, rated, Mode.RatingPosition));
            Subject reactivated = deactivated;
            reactivated.Inactive = false;
            Check(r, "clearing inactive on the same fixture makes it front",
                Compare(reactivated, rated, Mode.RatingPosition) < 0,
                "cmp=" + Compare(reactivated, rated, Mode.RatingPosition));

            Subject buriedInPack = P("p1", "aaa", 0, false, true, 900f);
            buriedInPack.MintBoardRank = 1;
            buriedInPack.PoolRank = 1;
            Subject topInPack = P("p2", "bbb", 0, false, true, 2100f);
            topInPack.MintBoardRank = 400;
            topInPack.PoolRank = 400;
            Check(r, "the back group orders by current rating, descending",
                Compare(topInPack, buriedInPack, Mode.RatingPosition) < 0,
                "cmp=" + Compare(topInPack, buriedInPack, Mode.RatingPosition));
            Check(r, "the frozen mint numbers order the SAME pair the other way",
                Compare(topInPack, buriedInPack, Mode.Position) > 0,
                "cmp=" + Compare(topInPack, buriedInPack, Mode.Position));

            // ---- A subject with no rating entry sorts behind every rated one --
            Subject neverRated = P("p1", "aaa", 0, false, false, 0f);
            Subject ratedAt0 = P("p2", "bbb", 0, false, true, 0f);
            Check(r, "an unrated subject sorts behind a rated one on 0",
                Compare(neverRated, ratedAt0, Mode.RatingPosition) > 0,
                "cmp=" + Compare(neverRated, ratedAt0, Mode.RatingPosition));
            Subject legitimatelyAt0 = neverRated;
            legitimatelyAt0.Rated = true;
            Check(r, "the same subject, now rated at 0, ties on rating and falls to the tail",
                Compare(legitimatelyAt0, ratedAt0, Mode.RatingPosition) < 0,
                "cmp=" + Compare(legitimatelyAt0, ratedAt0, Mode.RatingPosition));

            // ---- Two copies of the same subject cannot separate, and neither ---
            // can a third print queued between them.
            Subject third = P("p3", "aaa", 0, false, true, 1400f);
            third.SubjectId = "mmm"; third.Name = "mmm"; third.CardId = "card-mmm";
            third.Rating = 1400f;
            Subject aaaPrintOne = P("p1", "aaa", 0, false, true, 1500f);
            Subject aaaPrintTwo = P("p2", "aaa", 0, false, true, 1500f);
            // Without this the two prints would differ only by PrintId and trivially stay
            // adjacent; a differing rarity checks that the tail keeps them together anyway.
            aaaPrintTwo.RarityOrder = 0; // the pair must not tie on their own
            bool adjacentLow = Compare(aaaPrintOne, third, Mode.RatingPosition) < 0
                && Compare(aaaPrintTwo, third, Mode.RatingPosition) < 0;
            Check(r, "two copies of one subject sit together, not split by a third",
                adjacentLow, "a<t=" + Compare(aaaPrintOne, third, Mode.RatingPosition)
                + " b<t=" + Compare(aaaPrintTwo, third, Mode.RatingPosition));
            // Both have name "aaa" ahead of "mmm", so the third print cannot sit between them.
            // Here print two has rarity 0 against 4, so it sorts first.
            int pairBefore = Sign(Compare(aaaPrintOne, aaaPrintTwo, Mode.RatingPosition));
            Subject aaaPrintThree = aaaPrintOne;
            aaaPrintThree.RarityOrder = 0;
            Subject aaaPrintFour = aaaPrintTwo;
            aaaPrintFour.RarityOrder = 4;
            int pairAfter = Sign(Compare(aaaPrintThree, aaaPrintFour, Mode.RatingPosition));
            Check(r, "copies order by the shared tail, and swapping rarity flips them",
                pairBefore > 0 && pairAfter < 0,
                "before=" + pairBefore + " after=" + pairAfter);

            // Total under EVERY mode, not just RatingPosition.
            Subject tiePrintOne = P("p1", "aaa", 7, false, true, 1500f);
            Subject tiePrintTwo = P("p2", "aaa", 7, false, true, 1500f);
            foreach (Mode mode in (Mode[])Enum.GetValues(typeof(Mode)))
            {
                Check(r, "the order is total under " + mode + " (only the print id differs)",
                    Compare(tiePrintOne, tiePrintTwo, mode) < 0
                        && Compare(tiePrintTwo, tiePrintOne, mode) > 0,
                    "ab=" + Compare(tiePrintOne, tiePrintTwo, mode)
                    + " ba=" + Compare(tiePrintTwo, tiePrintOne, mode));
            }
            Subject self = tiePrintOne;
            Check(r, "a print compares equal to itself",
                Compare(tiePrintOne, self, Mode.RatingPosition) == 0,
                "cmp=" + Compare(tiePrintOne, self, Mode.RatingPosition));

            // ---- RatingPosition is only offered when it can mean something ----
            Check(r, "Next skips RatingPosition when the answer carried no standings",
                Next(Mode.Position, Standings.Absent) == Mode.Name,
                "next=" + Next(Mode.Position, Standings.Absent));
            Check(r, "Next skips RatingPosition before any answer has been read",
                Next(Mode.Position, Standings.Unknown) == Mode.Name,
                "next=" + Next(Mode.Position, Standings.Unknown));
            Check(r, "the same call returns RatingPosition once standings are present",
                Next(Mode.Position, Standings.Present) == Mode.RatingPosition,
                "next=" + Next(Mode.Position, Standings.Present));
            Check(r, "Offers agrees with Next about what is available",
                !Offers(Mode.RatingPosition, Standings.Absent)
                && !Offers(Mode.RatingPosition, Standings.Unknown)
                && Offers(Mode.RatingPosition, Standings.Present)
                && Offers(Mode.Name, Standings.Absent),
                "absent=" + Offers(Mode.RatingPosition, Standings.Absent)
                + " present=" + Offers(Mode.RatingPosition, Standings.Present));

            // ---- The cycle REACHES every member. Starting at the top forces the only
            // wrap the cycler makes (RatingPosition back to Name).
            Mode[] all = (Mode[])Enum.GetValues(typeof(Mode));
            List<Mode> seen = new List<Mode>();
            {
                Mode at = Mode.Name;
                // Bound of twice the member count stops the loop if Next never comes back to Name.
                for (int i = 0; i < all.Length * 2; i++)
                {
                    at = Next(at, Standings.Present);
                    // Name is the start, so it is excluded from `seen`; a full visit therefore
                    // counts Length - 1.
                    if (at == Mode.Name) break;
                    seen.Add(at);
                }
                Check(r, "the cycle visits every member and returns to Name",
                    at == Mode.Name && seen.Count == all.Length - 1,
                    "visited=" + seen.Count + " of " + (all.Length - 1) + " back-at=" + at);
            }
            // The control: the old arithmetic wraps after five modes and never reaches
            // RatingPosition.
            {
                List<Mode> old = new List<Mode>();
                Mode at = Mode.Name;
                for (int i = 0; i < all.Length * 2; i++)
                {
                    at = NextWithHardcodedFive(at);
                    if (at == Mode.Name) break;
                    old.Add(at);
                }
                Check(r, "a hardcoded modulus cannot reach the sixth mode (control)",
                    !old.Contains(Mode.RatingPosition) && seen.Contains(Mode.RatingPosition),
                    "old=" + old.Count + " new=" + seen.Count);
            }

            // ---- The answer may still be loading when the panel paints. An answer
            // holding nothing must still drop RatingPosition.
            Check(r, "a pending RatingPosition SURVIVES the pre-fetch paint",
                Resolve(Mode.RatingPosition, Standings.Unknown) == Restore.Keep,
                "resolve=" + Resolve(Mode.RatingPosition, Standings.Unknown));
            Check(r, "it applies once standings are present",
                Resolve(Mode.RatingPosition, Standings.Present) == Restore.Apply,
                "resolve=" + Resolve(Mode.RatingPosition, Standings.Present));
            Check(r, "it is dropped for the session when the answer carried none",
                Resolve(Mode.RatingPosition, Standings.Absent) == Restore.DropForSession,
                "resolve=" + Resolve(Mode.RatingPosition, Standings.Absent));
            Check(r, "folding Unknown into Absent would change the first outcome (control)",
                Resolve(Mode.RatingPosition, Standings.Unknown)
                    != Resolve(Mode.RatingPosition, Standings.Absent),
                "unknown=" + Resolve(Mode.RatingPosition, Standings.Unknown)
                + " absent=" + Resolve(Mode.RatingPosition, Standings.Absent));
            foreach (Mode mode in (Mode[])Enum.GetValues(typeof(Mode)))
            {
                if (!RequiresStandings(mode))
                    Check(r, "a stored " + mode + " applies immediately under Unknown",
                        Resolve(mode, Standings.Unknown) == Restore.Apply,
                        "resolve=" + Resolve(mode, Standings.Unknown));
            }
            string[] outcomes = Enum.GetNames(typeof(Restore));
            // Sorted ordinally so the check does not depend on declaration order of Restore.
            Array.Sort(outcomes, StringComparer.Ordinal);
            Check(r, "Restore has exactly Keep/Apply/DropForSession and no write outcome",
                outcomes.Length == 3 && outcomes[0] == "Apply"
                && outcomes[1] == "DropForSession" && outcomes[2] == "Keep",
                "outcomes={" + string.Join(",", outcomes) + "}");

            // ---- A stored string is a name, never a number --------------------
            Check(r, "a stored member name round-trips",
                Parse(NameOf(Mode.RatingPosition), Mode.Name) == Mode.RatingPosition,
                "parsed=" + Parse(NameOf(Mode.RatingPosition), Mode.Name));
            Check(r, "an unknown name falls back",
                Parse("Nonsense", Mode.Name) == Mode.Name
                && Parse("", Mode.Name) == Mode.Name
                && Parse(null, Mode.Name) == Mode.Name,
                "nonsense=" + Parse("Nonsense", Mode.Name));
            // A cast would have accepted these: 7 is past the last member and 5 is
            // RatingPosition's number.
            Check(r, "a numeric string is not a member name",
                Parse("7", Mode.Name) == Mode.Name && Parse("5", Mode.Name) == Mode.Name,
                "seven=" + Parse("7", Mode.Name) + " five=" + Parse("5", Mode.Name));
            Check(r, "the stored value is a name, never an ordinal",
                NameOf(Mode.RatingPosition) == "RatingPosition",
                "name=" + NameOf(Mode.RatingPosition));

            // ---- Unrated subjects keep a deterministic order among themselves ---
            {
                Subject aWord = P("p1", "AAA", 0, false, false, 0f);
                Subject bWord = P("p2", "bbb", 0, false, false, 0f);
                // Ordinal puts uppercase before lowercase, so "AAA" precedes "bbb"; the check
                // compares signs, not values.
                Check(r, "two unrated subjects order by subject id, ordinally",
                    Sign(Compare(aWord, bWord, Mode.RatingPosition))
                        == Sign(string.CompareOrdinal("AAA", "bbb")),
                    "cmp=" + Compare(aWord, bWord, Mode.RatingPosition));
            }

            return r;
        }

        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            // Failures do not stop the run; every case is recorded in the report, one line each.
            if (ok) r.Passed++; else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL")
                .Append(" | case=").Append(name)
                .Append(" | got=").Append(got ?? "(null)")
                .Append('\n');
        }
    }
}
