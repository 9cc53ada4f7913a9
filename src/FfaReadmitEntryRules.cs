using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CompetitiveRounds
{
    // FFA readmission: pure decision rules for the grant kind, late-join
    // request gating, verifier tokens, the RDM offer/claim/bind client, the
    // tailed state codec and digest, the keep predicate and departure credit.
    internal static class FfaReadmitEntryRules
    {
        internal const string RdtProp = "cr_rdt";
        internal const float PresencePeriodS = 5f;
        // RDM client: the advertised capability token.
        internal const string RdmCapsToken = "ffa_rdm1";

        static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        static bool TryInt(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }

        // ---------------- wire conveniences -------------------------------------

        // An epoch-gossip entry as keyed by (slot, actor): a schema-2 entry
        // carries its kind/game/verifier; any other only maps slot→actor.
        internal static FfaLateRules.EpochEntry EpochEntryOf(int slot, int actor, string kind, int game, int v, string verifier)
        {
            if (v != 2)
                return new FfaLateRules.EpochEntry(slot, actor);
            // A schema-2 entry with no kind defaults to 'l', and a negative game is normalised to
            // -1.
            char k = string.IsNullOrEmpty(kind) ? 'l' : kind[0];
            return new FfaLateRules.EpochEntry(slot, actor, k, game < 0 ? -1 : game, 2,
                string.IsNullOrEmpty(verifier) ? null : verifier);
        }

        static bool NamesKindR(IList<FfaLateRules.EpochEntry> entries, int slot, int actor)
        {
            if (entries == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Only schema-2 entries carry a trustworthy kind, so entries of any other schema
                // never count as kind 'r'.
                if (e.Slot == slot && e.Actor == actor && e.Kind == 'r' && e.V == 2) return true;
            }
            return false;
        }

        // 'r' when the server says so, when an epoch entry (answer or held
        // record) names this actor as kind 'r' on the slot, or when a readmit
        // lobby grants 's' on a slot held by another actor; otherwise 's'/'l'
        // as given. 0 when undecidable or not ours.
        internal static char GrantKind(string serverKind, int slot, int actor, IList<FfaLateRules.EpochEntry> answerEpoch,
            FfaLateRules.EpochRecord held, bool readmitLobby, bool slotHeldByOtherActor)
        {
            if (actor <= 0) return '\0';
            // Any single source of kind 'r' wins over a server kind of 's' or 'l'.
            if (serverKind == "r" || NamesKindR(answerEpoch, slot, actor) ||
                (held != null && NamesKindR(held.Entries, slot, actor)) ||
                (readmitLobby && serverKind == "s" && slotHeldByOtherActor))
                return 'r';
            if (serverKind == "s" || serverKind == "l") return serverKind[0];
            return '\0';
        }

        // The rdt channel value: round:token.
        internal static string RdtValue(int n, string token) { return I(n) + ":" + token; }
        internal static bool ParseRdt(string v, out int n, out string token)
        {
            n = 0;
            token = null;
            if (string.IsNullOrEmpty(v)) return false;
            int c = v.IndexOf(':');
            // The colon must not be first or last, so both the round and the token are non-empty;
            // "3:" and ":abc" are rejected.
            if (c <= 0 || c == v.Length - 1) return false;
            if (!TryInt(v.Substring(0, c), out n) || n < 1) return false;
            // The token is everything after the first colon, so it may itself contain colons.
            token = v.Substring(c + 1);
            return true;
        }

        // sha256 lower-hex of the ASCII bytes (null reads as empty).
        internal static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                // Non-ASCII characters in the token are encoded as '?' by the ASCII encoder, so
                // distinct tokens that differ only there hash alike.
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(s ?? ""));
                var sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // A kind:"r" answer may be acted on only if its token hashes to the
        // verifier of the room's kind:"r" epoch entry for the granted slot.
        internal static bool TokenMatches(string rdt, FfaLateRules.EpochEntry kindR)
        {
            if (kindR.Kind != 'r' || string.IsNullOrEmpty(kindR.Verifier)) return false;
            int n; string tok;
            if (!ParseRdt(rdt, out n, out tok)) return false;
            // The verifier is lowered before comparing because Sha256Hex always yields lower-hex,
            // so upper-case verifiers still match.
            return string.Equals(Sha256Hex(tok), kindR.Verifier.ToLowerInvariant(), StringComparison.Ordinal);
        }

        // ---------------- late-join request gating (survivor) -------------------
        internal enum LateReq { Ignore, Accept, RefuseToken }

        internal static LateReq LateRequest(int sender, IList<FfaLateRules.GrantEntry> grants,
            IList<FfaLateRules.EpochEntry> lateList, FfaLateRules.EpochRecord record, int recordUpto,
            Func<int, bool> uidOnRosterSlot, string senderRdt)
        {
            char sk = '\0';
            int ss = -1;
            if (grants != null)
                foreach (var g in grants)
                    if (g.Actor == sender && (g.Kind == 'l' || g.Kind == 'r')) { sk = g.Kind; ss = g.Slot; }
            if (sk == '\0') return LateReq.Ignore;
            if (sk == 'l')
            {
                bool named = false;
                if (lateList != null)
                    foreach (var e in lateList) if (e.Actor == sender && e.Slot == ss) named = true;
                if (!named) return LateReq.Ignore;
                // A missing roster lookup is treated as not on the roster, so the request is
                // ignored.
                if (uidOnRosterSlot == null || !uidOnRosterSlot(ss)) return LateReq.Ignore;
                return LateReq.Accept;
            }
            FfaLateRules.EpochEntry kr;
            if (!FfaLateRules.KindREntry(record, ss, recordUpto, out kr) || kr.Actor != sender) return LateReq.Ignore;
            if (uidOnRosterSlot == null || !uidOnRosterSlot(ss)) return LateReq.Ignore;
            // A token mismatch is refused explicitly only after the slot entry and roster both
            // check out; earlier failures are ignored.
            if (!TokenMatches(senderRdt, kr)) return LateReq.RefuseToken;
            return LateReq.Accept;
        }

        // Client hello guard: true = the kind:"r" entry on our stored slot names
        // another actor, false = it names us, null = no stored slot or no entry.
        internal static bool? KindRUnauthorized(int actor, int uidSlot, FfaLateRules.EpochRecord record)
        {
            if (uidSlot < 0) return null;
            FfaLateRules.EpochEntry kr;
            // An upto of -1 asks KindREntry to consider the whole record.
            if (!FfaLateRules.KindREntry(record, uidSlot, -1, out kr)) return null;
            return kr.Actor != actor;
        }

        // ---------------- discovery / room-level belt ----------------------------

        // Admissible-reach predicate: readmission advertised + a lobby +
        // round>=1 + a positive hold.
        internal static bool DiscoveryOffers(int readmissible, string lobby, int n, int holdS)
        {
            return readmissible == 1 && !string.IsNullOrEmpty(lobby) && n >= 1 && holdS > 0;
        }

        internal enum BeltAct { Proceed, Refuse, Wait, Offer }

        // In that room, an admissible seat or a claim on this lobby → Proceed;
        // a readmissible seat → Offer; a game in progress → Refuse; a null
        // prop → Wait; anything else → Proceed.
        internal static BeltAct Belt(bool inThatRoom, bool admissibleSeat, bool readmissibleSeat, bool claimedThisLobby,
            string gameInProgressRaw)
        {
            // Being in the room, on an admissible seat, or holding a claim here all proceed before
            // any readmission offer is considered.
            if (inThatRoom || admissibleSeat || claimedThisLobby) return BeltAct.Proceed;
            if (readmissibleSeat) return BeltAct.Offer;
            // The game-in-progress value is compared as raw text, so only the exact strings "true"
            // and "null" refuse or wait; anything else proceeds.
            if (gameInProgressRaw == "true") return BeltAct.Refuse;
            if (gameInProgressRaw == "null") return BeltAct.Wait;
            return BeltAct.Proceed;
        }

        // ---------------- refusal classification ---------------------------------

        internal enum RefusalClass { Released, Ended, Departed, OtherQueue, Retrying, Identity, Other }

        internal static RefusalClass ClassOf(string reason)
        {
            // A null reason reads as empty and falls to Other.
            switch (reason ?? "")
            {
                case "hold_lapsed": return RefusalClass.Released;
                case "lobby_closed": return RefusalClass.Ended;
                case "departed": return RefusalClass.Departed;
                case "other_lobby":
                case "other_mode": return RefusalClass.OtherQueue;
                case "uncorroborated": return RefusalClass.Retrying;
                case "actor_conflict":
                case "actor_identity_mismatch": return RefusalClass.Identity;
                default: return RefusalClass.Other;
            }
        }

        // ---------------- RDM client (offer / claim / refusal / ladder) ----------

        internal enum RdmState
        {
            None, Offered, Claiming, Claimed, Binding, Admitted, Entered,
            Refused, Declined, Lapsed, Abandoned
        }

        internal enum RdmOffer { Rejected, Accepted, Refreshed, Held }

        // The client's per-seat record. `Token` is the one secret — never
        // logged; cleared at every terminal rung.
        internal sealed class RdmClient
        {
            public RdmState State;
            public string Lobby;
            public int N;
            public float HoldUntil;
            public string Token;
            public string Room;
            public string Region;
            public int Slot = -1;
            public int Game;
            public int Actor;
            public string LastReason;
        }

        // A server answer to a claim/bind/entered/decline step.
        internal sealed class RdmAnswer
        {
            public string Status;
            public string Reason;
            public int Retry;
            public string Token;
            public string Room;
            public string Region;
            public int N;
            public int Game;
            public string Kind;
            public int Actor;
            public int Slot = -1;
            public int HoldS = -1;
        }

        // While Claiming/Claimed/Binding/Admitted an identical offer is held
        // and a different one rejected; a same-lobby repeat at the same or
        // lower n is rejected while Entered or Abandoned; an identical offer
        // while Offered refreshes the hold; anything else installs afresh.
        internal static RdmOffer Offer(RdmClient c, string lobby, int slot, int n, int holdS, float now)
        {
            bool same = c.Lobby == lobby && c.N == n;
            if (c.State == RdmState.Claiming || c.State == RdmState.Claimed ||
                c.State == RdmState.Binding || c.State == RdmState.Admitted)
                return same ? RdmOffer.Held : RdmOffer.Rejected;
            // A same-lobby offer with a higher n is a new generation and falls through to install
            // afresh; with c.N 3, n 3 is rejected and n 4 accepted.
            if (c.State == RdmState.Entered && c.Lobby == lobby && n <= c.N)
                return RdmOffer.Rejected;
            if (c.State == RdmState.Abandoned && c.Lobby == lobby && n <= c.N)
                return RdmOffer.Rejected;
            if (c.State == RdmState.Offered && same)
            {
                // A negative hold is clamped to 0, so the hold ends at now and the next Tick
                // lapses it.
                c.HoldUntil = now + Math.Max(0, holdS);
                return RdmOffer.Refreshed;
            }
            // Installing afresh clears every field from a previous seat, including the token and
            // the granted game and actor, so nothing carries across lobbies or generations.
            c.State = RdmState.Offered;
            c.Lobby = lobby;
            c.Slot = slot;
            c.N = n;
            c.HoldUntil = now + Math.Max(0, holdS);
            c.Token = null;
            c.Room = null;
            c.Region = null;
            c.Game = 0;
            c.Actor = 0;
            c.LastReason = null;
            return RdmOffer.Accepted;
        }

        /// <summary>
        /// Ceiling rounds a partial second up, so 0.2 s left reads as 1 and an expired hold reads
        /// as 0, never negative.
        /// </summary>
        internal static int SecondsLeft(RdmClient c, float now) { return Math.Max(0, (int)Math.Ceiling(c.HoldUntil - now)); }

        // Release matching: ALL matches regardless of room; otherwise an empty
        // identity matches nothing and the identity is compared with the room
        // or the lobby.
        internal static bool MatchesRelease(RdmClient c, string identity, bool byRoom, bool all)
        {
            if (all) return true;
            if (string.IsNullOrEmpty(identity)) return false;
            return (byRoom ? c.Room : c.Lobby) == identity;
        }

        // Entry-completion keep pred: the local entry completed and the seat is
        // Entered, or Admitted when not matched by room or when its entered
        // post is still pending.
        internal static bool KeepEntered(RdmClient c, bool localEntryCompleted, bool byRoom = false,
            bool enteredPostPending = false)
        {
            // Admitted only counts when the release is by lobby, or, for a by-room release, while
            // the entered post is still outstanding.
            return localEntryCompleted && (c.State == RdmState.Entered
                || (c.State == RdmState.Admitted && (!byRoom || enteredPostPending)));
        }

        // An admitted seat whose local entry never completed.
        internal static bool ShouldRetireEntered(RdmClient c, bool localEntryCompleted)
        {
            return c.State == RdmState.Admitted && !localEntryCompleted;
        }

        // User action: drop the key client-side from a held rung.
        internal static bool Abandon(RdmClient c, string identity, bool byRoom, bool all = false)
        {
            if (!MatchesRelease(c, identity, byRoom, all)) return false;
            // All resets Offered too; targeted matches keep the held-rung gate.
            bool held = c.State == RdmState.Claiming || c.State == RdmState.Claimed ||
                        c.State == RdmState.Binding || c.State == RdmState.Admitted;
            // Offered and the terminal states are left unchanged unless all is set; with all,
            // Offered is abandoned too, while Refused, Lapsed and Entered never are.
            if (!held && !(all && c.State == RdmState.Offered)) return false;
            c.State = RdmState.Abandoned;
            c.Token = null;
            return true;
        }

        internal enum RdmNext { None, JoinRoom, BindAgain, ArmLate, Leave, Probe, Done }

        // Hold-expiry tick: an unclaimed offer lapses to a probe, a held rung
        // lapses to a leave.
        internal static RdmNext Tick(RdmClient c, float now)
        {
            // Admitted is not in this set, so a seat that has been bound never lapses on the hold
            // timer.
            if (!(c.State == RdmState.Offered || c.State == RdmState.Claiming ||
                  c.State == RdmState.Claimed || c.State == RdmState.Binding) || now < c.HoldUntil)
                return RdmNext.None;
            // Any lapsed state other than Offered had a claim in flight, so the client must leave
            // the room instead of probing again.
            bool wasHeld = c.State != RdmState.Offered;
            c.State = RdmState.Lapsed;
            c.Token = null;
            c.LastReason = "hold_lapsed";
            return wasHeld ? RdmNext.Leave : RdmNext.Probe;
        }

        // The client ladder (claim / bind / entered / decline answers).
        // hold_s (claimed/refused only) re-arms the client hold from `now`.
        internal static RdmNext OnAnswer(RdmClient c, string step, RdmAnswer a, float now)
        {
            if (a == null) return RdmNext.None;
            // n=0 on either side accepts any n; otherwise a different n is a
            // wrong-generation answer and is ignored.
            if (a.N != 0 && c.N != 0 && a.N != c.N) return RdmNext.None;
            // The hold is re-armed before the status switch, so a claimed or refused answer that
            // is then ignored for a wrong step or state still moves HoldUntil.
            if (a.HoldS >= 0 && (a.Status == "claimed" || a.Status == "refused"))
                c.HoldUntil = now + a.HoldS;
            switch (a.Status)
            {
                case "claimed":
                    if (step != "claim" || c.State != RdmState.Claiming) return RdmNext.None;
                    // The claim answer must carry the slot secret AND the
                    // concrete room before anything stages.
                    if (string.IsNullOrEmpty(a.Token) || string.IsNullOrEmpty(a.Room))
                        return Refuse(c, "not_held");
                    c.State = RdmState.Claimed;
                    c.Token = a.Token;
                    c.Room = a.Room;
                    c.Region = a.Region;
                    if (a.Slot >= 0) c.Slot = a.Slot;
                    return RdmNext.JoinRoom;
                case "admitted_late":
                    // Both Claimed and Binding accept the bind answer, since the first bind leaves
                    // the client Claimed and only a retry moves it to Binding.
                    if (step != "bind" || (c.State != RdmState.Binding && c.State != RdmState.Claimed))
                        return RdmNext.None;
                    // The bind answer must carry kind "r" and the granted game.
                    if (a.Kind != "r" || a.Game <= 0) return Refuse(c, "not_held");
                    c.State = RdmState.Admitted;
                    c.Game = a.Game;
                    c.Actor = a.Actor;
                    return RdmNext.ArmLate;
                case "entered":
                    if (step != "entered" || c.State != RdmState.Admitted) return RdmNext.None;
                    c.State = RdmState.Entered;
                    c.Token = null;
                    return RdmNext.Done;
                case "declined":
                    // Declined is taken for any step and any current state, including an idle None
                    // client.
                    c.State = RdmState.Declined;
                    c.Token = null;
                    return RdmNext.Probe;
                case "refused":
                    // The ONE re-bind: bind/uncorroborated/retry==1 while held.
                    if (step == "bind" && a.Reason == "uncorroborated" && a.Retry == 1 &&
                        (c.State == RdmState.Binding || c.State == RdmState.Claimed))
                    {
                        c.State = RdmState.Binding;
                        c.LastReason = a.Reason;
                        return RdmNext.BindAgain;
                    }
                    // A refused entered step records the reason but keeps the state, so the seat
                    // stays Admitted.
                    if (step == "entered")
                    {
                        c.LastReason = a.Reason;
                        return RdmNext.None;
                    }
                    // A refused decline still ends as Declined and clears the token, the same as
                    // an accepted decline.
                    if (step == "decline")
                    {
                        c.State = RdmState.Declined;
                        c.Token = null;
                        return RdmNext.Probe;
                    }
                    return Refuse(c, a.Reason);
            }
            return RdmNext.None;
        }

        static RdmNext Refuse(RdmClient c, string reason)
        {
            // Claiming is not counted as held here, so a refusal before the claim is granted
            // returns Probe rather than Leave.
            bool wasHeld = c.State == RdmState.Claimed || c.State == RdmState.Binding ||
                           c.State == RdmState.Admitted;
            c.State = RdmState.Refused;
            c.LastReason = reason;
            c.Token = null;
            return wasHeld ? RdmNext.Leave : RdmNext.Probe;
        }

        // One breadcrumb per transition; null = silence. A self-kept ring
        // reports only Admitted/Entered, as "entered".
        internal static string LadderRung(RdmState before, RdmState after, bool selfKept)
        {
            if (selfKept)
                return after == RdmState.Admitted || after == RdmState.Entered ? "entered" : null;
            if (after == before) return null;
            switch (after)
            {
                case RdmState.Offered: return "offered";
                // Claimed is reported only from Claiming, so a re-claim from another state stays
                // silent.
                case RdmState.Claimed: return before == RdmState.Claiming ? "claimed" : null;
                case RdmState.Admitted: return "bound";
                default: return null;
            }
        }

        // Fixed shape, fixed order; no token or region content.
        internal static string LadderLine(string rung, string lobby8, RdmClient c)
        {
            if (rung == null || c == null) return null;
            var sb = new StringBuilder(96);
            sb.Append("[FFA-RDM] ").Append(rung)
              .Append(" lobby=").Append(string.IsNullOrEmpty(lobby8) ? "-" : lobby8)
              .Append(" slot=").Append(I(c.Slot))
              .Append(" n=").Append(I(c.N));
            // Game and actor are only set from Admitted on, so only those rungs print them.
            if (rung == "bound" || rung == "entered")
                sb.Append(" game=").Append(I(c.Game)).Append(" actor=").Append(I(c.Actor));
            return sb.ToString();
        }

        // The wire body: identity + step + n (+ actor, region, game when set)
        // + client_ms. `steamIdEscaped` and `regionEscaped` arrive already
        // escaped by the caller.
        internal static string RequestBody(string steamIdEscaped, string step, int n, int actor,
            string regionEscaped, int game, int clientMs)
        {
            var sb = new StringBuilder(160);
            sb.Append("{\"steam_id\":\"").Append(steamIdEscaped ?? "")
              .Append("\",\"step\":\"").Append(step)
              .Append("\",\"n\":").Append(I(Math.Max(1, n)));
            if (actor > 0) sb.Append(",\"actor\":").Append(I(actor));
            if (!string.IsNullOrEmpty(regionEscaped)) sb.Append(",\"region\":\"").Append(regionEscaped).Append('"');
            // The game is capped at 999 and omitted when not positive.
            if (game > 0) sb.Append(",\"game\":").Append(I(Math.Min(999, game)));
            // client_ms is clamped to 0..600000, so a negative elapsed time reads 0 and anything
            // past ten minutes reads 600000.
            sb.Append(",\"client_ms\":").Append(I(Math.Max(0, Math.Min(600000, clientMs)))).Append('}');
            return sb.ToString();
        }

        // Holds diff: Started = in now, absent in prev. Released = in prev,
        // absent now, and not one of the bound slots. Sorted ascending
        // (dictionary enumeration order is not a contract).
        internal static void HoldsDiff(IDictionary<int, int> prev, IDictionary<int, int> now,
            ICollection<int> boundSlots, List<int> started, List<int> released)
        {
            if (now == null) return;
            foreach (var kv in now)
                if (prev == null || !prev.ContainsKey(kv.Key)) started.Add(kv.Key);
            if (prev != null)
                foreach (var kv in prev)
                    if (!now.ContainsKey(kv.Key) && (boundSlots == null || !boundSlots.Contains(kv.Key)))
                        released.Add(kv.Key);
            started.Sort();
            released.Sort();
        }

        // Presence keeper pred: readmit lobby, in room, granted, and at least
        // one period since the last send.
        internal static bool PresenceDue(bool readmitLobby, bool inRoom, bool granted, float now, float lastSent)
        {
            return readmitLobby && inRoom && granted && (now - lastSent) >= PresencePeriodS;
        }

        // ---------------- tailed state ------------------------------------------

        // History entry: round:rolled:order:rarity:name (':' stripped from
        // rarity so it stays a separator).
        internal static string HistoryEntry(int round, bool rolled, int order, string rarity, string name)
        {
            return I(round) + ":" + (rolled ? "1" : "0") + ":" + I(order) + ":" +
                (rarity ?? "").Replace(":", "") + ":" + name;
        }

        internal static bool ParseHistory(string h, out int round, out bool rolled, out int order, out string rarity, out string name)
        {
            round = 0; rolled = false; order = 0; rarity = ""; name = "";
            if (string.IsNullOrEmpty(h)) return false;
            // The limit of 5 keeps colons inside the name intact.
            var f = h.Split(new char[] { ':' }, 5);
            if (f.Length != 5) return false;
            if (!TryInt(f[0], out round) || !TryInt(f[2], out order)) return false;
            if (f[1] != "0" && f[1] != "1") return false;
            rolled = f[1] == "1";
            rarity = f[3];
            name = f[4];
            // A well-formed entry with an empty name still fails.
            return name.Length > 0;
        }

        // The tailed arrays size from the roster in a readmit lobby; otherwise
        // the body-sized rule (max team in the Teams list, +1).
        internal static int TailSize(bool readmitLobby, int rosterCount, IList<int> bodyTeams)
        {
            if (readmitLobby && rosterCount > 0) return rosterCount;
            // m starts at 1, so the fallback size is at least 2 even with no teams; teams {0,3}
            // give 4.
            int m = 1;
            if (bodyTeams != null)
                foreach (int t in bodyTeams) if (t > m) m = t;
            return m + 1;
        }

        // Digest slot set: readmit lobby -> every slot of the roster;
        // otherwise the kept non-negative body slots, deduplicated and sorted.
        internal static List<int> DigestSlotSet(bool readmitLobby, int rosterCount, IList<int> keptBodySlots)
        {
            var set = new List<int>();
            if (readmitLobby && rosterCount > 0)
            {
                for (int s = 0; s < rosterCount; s++) set.Add(s);
                return set;
            }
            if (keptBodySlots != null)
                foreach (int s in keptBodySlots)
                    if (s >= 0 && !set.Contains(s)) set.Add(s);
            set.Sort();
            return set;
        }

        // ---- value codec (custom-property string values) ----

        internal sealed class TailSlot
        {
            public int Slot;
            public int Rounds;
            public int Points;
            public int PointsTotal;
            public int Kills;
            public List<string> Deck = new List<string>();
            public List<string> History = new List<string>();
            public int DrawIndex = -1;
        }

        internal sealed class Tail
        {
            public List<TailSlot> Slots = new List<TailSlot>();
            public List<string> Ledger = new List<string>();
            public int OfferGame;
            public int OfferCycle;

            public TailSlot SlotOf(int slot)
            {
                foreach (var s in Slots) if (s.Slot == slot) return s;
                return null;
            }
        }

        // "v:1", then per slot "s:slot:rounds:points", "c:slot:card", "h:slot:history",
        // "d:slot:draw"; then "l:ledger-line" lines and "o:game:cycle".
        internal static string[] EncodePicks(Tail t)
        {
            var buf = new List<string>();
            buf.Add("v:1");
            foreach (var s in t.Slots)
            {
                // Each slot's s: line is written before its c:, h: and d: lines, since the decoder
                // rejects those for a slot it has not seen yet.
                buf.Add("s:" + I(s.Slot) + ":" + I(s.Rounds) + ":" + I(s.Points));
                foreach (var r in s.Deck) buf.Add("c:" + I(s.Slot) + ":" + r);
                foreach (var h in s.History) buf.Add("h:" + I(s.Slot) + ":" + h);
                buf.Add("d:" + I(s.Slot) + ":" + I(s.DrawIndex));
            }
            foreach (var l in t.Ledger) buf.Add("l:" + l);
            // o: is always written last, so an encoded tail always carries an offer line even when
            // both values are 0.
            buf.Add("o:" + I(t.OfferGame) + ":" + I(t.OfferCycle));
            return buf.ToArray();
        }

        // Decodes; points total and kills come from the given per-slot arrays
        // (0 when absent). Any malformed line -> null (clean fallback, never a
        // wrong deck).
        internal static Tail DecodePicks(string[] picks, int[] pointsTotal, int[] kills)
        {
            if (picks == null || picks.Length == 0 || picks[0] != "v:1") return null;
            var t = new Tail();
            for (int i = 1; i < picks.Length; i++)
            {
                string p = picks[i] ?? "";
                // Every line after the version must be a one-letter tag followed by a colon.
                if (p.Length < 2 || p[1] != ':') return null;
                char k = p[0];
                string body = p.Substring(2);
                if (k == 's')
                {
                    var f = body.Split(':');
                    int sl, rn, pt;
                    if (f.Length != 3 || !TryInt(f[0], out sl) || !TryInt(f[1], out rn) || !TryInt(f[2], out pt)) return null;
                    // A repeated s: line for the same slot fails the whole decode.
                    if (t.SlotOf(sl) != null) return null;
                    t.Slots.Add(new TailSlot
                    {
                        Slot = sl,
                        Rounds = rn,
                        Points = pt,
                        PointsTotal = pointsTotal != null && sl >= 0 && sl < pointsTotal.Length ? pointsTotal[sl] : 0,
                        Kills = kills != null && sl >= 0 && sl < kills.Length ? kills[sl] : 0
                    });
                }
                else if (k == 'c' || k == 'h' || k == 'd')
                {
                    int ci = body.IndexOf(':');
                    int sl;
                    // A c: or h: line's payload may contain colons; only the first colon splits
                    // off the slot.
                    if (ci <= 0 || !TryInt(body.Substring(0, ci), out sl)) return null;
                    var ts = t.SlotOf(sl);
                    if (ts == null) return null;
                    string rest = body.Substring(ci + 1);
                    if (k == 'c') ts.Deck.Add(rest);
                    else if (k == 'h') ts.History.Add(rest);
                    else
                    {
                        int d;
                        if (!TryInt(rest, out d)) return null;
                        ts.DrawIndex = d;
                    }
                }
                else if (k == 'l') t.Ledger.Add(body);
                else if (k == 'o')
                {
                    var f = body.Split(':');
                    int g, c;
                    if (f.Length != 2 || !TryInt(f[0], out g) || !TryInt(f[1], out c)) return null;
                    t.OfferGame = g;
                    t.OfferCycle = c;
                }
                else return null; // unknown key tag: clean fallback
            }
            return t;
        }

        // Digest of "rdm1|game|cycle|level_id|slot:rounds:points:tp:kills:D1,D2,...:H1;H2;...:draw|...|L:ledger"
        // with slots ascending, hashed with FNV-64.
        internal static string ReadmitDigest(int game, int cycle, string levelId, Tail t)
        {
            var sb = new StringBuilder();
            sb.Append("rdm1|").Append(I(game)).Append('|').Append(I(cycle)).Append('|').Append(levelId ?? "");
            // A null tail is digested as no slots and an empty ledger, so it still yields a
            // digest.
            var ss = new List<TailSlot>(t != null ? t.Slots : new List<TailSlot>());
            // Slots are sorted so the digest does not depend on the order they were encoded or
            // decoded in.
            ss.Sort(delegate (TailSlot a, TailSlot b) { return a.Slot.CompareTo(b.Slot); });
            foreach (var s in ss)
                sb.Append('|').Append(I(s.Slot)).Append(':').Append(I(s.Rounds)).Append(':').Append(I(s.Points))
                  .Append(':').Append(I(s.PointsTotal)).Append(':').Append(I(s.Kills)).Append(':')
                  .Append(string.Join(",", s.Deck.ToArray())).Append(':')
                  .Append(string.Join(";", s.History.ToArray())).Append(':').Append(I(s.DrawIndex));
            sb.Append("|L:").Append(string.Join(",", t != null ? t.Ledger.ToArray() : new string[0]));
            return FfaLateRules.Hex16(FfaLateRules.Fnv64(sb.ToString()));
        }

        // Stale/wrong-generation rejection: the tail game equals BOTH the
        // live round and the cycle key.
        internal static bool GameAgrees(int tailGame, int serverGame, int cycGame)
        {
            // A non-positive tail game never agrees, even when all three are equal.
            return tailGame > 0 && tailGame == serverGame && tailGame == cycGame;
        }

        // Size-to-max decode helper: array length covers every tail slot and
        // the given size; absent slots read 0.
        internal static void TailArrays(Tail t, int size, out int[] rounds, out int[] points, out int[] pointsTotal, out int[] kills)
        {
            int n = Math.Max(0, size);
            // The arrays grow to cover the highest tail slot, so a slot 5 with size 3 yields
            // length 6.
            if (t != null) foreach (var s in t.Slots) if (s.Slot + 1 > n) n = s.Slot + 1;
            rounds = new int[n]; points = new int[n]; pointsTotal = new int[n]; kills = new int[n];
            if (t == null) return;
            foreach (var s in t.Slots)
            {
                // Negative slots are skipped when filling the arrays.
                if (s.Slot < 0) continue;
                rounds[s.Slot] = s.Rounds;
                points[s.Slot] = s.Points;
                pointsTotal[s.Slot] = s.PointsTotal;
                kills[s.Slot] = s.Kills;
            }
        }

        // ---------------- keep-predicate / entry-completion seam -----------------

        // Replay at keep: the actor's last entry within `upto` names the slot
        // to stage when it is a schema-2 kind:"r" entry, else -1. An actor
        // already replayed = untouched (-1).
        internal static int ReplaySlotAtKeep(FfaLateRules.EpochRecord rec, int upto, int actor,
            ICollection<int> replayed)
        {
            if (rec == null || rec.Entries == null) return -1;
            if (replayed != null && replayed.Contains(actor)) return -1;
            // A negative upto scans every entry; an upto past the end is clamped to Count, so upto
            // 10 on 4 entries scans 4.
            int limit = Math.Min(upto < 0 ? rec.Entries.Count : upto, rec.Entries.Count);
            int slot = -1;
            for (int i = 0; i < limit; i++)
            {
                var e = rec.Entries[i];
                if (e.Actor != actor) continue;
                // Each later entry for the actor overwrites the slot, so a trailing non-'r' or
                // non-schema-2 entry resets the answer to -1 even after an earlier kind:"r" entry.
                slot = (e.Kind == 'r' && e.V == 2) ? e.Slot : -1;
            }
            return slot;
        }

        // Insertion index = one past the last existing id below newId; an
        // equal id = no insert (-1).
        internal static int RegisterIndex(IList<int> playerIds, int newId)
        {
            int idx = 0;
            if (playerIds != null)
                for (int i = 0; i < playerIds.Count; i++)
                {
                    // An equal id anywhere in the list means no insert, even if it appears after
                    // the computed index.
                    if (playerIds[i] == newId) return -1;
                    // For an ascending list {2,5,9} and newId 7, idx ends at 2, placing 7 between
                    // 5 and 9; an empty or null list gives 0.
                    if (playerIds[i] < newId) idx = i + 1;
                }
            return idx;
        }

        // Grant-shape changes release the parked latches only in readmit lobbies.
        internal static bool GrantChangeReleasesLatches(bool readmitLobby) { return readmitLobby; }

        // ---------------- RDM departure credit -----------------------------------

        // Returns the team to credit for a departing source's kill, or -1 for
        // no credit: only in a readmit lobby with the battle ongoing and no
        // game over, the victim present, alive, not quarantined and not lagged
        // out, and each contact key counted once; the source team must be set,
        // differ from the victim's and not be quarantined.
        internal sealed class DepartureView
        {
            public bool ReadmitLobby;
            public bool GameOver;
            public bool BattleOngoing;
            public bool VictimPresent;
            public bool VictimDead;
            public bool VictimQuarantined;
            public bool VictimLagOut;
            public int VictimTeam;
            public bool SourceQuarantined;
            public string Key;
            public int SourceTeam = -1;
        }

        internal static int DepartureCredit(DepartureView v, ICollection<string> done)
        {
            if (v == null || !v.ReadmitLobby || v.GameOver || !v.BattleOngoing) return -1;
            if (!v.VictimPresent || v.VictimDead || v.VictimQuarantined || v.VictimLagOut) return -1;
            // The key is added to done before the source-team checks, so a key refused for a
            // missing, same or quarantined source team is still spent and a later retry with a
            // corrected team gets no credit.
            if (string.IsNullOrEmpty(v.Key) || done == null || done.Contains(v.Key)) return -1;
            done.Add(v.Key);
            if (v.SourceTeam < 0 || v.SourceTeam == v.VictimTeam || v.SourceQuarantined) return -1;
            return v.SourceTeam;
        }

        // The capabilities list: both lane tokens plus the RDM token, the
        // first lane token alone, or nothing.
        internal static string CapsList(bool asm, bool adm, string asmToken, string admToken)
        {
            // The RDM token is only advertised when both lanes are; with only the second lane the
            // list is empty.
            if (asm && adm) return asmToken + "," + admToken + "," + RdmCapsToken;
            if (asm) return asmToken;
            return "";
        }
    }
}
