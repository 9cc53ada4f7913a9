namespace CompetitiveRounds
{
    /// <summary>The switch an applied face announces; a return home announces none.</summary>
    internal enum AvatarSwitched
    {
        None,
        ToVanilla,
        ToModded,
    }
}
