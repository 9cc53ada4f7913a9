namespace CompetitiveRounds
{
    // What this client saw of the opponent's replicas over a game: arrival gaps
    // (NetGapAccounting), their excess over the sender's own spacing, and the inbound batches.
    // The room callbacks run the observation; a game without one gives none.
    internal static class NetworkReplicaDiagnostics
    {
        internal struct ObsSnapshot
        {
            internal long Gap300, Gap750, Gap1500, MaxGapMs;
            internal long Excess150, MaxExcessMs;
            internal long PayloadEqualGaps, ReceiverFrameGaps, PhoenixIntervals, Batches;
        }

        private static bool _haveObs;
        private static ObsSnapshot _obs;

        // Whether the observation sees a battle running.
        internal static bool BattleActive { get; private set; }

        internal static bool TryGetOpponentGameObs(out ObsSnapshot snap)
        {
            snap = _obs;
            return _haveObs;
        }
    }
}
