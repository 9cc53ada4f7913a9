namespace CompetitiveRounds
{
    internal static class SilentArm
    {
        internal const int Broadcast = -1;

        // The destination label a v3 bundle is armed for.
        internal static string Label(int arm)
        {
            // A positive arm is a claim id; zero and any negative other than Broadcast both read
            // "direct".
            if (arm > 0) return "local-only c=" + ClaimLine.N(arm);
            return arm == Broadcast ? "broadcast" : "direct";
        }
    }
}
