namespace CompetitiveRounds
{
    /// <summary>What AvatarRules.Evaluate decided: the slot to apply (-1 none) and the home to keep.</summary>
    internal struct AvatarDecision
    {
        internal AvatarFacing Facing;
        // A Locked census: nothing was read or decided.
        internal bool Gated;
        internal bool NothingToRead;
        internal bool RestorationDeferred;
        internal int Nominee;
        internal int Want;
        internal int Apply;
        internal bool Publish;
        internal AvatarSwitched Switched;
        internal AvatarUnusable Unusable;
        internal int NewHome;
        internal bool HomeChanged;
    }
}
