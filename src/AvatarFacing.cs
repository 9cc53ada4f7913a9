namespace CompetitiveRounds
{
    /// <summary>Who the local face is shown to; Locked while a game is live.</summary>
    internal enum AvatarFacing
    {
        Undecided,
        Vanilla,
        Modded,
        Locked,
    }
}
