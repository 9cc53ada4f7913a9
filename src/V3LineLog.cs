using static CompetitiveRounds.PoisonLedgerCore;

namespace CompetitiveRounds
{
    // The v3 diagnostics budget, pure so the exact operator contract is testable.
    internal sealed class V3LineLog
    {
        internal const int PER_POINT = 12;
        private int _linesThisPoint;
        private bool _cutMarked;
        private long _suppressed;
        private string _lastState;
        private LifeEpoch _lastEvidencePoint;
        private bool _capturedBoundaryKill;
        internal long Suppressed { get { return _suppressed; } }
        internal string Note(string text)
        {
            // Only the first twelve lines of a point pass; every later one is counted as
            // suppressed.
            if (_linesThisPoint < PER_POINT) { _linesThisPoint++; return text; }
            _suppressed++;
            // The cut notice is emitted once per point, and it takes the thirteenth slot.
            if (_cutMarked) return null;
            _cutMarked = true;
            // One fixed line naming the cut, so a record that stops ends with why.
            return "v3 lines for this point cut at " + ClaimLine.N(PER_POINT)
                + " (the next point boundary resets the budget)";
        }

        internal string State(string state)
        {
            // Repeated identical states are dropped without spending budget.
            if (state == _lastState) return null;
            _lastState = state;
            // The boundary kill was already logged by OnPoint, so its echo from State is skipped.
            if (_capturedBoundaryKill && state == "v3 off why=killed:point-boundary") return null;
            return Note(state);
        }
        internal void OnPoint() { _linesThisPoint = 0; _cutMarked = false; }
        internal string OnPoint(LifeEpoch before, LifeEpoch after, LifeEpoch priorActivation, bool priorLive)
        {
            // Only an epoch later than the one before it counts; an unset after, or one that is
            // not newer, changes nothing.
            if (!after.Set || before.Set && !PoisonLedgerCore.After(after.Ts, before.Ts)) return null;
            // A point not after the last one already handled is not a new boundary.
            if (_lastEvidencePoint.Set && !PoisonLedgerCore.After(after.Ts, _lastEvidencePoint.Ts)) return null;
            _lastEvidencePoint = after;
            _capturedBoundaryKill = false;
            OnPoint();
            // The kill line is logged only when a live activation was bound to the old point and
            // not to the new one.
            if (!priorLive || !priorActivation.SameAs(before) || priorActivation.SameAs(after)) return null;
            // Setting the last state stops State from logging the same kill again.
            _lastState = "v3 off why=killed:point-boundary";
            _capturedBoundaryKill = true;
            return Note("v3 off why=killed:point-boundary");
        }
        // The session boundary: a fresh run starts with an unspent budget.
        internal void Reset()
        {
            _linesThisPoint = 0; _cutMarked = false; _suppressed = 0; _lastState = null;
            _lastEvidencePoint = default(LifeEpoch);
            _capturedBoundaryKill = false;
        }
    }
}
