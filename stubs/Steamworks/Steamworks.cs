// Stand-in for Steamworks.NET, not Steam: the identity the mod reads is a setting of this
// stand-in, which the host (or a test) sets.
namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Running = true;

        public static bool IsSteamRunning() => Running;
    }

    public static class SteamFriends
    {
        public static string PersonaName = "Player";

        public static string GetPersonaName() => PersonaName;
    }
}
