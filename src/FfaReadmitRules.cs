/*
 * Computes per-player card offer lists, turns them into a colon-delimited text record, and lets a
 * receiving side adopt or audit that record. BuildRuleS derives each player's offer from an
 * announced set and a per-player seed, so a peer that reruns it on the same inputs can compare
 * results through Audit. BuildRuleP fills offers from a roll function that the caller supplies.
 * Both builders use DeckLegal or DeckAllowed for deck rules, and a no-repeat ledger passes from
 * SpendState into the record and back through AdoptRecord. Smaller helpers decide gate state,
 * picker slots, timeout choices and grants of missing picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace CompetitiveRounds
{
    internal static class FfaReadmitRules
    {
        // ---------------------------------------------------------------------
        internal static ApplyPlan<T> PlanApply<T>(IList<T> deck, string cardName, int cardCap,
            Func<string, T> resolve, Func<T, string> rawName) where T : class
        {
            // The prefab is resolved on every call, even when the deck is below the cap and
            // nothing rolls.
            var plan = new ApplyPlan<T> { Prefab = resolve(cardName) };
            int have = deck == null ? 0 : deck.Count;
            if (have >= cardCap)
            {
                plan.Rolls = true;
                // When the deck is at or over the cap, only its newest cardCap-1 cards are kept.
                // For example, with 5 cards and a cap of 5, Skip(1) keeps deck[1]..deck[4] and
                // leaves a slot for the new card.
                plan.Survivors = deck.Skip(have - (cardCap - 1)).ToList();
                T victim = deck[0];
                // The oldest card's name is read once, right away, with "(Clone)" removed. If
                // rawName throws, the exception is stored and only rethrown when DroppedRaw is
                // called.
                plan.SetDropped(() => rawName(victim).Replace("(Clone)", ""));
            }
            return plan;
        }

        // ---------------------------------------------------------------------
        // The lock VALUE is assembly + plugin capability and nothing else.
        internal static int LockReadmit(int assembly, int payloadReadmit)
        {
            if (assembly != 1 || payloadReadmit != 1) return 0;
            return 1;
        }

        // ---------------------------------------------------------------------
        internal sealed class ReadmitPin
        {
            internal string Lobby = "";
            internal string Room = "";
            internal bool Flag;
        }

        internal sealed class GateView
        {
            internal ReadmitPin Pin;
            internal string Room;
            internal Func<bool> PresentAllAdvertise;
        }

        // A lock seen again for the same lobby keeps the held flag; a new
        // lobby starts a fresh pin from the payload.
        internal static ReadmitPin PinFromLock(ReadmitPin held, string lobby, string room, int payloadReadmit)
        {
            // The held pin is kept only when the lobby is non-empty and matches. Its room is
            // replaced only by a non-empty new room, and its flag ignores payloadReadmit.
            if (held != null && !string.IsNullOrEmpty(lobby) && held.Lobby == lobby)
                return new ReadmitPin { Lobby = held.Lobby, Room = string.IsNullOrEmpty(room) ? held.Room : room, Flag = held.Flag };
            // A null lobby or room becomes "", and the flag is set only by a payload value of
            // exactly 1.
            return new ReadmitPin { Lobby = lobby ?? "", Room = room ?? "", Flag = payloadReadmit == 1 };
        }

        internal static bool GateOn(GateView v)
        {
            // The gate is on only when the pin's flag is set and the current room is non-empty and
            // equal to the room the pin recorded.
            return v != null && v.Pin != null && v.Pin.Flag && !string.IsNullOrEmpty(v.Room)
                && v.Room == v.Pin.Room;
        }

        // ---------------------------------------------------------------------
        // Owner-side rules.

        internal static List<int> PickerSet(bool gate, int rosterCount, IList<int> keptBodySlots, int winnerSlot)
        {
            var slots = new List<int>();
            // With the gate on, every roster slot except the winner's becomes a picker, and kept
            // bodies are ignored. The list comes out ascending because slots are added in index
            // order.
            if (gate && rosterCount > 0)
            {
                for (int s = 0; s < rosterCount; s++)
                    if (s != winnerSlot) slots.Add(s);
                return slots;
            }
            // With the gate off, only slots with a kept body are pickers, with duplicates and the
            // winner removed, and the result is sorted ascending.
            if (keptBodySlots != null)
                foreach (int s in keptBodySlots)
                    if (s != winnerSlot && !slots.Contains(s)) slots.Add(s);
            slots.Sort();
            return slots;
        }

        internal static bool Bodiless(bool gate, bool hasKeptBody)
        {
            // True only when the gate is on and the slot has no kept body.
            return gate && !hasKeptBody;
        }

        internal static bool DeckLegal(IList<string> deck, CardFacts cand,
            IList<string> chosen, OfferPool pool)
        {
            if (cand == null) return false;
            // A name already in the chosen list is refused, so an offer never holds the same card
            // twice.
            if (chosen != null) foreach (string k in chosen) if (k == cand.Name) return false;
            if (deck != null) foreach (string k in deck)
            {
                CardFacts d = pool.Facts(k);
                // Deck cards the pool does not know are skipped, not treated as conflicts.
                if (d == null) continue;
                // Two cards that both set LockGun may not share a deck.
                if (cand.LockGun && d.LockGun) return false;
                // Only the deck card's blacklist is checked against the candidate's categories, so
                // the test runs in one direction. Categories are compared by exact string
                // equality.
                if (d.Blacklisted != null && cand.Categories != null)
                    foreach (string bl in d.Blacklisted)
                        if (bl != null) foreach (string c in cand.Categories)
                            if (c != null && c == bl) return false;
            }
            return true;
        }

        // A card already in deck and single-copy is never offered.
        internal static bool DeckAllowed(IList<string> deck, CardFacts cand, IList<string> chosen, OfferPool pool)
        {
            if (!DeckLegal(deck, cand, chosen, pool)) return false;
            if (deck != null) foreach (string k in deck)
            {
                CardFacts d = pool.Facts(k);
                // This adds one rule to DeckLegal: a name that is already in the deck and marked
                // not AllowMultiple is refused.
                if (d != null && !d.AllowMultiple && d.Name == cand.Name) return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------
        internal const string OfferProp = "cr_ffa_off";
        internal const string GrantProp = "cr_ffa_ag";

        /// <summary>
        /// Builds the 's' record: player pid's offer comes from announced set kOf(pid)-1, with
        /// illegal cards swapped for seeded weighted draws.
        /// </summary>
        internal static FfaOfferRecord BuildRuleS(string epoch, int game, int cycle, IList<int> manifest,
            Func<int, int> kOf, Func<int, IList<string>> deckOf,
            OfferPool pool, SeqState seq, SpendState spend)
        {
            var rec = new FfaOfferRecord { Epoch = epoch, Game = game, Cycle = cycle, Rule = 's' };
            // Works on a copy of the spend ledger, so spend itself is left unchanged. The grown
            // ledger only reaches spend later, through AdoptRecord.
            var ledger = new List<string>(spend.Ledger);
            // Players are processed in ascending id order. Ledger additions made for one player
            // limit the draws of every later player, so the order must be the same on every peer.
            var order = new List<int>(manifest); order.Sort();
            foreach (int pid in order)
            {
                if (rec.Entries.ContainsKey(pid)) continue;
                int k = kOf(pid);
                // A player with k of 0 or below gets no entry at all, and so does a player whose
                // set index has no announced set.
                if (k <= 0) continue;
                int set = k - 1;
                string[] announced = seq.SetAt(set);
                if (announced == null) continue;
                IList<string> deck = deckOf(pid);
                var cand = new List<string>();
                // The seed mixes the shared seed, the player id and the set index, so each player
                // and set gets its own fixed draw sequence. The unchecked casts wrap any overflow.
                var rng = new XorShift128(seq.Seed ^ unchecked((uint)((long)pid * 2654435761))
                    ^ unchecked((uint)(set * 40503)));
                // During the opening draws, announced cards are taken as they are, without deck
                // checks, so duplicates are kept too. Names the pool does not know are still
                // dropped.
                bool opening = k <= seq.OpeningDraws;
                for (int i = 0; i < announced.Length; i++)
                {
                    CardFacts fc = pool.Facts(announced[i]);
                    if (fc == null) continue;
                    // Outside the opening, an announced card that breaks a deck rule, or that
                    // repeats an earlier pick, gets a replacement draw.
                    if (!opening && !DeckLegal(deck, fc, cand, pool))
                    {
                        CardFacts pick = null;
                        int trys = 0;
                        // There are at most 512 attempts. If none fits, the slot is dropped and
                        // the offer ends up shorter than the announced set.
                        while (trys++ < 512)
                        {
                            CardFacts c = pool.Draw(ref rng);
                            string n = c.Name;
                            if (cand.Contains(n)) continue;
                            bool dup = false;
                            foreach (string a in announced) if (a == n) { dup = true; break; }
                            if (dup) continue;
                            // A no-repeat card is refused if it was already used, either in the
                            // fold collection or in the ledger built so far.
                            if (pool.NoRepeat.Contains(n) && (seq.UsedNoRepeatFold.Contains(n)
                                || ledger.Contains(n))) continue;
                            if (!DeckLegal(deck, c, cand, pool)) continue;
                            pick = c;
                            break;
                        }
                        // Only no-repeat replacement picks are added to the ledger. Announced
                        // cards that were accepted as they stand are not recorded there.
                        if (pick != null) { cand.Add(pick.Name); if (pool.NoRepeat.Contains(pick.Name)) ledger.Add(pick.Name); }
                        continue;
                    }
                    cand.Add(fc.Name);
                }
                var ent = new OfferEntry { K = k };
                ent.Names.AddRange(cand);
                rec.Entries[pid] = ent;
            }
            rec.Ledger.AddRange(ledger);
            return rec;
        }

        /// <summary>
        /// Builds the 'p' record: each player gets up to count names from roll(), filtered by
        /// DeckAllowed. Entries are stored with K = 0.
        /// </summary>
        internal static FfaOfferRecord BuildRuleP(string epoch, int game, int cycle, IList<int> manifest,
            Func<int, IList<string>> deckOf, OfferPool pool, int count, Func<string> roll, SpendState spend)
        {
            var rec = new FfaOfferRecord { Epoch = epoch, Game = game, Cycle = cycle, Rule = 'p' };
            var order = new List<int>(manifest); order.Sort();
            foreach (int pid in order)
            {
                if (rec.Entries.ContainsKey(pid)) continue;
                IList<string> deck = deckOf(pid);
                var ent = new OfferEntry { K = 0 };
                int guard = 0;
                // The guard caps each player at 200 rolls, so a pool with few allowed cards ends
                // with a short list instead of looping forever.
                while (ent.Names.Count < count && guard++ < 200)
                {
                    CardFacts c = pool.Facts(roll());
                    // A roll the pool does not recognise ends that player's list at once.
                    if (c == null) break;
                    if (!DeckAllowed(deck, c, ent.Names, pool)) continue;
                    ent.Names.Add(c.Name);
                }
                rec.Entries[pid] = ent;
            }
            // The record carries the spend ledger unchanged, because this rule adds nothing to it.
            rec.Ledger.AddRange(spend.Ledger);
            return rec;
        }

        internal static void NoteApplied(SpendState spend, int pid, string card)
        {
        }

        // ---------------------------------------------------------------------
        // Host adoption.
        // ---------------------------------------------------------------------
        internal static void AdoptRecord(FfaOfferRecord rec, SpendState spend,
            Action<int, int> setDrawIndex)
        {
            // A null record changes nothing. Otherwise the local ledger is replaced outright by
            // the record's ledger.
            if (rec == null) return;
            spend.Ledger.Clear();
            spend.Ledger.AddRange(rec.Ledger);
            // Only 's' records push draw indexes, and only for entries with K above zero.
            if (rec.Rule == 's' && setDrawIndex != null)
                foreach (var e in rec.Entries)
                    if (e.Value.K > 0) setDrawIndex(e.Key, e.Value.K);
        }


        /// <summary>
        /// Returns the published record as it is, whatever recomputed holds.
        /// </summary>
        internal static FfaOfferRecord AfterAudit(FfaOfferRecord published, FfaOfferRecord recomputed)
        {
            return published;
        }

        internal static List<KeyValuePair<int, bool>> Audit(FfaOfferRecord published, FfaOfferRecord recomputed)
        {
            // Produces one pair per published entry, in ascending player id, marked true only when
            // the recomputed entry matches. Entries that appear only in recomputed are not
            // reported.
            var mm = new List<KeyValuePair<int, bool>>();
            if (published == null) return mm;
            foreach (var e in published.Entries)
            {
                List<string> mine = recomputed == null ? null : recomputed.ListOf(e.Key);
                // A match needs the same names in the same order, compared ordinally, and the same
                // K. A player missing from recomputed counts as a mismatch.
                bool same = mine != null && mine.SequenceEqual(e.Value.Names, StringComparer.Ordinal)
                    && recomputed.Entries[e.Key].K == e.Value.K;
                mm.Add(new KeyValuePair<int, bool>(e.Key, same));
            }
            return mm;
        }

        // ---------------------------------------------------------------------
        internal static string TimeoutPick(IList<string> recordList, IList<string> shownNames,
            int selected, bool moved)
        {
            // If the player never moved the selection, the first name of their record list wins.
            if (!moved && recordList != null && recordList.Count > 0) return recordList[0];
            // Otherwise the currently selected shown name is used. An index out of range gives
            // null.
            if (shownNames != null && selected >= 0 && selected < shownNames.Count) return shownNames[selected];
            return null;
        }

        // ---------------------------------------------------------------------
        internal static List<int> GrantMissing(IList<int> manifest, IDictionary<int, string> got, FfaOfferRecord held, GrantView view)
        {
            var granted = new List<int>();
            if (held == null || manifest == null) return granted;
            var order = new List<int>(manifest); order.Sort();
            // Players are visited in ascending id order, so granted comes out ascending.
            foreach (int pid in order)
            {
                // got is updated in place, and players who already have a pick are left alone.
                if (got.ContainsKey(pid)) continue;
                string name = held.FirstOf(pid);
                // Players with no entry in the held record, or with an empty list, get nothing.
                if (name == null) continue;
                got[pid] = name;
                granted.Add(pid);
            }
            return granted;
        }

        internal static string GrantMarker(string epoch, int game, int cycle, IList<int> granted)
        {
            // For example, epoch "e1", game 2, cycle 3 and granted [4,7] give "e1:2:3:4,7". An
            // empty or null list leaves the last field empty.
            return epoch + ":" + I(game) + ":" + I(cycle) + ":"
                + string.Join(",", (granted ?? new List<int>()).Select(I));
        }

        internal static bool ParseGrantMarker(string v, out int game, out int cycle, out List<int> pids)
        {
            game = cycle = 0; pids = new List<int>();
            if (string.IsNullOrEmpty(v)) return false;
            string[] f = v.Split(':');
            // The marker must split into exactly four fields. The epoch field is not returned or
            // checked.
            if (f.Length != 4 || !TryInt(f[1], out game) || !TryInt(f[2], out cycle)) return false;
            if (f[3].Length > 0)
            {
                string[] parts = f[3].Split(',');
                // One id that does not parse rejects the whole marker. The out values may then be
                // partly filled.
                for (int i = 0; i < parts.Length; i++) { int pid; if (!TryInt(parts[i], out pid)) return false; pids.Add(pid); }
            }
            return true;
        }


        // =====================================================================
        // Record wire codec. StringSplitOptions.None everywhere — invariant.

        internal static string Encode(FfaOfferRecord r)
        {
            // Encoding refuses, by returning null, an empty epoch or one that holds a separator,
            // so every field stays where Parse expects it.
            if (r == null || string.IsNullOrEmpty(r.Epoch) || r.Epoch.IndexOfAny(Reserved) >= 0) return null;
            // Any ledger or offer name that is empty or holds a separator makes the whole record
            // unencodable.
            foreach (string g in r.Ledger) if (!CleanName(g)) return null;
            var segs = new List<string>();
            foreach (var e in r.Entries)
            {
                foreach (string n in e.Value.Names) if (!CleanName(n)) return null;
                // Each entry becomes pid/K/names. Entries come out in ascending pid order because
                // Entries is sorted.
                segs.Add(I(e.Key) + "/" + I(e.Value.K) + "/" + string.Join(",", e.Value.Names));
            }
            // For example, epoch "e", game 1, cycle 2, rule s, ledger [A] and an entry 3 with K 1
            // and names [X,Y] give "e:1:2:s:A:3/1/X,Y".
            return r.Epoch + ":" + I(r.Game) + ":" + I(r.Cycle) + ":" + r.Rule + ":"
                + string.Join(",", r.Ledger) + ":" + string.Join("|", segs);
        }

        internal static FfaOfferRecord Parse(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            string[] f = v.Split(':');
            // Exactly six colon fields are required, which holds for Encode output because names
            // cannot contain ':'.
            if (f.Length != 6) return null;
            var rec = new FfaOfferRecord { Epoch = f[0] };
            if (string.IsNullOrEmpty(rec.Epoch) || !TryInt(f[1], out rec.Game) || !TryInt(f[2], out rec.Cycle)) return null;
            // The rule field must be exactly "s" or "p".
            if (f[3] != "s" && f[3] != "p") return null;
            rec.Rule = f[3][0];
            if (f[4].Length > 0) rec.Ledger.AddRange(f[4].Split(','));
            if (f[5].Length > 0)
            {
                string[] segs = f[5].Split('|');
                foreach (string seg in segs)
                {
                    string[] p = seg.Split('/');
                    if (p.Length != 3) return null;
                    // Each segment needs three slash parts, with an integer pid and K. Negative
                    // pids and repeated pids reject the whole record.
                    int pid, k; if (!TryInt(p[0], out pid) || !TryInt(p[1], out k) || pid < 0 || rec.Entries.ContainsKey(pid)) return null;
                    var ent = new OfferEntry { K = k };
                    // An empty name part gives an entry with no names, which matches what Encode
                    // writes for an empty list.
                    if (p[2].Length > 0) ent.Names.AddRange(p[2].Split(','));
                    rec.Entries[pid] = ent;
                }
            }
            return rec;
        }

        // =====================================================================
        static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// NumberStyles.Integer accepts a leading sign and surrounding whitespace.
        /// </summary>
        static bool TryInt(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }

        // Reserved separators that the record wire format must never let a caller
        // smuggle into its name fields.
        static readonly char[] Reserved = new[] { ':', '/', ',', '|' };
        /// <summary>
        /// A valid name is non-empty and contains none of the four separators.
        /// </summary>
        static bool CleanName(string n) { return !string.IsNullOrEmpty(n) && n.IndexOfAny(Reserved) < 0; }

        // =====================================================================
        internal sealed class ApplyPlan<T> where T : class
        {
            internal T Prefab;
            internal bool Rolls;
            internal List<T> Survivors;
            string _droppedRaw;
            ExceptionDispatchInfo _droppedFault;
            internal string DroppedRaw()
            {
                // Rethrows the exception caught in SetDropped, keeping its original stack trace.
                if (_droppedFault != null) _droppedFault.Throw();
                return _droppedRaw;
            }
            internal void SetDropped(Func<string> read)
            {
                // read runs once, right away. Its result or its exception is stored for
                // DroppedRaw.
                try { _droppedRaw = read(); } catch (Exception e) { _droppedFault = ExceptionDispatchInfo.Capture(e); }
            }
        }

        /// <summary>
        /// A xorshift128 generator whose output depends only on its seed, so every peer that seeds
        /// it the same way draws the same cards.
        /// </summary>
        internal struct XorShift128
        {
            uint x, y, z, w;
            public XorShift128(uint seed)
            {
                // A zero seed is replaced by a fixed nonzero constant, because xorshift cannot
                // leave an all-zero state.
                x = seed == 0 ? 2463534242u : seed;
                y = x * 1812433253u + 1u;
                z = y * 1812433253u + 1u;
                w = z * 1812433253u + 1u;
                // Eight warm-up steps are thrown away before the first output is used.
                for (int i = 0; i < 8; i++) Step();
            }
            uint Step()
            {
                uint t = x ^ (x << 11);
                x = y; y = z; z = w;
                w = w ^ (w >> 19) ^ (t ^ (t >> 8));
                return w;
            }
            public uint Next() { return Step(); }
            /// <summary>
            /// Reduces the output by modulo. A bound of zero or less returns 0.
            /// </summary>
            public int NextInt(int maxExclusive) { return maxExclusive <= 0 ? 0 : (int)(Next() % (uint)maxExclusive); }
        }

        internal sealed class CardFacts
        {
            internal string Name;
            internal int Weight;
            internal string[] Categories = new string[0];
            internal string[] Blacklisted = new string[0];
            internal bool AllowMultiple = true;
            internal bool LockGun;
        }

        internal sealed class OfferPool
        {
            internal readonly List<CardFacts> Cards = new List<CardFacts>();
            internal readonly HashSet<string> NoRepeat = new HashSet<string>(StringComparer.Ordinal);
            internal readonly Dictionary<string, CardFacts> ByName = new Dictionary<string, CardFacts>(StringComparer.Ordinal);
            internal int Total;
            internal void Add(CardFacts c) { Cards.Add(c); ByName[c.Name] = c; Total += c.Weight; }
            internal CardFacts Facts(string name) { CardFacts c; return name == null || !ByName.TryGetValue(name, out c) ? null : c; }
            internal CardFacts Draw(ref XorShift128 rng)
            {
                // Draw takes the generator by ref so that the caller's state advances and repeated
                // draws differ.
                int pick = rng.NextInt(Total), i = 0;
                // Weighted pick: with weights 3, 1, 2 (Total 6) and a roll of 4, the running
                // values are 1, 0, then -2, so the third card is chosen.
                for (; i < Cards.Count; i++) { pick -= Cards[i].Weight; if (pick < 0) break; }
                // If the weights never push pick below zero, for example when Total is 0, the last
                // card is returned.
                if (i >= Cards.Count) i = Cards.Count - 1;
                return Cards[i];
            }
        }

        internal sealed class SpendState
        {
            internal readonly List<string> Ledger = new List<string>();
            internal void Reset() { Ledger.Clear(); }
        }

        internal sealed class SeqState
        {
            internal uint Seed;
            internal int OpeningDraws;
            /// <summary>
            /// SetAt maps a zero-based set index to its announced card names. A null result means
            /// no set exists at that index.
            /// </summary>
            internal Func<int, string[]> SetAt;
            /// <summary>
            /// Names of no-repeat cards already used outside the current ledger.
            /// </summary>
            internal ICollection<string> UsedNoRepeatFold;
        }

        internal sealed class OfferEntry
        {
            internal int K;
            internal readonly List<string> Names = new List<string>();
        }

        internal sealed class FfaOfferRecord
        {
            internal string Epoch = "";
            internal int Game;
            internal int Cycle;
            internal char Rule = 's';
            internal readonly List<string> Ledger = new List<string>();
            /// <summary>
            /// A sorted dictionary keeps entries in ascending pid order for Encode, Audit and
            /// AdoptRecord.
            /// </summary>
            internal readonly SortedDictionary<int, OfferEntry> Entries = new SortedDictionary<int, OfferEntry>();
            /// <summary>
            /// Returns null when the player has no entry or an empty list.
            /// </summary>
            internal string FirstOf(int pid) { OfferEntry e; return Entries.TryGetValue(pid, out e) && e.Names.Count > 0 ? e.Names[0] : null; }
            /// <summary>
            /// Returns a copy, so callers can change it without touching the record.
            /// </summary>
            internal List<string> ListOf(int pid) { OfferEntry e; return Entries.TryGetValue(pid, out e) ? new List<string>(e.Names) : null; }
        }

        internal sealed class GrantView
        {
            internal Func<int, bool> HasKeptBody;
        }
    }
}
