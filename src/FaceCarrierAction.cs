namespace CompetitiveRounds
{
    /// <summary>What a publish does to the cr_face carrier.</summary>
    internal enum FaceCarrierAction
    {
        Keep,
        Clear,
        Publish,
    }
}
