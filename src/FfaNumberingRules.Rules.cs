/*
 * Holds the decision rules for numbering games in a free-for-all room, for advertising and gating
 * the room, for writing and reading seat picks, and for parsing result strings, plus a self-test
 * entry point. Most methods are pure functions of their arguments, where a game number below 1
 * means unset and a raw property string may be null. Picks travel as colon-separated strings under
 * the two pick keys: CollectPicksFrom reads each seat through CollectedPickCard, which relies on
 * ParsePick and LegacyPickCard. Results are read through PhaseResult, which takes an epoch
 * envelope first and otherwise falls back to LegacyResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    internal static partial class FfaNumberingRules
    {
        /// <summary>
        /// Runs the unit batteries and the simulated walks into one result. Walks marked Inherited
        /// count as the model counts them.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            // One result gathers pass and fail counts and a text report, and the unit batteries
            // run before the simulated walks, so both write into the same report in that order.
            SelfTestResult r = new SelfTestResult();
            RunUnits(r);
            SittingModel.RunAll(r);
            return r;
        }

        // The room property names both client generations read picks under.
        internal const string LegacyPickKey = "cr_ffa_pk";
        /// <summary>
        /// Seats write "nonce:game:cycle:card" under the legacy key and
        /// "nonce:epoch:game:cycle:card" under the epoch key, and CollectPicksFrom reads both from
        /// each seat.
        /// </summary>
        internal const string PickEpochKey = "cr_ffa_pe";

        /// <summary>
        /// Records one check by raising exactly one of the two counters and appending "PASS id |
        /// got" or "FAIL id | got", with a null observation written as "(null)".
        /// </summary>
        private static void Unit(SelfTestResult r, string id, bool ok, string got)
        {
            if (ok) r.Passed++; else r.Failed++;
            r.Report.Append(ok ? "PASS " : "FAIL ").Append(id).Append(" | ").Append(got ?? "(null)").Append('\n');
        }

        /// <summary>
        /// The invariant culture keeps numbers in property strings and reports free of locale
        /// digits, so ParseNum reads them back the same way on every client.
        /// </summary>
        internal static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        internal static string B(bool v) { return v ? "true" : "false"; }

        // An unset number (-1) renders as "-".
        internal static string N(int v) { return v < 0 ? "-" : I(v); }

        private static bool ParseNum(string s, out int v)
        {
            // Accepts an optional sign and surrounding white space, and fails on null, empty,
            // non-numeric or out-of-range text.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        // ---- numbering ----

        // A live ticket's number wins over the published one.
        internal static int Candidate(bool ticketLive, int ticketGame, int published)
        {
            return ticketLive ? ticketGame : published;
        }

        /// <summary>
        /// A candidate is held when the master's witness or a seat advertising this room holds it,
        /// unless the master's witness or, with the gate open, another such seat names another game.
        /// </summary>
        internal static bool HeldByRoom(int candidate, bool gate, bool masterPresent, int masterGame,
            IList<int> values, out string verdict)
        {
            // A candidate below 1 is unset, so it can never be held.
            if (candidate < 1) { verdict = "no candidate"; return false; }
            // A master witness on another game vetoes whether or not the gate is open, e.g.
            // candidate 4 with the master on 5 yields "master holds 5".
            if (masterPresent && masterGame >= 1 && masterGame != candidate)
            {
                verdict = "master holds " + I(masterGame);
                return false;
            }
            // The master's matching witness counts as a holder by itself, so an empty seat list
            // can still hold.
            bool seen = masterPresent && masterGame == candidate;
            foreach (int v in values)
            {
                // Seat values are checked in list order: with the gate open, candidate 3 and seats
                // [2, 3] fail on the 2, while with it closed the 3 makes it held. Values below 1
                // never veto.
                if (gate && v >= 1 && v != candidate) { verdict = "seat holds " + I(v); return false; }
                if (v == candidate) seen = true;
            }
            verdict = seen ? "held " + I(candidate) : "no seat holds " + I(candidate);
            return seen;
        }

        // The next game to carry, or -1 when nothing is carried.
        internal static int CarryAfterGameOver(int frozen, int candidate, int published, bool masterPresent,
            int masterGame, bool heldRGAtStart)
        {
            // With no master present nothing is carried.
            if (!masterPresent) return -1;
            // A frozen game wins over the candidate, e.g. frozen 0 and candidate 6 give game 6.
            int game = frozen >= 1 ? frozen : candidate;
            // Since && binds tighter than ||, a master witness on a different game cancels the
            // carry. Otherwise game 6 carries 7.
            if (game < 1 || masterGame >= 1 && masterGame != game) return -1;
            return game + 1;
        }

        /// <summary>
        /// The room game a start takes: the live carry, else one past the room game held at the last
        /// start when that game froze, else 1 for a first start in a room that shows no game. The
        /// counter follows the game inside the gate and steps on from the last one outside it.
        /// </summary>
        internal static void StartNumbers(bool carryHere, int carry, bool roomGameHeld, int roomGame,
            bool unfrozen, bool firstInRoom, bool roomFresh, int published, bool counterFollows,
            int last, out int game, out int counter)
        {
            // The carry wins outright. Otherwise a held room game steps by one only while not
            // unfrozen (4 gives 5), and failing that only a first start in a fresh room gets 1.
            // Every other case gives -1.
            if (carryHere) game = carry;
            else if (roomGameHeld) game = roomGame >= 1 && !unfrozen ? roomGame + 1 : -1;
            else game = firstInRoom && roomFresh ? 1 : -1;
            // Inside the gate the counter copies the game, even when that is -1. Outside it steps
            // from the last value, e.g. 8 gives 9.
            counter = counterFollows ? game : last + 1;
        }

        internal static bool SameIncarnation(object stamped, object live)
        {
            // Matches by object identity, not by value, and a null stamp never matches.
            return stamped != null && ReferenceEquals(stamped, live);
        }

        internal static bool SnapshotArmed(object armedIn, object room)
        {
            return SameIncarnation(armedIn, room);
        }

        internal static bool RoomObjectChanged(object before, object now, string beforeName, string nowName)
        {
            // A different instance or a different name counts as a change, and so do two nulls,
            // because SameIncarnation rejects null.
            return !SameIncarnation(before, now) || beforeName != nowName;
        }

        internal static int WitnessToPublish(int game) { return game; }

        /// <summary>
        /// A join always starts with no witness, whatever was carried.
        /// </summary>
        internal static int WitnessAtJoin(int carried) { return -1; }

        internal static bool IsWitness(int witness, int frozen)
        {
            return witness >= 1 && witness == frozen;
        }

        internal static int SpawnSeedGame(bool inRoom, int roomGame, int counter)
        {
            // Outside a room the counter seeds the game; inside one, the room game does, or 1 when
            // it is unset.
            if (!inRoom) return counter;
            return roomGame >= 1 ? roomGame : 1;
        }

        // ---- room adverts ----

        internal static string AdvertValue(int key) { return "1:" + I(key); }

        // 32-bit FNV-1a of the name's UTF-8 bytes, cut to six digits.
        internal static int RoomKey(string name)
        {
            // These are the FNV-1a 32-bit offset basis and prime.
            uint h = 2166136261;
            // A null name hashes as the empty string.
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                h ^= b;
                // Unchecked keeps the multiply wrapping modulo 2^32 even in a checked build.
                h = unchecked(h * 16777619);
            }
            // The unsigned remainder is below 1,000,000, so the cast never goes negative and keys
            // run from 0 to 999999.
            return (int)(h % 1000000);
        }

        internal static bool DriftGate(string own, IList<string> seats, int key)
        {
            // The gate opens only when this seat and every listed seat advertise exactly "1:key".
            // An empty seat list leaves only the own check, and a null own advert keeps it shut.
            string want = AdvertValue(key);
            if (own != want) return false;
            foreach (string v in seats) if (v != want) return false;
            return true;
        }

        internal static int StagedAdvertKey(string target, string staged)
        {
            // A non-empty staged name takes precedence over the target.
            return RoomKey(string.IsNullOrEmpty(staged) ? target : staged);
        }

        internal static string AdvertAtJoin(string target, int key, string joining)
        {
            // Advertises only when the seat is joining the target itself, and a null target never
            // advertises.
            return target != null && target == joining ? AdvertValue(key) : null;
        }

        internal static string SpectatorAdvertTarget(string target, string room)
        {
            return target == room ? target : null;
        }

        // ---- live cycles and sources ----

        // A cycle stays live until its result is seen or 15 s past a published deadline.
        internal static bool LiveCycle(int game, bool resultSeen, bool deadlinePresent, float deadline, float now)
        {
            if (game < 1 || resultSeen) return false;
            // With a deadline of 100, a time of 115 is still live and 115.5 is not. Without a
            // deadline, only a seen result ends the cycle.
            return !deadlinePresent || now <= deadline + 15f;
        }

        internal static int PickIdentitySource(bool numbered, int roomGame, bool skipRoom, int ticket,
            int witness, int counter)
        {
            // A seat that is not numbered always uses its counter, and a numbered one never does.
            if (!numbered) return counter;
            // The room game and then the ticket are consulted unless skipRoom is set; after that
            // the witness is tried, and failing all of them the result is -1.
            if (!skipRoom)
            {
                if (roomGame >= 1) return roomGame;
                if (ticket >= 1) return ticket;
            }
            return witness >= 1 ? witness : -1;
        }

        internal static bool FollowsHost(bool isMaster, bool masterPresent, int masterGame, int roomGame)
        {
            // Only seats other than the master follow, and only when the room game is set and the
            // master's differs from it, including when the master's is -1.
            return !isMaster && masterPresent && roomGame >= 1 && masterGame != roomGame;
        }

        internal static int MasterOpenerGame(bool fresh, int roomGame, int cyclesDone, int published,
            int witness, out int game)
        {
            // Returns the opener and puts the game being played in the out value. A fresh room
            // opens at 1.
            if (fresh) { game = 1; return 1; }
            // With room game 3 and 2 cycles done, the opener is 3 but the game is 5.
            if (roomGame >= 1) { game = roomGame + cyclesDone; return roomGame; }
            // Otherwise the published number opens, then the witness, then 1, and the game equals
            // the opener.
            int opener = published >= 1 ? published : witness >= 1 ? witness : 1;
            game = opener;
            return opener;
        }

        internal static int LivePointsGame(bool gate, int roomGame, int candidate, bool held, int counter)
        {
            // The room game comes first, then the candidate, and otherwise -1.
            if (roomGame >= 1) return roomGame;
            return candidate >= 1 ? candidate : -1;
        }

        internal static int StartSeedGame(bool numbered, int roomGame, int counter)
        {
            return numbered ? roomGame : counter;
        }

        internal static int LeaverStampSource(int localSeq, int counter) { return localSeq; }

        internal static bool LeftInGame(int stamp, int localSeq) { return stamp == localSeq; }

        // Inside the gate a seat without a room game, following the host or holding an acquired
        // game takes only live cycles.
        internal static bool LiveRegime(bool gate, int roomGame, bool follow, int acquired)
        {
            return gate && (roomGame < 1 || follow || acquired >= 1);
        }

        // ---- epochs ----

        internal static bool SameEpoch(string a, string b)
        {
            // Unlike plain ==, two null epochs do not count as the same.
            return a != null && b != null && a == b;
        }

        // "epoch:game", current only for this game, a new epoch and one not yet finished.
        internal static string LiveEpoch(string raw, int game, string prior, HashSet<string> finished)
        {
            if (raw == null) return null;
            // Splitting at the last colon lets the epoch itself contain colons: "a:b:7" for game 7
            // gives epoch "a:b".
            int at = raw.LastIndexOf(':');
            int g;
            // An index of 0 or below rejects both a missing colon and an empty epoch, and the
            // suffix must name exactly this game.
            if (at <= 0 || !ParseNum(raw.Substring(at + 1), out g) || g != game) return null;
            string epoch = raw.Substring(0, at);
            // The prior epoch and any already finished epoch are refused, so only a new,
            // unfinished epoch comes back.
            return epoch == prior || finished.Contains(epoch) ? null : epoch;
        }

        internal static string HeldEpoch(string followed, string own) { return own; }

        internal static string EpochAtUse(string epoch, int snapGame, int liveGame)
        {
            // An epoch is usable only when the snapshot's game is set and is still the live game.
            return epoch != null && snapGame >= 1 && snapGame == liveGame ? epoch : null;
        }

        internal static bool EpochEvidence(bool gate, bool sameEpoch, int pickGame, int pickCycle,
            int game, int cycle, bool ahead)
        {
            // Outside the gate, the same epoch and being ahead are enough. Inside it, the pick's
            // game and cycle must also match.
            return sameEpoch && ahead && (!gate || pickGame == game && pickCycle == cycle);
        }

        internal static List<int> OthersOf(List<int> heard, int self)
        {
            // Works on a copy so the caller's list is left unchanged, and removes every occurrence
            // of self.
            List<int> others = new List<int>(heard);
            others.RemoveAll(id => id == self);
            return others;
        }

        // Two remote voices, or the one there is.
        internal static int EvidenceQuorum(List<int> heard, int self)
        {
            // [self] gives 1, [self, 4] gives 1 and [4, 5, 6] gives 2, so the quorum never drops
            // below 1 or rises above 2.
            return Math.Min(2, Math.Max(1, OthersOf(heard, self).Count));
        }

        internal static bool FinalizesAtTermination(string epoch, int applied) { return epoch != null; }

        internal static bool ReopensOnPromotion(bool gate, bool isMaster, int game)
        {
            return gate && isMaster && game < 1;
        }

        internal static bool AuthoritativeClose(bool isMaster, bool hasManifest, bool hasEpoch)
        {
            return isMaster && hasManifest && hasEpoch;
        }

        internal static bool KeyedReadsAllowed(bool gate, int game) { return !gate || game >= 1; }

        internal static int CounterAfterRoomChange(bool relaunched, string before, string now, int counter)
        {
            // A relaunch or a room name change resets the counter to 0. Otherwise it keeps its
            // value.
            return relaunched || before != now ? 0 : counter;
        }

        // ---- picks ----

        internal static string PickValue(string nonce, string epoch, int game, int cycle, string card)
        {
            // ParsePick cuts the text after the nonce into at most four parts, so the card may
            // hold colons but an epoch with a colon would not read back as written.
            return nonce + ":" + epoch + ":" + I(game) + ":" + I(cycle) + ":" + card;
        }

        // Written only for a known host game and a real card; otherwise empty.
        internal static string LegacyPickValue(string nonce, int game, int cycle, string card, bool legacyForm)
        {
            // Returns an empty string rather than null whenever the legacy form does not apply.
            if (!legacyForm || game < 1 || string.IsNullOrEmpty(card)) return "";
            return nonce + ":" + I(game) + ":" + I(cycle) + ":" + card;
        }

        internal static string PickEpochValue(string nonce, string epoch, int game, int cycle, string card,
            bool legacyForm)
        {
            // Without an epoch the result is empty in the legacy form and null otherwise.
            if (epoch == null) return legacyForm ? "" : null;
            return PickValue(nonce, epoch, game, cycle, card);
        }

        // The legacy form: no epoch held, nothing newer seen, and a game below the host's.
        internal static bool LegacyPickForm(bool epochHeld, int game, int hostGame, bool sawNewer)
        {
            // Game 3 under host game 4 uses the legacy form; game 4 under host 4 does not.
            return !epochHeld && !sawNewer && game >= 1 && game < hostGame;
        }

        internal static string LegacyPickCard(string value, string nonce, int game, int cycle)
        {
            string prefix = nonce + ":" + I(game) + ":" + I(cycle) + ":";
            // Requires the exact nonce, game and cycle prefix followed by a non-empty card, which
            // is everything after the prefix.
            if (value == null || !value.StartsWith(prefix, StringComparison.Ordinal) ||
                value.Length == prefix.Length) return null;
            return value.Substring(prefix.Length);
        }

        internal static ParsedPick ParsePick(string value, string nonce)
        {
            // The nonce must be followed directly by a colon.
            if (value == null || !value.StartsWith(nonce + ":", StringComparison.Ordinal)) return null;
            string[] p = value.Substring(nonce.Length + 1).Split(new[] { ':' }, 4);
            int g, c;
            // An empty epoch or a non-numeric game or cycle rejects the whole value. An empty card
            // passes here, and CollectedPickCard rejects it later.
            if (p.Length != 4 || p[0].Length == 0 || !ParseNum(p[1], out g) || !ParseNum(p[2], out c)) return null;
            return new ParsedPick { Epoch = p[0], Game = g, Cycle = c, Card = p[3] };
        }

        /// <summary>
        /// A present epoch pick owns the seat, even empty; the legacy key is read only when it is
        /// absent and a live epoch is known.
        /// </summary>
        internal static string CollectedPickCard(string pe, string pk, string nonce, string epoch, int game,
            int cycle, out bool legacyUsed)
        {
            legacyUsed = false;
            // With no live epoch nothing is read, not even the legacy key.
            if (epoch == null) return null;
            // Any present epoch value, even one that is malformed or stale, shuts out the legacy
            // fallback, so the seat then counts as having no pick.
            if (pe != null)
            {
                ParsedPick p = ParsePick(pe, nonce);
                bool match = p != null && p.Epoch == epoch && p.Game == game && p.Cycle == cycle && p.Card.Length > 0;
                return match ? p.Card : null;
            }
            string card = LegacyPickCard(pk, nonce, game, cycle);
            legacyUsed = card != null;
            return card;
        }

        internal static Dictionary<int, string> CollectPicksFrom(List<int> ids, Func<int, IDictionary> seat,
            string nonce, string epoch, int game, int cycle, Action<int, string> onLegacy)
        {
            Dictionary<int, string> picks = new Dictionary<int, string>();
            // With no epoch the map comes back empty and no seat is consulted.
            if (epoch == null) return picks;
            foreach (int id in ids)
            {
                IDictionary props = seat(id);
                // Seats whose properties come back null are skipped.
                if (props == null) continue;
                bool legacy;
                // A property that is not a string is read as absent.
                string card = CollectedPickCard(props[PickEpochKey] as string, props[LegacyPickKey] as string,
                    nonce, epoch, game, cycle, out legacy);
                if (card == null) continue;
                // A repeated id simply overwrites its own entry.
                picks[id] = card;
                // The callback fires once for each seat whose card came from the legacy key.
                if (legacy && onLegacy != null) onLegacy(id, card);
            }
            return picks;
        }

        // ---- results ----

        // "seat=card|seat=card"; an empty list is an empty map, a malformed entry refuses all.
        private static Dictionary<int, string> ParsePairs(string list)
        {
            Dictionary<int, string> res = new Dictionary<int, string>();
            // An empty list is a valid result with no entries.
            if (list.Length == 0) return res;
            foreach (string entry in list.Split('|'))
            {
                int eq = entry.IndexOf('=');
                int seat;
                // An index of 0 or below rejects both a missing "=" and an empty seat. A card may
                // be empty or contain "=", and a repeated seat keeps its last card.
                if (eq <= 0 || !ParseNum(entry.Substring(0, eq), out seat)) return null;
                res[seat] = entry.Substring(eq + 1);
            }
            return res;
        }

        // "game:cycle:pairs", for exactly this game and cycle.
        internal static Dictionary<int, string> ResultFromLegacy(string raw, int game, int cycle)
        {
            if (raw == null) return null;
            // With a limit of three parts the pair list stays whole: "5:2:1=a|3=b" for game 5 and
            // cycle 2 gives {1: a, 3: b}.
            string[] p = raw.Split(new[] { ':' }, 3);
            int g, c;
            if (p.Length != 3 || !ParseNum(p[0], out g) || !ParseNum(p[1], out c) || g != game || c != cycle) return null;
            return ParsePairs(p[2]);
        }

        // "epoch:issuer:game:cycle:pairs", epoch first, for this epoch, issuer, game and cycle.
        internal static Dictionary<int, string> ResultFromEnvelope(string raw, string epoch, int issuer, int game,
            int cycle)
        {
            if (raw == null || epoch == null) return null;
            // The issuer, game and cycle must all match the values passed in, along with the
            // leading epoch.
            string[] p = raw.Split(new[] { ':' }, 5);
            int a, g, c;
            if (p.Length != 5 || p[0] != epoch || !ParseNum(p[1], out a) || !ParseNum(p[2], out g) ||
                !ParseNum(p[3], out c) || a != issuer || g != game || c != cycle) return null;
            return ParsePairs(p[4]);
        }

        /// <summary>
        /// The legacy result, taken outright under an older master or once an older client was
        /// seen; otherwise only when an unburnt envelope for this cycle carries the same picks.
        /// </summary>
        internal static Dictionary<int, string> LegacyResult(bool gate, bool epochOnly, bool olderMaster,
            bool sawOlder, string rep, string res, HashSet<string> burnt, int game, int cycle)
        {
            // With the gate open, or in epoch-only mode, the legacy result is never used.
            if (gate || epochOnly) return null;
            Dictionary<int, string> legacy = ResultFromLegacy(res, game, cycle);
            // Under an older master, or once an older client was seen, the legacy result is taken
            // without corroboration. A missing or mismatched legacy result gives null either way.
            if (legacy == null || olderMaster || sawOlder) return legacy;
            if (rep == null) return null;
            string[] p = rep.Split(new[] { ':' }, 3);
            int issuer;
            // The envelope's epoch and issuer are read from the envelope itself, and an epoch in
            // the burnt set refuses it.
            if (p.Length != 3 || burnt.Contains(p[0]) || !ParseNum(p[1], out issuer)) return null;
            Dictionary<int, string> env = ResultFromEnvelope(rep, p[0], issuer, game, cycle);
            // The legacy map is kept only when D of the two maps compares equal.
            return env != null && D(env) == D(legacy) ? legacy : null;
        }

        internal static Dictionary<int, string> PhaseResult(bool gate, string rep, string res, string epoch,
            int masterActor, bool olderMaster, bool sawOlder, HashSet<string> finalized, int game, int cycle,
            out bool legacy)
        {
            // Here the envelope must carry the given epoch and the master's actor number, and the
            // finalized set serves as the burnt list for the fallback.
            Dictionary<int, string> env = ResultFromEnvelope(rep, epoch, masterActor, game, cycle);
            legacy = false;
            if (env != null) return env;
            Dictionary<int, string> old = LegacyResult(gate, false, olderMaster, sawOlder, rep, res, finalized, game, cycle);
            // The out flag tells the caller that the fallback supplied the result.
            legacy = old != null;
            return old;
        }

        internal static string FrozeLine(int frozen, int candidate, bool byTicket, string verdict, bool gate,
            int carry, int published, bool heldRGAtStart, bool followed)
        {
            // Frozen -1, candidate 4 by ticket, verdict "held 4", gate open and published 3 give
            // "froze F=- cand=4 (ticket) [held 4] G=1 carry=- pub=3".
            return "froze F=" + N(frozen) + " cand=" + N(candidate) + (byTicket ? " (ticket)" : "") +
                " [" + verdict + "] G=" + (gate ? "1" : "0") + " carry=" + N(carry) + " pub=" + N(published) +
                (heldRGAtStart ? " rg@start" : "") + (followed ? " followed" : "");
        }
    }
}
