/*
 * Builds a bounded, ordered text record of how cards were dealt, picked and applied in one game,
 * together with the census text and digest of a card pool and the signed envelope around a
 * finished record. A CardGame receives events in order: OpenPhase, then Spawn and EndPick calls
 * that open and close hands, then DonePicking, Apply and Close. Each of those event methods
 * returns at once after Seal. Record turns the collected phases, hands, held lists and applies
 * into an ordered object, and keeps only the cards that its surviving entries refer to. Budget
 * trims that object to a byte limit. Canonical and Envelope then hash and wrap the resulting text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CompetitiveRounds
{
    /// <summary>
    /// The pure side of the card-draw evidence record: census text and its
    /// digest, the per-game collector, the one-record byte-budget trimmer,
    /// and the canonical preimage and envelope. No Unity here.
    /// </summary>
    internal static class CardDrawEvidenceCore
    {
        /// <summary>
        /// SCHEMA is written as the record's "schema" field, and CONTRACT as the envelope's
        /// "contract" field.
        /// </summary>
        internal const int SCHEMA = 1;
        internal const int CONTRACT = 2;
        /// <summary>
        /// This is the default limit for Budget, and also the UTF-8 size ceiling that Envelope
        /// enforces on the record text.
        /// </summary>
        internal const int RECORD_MAX_BYTES = 8192;
        /// <summary>
        /// Caps the listed slots and the listed spawns of each hand. It is also the length limit
        /// for the first two build parts of a profile.
        /// </summary>
        internal const int SL_CAP = 16;
        /// <summary>
        /// HD_CAP, PH_CAP and AP_CAP bound the hands, phases and applies a CardGame keeps. Entries
        /// past those caps are only counted, in HdOmit, PhOmit and ApOmit.
        /// </summary>
        internal const int HD_CAP = 40;
        internal const int PH_CAP = 40;
        internal const int AP_CAP = 64;
        /// <summary>
        /// CARDS_CAP bounds the distinct referenced card indices that Record keeps, lowest indices
        /// first. HELD_CAP bounds each seat's opening held list in the CardGame constructor.
        /// </summary>
        internal const int CARDS_CAP = 128;
        internal const int HELD_CAP = 64;
        /// <summary>
        /// Po entries past PO_CAP are dropped in the constructor and are not counted anywhere.
        /// NAME_CAP truncates card names in Record.
        /// </summary>
        internal const int PO_CAP = 8;
        internal const int NAME_CAP = 64;
        /// <summary>
        /// This is the most readings SrcMask accepts, which keeps every bit shift it makes below
        /// 30.
        /// </summary>
        internal const int SRC_SLOTS = 30;
        /// <summary>The ceiling every published count is clamped to.</summary>
        internal const long BIG = 10000000L;
        /// <summary>
        /// Starts the colon-separated preimage that Canonical builds.
        /// </summary>
        internal const string CANON_PREFIX = "card-evidence:v1:";
        internal const int COLLECTORS = 6;
        /// <summary>The incomplete-reasons bitfield.</summary>
        internal const int INC_FIRST = 1;
        internal const int INC_LOST = 2;
        internal const int INC_FAULT = 4;
        /// <summary>The pool-state labels; a capture that did not run is
        /// `not_run`.</summary>
        internal const string POOL_OK = "ok";
        internal const string POOL_COLLISION = "collision";
        internal const string POOL_CHANGED = "changed";
        internal const string POOL_NOT_RUN = "not_run";
        /// <summary>apply outcomes: a skipped and a faulted apply are
        /// counted apart, and only a done apply is recorded.</summary>
        internal const int APPLY_DONE = 0;
        internal const int APPLY_SKIPPED = 1;
        /// <summary>
        /// Apply counts every outcome other than APPLY_DONE and APPLY_SKIPPED as faulted, not only
        /// this exact value.
        /// </summary>
        internal const int APPLY_FAULTED = 2;
        /// <summary>The semantics tag written into the profile.</summary>
        internal const string SEMANTICS = "cd-sem:2";
        /// <summary>
        /// The length limit that Printable applies to the profile's rules text.
        /// </summary>
        internal const int RULES_CAP = 32;

        /// <summary>
        /// Lists the fields in the same order as Budget's size array, where a tie in size goes to
        /// the earlier field.
        /// </summary>
        internal static readonly string[] TRIM_ORDER = new string[] { "ap", "cards", "held0", "ph", "hd" };
        internal static readonly string[] RECORD_KEYS = new string[] { "schema", "g", "ns", "pool", "prof", "po", "sc", "inc", "cards", "held0", "ph", "hd", "ap", "apx", "tot", "cost", "omit" };

        /// <summary>poolState join: the higher-ranked state wins --
        /// `not_run` over `collision` over `changed` over `ok`.</summary>
        internal static string WorstPool(string a, string b)
        {
            // A tie keeps a. An unrecognised label ranks highest and comes out as not_run, so
            // WorstPool("ok", "bogus") returns "not_run".
            return PoolRank(a) >= PoolRank(b) ? PoolStateOf(a) : PoolStateOf(b);
        }

        private static int PoolRank(string s)
        {
            // Any label other than the three known ones, null included, ranks 3.
            return s == POOL_COLLISION ? 2 : s == POOL_CHANGED ? 1 : s == POOL_OK ? 0 : 3;
        }

        private static long Clamp(long v, long lo, long hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        private static long Cnt(long v)
        {
            // Every published count passes through here, so a negative becomes 0 and anything past
            // BIG becomes BIG.
            return Clamp(v, 0, BIG);
        }

        /// <summary>A card as the census reads it.</summary>
        internal sealed class CensusCard
        {
            internal string Name;
            internal int Rarity;
            internal bool AllowMultiple;
            internal string[] Categories;
            internal string[] Blacklisted;
            internal bool Lock;
        }

        /// <summary>The census blob's exact text: cards in index order,
        /// fields as given (categories/blacklists as name arrays, a missing
        /// array as null).</summary>
        internal static string CensusText(IList<CensusCard> cards)
        {
            // Each card becomes a six-element array: name, rarity, allow-multiple as 0/1,
            // categories, blacklist, lock as 0/1. A null card yields ["", 0, 0, null, null, 0], so
            // it still occupies its index position.
            List<object> list = new List<object>(cards != null ? cards.Count : 0);
            if (cards != null)
            {
                foreach (CensusCard c in cards)
                    list.Add(new List<object> { c != null && c.Name != null ? c.Name : "", (long)(c != null ? c.Rarity : 0), c != null && c.AllowMultiple ? 1L : 0L, Names(c != null ? c.Categories : null), Names(c != null ? c.Blacklisted : null), c != null && c.Lock ? 1L : 0L });
            }
            // The card list is wrapped in an object with "census": 1 ahead of it.
            return SeatEvidenceCore.Json(new SeatEvidenceCore.JObj().Add("census", 1L).Add("cards", list));
        }

        private static object Names(string[] a)
        {
            // A missing array stays null rather than becoming an empty list, so the census can
            // tell missing arrays from empty ones. Names inside an array are copied as they are,
            // nulls included.
            if (a == null) return null;
            List<object> l = new List<object>(a.Length);
            foreach (string n in a) l.Add(n);
            return l;
        }

        /// <summary>sha256 of the census text's ASCII bytes.</summary>
        internal static string CensusDigest(string censusText)
        {
            // Encoding.ASCII turns each non-ASCII character into '?', so texts that differ only in
            // such characters hash alike. A null text is hashed as empty text.
            return SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(censusText ?? ""));
        }

        /// <summary>The category-name ambiguity check: one name bound to two
        /// different category indices across the scanned set is a
        /// collision.</summary>
        internal static bool CategoryNameCollision(IList<KeyValuePair<int, string>> cats)
        {
            // Only the first index seen for each name is remembered. A repeat with the same index
            // passes, so (3,"A"),(3,"A") gives false while (3,"A"),(5,"A") gives true. Null names
            // are skipped, and a null list is no collision.
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);
            if (cats == null) return false;
            foreach (System.Collections.Generic.KeyValuePair<int, string> kv in cats)
            {
                if (kv.Value == null) continue;
                int prev;
                if (seen.TryGetValue(kv.Value, out prev))
                {
                    if (prev != kv.Key) return true;
                    continue;
                }
                seen[kv.Value] = kv.Key;
            }
            return false;
        }

        /// <summary>The printable clamp: printable ASCII (0x20..0x7E, never
        /// '"' or '\\') within `max` chars, or "".</summary>
        internal static string Printable(string s, int max)
        {
            // The result is all or nothing: an over-long string, or a single bad character, yields
            // "" rather than a shortened string. For example, Printable("abc", 2) is "".
            if (s == null || s.Length > max) return "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 0x20 || c > 0x7e || c == '"' || c == '\\') return "";
            }
            return s;
        }

        private static string PoolStateOf(string s)
        {
            // Any label outside the three known ones, null included, is reported as not_run.
            return s == POOL_OK || s == POOL_COLLISION || s == POOL_CHANGED ? s
                : POOL_NOT_RUN;
        }

        /// <summary>The record's omit counters, each clamped: cards, held0
        /// per stream, phases, hands, applies, pick slots, spawns.</summary>
        internal static SeatEvidenceCore.JObj Omit(long cards,
            long held0a, long held0b, long ph, long hd, long ap, long sl,
            long sp)
        {
            // Key order is fixed, and Budget reads these exact keys back, with held0 as a
            // two-element array of per-seat counts.
            return new SeatEvidenceCore.JObj().Add("cards", Cnt(cards))
                .Add("held0", new long[] { Cnt(held0a), Cnt(held0b) }).Add("ph", Cnt(ph))
                .Add("hd", Cnt(hd)).Add("ap", Cnt(ap)).Add("sl", Cnt(sl))
                .Add("sp", Cnt(sp));
        }

        /// <summary>Is `b` an ordered prefix of `a`?</summary>
        private static bool SamePrefix(System.Collections.Generic.List<long> a,
            System.Collections.Generic.List<long> b)
        {
            // A shorter a cannot hold all of b, so it fails before any element is compared.
            if (a.Count < b.Count) return false;
            for (int i = 0; i < b.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>The generation mask: bit i = the gap between reading i
        /// and the next reading (or the closing count) is exactly one.
        /// -1 on a null or overflowing read, a negative value, or a gap
        /// other than 0 or 1.</summary>
        internal static long SrcMask(IList<int> readings, int closing)
        {
            // A null list, a negative closing count, or more than SRC_SLOTS readings gives -1. An
            // empty list with a valid closing count gives mask 0.
            if (readings == null || closing < 0 || readings.Count > SRC_SLOTS) return -1;
            long m = 0;
            for (int i = 0; i < readings.Count; i++)
            {
                // Each reading is compared with the next one, and the last reading is compared
                // with the closing count.
                int s0 = readings[i], s1 = i + 1 < readings.Count ? readings[i + 1] : closing;
                if (s0 < 0 || s1 < 0) return -1;
                int gap = s1 - s0;
                // For example, readings [4,5,5] with closing 6 give gaps 1, 0, 1, so bits 0 and 2
                // are set and the mask is 5. Any gap of 2 or more, or a negative gap, gives -1.
                if (gap == 1) m |= 1L << i;
                else if (gap != 0) return -1;
            }
            return m;
        }

        /// <summary>The generation classifier: 0 = vanilla (empty mask),
        /// 1 = within the opening draws, 2 = past them, -1 = unknown.</summary>
        internal static int Gen(long src, int sq, int openingDraws)
        {
            // An invalid mask stays unknown. A zero mask means no reading advanced, which is class
            // 0 whatever sq is.
            if (src < 0) return -1;
            if (src == 0) return 0;
            // A non-zero mask needs a positive sq. With mask 5, sq 3 and openingDraws 5 the result
            // is 1; with sq 6 it is 2; with sq 0 it is -1.
            if (sq < 1) return -1;
            return sq <= openingDraws ? 1 : 2;
        }

        /// <summary>The byte-budget trimmer: while the serialised record is
        /// over `limit`, drop the last element of the largest trimmable
        /// field (a card only when no kept entry refers to it), counting
        /// each cut in the omit counters. The length is kept arithmetically
        /// from the element lengths and checked against the final
        /// text.</summary>
        internal static string Budget(SeatEvidenceCore.JObj rec, int limit = RECORD_MAX_BYTES)
        {
            // The casts expect the shape Record produces: omit counters as longs, held0 as a
            // two-entry list of List<long> or null, and hand entries with their slot and spawn
            // lists at positions 6 and 8.
            SeatEvidenceCore.JObj omit = (SeatEvidenceCore.JObj)rec.Get("omit");
            long oCards = (long)omit.Get("cards");
            long oPh = (long)omit.Get("ph");
            long oHd = (long)omit.Get("hd");
            long oAp = (long)omit.Get("ap");
            // The held0 counter array is cloned so that incrementing it does not alter the array
            // inside rec's omit object.
            long[] oHeld = (long[])((long[])omit.Get("held0")).Clone();
            long oSl = (long)omit.Get("sl");
            long oSp = (long)omit.Get("sp");
            // The trimmable arrays are copied, so removals here leave rec's own lists as they
            // were.
            List<object> ap = new List<object>((IEnumerable<object>)rec.Get("ap"));
            List<object> cards = new List<object>((IEnumerable<object>)rec.Get("cards"));
            List<object> held = (List<object>)rec.Get("held0");
            List<long> h0 = held[0] != null ? new List<long>((List<long>)held[0]) : null;
            List<long> h1 = held[1] != null ? new List<long>((List<long>)held[1]) : null;
            List<object> ph = new List<object>((IEnumerable<object>)rec.Get("ph"));
            List<object> hd = new List<object>((IEnumerable<object>)rec.Get("hd"));
            // Counts, per card index, how many kept hand slots, hand spawns, held entries and
            // applies refer to it. A card may only be dropped once its count reaches zero.
            Dictionary<long, int> refs = new Dictionary<long, int>();
            Action<long, int> addRef = (ix, d) =>
            {
                // Negative indices mark unknown cards, which have no card entry, so they are not
                // counted.
                if (ix < 0) return;
                int n;
                refs.TryGetValue(ix, out n);
                refs[ix] = n + d;
            };
            foreach (object entry in hd) HandRefs(entry, addRef, 1);
            if (h0 != null)
                foreach (long ix in h0) addRef(ix, 1);
            if (h1 != null)
                foreach (long ix in h1) addRef(ix, 1);
            foreach (object o in ap) addRef(((long[])o)[1], 1);
            // Each element's serialised length is measured once. Removals then keep these lists in
            // step with their arrays.
            List<int> lenAp = Lens(ap);
            List<int> lenCards = Lens(cards);
            List<int> lenPh = Lens(ph);
            List<int> lenHd = Lens(hd);
            List<int> lenH0 = h0 != null ? LongLens(h0) : new List<int>();
            List<int> lenH1 = h1 != null ? LongLens(h1) : new List<int>();
            // outp copies rec's keys and values in order, so later Set calls change outp only and
            // keep the key order.
            SeatEvidenceCore.JObj outp = new SeatEvidenceCore.JObj();
            for (int i = 0; i < rec.Keys.Count; i++)
                outp.Add(rec.Keys[i], rec.Values[i]);
            // Serialises the record with every trimmable array empty and the current omit
            // counters. It is rebuilt each round because a counter growing from 9 to 10 adds a
            // character.
            Func<long> skeleton = () =>
            {
                outp.Set("ap", new List<object>());
                outp.Set("cards", new List<object>());
                outp.Set("ph", new List<object>());
                outp.Set("hd", new List<object>());
                outp.Set("held0", new List<object> { h0 != null ? new List<long>() : null, h1 != null ? new List<long>() : null });
                outp.Set("omit", Omit(oCards, oHeld[0], oHeld[1], oPh, oHd, oAp, oSl, oSp));
                return SeatEvidenceCore.Json(outp).Length;
            };
            // The arithmetic assumes the serialiser writes an array's elements joined by single
            // separators inside the skeleton's brackets. The check after the loop throws if that
            // ever disagrees.
            Func<long> total = () => skeleton() + Content(lenAp) + Content(lenCards)
                + Content(lenH0) + Content(lenH1) + Content(lenPh) + Content(lenHd);
            long len = total();
            for (; len > limit; len = total())
            {
                // Scans from the end for the last card whose index, held at element 0, has no
                // remaining references. Referenced cards behind it are stepped over.
                int freeCard = -1;
                for (int k = cards.Count - 1; k >= 0; k--)
                {
                    int n;
                    refs.TryGetValue((long)((List<object>)cards[k])[0], out n);
                    if (n <= 0)
                    {
                        freeCard = k;
                        break;
                    }
                }
                int heldCount = (h0 != null ? h0.Count : 0) + (h1 != null ? h1.Count : 0);
                // The cards size is -1 when no card is free, so cards cannot be picked until other
                // cuts release a reference.
                int[] sizes = { ap.Count, freeCard >= 0 ? cards.Count : -1, heldCount, ph.Count, hd.Count };
                int pick = -1;
                // Strictly greater is required, so ties go to the earlier field. With ap 10, free
                // cards 12, held 12, ph 3 and hd 5, cards is picked.
                for (int k = 0; k < sizes.Length; k++)
                    if (sizes[k] > 0 && (pick < 0 || sizes[k] > sizes[pick])) pick = k;
                // Reached when all trimmable arrays are empty, or when only referenced cards
                // remain with everything else empty.
                if (pick < 0)
                    throw new InvalidOperationException("the fixed fields alone exceed the limit");
                switch (pick)
                {
                    case 0:
                        // Dropping the last apply releases its card reference, which can make that
                        // card free in a later round.
                        addRef(((long[])ap[ap.Count - 1])[1], -1);
                        ap.RemoveAt(ap.Count - 1);
                        lenAp.RemoveAt(lenAp.Count - 1);
                        oAp++;
                        break;
                    case 1:
                        // Removes the free card found above, which need not be the last card.
                        cards.RemoveAt(freeCard);
                        lenCards.RemoveAt(freeCard);
                        oCards++;
                        break;
                    case 2:
                        // The second seat's held list is trimmed before the first seat's list.
                        if (h1 != null && h1.Count > 0)
                        {
                            addRef(h1[h1.Count - 1], -1);
                            h1.RemoveAt(h1.Count - 1);
                            lenH1.RemoveAt(lenH1.Count - 1);
                            oHeld[1]++;
                        }
                        else
                        {
                            addRef(h0[h0.Count - 1], -1);
                            h0.RemoveAt(h0.Count - 1);
                            lenH0.RemoveAt(lenH0.Count - 1);
                            oHeld[0]++;
                        }
                        break;
                    case 3:
                        // Phases hold no card references, so no counts change here.
                        ph.RemoveAt(ph.Count - 1);
                        lenPh.RemoveAt(lenPh.Count - 1);
                        oPh++;
                        break;
                    default:
                        // Releases every slot and spawn reference of the dropped hand.
                        HandRefs(hd[hd.Count - 1], addRef, -1);
                        hd.RemoveAt(hd.Count - 1);
                        lenHd.RemoveAt(lenHd.Count - 1);
                        oHd++;
                        break;
                }
            }
            // The trimmed arrays and final counters replace the skeleton's empty ones before the
            // real serialisation.
            outp.Set("ap", ap);
            outp.Set("cards", cards);
            outp.Set("ph", ph);
            outp.Set("hd", hd);
            outp.Set("held0", new List<object> { h0, h1 });
            outp.Set("omit", Omit(oCards, oHeld[0], oHeld[1], oPh, oHd, oAp, oSl, oSp));
            string text = SeatEvidenceCore.Json(outp);
            // The real text must match the tracked length exactly. Otherwise the record could
            // exceed the limit unnoticed.
            if (text.Length != len)
                throw new InvalidOperationException("budgeter length bookkeeping disagrees with the text");
            return text;
        }

        private static void HandRefs(object entry, Action<long, int> addRef, int d)
        {
            List<object> hand = (List<object>)entry;
            // Hand entries keep shown slots at position 6 and listed spawns at position 8, as
            // CloseHand builds them.
            foreach (long ix in (List<long>)hand[6]) addRef(ix, d);
            foreach (long ix in (List<long>)hand[8]) addRef(ix, d);
        }

        private static List<int> Lens(List<object> l)
        {
            List<int> lens = new List<int>(l.Count);
            foreach (object o in l) lens.Add(SeatEvidenceCore.Json(o).Length);
            return lens;
        }

        private static List<int> LongLens(List<long> l)
        {
            List<int> lens = new List<int>(l.Count);
            foreach (long v in l) lens.Add(SeatEvidenceCore.Json(v).Length);
            return lens;
        }

        /// <summary>The serialised content length of an array: the element
        /// lengths plus the separators between them.</summary>
        private static long Content(List<int> lens)
        {
            long sum = 0;
            for (int i = 0; i < lens.Count; i++) sum += lens[i];
            // The separators number one fewer than the elements. For example, lengths [3,5,2] give
            // 10 + 2 = 12, and an empty list gives 0.
            return sum + (lens.Count > 0 ? lens.Count - 1 : 0);
        }

        /// <summary>The canonical preimage the host signs.</summary>
        internal static string Canonical(string seat, string other, string stable, string attach, string recordText)
        {
            // The result is the prefix, then both seats, then the SHA-256 hex of the stable key,
            // the attach key and the record text, all joined by ':'.
            return CANON_PREFIX + seat + ":" + other + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(stable)) + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(attach)) + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(recordText));
        }

        /// <summary>The signed envelope, or null when any field fails its
        /// shape check.</summary>
        internal static string Envelope(string seat, string other, string stable, string attach, string recordText, string sig)
        {
            // Both seats must pass the id shape check and must differ from each other.
            if (!SeatEvidenceCore.IsSteamId(seat) || !SeatEvidenceCore.IsSteamId(other) || seat == other) return null;
            if (!SeatEvidenceCore.IsAttachKey(stable, attach)) return null;
            // The UTF-8 size is checked first. After the loop every character is printable ASCII,
            // so the byte count equals the character count.
            if (recordText == null || recordText.Length == 0 || Encoding.UTF8.GetByteCount(recordText) > RECORD_MAX_BYTES) return null;
            for (int i = 0; i < recordText.Length; i++)
            {
                char c = recordText[i];
                if (c > 0x7e || c < 0x20) return null;
            }
            // Only the signature's length is checked here, not its characters.
            if (sig == null || sig.Length != 64) return null;
            // Fields are written in a fixed order, with the record embedded as a string value.
            return SeatEvidenceCore.Json(new SeatEvidenceCore.JObj().Add("contract", (long)CONTRACT)
                .Add("seat_steam_id", seat).Add("other_steam_id", other).Add("stable_game_key", stable)
                .Add("attach_key", attach).Add("record", recordText).Add("sig", sig));
        }

        /// <summary>
        /// OpenHand reads these facts only when a Spawn or EndPick opens a hand. Facts passed with
        /// later events of the same hand are ignored.
        /// </summary>
        internal struct DealFacts
        {
            internal int Gl;
            internal long Hn;
            internal int Sq;

            internal DealFacts(int gl, long hn, int sq)
            {
                Gl = gl;
                Hn = hn;
                Sq = sq;
            }
        }

        internal sealed class Profile
        {
            /// <summary>
            /// The defaults describe a profile with no hashes and empty build and rules parts.
            /// </summary>
            internal string GameSha = "";
            internal string GameState = "no_location";
            internal string ModSha = "";
            internal string ModState = "no_location";
            internal string[] Build = new string[] { "", "", "" };
            internal string Rules = "";

            internal List<object> ToList()
            {
                // A hash is published only when its state is "ok" and it is exactly 64 characters
                // long. An "ok" state with a wrong-length hash is reported as no_location.
                bool gameOk = GameState == POOL_OK && GameSha != null && GameSha.Length == 64;
                bool modOk = ModState == POOL_OK && ModSha != null && ModSha.Length == 64;
                string[] build = Build ?? new string[0];
                // The list holds nine elements: game hash and state, mod hash and state, three
                // build parts, the semantics tag, then the rules text.
                return new List<object> { gameOk ? GameSha : "", HashState(gameOk, GameState), modOk ? ModSha : "", HashState(modOk, ModState), BuildPart(build, 0, SL_CAP), BuildPart(build, 1, SL_CAP), BuildPart(build, 2, 12), SEMANTICS, Printable(Rules, RULES_CAP) };
            }

            private static string HashState(bool ok, string state)
            {
                // Only "read_failed" survives as a failure label. Any other state that is not ok
                // becomes no_location.
                if (ok) return POOL_OK;
                return state == "read_failed" ? "read_failed" : "no_location";
            }

            private static string BuildPart(string[] b, int i, int max)
            {
                // A missing or rejected part becomes "". The third part is limited to 12
                // characters rather than SL_CAP.
                string part = i < b.Length ? b[i] : null;
                return SeatEvidenceCore.IsBuildPart(part, max) ? part : "";
            }
        }

        /// <summary>
        /// Accumulates one hand between its first Spawn or EndPick and CloseHand. The -1 values,
        /// and -2 for Pk, mean a value was not supplied.
        /// </summary>
        private sealed class Hand
        {
            internal int O;
            internal int K;
            internal int W;
            internal long An;
            internal long SlN;
            internal bool HasEndPick;
            internal bool Foreign;
            internal bool CreatorUnknown;
            internal int Wp = -1;
            internal int Pk = -2;
            internal int Pi = -1;
            internal int Vid = -1;
            internal int Gl = -1;
            internal int Sq = -1;
            internal int SenderOk = -1;
            internal long Hn = -1;
            /// <summary>
            /// Spawns and Shared run in parallel. Each spawn appends the sharedNow reading taken
            /// with it, which SrcMask later turns into a mask.
            /// </summary>
            internal List<long> Sl = new List<long>();
            internal readonly List<long> Spawns = new List<long>();
            internal readonly List<int> Shared = new List<int>();
        }

        /// <summary>The per-game collector: phases, hands (spawns and the
        /// closing pick), applies and per-seat totals.</summary>
        internal sealed class CardGame
        {
            internal readonly int G;
            internal readonly int Ns;
            internal readonly int PoolN;
            internal readonly int OpeningDraws;
            /// <summary>
            /// Digest, PoolState and Inc stay writable after construction and are read only when
            /// Record runs.
            /// </summary>
            internal string Digest;
            internal string PoolState;
            internal int Inc;
            private bool _sealed;
            private readonly string[] _canon;
            private readonly int[] _rar;
            /// <summary>
            /// Counts entries dropped at the caps, so the record can report how much it left out.
            /// </summary>
            internal long PhOmit;
            internal long HdOmit;
            internal long ApOmit;
            internal long SlOmit;
            internal long SpOmit;
            /// <summary>
            /// Skipped and faulted applies are only counted and never enter Ap.
            /// </summary>
            internal long ApSkipped;
            internal long ApFaulted;
            /// <summary>
            /// Counts the hands opened in the current phase.
            /// </summary>
            private int _phaseDeals;
            /// <summary>
            /// Points at the current phase's array inside Ph so that later deal counts and the done
            /// flag update it in place. It is null when the phase was over the cap, so those
            /// updates are dropped.
            /// </summary>
            private long[] _phase;
            private bool _phaseOpen;
            private Hand _hand;
            /// <summary>
            /// Advances for every phase, omitted ones included, so ordinals keep counting across
            /// gaps in Ph.
            /// </summary>
            private int _phaseOrd = -1;
            private int _phaseW = -1;

            internal readonly List<long> Po = new List<long>();
            /// <summary>
            /// A null entry means no list was supplied for that seat, as distinct from an empty
            /// one.
            /// </summary>
            internal readonly List<long>[] Held0 = new List<long>[2];
            internal readonly long[] Held0Omit = new long[2];
            internal readonly List<long[]> Ph = new List<long[]>();
            internal readonly List<object> Hd = new List<object>();
            internal readonly List<long[]> Ap = new List<long[]>();
            /// <summary>
            /// Per-seat columns: phases, hands, spawns, end picks, done applies, unknown slots, and
            /// inconsistent hands.
            /// </summary>
            internal readonly long[][] Tot = new long[][] { new long[7], new long[7] };
            /// <summary>
            /// Per-seat done applies. Each new hand snapshots this value as the count of applies
            /// made before it.
            /// </summary>
            internal readonly long[] AppsTo = new long[2];

            internal bool Sealed { get { return _sealed; } }
            internal bool PhaseOpen { get { return _phaseOpen; } }
            /// <summary>
            /// True when a phase is open and no hand is pending, so the next Spawn or EndPick will
            /// open a hand from its DealFacts.
            /// </summary>
            internal bool WantsFacts { get { return _phaseOpen && _hand == null; } }

            internal CardGame(int g, int ns, int openingDraws, int poolN, string digest, string[] canon, int[] rar, IList<int> po, IList<int>[] held0)
            {
                G = g;
                Ns = ns;
                OpeningDraws = openingDraws;
                PoolN = poolN;
                Digest = digest ?? "";
                // The pool starts as ok only when the digest is 64 characters long. Otherwise it
                // is not_run.
                PoolState = Digest.Length == 64 ? POOL_OK : POOL_NOT_RUN;
                _canon = canon ?? new string[0];
                _rar = rar ?? new int[0];
                if (po != null)
                {
                    // Each value is clamped to -1..1, and only the first PO_CAP values are kept.
                    for (int i = 0; i < po.Count && i < PO_CAP; i++)
                        Po.Add(Clamp(po[i], -1, 1));
                }
                for (int w = 0; w < 2; w++)
                {
                    IList<int> src = held0 != null && held0.Length > w ? held0[w] : null;
                    if (src == null)
                    {
                        Held0[w] = null;
                        continue;
                    }
                    List<long> list = new List<long>();
                    for (int i = 0; i < src.Count; i++)
                    {
                        // Indices are normalised by Ix. Entries past HELD_CAP are counted per seat
                        // instead of stored.
                        if (list.Count < HELD_CAP) list.Add(Ix(src[i]));
                        else Held0Omit[w]++;
                    }
                    Held0[w] = list;
                }
            }

            private long Ix(long ix)
            {
                // With PoolN 50, index 49 is kept while 50 and -3 both become -1.
                return ix < 0 || ix >= PoolN ? -1 : ix;
            }

            internal void Seal()
            {
                // Nothing clears the flag. Record still works afterwards, so a sealed game can
                // still be published.
                _sealed = true;
            }

            internal void OpenPhase(int w, int picks, int rs, int ro, int sharedNow)
            {
                if (_sealed) return;
                // Any pending hand is closed first, against the reading passed here, so its mask
                // ends at this phase boundary.
                CloseHand(sharedNow);
                _phaseOrd++;
                _phaseW = w == 0 || w == 1 ? w : -1;
                _phaseDeals = 0;
                _phaseOpen = true;
                // The phase array holds ordinal, seat, picks, rs, ro, deals so far, and a done
                // flag that DonePicking sets.
                long[] phase = new long[] { Clamp(_phaseOrd, 0, 999), _phaseW, Clamp(picks, -9, 99), Clamp(rs, 0, 99), Clamp(ro, 0, 99), 0, 0 };
                if (Ph.Count < PH_CAP)
                {
                    Ph.Add(phase);
                    _phase = phase;
                }
                else
                {
                    PhOmit++;
                    _phase = null;
                }
                // Phases are counted in the totals even when they are omitted from Ph.
                if (_phaseW >= 0) Tot[_phaseW][0]++;
            }

            private void OpenHand(DealFacts f)
            {
                // K is the hand's position within its phase. An is the seat's done applies so far.
                // Sq is kept only for hands of seat 0.
                _hand = new Hand
                {
                    O = _phaseOrd,
                    K = _phaseDeals,
                    W = _phaseW,
                    An = _phaseW >= 0 ? AppsTo[_phaseW] : -1,
                    Hn = f.Hn < 0 ? -1 : f.Hn,
                    Gl = f.Gl == 0 || f.Gl == 1 ? f.Gl : -1,
                    Sq = _phaseW == 0 && f.Sq >= 0 ? f.Sq : -1
                };
                _phaseDeals++;
                // The phase's deal count is updated in place, through the reference also held in
                // Ph.
                if (_phase != null) _phase[5] = Clamp(_phaseDeals, 0, 999);
                if (_phaseW >= 0) Tot[_phaseW][1]++;
            }

            internal void Spawn(int ix, int creator, DealFacts f, int sharedNow)
            {
                if (_sealed || !_phaseOpen) return;
                if (_hand == null) OpenHand(f);
                // A foreign creator marks the whole hand and stores no spawn.
                if (creator == 0)
                {
                    _hand.Foreign = true;
                    return;
                }
                // An unknown creator still records the spawn, but the hand's ownership becomes
                // unknown.
                if (creator < 0) _hand.CreatorUnknown = true;
                _hand.Spawns.Add(Ix(ix));
                _hand.Shared.Add(sharedNow);
                if (_hand.W >= 0) Tot[_hand.W][2]++;
            }

            internal void EndPick(IList<long> slots, int pi, int vid, int pk, int wp, int senderOk, DealFacts f, int sharedNow)
            {
                // Passes the list's own length as the total slot count.
                EndPick(slots, slots != null ? slots.Count : 0, pi, vid, pk, wp, senderOk, f, sharedNow);
            }

            internal void EndPick(IList<long> slots, long n, int pi, int vid, int pk, int wp, int senderOk, DealFacts f, int sharedNow)
            {
                if (_sealed || !_phaseOpen) return;
                if (_hand == null) OpenHand(f);
                Hand hand = _hand;
                hand.HasEndPick = true;
                // The slot list is rebuilt from scratch, with out-of-range indices stored as -1.
                hand.Sl = new List<long>();
                if (slots != null)
                {
                    for (int i = 0; i < slots.Count; i++) hand.Sl.Add(Ix(slots[i]));
                }
                // The count is the larger of n and the slots listed. For example, n = 5 with 3
                // slots gives 5, and n = 1 with 3 slots gives 3.
                hand.SlN = n > hand.Sl.Count ? n : hand.Sl.Count;
                hand.Pi = pi;
                hand.Vid = vid;
                hand.Pk = pk;
                hand.Wp = wp == 0 || wp == 1 ? wp : -1;
                hand.SenderOk = senderOk == 0 || senderOk == 1 ? senderOk : -1;
                if (hand.W >= 0) Tot[hand.W][3]++;
                // Closing here means the next Spawn in the phase opens a new hand.
                CloseHand(sharedNow);
            }

            internal void DonePicking(int sharedNow)
            {
                if (_sealed || !_phaseOpen) return;
                CloseHand(sharedNow);
                // After this, Spawn and EndPick are ignored until the next OpenPhase.
                if (_phase != null) _phase[6] = 1;
                _phaseOpen = false;
            }

            internal void Apply(int w, int ix, int kind, int vid, int outcome)
            {
                if (_sealed) return;
                // Apply does not need an open phase. Only done applies reach the totals and Ap.
                if (outcome != APPLY_DONE)
                {
                    if (outcome == APPLY_SKIPPED) ApSkipped++;
                    else ApFaulted++;
                    return;
                }
                int seat = w == 0 || w == 1 ? w : -1;
                if (seat >= 0)
                {
                    AppsTo[seat]++;
                    Tot[seat][4]++;
                }
                if (Ap.Count < AP_CAP)
                    Ap.Add(new long[] { seat, Ix(ix), kind == 1 ? 1 : 0, Clamp(vid, -1, int.MaxValue) });
                else
                    ApOmit++;
            }

            internal void Close(int sharedNow)
            {
                if (_sealed) return;
                // Closes the pending hand and the phase without sealing, so a later OpenPhase can
                // continue collecting.
                CloseHand(sharedNow);
                _phaseOpen = false;
            }

            private void CloseHand(int sharedNow)
            {
                Hand hand = _hand;
                if (hand == null) return;
                _hand = null;
                // A hand with an end pick shows its slots and their declared count. Otherwise it
                // shows its spawns.
                List<long> shown = hand.HasEndPick ? hand.Sl : hand.Spawns;
                long count = hand.HasEndPick ? hand.SlN : hand.Spawns.Count;
                // A hand is consistent when it has no spawns, or when the spawn count equals the
                // count and the shown list is a prefix of the spawns. For example, spawns [3,7,9]
                // with slots [3,7] and count 3 pass, while slots [3,9,7] fail.
                bool consistent = hand.Spawns.Count == 0 || hand.Spawns.Count == count && SamePrefix(hand.Spawns, shown);
                // Unknown slots are those never listed plus those listed as -1. For example, count
                // 5 with shown [2,-1,4] gives 2 + 1 = 3.
                long unknown = count - shown.Count;
                for (int i = 0; i < shown.Count; i++)
                    if (shown[i] < 0) unknown++;
                long src = -1;
                int gen = -1;
                // The mask and class are computed only for seat 0 hands. Other hands keep -1 for
                // both.
                if (hand.W == 0)
                {
                    src = SrcMask(hand.Shared, sharedNow);
                    gen = Gen(src, hand.Sq, OpeningDraws);
                }
                int own;
                // Ownership is 0 when the hand is foreign or the sender is reported bad, -1 when
                // anything needed is missing, and 1 only for a complete end pick with a good
                // sender.
                if (hand.Foreign || hand.HasEndPick && hand.SenderOk == 0) own = 0;
                else if (hand.CreatorUnknown || !hand.HasEndPick || hand.SenderOk < 0) own = -1;
                else own = 1;
                // Totals are updated before the cap check, so they also count hands dropped by
                // HD_CAP.
                if (hand.W >= 0)
                {
                    Tot[hand.W][5] += unknown;
                    if (!consistent) Tot[hand.W][6]++;
                }
                if (Hd.Count >= HD_CAP)
                {
                    HdOmit++;
                    return;
                }
                List<long> slots = new List<long>();
                // Only the first SL_CAP shown slots are kept. The omit count covers both those cut
                // here and those never listed.
                for (int i = 0; i < shown.Count && i < SL_CAP; i++) slots.Add(shown[i]);
                SlOmit += count - slots.Count;
                List<long> spawns = new List<long>();
                // Spawns are listed only when they disagree with the shown slots, since a
                // consistent hand's spawns repeat its slots.
                if (!consistent)
                {
                    for (int i = 0; i < hand.Spawns.Count; i++)
                    {
                        if (i < SL_CAP) spawns.Add(hand.Spawns[i]);
                        else SpOmit++;
                    }
                }
                // A hand entry has 18 elements. Slots are at position 6 and spawns at position 8,
                // which HandRefs and HandRefsOf rely on.
                Hd.Add(new List<object> { Clamp(hand.O, 0, 999), Clamp(hand.K, 0, 999), (long)hand.W, (long)hand.Wp, Clamp(hand.An, -1, BIG), Clamp(count, 0, BIG), slots, Clamp(hand.Spawns.Count, 0, BIG), spawns, Clamp(hand.Pk, -2, 999), Clamp(hand.Pi, -1, 999), (long)own, src, (long)hand.Sq, Clamp(hand.Vid, -1, int.MaxValue), (long)hand.Gl, (long)gen, Clamp(hand.Hn, -1, BIG) });
            }

            internal SeatEvidenceCore.JObj Record(string end, string profSha, string profState, int scRule, int scVerdict, long[][] cost)
            {
                // This overload fills only the game hash and state. Mod, build and rules keep the
                // profile defaults.
                return Record(end, new Profile { GameSha = profSha, GameState = profState }, scRule, scVerdict, cost);
            }

            internal SeatEvidenceCore.JObj Record(string end, Profile prof, int scRule, int scVerdict, long[][] cost)
            {
                SeatEvidenceCore.JObj rec = new SeatEvidenceCore.JObj();
                rec.Add("schema", (long)SCHEMA).Add("g", Clamp(G, 0, 9999));
                // The "end" field appears only when IsEndKind accepts the value, so the record's
                // key list can vary.
                if (SeatEvidenceCore.IsEndKind(end)) rec.Add("end", end);
                // When the first-reason bit is set, po is emptied, held0 lists become null and
                // their omit counts become 0.
                bool first = (Inc & INC_FIRST) != 0;
                bool hasDigest = Digest != null && Digest.Length == 64;
                // The digest and pool state are published only with a 64-character digest.
                // Otherwise they are "" and not_run.
                rec.Add("ns", Clamp(Ns, 0, 99))
                    .Add("pool", new List<object> { Clamp(PoolN, 0, 9999), hasDigest ? Digest : "", hasDigest ? PoolStateOf(PoolState) : POOL_NOT_RUN })
                    .Add("prof", (prof ?? new Profile()).ToList())
                    .Add("po", first ? new List<long>() : new List<long>(Po))
                    .Add("sc", new long[] { scRule == 0 || scRule == 1 ? scRule : -1, scVerdict >= 0 && scVerdict <= 2 ? scVerdict : -1 })
                    .Add("inc", (long)(Inc & 7));

                List<long> held0a = first ? null : Held0[0];
                List<long> held0b = first ? null : Held0[1];
                // Collects every non-negative card index referenced by hands, held lists and
                // applies, in ascending order.
                SortedSet<long> referenced = new SortedSet<long>();
                foreach (object entry in Hd) HandRefsOf((List<object>)entry, referenced);
                if (held0a != null)
                    foreach (long ix in held0a) if (ix >= 0) referenced.Add(ix);
                if (held0b != null)
                    foreach (long ix in held0b) if (ix >= 0) referenced.Add(ix);
                foreach (long[] apply in Ap) if (apply[1] >= 0) referenced.Add(apply[1]);

                HashSet<long> kept = new HashSet<long>();
                long cardsOmit = 0;
                // Keeps the lowest CARDS_CAP indices. For example, 130 referenced cards keep
                // indices 0..127 in sort order and count 2 as omitted.
                foreach (long ix in referenced)
                {
                    if (kept.Count < CARDS_CAP) kept.Add(ix);
                    else cardsOmit++;
                }

                long hdCut = 0;
                long apCut = 0;
                long[] heldCut = new long[2];
                List<object> hd = new List<object>();
                // A hand survives only if every card it refers to was kept. A dropped hand is
                // counted in the hd omit total.
                foreach (object entry in Hd)
                {
                    SortedSet<long> refs = new SortedSet<long>();
                    HandRefsOf((List<object>)entry, refs);
                    if (refs.IsSubsetOf(kept)) hd.Add(entry);
                    else hdCut++;
                }
                List<long>[] held = new List<long>[2];
                List<long>[] heldSource = new List<long>[] { held0a, held0b };
                for (int w = 0; w < 2; w++)
                {
                    if (heldSource[w] == null) continue;
                    held[w] = new List<long>();
                    foreach (long ix in heldSource[w])
                    {
                        // Unknown (-1) entries always stay, since they need no card entry.
                        if (ix < 0 || kept.Contains(ix)) held[w].Add(ix);
                        else heldCut[w]++;
                    }
                }
                List<object> ap = new List<object>();
                foreach (long[] apply in Ap)
                {
                    if (apply[1] < 0 || kept.Contains(apply[1])) ap.Add(apply);
                    else apCut++;
                }

                // The card list is rebuilt from what actually survived, so a kept index whose
                // referrers were all cut gets no entry.
                SortedSet<long> listed = new SortedSet<long>();
                foreach (object entry in hd) HandRefsOf((List<object>)entry, listed);
                for (int w = 0; w < 2; w++)
                {
                    if (held[w] == null) continue;
                    foreach (long ix in held[w]) if (ix >= 0) listed.Add(ix);
                }
                foreach (long[] apply in ap) if (apply[1] >= 0) listed.Add(apply[1]);

                List<object> cards = new List<object>();
                foreach (long ix in listed)
                {
                    // A missing name becomes "", names past NAME_CAP are truncated, and a missing
                    // rarity becomes -1.
                    string name = ix < _canon.Length && _canon[ix] != null ? _canon[ix] : "";
                    if (name.Length > NAME_CAP) name = name.Substring(0, NAME_CAP);
                    cards.Add(new List<object> { ix, name, (long)(ix < _rar.Length ? _rar[ix] : -1) });
                }
                List<object> held0 = new List<object> { held[0], held[1] };
                List<object> ph = new List<object>();
                // Phase arrays are cloned so later in-place updates from OpenHand or DonePicking
                // do not reach a published record.
                foreach (long[] phase in Ph) ph.Add(phase.Clone());
                List<object> tot = new List<object>();
                for (int w = 0; w < 2; w++)
                {
                    long[] row = new long[7];
                    for (int k = 0; k < 7; k++) row[k] = Cnt(Tot[w][k]);
                    tot.Add(row);
                }
                List<object> costRows = new List<object>();
                for (int r = 0; r < 6; r++)
                {
                    // Always emits six rows of five clamped counts, with missing rows or cells
                    // filled with 0.
                    long[] src = cost != null && r < cost.Length && cost[r] != null ? cost[r] : new long[5];
                    long[] row = new long[5];
                    for (int k = 0; k < 5; k++) row[k] = Cnt(k < src.Length ? src[k] : 0);
                    costRows.Add(row);
                }
                rec.Add("cards", cards).Add("held0", held0).Add("ph", ph).Add("hd", hd).Add("ap", ap)
                    .Add("apx", new long[] { Cnt(ApSkipped), Cnt(ApFaulted) }).Add("tot", tot).Add("cost", costRows)
                    .Add("omit", Omit(cardsOmit, first ? 0 : Held0Omit[0] + heldCut[0], first ? 0 : Held0Omit[1] + heldCut[1], PhOmit, HdOmit + hdCut, ApOmit + apCut, SlOmit, SpOmit));
                return rec;
            }

            private static void HandRefsOf(List<object> entry, ISet<long> into)
            {
                // Only known indices are collected, from the slot and spawn lists at positions 6
                // and 8.
                foreach (long ix in (List<long>)entry[6]) if (ix >= 0) into.Add(ix);
                foreach (long ix in (List<long>)entry[8]) if (ix >= 0) into.Add(ix);
            }
        }
    }
}
