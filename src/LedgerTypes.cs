namespace CompetitiveRounds
{
    // Where a life stands against its receiver view's boundary (PoisonLedgerCore.Classify).
    internal enum LifeClass { Current, Next, Ending, Stale }

    // How a poison start reached the victim: its own claim, or the shooter's broadcast.
    internal enum StartPath { Claim, Broadcast }

    // Applies a committed tick of a record: Regular for a live verdict, Corrective for a held
    // tick filled in later.
    internal interface ILedgerApplier
    {
        void Regular(PoisonLedgerCore.Rec r, int tick);
        void Corrective(PoisonLedgerCore.Rec r, int tick);
    }
}
