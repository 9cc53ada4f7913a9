using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;

namespace CompetitiveRounds
{
    /// <summary>
    /// The pick path of a flagged team-hold room. The master builds
    /// and publishes one offer record per phase (cr_toff), every
    /// client adopts it, a skipped deal is granted through the tap
    /// key (cr_tap), and non-master clients audit the adopted record.
    /// </summary>
    internal static class TeamHoldPick
    {
        /// <summary>
        /// The game and round/point tuple that the grant set below belongs to; when it changes, the
        /// grant set is emptied.
        /// </summary>
        static string _phaseKey;
        /// <summary>
        /// Grant keys in the form "slot:deal". Ordinal comparison, because the keys are built with
        /// invariant digits.
        /// </summary>
        static readonly HashSet<string> _granted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The "game:picker" whose pick was already ended locally. It is cleared whenever no pick
        /// is running, so each pick ends at most once.
        /// </summary>
        static string _donePickingFor;
        /// <summary>
        /// The "game:phase" whose record this master already built. A repeat call in the same phase
        /// returns early.
        /// </summary>
        static string _offBuiltFor;
        /// <summary>
        /// The game that the spend window was last armed for.
        /// </summary>
        static string _spendG;
        static readonly FfaReadmitRules.SpendState _spend = new FfaReadmitRules.SpendState();
        /// <summary>
        /// A copy of the spend ledger taken just before a non-master client adopts a record, so
        /// that the audit can rebuild from the same starting state.
        /// </summary>
        static List<string> _preLedger = new List<string>();
        /// <summary>
        /// Deal count per slot at the moment the record was adopted. A deal counts as the phase's
        /// first only while the seat's deal count still equals this value.
        /// </summary>
        static readonly Dictionary<int, int> _baseK = new Dictionary<int, int>();

        /// <summary>
        /// The record audit: the verdict for (game, slot), null when
        /// unavailable. Assigned in the static constructor; tests may
        /// assign their own stub.
        /// </summary>
        internal static Func<string, int, bool?> Audit;

        static bool Flagged()
        {
            return TeamHoldRules.Flagged(TeamHoldWriter.CurrentRoom());
        }

        static string Th()
        {
            return TeamHoldWriter.RoomProp("cr_th");
        }

        /// <summary>
        /// Installs the record-driven entry hook and the default audit the first time this class is
        /// touched.
        /// </summary>
        static TeamHoldPick()
        {
            TeamHoldRules.RecordEntry0 = RecordEntry0Now;
            Audit = AuditNow;
        }

        static string Off()
        {
            return TeamHoldWriter.RoomProp("cr_toff");
        }

        /// <summary>
        /// Returns -1 when there is no arms-race instance, so phase lookups made outside a game
        /// find no record.
        /// </summary>
        static int PhaseNow()
        {
            GM_ArmsRace arms = GM_ArmsRace.instance;
            return arms != null ? TeamHoldRules.PhaseOf(arms.p1Rounds, arms.p2Rounds) : -1;
        }

        static int DealsOf(int slot)
        {
            SeatDeckLog.Seat seat;
            return SeatDeckLog.TryGetSeat(slot, out seat) ? seat.Deals : 0;
        }

        /// <summary>
        /// The recorded deck of `slot`; an empty list when the seat
        /// has no record.
        /// </summary>
        static IList<string> DeckOf(int slot)
        {
            SeatDeckLog.Seat seat;
            return SeatDeckLog.TryGetSeat(slot, out seat) ? seat.Names : new List<string>();
        }

        /// <summary>
        /// False for a slot the current record does not cover, because such a slot has no base.
        /// </summary>
        static bool FirstDealOfPhase(int slot, int k)
        {
            int baseDeals;
            return _baseK.TryGetValue(slot, out baseDeals) && baseDeals == k;
        }

        /// <summary>
        /// The record-driven first entry for a seat's deal, installed
        /// at load. null unless `k` is the seat's first deal of the
        /// phase.
        /// </summary>
        static string RecordEntry0Now(string g, int slot, int k)
        {
            return FirstDealOfPhase(slot, k)
                ? TeamHoldRules.Entry0Of(Off(), g, PhaseNow(), slot)
                : null;
        }

