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

        // The fighter identity fence: each actor's replicated Steam id as the room showed it,
        // cached until a presence or identity change invalidates it.
        private static Dictionary<int, string> _identities;
        private static string _identitiesRoom;

        internal static void InvalidateFighterCache()
        {
            _identities = null;
        }

        // A join the room callbacks skip (the broadcast fence) still finds no other room's ids.
        private static Dictionary<int, string> Identities()
        {
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null;
            if (_identities != null && room == _identitiesRoom) return _identities;
            var ids = new Dictionary<int, string>();
            if (room != null)
                foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values)
                    if (p != null) ids[p.ActorNumber] = SteamIdOf(p);
            _identitiesRoom = room;
            return _identities = ids;
        }

        // Replication is complete when every actor in the room shows a Steam id or a spectator
        // flag: only then does a missing fighter identity mean the actor is no fighter.
        internal static bool ReplicatedIdentityGuaranteed()
        {
            if (!PhotonNetwork.InRoom) return false;
            foreach (KeyValuePair<int, string> kv in Identities())
                if (kv.Value == null && !IsSpectator(PhotonNetwork.CurrentRoom.GetPlayer(kv.Key))) return false;
            return true;
        }

        // An actor carrying a Steam id that an actor with a lower number in the room already
        // carries: the first holder keeps the id, as the census counts it.
        internal static bool IsImpostorReplicated(Photon.Realtime.Player p)
        {
            string sid = SteamIdOf(p);
            if (sid == null) return false;
            foreach (KeyValuePair<int, string> kv in Identities())
                if (kv.Key < p.ActorNumber && kv.Value == sid) return true;
            return false;
        }

        // No fighter: a spectator, no fighter identity where replication is complete, or an
        // impostor, rejected or unauthorized entrant.
        internal static bool IsNoFighter(Photon.Realtime.Player p)
        {
            return
                IsSpectator(p) ||
                (ReplicatedIdentityGuaranteed() && !HasReplicatedFighterIdentity(p)) ||
                IsImpostorReplicated(p) ||
                IsRejected(p) ||
                IsUnauthorized(p);
        }

        internal static bool HasReplicatedFighterIdentity(Photon.Realtime.Player p)
        {
            return p != null && !IsSpectator(p) && SteamIdOf(p) != null && !IsImpostorReplicated(p);
        }

        // An identity prop moved: the fence is read again, and a latched actor the frozen roster
        // now admits is released.
        internal static void NoteRosterIdentityChange()
        {
            InvalidateFighterCache();
            ReleaseCoveredLatches();
        }

        // The master asks the unauthorized entrant's client to leave; the close is cooperative,
        // as only the entrant's own client carries it out.
        internal static void CooperativeClose(Photon.Realtime.Player p)
        {
            if (p == null || p.IsLocal || !PhotonNetwork.IsMasterClient) return;
            bool sent = PhotonNetwork.CloseConnection(p);
            Plugin.Log.LogInfo("[SPECTATE] close " + (sent ? "sent to" : "refused for") + " actor " + p.ActorNumber);
        }

        // A seat the queue placed in a held team room fences it with the roster the queue pinned,
        // from the join on: whoever else enters is unauthorized, and the master closes on it.
        internal static void OnJoinedNewRoom()
        {
            InvalidateFighterCache();
            List<string> roster = TeamHoldRules.LockRoster(TeamHoldWriter.CurrentRoom(), null);
            if (roster != null && roster.Count >= 2) FreezeFighterRoster(roster);
        }

        // The room is left: its roster, latches and identities go with it.
        internal static void Reset()
        {
            _roster.Clear(); _assembly.Clear(); _latched.Clear();
            _stateRoom = null;
            InvalidateFighterCache();
        }
    }
}
