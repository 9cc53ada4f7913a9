// NetJitterBudgetCore.cs — pure accounting for NetJitter's transient burst
// budget.
//
// Kept free of Unity/Photon/BepInEx references. The budget holds TOTAL
// credits: TOTAL - RESERVE routine credits, and RESERVE credits kept for
// arrivals whose gap exceeds BIG_GAP_MS. Offers beyond the budget are
// suppressed. The largest TOP arrival gaps are kept for the summary.
namespace CompetitiveRounds {
    internal sealed class NetJitterBudgetCore {
        internal const int TOTAL = 16;
        internal const int RESERVE = 4;
        // Arrival gap past which a credit is drawn from the reserve first.
        internal const int BIG_GAP_MS = 1000;
        internal const int TOP = 3;

        private readonly Gap[] _top = new Gap[TOP];
        // Per-line state.
        private int _routineUsed;
        private int _reserveUsed;

        private long _qualifying;
        private long _suppressed;
        private int _topN;

        /// <summary>
        /// True only when both pools are exhausted; a full routine pool with reserve left still
        /// admits big gaps.
        /// </summary>
        internal bool Spent {
            get {
                return _routineUsed >= TOTAL - RESERVE && _reserveUsed >= RESERVE;
            }
        }

        internal int Used {
            get {
                return _routineUsed + _reserveUsed;
            }
        }

        internal string SummaryFields() {
            var sb = new System.Text.StringBuilder(160);
            sb.Append(" jitterLines=").Append(Used.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/').Append(TOTAL.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" jitterQualifying=").Append(_qualifying.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" jitterSuppressed=").Append(_suppressed.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" jitterTop=");
            // Entries come out in decreasing arrival order, e.g.
            // "a5:2100ms/s900/x1200/g2;a3:800ms/...".
            if (_topN == 0) sb.Append("none");
            for (int i = 0; i < _topN; i++) {
                if (i > 0) sb.Append(';');
                sb.Append('a').Append(_top[i].Actor.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append(':').Append(_top[i].ArrivalMs.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("ms")
                  .Append("/s").Append(_top[i].SenderMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append("/x").Append(_top[i].ExcessMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append("/g").Append(_top[i].Game.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // Line reset: the per-line credits are restored.
        internal void ResetLines() {
            _routineUsed = 0;
            _reserveUsed = 0;
        }

        // Room entry: credits, counters and the top ledger reset.
        internal void ResetRoom() {
            _routineUsed = 0; _reserveUsed = 0; _qualifying = 0; _suppressed = 0;
            _topN = 0; System.Array.Clear(_top, 0, _top.Length);
        }

        // Decides whether one arrival may spend a credit. A big gap draws on
        // the reserve first; otherwise a routine credit is used while any
        // remain. `isReserve` names which bin the credit came from.
        internal bool Offer(int actor, int arrivalMs, int senderMs, int excessMs, int game, out bool isReserve) {
            isReserve = false;
            _qualifying++;
            // Every offer, granted or suppressed, competes for the top ledger, so the summary can
            // list gaps that produced no line.
            NoteTop(actor, arrivalMs, senderMs, excessMs, game);
            // With 3 big gaps then 13 small ones, the first 3 take reserve, 12 take routine, and
            // the last is suppressed with one reserve credit still free.
            if (arrivalMs > BIG_GAP_MS && _reserveUsed < RESERVE) {
                _reserveUsed++;
                isReserve = true;
                return true;
            }
            // A big gap that finds the reserve empty falls back to a routine credit, so the
            // reserve is never lent to small gaps but big gaps may drain both.
            if (_routineUsed < TOTAL - RESERVE) {
                _routineUsed++;
                return true;
            }
            _suppressed++;
            return false;
        }

        // Decreasing-arrival insertion bounded at TOP; on a tie the earlier
        // entry stays ahead.
        private void NoteTop(int actor, int arrivalMs, int senderMs, int excessMs, int game) {
            int pos = _topN;
            while (pos > 0 && _top[pos - 1].ArrivalMs < arrivalMs) pos--;
            // pos equals TOP only when the ledger is full and the new gap is no larger than the
            // smallest kept.
            if (pos >= TOP) return;
            // Starts at TOP - 1 when full so the last entry is overwritten instead of shifted out
            // of bounds.
            for (int j = System.Math.Min(_topN, TOP - 1); j > pos; j--) _top[j] = _top[j - 1];
            _top[pos] = new Gap { Actor = actor, ArrivalMs = arrivalMs, SenderMs = senderMs, ExcessMs = excessMs, Game = game };
            if (_topN < TOP) _topN++;
        }

        private struct Gap {
            public int Actor;
            public int ArrivalMs;
            public int SenderMs;
            public int ExcessMs;
            public int Game;
        }
    }
}
