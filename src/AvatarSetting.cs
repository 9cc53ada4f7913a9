namespace CompetitiveRounds
{
    /// <summary>The avatar config entries: auto-switch and the two preset slots (-1 not set).</summary>
    internal struct AvatarSetting
    {
        internal bool Auto;
        internal int Modded;
        internal int Vanilla;
    }
}
