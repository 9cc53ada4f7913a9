/*
 * Reads the local player's Steam id and persona name, giving null when Steam is not running or a
 * Steamworks call throws.
 */
using Steamworks;

namespace CompetitiveRounds
{
    // Who the local player is, as Steam names them.
    internal static class MatchTracker
    {
        internal static string LocalSteamId
        {
            get
            {
                // The id string is what SetDataConsent sends with ApiClient.ToggleRanked.
                try { return SteamAPI.IsSteamRunning() ? SteamUser.GetSteamID().ToString() : null; }
                catch { return null; }
            }
        }

        internal static string LocalDisplayName
        {
            get
            {
                try { return SteamAPI.IsSteamRunning() ? SteamFriends.GetPersonaName() : null; }
                catch { return null; }
            }
        }
    }
}
