using System.Text;
using System.Text.RegularExpressions;
using Photon.Pun;

namespace CompetitiveRounds
{
    // Follows the game's state and keeps the local player's counters for the match being
    // played: Poll sees a match start (GameManager playing in an online room), which resets
    // the counters and opens them, and its end, which closes them. The match evidence opens and
    // is dispatched at the same edges; a room left mid-game freezes it instead.
    internal static class GameStateWatcher
    {
        internal static bool IsInMatch { get; private set; }
        internal static bool IsTracking { get; private set; }
        internal static string LocalSteamId => MatchTracker.LocalSteamId;
        internal static bool IsInOnlineRoom => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        // Another player's Steam id (the "u_id" property) in the current room, "" while none is
        // known; a "photon_" id is not a Steam id.
        internal static string OpponentSteamId
        {
            get
            {
                if (!PhotonNetwork.InRoom) return "";
                foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values)
                {
                    string id = p.IsLocal ? null : p.CustomProperties["u_id"]?.ToString();
                    if (!string.IsNullOrEmpty(id) && !id.StartsWith("photon_", System.StringComparison.Ordinal)) return id;
                }
                return "";
            }
        }

        internal static int LocalBulletsFiredThisMatch { get; private set; }
        internal static int LocalBulletsHitThisMatch { get; private set; }
        internal static int LocalHitsTakenThisMatch { get; private set; }
        internal static float LocalDamageTakenThisMatch { get; private set; }
        internal static int LocalBlocksActivatedThisMatch { get; private set; }
        internal static int LocalBlocksSuccessfulThisMatch { get; private set; }
        internal static int LocalUserBlocksSuccessfulThisMatch { get; private set; }
        internal static int LocalAbyssalActivationsThisMatch { get; private set; }

        // Instinct: set once the local picker's selection leaves the left-most card this match.
        internal static bool achLeftmostViolated;

        // Games started since the start; the card deal and the evidence keys count them.
        internal static int GamesStarted { get; private set; }
        private static string _gameRoom = "";
        private static int _gamesInRoom;
        private static int _t0;
        // The game's other seat, ranked flag and rounds as its room last showed them, so a game
        // left mid-way can still be dispatched once the room is gone.
        private static string _gameOther = "";
        private static bool _gameRanked;
        private static int _roundsSelf, _roundsOther;

        // The server time the game started, as this client saw it ("o"); no master's mark
        // reaches this client as a token.
        internal static int SeatEvidenceT0(out bool fromToken)
        {
            fromToken = false;
            return _t0;
        }

        internal static void Poll()
        {
            IsInMatch = GameManager.instance != null && GameManager.instance.isPlaying;
            bool counting = IsInMatch && IsInOnlineRoom;
            if (counting && !IsTracking) StartTracking();
            else if (!counting && IsTracking) StopTracking();
            if (IsTracking) { NotePoints(); NoteSeats(); }
        }

        private static void StartTracking()
        {
            LocalBulletsFiredThisMatch = LocalBulletsHitThisMatch = LocalHitsTakenThisMatch = 0;
            LocalBlocksActivatedThisMatch = LocalBlocksSuccessfulThisMatch = LocalUserBlocksSuccessfulThisMatch = 0;
            LocalDamageTakenThisMatch = 0f;
            LocalAbyssalActivationsThisMatch = 0;
            achLeftmostViolated = false;
            IsTracking = true;
            Plugin.Log.LogInfo("[MATCH] tracking started in room " + PhotonNetwork.CurrentRoom.Name);
            GamesStarted++;
            string room = PhotonNetwork.CurrentRoom.Name ?? "";
            _gamesInRoom = room == _gameRoom ? _gamesInRoom + 1 : 1;
            _gameRoom = room;
            _t0 = PhotonNetwork.ServerTimestamp;
            _gameOther = "";
            bool oneVOne = RoomActors.ActiveFighterCount() == 2, ranked = CompetitiveRoomDetect.IsCompetitiveRoom();
            try { SeatEvidence.BeginGame(oneVOne, ranked); } catch { }
            try { CombatEvidence.BeginGame(oneVOne); } catch { }
            try { IdentityClockEvidence.BeginGame(oneVOne, ranked); } catch { }
        }

        // The game's seats as its room shows them; the other seat keeps its id once it has left.
        private static void NoteSeats()
        {
            string other = OpponentSteamId;
            if (other.Length > 0) _gameOther = other;
            _gameRanked = CompetitiveRoomDetect.IsCompetitiveRoom();
            GM_ArmsRace gm = GM_ArmsRace.instance;
            Player me = DanceEmotes.LocalPlayer();
            _roundsSelf = _roundsOther = 0;
            if (gm != null && me != null)
            {
                _roundsSelf = me.TeamID == 0 ? gm.p1Rounds : gm.p2Rounds;
                _roundsOther = me.TeamID == 0 ? gm.p2Rounds : gm.p1Rounds;
            }
        }

