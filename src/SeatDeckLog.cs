using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds {

    // --- Per-seat deck ledger (slot-keyed). ---
    // One ordered name list per roster slot, plus a death count. Entries are added only through Commit, CommitGrant,
    // PickCommit or Seed, and each commit key counts once per slot.
    internal static class SeatDeckLog {
        private const char CLAIM_DIE = 'd';
        private const char CLAIM_PHOENIX = 'p';
        private const char CLAIM_DEPART = 'x';

        private static int _game;
        private static int _replays;

        // Optional sink for log lines; Emit does nothing while it is null.
        internal static Action<string> Ladder;

        internal static int Game => _game;
        internal static int Replays => _replays;

        internal sealed class Seat {
            internal int Deals => Names.Count;
            internal int Deaths;
            internal readonly List<string> Names = new List<string>();
            // Part of every claim key, so a seat can claim again for the same score once its life has advanced.
            internal int Life;
            internal bool Faulted;
            internal bool Drifted;
        }

        private sealed class Intent {
            internal int ViewId;
            internal string Name;
            internal int[] Slots;
            internal bool Done;
        }

        internal enum Claim {
            Won = 0,
            Lost = 1,
        }

        private static readonly Dictionary<int, Seat> _seats = new Dictionary<int, Seat>();
        private static readonly HashSet<string> _committed = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, char> _claims = new Dictionary<string, char>(StringComparer.Ordinal);
        private static readonly Stack<Intent> _intents = new Stack<Intent>();

        internal static void OnGameStart() {
            _game++;
            ClearGame();
        }

        internal static void OnRoomLeft() {
            // Leaving the room resets the game counter; a new game only advances it. Both clear
            // everything else.
            _game = 0;
            ClearGame();
        }

        private static void ClearGame() {
            _seats.Clear();
            _committed.Clear();
            _claims.Clear();
            _intents.Clear();
            _replays = 0;
        }

        internal static Seat SeatOf(int slot) {
            if (!_seats.TryGetValue(slot, out Seat seat)) { seat = new Seat(); _seats[slot] = seat; }
            return seat;
        }

        // Read-only lookup for the drift cross-check, which compares a ledger to a screen without mutating either and must
        // not leak a slot into the ledger just by asking about it.
        internal static bool TryGetSeat(int slot, out Seat seat) => _seats.TryGetValue(slot, out seat);
        internal static IEnumerable<int> Slots() => _seats.Keys;

        internal static bool Commit(string key, int slot, string name) {
            // An empty name or key, or a negative slot, never commits. A key already committed for this slot is ignored,
            // so the same observation arriving more than once is recorded once.
            if (slot < 0 || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key)) return false;
            // The key carries the slot, so one observation can commit to several slots, but only
            // once to each. Example: key "v12" for slot 3 is stored as "v12|3".
            if (!_committed.Add(key + "|" + slot.ToString(CultureInfo.InvariantCulture))) return false;
            SeatOf(slot).Names.Add(name);
            return true;
        }

        internal static string ViewKey(int viewId) {
            return "v" + viewId.ToString(CultureInfo.InvariantCulture);
        }

        internal static string DealKey(int k) {
            return "k" + k.ToString(CultureInfo.InvariantCulture);
        }

        // Commits deal k of a seat only when it is the next one in order. An older deal is reported as superseded; a gap
        // marks the seat as faulted.
        internal static bool CommitGrant(int k, int slot, string name, out bool superseded) {
            superseded = false;
            Seat seat = SeatOf(slot);
            // k is the zero-based index of the next deal. Example: with 2 names, k=2 commits, k=1
            // is superseded and k=3 faults the seat. Deals counts names, so Seed moves this point.
            if (seat.Deals > k) {
                superseded = true;
                return false;
            }
            if (seat.Deals < k) {
                seat.Faulted = true;
                return false;
            }
            return Commit(DealKey(k), slot, name);
        }

        internal static void PickIntent(int viewId, string name, int[] slots) {
            // A null slot list becomes empty, so later loops need no null check.
            _intents.Push(new Intent { ViewId = viewId, Name = name, Slots = slots ?? new int[0] });
        }

        // Resolves the innermost pending pick once. Only a pick whose original ran is committed.
        internal static void PickCommit(bool runOriginal) {
            if (_intents.Count == 0) return;
            // Peek, not Pop: the intent stays on the stack until PickEnd, and only the first
            // resolve of it acts.
            Intent intent = _intents.Peek();
            if (intent.Done) return;
            // Set even when the original did not run, so a skipped pick is not faulted later by
            // PickEnd.
            intent.Done = true;
            if (!runOriginal) return;
            for (int i = 0; i < intent.Slots.Length; i++) {
                // Every slot shares the same view key; the per-slot suffix in Commit keeps them
                // apart, and negative slots are rejected there.
                Commit(ViewKey(intent.ViewId), intent.Slots[i], intent.Name);
            }
        }

        // Closes the innermost pending pick; one that was never resolved faults every seat it named.
        internal static void PickEnd() {
            if (_intents.Count == 0) return;
            Intent intent = _intents.Pop();
            // Only an intent that was never resolved faults its seats.
            if (intent.Done) return;
            for (int i = 0; i < intent.Slots.Length; i++) {
                // Negative slots are skipped here just as Commit rejects them.
                if (intent.Slots[i] >= 0) {
                    SeatOf(intent.Slots[i]).Faulted = true;
                }
            }
        }

        internal static void ObserveEndPick(int slot, string name) {
        }

        internal static void ObserveOfflinePick(int slot, string name) {
            _replays++;
        }

        internal static string Tuple(int p1Rounds, int p2Rounds, int p1Points, int p2Points) {
            // Invariant culture keeps the key the same on every locale. Example: 1, 0, 3, 2 gives
            // "1:0:3:2".
            return p1Rounds.ToString(CultureInfo.InvariantCulture) + ":" + p2Rounds.ToString(CultureInfo.InvariantCulture) + ":" + p1Points.ToString(CultureInfo.InvariantCulture) + ":" + p2Points.ToString(CultureInfo.InvariantCulture);
        }

        private static string LedgerKey(int slot, string tuple) {
            // Example: slot 2, tuple "1:0:3:2", life 0 gives "2|1:0:3:2|0". This creates the seat
            // if it is missing.
            return slot.ToString(CultureInfo.InvariantCulture) + "|" + tuple + "|" + SeatOf(slot).Life.ToString(CultureInfo.InvariantCulture);
        }

        private static Claim TryClaim(int slot, string tuple, char kind) {
            if (slot < 0) return Claim.Lost;
            string key = LedgerKey(slot, tuple);
            // All claim kinds share one key, so a phoenix claim blocks a later die or departure
            // claim for the same score and life.
            if (_claims.ContainsKey(key)) return Claim.Lost;
            _claims[key] = kind;
            return Claim.Won;
        }

        internal static Claim ClaimDie(int slot, string tuple) {
            Claim claim = TryClaim(slot, tuple, CLAIM_DIE);
            if (claim == Claim.Won) {
                // Deaths rise only on a won claim, so a repeated event is never counted twice.
                SeatOf(slot).Deaths++;
            }
            return claim;
        }

        internal static Claim ClaimPhoenix(int slot, string tuple) {
            return TryClaim(slot, tuple, CLAIM_PHOENIX);
        }

        internal static Claim ClaimDeparture(int slot, string tuple) {
            Claim claim = TryClaim(slot, tuple, CLAIM_DEPART);
            if (claim == Claim.Won) {
                // A departure counts as a death; a phoenix claim does not.
                SeatOf(slot).Deaths++;
            }
            return claim;
        }

        internal static void AdvanceLife(int slot) {
            if (slot < 0) return;
            SeatOf(slot).Life++;
        }

        internal static void Emit(string line) {
            // Reading the field once means the null check and the call see the same delegate.
            Action<string> sink = Ladder;
            if (sink == null || line == null) return;
            try {
                sink(line);
            } catch {
            }
        }

        // Compares a seat's ledger with the names shown for it. A mismatch marks the seat as drifted and is logged the
        // first time only; returns true only on that first report.
        internal static bool DriftCheck(int slot, IList<string> bodyNames) {
            if (slot < 0 || bodyNames == null) return false;
            // A seat that does not exist is compared as empty, and a matching check creates no
            // seat.
            _seats.TryGetValue(slot, out Seat seat);
            int count = seat != null ? seat.Names.Count : 0;
            bool same = count == bodyNames.Count;
            for (int i = 0; same && i < count; i++) {
                same = string.Equals(seat.Names[i], bodyNames[i], StringComparison.Ordinal);
            }
            if (same) return false;
            // Only a mismatch creates the seat, which it needs to keep the Drifted flag.
            seat = SeatOf(slot);
            bool first = !seat.Drifted;
            seat.Drifted = true;
            if (first) {
                Emit("[SEATLOG] drift slot=" + slot.ToString(CultureInfo.InvariantCulture) + " log=" + Describe(slot) + " body=" + bodyNames.Count.ToString(CultureInfo.InvariantCulture));
            }
            return first;
        }

        internal static bool Marked(int slot) {
            return _seats.TryGetValue(slot, out Seat seat) && (seat.Faulted || seat.Drifted);
        }

        // deals:deaths:name/name/...
        internal static string Describe(int slot) {
            // Same format as an empty seat, so absent and empty read alike.
            if (!_seats.TryGetValue(slot, out Seat seat)) return "0:0:";
            StringBuilder sb = new StringBuilder();
            sb.Append(seat.Deals.ToString(CultureInfo.InvariantCulture)).Append(':').Append(seat.Deaths.ToString(CultureInfo.InvariantCulture)).Append(':');
            for (int i = 0; i < seat.Names.Count; i++) {
                if (i > 0) sb.Append('/');
                sb.Append(seat.Names[i]);
            }
            return sb.ToString();
        }

        internal static void Seed(int slot, IList<string> names, int deaths) {
            Seat seat = SeatOf(slot);
            // Replaces names and deaths only. Commit keys, Life, Faulted and Drifted are left as
            // they were.
            seat.Names.Clear();
            if (names != null) {
                seat.Names.AddRange(names);
            }
            seat.Deaths = deaths;
        }
    }
}