        /// <summary>
        /// The offer list the record holds for `slot` on its first
        /// deal of the phase, or null. ruleS tells whether the record
        /// uses rule 's'; valid only when non-null is returned.
        /// </summary>
        internal static List<string> ScreenFor(int slot, out bool ruleS)
        {
            ruleS = false;
            if (!Flagged())
            {
                return null;
            }
            string g;
            if (!TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out g))
            {
                return null;
            }
            if (!FirstDealOfPhase(slot, DealsOf(slot)))
            {
                return null;
            }
            FfaReadmitRules.FfaOfferRecord rec =
                TeamHoldRules.OffFor(Off(), g, PhaseNow());
            if (rec == null)
            {
                return null;
            }
            ruleS = rec.Rule == 's';
            return rec.ListOf(slot);
        }

        /// <summary>
        /// Rebuilds the whole base table from the adopted record, so slots from an earlier phase's
        /// record drop out.
        /// </summary>
        static void NoteBase(FfaReadmitRules.FfaOfferRecord rec)
        {
            _baseK.Clear();
            foreach (KeyValuePair<int, FfaReadmitRules.OfferEntry> kv in rec.Entries)
            {
                _baseK[kv.Key] = DealsOf(kv.Key);
            }
        }

        /// <summary>
        /// (re)arm the spend window for a new game.
        /// </summary>
        static void ResetSpendFor(string g)
        {
            // Re-arming the same game would wipe that game's ledger, so it happens only when the
            // game id changes.
            if (_spendG == g)
            {
                return;
            }
            _spendG = g;
            _spend.Reset();
        }