        // The game's end, in its room or after it was left: each evidence record is dispatched
        // under the game's key, the room name and its game number there.
        private static void DispatchEvidence()
        {
            if (IsInOnlineRoom) NoteSeats();
            string seat = LocalSteamId, other = _gameOther, attach = _gameRoom + "_r" + (_gamesInRoom % 100);
            bool ranked = _gameRanked;
            int[] rounds = { _roundsSelf, _roundsOther };
            // A game a departure cut short folds its rounds as that rule says.
            try { if (SeatEvidence.NotedEnd != null) rounds = SeatEvidenceCore.CutScore(_roundsSelf, _roundsOther, SeatEvidence.NotedEnd == "other_left"); } catch { }
            try { SeatEvidence.Dispatch(seat, other, attach, rounds[0], rounds[1], ranked); } catch { }
            try { CombatEvidence.Dispatch(seat, other, attach, ranked); } catch { }
            try { CardDrawEvidence.Dispatch(seat, other, attach, ranked); } catch { }
            try { IdentityClockEvidence.Dispatch(seat, other, attach, ranked); } catch { }
        }

        private static void StopTracking()
        {
            IsTracking = false;
            Plugin.Log.LogInfo("[MATCH] tracking ended: fired=" + LocalBulletsFiredThisMatch + " hit=" + LocalBulletsHitThisMatch
                + " hits-taken=" + LocalHitsTakenThisMatch + " damage-taken=" + VanillaFixSupport.Float(LocalDamageTakenThisMatch)
                + " blocks=" + LocalBlocksActivatedThisMatch + " successful=" + LocalBlocksSuccessfulThisMatch + " user=" + LocalUserBlocksSuccessfulThisMatch);
            PerfGate.DumpAndReset();
            if (IsInOnlineRoom) TallySeries();
            if (IsInOnlineRoom) DispatchEvidence();
            else
            {
                // A game left mid-way is frozen, then dispatched once, late, with how it ended: the
                // other seat's leave when that came first, else a lost connection or this seat's leave.
                try { PointEvidence.ResetForRoomExit(); } catch { }
                try { SeatEvidence.NoteEnd(!PhotonNetwork.IsConnected && TransportExit.IsFault(PhotonNetwork.NetworkingClient.DisconnectedCause.ToString()) ? "lost" : "left"); } catch { }
                DispatchEvidence();
            }
        }

        // The counters move only while a match is tracked; callers read the counter back to
        // see whether their event was taken.
        internal static void OnLocalBulletFired(int count)
        {
            if (IsTracking && count > 0) LocalBulletsFiredThisMatch += count;
        }

        internal static void OnLocalBulletHit()
        {
            if (IsTracking) LocalBulletsHitThisMatch++;
        }

        internal static void OnLocalPlayerHit(float damage)
        {
            if (!IsTracking) return;
            LocalHitsTakenThisMatch++;
            LocalDamageTakenThisMatch += damage;
        }

        internal static void OnLocalBlockActivated()
        {
            if (IsTracking) LocalBlocksActivatedThisMatch++;
        }

        internal static void OnLocalBlockSuccessful(bool userChain)
        {
            if (!IsTracking) return;
            LocalBlocksSuccessfulThisMatch++;
            if (userChain) LocalUserBlocksSuccessfulThisMatch++;
        }

        // Deep End: the local fighter's abyssal eye opened.
        internal static void OnAbyssalActivatedLocal()
        {
            if (IsTracking) LocalAbyssalActivationsThisMatch++;
        }

        // A name as a player sees it: rich-text tags and control characters dropped, trimmed.
        internal static string CleanPlayerName(string name)
        {
            if (name == null) return "";
            var sb = new StringBuilder(name.Length);
            foreach (char c in Regex.Replace(name, "<[^<>]*>", ""))
                if (!char.IsControl(c)) sb.Append(c);
            return sb.ToString().Trim();
        }

        // The team hold's reads: the game's last points and the games each team won in this room
        // (a series plays in one room; team 0 is the solo seat of a one-versus-two series).
        internal static int LastP1Points { get; private set; }
        internal static int LastP2Points { get; private set; }
        internal static int OvtSoloWins => Wins(0);
        internal static int OvtDuoWins => Wins(1);
        internal static int CurrentSeriesGamesWon => LocalTeam() < 0 ? 0 : Wins(LocalTeam());
        internal static int CurrentSeriesGamesLost => LocalTeam() < 0 ? 0 : Wins(1 - LocalTeam());
        private static readonly int[] _teamWins = new int[2];
        private static string _tallyRoom = "";

        private static int LocalTeam()
        {
            int t = DcReporterElection.ParseTeamId(PhotonNetwork.LocalPlayer.CustomProperties[Player.VAR_TEAMID]);
            return t <= 1 ? t : -1;
        }

