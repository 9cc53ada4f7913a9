namespace CompetitiveRounds
{
    /// <summary>Why a preset cannot be worn: never customised, or items a vanilla player lacks.</summary>
    internal enum AvatarUnusable
    {
        None,
        Unauthored,
        NotClean,
    }
}