        /// <summary>
        /// The master's offer record for the current phase, built once
        /// per game and phase from the roster, the seat deal records
        /// and the room's flag pin, then adopted locally and published
        /// as cr_toff.
        /// </summary>
        internal static void MasterRecord(int pickerId)
        {
            if (!PhotonNetwork.IsMasterClient || !Flagged())
            {
                return;
            }
            GM_ArmsRace arms = GM_ArmsRace.instance;
            string g;
            if (arms == null || !TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out g))
            {
                return;
            }
            int phase = PhaseNow();
            // Example: game "g7" in phase 2 gives "g7:2". The key is marked before the build, so a
            // failed or empty build is not retried in the same phase.
            string passKey = g + ":" + phase.ToString(CultureInfo.InvariantCulture);
            if (_offBuiltFor == passKey)
            {
                return;
            }
            _offBuiltFor = passKey;
            ResetSpendFor(g);
            TeamHoldRules.Pin pin = TeamHoldRules.PinFor(TeamHoldWriter.CurrentRoom());
            string mode = pin != null ? pin.Mode : null;
            // A game is pristine only before any round or point has been scored.
            bool pristine = arms.p1Rounds == 0 && arms.p2Rounds == 0
                && arms.p1Points == 0 && arms.p2Points == 0;
            bool ovt = TeamHoldWriter.RoomProp("cr_ovt_xp") == "True";
            // Fallbacks: every player currently in the roster.
            List<int> fallbacks = new List<int>();
            PlayerManager pm = PlayerManager.instance;
            if (pm != null && pm.players != null)
            {
                foreach (Player p in pm.players)
                {
                    if (p != null)
                    {
                        fallbacks.Add(p.PlayerID);
                    }
                }
            }
            // A live recorder from the hold key is a manifest member.
            List<int> activeRecorders = new List<int>();
            TeamHoldRules.HoldKey recKey;
            if (TeamHoldRules.TryParseHold(Th(), out recKey)
                && TeamHoldRules.IsLive(recKey.State))
            {
                activeRecorders.Add(recKey.Slot);
            }
            List<int> manifest = new List<int>();
            foreach (KeyValuePair<int, int> row
                in TeamHoldRules.PickerSet(mode, pristine,
                    TeamHoldRules.SlotToTeam(mode, pickerId),
                    fallbacks, activeRecorders, ovt))
            {
                manifest.Add(row.Key);
            }
            CardChoice cc = CardChoice.instance;
            // With same-cards active, the pool and sequence state come from the shared sequence.
            // Otherwise the pool is rolled from the full card list and no sequence state is
            // passed.
            bool same = RoomRules.SameCards && FfaCardSequence.ActiveThisGame;
            FfaReadmitRules.FfaOfferRecord off = TeamHoldRules.MasterOff(Off(), g, phase, () =>
            {
                FfaReadmitRules.OfferPool basePool = same
                    ? FfaCardSequence.OfferPoolNow()
                    : RollPool(cc);
                Func<string> compose = null;
                if (cc != null)
                {
                    compose = () =>
                    {
                        UnityEngine.GameObject go = cc.GetRandomCard();
                        return go != null ? go.name : null;
                    };
                }
                // A seat's next deal number is its recorded deal count plus one.
                return TeamHoldRules.BuildOff(g, phase, manifest, same,
                    s => DealsOf(s) + 1, DeckOf,
                    basePool, same ? FfaCardSequence.SeqStateNow() : null,
                    5, compose, _spend);
            });
            string v = TeamHoldRules.EncodeOff(off);
            if (v == null)
            {
                Plugin.Log.LogInfo("[HOLD] no record for phase " + passKey);
                return;
            }
            // The master adopts and notes its base before publishing, so its own pick does not
            // wait on the property echo.
            TeamHoldRules.AdoptOff(off, _spend, null);
            NoteBase(off);
            // Writes only when the room value differs, which avoids a redundant property change
            // and a second OnRecord on every client.
            if (Off() != v)
            {
                ExitGames.Client.Photon.Hashtable toff =
                    new ExitGames.Client.Photon.Hashtable();
                toff.Add("cr_toff", v);
                TeamHoldWriter.CasRoomProps(toff, null, null);
            }
            Plugin.Log.LogInfo("[HOLD] record phase " + passKey + " rule " + off.Rule + " slots "
                + off.Entries.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns null without a CardChoice or card list. Each non-null card contributes its facts
        /// with count 1.
        /// </summary>
        static FfaReadmitRules.OfferPool RollPool(CardChoice cc)
        {
            if (cc == null || cc.cards == null)
            {
                return null;
            }
            FfaReadmitRules.OfferPool pool = new FfaReadmitRules.OfferPool();
            foreach (CardInfo card in cc.cards)
            {
                if (card != null && card.gameObject != null)
                {
                    pool.Add(FfaCardSequence.FactsOf(card, 1));
                }
            }
            return pool;
        }

        /// <summary>
        /// A published offer record arrives. Every peer re-arms its
        /// spend window; a non-master client then adopts the record
        /// and audits each of its slots.
        /// </summary>
        static void OnRecord(string v)
        {
            string g;
            if (!TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out g))
            {
                return;
            }
            // A record for another game or phase gives null and is ignored before any state
            // changes.
            FfaReadmitRules.FfaOfferRecord off = TeamHoldRules.OffFor(v, g, PhaseNow());
            if (off == null)
            {
                return;
            }
            ResetSpendFor(g);
            // Every peer, the master included, re-arms its spend window. The master returns here
            // because it already adopted the record it built.
            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // The ledger before adoption feeds the audit's rebuild.
            _preLedger = new List<string>(_spend.Ledger);
            TeamHoldRules.AdoptOff(off, _spend, null);
            NoteBase(off);
            foreach (KeyValuePair<int, FfaReadmitRules.OfferEntry> e in off.Entries)
            {
                RunAudit(g, e.Key);
            }
        }

