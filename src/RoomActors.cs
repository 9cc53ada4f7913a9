using System.Collections.Generic;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Who is in the room as a fighter: every actor but the spectators, by actor number.
    internal static class RoomActors
    {
        internal const string SpectatorProp = "cr_spec";

        internal static bool IsSpectator(Photon.Realtime.Player p)
        {
            return p != null && p.CustomProperties[SpectatorProp] is bool spec && spec;
        }

        internal static bool LocalIsSpectator => PhotonNetwork.InRoom && IsSpectator(PhotonNetwork.LocalPlayer);

        internal static Photon.Realtime.Player[] ActiveFighters()
        {
            var fighters = new List<Photon.Realtime.Player>();
            if (!PhotonNetwork.InRoom) return fighters.ToArray();
            foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values)
                if (!IsSpectator(p)) fighters.Add(p);
            fighters.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            return fighters.ToArray();
        }

        internal static int ActiveFighterCount()
        {
            return ActiveFighters().Length;
        }

        internal static Photon.Realtime.Player[] OtherActiveFighters()
        {
            return System.Array.FindAll(ActiveFighters(), p => !p.IsLocal);
        }

        // The team hold's frozen fighter roster (Steam ids), the fighters present when it froze
        // and the latched (rejected) actors, kept for the room they were taken in:
        // RosterCensusRules decides who the roster admits and which latches it covers.
        private static readonly HashSet<string> _roster = new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly HashSet<int> _assembly = new HashSet<int>();
        private static readonly HashSet<int> _latched = new HashSet<int>();
        private static string _stateRoom;

        // Drops what another room left behind.
        private static bool InStateRoom()
        {
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null;
            if (room == _stateRoom) return room != null;
            _roster.Clear(); _assembly.Clear(); _latched.Clear();
            _stateRoom = room;
            return false;
        }

        // The spectator flag as the player's own replicated props carry it.
        internal static bool IsSpectatorReplicated(Photon.Realtime.Player p)
        {
            return IsSpectator(p);
        }

        // The Steam id the player's u_id prop carries (a positive number), else null.
        internal static string SteamIdOf(Photon.Realtime.Player p)
        {
            object v;
            if (p == null || p.CustomProperties == null || !p.CustomProperties.TryGetValue("u_id", out v) || v == null) return null;
            long sid;
            string s = v.ToString();
            return long.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sid) && sid > 0 ? s : null;
        }

        internal static bool RosterFrozen => InStateRoom() && _roster.Count > 0;

        // Freezes the roster once for this room and captures the fighters present then.
        internal static void FreezeFighterRoster(List<string> roster)
        {
            if (RosterFrozen || roster == null) return;
            foreach (string u in roster) if (!string.IsNullOrEmpty(u)) _roster.Add(u);
            if (RosterCensusRules.ShouldCaptureAssembly(_assembly.Count > 0))
                foreach (Photon.Realtime.Player f in ActiveFighters()) _assembly.Add(f.ActorNumber);
        }

        private static List<RosterCensusRules.Actor> Census(IEnumerable<Photon.Realtime.Player> players)
        {
            var raw = new List<RosterCensusRules.Actor>();
            foreach (Photon.Realtime.Player p in players)
                if (p != null) raw.Add(new RosterCensusRules.Actor(p.ActorNumber, SteamIdOf(p), IsSpectator(p), false));
            return raw;
        }

        // A readable fighter the frozen roster's census does not admit; nobody before a freeze.
        internal static bool IsUnauthorized(Photon.Realtime.Player p)
        {
            if (p == null || IsSpectator(p) || SteamIdOf(p) == null || !RosterFrozen) return false;
            return RosterCensusRules.UnionCensus(Census(new[] { p }), _roster, _assembly, true).Count == 0;
        }

        internal static void RecordRejected(Photon.Realtime.Player p)
        {
            InStateRoom();
            if (p != null && PhotonNetwork.InRoom) _latched.Add(p.ActorNumber);
        }

        internal static bool IsRejected(Photon.Realtime.Player p)
        {
            return p != null && InStateRoom() && _latched.Contains(p.ActorNumber);
        }

        // Releases the latched actors the frozen roster now covers.
        internal static void ReleaseCoveredLatches()
        {
            if (!InStateRoom()) return;
            foreach (int a in RosterCensusRules.LatchesToRelease(Census(PhotonNetwork.CurrentRoom.Players.Values), _latched, _roster))
                _latched.Remove(a);
        }
    }
}
