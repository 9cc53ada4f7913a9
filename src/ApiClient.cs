namespace CompetitiveRounds
{
    // The mod's client of its web API.
    internal static class ApiClient
    {
        // Seats of an FFA lobby: ten until the server's queue says otherwise.
        internal static int FfaLobbyMaxPlayers { get; private set; } = 10;

        // Whether the lone player of a one-against-two room gets a second opening pick, as the
        // server sets it; off until it says so.
        internal static bool OvtSoloExtraPick { get; private set; }
    }
}