        /// <summary>
        /// The record audit for rule 's' records: rebuilds the record
        /// from the pre-adoption ledger and compares it with the
        /// published one. null when no verdict is available.
        /// </summary>
        static bool? AuditNow(string g, int slot)
        {
            FfaReadmitRules.FfaOfferRecord off = TeamHoldRules.OffFor(Off(), g, PhaseNow());
            // Only rule 's' records are rebuilt, and only while the card sequence is active this
            // game; anything else gives no verdict.
            if (off == null || off.Rule != 's' || !FfaCardSequence.ActiveThisGame)
            {
                return null;
            }
            FfaReadmitRules.SpendState was = new FfaReadmitRules.SpendState();
            was.Ledger.AddRange(_preLedger);
            Dictionary<int, int> ks = new Dictionary<int, int>();
            foreach (KeyValuePair<int, FfaReadmitRules.OfferEntry> e in off.Entries)
            {
                ks[e.Key] = e.Value.K;
            }
            // The rebuild takes each slot's deal number from the published record rather than from
            // local seat data, so only the offers themselves are compared.
            FfaReadmitRules.FfaOfferRecord built = FfaReadmitRules.BuildRuleS(
                off.Epoch, off.Game, 0,
                new List<int>(ks.Keys), s => ks[s],
                DeckOf,
                FfaCardSequence.OfferPoolNow(), FfaCardSequence.SeqStateNow(),
                was);
            foreach (KeyValuePair<int, bool> v in FfaReadmitRules.Audit(off, built))
            {
                if (v.Key == slot)
                {
                    return v.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the deal for `pickerId` is skipped: false outside a
        /// flagged room, else decided by the hold key and whether the
        /// picker is present in the PlayerManager.
        /// </summary>
        internal static bool SkipDeal(int pickerId)
        {
            if (!Flagged())
            {
                return false;
            }
            // Any exception while looking up the player leaves `present` false.
            bool present = false;
            try
            {
                // null-guarded: tests drive this without a
                // PlayerManager and must get false, never a throw.
                present = PlayerManager.instance != null
                    && PlayerManager.instance.GetPlayerWithID(pickerId) != null;
            }
            catch
            {
            }
            return TeamHoldRules.SkipDeal(pickerId, Th(), present);
        }

        internal static void OnSkipped(int slot)
        {
            Plugin.Log.LogInfo("[HOLD] deal skipped slot=" + slot.ToString(CultureInfo.InvariantCulture));
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            GM_ArmsRace arms = GM_ArmsRace.instance;
            string g;
            if (arms == null || !TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out g))
            {
                return;
            }
            TeamHoldRules.Pin pin = TeamHoldRules.PinFor(TeamHoldWriter.CurrentRoom());
            string mode = pin != null ? pin.Mode : null;
            bool pristine = arms.p1Rounds == 0 && arms.p2Rounds == 0
                && arms.p1Points == 0 && arms.p2Points == 0;
            // OVERTIME is read from cr_ovt_xp only.
            bool ovt = TeamHoldWriter.RoomProp("cr_ovt_xp") == "True";
            // Defaults to one grant when the picker set has no row for this slot.
            int grants = 1;
            foreach (KeyValuePair<int, int> row
                in TeamHoldRules.PickerSet(mode, pristine,
                    TeamHoldRules.SlotToTeam(mode, slot), null, new[] { slot }, ovt))
            {
                if (row.Key == slot)
                {
                    grants = row.Value;
                }
            }
            // Any change to the game, rounds or points resets the grant set. Example:
            // "g7:1:0:2:1".
            string phaseKey = g + ":" + arms.p1Rounds.ToString() + ":"
                + arms.p2Rounds.ToString() + ":" + arms.p1Points.ToString() + ":"
                + arms.p2Points.ToString();
            if (phaseKey != _phaseKey)
            {
                _phaseKey = phaseKey;
                _granted.Clear();
            }
            // Grants are keyed by slot and deal number, so a
            // recompute of the same deal never grants again.
            SeatDeckLog.Seat seat;
            int dealN = SeatDeckLog.TryGetSeat(slot, out seat) ? seat.Deals : 0;
            // Grants cover consecutive deal numbers starting at the seat's current count. Example:
            // 3 deals and 2 grants give keys "s:3" and "s:4".
            for (int i = 0; i < grants; i++)
            {
                int n = dealN + i;
                string key = slot.ToString(CultureInfo.InvariantCulture) + ":"
                    + n.ToString(CultureInfo.InvariantCulture);
                if (!_granted.Add(key))
                {
                    continue;
                }
                // Only a non-empty entry is published.
                string good = TeamHoldRules.Entry0(g, slot, n);
                if (!string.IsNullOrEmpty(good))
                {
                    ExitGames.Client.Photon.Hashtable ht =
                        new ExitGames.Client.Photon.Hashtable();
                    ht.Add("cr_tap", TeamHoldRules.TapFormat(g, slot, n, good));
                    TeamHoldWriter.CasRoomProps(ht, null, null);
                }
            }
        }

        /// <summary>
        /// Every client: a room-property change. A new cr_toff is
        /// handed to OnRecord; a parsed cr_tap is applied as a grant.
        /// </summary>
        internal static void OnRoomProps(ExitGames.Client.Photon.Hashtable changed)
        {
            try
            {
                if (changed == null || !Flagged())
                {
                    return;
                }
                if (changed.ContainsKey("cr_toff"))
                {
                    // Record handling is guarded on its own, so a failure there does not stop a
                    // tap in the same change from being applied.
                    try
                    {
                        OnRecord(changed["cr_toff"] as string);
                    }
                    catch
                    {
                    }
                }
                if (!changed.ContainsKey("cr_tap"))
                {
                    return;
                }
                string g, name;
                int s, d;
                if (!TeamHoldRules.TryParseTap(changed["cr_tap"] as string,
                    out g, out s, out d, out name))
                {
                    return;
                }
                string curG;
                // If the game has not started, curG is still passed in; ApplyGrant compares it
                // against the tap's game.
                TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out curG);
                TeamHoldRules.ApplyGrant(g, curG, s, d, name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-frame tick: while a pick runs for a seat whose picker
        /// is absent, end that pick locally once and hand the slot to
        /// OnSkipped.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                CardChoice cc = CardChoice.instance;
                // Clearing here lets the next pick for the same slot end locally again.
                if (cc == null || !cc.IsPicking)
                {
                    _donePickingFor = null;
                    return;
                }
                if (TeamHold.Cut == null || !Flagged())
                {
                    return;
                }
                if (!TeamHoldRules.DonePickingLocally(cc.IsPicking, cc.pickrID, Th()))
                {
                    return;
                }
                string key = TeamHold.Cut.G + ":" + cc.pickrID.ToString(CultureInfo.InvariantCulture);
                if (_donePickingFor == key)
                {
                    return;
                }
                _donePickingFor = key;
                Plugin.Log.LogInfo("[HOLD] pick ended locally for absent slot="
                    + cc.pickrID.ToString(CultureInfo.InvariantCulture));
                // The slot is saved before RPCA_DonePicking, which may change the picker field.
                int slot = cc.pickrID;
                cc.RPCA_DonePicking();
                OnSkipped(slot);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holds `inner` until this seat's current deal has a record
        /// entry, or until the record-late rule gives up waiting.
        /// </summary>
        internal static IEnumerator WaitRecord(IEnumerator inner, int slot)
        {
            // Unscaled time, so a paused or slowed game timescale does not stretch the late-record
            // wait.
            double start = UnityEngine.Time.unscaledTime;
            string g;
            TeamHoldRules.GidStarted(TeamHoldWriter.RoomProp("cr_tgid"), out g);
            // The deal number is fixed at entry. Later deal changes do not move the target.
            int k = DealsOf(slot);
            while (true)
            {
                bool hasRecord = TeamHoldRules.Entry0(g, slot, k) != null;
                if (hasRecord || TeamHoldRules.RecordLateFor(slot, start,
                    UnityEngine.Time.unscaledTime, hasRecord))
                {
                    break;
                }
                yield return null;
            }
            yield return inner;
        }

        /// <summary>
        /// Runs the record audit for (game, slot) on a non-master
        /// client; a verdict is logged, an unavailable audit (null)
        /// writes nothing.
        /// </summary>
        internal static void RunAudit(string g, int slot)
        {
            // Copied once, so a stub assigned concurrently cannot switch halfway through.
            Func<string, int, bool?> audit = Audit;
            if (audit == null || PhotonNetwork.IsMasterClient)
            {
                return;
            }
            bool? v = null;
            try
            {
                // A throwing audit counts as no verdict.
                v = audit(g, slot);
            }
            catch
            {
            }
            if (v != null)
            {
                TeamHoldRules.AuditLine(slot, v.Value);
            }
        }

        /// <summary>
        /// Leaving a room clears every per-room state so a later room
        /// cannot reuse a stale grant.
        /// </summary>
        internal static void OnRoomLeft()
        {
            _phaseKey = null;
            _granted.Clear();
            _donePickingFor = null;
            _offBuiltFor = null;
            _spendG = null;
            _spend.Reset();
            // A new list replaces the old one, so any earlier snapshot is never reused across
            // rooms.
            _preLedger = new List<string>();
            _baseK.Clear();
        }

        /// <summary>
        /// A coroutine that ends at once, usable as a no-op in place of a pick routine.
        /// </summary>
        internal static IEnumerator Empty()
        {
            yield break;
        }
    }
}
