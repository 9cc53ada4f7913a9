/*
 * Builds, signs and stages a capped evidence record for one match seat, without touching game
 * state itself. Recorders (ordinal counters, capped maps, reservoirs, sample and cadence logs,
 * event lists and a hit window) collect values during play. Record.ToObj turns them into an
 * ordered JObj with clamped numbers, and Budget trims its five event lists until the serialized
 * text fits the byte limit. Canonical and Hmac sign that text, and Envelope wraps it for posting;
 * the compat outcome follows the same pattern. Staged sends persist as tab-separated Pending lines
 * in a hashed queue file, and ParseAnswer, Decide and Backoff turn each server answer into a drop
 * or a later retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CompetitiveRounds
{
    /// The pure core of seat evidence, the game-mechanics-free pieces: the record fitter, the
    /// HMAC body, the capped recorders, the wire shape and the staged-send queue.
    internal static class SeatEvidenceCore
    {
        /// <summary>
        /// Written as the contract field of every envelope that Envelope builds.
        /// </summary>
        internal const int CONTRACT = 2;
        /// Record schema.
        internal const int SCHEMA = 2;
        /// <summary>
        /// Shared by Budget's default limit and Envelope's check. WriteString emits only ASCII, so
        /// the character count Budget measures equals the UTF-8 byte count Envelope tests.
        /// </summary>
        internal const int RECORD_MAX_BYTES = 12288;
        /// <summary>
        /// The most entries kept per event list. EventList stops appending past it, and Budget cuts
        /// any longer list down to it and adds the cut count to omit.
        /// </summary>
        internal const int LIST_CAP = 160;
        /// <summary>
        /// Upper bound for counters. Cnt pins every count into 0..BIG.
        /// </summary>
        internal const long BIG = 10_000_000L;
        /// <summary>
        /// Bound in ms for time values. Ms clamps to plus or minus this, while SinceMs and
        /// Cadence.Five clamp to 0..this.
        /// </summary>
        internal const int MS_BOUND = 600000;
        /// <summary>
        /// Bucket width for SampleLog: an arrival 25000 ms after t0 lands in bucket 2, and one 1 ms
        /// before t0 lands in bucket -1.
        /// </summary>
        internal const int BUCKET_MS = 10000;
        /// <summary>
        /// The lowest bucket kept, so samples up to 10 s before t0 are still reported and anything
        /// earlier is skipped.
        /// </summary>
        internal const int BUCKET_MIN = -1;
        /// 7200s/10s.
        internal const int BUCKET_MAX = 720;
        /// Bounds how long the compat sender keeps trying before it gives up.
        internal const long COMPAT_SEND_LIMIT_MS = 60000;
        /// <summary>
        /// I32_MAX is the starting Min of a Reservoir, the starting minimum in AgeBuckets and the
        /// ceiling for pid values; I32_MIN is the starting Max of a Reservoir.
        /// </summary>
        internal const int I32_MIN = -2147483648;
        internal const int I32_MAX = 2147483647;
        /// <summary>
        /// Attempt ceiling checked by SendRefusal and Decide; once it is reached, non-session
        /// failures drop the item.
        /// </summary>
        internal const int MAX_ATTEMPTS = 20;
        /// A 401 that should be a 200. Past this it is the account or the build and waiting will
        /// not change it.
        internal const int MAX_SESSION_RETRIES = 5;
        /// <summary>
        /// Seconds after FirstUnix at which SendRefusal and Decide treat an item as expired.
        /// </summary>
        internal const long EXPIRY_S = 7 * 24 * 3600;
        /// <summary>
        /// QUEUE_TRAILER starts the last line of a queue file. LINE_TAG marks lines that carry a
        /// not-before field and LINE_TAG_V2 marks the older lines without it; ParseLine accepts
        /// both.
        /// </summary>
        internal const string QUEUE_TRAILER = "#se-queue", LINE_TAG = "se3", LINE_TAG_V2 = "se2";

        /// <summary>
        /// Index order shared by Budget's trimming and omit counts, Record.List, Record.Omit and
        /// the record's omit object.
        /// </summary>
        internal static readonly string[] LIST_ORDER = { "blk_sent", "hit_recv", "blk_recv", "hit_sent", "age_b" };
        /// <summary>
        /// Only these strings are written as the record's end value. IsEndKind rejects anything
        /// else, and ToObj then leaves end out.
        /// </summary>
        internal static readonly string[] END_KINDS = { "left", "other_left", "lost", "closing" };
        /// <summary>
        /// Top-level keys in the order ToObj writes them. The end key, which ToObj inserts after
        /// rounds only when it is valid, is not in this list.
        /// </summary>
        internal static readonly string[] RECORD_KEYS = {
            "schema", "t0", "t0_src", "master", "ranked", "rounds", "build", "dll", "game_dll", "compat",
            "foreign", "rtt", "offset", "clk_ppm", "mono_send", "age", "age_b", "drift", "cad", "obs",
            "other_build", "other_caps", "other_pub", "shots", "fire_floor", "imp", "dec", "push",
            "blk_sent", "hit_recv", "blk_recv", "hit_sent", "blk_faults", "unpair", "omit" };

        // ---- clamping: the record never overflows and never goes negative ----

        internal static long Clamp(long v, long lo, long hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// Clamp assumes lo &lt;= hi. Cnt turns a negative count into 0 and caps it at BIG; Ms pins
        /// a time to -600000..600000.
        /// </summary>
        internal static long Cnt(long v) { return Clamp(v, 0, BIG); }
        internal static long Ms(long v) { return Clamp(v, -MS_BOUND, MS_BOUND); }
        /// Modular difference of two epoch-stamped times, in ms.
        internal static int WrapDiff(int a, int b) { return unchecked(a - b); }
        /// <summary>
        /// Floors rather than truncates for positive d, so bucket edges stay uniform across zero.
        /// For x = -1 and d = 10000, q is 0, and the non-zero remainder with a negative x lowers it
        /// to -1; x = -10000 stays -1. WrapDiff subtracts with wrap-around, so -2147483600 minus
        /// 2147483600 gives 96.
        /// </summary>
        internal static int FloorDiv(int x, int d)
        {
            int q = x / d;
            if (x % d != 0 && x < 0) q--;
            return q;
        }

        // ---- the record to text, one serializer ----

        internal sealed class JObj
        {
            /// <summary>
            /// Keys and Values are parallel lists kept in insertion order, which is the order Write
            /// emits. Add does not check for duplicates, so only Set keeps a key unique.
            /// </summary>
            internal readonly List<string> Keys = new List<string>();
            internal readonly List<object> Values = new List<object>();
            internal JObj Add(string k, object v) { Keys.Add(k); Values.Add(v); return this; }
            /// <summary>
            /// Linear lookup of the first matching key. A null result means either a missing key or
            /// a stored null, and callers cannot tell the two apart.
            /// </summary>
            internal object Get(string k) { int i = Keys.IndexOf(k); return i < 0 ? null : Values[i]; }
            internal void Set(string k, object v)
            {
                // An existing key is overwritten in place and keeps its position in the output; a
                // new key goes to the end.
                int i = Keys.IndexOf(k);
                if (i >= 0) Values[i] = v; else Add(k, v);
            }
        }

        /// <summary>
        /// Output has no whitespace, so its length depends only on the values, which Budget's size
        /// arithmetic relies on.
        /// </summary>
        internal static string Json(object v)
        {
            StringBuilder sb = new StringBuilder(1024);
            Write(sb, v);
            return sb.ToString();
        }

        /// <summary>
        /// Accepts only null, string, long, int, JObj, long[] and IList; anything else, such as a
        /// bool or a double, throws. That is why ToObj casts flags and counts to long.
        /// </summary>
        private static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            // Numbers use invariant-culture digits, so the text never depends on the machine's
            // locale.
            if (v is long) { sb.Append(((long)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is int) { sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is JObj)
            {
                JObj o = (JObj)v;
                sb.Append('{');
                for (int i = 0; i < o.Keys.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, o.Keys[i]);
                    sb.Append(':');
                    Write(sb, o.Values[i]);
                }
                sb.Append('}');
                return;
            }
            // A long[] is written directly. A List<long[]> reaches this branch element by element
            // through the IList branch below.
            if (v is long[])
            {
                long[] arr = (long[])v;
                sb.Append('[');
                for (int i = 0; i < arr.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(arr[i].ToString(CultureInfo.InvariantCulture));
                }
                sb.Append(']');
                return;
            }
            // Covers List<object> and List<long[]>. Each element recurses through Write, so an
            // unsupported element type throws.
            if (v is IList)
            {
                IList list = (IList)v;
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(sb, list[i]);
                }
                sb.Append(']');
                return;
            }
            throw new ArgumentException("not a record value: " + v.GetType().Name);
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c >= 32 && c <= 126) sb.Append(c);
                        else sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// True only for 15 to 20 ASCII digits. Envelope checks both ids with it, and CompatBody
        /// checks the seat.
        /// </summary>
        internal static bool IsSteamId(string s)
        {
            if (s == null || s.Length < 15 || s.Length > 20) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        /// Printable ASCII without quote or backslash, 1 to 60 characters. An attach key is a
        /// stable key with _r<n> appended.
        internal static bool IsStableKey(string s)
        {
            if (s == null || s.Length < 1 || s.Length > 60) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < '!' || c > '~' || c == '"' || c == '\\') return false;
            }
            return true;
        }

        /// <summary>
        /// The attach key must be stable followed by _r and one or two digits, at most 64 chars in
        /// all. With stable abc, abc_r7 and abc_r12 pass; abc_r123 gives a five-char tail and
        /// fails, as does abc_x1.
        /// </summary>
        internal static bool IsAttachKey(string stable, string attach)
        {
            if (!IsStableKey(stable) || attach == null || attach.Length > 64) return false;
            if (!attach.StartsWith(stable, StringComparison.Ordinal)) return false;
            string tail = attach.Substring(stable.Length);
            if (tail.Length < 3 || tail.Length > 4 || tail[0] != '_' || tail[1] != 'r') return false;
            for (int i = 2; i < tail.Length; i++) if (tail[i] < '0' || tail[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Allows only letters, digits and . _ + -, up to max chars. An empty part passes, since no
        /// minimum length is checked.
        /// </summary>
        internal static bool IsBuildPart(string s, int max)
        {
            if (s == null || s.Length > max) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '_' || c == '+' || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// The version and variant may be up to 16 chars each, and the commit up to 12.
        /// </summary>
        internal static bool BuildTupleOk(string version, string variant, string commit)
        {
            return IsBuildPart(version, 16) && IsBuildPart(variant, 16) && IsBuildPart(commit, 12);
        }

        // ---- the provenance tuple, and what the other side said about itself ----

        internal static string[] SplitBuild(string tuple)
        {
            // Splits on '|' and needs exactly three valid parts. "1.4.2|std|a1b2c3" yields three;
            // "1.4|std", a string with a fourth segment, and null all yield null.
            if (tuple == null) return null;
            string[] p = tuple.Split('|');
            return p.Length == 3 && BuildTupleOk(p[0], p[1], p[2]) ? p : null;
        }

        /// The other client's tuple off the line it relays, "" when the line says nothing or
        /// says something that is not this grammar.
        internal static string OtherBuild(string relayed)
        {
            // Checks only the length (at most 46) and printable ASCII without quote or backslash.
            // A failing value collapses to the empty string, and a passing value is returned
            // unchanged.
            if (relayed == null || relayed.Length > 46) return "";
            for (int i = 0; i < relayed.Length; i++)
            {
                char c = relayed[i];
                if (c < 32 || c > 126 || c == '"' || c == '\\') return "";
            }
            return relayed;
        }

        /// The other client's capability keys, filtered to the only shape there is, deduplicated,
        /// sorted ordinally before the cap so the exported list never depends on receipt order.
        internal static List<string> OtherCaps(System.Collections.Generic.IEnumerable<string> keys)
        {
            // Keeps keys that start with cr_, are at most 32 chars and use only letters, digits
            // and underscore; a linear Contains skips duplicates. Sorting before the 64-entry cut
            // makes the surviving keys depend only on the set received, not on its order.
            List<string> o = new List<string>();
            if (keys == null) return o;
            foreach (string k in keys)
            {
                if (k == null || !k.StartsWith("cr_", StringComparison.Ordinal) || k.Length > 32) continue;
                bool ok = true;
                for (int i = 0; ok && i < k.Length; i++)
                {
                    char c = k[i];
                    ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                }
                if (ok && !o.Contains(k)) o.Add(k);
            }
            o.Sort(StringComparer.Ordinal);
            if (o.Count > 64) o.RemoveRange(64, o.Count - 64);
            return o;
        }

        /// <summary>
        /// Lower nearest-rank on a sorted copy, leaving the caller's list untouched. With 5 values
        /// and p 90 the index is 4*90/100 = 3, the fourth smallest; p 50 on 4 values gives index 1.
        /// Empty or null input gives 0, and p is assumed to lie in 0..100.
        /// </summary>
        internal static int Percentile(IList<int> values, int p)
        {
            if (values == null || values.Count == 0) return 0;
            List<int> s = new List<int>(values);
            s.Sort();
            long idx = (long)(s.Count - 1) * p / 100;
            return s[(int)idx];
        }

        /// Least-squares drift with x centred before it is squared. Slope ppm is rounded half
        /// away from zero; plain Math.Round is banker's and is not the same function on exact
        /// halves. Returns {slope_ppm, n, breaks}.
        internal static long[] Drift(IList<long> xs, IList<long> ys)
        {
            // xs and ys must have equal length. With fewer than two points, or with all x equal so
            // the centred sum of squares is zero, the slope is 0, with n and no breaks.
            int n = xs.Count;
            if (n < 2) return new long[] { 0, n, 0 };
            double mx = 0, my = 0;
            int i;
            for (i = 0; i < n; i++) { mx += xs[i]; my += ys[i]; }
            mx /= n; my /= n;
            double num = 0, den = 0;
            for (i = 0; i < n; i++)
            {
                double dx = xs[i] - mx;
                den += dx * dx;
                num += dx * (ys[i] - my);
            }
            if (den <= 0) return new long[] { 0, n, 0 };
            double slope = num / den;
            double a = my - slope * mx;
            // A break is a step of 20 or more between consecutive residuals from the fitted line,
            // so residuals 1, 3, 30 count one break.
            long breaks = 0;
            double prev = 0;
            for (i = 0; i < n; i++)
            {
                double r = ys[i] - (a + slope * xs[i]);
                if (i > 0 && Math.Abs(r - prev) >= 20) breaks++;
                prev = r;
            }
            // The slope is scaled by 1e8 before rounding, so a scaled 2.5 becomes 3 and -2.5
            // becomes -3. The result is then clamped to plus or minus 100000000.
            long ppm = (long)Math.Round(slope * 1e8, MidpointRounding.AwayFromZero);
            return new long[] { Clamp(ppm, -100000000, 100000000), Cnt(n), Cnt(breaks) };
        }

        /// <summary>
        /// Null-safe membership test against END_KINDS using ordinal string equality.
        /// </summary>
        internal static bool IsEndKind(string k) { return k != null && Array.IndexOf(END_KINDS, k) >= 0; }

        /// The points to fold for a game a departure cut short. A tie at the floor is credited as
        /// the other side's win.
        internal static int[] CutScore(int self, int other, bool otherLeft)
        {
            // Unless the other side left, a tie at 4 or more is folded as the other side reaching
            // 5: 4-4 becomes {4, 5}. A 3-3 tie, or any score with otherLeft true, passes through
            // unchanged.
            return !otherLeft && self == other && self >= 4 ? new[] { self, 5 } : new[] { self, other };
        }

        /// The one decision the compat sender makes each time it runs. Stop is the only answer on
        /// nothing queued, so it cannot be produced by a step that gives up.
        internal enum SendStep { Stop, NoConsent, GiveUp, Auth, Post }

        /// <summary>
        /// Conditions are checked from the most to the least specific. Without both disabled and
        /// queued the step is Stop. With both but no consent it is NoConsent, and past
        /// COMPAT_SEND_LIMIT_MS it is GiveUp (61000 ms gives GiveUp). Within the limit it is Auth
        /// until a token exists, then Post.
        /// </summary>
        internal static SendStep CompatSenderStep(bool disabled, bool consent, bool queued, bool hasToken, long elapsedMs)
        {
            if (disabled && queued && consent && elapsedMs <= COMPAT_SEND_LIMIT_MS && !hasToken) return SendStep.Auth;
            if (disabled && queued && consent && elapsedMs <= COMPAT_SEND_LIMIT_MS) return SendStep.Post;
            if (disabled && queued && consent) return SendStep.GiveUp;
            if (disabled && queued) return SendStep.NoConsent;
            return SendStep.Stop;
        }

        /// The budgeter: enforce LIST_CAP, then make the serialized text fit.
        /// The scalar fields are never touched; if they alone cannot fit, it throws rather than
        /// posting half a record.
        internal static string Budget(JObj rec, int limit = RECORD_MAX_BYTES)
        {
            // Precondition: rec holds each LIST_ORDER key as a List<long[]>, as ToObj builds it,
            // and may hold an omit JObj whose long counts are carried forward. The lists are
            // copied, so rec itself is never trimmed.
            JObj omit0 = (JObj)rec.Get("omit");
            long[] omit = new long[LIST_ORDER.Length];
            List<long[]>[] kept = new List<long[]>[LIST_ORDER.Length];
            for (int i = 0; i < LIST_ORDER.Length; i++)
            {
                // A missing omit object, or a count that is not a long, starts at 0.
                omit[i] = omit0 != null && omit0.Get(LIST_ORDER[i]) is long ? (long)omit0.Get(LIST_ORDER[i]) : 0;
                List<long[]> src = new List<long[]>((List<long[]>)rec.Get(LIST_ORDER[i]));
                // Entries past LIST_CAP are dropped from the tail and counted: 175 entries keep
                // 160 and add 15 to omit.
                if (src.Count > LIST_CAP) { omit[i] += src.Count - LIST_CAP; src.RemoveRange(LIST_CAP, src.Count - LIST_CAP); }
                kept[i] = src;
            }
            JObj clean = new JObj();
            // clean is a shallow copy whose list slots are emptied below, so Json(clean) measures
            // everything except the list contents, including the empty brackets.
            for (int i = 0; i < rec.Keys.Count; i++) clean.Add(rec.Keys[i], rec.Values[i]);
            // Rebuilds the omit object from the current counts on every call, always with all five
            // keys in LIST_ORDER.
            Func<JObj> withOmit = () => { JObj o = new JObj(); for (int i = 0; i < LIST_ORDER.Length; i++) o.Add(LIST_ORDER[i], omit[i]); return o; };
            // Each event's serialized length is measured once, so the lists' content length is
            // known as a number and the loop never re-serializes a shrinking list.
            List<int>[] lens = new List<int>[LIST_ORDER.Length];
            long[] content = new long[LIST_ORDER.Length];
            for (int i = 0; i < LIST_ORDER.Length; i++)
            {
                lens[i] = new List<int>(kept[i].Count);
                foreach (long[] e in kept[i]) lens[i].Add(Json(e).Length);
                content[i] = ContentLen(lens[i]);
                clean.Set(LIST_ORDER[i], new List<long[]>());
            }
            clean.Set("omit", withOmit());
            // The total is the skeleton with empty lists plus each list's content, because a
            // filled list is its empty brackets with the content between them.
            long size = Json(clean).Length;
            for (int i = 0; i < LIST_ORDER.Length; i++) size += content[i];
            while (size > limit)
            {
                int worst = -1;
                // Picks the list with the most entries, with ties going to the lower LIST_ORDER
                // index: counts 160, 3, 0, 0, 12 cut blk_sent first.
                for (int i = 0; i < LIST_ORDER.Length; i++) if (worst < 0 || kept[i].Count > kept[worst].Count) worst = i;
                // Every list is empty and the text is still too long, so only scalars remain;
                // throwing keeps a record with missing fields from being returned.
                if (kept[worst].Count == 0) throw new InvalidOperationException("the scalar fields alone exceed the limit");
                // Removes the newest entry, so the earliest events are the ones kept.
                kept[worst].RemoveAt(kept[worst].Count - 1);
                lens[worst].RemoveAt(lens[worst].Count - 1);
                content[worst] = ContentLen(lens[worst]);
                omit[worst]++;
                // The skeleton is serialized again each round because an omit count gaining a
                // digit, say from 9 to 10, lengthens the text by one.
                clean.Set("omit", withOmit());
                size = Json(clean).Length;
                for (int i = 0; i < LIST_ORDER.Length; i++) size += content[i];
            }
            // Only now are the trimmed lists put back, so the final text matches the measured
            // size.
            for (int i = 0; i < LIST_ORDER.Length; i++) clean.Set(LIST_ORDER[i], kept[i]);
            string text = Json(clean);
            // Checks the arithmetic against the real text; a mismatch throws rather than return
            // text whose size was never compared with the limit.
            if (text.Length != size) throw new InvalidOperationException("budgeter length bookkeeping disagrees with the text");
            return text;
        }

        /// The content length of a list from its pre-serialized element lengths.
        private static long ContentLen(List<int> lens)
        {
            // The element lengths plus one comma between each pair: lengths 9, 12 and 10 give 31 +
            // 2 = 33. An empty list gives 0.
            long total = 0;
            for (int i = 0; i < lens.Count; i++) total += lens[i];
            return total + (lens.Count > 0 ? lens.Count - 1 : 0);
        }

        // ---- the list entries ----

        internal static long[] BlkSentEntry(int tb, int kind, int ord, long ownOpenMs)
        {
            // Layout is {tb, kind 0..9, ord 0..255, own open ms clamped by Ms}; tb itself passes
            // through unclamped.
            return new long[] { tb, Clamp(kind, 0, 9), Clamp(ord, 0, 255), Ms(ownOpenMs) };
        }

        /// <summary>
        /// Layout is {path 0..1, stamp, pid, ord, arr, blocked, dmg, since}, with the stamp at
        /// index 1, which is the index HitWindow.Block needs. A negative since, as SinceMs gives
        /// when there was no reset, stays -1; any other value is clamped to 0..MS_BOUND.
        /// </summary>
        internal static long[] HitRecvEntry(int path, int stamp, long pid, int ord, int arr, bool blocked, bool dmg, long ownSinceMs)
        {
            return new long[] {
                Clamp(path, 0, 1), stamp, Clamp(pid, 0, I32_MAX), Clamp(ord, 0, 255), arr,
                blocked ? 1 : 0, dmg ? 1 : 0, ownSinceMs < 0 ? -1 : Clamp(ownSinceMs, 0, MS_BOUND) };
        }

        /// <summary>
        /// Layout is {tb, kind, ord, ta, started as 0 or 1}; tb and ta pass through as given.
        /// </summary>
        internal static long[] BlkRecvEntry(int tb, int kind, int ord, int ta, bool started)
        {
            return new long[] { tb, Clamp(kind, 0, 9), Clamp(ord, 0, 255), ta, started ? 1 : 0 };
        }

        /// <summary>
        /// The first four fields match HitRecvEntry, with the stamp also at index 1, followed by
        /// since, blocked, then the reset's tb, kind, ord and state. A default LastReset
        /// contributes since -1, tb 0, kind -1, ord 0 and state 0.
        /// </summary>
        internal static long[] HitSentEntry(int path, int stamp, long pid, int ord, LastReset r, bool blocked)
        {
            return new long[] {
                Clamp(path, 0, 1), stamp, Clamp(pid, 0, I32_MAX), Clamp(ord, 0, 255), r.Since,
                blocked ? 1 : 0, r.Tb, r.Kind, r.Ord, r.Reset };
        }

        /// -1 when no reset is known, else the time since it in ms, floored and capped.
        internal static long SinceMs(bool everReset, float sinceBlockS)
        {
            // NaN is treated like no reset. 1.2345 s floors to 1234 ms, zero or negative seconds
            // give 0, and 600 s or more give MS_BOUND.
            if (!everReset || float.IsNaN(sinceBlockS)) return -1;
            if (sinceBlockS <= 0f) return 0;
            double ms = Math.Floor(sinceBlockS * 1000d);
            return ms >= MS_BOUND ? MS_BOUND : (long)ms;
        }

        // ---- the signed envelope ----

        internal static string Sha256Hex(byte[] data)
        {
            // Gives lowercase hex SHA-256, 64 chars, and disposes the hasher after one use.
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(data));
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so 32 bytes give 64 chars, the signature length
        /// Envelope and CompatBody require.
        /// </summary>
        internal static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The string the HMAC covers: both ids in clear, then the SHA-256 hex of the stable key,
        /// the attach key and the record text, each ASCII-encoded, all joined by colons.
        /// </summary>
        internal static string Canonical(string seat, string other, string stable, string attach, string recordText)
        {
            return "seat-evidence:v2:" + seat + ":" + other
                + ":" + Sha256Hex(Encoding.ASCII.GetBytes(stable))
                + ":" + Sha256Hex(Encoding.ASCII.GetBytes(attach))
                + ":" + Sha256Hex(Encoding.ASCII.GetBytes(recordText));
        }

        /// <summary>
        /// HMAC-SHA256 over the UTF-8 bytes of the canonical string, returned as 64 hex chars; the
        /// caller supplies the key.
        /// </summary>
        internal static string Hmac(byte[] key, string canonical)
        {
            using (HMACSHA256 mac = new HMACSHA256(key))
            {
                return Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
        }

        /// <summary>
        /// Returns null rather than throwing when any input is out of shape. The ids must be valid
        /// and different, attach must derive from stable, the record must be non-empty, within
        /// RECORD_MAX_BYTES and free of chars above ~, and sig must be 64 chars. The record is
        /// nested as a JSON string, so its quotes appear escaped in the body, which is the form
        /// IsCutRecord searches for.
        /// </summary>
        internal static string Envelope(string seat, string other, string stable, string attach, string recordText, string sig)
        {
            if (!IsSteamId(seat) || !IsSteamId(other) || seat == other) return null;
            if (!IsAttachKey(stable, attach)) return null;
            if (recordText == null || recordText.Length == 0 || Encoding.UTF8.GetByteCount(recordText) > RECORD_MAX_BYTES) return null;
            for (int i = 0; i < recordText.Length; i++) if (recordText[i] > '~') return null;
            if (sig == null || sig.Length != 64) return null;
            return Json(new JObj()
                .Add("contract", (long)CONTRACT)
                .Add("seat_steam_id", seat)
                .Add("other_steam_id", other)
                .Add("stable_game_key", stable)
                .Add("attach_key", attach)
                .Add("record", recordText)
                .Add("sig", sig));
        }

        // ---- the compat outcome ----

        internal static string CompatCanonical(string seat, string outcome, IList<string> plugins)
        {
            // Null plugins hash as the empty string. Order matters, because the list is joined
            // with commas as given.
            string joined = plugins == null ? "" : string.Join(",", plugins);
            return "compat-outcome:v1:" + seat + ":" + outcome + ":" + Sha256Hex(Encoding.ASCII.GetBytes(joined));
        }

        /// <summary>
        /// Keeps the first 16 valid guids in input order. Invalid ones are skipped without using a
        /// slot, and duplicates are not removed.
        /// </summary>
        internal static List<string> CompatPlugins(IEnumerable<string> guids)
        {
            List<string> o = new List<string>();
            if (guids == null) return o;
            foreach (string g in guids)
            {
                if (o.Count >= 16) break;
                if (g == null || g.Length < 1 || g.Length > 64) continue;
                bool ok = true;
                for (int i = 0; ok && i < g.Length; i++)
                {
                    char c = g[i];
                    ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                        || c == '_' || c == '.' || c == '-';
                }
                if (ok) o.Add(g);
            }
            return o;
        }

        /// <summary>
        /// The outcome must be finding or not_run and sig must be 64 chars, or the result is null.
        /// plugins must be non-null, because it is enumerated directly.
        /// </summary>
        internal static string CompatBody(string seat, string outcome, IList<string> plugins, string sig)
        {
            if (!IsSteamId(seat) || (outcome != "finding" && outcome != "not_run") || sig == null || sig.Length != 64) return null;
            List<object> list = new List<object>();
            foreach (string p in plugins) list.Add(p);
            return Json(new JObj()
                .Add("seat_steam_id", seat)
                .Add("outcome", outcome)
                .Add("plugins", list)
                .Add("sig", sig));
        }

        // ---- the staged send ----

        internal static string SendRefusal(Pending p, long nowUnix)
        {
            // Expiry is checked before the attempt count, so an item that is both expired and
            // spent reports expired; null means sending may go ahead.
            if (nowUnix - p.FirstUnix >= EXPIRY_S) return "expired";
            if (p.Attempts >= MAX_ATTEMPTS) return "attempts_spent";
            return null;
        }

        /// <summary>
        /// Works on a copy and leaves p unchanged. Attempts 0 becomes 1 with NotBeforeUnix = now +
        /// 120; attempts 2 becomes 3 with now + 480.
        /// </summary>
        internal static Pending AfterTransmission(Pending p, long nowUnix)
        {
            Pending n = p.Clone();
            n.Attempts = p.Attempts + 1;
            n.NotBeforeUnix = nowUnix + Backoff(n.Attempts);
            return n;
        }

        /// <summary>
        /// Maps one server answer to an action; the order of the checks sets their precedence, and
        /// reason names the outcome. Success and the permanent failures drop even an expired item
        /// before expiry is checked. A 401 increments SessionRetries on p itself, not on a copy.
        /// </summary>
        internal static Act Decide(Pending p, int status, string body, int retryAfterS, long nowUnix, out long delayS, out string reason)
        {
            delayS = 0;
            reason = "";
            body = body ?? "";
            bool expired = nowUnix - p.FirstUnix >= EXPIRY_S;
            if (status >= 200 && status < 300)
            {
                // A 2xx body containing already_recorded still drops, but with its own reason.
                reason = body.Contains("already_recorded") ? "already_recorded" : "recorded";
                return Act.Drop;
            }
            if (status == 400) { reason = "malformed"; return Act.Drop; }
            if (status == 403) { reason = "signature"; return Act.Drop; }
            if (status == 413) { reason = "budgeter_fault"; return Act.Drop; }
            // A 422 on a cut game waits for the next launch instead of dropping, though expiry and
            // spent attempts still end it.
            if (status == 422 && IsCutRecord(p))
            {
                if (expired) { reason = "expired"; return Act.Drop; }
                if (p.Attempts >= MAX_ATTEMPTS) { reason = "attempts_spent"; return Act.Drop; }
                reason = "cut_game_field:" + DetailField(body);
                return Act.RetryNextLaunch;
            }
            if (status == 422) { reason = "field:" + DetailField(body); return Act.Drop; }
            // Only a 409 whose body contains the quoted word conflict drops. Any other 409 falls
            // through and is retried as not_ready.
            if (status == 409 && body.Contains("\"conflict\"")) { reason = "conflict"; return Act.Drop; }
            // Expiry is checked here, after the permanent outcomes, so a 404, 401, 429 or
            // transient failure on an old item drops as expired.
            if (expired) { reason = "expired"; return Act.Drop; }
            if (status == 404) { reason = "no_route"; return Act.RetryNextLaunch; }
            if (status == 401)
            {
                // Once five session retries have been used, a 401 drops. Before that, the caller
                // is told to refresh and retry after 30 s.
                if (p.SessionRetries >= MAX_SESSION_RETRIES) { reason = "session_retries_spent"; return Act.Drop; }
                p.SessionRetries++;
                reason = "session";
                delayS = 30;
                return Act.RefreshAndRetry;
            }
            if (p.Attempts >= MAX_ATTEMPTS) { reason = "attempts_spent"; return Act.Drop; }
            if (status == 429)
            {
                reason = "rate";
                // Uses the server's Retry-After seconds when ParseAnswer found a positive value,
                // else 600 s; this path does not use Backoff.
                delayS = retryAfterS > 0 ? retryAfterS : 600;
                return Act.Retry;
            }
            // Status 0 comes from ParseAnswer when it could not read an HTTP status, so it is
            // reported as a transport failure.
            if (status == 503) reason = "unavailable";
            else if (status == 409) reason = "not_ready";
            else if (status != 0) reason = "status_" + status.ToString();
            else reason = "transport";
            // Backoff uses the current attempt count: after 3 attempts the delay is 480 s.
            delayS = Backoff(p.Attempts);
            return Act.Retry;
        }

        /// A record of a game that a departure cut short: its rounds are followed directly by an end.
        internal static bool IsCutRecord(Pending p)
        {
            // Route k bodies are checked as cards. A route e body must contain the escaped rounds
            // key, and the escaped end key must follow directly after the closing bracket of
            // rounds. Rounds holds two clamped single digits, so the first ] after the key closes
            // it: rounds [4,5] followed by end matches, and rounds followed by build does not.
            const string ROUNDS = "\\\"rounds\\\":[";
            const string END = ",\\\"end\\\":\\\"";
            if (p != null && p.Route == "k") return IsCutCardBody(p.Body);
            if (p == null || p.Route != "e" || p.Body == null) return false;
            int at = p.Body.IndexOf(ROUNDS, StringComparison.Ordinal);
            if (at < 0) return false;
            int close = p.Body.IndexOf(']', at + ROUNDS.Length);
            return close > 0 && close + 1 + END.Length <= p.Body.Length
                && string.CompareOrdinal(p.Body, close + 1, END, 0, END.Length) == 0;
        }

        /// <summary>
        /// Looks for the escaped schema 1 and g keys, then at least one digit, then the escaped end
        /// key directly after the digits. No digits, or anything between the digits and end, gives
        /// false.
        /// </summary>
        internal static bool IsCutCardBody(string body)
        {
            const string HEAD = "\\\"schema\\\":1,\\\"g\\\":";
            const string END = ",\\\"end\\\":\\\"";
            if (body == null) return false;
            int at = body.IndexOf(HEAD, StringComparison.Ordinal);
            if (at < 0) return false;
            int i = at + HEAD.Length;
            while (i < body.Length && body[i] >= '0' && body[i] <= '9') i++;
            return i > at + HEAD.Length && i + END.Length <= body.Length
                && string.CompareOrdinal(body, i, END, 0, END.Length) == 0;
        }

        /// <summary>
        /// Starts at 120 s and doubles for each attempt after the first, until it reaches 3600.
        /// Attempts 1 to 5 give 120, 240, 480, 960 and 1920; attempt 6 reaches 3840 and is capped
        /// to 3600. Zero or negative attempts give 120.
        /// </summary>
        internal static long Backoff(int attempts)
        {
            long s = 120;
            for (int i = 1; i < attempts && s < 3600; i++) s *= 2;
            return s <= 3600 ? s : 3600;
        }

        /// <summary>
        /// Takes the first string value after the detail key, keeping only letters, digits and
        /// underscore, up to 32 of them, and stops at its closing quote: detail "bad rounds" gives
        /// badrounds. A missing detail key, or nothing kept, gives ?.
        /// </summary>
        internal static string DetailField(string body)
        {
            int at = body.IndexOf("\"detail\"", StringComparison.Ordinal);
            if (at < 0) return "?";
            int open = body.IndexOf('"', body.IndexOf(':', at) + 1);
            if (open < 0) return "?";
            StringBuilder sb = new StringBuilder();
            for (int i = open + 1; i < body.Length && sb.Length < 32; i++)
            {
                char c = body[i];
                if (c == '"') break;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_') sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString() : "?";
        }

        /// <summary>
        /// A successful call reports 200 with the text as the body. Failed text of the form HTTP
        /// 422: ... takes its status from char 5 up to the first colon and its body from after that
        /// colon, trimmed; without that prefix the status stays 0. A final newline plus
        /// Retry-After: line then supplies positive seconds and is cut from the body.
        /// </summary>
        internal static void ParseAnswer(bool ok, string text, out int status, out string body, out int retryAfterS)
        {
            status = 0;
            body = text ?? "";
            retryAfterS = 0;
            if (ok) { status = 200; return; }
            if (body.StartsWith("HTTP ", StringComparison.Ordinal))
            {
                int colon = body.IndexOf(':');
                int code;
                // colon > 5 requires at least one char between HTTP and the colon. If the status
                // fails to parse it stays 0, but the body is still cut at the colon.
                if (colon > 5 && int.TryParse(body.Substring(5, colon - 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                    status = code;
                body = colon >= 0 ? body.Substring(colon + 1).Trim() : body;
            }
            // LastIndexOf finds the final marker; the 13 chars skipped are the newline plus
            // Retry-After: itself.
            int ra = body.LastIndexOf("\nRetry-After:", StringComparison.Ordinal);
            if (ra >= 0)
            {
                int secs;
                if (int.TryParse(body.Substring(ra + 13).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out secs) && secs > 0)
                    retryAfterS = secs;
                body = body.Substring(0, ra);
            }
        }

        /// <summary>
        /// The body comes last, so it may contain tabs, but it must not contain a newline, since
        /// ParseQueue splits the file on newlines. HoldUntilNextLaunch is not written.
        /// </summary>
        internal static string Line(Pending p)
        {
            return LINE_TAG + "\t" + p.FirstUnix.ToString(CultureInfo.InvariantCulture) + "\t" + p.Attempts.ToString(CultureInfo.InvariantCulture)
                + "\t" + p.SessionRetries.ToString(CultureInfo.InvariantCulture) + "\t" + p.NotBeforeUnix.ToString(CultureInfo.InvariantCulture)
                + "\t" + p.Route + "\t" + p.Body;
        }

        /// A line is accepted whole or not at all: a count that does not parse, a route outside the
        /// known ones, or an empty body refuses it. A v3 line also carries the earliest time its
        /// next attempt is allowed; a v2 line has none.
        internal static Pending ParseLine(string line)
        {
            // The split count is capped so that a body containing tabs stays in one field, and
            // fewer fields than expected refuses the line. A v2 line gets NotBeforeUnix 0, and a
            // parsed item always has HoldUntilNextLaunch false.
            if (line == null) return null;
            string[] f;
            string not_before, route, body;
            if (line.StartsWith(LINE_TAG + "\t", StringComparison.Ordinal))
            {
                f = line.Split(new[] { '\t' }, 7);
                if (f.Length != 7) return null;
                not_before = f[4];
                route = f[5];
                body = f[6];
            }
            else if (line.StartsWith(LINE_TAG_V2 + "\t", StringComparison.Ordinal))
            {
                f = line.Split(new[] { '\t' }, 6);
                if (f.Length != 6) return null;
                not_before = "0";
                route = f[4];
                body = f[5];
            }
            else return null;
            // Only routes e, c, k, x and i are kept.
            if ((route != "e" && route != "c" && route != "k" && route != "x" && route != "i") || body.Length == 0) return null;
            long first, nb;
            int attempts, spent;
            if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out first)) return null;
            if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out attempts)) return null;
            if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out spent)) return null;
            if (!long.TryParse(not_before, NumberStyles.Integer, CultureInfo.InvariantCulture, out nb)) return null;
            return new Pending { Route = route, Body = body, FirstUnix = first, Attempts = attempts, SessionRetries = spent, NotBeforeUnix = nb };
        }

        /// <summary>
        /// A 64-bit xor-then-multiply hash over each UTF-16 unit of the text, written as 16
        /// lowercase hex digits. ParseQueue recomputes it to check the lines against the trailer.
        /// </summary>
        internal static string QueueHash(string body)
        {
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < body.Length; i++) { h ^= body[i]; h *= 1099511628211UL; }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every line followed by a newline, then a trailer with the generation, the line
        /// count and the hash of all the preceding text. Two items at generation 7 end with
        /// #se-queue, 7, 2 and the hash, tab-separated.
        /// </summary>
        internal static string QueueText(IList<Pending> items, long generation)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Pending p in items) sb.Append(Line(p)).Append('\n');
            string body = sb.ToString();
            return body + QUEUE_TRAILER + "\t" + generation.ToString(CultureInfo.InvariantCulture)
                + "\t" + items.Count.ToString(CultureInfo.InvariantCulture) + "\t" + QueueHash(body) + "\n";
        }

        /// <summary>
        /// Present and Readable are always set true here. CRLF is normalized and trailing empty
        /// lines are dropped, so the trailer must be the last non-empty line. The file is intact
        /// when the trailer has four fields, its numbers parse, its count equals the lines above
        /// it, and its hash matches those lines rebuilt with newlines.
        /// </summary>
        internal static QueueCopy ParseQueue(string text, bool allowLegacy)
        {
            QueueCopy copy = new QueueCopy { Present = true, Readable = true };
            List<string> lines = new List<string>((text ?? "").Replace("\r\n", "\n").Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            int n = lines.Count;
            bool trailed = n > 0 && lines[n - 1].StartsWith(QUEUE_TRAILER + "\t", StringComparison.Ordinal);
            bool intact = false;
            long generation = 0;
            if (trailed)
            {
                string[] t = lines[n - 1].Split('\t');
                n--;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < n; i++) sb.Append(lines[i]).Append('\n');
                long count;
                intact = t.Length == 4
                    && long.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out generation)
                    && long.TryParse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                    && count == n
                    && t[3] == QueueHash(sb.ToString());
            }
            // Lines are parsed whether or not the trailer checks out. A line that ParseLine
            // refuses is skipped here but was still counted by the trailer.
            for (int i = 0; i < n; i++)
            {
                Pending p = ParseLine(lines[i]);
                if (p != null) copy.Items.Add(p);
            }
            // A file without a trailer counts as whole only when legacy is allowed. A trailer that
            // fails any check makes the copy not whole with generation 0, though its items are
            // still returned.
            copy.Whole = intact || (allowLegacy && !trailed);
            copy.Generation = intact ? generation : 0;
            return copy;
        }

        /// 1 for the primary copy, 2 for the temporary one, 0 for neither.
        internal static int ChooseCopy(QueueCopy primary, QueueCopy temp)
        {
            // A whole copy wins first. With both whole, the higher generation wins and a tie goes
            // to primary, so primary 7 and temp 8 choose 2. Failing that, a readable copy with any
            // items is taken, primary first.
            bool primaryWhole = primary != null && primary.Present && primary.Readable && primary.Whole;
            bool tempWhole = temp != null && temp.Present && temp.Readable && temp.Whole;
            if (primaryWhole && tempWhole) return temp.Generation <= primary.Generation ? 1 : 2;
            if (primaryWhole) return 1;
            if (tempWhole) return 2;
            if (primary != null && primary.Present && primary.Readable && primary.Items.Count > 0) return 1;
            if (temp != null && temp.Present && temp.Readable && temp.Items.Count > 0) return 2;
            return 0;
        }

        // ---- reading whether combat is live ----

        internal static class CombatRead
        {
            /// <summary>
            /// UNKNOWN means a probe threw and the other probe did not report live.
            /// </summary>
            internal const int NOT_LIVE = 0, LIVE = 1, UNKNOWN = 2;

            /// <summary>
            /// Each probe runs in its own try, so a throwing probe does not hide the other. A live
            /// answer from a probe that returned wins; otherwise a throw gives UNKNOWN, and only
            /// two clean false answers give NOT_LIVE.
            /// </summary>
            internal static int Of(Func<bool> gameState, Func<bool> diagnostics)
            {
                bool gameOk = true, diagOk = true, game = false, diag = false;
                try { game = gameState(); } catch { gameOk = false; }
                try { diag = diagnostics(); } catch { diagOk = false; }
                if ((gameOk && game) || (diagOk && diag)) return LIVE;
                if (!(gameOk && diagOk)) return UNKNOWN;
                return NOT_LIVE;
            }

            /// <summary>
            /// UNKNOWN counts as live, so only a confirmed NOT_LIVE reads as not live.
            /// </summary>
            internal static bool Live(int state) { return state != NOT_LIVE; }
        }

        // ---- the recorders ----

        internal sealed class Ordinals
        {
            /// <summary>
            /// Up to KEEP distinct keys are remembered. The ring holds them in insertion order, so
            /// the oldest key is evicted first.
            /// </summary>
            internal const int KEEP = 1024;
            readonly Dictionary<string, int> _seen = new Dictionary<string, int>(KEEP);
            readonly string[] _ring = new string[KEEP];
            int _head;
            /// <summary>
            /// Returns how many times this (a, b, c) triple was seen before, capped at 255: the
            /// first call gives 0, the second 1, the 300th 255. Once KEEP keys are held, a new key
            /// evicts the key inserted KEEP new keys earlier, and an evicted key counts from 0
            /// again; repeat calls do not refresh a key's place.
            /// </summary>
            internal int Next(long a, long b, long c)
            {
                string k = a.ToString(CultureInfo.InvariantCulture) + ":" + b.ToString(CultureInfo.InvariantCulture) + ":" + c.ToString(CultureInfo.InvariantCulture);
                int n;
                if (_seen.TryGetValue(k, out n))
                {
                    _seen[k] = n + 1;
                    return n > 255 ? 255 : n;
                }
                if (_seen.Count >= KEEP) _seen.Remove(_ring[_head]);
                _seen[k] = 1;
                _ring[_head] = k;
                _head = (_head + 1) % KEEP;
                return 0;
            }
            /// <summary>
            /// Resets the counts, the ring and the head together, so eviction order starts fresh.
            /// </summary>
            internal void Clear() { _seen.Clear(); Array.Clear(_ring, 0, KEEP); _head = 0; }
        }

        /// A capped map. Rows admitted over the cap are refused and counted. Set refuses NEW keys
        /// only: a duplicate send must be able to overwrite, or retries over a full map would pin
        /// an older stamp forever.
        internal sealed class CappedMap<TKey, TValue>
        {
            /// <summary>
            /// Cap is at least 1; a cap of 0 or less becomes 1.
            /// </summary>
            readonly Dictionary<TKey, TValue> _d;
            internal readonly int Cap;
            internal int Refused;
            internal CappedMap(int cap) { Cap = cap < 1 ? 1 : cap; _d = new Dictionary<TKey, TValue>(Cap); }
            internal int Count { get { return _d.Count; } }
            internal bool TryGetValue(TKey key, out TValue value) { return _d.TryGetValue(key, out value); }
            internal bool ContainsKey(TKey key) { return _d.ContainsKey(key); }
            /// Asks whether a key would be admitted, counting a refusal like Set does.
            internal bool Admit(TKey key) { if (_d.Count < Cap || _d.ContainsKey(key)) return true; Refused++; return false; }
            /// <summary>
            /// With a cap of 2 holding a and b, Set(a) overwrites and returns true, while Set(c)
            /// returns false and raises Refused to 1.
            /// </summary>
            internal bool Set(TKey key, TValue value)
            {
                if (_d.Count >= Cap && !_d.ContainsKey(key)) { Refused++; return false; }
                _d[key] = value;
                return true;
            }
            internal bool Remove(TKey key) { return _d.Remove(key); }
            /// <summary>
            /// Refused is not reset here, so TakeRefused still reports refusals from before the
            /// clear.
            /// </summary>
            internal void Clear() { if (_d.Count > 0) _d.Clear(); }
            /// Read-and-reset, so each payload reports the refusals since its last delivery.
            internal int TakeRefused() { int r = Refused; Refused = 0; return r; }
            /// <summary>
            /// The struct enumerator lets foreach walk the entries directly. As with Dictionary,
            /// the map must not change during that walk.
            /// </summary>
            public Dictionary<TKey, TValue>.Enumerator GetEnumerator() { return _d.GetEnumerator(); }
        }

        /// Xorshift32.
        internal sealed class Rng
        {
            /// <summary>
            /// A zero seed is replaced because all three shift-xor steps map 0 to 0, which would
            /// make every output 0.
            /// </summary>
            uint _s;
            internal Rng(uint seed) { _s = seed == 0 ? 2463534242u : seed; }
            internal uint Next()
            {
                uint x = _s;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                _s = x;
                return x;
            }
        }

        /// A fixed-size uniform sample of a stream, with its exact count, minimum and maximum.
        internal sealed class Reservoir
        {
            /// <summary>
            /// N counts every value added, and Items holds at most Cap of them. Min and Max start
            /// at the opposite extremes, so the first value sets both.
            /// </summary>
            internal readonly int Cap;
            internal long N;
            readonly Rng _rng;
            internal readonly List<int> Items = new List<int>();
            internal int Min = I32_MAX;
            internal int Max = I32_MIN;
            internal Reservoir(int cap, uint seed) { Cap = cap; _rng = new Rng(seed); }
            /// <summary>
            /// The first Cap values fill Items. After that, value number N replaces a random slot
            /// with chance Cap/N, so each value seen has the same chance of being kept; with Cap
            /// 512 and N 1024, a new value has a 1 in 2 chance.
            /// </summary>
            internal void Add(int v)
            {
                N++;
                if (v < Min) Min = v;
                if (v > Max) Max = v;
                if (Items.Count < Cap) { Items.Add(v); return; }
                long j = (long)(_rng.Next() % (ulong)N);
                if (j < Cap) Items[(int)j] = v;
            }
            /// <summary>
            /// The percentile comes from the sample, not the full stream, while Min, Max and N stay
            /// exact.
            /// </summary>
            internal int Pct(int p) { return Percentile(Items, p); }
        }

        /// <summary>
        /// An empty reservoir reports all zeros rather than the Min and Max sentinels.
        /// </summary>
        internal sealed class AgeStats
        {
            internal readonly Reservoir R;
            internal AgeStats(uint seed) { R = new Reservoir(512, seed); }
            internal void Add(int ageMs) { R.Add(ageMs); }
            /// {p50, p90, max, n}
            internal long[] Four()
            {
                // p50, p90 and max are clamped with Ms, and n with Cnt.
                if (R.N == 0) return new long[4];
                return new long[] { Ms(R.Pct(50)), Ms(R.Pct(90)), Ms(R.Max), Cnt(R.N) };
            }
            /// {p50, max, n}
            internal long[] Three()
            {
                if (R.N == 0) return new long[3];
                return new long[] { Ms(R.Pct(50)), Ms(R.Max), Cnt(R.N) };
            }
        }

        /// <summary>
        /// Six parallel lists hold one row per sample at the same index. Add writes all six or
        /// none, so the indexes stay aligned; past CAP rows, new samples only raise Dropped.
        /// </summary>
        internal sealed class SampleLog
        {
            internal const int CAP = 65536;
            internal readonly List<int> Arr = new List<int>();
            internal readonly List<int> Age = new List<int>();
            internal readonly List<int> Ep = new List<int>();
            internal readonly List<bool> View = new List<bool>();
            internal readonly List<int> Stamp = new List<int>();
            internal readonly List<long> Sw = new List<long>();
            internal long Dropped;
            internal void Add(int arrivalEst, int ageMs, long epoch, bool view, int stamp, long swMs)
            {
                if (Arr.Count >= CAP) { Dropped++; return; }
                Arr.Add(arrivalEst); Age.Add(ageMs);
                // The epoch is clamped to 0..1000000 so it fits the int list.
                Ep.Add((int)Clamp(epoch, 0, 1000000)); View.Add(view); Stamp.Add(stamp); Sw.Add(swMs);
            }
            /// The bucket of row i, floor semantics so each source instant is used on exactly
            /// one side.
            int Index(int i, int t0) { return FloorDiv(WrapDiff(Arr[i], t0), BUCKET_MS); }
            /// One row per bucket: {bucket, first epoch, last epoch, n, min age, p50 age}.
            internal List<long[]> AgeBuckets(int t0)
            {
                // Buckets come out in ascending order, and rows outside -1..720 are skipped. The
                // first and last epoch come from the bucket's first and last row in log order, not
                // from its smallest and largest epoch.
                SortedDictionary<int, List<int>> ages = new SortedDictionary<int, List<int>>();
                Dictionary<int, int> firstEpoch = new Dictionary<int, int>();
                Dictionary<int, int> lastEpoch = new Dictionary<int, int>();
                for (int i = 0; i < Arr.Count; i++)
                {
                    int k = Index(i, t0);
                    if (k < BUCKET_MIN || k > BUCKET_MAX) continue;
                    List<int> v;
                    if (!ages.TryGetValue(k, out v)) { v = new List<int>(); ages[k] = v; firstEpoch[k] = Ep[i]; }
                    v.Add(Age[i]);
                    lastEpoch[k] = Ep[i];
                }
                List<long[]> o = new List<long[]>();
                foreach (KeyValuePair<int, List<int>> kv in ages)
                {
                    List<int> a = kv.Value;
                    int mn = I32_MAX;
                    foreach (int x in a) if (x < mn) mn = x;
                    // Bucket 2 with ages 40, 55 and 70 in epochs 3, 4 and 4 gives {2, 3, 4, 3, 40,
                    // 55}.
                    o.Add(new long[] { kv.Key, firstEpoch[kv.Key], lastEpoch[kv.Key], Cnt(a.Count), Ms(mn), Ms(Percentile(a, 50)) });
                }
                return o;
            }
            /// Drift points: one per bucket, x the sample's own send time relative to the first,
            /// y the other client's stamp relative to its first minus x; the largest y per bucket wins.
            internal long[] DriftTriple(int t0)
            {
                // Only rows with View set and an in-range bucket count. The first such row sets
                // the origin for both Stamp and Sw, and y is the Stamp advance minus the Sw
                // advance, so a steady offset gives a flat y.
                SortedDictionary<int, long> m = new SortedDictionary<int, long>();
                Dictionary<int, long> t = new Dictionary<int, long>();
                bool seen = false;
                int first = 0; long fs = 0;
                for (int i = 0; i < Arr.Count; i++)
                {
                    if (!View[i]) continue;
                    int k = Index(i, t0);
                    if (k < BUCKET_MIN || k > BUCKET_MAX) continue;
                    if (!seen) { seen = true; first = Stamp[i]; fs = Sw[i]; }
                    long x = Sw[i] - fs;
                    long y = WrapDiff(Stamp[i], first) - x;
                    long cur;
                    // Keeps the largest y per bucket together with that row's x: rows (x 100, y 5)
                    // and (x 900, y 12) in one bucket leave x 900, y 12.
                    if (!m.TryGetValue(k, out cur) || y > cur) { m[k] = y; t[k] = x; }
                }
                List<long> xs = new List<long>(), ys = new List<long>();
                foreach (KeyValuePair<int, long> kv in m) { xs.Add(t[kv.Key]); ys.Add(kv.Value); }
                return Drift(xs, ys);
            }

            /// Empties the log to exactly its constructed state.
            internal void Clear()
            {
                Arr.Clear(); Age.Clear(); Ep.Clear(); View.Clear(); Stamp.Clear(); Sw.Clear();
                Dropped = 0;
            }
        }

        /// <summary>
        /// FirstSw and LastSw stay -1 until the first Add.
        /// </summary>
        internal sealed class Cadence
        {
            internal const int GAP_CAP = 32768;
            internal readonly List<int> Gaps = new List<int>();
            internal readonly List<long> GapSw = new List<long>();
            internal long FirstSw = -1, LastSw = -1;
            internal long Batches;
            bool _has;
            int _prev;
            /// <summary>
            /// Every call counts as a batch, but a gap is recorded only when the stamp moves
            /// forward; a repeated or older stamp leaves the previous stamp unchanged. Stamps 100,
            /// 100, 130, 120 and 170 record gaps 30 and 40. Past GAP_CAP, gaps stop being stored
            /// but batches are still counted.
            /// </summary>
            internal void Add(int stamp, long swMs)
            {
                Batches++;
                if (FirstSw < 0) FirstSw = swMs;
                LastSw = swMs;
                if (!_has) { _has = true; _prev = stamp; return; }
                int d = WrapDiff(stamp, _prev);
                if (d <= 0) return;
                _prev = stamp;
                if (Gaps.Count < GAP_CAP) { Gaps.Add(d); GapSw.Add(swMs); }
            }
            /// {p10 gap, p50 gap, p50 gap of the first half, p50 gap of the second half, batches per 100 s}
            internal long[] Five()
            {
                // Gaps are split at the midpoint of the Sw span by the Sw of the batch that closed
                // them, and a gap at the midpoint goes to the first half. The rate is batches
                // times 100000 over the span in ms, so 50 batches over 20000 ms give 250. A zero
                // span gives rate 0, and an empty gap list gives 0 percentiles.
                long dur = LastSw - FirstSw;
                long bnd = FirstSw + dur / 2;
                List<int> ga = new List<int>(), gb = new List<int>();
                for (int i = 0; i < Gaps.Count; i++)
                {
                    if (GapSw[i] <= bnd) ga.Add(Gaps[i]); else gb.Add(Gaps[i]);
                }
                long o = dur > 0 ? Batches * 100000L / dur : 0;
                return new long[] {
                    Clamp(Percentile(Gaps, 10), 0, MS_BOUND),
                    Clamp(Percentile(Gaps, 50), 0, MS_BOUND),
                    Clamp(Percentile(ga, 50), 0, MS_BOUND),
                    Clamp(Percentile(gb, 50), 0, MS_BOUND),
                    Clamp(o, 0, MS_BOUND) };
            }
        }

        /// Append-only, refuses once full and counts what it refused in the record.
        internal sealed class EventList
        {
            /// <summary>
            /// The first LIST_CAP entries are kept in order; later ones only raise Omitted.
            /// </summary>
            internal readonly List<long[]> Items = new List<long[]>();
            internal long Omitted;
            internal void Add(long[] e)
            {
                if (Items.Count < LIST_CAP) Items.Add(e);
                else Omitted++;
            }
        }

        /// Hits held until a block whose stamp lies within [LO, HI] of theirs arrives.
        internal sealed class HitWindow
        {
            /// <summary>
            /// A hit matches a block when the hit stamp minus the block stamp, with wrap-around,
            /// lies in -100..900, so a block at 1000 covers hits stamped 900 to 1900.
            /// </summary>
            internal const int LO = -100;
            internal const int HI = 900;
            internal const int PENDING_CAP = 64;
            internal const int RECENT_CAP = 8;
            internal readonly List<long[]> Pending = new List<long[]>();
            internal readonly List<int> RecentBlocks = new List<int>();

            /// True when a recent block already covers the hit; otherwise it waits.
            internal bool Offer(long[] hit, int stamp)
            {
                // Only the last RECENT_CAP block stamps are checked. An unmatched hit joins
                // Pending, and once Pending exceeds PENDING_CAP the oldest waiting hit is dropped.
                for (int i = 0; i < RecentBlocks.Count && i < RECENT_CAP; i++)
                {
                    int d = WrapDiff(stamp, RecentBlocks[i]);
                    if (d >= LO && d <= HI) return true;
                }
                Pending.Add(hit);
                if (Pending.Count > PENDING_CAP) Pending.RemoveAt(0);
                return false;
            }

            /// Records the block and returns the waiting hits it covers.
            internal List<long[]> Block(int tb, int stampIndex)
            {
                // stampIndex is where the hit array keeps its stamp, which is 1 for entries built
                // by HitRecvEntry and HitSentEntry. Unmatched hits are compacted to the front in
                // their original order and the tail is cut, so Pending keeps only the hits still
                // waiting.
                RecentBlocks.Add(tb);
                if (RecentBlocks.Count > RECENT_CAP) RecentBlocks.RemoveAt(0);
                List<long[]> matched = new List<long[]>();
                int n = Pending.Count < PENDING_CAP ? Pending.Count : PENDING_CAP;
                int keep = 0;
                for (int i = 0; i < n; i++)
                {
                    long[] hit = Pending[i];
                    // The stamp was stored from an int, so the cast recovers it unchanged.
                    int d = WrapDiff((int)hit[stampIndex], tb);
                    if (d >= LO && d <= HI) matched.Add(hit);
                    else Pending[keep++] = hit;
                }
                if (keep < n) Pending.RemoveRange(keep, n - keep);
                return matched;
            }

            internal void Clear() { Pending.Clear(); RecentBlocks.Clear(); }
        }

        /// The 0 when no reset has been seen, else value+1 encoding keeps default(LastReset) "none".
        internal struct LastReset
        {
            /// <summary>
            /// Reset states: NONE when there was no reset, KEYED when the last block's tb, kind and
            /// ord are known, UNKEYED when only the time since the reset is known.
            /// </summary>
            internal const int NONE = 0, KEYED = 1, UNKEYED = 2;
            readonly long _sinceP1;   // 0 when no reset has been seen, else since+1
            internal long Since { get { return _sinceP1 - 1; } }
            internal readonly int Tb, Ord, Reset;
            readonly int _kindP1;     // 0 when no detail exists, else kind+1
            internal int Kind { get { return _kindP1 - 1; } }
            LastReset(long since, int tb, int kind, int ord, int reset)
            {
                // Stores since+1 and kind+1, so that Since -1 and Kind -1 live in fields whose
                // zero default means none.
                _sinceP1 = since + 1; Tb = tb; _kindP1 = kind + 1; Ord = ord; Reset = reset;
            }
            internal static LastReset Of(bool everReset, float sinceBlockS,
                bool hasLast, int lastTb, int lastKind, int lastOrd)
            {
                // A since of -1 from SinceMs means no reset and gives the NONE value, which equals
                // default(LastReset) in every field. Otherwise, when detail is known, kind is
                // clamped to 0..9 and ord to 0..255.
                long since = SinceMs(everReset, sinceBlockS);
                if (since < 0) return new LastReset(-1, 0, -1, 0, NONE);
                if (hasLast) return new LastReset(since, lastTb, (int)Clamp(lastKind, 0, 9), (int)Clamp(lastOrd, 0, 255), KEYED);
                return new LastReset(since, 0, -1, 0, UNKEYED);
            }
        }

        /// <summary>
        /// Mutable holder filled by callers. ToObj is the one place where its values are clamped
        /// and arranged in the record's key order.
        /// </summary>
        internal sealed class Record
        {
            internal int T0, Master, Ranked, RoundsSelf, RoundsOther;
            internal string End;
            internal long ForeignAsm, ForeignOwners;
            internal long RttAvg, RttMax;
            internal long OffsetUpdates, OffsetStepMax;
            internal long[] ClkPpm;
            internal long MonoSend;
            internal long[] OtherPub;
            internal long FireFloor;
            internal long BlkFaults, UnpairBlocks, UnpairHits;
            /// "m" when the window came from the master client's own mark, "o" otherwise.
            internal string T0Src = "o";
            /// <summary>
            /// Version, variant and commit are written as given; ToObj does not check them.
            /// </summary>
            internal string[] Build = { "", "", "" };   // version, variant, commit
            internal string DllSha = "", DllState = "no_location";
            internal string GameDllSha = "", GameDllState = "no_location";
            internal string Compat = "not_run";
            /// <summary>
            /// Each age array holds times followed by a count as its last element, in the Four or
            /// Three layout of AgeStats.
            /// </summary>
            internal long[] AgeView = new long[4];
            internal long[] AgeRpc = new long[4];
            internal long[] AgeHit = new long[3];
            internal long[] AgeBlk = new long[3];
            internal List<long[]> AgeB = new List<long[]>();
            internal long[] DriftV = new long[3];
            internal long[] Cad = new long[5];
            internal long[] Obs = new long[10];
            internal string OtherBuildV = "";
            internal List<string> OtherCapsV = new List<string>();
            internal long[] Shots = new long[3];
            internal long[] Imp = new long[3];
            internal long[] Dec = new long[2];
            internal long[] Push = new long[7];
            internal List<long[]> BlkSent = new List<long[]>();
            internal List<long[]> HitRecv = new List<long[]>();
            internal List<long[]> BlkRecv = new List<long[]>();
            internal List<long[]> HitSent = new List<long[]>();
            /// <summary>
            /// Omit counts in LIST_ORDER index order.
            /// </summary>
            internal long[] Omit = new long[5];

            /// The capped list at LIST_ORDER index i.
            internal List<long[]> List(int i)
            {
                // Index 4, and any other index outside 0..3, returns AgeB, which matches age_b at
                // the end of LIST_ORDER.
                switch (i)
                {
                    case 0: return BlkSent;
                    case 1: return HitRecv;
                    case 2: return BlkRecv;
                    case 3: return HitSent;
                    default: return AgeB;
                }
            }

            /// <summary>
            /// Returns a clamped copy, so serialization never changes the Record's own arrays.
            /// </summary>
            static long[] C(long[] a, long lo, long hi)
            {
                long[] o = new long[a.Length];
                for (int i = 0; i < a.Length; i++) o[i] = Clamp(a[i], lo, hi);
                return o;
            }

            /// Times in ms, the last element a count.
            static long[] AgeC(long[] a)
            {
                // Ms clamps each time and Cnt clamps the final count: {700000, 20, -5} gives
                // {600000, 20, 0}.
                long[] o = new long[a.Length];
                for (int i = 0; i < a.Length; i++) o[i] = i == a.Length - 1 ? Cnt(a[i]) : Ms(a[i]);
                return o;
            }

            /// <summary>
            /// Writes [sha, ok] only when the state is ok and the hash has 64 chars. Otherwise it
            /// writes an empty hash with read_failed, or with no_location for every other state,
            /// including ok with a bad hash.
            /// </summary>
            static object Dll(string sha, string state)
            {
                bool ok = state == "ok" && sha != null && sha.Length == 64;
                return new List<object> { ok ? sha : "", ok ? "ok" : (state == "read_failed" ? "read_failed" : "no_location") };
            }

            /// <summary>
            /// Every list and array is copied or rebuilt, so later changes to the Record do not
            /// reach the returned object, and Budget can trim without touching the Record. Unknown
            /// strings fall back: t0_src to o, compat to not_run, and an invalid end is left out.
            /// </summary>
            internal JObj ToObj()
            {
                JObj o = new JObj();
                o.Add("schema", (long)SCHEMA);
                o.Add("t0", (long)T0);
                o.Add("t0_src", T0Src == "m" ? "m" : "o");
                o.Add("master", (long)(Master != 0 ? 1 : 0));
                o.Add("ranked", (long)(Ranked != 0 ? 1 : 0));
                // Rounds are clamped to single digits and are followed directly by end, which is
                // the adjacency IsCutRecord checks for.
                o.Add("rounds", new long[] { Clamp(RoundsSelf, 0, 9), Clamp(RoundsOther, 0, 9) });
                if (IsEndKind(End)) o.Add("end", End);
                o.Add("build", new List<object> { Build[0], Build[1], Build[2] });
                o.Add("dll", Dll(DllSha, DllState));
                o.Add("game_dll", Dll(GameDllSha, GameDllState));
                o.Add("compat", Compat == "pass" ? "pass" : "not_run");
                o.Add("foreign", new long[] { Clamp(ForeignAsm, 0, 9999), Clamp(ForeignOwners, 0, 9999) });
                o.Add("rtt", new long[] { Clamp(RttAvg, 0, 60000), Clamp(RttMax, 0, 60000) });
                o.Add("offset", new long[] { Clamp(OffsetUpdates, 0, 1000000), Clamp(OffsetStepMax, 0, 1000000) });
                // A missing clock array is written as JSON null.
                o.Add("clk_ppm", ClkPpm == null ? null : C(ClkPpm, -1000000, 1000000));
                // A negative mono_send becomes 0, and there is no upper clamp.
                o.Add("mono_send", MonoSend < 0 ? 0L : MonoSend);
                o.Add("age", new JObj()
                    .Add("view", AgeC(AgeView))
                    .Add("rpc", AgeC(AgeRpc))
                    .Add("hit", AgeC(AgeHit))
                    .Add("blk", AgeC(AgeBlk)));
                o.Add("age_b", new List<long[]>(AgeB));
                o.Add("drift", new long[] { Clamp(DriftV[0], -100000000, 100000000), Cnt(DriftV[1]), Cnt(DriftV[2]) });
                o.Add("cad", C(Cad, 0, MS_BOUND));
                o.Add("obs", C(Obs, 0, BIG));
                // Passes through OtherBuild, so a malformed value is written as empty.
                o.Add("other_build", OtherBuild(OtherBuildV));
                o.Add("other_caps", new List<object>(OtherCapsV.ConvertAll<object>(s => s)));
                o.Add("other_pub", OtherPub == null ? null : C(OtherPub, 0, BIG));
                o.Add("shots", C(Shots, 0, BIG));
                o.Add("fire_floor", Cnt(FireFloor));
                o.Add("imp", C(Imp, 0, BIG));
                o.Add("dec", C(Dec, 0, BIG));
                o.Add("push", C(Push, 0, BIG));
                o.Add("blk_sent", new List<long[]>(BlkSent));
                o.Add("hit_recv", new List<long[]>(HitRecv));
                o.Add("blk_recv", new List<long[]>(BlkRecv));
                o.Add("hit_sent", new List<long[]>(HitSent));
                o.Add("blk_faults", Cnt(BlkFaults));
                o.Add("unpair", new long[] { Cnt(UnpairBlocks), Cnt(UnpairHits) });
                JObj omit = new JObj();
                for (int i = 0; i < LIST_ORDER.Length; i++) omit.Add(LIST_ORDER[i], Cnt(Omit[i]));
                o.Add("omit", omit);
                return o;
            }
        }

        /// <summary>
        /// Route selects how IsCutRecord and ParseLine treat the item. FirstUnix drives expiry,
        /// Attempts the backoff and attempt limit, and SessionRetries the 401 limit.
        /// </summary>
        internal sealed class Pending
        {
            internal string Route, Body;
            internal long FirstUnix;
            internal int Attempts, SessionRetries;
            internal long NotBeforeUnix;
            internal bool HoldUntilNextLaunch;
            /// <summary>
            /// Copies every field, which lets AfterTransmission leave the original unchanged.
            /// </summary>
            internal Pending Clone() { return new Pending { Route = Route, Body = Body, FirstUnix = FirstUnix, Attempts = Attempts, SessionRetries = SessionRetries, NotBeforeUnix = NotBeforeUnix, HoldUntilNextLaunch = HoldUntilNextLaunch }; }
        }

        /// One on-disk copy of the queue as read back.
        internal sealed class QueueCopy
        {
            /// <summary>
            /// Present and Readable describe the file read, and Whole says whether its trailer
            /// checked out or it was accepted as legacy; ChooseCopy uses all three.
            /// </summary>
            internal bool Present, Readable, Whole;
            internal long Generation;
            internal readonly List<Pending> Items = new List<Pending>();
        }

        /// <summary>
        /// Decide returns one of these, and only Retry and RefreshAndRetry come with a non-zero
        /// delayS.
        /// </summary>
        internal enum Act { Drop, Retry, RetryNextLaunch, RefreshAndRetry }
    }
}
