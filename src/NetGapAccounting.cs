// NetGapAccounting.cs — pure accounting for position arrival-gap diagnostics.
//
// Kept free of Unity/Photon/BepInEx references.
//
// The bins count receiver-clock intervals between consecutive receipts of a
// given actor's positions. An interval is clamped to MaxMeasuredGapMs; clamped
// intervals are additionally tallied in GapOverCap.
namespace CompetitiveRounds {
    internal static class NetGapAccounting {
        // Gaps above this cap are counted as an anomaly and recorded at the cap.
        internal const int MaxMeasuredGapMs = 60000;

        internal const int Gap300Ms = 300;
        internal const int Gap750Ms = 750;
        internal const int Gap1500Ms = 1500;

        // Whether a sender-reported gap can be paired with this arrival's gap:
        // the arrival gap must be non-negative and neither value may exceed the cap.
        internal static bool ExcessUsable(int arrivalGapMs, int senderGapMs) {
            // A negative sender gap is still accepted; only the arrival gap has a lower bound.
            return arrivalGapMs >= 0
                && arrivalGapMs <= MaxMeasuredGapMs
                && senderGapMs <= MaxMeasuredGapMs;
        }

        // Counts one arrival gap (ms, receiver clock) into the bins. A
        // negative input is uncounted. Returns the value actually
        // recorded (capped), or -1 if uncounted.
        internal static int Record(ref Bins bins, int arrivalGapMs, int senderGapMs) {
            // A negative gap leaves every field untouched, including GapOverCap.
            if (arrivalGapMs < 0) {
                return -1;
            }
            // A 90000 ms gap is recorded as 60000 and also bumps GapOverCap, so MaxArrivalGapMs
            // never exceeds the cap.
            bool capped = arrivalGapMs > MaxMeasuredGapMs;
            int measured = capped ? MaxMeasuredGapMs : arrivalGapMs;
            if (capped) {
                bins.GapOverCap++;
            }
            // Bins are cumulative thresholds: a 900 ms gap raises Gap300 and Gap750 but not
            // Gap1500, so Gap300 >= Gap750 >= Gap1500 always holds.
            AddToBins(ref bins, measured);
            return measured;
        }

        // Counts the still-open quiet tail at a scene boundary / Dispose, so a
        // stall that outlives the last receipt is not lost. A zero or negative
        // interval is uncounted. Same cap as Record.
        internal static int FlushOpenGap(ref Bins bins, int openGapMs) {
            // Unlike Record, zero is also uncounted here, since a flush with nothing elapsed adds
            // no stall.
            if (openGapMs <= 0) {
                return -1;
            }
            bool capped = openGapMs > MaxMeasuredGapMs;
            int measured = capped ? MaxMeasuredGapMs : openGapMs;
            if (capped) {
                bins.GapOverCap++;
            }
            AddToBins(ref bins, measured);
            return measured;
        }

        // Whether the gap open at room exit is measured: only while a game is
        // active and has not yet ended.
        internal static bool RoomExitGapIsMeasurable(bool gameActive, bool gameEnded) {
            return gameActive && !gameEnded;
        }

        private static void AddToBins(ref Bins bins, int measured) {
            if (measured >= Gap300Ms) {
                bins.Gap300++;
            }
            if (measured >= Gap750Ms) {
                bins.Gap750++;
            }
            if (measured >= Gap1500Ms) {
                bins.Gap1500++;
            }
            // Max only grows; it goes back to zero solely through Clear.
            if (measured > bins.MaxArrivalGapMs) {
                bins.MaxArrivalGapMs = measured;
            }
        }

        /// <summary>
        /// Mutable struct, so callers pass it by ref; a copy would drop the counts.
        /// </summary>
        internal struct Bins {
            internal long Gap300;   // >= 300 ms
            internal long Gap750;   // >= 750 ms
            internal long Gap1500;  // >= 1500 ms
            internal long GapOverCap; // raw gap > MaxMeasuredGapMs
            internal int MaxArrivalGapMs;

            internal void Clear() {
                Gap300 = 0;
                Gap750 = 0;
                Gap1500 = 0;
                GapOverCap = 0;
                MaxArrivalGapMs = 0;
            }
        }
    }
}
