/*
 * Sorts a snapshot of actors into two results: the ids admitted to a census, and the actor numbers
 * whose latches may be lifted. UnionCensus and LatchesToRelease drop the same actors (spectators,
 * impostors and empty ids), but they admit by different tests. Once frozen, the census admits by
 * roster id or by assembly actor number, while release requires roster membership alone. The
 * self-test merges census output into the roster before calling LatchesToRelease, so an actor
 * admitted only through the assembly becomes releasable; that order matters. ShouldCaptureAssembly
 * gates a one-time assembly capture, and SelfTest runs fixed scenarios and tallies them into a
 * SelfTestResult through Check.
 */
using System.Collections.Generic;
using System.Text;

namespace CompetitiveRounds
{
    internal static class RosterCensusRules
    {
        /// <summary>
        /// One snapshot entry: ActorNumber is the key for assembly and latch lookups, while SteamId
        /// is the key for roster lookups and is the value the census returns.
        /// </summary>
        internal struct Actor
        {
            internal readonly int ActorNumber;
            internal readonly string SteamId;
            internal readonly bool IsSpectator;
            internal readonly bool IsImpostor;

            internal Actor(int actorNumber, string steamId, bool isSpectator, bool isImpostor)
            {
                ActorNumber = actorNumber;
                SteamId = steamId;
                IsSpectator = isSpectator;
                IsImpostor = isImpostor;
            }
        }

        // The fighter ids the census admits.
        //
        // While the roster is not frozen, the whole resolvable snapshot counts.
        // Once it is frozen, an actor is admitted when it is in the roster or in
        // the captured assembly. Absence never evicts here.
        internal static List<string> UnionCensus(IList<Actor> raw,
            ICollection<string> roster, ICollection<int> assembly, bool rosterFrozen)
        {
            // The result follows ascending actor number, and the first actor carrying a given id
            // fixes that id's position.
            List<string> census = new List<string>();
            // A null snapshot gives an empty census instead of an exception; in the frozen branch
            // a null roster or assembly counts as an empty set.
            if (raw == null)
            {
                return census;
            }

            // Ordinal comparison means ids that differ only in letter case are treated as distinct
            // entries.
            HashSet<string> seen = new HashSet<string>(System.StringComparer.Ordinal);
            // Sorting a copy leaves the caller's list in its original order.
            List<Actor> ordered = new List<Actor>(raw);
            // Sorting by actor number makes the census independent of the
            // order in which a snapshot lists its actors.
            ordered.Sort(delegate(Actor a, Actor b)
            {
                return a.ActorNumber.CompareTo(b.ActorNumber);
            });

            foreach (Actor actor in ordered)
            {
                // This exclusion runs before any membership test, so an impostor carrying a roster
                // member's id still adds nothing.
                if (actor.IsSpectator || actor.IsImpostor)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(actor.SteamId))
                {
                    // An unreadable identity is neither admitted nor released.
                    continue;
                }

                // When not frozen, roster and assembly are never consulted, so every readable,
                // non-spectator, non-impostor actor is admitted.
                if (rosterFrozen)
                {
                    bool inRoster = roster != null && roster.Contains(actor.SteamId);
                    bool inAssembly = assembly != null && assembly.Contains(actor.ActorNumber);
                    // Example: with roster holding the ids of actors 1 and 2 and assembly {1,2,3},
                    // actor 3 passes through the assembly alone, while actor 9 is in neither and
                    // is skipped.
                    if (!inRoster && !inAssembly)
                    {
                        continue;
                    }
                }

                // Two actors with the same id produce a single entry, placed where the lower actor
                // number puts it.
                if (seen.Add(actor.SteamId))
                {
                    census.Add(actor.SteamId);
                }
            }

            return census;
        }

        // Which latches can be released: a latched actor that is a readable,
        // non-spectator, non-impostor member of the roster.
        internal static List<int> LatchesToRelease(IList<Actor> raw,
            ICollection<int> latched, ICollection<string> roster)
        {
            // Released numbers come out in the snapshot's own order, because this method does not
            // sort.
            List<int> release = new List<int>();
            // An empty latch set returns at once, even when the snapshot holds roster members.
            if (raw == null || latched == null || latched.Count == 0)
            {
                return release;
            }

            foreach (Actor actor in raw)
            {
                // A latched actor that is missing from the snapshot is never reached here, so it
                // stays latched.
                if (!latched.Contains(actor.ActorNumber))
                {
                    continue;
                }

                if (actor.IsImpostor || actor.IsSpectator)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(actor.SteamId))
                {
                    continue;
                }

                // The assembly plays no part here, and a null roster releases nothing. An actor
                // admitted to the census only through the assembly is therefore released only
                // after its id has been added to the roster.
                if (roster != null && roster.Contains(actor.SteamId))
                {
                    release.Add(actor.ActorNumber);
                }
            }

