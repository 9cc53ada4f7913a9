namespace CompetitiveRounds
{
    // Per-frame target-scan state for the FFA targeting seam, threaded through one scan by value.
    internal struct FfaPick
    {
        /// <summary>
        /// -1 means no candidate yet.
        /// </summary>
        public int Best;
        public float BestDist;
    }

    // FFA targeting: decides, from one raycast hit, whether it improves the running
    // nearest-candidate selection, and carries the self-skip guard that gates it.
    internal static class FfaTargetingSeam
    {
        // Hits closer than this are taken for the shooter's own body when its identity is unknown.
        internal const float SelfRadius = 0.01f;

        // The start-of-scan state: no candidate yet.
        internal static FfaPick Begin()
        {
            FfaPick pick;
            pick.Best = -1;
            // Infinity makes the first eligible finite hit always improve the pick.
            pick.BestDist = float.PositiveInfinity;
            return pick;
        }

        // Whether this hit improves the running selection. Dead players, the excluded team and
        // the excluded player never do; without a known identity, a hit inside SelfRadius is
        // skipped as a self hit.
        internal static bool Improves(ref FfaPick pick, int team, bool dead, float dist,
            int excludeTeam, bool isExcludedPlayer, bool identityKnown)
        {
            if (dead) { return false; }
            // A negative excludeTeam turns the team filter off.
            if (excludeTeam >= 0 && team == excludeTeam) { return false; }

            if (isExcludedPlayer) { return false; }

            // With a known identity there is no radius check, and isExcludedPlayer alone keeps the
            // shooter out.
            if (!identityKnown && dist < SelfRadius) { return false; }

            // Strict less-than means a tie keeps the earlier hit, and a NaN distance never
            // improves.
            return dist < pick.BestDist;
        }

        // Records a hit as the new pick. Kept beside Improves so the two halves of
        // the `dist < bestDist` contract are one unit.
        internal static void Take(ref FfaPick pick, int index, float dist)
        {
            // Take does no checking of its own; call it only after Improves returned true.
            pick.Best = index;
            pick.BestDist = dist;
        }
    }
}
