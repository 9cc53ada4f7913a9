namespace CompetitiveRounds
{
    /// <summary>One evaluation's reading: room, game, settings, the face table and the slots.</summary>
    internal struct AvatarEvalIn
    {
        internal AvatarLivenessIn Liveness;
        internal AvatarFacingIn Facing;
        internal AvatarSetting Setting;
        // Null when the face table cannot be read.
        internal AvatarFaceIds[] Faces;
        internal AvatarLoaderView Loader;
        // The slot the panel shows now, -1 when none.
        internal int Live;
        // The slot to return to after a switch, -1 when none is held.
        internal int Home;
    }
}
