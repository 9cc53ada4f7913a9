namespace CompetitiveRounds
{
    // The mod's client of its web API.
    internal static class ApiClient
    {
        // Seats of an FFA lobby: ten until the server's queue says otherwise.
        internal static int FfaLobbyMaxPlayers { get; private set; } = 10;
    }
}