        private static int Wins(int team)
        {
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Name == _tallyRoom ? _teamWins[team] : 0;
        }

        private static void NotePoints()
        {
            GM_ArmsRace gm = GM_ArmsRace.instance;
            if (gm == null) return;
            LastP1Points = gm.p1Points;
            LastP2Points = gm.p2Points;
        }

        // A game that ended in its room goes to the team with more rounds.
        private static void TallySeries()
        {
            if (_tallyRoom != _gameRoom) { _teamWins[0] = _teamWins[1] = 0; _tallyRoom = _gameRoom; }
            GM_ArmsRace gm = GM_ArmsRace.instance;
            if (gm == null || gm.p1Rounds == gm.p2Rounds) return;
            _teamWins[gm.p1Rounds > gm.p2Rounds ? 0 : 1]++;
        }

        // source: 1 a death in play (the death classifier), 0 a seat's departure.
        internal static void RecordDeathObserved(bool local, int source)
        {
            if (!IsTracking) return;
            Plugin.Log.LogInfo("[MATCH] death observed local=" + local + " source=" + source);
        }

        // A held seat's return: the points the hold's snapshot restored.
        internal static void SeedFromHold(int r0, int r1, int p0, int p1, System.Collections.Generic.List<string> names)
        {
            LastP1Points = p0;
            LastP2Points = p1;
            Plugin.Log.LogInfo("[MATCH] seeded from the hold: rounds " + r0 + "-" + r1 + " points " + p0 + "-" + p1
                + " cards " + (names != null ? names.Count : 0));
        }

        // Set by the room joiner while it leaves a room to join the ranked one the queue gave.
        internal static bool LeavingForRanked;

        internal static void Initialize()
        {
            LeavingForRanked = false;
            Plugin.Log.LogInfo("[MATCH] game state watcher started");
        }

        // The watcher's own per-frame work besides Poll: the FFA readmission watch over a left
        // lobby room.
        internal static void TickFrame()
        {
            try { FfaReadmit.Tick(); } catch { }
        }

        // The room session's id, the tournament context and the spectate attestation edges feed
        // parts this build does not have: nothing reads them, so the room edges keep none.
        internal static void MintSessionUuid() { }

        internal static void ClearSessionUuid() { }

        internal static void SetTournamentContext(bool tournament, string id) { }

        internal static void ClearTournamentContext() { }

        internal static void ResetSpectateAttestEdges(bool joined) { }

        // A fighter left the room; a departure mid-game is noted in the match log.
        internal static void NotifyPlayerLeftRoom(Photon.Realtime.Player p)
        {
            if (!IsTracking || p == null) return;
            Plugin.Log.LogInfo("[MATCH] fighter left mid-game: actor " + p.ActorNumber + " '" + CleanPlayerName(p.NickName) + "'");
            try { SeatEvidence.NoteEnd("other_left"); } catch { }
        }

        // The self-check of how a peer's published game stats (cr_gstats) are read: fields 0 to
        // 3 and 6 are required non-negative numbers, field 11 is optional.
        internal static void DevGstatsSentinelTest()
        {
            var cases = new[] {
                new { Name = "six-fields", Raw = "1|2|3|4|5|6", Want = "null" },
                new { Name = "seven-fields", Raw = "1|2|3|4|0|0|60", Want = "60,0,1,2,3,4" },
                new { Name = "negative", Raw = "1|-2|3|4|0|0|60", Want = "null" },
                new { Name = "fps-garbled", Raw = "1|2|3|4|0|0|x", Want = "null" },
                new { Name = "field-eleven", Raw = "1|2|3|4|0|0|60|0|0|0|0|7", Want = "60,7,1,2,3,4" },
                new { Name = "field-eleven-garbled", Raw = "1|2|3|4|0|0|60|0|0|0|0|x", Want = "60,0,1,2,3,4" },
            };
            int checks = 0;
            string failed = "";
            foreach (var c in cases)
            {
                checks++;
                long[] got = SeatEvidence.ParsePub(c.Raw);
                string g = got == null ? "null" : string.Join(",", got);
                if (g != c.Want) failed += " " + c.Name + ":" + g;
            }
            string line = "[GSTATS-SENTINEL] " + (failed.Length == 0 ? "PASS" : "FAIL") + ": " + checks + " checks" + failed;
            if (failed.Length == 0) Plugin.Log.LogInfo(line); else Plugin.Log.LogWarning(line);
        }

        // The freeze-count epoch gate's self-check; this build publishes no payload to check.
        internal static void DevFreezeEpochSentinelTest()
        {
            bool pass;
            string line = PeerFreezeStats.RunSentinel(out pass);
            if (pass) Plugin.Log.LogInfo(line); else Plugin.Log.LogWarning(line);
        }
    }
}
