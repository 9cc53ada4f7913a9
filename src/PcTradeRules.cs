/*
 * Builds a canonical items string from two parties' print ids and its lowercase SHA-256 hex
 * digest, formats the colon-joined trade and read strings, and holds the small decision functions
 * the trade screen uses for discovery state, polling delays, busy retries, refusal re-reads and
 * pane bucketing. TradeItems passes every id through CanonicalId, sorts each side and puts the
 * ordinally lower party first, so both parties of one trade produce the same string and digest.
 * TradeCacheFence numbers each outgoing read with Dispatch and takes a landing only when it is not
 * older than the summary or full read already held; LandSummary and LandFull let answers that bear
 * no state through without storing them. TradesEntryEdge decides when a tick on the trades view
 * owes a forced full read, and FullReadDue combines that with the 30 s cadence. SelfTest drives
 * all of these against fixed vectors and scripted or exhaustive schedules, collecting a PASS or
 * FAIL line per case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CompetitiveRounds
{
    // The client's half of peer trading: the canonical items string and its
    // digest, the signed canon strings, discovery, and the retry and re-read
    // rules the trade screen follows.
    internal static class PcTradeRules
    {
        /// <summary>
        /// Prefix of every items string; changing it changes every digest and makes the VecItems
        /// and VecDigest checks in SelfTest fail.
        /// </summary>
        internal const string ItemsVersion = "pctl1";

        /// <summary>
        /// Inclusive limit for ConfirmsArmed: a confirm exactly six seconds after arming still
        /// counts.
        /// </summary>
        internal const float ArmWindowSeconds = 6f;
        // busy is retried once, and the retry re-checks identity and compose
        // (see RetryCheck).
        internal const float BusyRetrySeconds = 2f;

        // The server's own 120/30 s pair.
        internal const float SummaryPollSeconds = 120f;
        /// <summary>
        /// Cadence of the full read: RunEdge sets the next due time to the read's time plus this,
        /// so a steady view reads at 0, 30 and 60 s.
        /// </summary>
        internal const float FullPollSeconds = 30f;

        // While "absent" keeps holding, ask again at this long interval.
        internal const float AbsentRecheckSeconds = 600f;

        // NoComposeFence is a deliberately invalid starting value for the compose
        // generation: call sites that do not compose a dialog (accept, decline,
        // cancel) arm with it, and RetryCheck then only checks identity.
        internal const int NoComposeFence = int.MinValue;

        // The canonical test vectors shared with the server.
        internal const string VecS1 = "11111111111111111";
        internal const string VecS2 = "22222222222222222";
        /// <summary>
        /// VecA to VecD are ids in different spellings (lowercase hyphenated, uppercase, braced, no
        /// hyphens), so the vectors also exercise CanonicalId.
        /// </summary>
        internal const string VecA = "0f0e0d0c-0b0a-4908-8706-050403020100";
        internal const string VecB = "A0000000-0000-4000-8000-000000000001";
        internal const string VecC = "{00000000-0000-4000-8000-00000000000b}";
        internal const string VecD = "90000000000040008000000000000009";
        /// <summary>
        /// Expected string for actor VecS1 giving VecB and VecA and getting VecC: every id
        /// lowercase and hyphenated, each side sorted, and VecS1's block first because it sorts
        /// lower.
        /// </summary>
        internal const string VecItems1 = "pctl1|11111111111111111:0f0e0d0c-0b0a-4908-8706-050403020100,a0000000-0000-4000-8000-000000000001|22222222222222222:00000000-0000-4000-8000-00000000000b";
        /// <summary>
        /// Lowercase hex SHA-256 of VecItems1, in the form TradeDigest returns.
        /// </summary>
        internal const string VecDigest1 = "888c16daf6f60428d6960bf6321638eeb9072c294fe7ee8f9d885cd65f91c8b2";
        /// <summary>
        /// Expected when VecS2 acts giving VecD and VecC: VecS1's one-id block still leads, and
        /// VecC's canonical form sorts ahead of VecD's inside the second block.
        /// </summary>
        internal const string VecItems3 = "pctl1|11111111111111111:a0000000-0000-4000-8000-000000000001|22222222222222222:00000000-0000-4000-8000-00000000000b,90000000-0000-4000-8000-000000000009";
        internal const string VecDigest3 = "d8115d6d3180a092cac65e8fa51a6ba58fe735aa0cd439bcd4988691ea5ea2f2";

        // Any form Guid.TryParse accepts, written back as lowercase "D".
        internal static string CanonicalId(string id)
        {
            // Null or empty gives null instead of throwing, as does anything Guid.TryParse
            // rejects; callers read null as no valid id.
            if (string.IsNullOrEmpty(id)) return null;
            Guid g;
            // Trim lets surrounding whitespace pass; the D format then yields 36 lowercase
            // characters with hyphens, so VecB, VecC and VecD each map to one fixed spelling.
            if (!Guid.TryParse(id.Trim(), out g)) return null;
            return g.ToString("D");
        }

        /// <summary>
        /// All or nothing: one id that fails CanonicalId makes the whole list null, so a trade with
        /// a single bad id gets no items string and no digest. An empty input gives an empty list.
        /// </summary>
        internal static List<string> CanonicalIds(IList<string> ids)
        {
            if (ids == null) return null;
            List<string> list = new List<string>(ids.Count);
            foreach (string id in ids)
            {
                string c = CanonicalId(id);
                if (c == null) return null;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Builds one party's block as party, a colon, then the ids sorted ordinally and joined
        /// with commas; the sort runs on a copy so the caller's list keeps its order, and an empty
        /// side leaves nothing after the colon.
        /// </summary>
        static string Block(string party, List<string> canonIds)
        {
            List<string> sorted = new List<string>(canonIds);
            sorted.Sort(StringComparer.Ordinal);
            return party + ":" + string.Join(",", sorted.ToArray());
        }

        // The lower party id's block comes first.
        internal static string TradeItems(string steamId, IList<string> give, string to, IList<string> get)
        {
            // A missing party id on either side gives null, which TradeDigest then passes on as a
            // null digest.
            if (string.IsNullOrEmpty(steamId) || string.IsNullOrEmpty(to)) return null;
            List<string> g = CanonicalIds(give);
            List<string> w = CanonicalIds(get);
            if (g == null || w == null) return null;
            string mine = Block(steamId, g);
            string theirs = Block(to, w);
            // Ordinal comparison of the party ids fixes block order, so the same string results
            // whichever party acts; equal ids put the caller's block first. With VecS1 and VecS2
            // the 1s sort lower, so VecS1's block leads from either side.
            bool mineFirst = string.CompareOrdinal(steamId, to) <= 0;
            return ItemsVersion + "|" + (mineFirst ? mine + "|" + theirs : theirs + "|" + mine);
        }

        internal static string TradeDigest(string items)
        {
            // Null from TradeItems flows through as a null digest.
            if (items == null) return null;
            // Any character above 127 aborts with null; without this check Encoding.ASCII would
            // replace it with '?' and hash a different string without any sign.
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] > 127) return null;
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 over the ASCII bytes of the items string; the hasher is disposed after
                // this single use.
                hash = sha.ComputeHash(Encoding.ASCII.GetBytes(items));
            }
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                // x2 writes each byte as two lowercase hex digits, giving 64 characters that
                // compare exactly against VecDigest1 and VecDigest3.
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        internal static string Digest(string steamId, IList<string> give, string to, IList<string> get)
        {
            // Composition of the two steps: a null from TradeItems (bad id or missing party)
            // becomes a null digest.
            return TradeDigest(TradeItems(steamId, give, to, get));
        }

        internal static string CanonTrade(string steamId, string nonce, string action, string target, string digest)
        {
            // Fields are joined with ':' exactly as given, without escaping or checks; a null
            // field becomes an empty segment through string concatenation. SelfTest pins this
            // layout for a propose.
            return "pctrade:" + steamId + ":" + nonce + ":" + action + ":" + target + ":" + digest;
        }

        internal static string CanonRead(string steamId, string what, string target)
        {
            // Same joining rule as CanonTrade with its own prefix and three fields; SelfTest pins
            // a trades-summary read and a collection read.
            return "pcread:" + steamId + ":" + what + ":" + target;
        }

        // Terms that may be re-coalesced at answer time: the target, or either
        // side's id set, differs from what the send was armed with.
        internal static string TermsKey(string to, IEnumerable<string> give, IEnumerable<string> get)
        {
            // Null sides become empty lists; ids are copied and sorted ordinally but not
            // canonicalized, so a braced or uppercase id stays as written and differs from its
            // canonical spelling.
            List<string> g = give != null ? new List<string>(give) : new List<string>();
            List<string> w = get != null ? new List<string>(get) : new List<string>();
            g.Sort(StringComparer.Ordinal);
            w.Sort(StringComparer.Ordinal);
            // The target and both sides keep their places between '|' separators, so swapping give
            // and get or changing the target yields a different key; TermsKey(null, null, null)
            // gives "||".
            return to + "|" + string.Join(",", g.ToArray()) + "|" + string.Join(",", w.ToArray());
        }

        // Scenario: Back during the 2 s busy delay, with the same counterparty and
        // the same cards re-picked -- identity unchanged, compose changed. The
        // retry must die. The epoch is compared first so an identity edge is told
        // apart from a player compose.
        internal enum RetryVerdict
        {
            /// <summary>
            /// Send lets the retry go out; IdentityChanged means the epoch moved; ComposeChanged
            /// means the compose generation or the terms differ from arm time.
            /// </summary>
            Send,
            IdentityChanged,
            ComposeChanged,
        }

        /// <summary>
        /// Checks run in a fixed order: epoch first so an identity change beats everything, then
        /// NoComposeFence short-circuits to Send, then the compose generation, then the terms key.
        /// Example: epochs 7 and 7 with compose 3 and 4 gives ComposeChanged before terms are
        /// compared; epochs 7 and 8 gives IdentityChanged even with equal terms.
        /// </summary>
        internal static RetryVerdict RetryCheck(int epochAtArm, int epochNow, int composeAtArm, int composeNow,
            string termsAtArm, string termsNow)
        {
            if (epochAtArm != epochNow) return RetryVerdict.IdentityChanged;
            if (composeAtArm == NoComposeFence) return RetryVerdict.Send;
            if (composeAtArm != composeNow) return RetryVerdict.ComposeChanged;
            // A null termsAtArm skips the terms comparison; otherwise any ordinal mismatch, a null
            // termsNow included, drops the retry.
            if (termsAtArm != null && !string.Equals(termsAtArm, termsNow, StringComparison.Ordinal))
                return RetryVerdict.ComposeChanged;
            return RetryVerdict.Send;
        }

        internal static bool ConfirmsArmed(string armedTradeId, float armedAt, string tradeId, float now)
        {
            // True only for a non-null armed id equal to tradeId within ArmWindowSeconds: armed at
            // 10 and confirmed at 15.9 passes, at 16.1 fails.
            return armedTradeId != null && armedTradeId == tradeId && (now - armedAt) <= ArmWindowSeconds;
        }

        // The four answers: ok/true answers open, enabled=true/false is the whole
        // offering, a 404 is absent, a 503 trading_unavailable is this place.
        internal enum Discovery
        {
            /// <summary>
            /// Starting state before any answer that bears state; it hides the tab and polls at the
            /// 120 s summary interval.
            /// </summary>
            Unknown,
            Absent,      // 404 -- the module, or the target route, is not here
            Unavailable, // 503 trading_unavailable -- this place's marker is broken
            Paused,      // 200 enabled=false -- live, changes nothing
            Enabled,     // 200 enabled=true -- trading open
        }

        /// <summary>
        /// The overlay panes, chosen by BucketOf.
        /// </summary>
        internal enum Bucket { Incoming, Sent, Recent }

        // Whether the binder and the trades are fetched again after a refusal.
        // busy is retried instead and transport had no answer; the local
        // short-circuits never reached the server.
        internal static bool RefetchAfterRefusal(string code)
        {
            // A null or unlisted code falls to default and is re-read, so only the four codes
            // named in the false cases skip the re-read.
            switch (code)
            {
                // busy goes to RetryBusy instead, and transport produced no server answer, so
                // neither re-reads.
                case "busy":
                case "transport":
                    return false;
                // These two are refused locally before any request is sent.
                case "no-consent":
                case "in-flight":
                    return false;
                // a throttle and the version floor are server answers: re-read
                case "rate_limited":
                // rate_limited and outdated share the default branch; naming them only makes that
                // explicit.
                case "outdated":
                default:
                    return true;
            }
        }

        internal static bool RetryBusy(string code, bool alreadyRetried)
        {
            // At most one retry per busy answer, with the caller passing whether it already
            // retried; any other code, pair_busy included, gets no retry here.
            return code == "busy" && !alreadyRetried;
        }

        // A 200 carrying ok is never a failure; a 404 is absent; 503
        // trading_unavailable is this place's broken marker. Anything else
        // leaves the state where it was.
        internal static Discovery Classify(Discovery previous, bool ok, bool enabled, int httpStatus, string code)
        {
            // A success classifies on enabled alone, whatever httpStatus says; the status is read
            // only when ok is false.
            if (ok) return enabled ? Discovery.Enabled : Discovery.Paused;
            if (httpStatus == 404) return Discovery.Absent;
            // A 503 needs the trading_unavailable code; a 503 with another code, or a 401, 0 or
            // 429, leaves previous in place.
            if (httpStatus == 503 && code == "trading_unavailable") return Discovery.Unavailable;
            return previous;
        }

        // The tab is there when trading is offered, even paused or broken;
        // propose follows enabled; reads need a live module.
        internal static bool TabShown(Discovery d)
        {
            // Unknown and Absent hide the tab; a broken marker (Unavailable) still shows it.
            return d == Discovery.Unavailable || d == Discovery.Paused || d == Discovery.Enabled;
        }

        internal static bool ReadsAllowed(Discovery d)
        {
            // Unavailable shows the tab but allows no reads.
            return d == Discovery.Paused || d == Discovery.Enabled;
        }

        internal static bool ProposeAllowed(Discovery d)
        {
            // Only Enabled allows proposing; Paused keeps reads without propose.
            return d == Discovery.Enabled;
        }

        internal static float NextSummaryDelay(Discovery d)
        {
            // Absent backs off to 600 s; every other state, Unknown and Unavailable included,
            // polls at 120 s.
            return d == Discovery.Absent ? AbsentRecheckSeconds : SummaryPollSeconds;
        }

        // The overlay's three panes off an entry's role and state. Incoming and
        // sent are only the proposed pair; everything else is recent.
        internal static Bucket BucketOf(string role, string state)
        {
            // Only the proposed state splits by role; a proposed entry with a null or other role,
            // and every other state, goes to Recent. Comparisons are exact and case-sensitive.
            if (state == "proposed")
            {
                if (role == "received") return Bucket.Incoming;
                if (role == "sent") return Bucket.Sent;
            }
            return Bucket.Recent;
        }

        // Only a success, a 404 and a 503 trading_unavailable bear state.
        internal static bool BearsState(bool ok, int httpStatus, string code)
        {
            // Reuses Classify from Unknown: an answer bears state exactly when it would move the
            // state off Unknown, so the two rules stay in step. A 503 busy, a 429, 401, 500 or a
            // transport failure bears none.
            return ok || Classify(Discovery.Unknown, false, false, httpStatus, code) != Discovery.Unknown;
        }

        // A re-ask armed while an identity was current must not survive that
        // identity's end.
        internal static bool GenerationCurrent(int atSchedule, int now)
        {
            // Plain equality: a re-ask scheduled under generation 7 is dropped once the current
            // generation reaches 8.
            return atSchedule == now;
        }

        internal static bool FullReadDue(bool onTrades, bool readsAllowed, bool owed, float now, float fullAt)
        {
            // Due only on the trades view with reads allowed, when the edge owes a read or the
            // cadence time has come; the >= makes a tick exactly at fullAt due, which gives
            // RunEdge its reads at 30 and 60.
            return onTrades && readsAllowed && (owed || now >= fullAt);
        }

        // Ids in current that the previous summary did not hold; nothing is new
        // against no previous summary.
        internal static List<string> NewIds(ICollection<string> previous, IList<string> current)
        {
            // Null previous or current gives an empty list, so the first summary reports nothing
            // new. Otherwise current's order is kept, null and empty ids are skipped and each id
            // is added once: previous {a} against a, b, c, b gives b, c.
            List<string> added = new List<string>();
            if (previous == null || current == null) return added;
            foreach (string id in current)
            {
                if (!string.IsNullOrEmpty(id) && !previous.Contains(id) && !added.Contains(id))
                    added.Add(id);
            }
            return added;
        }

        // The give side of the player's own open proposals.
        internal static HashSet<string> OfferedPrintIds(IEnumerable<TradeRef> trades)
        {
            // Only sent proposals still in the proposed state add their give ids, canonicalized;
            // unparsable ids are dropped, and received or finished trades add nothing. Null input
            // gives an empty set.
            HashSet<string> offered = new HashSet<string>(StringComparer.Ordinal);
            if (trades == null) return offered;
            foreach (TradeRef t in trades)
            {
                if (t.Role == "sent" && t.State == "proposed" && t.Give != null)
                {
                    foreach (string id in t.Give)
                    {
                        string c = CanonicalId(id);
                        if (c != null) offered.Add(c);
                    }
                }
            }
            return offered;
        }

        internal static bool CanAddToSide(int count, int sideMax)
        {
            // A non-positive maximum blocks every add; otherwise a side may grow while count is
            // below it, so with a max of 3, counts 0 to 2 may add and 3 may not.
            return sideMax > 0 && count < sideMax;
        }

        internal static bool TryParseIso(string iso, out DateTimeOffset value)
        {
            // Reset first so a false return leaves the default value.
            value = default(DateTimeOffset);
            if (string.IsNullOrEmpty(iso)) return false;
            // AssumeUniversal reads a string without an offset as UTC and AdjustToUniversal
            // converts the result to offset zero, so the difference of two parsed values is real
            // elapsed time.
            return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
        }

        // Time left from the server's clock, less the time the answer was held.
        internal static double SecondsLeft(string expiresAt, string serverNow, double heldSeconds)
        {
            DateTimeOffset expires, now;
            // Either timestamp failing to parse gives NaN, which TimeLeftText shows as 0m.
            if (!TryParseIso(expiresAt, out expires) || !TryParseIso(serverNow, out now)) return double.NaN;
            // Both times come from the server, so the local clock does not enter; heldSeconds is
            // clamped at zero so a negative value cannot add time. Times two days and thirty
            // minutes apart with 60 s held give 174600 - 60 = 174540 s. The result goes negative
            // once the expiry has passed.
            return (expires - now).TotalSeconds - Math.Max(0d, heldSeconds);
        }

        internal static string TimeLeftText(double seconds)
        {
            // NaN, zero and negative values all show 0m.
            if (double.IsNaN(seconds) || seconds <= 0d) return "0m";
            // Floors to whole minutes, so 59 s shows 0m and 3599 s shows 59m; 174540 s is 2909
            // minutes, shown as 48h 29m.
            long totalMinutes = (long)Math.Floor(seconds / 60d);
            long hours = totalMinutes / 60L;
            long minutes = totalMinutes % 60L;
            if (hours <= 0L) return minutes.ToString(CultureInfo.InvariantCulture) + "m";
            return hours.ToString(CultureInfo.InvariantCulture) + "h " + minutes.ToString(CultureInfo.InvariantCulture) + "m";
        }

        internal static bool DigestSelfCheck(out string got)
        {
            // Runs the first vector with the give ids out of order and in mixed spellings; a match
            // means canonicalizing, sorting and hashing agree with VecDigest1. got carries the
            // digest, or null, for display.
            got = Digest(VecS1, new[] { VecB, VecA }, VecS2, new[] { VecC });
            return got == VecDigest1;
        }

        /// <summary>
        /// Runs every case in sequence into one result; a failing case is counted and does not stop
        /// the rest, so Report lists each case with what was computed.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();

            // VecB is given before VecA and in uppercase; canonicalizing and sorting must still
            // produce VecItems1.
            string got = TradeItems(VecS1, new[] { VecB, VecA }, VecS2, new[] { VecC });
            string digest = TradeDigest(got);
            Check(r, "items match the server's trade_items", got == VecItems1, got);
            Check(r, "digest matches the server's trade_digest", digest == VecDigest1, digest);

            // The same trade seen from VecS2: give and get swap, but block order follows the party
            // ids, so the digest is unchanged.
            string view = Digest(VecS2, new[] { VecC }, VecS1, new[] { VecA, VecB });
            Check(r, "the counterparty's view hashes the same", view == VecDigest1, view);

            // The actor's block is the long one and sorts second.
            string higherItems = TradeItems(VecS2, new[] { VecD, VecC }, VecS1, new[] { VecB });
            string higherDigest = TradeDigest(higherItems);
            Check(r, "higher actor: items match the server", higherItems == VecItems3, higherItems);
            Check(r, "higher actor: digest matches the server", higherDigest == VecDigest3, higherDigest);

            // Negative controls: unsorted ids and an uppercase id must miss.
            string unsortedItems = ItemsVersion + "|" + VecS1 + ":" + CanonicalId(VecB) + "," + CanonicalId(VecA) +
                "|" + VecS2 + ":" + CanonicalId(VecC);
            string upperItems = ItemsVersion + "|" + VecS1 + ":" + CanonicalId(VecA) +
                ",A0000000-0000-4000-8000-000000000001|" + VecS2 + ":" + CanonicalId(VecC);
            // Each hand-built string differs from VecItems1 only in id order or one id's case, so
            // a matching digest would mean order or case is being ignored.
            string unsorted = TradeDigest(unsortedItems);
            string upper = TradeDigest(upperItems);
            // The last term confirms VecDigest1 contains hex letters, so an uppercase digest could
            // never equal it.
            bool miss = unsorted != VecDigest1 && upper != VecDigest1 && VecDigest1.ToUpperInvariant() != VecDigest1;
            Check(r, "negative controls miss the server's digest", miss,
                "unsorted=" + unsorted + " upper=" + upper);

            // One unparsable id makes CanonicalIds null, so the whole digest is null.
            string bad = Digest(VecS1, new[] { "not-a-uuid" }, VecS2, new[] { VecC });
            Check(r, "a malformed id yields no digest", bad == null, bad);
            // é is above 127, so TradeDigest refuses the string.
            Check(r, "a non-ASCII list yields no digest", TradeDigest(ItemsVersion + "|é") == null, "n/a");

            string ct = CanonTrade(VecS1, "n0nce123", "propose", VecS2,
                "abababababababababababababababababababababababababababababababab");
            Check(r, "canon_trade", ct == "pctrade:11111111111111111:n0nce123:propose:" +
                VecS2 + ":abababababababababababababababababababababababababababababababab", ct);
            string cr1 = CanonRead(VecS1, "trades", "summary");
            string cr2 = CanonRead(VecS1, "collection", VecS2);
            bool cr = cr1 == "pcread:11111111111111111:trades:summary" &&
                cr2 == "pcread:11111111111111111:collection:" + VecS2;
            Check(r, "canon_read", cr, cr1 + " " + cr2);

            // ---- discovery, the four answers ----
            Discovery d = Discovery.Unknown;
            // From Unknown, ok with enabled gives Enabled and ok without it gives Paused; a 404
            // moves even an Enabled state to Absent.
            bool on200 = Classify(d, true, true, 200, null) == Discovery.Enabled;
            bool paused = Classify(d, true, false, 200, null) == Discovery.Paused;
            bool gone = Classify(d, false, false, 404, "http") == Discovery.Absent;
            bool goneFromPlay = Classify(Discovery.Enabled, false, false, 404, "http") == Discovery.Absent;
            bool broken = Classify(d, false, false, 503, "trading_unavailable") == Discovery.Unavailable;
            // a transport failure, a session 401 and a throttle change nothing.
            bool inert = Classify(Discovery.Enabled, false, false, 0, "transport") == Discovery.Enabled
                && Classify(Discovery.Paused, false, false, 409, "busy") == Discovery.Paused
                && Classify(d, false, false, 401, "session_required") == Discovery.Unknown
                && Classify(d, false, false, 503, "http") == Discovery.Unknown;
            bool discovery = on200 && paused && gone && goneFromPlay && broken && inert;
            Check(r, "discovery classifies the four answers and keeps state on the rest",
                discovery, "ok=" + discovery);

            // Pins the gate table: Unknown and Absent hide the tab, Unavailable shows it without
            // reads, Paused reads without propose, Enabled allows all.
            bool gate = !TabShown(Discovery.Unknown) && !TabShown(Discovery.Absent)
                && TabShown(Discovery.Unavailable) && TabShown(Discovery.Paused)
                && TabShown(Discovery.Enabled)
                && !ProposeAllowed(Discovery.Paused) && ProposeAllowed(Discovery.Enabled)
                && ReadsAllowed(Discovery.Paused) && !ReadsAllowed(Discovery.Unavailable)
                && NextSummaryDelay(Discovery.Absent) == AbsentRecheckSeconds
                && NextSummaryDelay(Discovery.Enabled) == SummaryPollSeconds;
            Check(r, "discovery gates the tab, propose and reads",
                gate, "ok=" + gate);

            // A proposed entry with a null role falls to Recent.
            bool buckets = BucketOf("received", "proposed") == Bucket.Incoming
                && BucketOf("sent", "proposed") == Bucket.Sent
                && BucketOf("received", "executed") == Bucket.Recent
                && BucketOf("sent", "expired") == Bucket.Recent
                && BucketOf("sent", "void") == Bucket.Recent
                && BucketOf(null, "proposed") == Bucket.Recent;
            Check(r, "buckets", buckets, "ok=" + buckets);

            // ---- refusals ----
            bool rateLimited = RefetchAfterRefusal("rate_limited");
            Check(r, "a rate limit is a server refusal: the trades and the binder are re-read", rateLimited,
                "rate_limited=" + rateLimited);
            bool outdated = RefetchAfterRefusal("outdated");
            Check(r, "the version floor's outdated is a server answer: re-read", outdated, "outdated=" + outdated);
            // Codes not named in the switch take the default branch and are re-read.
            bool others = RefetchAfterRefusal("bad_terms") && RefetchAfterRefusal("print_gone")
                && RefetchAfterRefusal("not_found") && RefetchAfterRefusal("trading_off")
                && RefetchAfterRefusal("session_required") && RefetchAfterRefusal("http");
            Check(r, "every other server refusal is re-read", others, "ok=" + others);
            // pair_busy is not busy, so it gets no retry, while busy retries once only.
            bool busy = !RefetchAfterRefusal("busy") && RetryBusy("busy", false) && !RetryBusy("busy", true)
                && !RetryBusy("pair_busy", false);
            bool transport = !RefetchAfterRefusal("transport");
            Check(r, "busy is retried once instead and transport had no answer: neither is re-read",
                busy && transport, "busy=" + busy + " transport=" + transport);
            bool local = !RefetchAfterRefusal("no-consent") && !RefetchAfterRefusal("in-flight");
            Check(r, "the local short-circuits never reached the server: not re-read", local, "ok=" + local);

            // The window is inclusive at six seconds: 5.9 s after arming confirms, 6.1 s does not;
            // another trade id or no armed id never confirms.
            bool armed = ConfirmsArmed("t1", 10f, "t1", 15.9f) && !ConfirmsArmed("t1", 10f, "t1", 16.1f)
                && !ConfirmsArmed("t1", 10f, "t2", 11f) && !ConfirmsArmed(null, 10f, "t1", 11f);
            Check(r, "accept confirms only on the armed row inside six seconds", armed, "ok=" + armed);

            // first compares against no previous summary and must be empty; next finds b and c
            // once each, in order, despite the repeated b.
            List<string> first = NewIds(null, new[] { "a", "b" });
            List<string> next = NewIds(new List<string> { "a" }, new[] { "a", "b", "c", "b" });
            bool newIds = first.Count == 0 && next.Count == 2 && next[0] == "b" && next[1] == "c";
            Check(r, "new ids against the last summary, never against zero", newIds,
                "first=" + first.Count + " next=" + string.Join(",", next.ToArray()));

            // Only the first entry is a sent open proposal, so only VecB's canonical form is
            // offered.
            var offers = new List<TradeRef>();
            offers.Add(new TradeRef("sent", "proposed", new[] { VecB }));
            offers.Add(new TradeRef("received", "proposed", new[] { VecA }));
            offers.Add(new TradeRef("sent", "executed", new[] { VecD }));
            HashSet<string> offered = OfferedPrintIds(offers);
            bool offeredOk = offered.Count == 1 && offered.Contains(CanonicalId(VecB));
            Check(r, "offered = give of sent open proposals only", offeredOk, "count=" + offered.Count);

            bool capped = CanAddToSide(0, 3) && CanAddToSide(2, 3) && !CanAddToSide(3, 3) && !CanAddToSide(0, 0);
            Check(r, "a side is capped at the server's prints_per_side_max", capped, "ok=" + capped);

            // Times two days and thirty minutes apart with 60 s held give 174540 s and 48h 29m;
            // the fractional seconds cancel out.
            double left = SecondsLeft("2026-09-28T19:00:00.123456+00:00", "2026-09-26T18:30:00.123456+00:00", 60d);
            double garbage = SecondsLeft("garbage", "2026-09-26T18:30:00+00:00", 0d);
            bool timeOk = Math.Abs(left - 174540d) < 0.001 && double.IsNaN(garbage)
                && TimeLeftText(left) == "48h 29m" && TimeLeftText(59d) == "0m"
                && TimeLeftText(-5d) == "0m" && TimeLeftText(3599d) == "59m";
            Check(r, "time left from the server clock", timeOk,
                "s=" + left.ToString(CultureInfo.InvariantCulture) + " text=" + TimeLeftText(left));

            // ---- busy retry: one attempt, dropped on any identity or compose change ----
            string tBack = TermsKey(VecS2, new[] { VecA }, new[] { VecC });
            // Back cleared the terms and moved compose from 3 to 4; the compose check fires before
            // the terms are compared.
            RetryVerdict backDuringDelay = RetryCheck(epochAtArm: 7, epochNow: 7,
                composeAtArm: 3, composeNow: 4, termsAtArm: tBack, termsNow: TermsKey(null, null, null));
            Check(r, "busy retry: Back during the delay drops it (the round-1 scenario)",
                backDuringDelay == RetryVerdict.ComposeChanged, "verdict=" + backDuringDelay);

            // Identical terms under a new compose generation 5 still drop: the generation alone
            // decides.
            RetryVerdict remount = RetryCheck(epochAtArm: 7, epochNow: 7, composeAtArm: 3, composeNow: 5,
                termsAtArm: tBack, termsNow: TermsKey(VecS2, new[] { VecA }, new[] { VecC }));
            bool remounted = remount == RetryVerdict.ComposeChanged;
            Check(r, "busy retry: a new compose with the same terms drops it", remounted, "verdict=" + remount);
            // Compose 3 is unchanged, but the give side re-picked from VecA to VecB changes the
            // terms key.
            RetryVerdict reterms = RetryCheck(epochAtArm: 7, epochNow: 7, composeAtArm: 3, composeNow: 3,
                termsAtArm: tBack, termsNow: TermsKey(VecS2, new[] { VecB }, new[] { VecC }));
            Check(r, "busy retry: re-picked terms on the same compose drop it",
                reterms == RetryVerdict.ComposeChanged, "verdict=" + reterms);
            RetryVerdict intact = RetryCheck(epochAtArm: 7, epochNow: 7, composeAtArm: 3, composeNow: 3,
                termsAtArm: tBack, termsNow: TermsKey(VecS2, new[] { VecA }, new[] { VecC }));
            bool once = intact == RetryVerdict.Send && RetryBusy("busy", false) && !RetryBusy("busy", true);
            Check(r, "busy retry: an unchanged compose is sent, and only once",
                once, "verdict=" + intact + " once=" + once);

            // An identity change always drops, whatever else is unchanged.
            RetryVerdict edge = RetryCheck(7, 8, 3, 3, tBack, tBack);
            // With NoComposeFence the compose value 8 and the changed terms are ignored and the
            // verdict is Send; an epoch change still beats the fence.
            RetryVerdict noCompose = RetryCheck(7, 7, NoComposeFence, 8, null, "changed");
            RetryVerdict noComposeIdentity =
                RetryCheck(7, 8, NoComposeFence, 3, null, null);
            Check(r, "busy retry: an identity edge drops any retry; an action retry has no compose fence",
                edge == RetryVerdict.IdentityChanged && noCompose == RetryVerdict.Send
                    && noComposeIdentity == RetryVerdict.IdentityChanged,
                "ident=" + edge + " act=" + noCompose + " act_ident=" + noComposeIdentity);

            // ---- the terms key ----
            string key = TermsKey(VecS2, new[] { VecB, VecA }, new[] { VecC });
            // Ids in another order give the same key; the exact form keeps VecB uppercase and VecC
            // braced because the key does not canonicalize.
            bool sorted = key == TermsKey(VecS2, new[] { VecA, VecB }, new[] { VecC });
            bool exact = key == "22222222222222222|0f0e0d0c-0b0a-4908-8706-050403020100," +
                "A0000000-0000-4000-8000-000000000001|{00000000-0000-4000-8000-00000000000b}";
            // Moving ids between sides, or changing the target, must give a different key.
            bool sides = TermsKey(VecS2, new[] { VecC }, new[] { VecA, VecB }) != key;
            bool target = TermsKey(VecS1, new[] { VecA, VecB }, new[] { VecC }) != key;
            Check(r, "the terms key sorts each side and keeps the target and the sides apart",
                sorted && exact && sides && target, "order=" + sorted + " sorted=" + exact + " sides=" + sides + " target=" + target);

            // ---- the cache order fence ----
            // The join dispatches the full (#1) before the summary (#2); the
            // summary lands first and the late full must not overwrite it.
            var fence = new TradeCacheFence();
            int dJoin = fence.Dispatch(); // #1 full (join)
            int dSum = fence.Dispatch();  // #2 summary (join)

            // Summary 2 lands first and is held; full 1 then fails TakeFull because 1 < 2, so
            // neither value is overwritten.
            string summary = null, full = null;
            if (fence.TakeSummary(dSum)) { summary = "closed"; }
            bool lateFull = fence.TakeFull(dJoin);
            if (lateFull) { full = "open"; summary = "open"; }

            Check(r, "cache fence: a late full answer does not overwrite a newer summary (the round-1 scenario)",
                !lateFull && summary == "closed" && full == null,
                "took_late_full=" + lateFull + " summary=" + (summary ?? "-") + " full=" + (full ?? "-"));

            // Every landing order of four dispatches: nothing goes backwards and
            // the newest wins.
            int tested = 0, badOrders = 0;
            // Four reads dispatched as 1 to 4, odd numbers summaries and even numbers fulls, land
            // in each of the 24 orders.
            foreach (var runOrder in Permutations(new[] { 1, 2, 3, 4 }))
            {
                tested++;
                var runFence = new TradeCacheFence();
                for (int i = 0; i < 4; i++) runFence.Dispatch();
                int hSum = 0, hFull = 0;
                bool monotonic = true, requiredSummarySucceeded = false;
                foreach (int order in runOrder)
                {
                    bool isFull = order % 2 == 0;
                    bool landed = isFull ? runFence.TakeFull(order)
                                         : runFence.TakeSummary(order);
                    if (landed)
                    {
                        // A taken landing older than the last taken one, or a full older than the
                        // held full, counts as going backwards; hSum tracks the last taken order
                        // of either kind.
                        if (order < hSum || (isFull && order < hFull)) monotonic = false;
                        hSum = order;
                        if (isFull) hFull = order;
                        // Also flags a landing numbered 1 or 2 taken after one numbered 3 or 4 was
                        // taken.
                        bool requiredSummary = order <= 2;
                        if (requiredSummary && requiredSummarySucceeded) monotonic = false;
                        if (!requiredSummary) requiredSummarySucceeded = true;
                    }
                }
                // Read 4 is a full and the newest, so it is always taken; every run must end
                // holding it.
                if (hSum != 4) monotonic = false;
                if (!monotonic) badOrders++;
            }
            Check(r, "cache fence: every landing order of four reads ends on the newest and never goes back",
                tested == 24 && badOrders == 0, "orders=" + tested + " bad=" + badOrders);

            // Summary 1 then full 2: the newer full is taken and raises both held orders to 2.
            var newerFence = new TradeCacheFence();
            int dA = newerFence.Dispatch(), dB = newerFence.Dispatch();
            bool newer = newerFence.TakeSummary(dA) && newerFence.TakeFull(dB) && newerFence.Summary == dB && newerFence.Full == dB;
            // Full 1 then summary 2 both land; the summary raises only Summary, leaving Full at 1.
            TradeCacheFence orderFence = new TradeCacheFence();
            int dOne = orderFence.Dispatch();
            bool fullOnly = orderFence.TakeFull(dOne);
            int dTwo = orderFence.Dispatch();
            bool summaryOnly = orderFence.TakeSummary(dTwo);
            bool inOrder = fullOnly && summaryOnly && orderFence.Summary == dTwo && orderFence.Full == dOne;
            // Clear zeroes the held orders but not the dispatch counter, so the next Dispatch
            // returns 3, above every number already handed out.
            orderFence.Clear();
            bool cleared = orderFence.Summary == 0 && orderFence.Full == 0 && orderFence.Dispatch() == 3;
            Check(r, "cache fence: a newer full answer is taken, answers in order are all taken, and a clear forgets",
                newer && inOrder && cleared, "newer=" + newer + " in_order=" + inOrder + " cleared=" + cleared);

            // ---- the overlay's entry edge ----
            string closedEarly = RunEdge(EdgeStep.Tick(0f, true, true), EdgeStep.Tick(2f, true, true), EdgeStep.Tick(4f, true, true), EdgeStep.Close(5f), EdgeStep.Tick(6f, true, true));
            // The tick at 0 reads; the close at 5 clears lastOn while owed stays clear, and the
            // tick at 6, only 2 s later, sees lastOn false and owes a forced read.
            Check(r, "entry edge: close and reopen inside five seconds forces the read (the round-1 scenario)",
                closedEarly == "0f,6f", "reads=" + closedEarly);

            // Frame false at 2.5 clears lastOn and owed; the tick at 4 then finds lastOn false and
            // owes a read, although the ticks are only 2 s apart.
            string leftBetweenTicks = RunEdge(EdgeStep.Tick(0f, true, true), EdgeStep.Tick(2f, true, true), EdgeStep.Frame(2.5f, false),
                EdgeStep.Frame(3f, true), EdgeStep.Tick(4f, true, true));
            Check(r, "entry edge: a leave and return between two ticks forces the read",
                leftBetweenTicks == "0f,4f", "reads=" + leftBetweenTicks);

            // The tick at 4 owes a read but Ready is false, so none is issued and owed stays set;
            // the tick at 6 is not an entry yet still forces the read.
            string notReady = RunEdge(EdgeStep.Tick(0f, true, true), EdgeStep.Tick(2f, false, true), EdgeStep.Tick(4f, true, false), EdgeStep.Tick(6f, true, true));
            Check(r, "entry edge: an entry the session was not ready for is served on the next tick",
                notReady == "0f,6f", "reads=" + notReady);

            // Ticks every 2 s from 0 to 62 without leaving: one forced read on entry, then cadence
            // reads when now reaches fullAt at 30 and 60.
            var many = new List<EdgeStep>();
            for (float t = 0f; t <= 62f; t += 2f) many.Add(EdgeStep.Tick(t, true, true));
            string cadence = RunEdge(many.ToArray());
            Check(r, "entry edge: staying on the view reads on entry, then on the 30 s cadence only",
                cadence == "0f,30c,60c", "reads=" + cadence);
            // No close or leave, but the 8 s gap from 2 to 10 exceeds GapSeconds, so the tick at
            // 10 counts as an entry.
            string clockArmed = RunEdge(EdgeStep.Tick(0f, true, true), EdgeStep.Tick(2f, true, true), EdgeStep.Tick(10f, true, true));
            Check(r, "entry edge: the five-second gap still re-arms a hide that skipped the close signal",
                clockArmed == "0f,10f", "reads=" + clockArmed);

            // ---- deferred re-reads ----
            bool current = GenerationCurrent(5, 5);
            bool stale = GenerationCurrent(5, 6);
            Check(r, "deferred re-read: the scheduling generation passes, a newer one does not",
                current && !stale, "same=" + current + " newer=" + stale);

            // Summary 2 keeps full 1 out; the generation then moves from 7 to 8 and the fence is
            // cleared before the deferred re-ask, so the re-ask is skipped and nothing is held.
            var reask = new TradeCacheFence();
            int gen = 7;
            int kd1 = reask.Dispatch(); int kd2 = reask.Dispatch();
            bool takenA = reask.TakeSummary(kd2);
            bool keptOut = !reask.TakeFull(kd1);
            // Post-increment: generation keeps 7 while gen becomes 8, standing for an identity
            // edge between scheduling and the frame.
            int generation = gen++;
            reask.Clear();
            int sent = 0;
            if (GenerationCurrent(generation, gen)) { sent++; reask.TakeFull(reask.Dispatch()); }
            Check(r, "deferred re-read: an identity edge before the frame drops the re-ask (the round-2 scenario)",
                takenA && keptOut && sent == 0 && reask.Summary == 0 && reask.Full == 0,
                "kept_out=" + keptOut + " sent_for_a=" + sent + " summary=" + reask.Summary + " full=" + reask.Full);

            // Same setup without the edge: the generation still matches, the re-ask is dispatched
            // as 3, and TakeFull(3) raises both held orders to 3.
            var fenceB = new TradeCacheFence();
            int genB = 7;
            int qd1 = fenceB.Dispatch(); int qd2 = fenceB.Dispatch();
            bool qTaken = fenceB.TakeSummary(qd2);
            bool qKeptOut = !fenceB.TakeFull(qd1);
            int genBFrame = genB;
            int qSent = 0; bool reasked = false;
            if (GenerationCurrent(genBFrame, genB))
            {
                qSent++;
                reasked = fenceB.TakeFull(fenceB.Dispatch());
            }
            Check(r, "deferred re-read: with no edge the kept-out answer re-asks once and the re-ask is taken",
                qTaken && qKeptOut && qSent == 1 && reasked && fenceB.Summary == 3 && fenceB.Full == 3,
                "sent=" + qSent + " reask_taken=" + reasked + " summary=" + fenceB.Summary + " full=" + fenceB.Full);

            // ---- the failure fence ----
            var grd = new TradeCacheFence();
            // grd takes full 2 first; summaries numbered 1 then fail whether 404, 503 or success,
            // since each bears state and 1 < 2.
            int g1 = grd.Dispatch();
            int g2 = grd.Dispatch();
            bool gOk = grd.LandFull(g2, true, 200, null);
            bool gGone = grd.LandSummary(g1, false, 404, "http");
            bool gBroken = grd.LandSummary(g1, false, 503, "trading_unavailable");
            bool gStuck = grd.LandSummary(g1, true, 200, null);
            // grd2 reverses the kinds: a newer 404 full is taken and an older success summary is
            // kept out.
            var grd2 = new TradeCacheFence();
            int h1 = grd2.Dispatch();
            int h2 = grd2.Dispatch();
            bool hNewer404 = grd2.LandFull(h2, false, 404, "http");
            bool hOlderOk = grd2.LandSummary(h1, true, 200, null);
            Check(r, "failure fence: behind a newer answer a stale success, 404 or 503 is kept out alike",
                gOk && !gGone && !gBroken && !gStuck && hNewer404 && !hOlderOk
                    && grd.Summary == g2 && grd2.Summary == h2,
                "newer_ok=" + gOk + " stale_404=" + gGone + " stale_503=" + gBroken + " stale_ok=" + gStuck
                    + " newer_404=" + hNewer404 + " older_ok=" + hOlderOk + " held=" + grd.Summary + "/" + grd2.Summary);

            // Two reads dispatched; success full 2 then stale 404 summary 1: the 404 is kept out
            // (k), so the state stays Enabled with reads and the 120 s delay.
            string stale404 = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(true, 2, "ok"), new Landing(false, 1, "404") });
            Check(r, "failure fence: a stale 404 behind a newer success keeps the view and the 120 s cadence (the round-2 scenario)",
                stale404 == "Enabled shown=1 reads=1 next=120 ak", "after=" + stale404);
            string stale503 = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(true, 2, "ok"), new Landing(false, 1, "503") });
            Check(r, "failure fence: a stale 503 behind a newer success keeps the reads and the 120 s cadence",
                stale503 == "Enabled shown=1 reads=1 next=120 ak", "after=" + stale503);

            // A newer 404 or 503 is taken and moves the state, and a newer success after a 404
            // restores Enabled; Absent brings the 600 s delay.
            string newer404 = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(false, 1, "ok"), new Landing(true, 2, "404") });
            string newer503 = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(false, 1, "ok"), new Landing(false, 2, "503") });
            string recovered = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(true, 1, "404"), new Landing(false, 2, "ok") });
            Check(r, "failure fence: a genuinely newer 404 or 503 is still taken and classifies, and a newer success recovers",
                newer404 == "Absent shown=0 reads=0 next=600 aa" && newer503 == "Unavailable shown=1 reads=0 next=120 aa"
                    && recovered == "Enabled shown=1 reads=1 next=120 aa",
                "newer_404=" + newer404 + " newer_503=" + newer503 + " recovered=" + recovered);

            bool bears = BearsState(true, 200, null)
                && BearsState(false, 404, "http")
                && BearsState(false, 503, "trading_unavailable");
            bool unbearing = !BearsState(false, 503, "busy")
                && !BearsState(false, 0, "transport")
                && !BearsState(false, 401, "session_required")
                && !BearsState(false, 429, "rate_limited")
                && !BearsState(false, 500, "http");
            Check(r, "failure fence: only a success, a 404 and a 503 trading_unavailable bear state",
                bears && unbearing, "bears=" + bears + " none_of_the_rest=" + unbearing);

            // A transport answer numbered 2 lands without storing, so the older paused answer
            // numbered 1 is still taken and decides the state; a stale busy behind a success is
            // kept out.
            string newerFull = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(true, 2, "transport"), new Landing(false, 1, "paused") });
            string newerSummary = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(false, 2, "transport"), new Landing(true, 1, "paused") });
            string staleBusy = LandRun(Discovery.Enabled, 2, new[] {
                new Landing(true, 2, "ok"), new Landing(false, 1, "busy") });
            Check(r, "failure fence: an answer that bears no state neither decides nor keeps out an older answer",
                newerFull == "Paused shown=1 reads=1 next=120 aa" && newerSummary == "Paused shown=1 reads=1 next=120 aa"
                    && staleBusy == "Enabled shown=1 reads=1 next=120 ak",
                "newer_full=" + newerFull + " newer_summary=" + newerSummary + " stale=" + staleBusy);

            // Every mix of four answers in every landing order: the state ends on
            // the newest answer that bears state.
            string[] terms = { "ok", "paused", "404", "503", "busy", "transport" };
            List<int[]> all = Permutations(new[] { 1, 2, 3, 4 });
            int runs = 0, mixedBad = 0;
            // m runs over 6^4 = 1296 mixes; each base-6 digit of m, lowest first, picks the answer
            // of reads 1 to 4.
            for (int m = 0; m < 6 * 6 * 6 * 6; m++)
            {
                string[] names = new string[5];
                int mm = m;
                for (int s = 1; s <= 4; s++) { names[s] = terms[mm % 6]; mm /= 6; }

                // The expected state is the answer of the highest-numbered read that bears state,
                // or Unknown when all four are busy or transport.
                Discovery expected = Discovery.Unknown;
                for (int s = 4; s >= 1; s--)
                {
                    if (names[s] == "ok") { expected = Discovery.Enabled; break; }
                    if (names[s] == "paused") { expected = Discovery.Paused; break; }
                    if (names[s] == "404") { expected = Discovery.Absent; break; }
                    if (names[s] == "503") { expected = Discovery.Unavailable; break; }
                }

                // Each mix lands in all 24 orders, odd reads as summaries and even as fulls, for
                // 31104 runs; a taken bearing answer older than an earlier one also fails the run.
                foreach (int[] order in all)
                {
                    runs++;
                    var f = new TradeCacheFence();
                    for (int i = 0; i < 4; i++) f.Dispatch();
                    Discovery outcome = Discovery.Unknown;
                    int isum = 0;
                    bool notMono = false;
                    foreach (int pull in order)
                    {
                        bool ok, enabled;
                        int http;
                        string code;
                        LandOutcome(names[pull], out ok, out enabled, out http, out code);
                        bool isFull = pull % 2 == 0;
                        bool landed = isFull ? f.LandFull(pull, ok, http, code) : f.LandSummary(pull, ok, http, code);
                        if (landed)
                        {
                            bool bearing = names[pull] != "busy" && names[pull] != "transport";
                            if (bearing)
                            {
                                if (pull < isum) notMono = true;
                                isum = pull;
                            }
                            // Non-bearing answers that land still pass through Classify, which
                            // returns the previous state for them.
                            outcome = Classify(outcome, ok, enabled, http, code);
                        }
                    }
                    if (outcome != expected || notMono) mixedBad++;
                }
            }
            Check(r, "failure fence: every landing order of four mixed answers ends on the newest that bears state",
                runs == 31104 && mixedBad == 0,
                "runs=" + runs + " bad=" + mixedBad);

            return r;
        }

        /// <summary>
        /// Minimal view of a trade for OfferedPrintIds; Role and State are compared as exact
        /// strings.
        /// </summary>
        internal struct TradeRef
        {
            internal string Role;                 // sent | received
            internal string State;                // proposed | executed | expired | void
            internal IList<string> Give;          // the offering side

            internal TradeRef(string role, string state, IList<string> give)
            {
                Role = role;
                State = state;
                Give = give;
            }
        }

        /// <summary>
        /// Pass and fail counts plus one report line per case, filled by Check.
        /// </summary>
        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        // The board's cache fence: Dispatch mints the next number before any
        // request leaves; a landing is taken unless it is older than what is held.
        //   - a summary x must be >= the held summary order;
        //   - a full x must be >= the held summary order AND >= the held
        //     full's order, and refreshes both.
        // An answer that bears no state is never stored, but is still reported
        // as landed when it is not older.
        internal sealed class TradeCacheFence
        {
            /// <summary>
            /// sent counts Dispatch calls and Clear leaves it alone, so numbers keep rising after a
            /// clear; Summary and Full start at 0, below every dispatched number.
            /// </summary>
            int sent;
            internal int Summary { get; private set; }   // highest summary order landed

            internal int Full { get; private set; }      // highest full-read order landed

            /// <summary>
            /// Pre-increment makes the first number 1, so 0 means nothing held.
            /// </summary>
            internal int Dispatch()
            {
                return ++sent;
            }

            // never supersede a newer answer with a staler one
            internal static bool NotOlder(int incoming, int held)
            {
                // Equal orders pass, so a summary and a full with the same number can both land.
                return incoming >= held;
            }

            internal bool TakeSummary(int order)
            {
                if (!NotOlder(order, Summary)) return false;
                Summary = order;
                return true;
            }

            // a full is itself a summary refresh
            internal bool TakeFull(int order)
            {
                // A full must be at least both held orders; taking it raises both, so a later
                // older summary is kept out too.
                if (!NotOlder(order, Summary) || !NotOlder(order, Full)) return false;
                Summary = order;
                Full = order;
                return true;
            }

            internal bool LandSummary(int order, bool ok, int httpStatus, string code)
            {
                // A non-bearing answer changes no held order; it reports landed only when not
                // older than the held summary, so it never fences out an older answer that bears
                // state.
                if (!BearsState(ok, httpStatus, code)) return NotOlder(order, Summary);
                return TakeSummary(order);
            }

            internal bool LandFull(int order, bool ok, int httpStatus, string code)
            {
                // Same for a full, which must be no older than either held order.
                if (!BearsState(ok, httpStatus, code)) return NotOlder(order, Summary) && NotOlder(order, Full);
                return TakeFull(order);
            }

            internal void Clear()
            {
                // Only the held orders reset; the dispatch counter keeps counting.
                Summary = 0;
                Full = 0;
            }
        }

        /// <summary>
        /// One scripted landing for LandRun: the read kind, its dispatch number and an outcome name
        /// decoded by LandOutcome.
        /// </summary>
        struct Landing
        {
            internal string Outcome;
            internal bool Full;
            internal int Order;
            internal Landing(bool full, int order, string outcome)
            {
                Full = full;
                Order = order;
                Outcome = outcome;
            }
        }

        // The entry edge of the trades view: a close, a leave, or a gap longer
        // than GapSeconds between ticks makes the next tick on the view owe a
        // full read.
        internal sealed class TradesEntryEdge
        {
            /// <summary>
            /// Seconds between ticks beyond which the view counts as left, which catches a hide
            /// that skipped OverlayClosed.
            /// </summary>
            internal const float GapSeconds = 5f;
            /// <summary>
            /// lastOn records whether the previous tick saw the view; owed marks a forced read
            /// still pending.
            /// </summary>
            bool lastOn;
            bool owed;
            /// <summary>
            /// Starting at -100 makes the first tick's gap exceed GapSeconds, so that tick is
            /// always an entry.
            /// </summary>
            float lastTickAt = -100f;

            internal float LastTickAt => lastTickAt;

            /// <summary>
            /// Leaving the view clears both lastOn and owed, so an unserved entry is dropped; being
            /// on the view changes nothing until the next tick.
            /// </summary>
            internal void Frame(bool onTrades)
            {
                if (!onTrades)
                {
                    lastOn = false;
                    owed = false;
                }
            }

            internal void OverlayClosed()
            {
                // a visibility flip does NOT clear `owed`: an entry not yet
                // served stays owed for the next tick.
                lastOn = false;
            }

            /// <summary>
            /// The gap check resets lastOn before the entry test. On the view, a false lastOn
            /// raises owed and otherwise owed keeps its value, so a read held back as not ready is
            /// still owed next tick; off the view owed is cleared. The return is owed itself, not
            /// just this tick's edge.
            /// </summary>
            internal bool Tick(bool onTrades, float now)
            {
                if (now - lastTickAt > GapSeconds) lastOn = false;
                lastTickAt = now;
                if (!onTrades) owed = false;
                else if (!lastOn) owed = true;
                lastOn = onTrades;
                return owed;
            }

            // A read was actually issued; a deferred read keeps `owed` set.
            internal void ReadIssued()
            {
                // Only this clears owed while the view stays on.
                owed = false;
            }

            internal void Reset()
            {
                // Returns to the starting state, the -100 tick time included, so the next tick is
                // an entry.
                lastOn = false;
                owed = false;
                lastTickAt = -100f;
            }
        }

        /// <summary>
        /// Kinds: 'F' a frame only, 'C' a close, 'T' a frame followed by a tick; Ready false holds
        /// back the read a tick would issue.
        /// </summary>
        struct EdgeStep
        {
            internal float T;
            internal char Kind;
            internal bool On;
            internal bool Ready;
            internal static EdgeStep Frame(float t, bool on) { return new EdgeStep { T = t, Kind = 'F', On = on, Ready = true }; }
            internal static EdgeStep Close(float t) { return new EdgeStep { T = t, Kind = 'C', On = false, Ready = true }; }
            internal static EdgeStep Tick(float t, bool on, bool ready = true) { return new EdgeStep { T = t, Kind = 'T', On = on, Ready = ready }; }
        }

        // Run a synthetic schedule through the edge and the cadence, returning
        // the issuance times of the reads it produced ("f" forced, "c" cadence).
        static string RunEdge(params EdgeStep[] steps)
        {
            // fullAt starts at 0, so the cadence is due at once; the label still reads f whenever
            // owed is set.
            var edge = new TradesEntryEdge();
            float fullAt = 0f;
            var issued = new List<string>();
            foreach (EdgeStep step in steps)
            {
                // A close calls only OverlayClosed; every other step runs Frame first, and a tick
                // then runs Tick and may issue a read.
                if (step.Kind == 'C') edge.OverlayClosed();
                else
                {
                    edge.Frame(step.On);
                    if (step.Kind != 'F')
                    {
                        bool forced = edge.Tick(step.On, step.T);
                        // A read needs the session ready and FullReadDue true; issuing it moves
                        // the next cadence time 30 s on and clears owed.
                        if (step.Ready && FullReadDue(step.On, true, forced, step.T, fullAt))
                        {
                            issued.Add(step.T.ToString(CultureInfo.InvariantCulture) + (forced ? "f" : "c"));
                            fullAt = step.T + FullPollSeconds;
                            edge.ReadIssued();
                        }
                    }
                }
            }
            return string.Join(",", issued.ToArray());
        }

        // Land a scripted set of answers through a fence and classify them,
        // returning the state, the gates, the next summary delay and, per
        // landing, whether it was taken ("a") or kept out ("k").
        static string LandRun(Discovery start, int sent, Landing[] steps)
        {
            // Dispatches numbers 1 to sent up front so the scripted orders exist before any
            // landing.
            var fence = new TradeCacheFence();
            for (int i = 0; i < sent; i++) fence.Dispatch();
            Discovery d = start;
            var taken = new StringBuilder();
            foreach (Landing step in steps)
            {
                bool ok, enabled;
                int http;
                string code;
                LandOutcome(step.Outcome, out ok, out enabled, out http, out code);
                bool landed = step.Full ? fence.LandFull(step.Order, ok, http, code) : fence.LandSummary(step.Order, ok, http, code);
                taken.Append(landed ? 'a' : 'k');
                // Only a landed answer reaches Classify; a kept-out one leaves d unchanged.
                if (landed) d = Classify(d, ok, enabled, http, code);
            }
            // State name, tab and read gates as 1 or 0, the next summary delay, then one a or k
            // per landing.
            return d + " shown=" + (TabShown(d) ? 1 : 0) + " reads=" + (ReadsAllowed(d) ? 1 : 0)
                + " next=" + NextSummaryDelay(d).ToString(CultureInfo.InvariantCulture) + " " + taken;
        }

        static void LandOutcome(string outcome, out bool ok, out bool enabled, out int http, out string code)
        {
            // ok and paused are 200 successes differing only in enabled; 404 carries code http;
            // 503 carries trading_unavailable; busy is a 503 with code busy; any other name is a
            // transport failure with status 0.
            ok = outcome == "ok" || outcome == "paused";
            enabled = outcome == "ok";
            http = ok ? 200 : outcome == "404" ? 404 : outcome == "503" || outcome == "busy" ? 503 : 0;
            code = ok ? null : outcome == "503" ? "trading_unavailable" : outcome == "busy" ? "busy" : outcome == "404" ? "http" : "transport";
        }

        static List<int[]> Permutations(int[] items)
        {
            var result = new List<int[]>();
            // Works on a clone so the caller's array is not reordered.
            Permute((int[])items.Clone(), 0, result);
            return result;
        }

        static void Permute(int[] items, int k, List<int[]> result)
        {
            // Once every position is fixed, a copy is stored, since items keeps changing.
            if (k == items.Length)
            {
                result.Add((int[])items.Clone());
                return;
            }
            for (int i = k; i < items.Length; i++)
            {
                // Swap position i into k, recurse on the rest, then swap back so the array is
                // restored for the next i; four items give 24 arrangements.
                int tmp = items[k];
                items[k] = items[i];
                items[i] = tmp;
                Permute(items, k + 1, result);
                tmp = items[k];
                items[k] = items[i];
                items[i] = tmp;
            }
        }

        static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            // Tallies the case and appends one line per call; a null got is written as (null).
            if (ok) r.Passed++;
            else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL").Append(" | case=").Append(name)
                .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }
    }
}
