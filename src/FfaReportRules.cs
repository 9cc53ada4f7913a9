using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CompetitiveRounds
{
    // The FFA report rules: which refusals are final, how a finished game is keyed, who files it.
    internal static class FfaReportRules
    {
        // --- terminal refusals, identical on every seat ------------------------------------
        #region Terminal refusals
        // Several seats report the same finish. The first POST runs; the others receive a
        // settled refusal and must not retry it.
        //
        // A quarantined report is refused as well and is just as final; only the retryable
        // status may be sent again.
        internal const long SettledRefusalStatus = 409;
        internal const long QuarantinedRefusalStatus = 403;
        internal const long RetryableRefusalStatus = 503;

        /// <summary>
        /// Only 409 counts as settled. A 403 is terminal here but not settled, so a caller can tell
        /// "already filed" apart from "refused".
        /// </summary>
        internal static bool IsSettledRefusal(long statusCode)
        {
            return statusCode == SettledRefusalStatus;
        }

        internal static bool IsTerminalRefusal(long statusCode)
        {
            return statusCode == SettledRefusalStatus || statusCode == QuarantinedRefusalStatus;
        }

        /// <summary>
        /// Matches the same two codes in either line shape. A null or empty response reads as not
        /// terminal.
        /// </summary>
        internal static bool IsTerminalRefusal(string response)
        {
            return IsSettledRefusal(response) || HasStatus(response, QuarantinedRefusalStatus);
        }

        // A handed-up line is "HTTP 409: <body>"; the raw status line is "HTTP/1.1 409 Conflict".
        // Both count.
        internal static bool IsSettledRefusal(string response)
        {
            return HasStatus(response, SettledRefusalStatus);
        }

        private static bool HasStatus(string response, long status)
        {
            // A null or empty response carries no status, so it matches nothing.
            if (string.IsNullOrEmpty(response)) { return false; }
            // Anchored to "HTTP <code>:" or "HTTP/1.1 <code> ", so code 4093 is not code 409.
            string s = status.ToString(CultureInfo.InvariantCulture);
            // The handed-up form must start the string, while the raw status line may sit anywhere
            // in it. "HTTP 4090: nope" fails because "0" follows "HTTP 409", not ":".
            return response.StartsWith("HTTP " + s + ":", StringComparison.Ordinal) ||
                   response.IndexOf("HTTP/1.1 " + s + " ", StringComparison.Ordinal) >= 0;
        }

        #endregion

        // --- the report key ------------------------------------------------------------------
        #region The report key

        // The key is {roomName}_r{N}, where N is the frozen game number in its room. The number
        // is formatted with the invariant culture so the server can read it back as ascii digits.
        internal static string ReportRoomId(string roomName, int frozenGame)
        {
            // Game 0 is a real game and keys normally; only a negative number means nothing was
            // frozen. For example, ("ffa_7f3a9c21b4e8", 4) gives "ffa_7f3a9c21b4e8_r4".
            if (frozenGame < 0) { return null; } // nothing frozen: the caller does not file

            // A null room name concatenates as empty, so (null, 0) gives "_r0" rather than
            // throwing.
            return roomName + "_r" + frozenGame.ToString(CultureInfo.InvariantCulture);
        }

        // A seat that never froze a game must not key a report.
        internal static bool CanFile(string reportRoomId)
        {
            return !string.IsNullOrEmpty(reportRoomId);
        }

        // On an open room, a lag this seat recorded during the reported game skips the report.
        internal static bool LagSkipsReport(bool readmitLobby, int reportGame, int localLagGame)
        {
            // The report game must be positive, so game 0 or an unfrozen -1 never skips, even when
            // the lag game equals it.
            return !readmitLobby && reportGame > 0 &&
                localLagGame == reportGame;
        }

        // The readmit-room converse of LagSkipsReport: a lag started during the game this seat
        // itself reported is this seat's own.
        internal static bool SelfLag(bool readmitLobby, int reportGame, int localLagGame)
        {
            // These are the same guards as LagSkipsReport, split by readmitLobby, so no single
            // input makes both true.
            return readmitLobby && reportGame > 0 &&
                localLagGame == reportGame;
        }

        // Holds the game number frozen for one room; the first freeze wins until cleared.
        internal sealed class GameKeySnapshot
        {
            /// <summary>
            /// This is the room passed to Clear. Every read and Freeze is checked against it
            /// through SnapshotArmed and answers -1 when refused.
            /// </summary>
            private object _armedIn;
            private int _frozen = -1;
            private int _candidate = -1;

            internal int Frozen(object room)
            {
                if (!FfaNumberingRules.SnapshotArmed(_armedIn, room)) { return -1; }
                return _frozen;
            }

            internal int Candidate(object room)
            {
                if (!FfaNumberingRules.SnapshotArmed(_armedIn, room)) { return -1; }
                return _candidate;
            }

            internal int Freeze(int f, int candidate, object room)
            {
                if (!FfaNumberingRules.SnapshotArmed(_armedIn, room)) { return -1; }
                // Either latched value blocks later freezes, so the first freeze wins: Freeze(7,
                // 7) then Freeze(8, 8) keeps 7. A freeze that set only the candidate also blocks a
                // later f, leaving Frozen at -1.
                if (_frozen >= 0 || _candidate >= 0) { return _frozen; }
                // A negative argument leaves its field untouched.
                if (candidate >= 0) { _candidate = candidate; }
                if (f >= 0) { _frozen = f; }
                return _frozen;
            }

            /// <summary>
            /// Clear is the only way to re-arm; it also rebinds the snapshot to the given room.
            /// </summary>
            internal void Clear(object room)
            {
                _frozen = -1;
                _candidate = -1;
                _armedIn = room;
            }

            internal string Key(string roomName, object room)
            {
                // The key is null whenever Frozen answers -1, so CanFile refuses it.
                return FfaReportRules.ReportRoomId(roomName, Frozen(room));
            }
        }

        #endregion

        // the filer's predicate (a delegate, so the standalone build measures the shipped body)
        #region The filer's predicate

        // A readmit lobby files under the local sid. Otherwise the elected candidate files; if
        // nobody is elected, the ordinal election may name one when no present id parses. A
        // seat that is itself late or lagged names nobody rather than itself.
        internal static string FilerOf(bool readmitLobby, string localSid,
            int ownActor, IList<int> candActors,
            IDictionary<int, string> sidOfActor,
            Func<int, bool> lagged, Func<int, bool> late,
            Func<IList<int>, Func<int, bool>, Func<int, bool>, int> elect,
            bool noPresentIdParses, Func<string> ordinalElection)
        {
            // A readmit lobby skips the election and ignores lagged and late.
            if (readmitLobby) { return localSid; }

            // elect receives lagged and late as given, nulls included.
            int fid = elect(candActors, lagged, late);

            string f = null;
            // An elected actor missing from sidOfActor leaves f null, which falls through to the
            // local-seat rule below.
            if (fid >= 0) { sidOfActor.TryGetValue(fid, out f); }
            else if (noPresentIdParses && ordinalElection != null) { f = ordinalElection(); }

            bool self = (late != null && late(ownActor)) || (lagged != null && lagged(ownActor));

            // Fall back to the local sid only when this seat is neither late nor lagged; otherwise
            // the result stays null.
            if (f == null && !self) { f = localSid; }
            return f;
        }

        // Elects the filer among the witnesses, or among the present seats when there are no
        // witnesses. The lowest numeric id wins; when no id parses, the ordinally lowest
        // non-empty name wins. Null when the pool is empty.
        internal static string ElectReporter(
            List<string> present, List<string> witnesses, out bool usedFallback)
        {
            // An empty witness set counts as no witnesses.
            usedFallback = witnesses == null || witnesses.Count == 0;
            // A null or empty witness list both select the present seats.
            List<string> pool = usedFallback ? present : witnesses;

            if (pool == null) { return null; }

            string best = null;
            long bestId = long.MaxValue;

            foreach (string sid in pool)
            {
                long id;
                if (!long.TryParse(sid, out id)) { continue; }
                // Strict less-than keeps the first of equal ids.
                if (id < bestId) { bestId = id; best = sid; }
            }

            // Any parseable id beats every unparseable name: {"007-alpha", "76561190000000004"}
            // gives the second.
            if (best != null) { return best; }

            // This ordinal pass runs only when no id parsed. Comparing by character code ranks
            // names the same on every seat, whatever its culture.
            foreach (string sid in pool)
            {
                if (string.IsNullOrEmpty(sid)) { continue; }
                if (best == null || string.CompareOrdinal(sid, best) < 0) { best = sid; }
            }

            // Still null when the pool holds only null or empty names.
            return best;
        }

        #endregion

        // the self-test battery
        #region The four rules, run

        // Every result carries its rule and the inputs that reached it, so a failure names what ran.
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        /// <summary>
        /// Each line reads "PASS | case=&lt;name&gt; | got=&lt;got&gt;", with a null got written as
        /// "(null)".
        /// </summary>
        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            if (ok) { r.Passed++; } else { r.Failed++; }
            r.Report.Append(ok ? "PASS" : "FAIL")
                    .Append(" | case=").Append(name)
                    .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }

        // `_r<N>$`: the shape the server takes the match number from.
        private static readonly Regex ServerGameSuffix = new Regex(@"_r(\d+)$");

        /// <summary>
        /// Runs every check and returns the tallies; a failed check does not stop the ones after
        /// it.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();
            object myRoom;
            bool usedFallback;

            // --- the election ------------------------------------------------------------

            // Without parseable ids, order must not change the answer.
            string blur1 = ElectReporter(new List<string> { "steam:beta", "steam:alpha", "steam:gamma" },
                null, out usedFallback);
            string blur2 = ElectReporter(new List<string> { "steam:gamma", "steam:alpha", "steam:beta" },
                null, out usedFallback);
            Check(r, "an unparseable electorate still elects one seat",
                blur1 != null && blur1 == blur2 && blur1 == "steam:alpha",
                "a=" + (blur1 ?? "<null>") + " b=" + (blur2 ?? "<null>"));

            // One parseable id outranks the unparseable.
            string mixed = ElectReporter(new List<string> { "007-alpha", "76561190000000004" },
                null, out usedFallback);
            Check(r, "one parseable id outranks the ordinal fallback",
                mixed == "76561190000000004", "a=" + (mixed ?? "<null>"));

            // --- the key -----------------------------------------------------------------

            // Two seats that agree on the game agree on the key.
            string agreeA = ReportRoomId("ffa_7f3a9c21b4e8", 4);
            string agreeB = ReportRoomId("ffa_7f3a9c21b4e8", 4);
            Check(r, "two seats agree on the key",
                agreeA == agreeB && agreeA == "ffa_7f3a9c21b4e8_r4", "a=" + agreeA + " b=" + agreeB);

            // The rule is a function of its inputs.
            string t1 = ReportRoomId("ffa_7f3a9c21b4e8", 4);
            string t2 = ReportRoomId("ffa_7f3a9c21b4e8", 4);
            Check(r, "the key is a pure function of its inputs", t1 == t2, "a=" + t1 + " b=" + t2);

            myRoom = new object();
            int g = 7;
            FfaReportRules.GameKeySnapshot first = new FfaReportRules.GameKeySnapshot();
            FfaReportRules.GameKeySnapshot lagging = new FfaReportRules.GameKeySnapshot();
            first.Clear(myRoom);
            lagging.Clear(myRoom);

            // Both snapshots latch game 7 before the counter moves. Their key must stay _r7 while
            // the live counter keys _r8.
            first.Freeze(g, g, myRoom);
            lagging.Freeze(g, g, myRoom);     // a later latch, same game
            g++;                              // and the counter on without them
            string atFreeze = ReportRoomId("ffa_7f3a9c21b4e8", g);
            Check(r, "a rollover after the freeze cannot change the key",
                first.Key("ffa_7f3a9c21b4e8", myRoom) == lagging.Key("ffa_7f3a9c21b4e8", myRoom)
                && first.Key("ffa_7f3a9c21b4e8", myRoom) == "ffa_7f3a9c21b4e8_r7"
                && first.Key("ffa_7f3a9c21b4e8", myRoom) != atFreeze
                && first.Frozen(myRoom) == 7,
                "prompt=" + first.Key("ffa_7f3a9c21b4e8", myRoom)
                + " lagging=" + lagging.Key("ffa_7f3a9c21b4e8", myRoom)
                + " live=" + atFreeze);

            // A second latch against a later game must not move the key already taken.
            FfaReportRules.GameKeySnapshot relatch = new FfaReportRules.GameKeySnapshot();
            relatch.Clear(myRoom);
            relatch.Freeze(7, 7, myRoom);        // expiry latch
            relatch.Freeze(8, 8, myRoom);        // later latch
            Check(r, "a later freeze cannot move a key already taken",
                relatch.Key("ffa_7f3a9c21b4e8", myRoom) == "ffa_7f3a9c21b4e8_r7"
                && relatch.Frozen(myRoom) == 7,
                "key=" + relatch.Key("ffa_7f3a9c21b4e8", myRoom));

            // Seats that froze on different sides of the rollover file different games.
            FfaReportRules.GameKeySnapshot advanced = new FfaReportRules.GameKeySnapshot();
            advanced.Clear(myRoom);
            advanced.Freeze(8, 8, myRoom);     // this seat froze after the advance
            FfaReportRules.GameKeySnapshot drift = new FfaReportRules.GameKeySnapshot();
            drift.Clear(myRoom);
            drift.Freeze(7, 7, myRoom);        // a seat that froze before it
            Check(r, "a seat that froze after the rollover files a different game",
                advanced.Key("ffa_7f3a9c21b4e8", myRoom) != drift.Key("ffa_7f3a9c21b4e8", myRoom)
                && advanced.Key("ffa_7f3a9c21b4e8", myRoom) == "ffa_7f3a9c21b4e8_r8",
                advanced.Key("ffa_7f3a9c21b4e8", myRoom)
                + " vs " + drift.Key("ffa_7f3a9c21b4e8", myRoom));

            // No snapshot, no key: a seat that never froze must file nothing.
            FfaReportRules.GameKeySnapshot cleared = new FfaReportRules.GameKeySnapshot();
            cleared.Clear(myRoom);
            cleared.Freeze(7, 7, myRoom);
            // Clearing after a freeze drops it: Key is null and Frozen is -1.
            cleared.Clear(myRoom);
            Check(r, "a cleared snapshot files nothing",
                cleared.Key("ffa_7f3a9c21b4e8", myRoom) == null
                    && !FfaReportRules.CanFile(cleared.Key("ffa_7f3a9c21b4e8", myRoom))
                    && cleared.Frozen(myRoom) == -1,
                "key=" + (cleared.Key("ffa_7f3a9c21b4e8", myRoom) ?? "<null>")
                + " frozen=" + cleared.Frozen(myRoom));

            // A key built from the rolled-over number names a different game.
            Check(r, "a seat keying the rolled-over number would file a different game",
                ReportRoomId("ffa_7f3a9c21b4e8", 7) != ReportRoomId("ffa_7f3a9c21b4e8", 8),
                ReportRoomId("ffa_7f3a9c21b4e8", 7) + " vs " + ReportRoomId("ffa_7f3a9c21b4e8", 8));

            // Absent means null, and CanFile refuses it.
            string none = ReportRoomId("ffa_7f3a9c21b4e8", -1);
            Check(r, "an absent snapshot yields no key and no eligibility",
                none == null && !FfaReportRules.CanFile(none)
                    && FfaReportRules.CanFile(ReportRoomId("ffa_7f3a9c21b4e8", 0)),
                "k=" + (none ?? "<null>"));

            // Two games and one absent seat, all observable at once.
            string mixA = ReportRoomId("ffa_7f3a9c21b4e8", 5);
            string mixB = ReportRoomId("ffa_7f3a9c21b4e8", 6);
            string mixNone = ReportRoomId("ffa_7f3a9c21b4e8", -1);
            int mixedEligible = (FfaReportRules.CanFile(mixA) ? 1 : 0)
                              + (FfaReportRules.CanFile(mixB) ? 1 : 0)
                              + (FfaReportRules.CanFile(mixNone) ? 1 : 0);
            Check(r, "mixed snapshots: the unsnapshotted seat cannot file and the others are distinguishable",
                mixedEligible == 2 && mixA != mixB && mixNone == null,
                "atN=" + mixA + " atN+1=" + mixB + " none=" + (mixNone ?? "<null>")
                + " eligible=" + mixedEligible);
            Check(r, "different games get different keys",
                ReportRoomId("ffa_7f3a9c21b4e8", 3) != ReportRoomId("ffa_7f3a9c21b4e8", 4),
                ReportRoomId("ffa_7f3a9c21b4e8", 3) + " vs " + ReportRoomId("ffa_7f3a9c21b4e8", 4));

            Match extracted = ServerGameSuffix.Match(ReportRoomId("ffa_7f3a9c21b4e8", 11));
            Check(r, "the server can recover the game number",
                extracted.Success && extracted.Groups[1].Value == "11",
                "match=" + extracted.Success + " value="
                + (extracted.Success ? extracted.Groups[1].Value : "-"));

            // The game number is unbounded; the key must still fit the column.
            string growing = ReportRoomId("ffa_7f3a9c21b4e8", 999);
            // "ffa_7f3a9c21b4e8_r999" is 21 characters; only this room name and game are checked
            // against 64.
            Check(r, "the key fits the column",
                growing.Length <= 64, "len=" + growing.Length + " k=" + growing);

            // Degenerate inputs are legal or absent, never invented.
            string spaced = ReportRoomId(null, 0);
            string noneOut = ReportRoomId(null, -1);
            // A null name with game 0 yields "_r0", which still matches the suffix the server
            // reads.
            Check(r, "degenerate inputs are legal or absent, never invented",
                spaced == "_r0" && ServerGameSuffix.IsMatch(spaced) && noneOut == null,
                "k=" + spaced + " none=" + (noneOut ?? "<null>"));

            // --- the electorate ----------------------------------------------------------

            string pickA = ElectReporter(new List<string> { "76561190000000004", "76561190000000007" },
                new List<string>(), out usedFallback);
            // An empty witness list counts as none, so the present seats elect.
            Check(r, "election is total without witnesses",
                pickA == "76561190000000004" && usedFallback,
                "who=" + pickA + " fallback=" + usedFallback);

            List<string> present = new List<string> { "76561190000000001", "76561190000000004" };
            List<string> witnesses = new List<string> { "76561190000000004" };
            string pickF = ElectReporter(present, witnesses, out usedFallback);
            Check(r, "witnesses are the electorate",
                pickF == "76561190000000004" && !usedFallback,
                "who=" + pickF + " fallback=" + usedFallback);

            // Same electorate, two orders: one answer.
            List<string> ordA = new List<string> { "76561190000000009", "76561190000000002", "76561190000000005" };
            List<string> ordB = new List<string> { "76561190000000005", "76561190000000009", "76561190000000002" };
            string fidA = ElectReporter(ordA, null, out usedFallback);
            string fidB = ElectReporter(ordB, null, out usedFallback);
            Check(r, "election is order-independent",
                fidA == fidB && fidA == "76561190000000002",
                "a=" + fidA + " b=" + fidB);

            // Empty electorate reads as null, not as a seat.
            string pickE = ElectReporter(new List<string>(), new List<string>(), out usedFallback);
            Check(r, "an empty room elects nobody",
                pickE == null && usedFallback, "who=" + (pickE ?? "(null)")
                + " fallback=" + usedFallback);

            // --- terminal vs transient refusal status ------------------------------------

            // (409/403) Only these two become "settled, stop"; a 503 stays retryable.
            bool settled409 = IsSettledRefusal(409)
                           && IsSettledRefusal("HTTP 409: Duplicate room id")
                           && !IsSettledRefusal(400)
                           && !IsSettledRefusal("HTTP 4090: nope");
            Check(r, "a settled refusal is recognised, a neighbour is not",
                settled409, "ok=" + settled409);

            // Every status other than 409 and 403 is non-terminal, 500 included.
            bool terminal = IsTerminalRefusal(409)
                         && IsTerminalRefusal(403)
                         && IsTerminalRefusal("HTTP 403: report quarantined")
                         && !IsTerminalRefusal(503)
                         && !IsTerminalRefusal("HTTP 503: try again")
                         && !IsTerminalRefusal(500)
                         && !IsTerminalRefusal("HTTP 4030: nope");
            Check(r, "409 and 403 are terminal, 503 is not", terminal, "ok=" + terminal);

            return r;
        }

        #endregion
    }
}
