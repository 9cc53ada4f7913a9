namespace CompetitiveRounds
{
    /// <summary>
    /// What AvatarRules.Live reads of the game: whether a game is running, so the face is not
    /// changed under a live body.
    /// </summary>
    internal struct AvatarLivenessIn
    {
        internal bool Unreadable;
        internal bool ManagerExists;
        internal bool IsPlaying;
        internal bool BattleOngoing;
        // Read only when there is no game manager.
        internal bool LocalBodyExists;
    }
}
