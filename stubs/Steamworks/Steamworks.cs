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

    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public override string ToString() => m_SteamID.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct HAuthTicket
    {
        public uint m_HAuthTicket;
    }

    public static class SteamUser
    {
        public static ulong Id = 76561190000000001UL;
        private static uint tickets;

        public static CSteamID GetSteamID() => new CSteamID(Id);

        // A ticket is opaque bytes the web server checks; here fresh random bytes each call.
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            var bytes = new byte[System.Math.Min(cbMaxTicket, 32)];
            new System.Random().NextBytes(bytes);
            System.Array.Copy(bytes, pTicket, bytes.Length);
            pcbTicket = (uint)bytes.Length;
            return new HAuthTicket { m_HAuthTicket = ++tickets };
        }
    }
}
