using Photon.Pun;

namespace CompetitiveRounds
{
    // A late entry into a running FFA game: the admission the server granted (for a readmitted
    // seat, kind 'r' with the verifier of the seat's token) goes into the room's epoch record and
    // the grants; the entry completes once the local fighter is in the game, and the readmission
    // then reports it entered.
    internal static class FfaLateEntry
    {
        // The room's epoch record as this client knows it.
        internal static FfaLateRules.EpochRecord Record = new FfaLateRules.EpochRecord();

        private static string _lobby, _room, _verifier, _doneLobby;
        private static int _game, _slot = -1, _doneGame;
        private static bool _pending;

        internal static bool EntryPending => _pending;

        // The readmitted seat's slot and token verifier, taken from the claim before the admission
        // arrives.
        internal static void PrepareReadmitEntry()
        {
            var s = FfaReadmit.State;
            _slot = s.Slot;
            _verifier = string.IsNullOrEmpty(s.Token) ? null : FfaReadmitEntryRules.Sha256Hex(s.Token);
        }

        internal static void OnAdmittedLate(FfaAssembly.Answer a)
        {
            if (a == null || a.Game <= 0) return;
            int actor = 0;
            try { actor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
            // A new room starts a new record.
            if (a.Room != _room) Record = new FfaLateRules.EpochRecord();
            _lobby = a.Lobby;
            _room = a.Room;
            _game = a.Game;
            _pending = true;
            bool readmit = a.Route == "readmit";
            Record.Entries.Add(new FfaLateRules.EpochEntry(_slot, actor, readmit ? 'r' : 'l', a.Game, 2, readmit ? _verifier : null));
            FfaAssembly.Granted.RemoveAll(g => g.Actor == actor);
            FfaAssembly.Granted.Add(new FfaLateRules.GrantEntry { Slot = _slot, Actor = actor, Kind = readmit ? 'r' : 'l' });
            Plugin.Log.LogInfo("[FFA-LATE] admitted late lobby=" + JoinTimeline.Id8(_lobby) + " slot=" + _slot
                + " actor=" + actor + " game=" + a.Game + " route=" + a.Route);
        }

        // The entry completes when the local fighter is in the admitted room's game.
        internal static void Tick()
        {
            if (!_pending) return;
            if (FfaAssembly.CurrentRoomName() != _room) return;
            if (DanceEmotes.LocalPlayer() == null) return;
            _pending = false;
            _doneLobby = _lobby;
            _doneGame = _game;
            Plugin.Log.LogInfo("[FFA-LATE] entered lobby=" + JoinTimeline.Id8(_lobby) + " slot=" + _slot + " game=" + _game);
            FfaReadmit.PostEntered(_game);
        }

        internal static bool ReadmitEntryCompleted(string lobby, int game)
        {
            return game > 0 && !string.IsNullOrEmpty(lobby) && lobby == _doneLobby && game == _doneGame;
        }

        // A master still entering late does not act for the room yet.
        internal static bool MasterMaySend()
        {
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !_pending;
        }

        internal static void OnMasterSwitched(Photon.Realtime.Player newMaster)
        {
            if (_pending)
                Plugin.Log.LogInfo("[FFA-LATE] master switched to actor " + (newMaster != null ? newMaster.ActorNumber : 0) + " during a late entry");
        }

        // While the local late entry is underway master stays where it landed: the entrant is not
        // a spectator to hand it on.
        internal static bool FenceMaster() { return _pending; }
    }
}