            return release;
        }

        // The assembly is captured once; a second freeze does not re-open it.
        internal static bool ShouldCaptureAssembly(bool alreadyCaptured)
        {
            // The caller holds the captured flag and sets it itself; this only reports whether a
            // capture may still happen.
            return !alreadyCaptured;
        }

        /// <summary>
        /// Builds an ordinal set, so duplicate ids collapse and lookups match UnionCensus's
        /// comparison.
        /// </summary>
        private static HashSet<string> Roster(params string[] ids)
        {
            return new HashSet<string>(ids, System.StringComparer.Ordinal);
        }

        /// <summary>
        /// Formats ids as a braced, comma-separated list; an empty sequence gives an empty pair of
        /// braces. The order test compares these strings, so it depends on this formatting.
        /// </summary>
        private static string Join(IEnumerable<string> ids)
        {
            StringBuilder builder = new StringBuilder("{");
            bool first = true;
            foreach (string id in ids)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                builder.Append(id);
                first = false;
            }
            return builder.Append('}').ToString();
        }

        /// <summary>
        /// Same braced format as Join, applied to integers.
        /// </summary>
        private static string JoinInts(IEnumerable<int> ns)
        {
            StringBuilder builder = new StringBuilder("{");
            bool first = true;
            foreach (int n in ns)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                builder.Append(n);
                first = false;
            }
            return builder.Append('}').ToString();
        }

        /// <summary>
        /// Each block builds its own fresh sets, so no case can see another's changes. The returned
        /// result carries the pass and fail counts and the report.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            SelfTestResult result = new SelfTestResult();
            Actor one = new Actor(1, "76561190000000001", false, false);
            Actor two = new Actor(2, "76561190000000002", false, false);
            Actor three = new Actor(3, "76561190000000003", false, false);

            // Widening discovery and release.
            {
                List<Actor> snapshot = new List<Actor> { one, two, three };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3 };
                HashSet<int> latched = new HashSet<int> { three.ActorNumber };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                // Merging the census into the roster is the widening step. Without it, actor 3,
                // admitted only through the assembly, would not be in the roster and
                // LatchesToRelease would return nothing.
                foreach (string id in census)
                {
                    roster.Add(id);
                }
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "a widening census discovers a latched fighter and releases it",
                    census.Contains(three.SteamId) && roster.Contains(three.SteamId) && released.Count == 1 && released[0] == three.ActorNumber,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // The latched actor is missing from the snapshot.
            {
                // Actor 3 is still in the assembly and latched but absent from the snapshot, so
                // neither method ever reaches it.
                List<Actor> snapshot = new List<Actor> { one, two };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3 };
                HashSet<int> latched = new HashSet<int> { three.ActorNumber };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                foreach (string id in census)
                {
                    roster.Add(id);
                }
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "a census that pre-excludes the latched actor cannot release it",
                    !census.Contains(three.SteamId) && released.Count == 0,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // A late entrant outside the assembly.
            {
                // Actor 9 is latched but is in neither the roster nor the assembly, so the frozen
                // census skips it and the merge never adds it.
                Actor late = new Actor(9, "76561190000000009", false, false);
                List<Actor> snapshot = new List<Actor> { one, two, late };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3 };
                HashSet<int> latched = new HashSet<int> { late.ActorNumber };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                foreach (string id in census)
                {
                    roster.Add(id);
                }
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "a late entrant is not admitted by the widening",
                    !census.Contains(late.SteamId) && !roster.Contains(late.SteamId) && released.Count == 0,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // An unreadable identity.
            {
                // It reuses number 3, which is in both the assembly and the latch set, so only the
                // empty id keeps it out of both results.
                Actor unreadable = new Actor(3, "", false, false);
                List<Actor> snapshot = new List<Actor> { one, two, unreadable };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3 };
                HashSet<int> latched = new HashSet<int> { 3 };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "an unreadable identity is neither admitted nor released",
                    census.Count == 2 && released.Count == 0,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // An impostor carrying a roster member's id.
            {
                // The impostor's number 4 is in the assembly and its id is in the roster, so the
                // impostor flag is the only thing excluding it.
                Actor impostor = new Actor(4, one.SteamId, false, true);
                List<Actor> snapshot = new List<Actor> { one, two, impostor };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3, 4 };
                HashSet<int> latched = new HashSet<int> { impostor.ActorNumber };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "an impostor keeps its latch and adds nothing",
                    census.Count == 2 && released.Count == 0,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // A spectator.
            {
                Actor spectator = new Actor(5, "76561190000000005", true, false);
                List<Actor> snapshot = new List<Actor> { one, two, spectator };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                HashSet<int> assembly = new HashSet<int> { 1, 2, 5 };
                HashSet<int> latched = new HashSet<int> { spectator.ActorNumber };
                List<string> census = UnionCensus(snapshot, roster, assembly, true);
                List<int> released = LatchesToRelease(snapshot, latched, roster);
                Check(result, "a spectator is not a fighter in either rule",
                    !census.Contains(spectator.SteamId) && released.Count == 0,
                    "census=" + Join(census) + " released=" + JoinInts(released));
            }

            // An unfrozen room.
            {
                // With an empty roster and assembly but no freeze, all three actors are still
                // admitted.
                List<string> census = UnionCensus(new List<Actor> { one, two, three },
                    Roster(System.Array.Empty<string>()), new HashSet<int>(), false);
                Check(result, "an unfrozen room takes the whole resolvable snapshot",
                    census.Count == 3, "census=" + Join(census));
            }

            // Absence does not evict.
            {
                List<Actor> snapshot = new List<Actor> { one };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                // The census returns only actor 1. The roster still holds actor 2's id because
                // UnionCensus only reads the roster and never removes from it.
                List<string> census = UnionCensus(snapshot, roster, new HashSet<int> { 1, 2 }, true);
                Check(result, "an absent roster member is not evicted by the census",
                    census.Count == 1 && census[0] == one.SteamId && roster.Contains(two.SteamId),
                    "census=" + Join(census));
            }

            // Order independence.
            {
                List<Actor> first = new List<Actor> { three, one, two };
                List<Actor> second = new List<Actor> { two, three, one };
                HashSet<int> assembly = new HashSet<int> { 1, 2, 3 };
                // Both permutations sort to actors 1, 2, 3, so the joined strings match and actor
                // 1's id comes first.
                List<string> censusA = UnionCensus(first, Roster(System.Array.Empty<string>()), assembly, false);
                List<string> censusB = UnionCensus(second, Roster(System.Array.Empty<string>()), assembly, false);
                Check(result, "the census is order-independent",
                    Join(censusA) == Join(censusB) && censusA.Count == 3 && censusA[0] == one.SteamId,
                    "a=" + Join(censusA) + " b=" + Join(censusB));
            }

            // Degenerate inputs.
            {
                List<string> census = UnionCensus(null, null, null, true);
                List<int> releasedNull = LatchesToRelease(null, null, null);
                // The latch set is empty, so nothing is released even though actor 1 is a roster
                // member.
                List<int> releasedEmpty = LatchesToRelease(new List<Actor> { one }, new HashSet<int>(), Roster(one.SteamId));
                Check(result, "degenerate inputs are empty, not exceptions",
                    census.Count == 0 && releasedNull.Count == 0 && releasedEmpty.Count == 0,
                    "census=" + census.Count.ToString() + " released=" + releasedNull.Count.ToString());
            }

            // The assembly window is captured only once.
            {
                Actor late = new Actor(9, "76561190000000009", false, false);
                HashSet<int> window = new HashSet<int>();
                bool captured = false;
                // The first call sees captured false and fills the window with {1,2}. The second
                // call sees true and skips its block, so actor 9 never enters the window.
                if (ShouldCaptureAssembly(captured))
                {
                    captured = true;
                    window.Clear();
                    window.Add(1);
                    window.Add(2);
                }
                if (ShouldCaptureAssembly(captured))
                {
                    captured = true;
                    window.Clear();
                    window.Add(1);
                    window.Add(2);
                    window.Add(late.ActorNumber);
                }
                List<Actor> snapshot = new List<Actor> { one, two, late };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                List<string> census = UnionCensus(snapshot, roster, window, true);
                Check(result, "a second freeze does not re-open the assembly window",
                    !window.Contains(late.ActorNumber) && !census.Contains(late.SteamId),
                    "window=" + JoinInts(window) + " census=" + Join(census));
            }

            // A re-taken window would admit the late entrant.
            {
                Actor late = new Actor(9, "76561190000000009", false, false);
                // Here the window already contains 9, so the frozen census admits the late entrant
                // through the assembly. This shows how much the single capture matters.
                HashSet<int> window = new HashSet<int> { 1, 2, 9 };
                List<Actor> snapshot = new List<Actor> { one, two, late };
                HashSet<string> roster = Roster(one.SteamId, two.SteamId);
                List<string> census = UnionCensus(snapshot, roster, window, true);
                Check(result, "a re-taken window would admit the actor case 10 refuses",
                    census.Contains(late.SteamId), "census=" + Join(census));
            }

            return result;
        }

        /// <summary>
        /// Increments exactly one counter and appends one report line naming the case and the
        /// observed values; a null observation is printed as a placeholder.
        /// </summary>
        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            if (ok)
            {
                r.Passed++;
            }
            else
            {
                r.Failed++;
            }
            r.Report.Append(ok ? "PASS" : "FAIL").Append(" | case=").Append(name)
                .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }

        /// <summary>
        /// Its fields are mutable and are filled only through Check, so Passed plus Failed equals
        /// the number of Check calls made.
        /// </summary>
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }
    }
}
