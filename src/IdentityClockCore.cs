/*
 * Collects one game's evidence from several ledgers: timing gauges per surface, the process boot
 * and key-check ledger, an assembly and patch census, the opponent's RPC counts, a per-point clock
 * book for each side, and a windowed file survey gated by a combat reading. Every outside string
 * goes through Privacy.Text before it is stored in a row. Record gathers these into one JObj and
 * seeds its omit counts, Budget trims the listed arrays until the serialized text fits
 * RECORD_MAX_BYTES, Canonical builds the preimage that gets signed, and Envelope wraps the record
 * and signature after shape checks. FlushCaptures drains waiting captures once, at quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CompetitiveRounds
{
    /// The pure side of the identity-clock record: the per-surface costs, the process ledger, the
    /// degree-check runs and their census, the point clock book, the small-file survey behind its
    /// combat witness, and the budgeted, signed envelope. No Unity here.
    internal static class IdentityClockCore
    {
        internal const int SCHEMA = 1;
        internal const int CONTRACT = 2;
        /// <summary>
        /// Upper bound on the record text in characters; Budget uses it as its default limit and
        /// Envelope rejects anything longer.
        /// </summary>
        internal const int RECORD_MAX_BYTES = 16384;
        internal const string CANON_PREFIX = "identity-clock:v1:";
        /// <summary>
        /// Caps on stored runs, points, distinct RPC names, kept key lists and scrubbed name
        /// length.
        /// </summary>
        internal const int RUNS_CAP = 64, POINTS_CAP = 64, RPC_CAP = 48, KEYS_CAP = 16, NAME_MAX = 64;
        /// <summary>
        /// Ceiling for every count and duration the record carries; Cnt and several Clamp calls pin
        /// values to it.
        /// </summary>
        internal const long BIG = 10000000L;
        /// The lists the budgeter may shorten, first-named losing first on a tie.
        internal static readonly string[] TRIM_ORDER = { "pto", "pts", "asm", "rpc", "hp", "files", "runs" };

        /// <summary>
        /// Delegates to the shared clamp so both cores bound values the same way.
        /// </summary>
        internal static long Clamp(long v, long lo, long hi) { return SeatEvidenceCore.Clamp(v, lo, hi); }
        /// <summary>
        /// Counts leave as 0..BIG: -5 becomes 0, and anything above ten million becomes BIG.
        /// </summary>
        private static long Cnt(long v) { return Clamp(v, 0, BIG); }
        /// <summary>
        /// Builds a mixed-type list, used here as a JSON array row.
        /// </summary>
        internal static List<object> L(params object[] items) { return new List<object>(items); }

        // ---- privacy: no user, machine or profile name and no raw path leaves ----
        internal sealed class Privacy
        {
            /// <summary>
            /// Trimmed, distinct names; matching against text is case-insensitive, but duplicates
            /// are dropped case-sensitively.
            /// </summary>
            private readonly List<string> _names = new List<string>();
            /// <summary>
            /// A null list leaves no names, so Text only strips directories and unprintable
            /// characters.
            /// </summary>
            internal Privacy(IEnumerable<string> names)
            {
                // One-letter names would blank out ordinary text, so only longer ones are kept.
                if (names != null)
                    foreach (string n in names)
                        if (n != null && n.Trim().Length >= 2 && !_names.Contains(n.Trim())) _names.Add(n.Trim());
            }

            /// Printable ASCII without quote or backslash, capped, with every known name replaced by
            /// "~" and any directory part dropped, so a path never leaves whole.
            internal string Text(string s, int max)
            {
                // Null and empty both come back as an empty string.
                if (string.IsNullOrEmpty(s)) return "";
                // Both separators count, so "dir/sub\file.txt" keeps only "file.txt"; the name
                // scrub then sees only that last segment.
                int cut = Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
                if (cut >= 0) s = s.Substring(cut + 1);
                // Every occurrence is replaced, and the scan starts over each time; since names
                // have at least two characters and "~" has one, each pass shortens the string, so
                // the loop ends.
                foreach (string n in _names)
                {
                    int i;
                    while ((i = s.IndexOf(n, StringComparison.OrdinalIgnoreCase)) >= 0)
                        s = s.Substring(0, i) + "~" + s.Substring(i + n.Length);
                }
                // The cap is applied after scrubbing, so a replaced name frees room for later
                // characters.
                StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
                // Characters outside 0x20..0x7e, the quote and the backslash all become '?', so
                // the result needs no JSON escaping.
                for (int i = 0; i < s.Length && sb.Length < max; i++)
                {
                    char c = s[i];
                    sb.Append(c < 0x20 || c > 0x7e || c == '"' || c == '\\' ? '?' : c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Scrubs each key first, so two raw keys that scrub to the same text merge into one
            /// before SortCap; null keys give an empty list.
            /// </summary>
            internal List<object> Keys(IEnumerable<string> keys, int cap)
            {
                List<string> l = new List<string>();
                if (keys != null) foreach (string k in keys) l.Add(Text(k, NAME_MAX));
                return SortCap(l, cap);
            }
        }

        /// Distinct, sorted before the cap, so the kept keys never depend on the order they came in.
        private static List<object> SortCap(List<string> keys, int cap)
        {
            // Duplicates go first, then an ordinal sort, then the cap: with cap 2,
            // {"b","a","b","c"} gives {"a","b"}.
            List<string> l = new List<string>();
            foreach (string k in keys) if (!l.Contains(k)) l.Add(k);
            l.Sort(StringComparer.Ordinal);
            List<object> o = new List<object>();
            for (int i = 0; i < l.Count && i < cap; i++) o.Add(l[i]);
            return o;
        }

        // ---- one gauge per surface ----
        internal sealed class Cost
        {
            /// <summary>
            /// Id is the surface this gauge belongs to.
            /// </summary>
            internal readonly int Id;
            /// <summary>
            /// Running sample count, sum, maximum and fault count, all in microseconds except the
            /// counts.
            /// </summary>
            internal long N, SumUs, MaxUs, Faults;
            /// <summary>
            /// -1 means no sample yet; the first Add always sets it.
            /// </summary>
            internal long FloorUs = -1;
            internal Cost(int id) { Id = id; }
            internal void Add(long us)
            {
                // A negative sample counts as zero, so the sum never drops.
                if (us < 0) us = 0;
                N++; SumUs += us;
                if (us > MaxUs) MaxUs = us;
                // The floor is the smallest sample seen.
                if (FloorUs < 0 || us < FloorUs) FloorUs = us;
            }
            internal void Fault() { Faults++; }
            /// {id, n, total above the floor, floor, max, faults}: the floor is what the gauge costs
            /// when nothing happens, so the total above it is the surface's own work.
            internal long[] Row()
            {
                // With samples 5, 7, 5 and 13 µs, N=4, SumUs=30 and floor 5, so the reported total
                // above the floor is 30 - 4·5 = 10.
                long floor = FloorUs < 0 ? 0 : FloorUs;
                return new long[] { Id, Cnt(N), Cnt(SumUs - N * floor), Cnt(floor), Cnt(MaxUs), Cnt(Faults) };
            }
        }

        // ---- the installed plugin keys ----
        internal sealed class KeySource
        {
            /// <summary>
            /// Reader supplied by the caller; a throw or a null result both count as keys not
            /// found.
            /// </summary>
            private readonly Func<IList<string>> _read;
            /// Keys a post-boot fixture adds, read as if the loader had them.
            internal readonly List<string> PostBoot = new List<string>();
            internal KeySource(Func<IList<string>> read) { _read = read; }
            /// <summary>
            /// found reflects only the reader; PostBoot keys are appended even when the read
            /// failed, and Outcome still reports unknown in that case.
            /// </summary>
            internal IList<string> Read(out bool found)
            {
                IList<string> l = null;
                try { l = _read(); } catch { }
                found = l != null;
                List<string> o = new List<string>();
                if (l != null) o.AddRange(l);
                // Post-boot keys are added only when the reader did not already list them.
                foreach (string k in PostBoot) if (!o.Contains(k)) o.Add(k);
                return o;
            }
        }

        /// 0 pass, 1 finding (a key other than the mod's own), 2 unknown (the keys were not read).
        internal static int Outcome(IList<string> keys, string own, bool found, List<string> hits)
        {
            // Unknown wins over findings: unread keys give 2 even when PostBoot keys exist.
            if (!found || keys == null) return 2;
            // hits accumulates across calls without duplicates. For keys {own, A, A}, hits gains A
            // once and the result is 1; null keys are skipped.
            foreach (string k in keys)
                if (k != null && k != own && !hits.Contains(k)) hits.Add(k);
            return hits.Count > 0 ? 1 : 0;
        }

        // ---- the process lifecycle ----
        internal sealed class ProcLedger
        {
            /// <summary>
            /// Hex of the seed given to NewProcId; it also heads the connection clock header.
            /// </summary>
            internal readonly string ProcId;
            /// <summary>
            /// -1 until Boot records the scan.
            /// </summary>
            internal long BootMs = -1;
            /// <summary>
            /// -1 until the first Boot; the guard at the top of Boot relies on this sentinel.
            /// </summary>
            internal int BootOutcome = -1;
            internal List<object> BootKeys = new List<object>();
            /// <summary>
            /// Runs tallied by outcome: index 0 pass, 1 finding, 2 unknown.
            /// </summary>
            internal readonly long[] RunsBy = new long[3];
            /// <summary>
            /// Time and moment of the first run with a finding, -1 until one occurs.
            /// </summary>
            internal long FirstFindingMs = -1;
            internal int FirstFindingMoment = -1;
            /// <summary>
            /// Scrubbed names of every foreign key found in this process; it is capped only when
            /// written out.
            /// </summary>
            private readonly List<string> _found = new List<string>();
            internal ProcLedger(string procId) { ProcId = procId; }

            internal static string NewProcId(byte[] seed) { return SeatEvidenceCore.Hex(seed); }

            /// The launch-log scan's outcome; only the first one of the process is kept.
            internal void Boot(long procMs, int outcome, IList<string> guids, Privacy priv)
            {
                // Only the first scan per process is kept, so later calls do nothing.
                if (BootOutcome >= 0) return;
                // The outcome is clamped into 0..2, so the stored value is never below zero and
                // the guard holds from here on.
                BootMs = procMs; BootOutcome = (int)Clamp(outcome, 0, 2);
                BootKeys = priv.Keys(guids, KEYS_CAP);
            }

            internal void Count(Run r, List<string> hits, Privacy priv)
            {
                // The outcome is clamped so a stray value lands in the pass or unknown bucket
                // rather than off the array.
                RunsBy[Clamp(r.Outcome, 0, 2)]++;
                if (r.Outcome != 1) return;
                // Only the first finding's time and moment are kept.
                if (FirstFindingMs < 0) { FirstFindingMs = r.TMs; FirstFindingMoment = r.Moment; }
                // Hits are scrubbed before deduplication, so raw names that scrub alike count
                // once.
                foreach (string h in hits) { string t = priv.Text(h, NAME_MAX); if (!_found.Contains(t)) _found.Add(t); }
            }

            internal SeatEvidenceCore.JObj ToObj()
            {
                // Times are clamped from -1 upward, so the unset sentinel survives into the
                // record.
                return new SeatEvidenceCore.JObj().Add("id", ProcId).Add("boot_ms", Clamp(BootMs, -1, BIG * 100))
                    .Add("boot", (long)BootOutcome).Add("boot_keys", BootKeys)
                    .Add("runs", new long[] { Cnt(RunsBy[0]), Cnt(RunsBy[1]), Cnt(RunsBy[2]) })
                    .Add("find_ms", Clamp(FirstFindingMs, -1, BIG * 100)).Add("find_at", (long)FirstFindingMoment)
                    .Add("keys", SortCap(_found, KEYS_CAP));
            }
        }

        // ---- the degree-check runs of one game ----
        internal sealed class Run
        {
            /// <summary>
            /// A run starts as outcome 2, unknown, with Ordinal -1 until set.
            /// </summary>
            internal int Moment, Ordinal = -1, Outcome = 2, NAsm;
            internal long TMs, NForeign;
            /// <summary>
            /// Row layout: {moment, time in ms, ordinal, outcome, assembly count, foreign patch
            /// count}.
            /// </summary>
            internal long[] Row() { return new long[] { Moment, Clamp(TMs, 0, BIG * 100), Ordinal, Outcome, Cnt(NAsm), Cnt(NForeign) }; }
        }

        internal sealed class GameRuns
        {
            internal int Picks;
            internal readonly List<Run> Items = new List<Run>();
            internal long Omitted;
            /// <summary>
            /// Runs past RUNS_CAP are only counted; Record copies Omitted into the "runs" omit
            /// count.
            /// </summary>
            internal void Add(Run r) { if (Items.Count < RUNS_CAP) Items.Add(r); else Omitted++; }
        }

        // ---- the assembly census ----
        internal sealed class AsmIn
        {
            internal string Name, Version;
            internal bool Dynamic;
            /// <summary>
            /// One of the O_ folder classes below, as given by Origin.
            /// </summary>
            internal int Origin;
        }

        /// <summary>
        /// Folder classes for a loaded assembly; only this number leaves, never the path.
        /// </summary>
        internal const int O_MANAGED = 0, O_LOADER = 1, O_PLUGINS = 2, O_PATCHERS = 3, O_ELSEWHERE = 4,
            O_NO_LOCATION = 5, O_UNREADABLE = 6;

        /// Where an assembly was loaded from, as a folder class; the path itself never leaves.
        internal static int Origin(bool dynamic, bool locationThrew, string path, string managed,
            string loader, string plugins, string patchers)
        {
            // Checks run in order and the first match wins, so a path inside both the plugins and
            // the loader folder counts as plugins.
            if (locationThrew) return O_UNREADABLE;
            if (dynamic || string.IsNullOrEmpty(path)) return O_NO_LOCATION;
            if (Under(path, patchers)) return O_PATCHERS;
            if (Under(path, plugins)) return O_PLUGINS;
            if (Under(path, loader)) return O_LOADER;
            if (Under(path, managed)) return O_MANAGED;
            return O_ELSEWHERE;
        }

        /// <summary>
        /// Backslashes become slashes and trailing slashes are trimmed, so "a\b\" and "a/b" compare
        /// equal.
        /// </summary>
        private static string Norm(string p) { return p.Replace('\\', '/').TrimEnd('/'); }
        private static bool Under(string path, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // The appended "/" means "gameX/a.dll" is not under "game", and the folder itself is
            // not under itself; the comparison ignores case.
            return Norm(path).StartsWith(Norm(dir) + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// Rows for every assembly outside the game and loader folders and every one new since the
        /// baseline: {name, version, origin, dynamic, new}. Counts {all, foreign, dynamic, new}.
        internal static void Census(List<AsmIn> asms, HashSet<string> baseline, Privacy priv,
            out List<object> rows, out List<object> counts, out HashSet<string> names)
        {
            // Every name/version key goes into names, reported or not, so the caller gets the full
            // loaded set.
            names = new HashSet<string>(StringComparer.Ordinal);
            List<List<object>> sorted = new List<List<object>>();
            long foreign = 0, dyn = 0, fresh = 0;
            foreach (AsmIn a in asms)
            {
                // The key is "name/version", with a null part read as empty.
                string key = (a.Name ?? "") + "/" + (a.Version ?? "");
                names.Add(key);
                // Foreign means anything outside the managed and loader folders, including
                // elsewhere, no location and unreadable.
                bool isForeign = a.Origin != O_MANAGED && a.Origin != O_LOADER;
                // Without a baseline nothing counts as new.
                bool isNew = baseline != null && !baseline.Contains(key);
                if (isForeign) foreign++;
                if (a.Dynamic) dyn++;
                if (isNew) fresh++;
                // Only foreign or new assemblies get a row; the others appear only in the counts.
                if (isForeign || isNew)
                    sorted.Add(L(priv.Text(a.Name, NAME_MAX), priv.Text(a.Version, 24), (long)a.Origin,
                        a.Dynamic ? 1L : 0L, isNew ? 1L : 0L));
            }
            // Rows sort by scrubbed name, then version, so the load order never shows in the
            // record.
            sorted.Sort((x, y) =>
            {
                int c = string.CompareOrdinal((string)x[0], (string)y[0]);
                return c != 0 ? c : string.CompareOrdinal((string)x[1], (string)y[1]);
            });
            rows = new List<object>(sorted.ConvertAll<object>(r => r));
            // Counts: {all, foreign, dynamic, new}.
            counts = L(Cnt(asms.Count), Cnt(foreign), Cnt(dyn), Cnt(fresh));
        }

        // ---- the Harmony census ----
        internal sealed class PatchedIn
        {
            /// <summary>
            /// -1 means no id: the method still counts in the totals but gets no row.
            /// </summary>
            internal int MethodId = -1;
            /// {kind (0 prefix, 1 postfix, 2 transpiler, 3 finalizer), owner}
            internal readonly List<KeyValuePair<int, string>> Patches = new List<KeyValuePair<int, string>>();
        }

        /// Rows for every dependency method another owner patches: {method id, kind mask, patches};
        /// the whole as {patched methods, methods patched by others, other owners}; nForeign counts
        /// the patches other owners hold.
        internal static void Patches(List<PatchedIn> methods, string own, Privacy priv,
            out List<object> rows, out List<object> all, out long nForeign)
        {
            nForeign = 0;
            long foreignMethods = 0;
            List<string> owners = new List<string>();
            List<long[]> hp = new List<long[]>();
            foreach (PatchedIn m in methods)
            {
                long mask = 0, n = 0;
                foreach (KeyValuePair<int, string> p in m.Patches)
                {
                    // The mod's own patches are ignored entirely, so they add neither bits, nor
                    // counts, nor owners.
                    if (p.Value == own) continue;
                    // Each foreign kind sets one bit, clamped into 0..3; a prefix plus a
                    // transpiler gives 1|4 = 5.
                    mask |= 1L << (int)Clamp(p.Key, 0, 3);
                    n++;
                    // A null owner is collected as the empty string.
                    if (!owners.Contains(p.Value ?? "")) owners.Add(p.Value ?? "");
                }
                // Methods patched only by the mod itself are skipped and do not count as foreign
                // methods.
                if (n == 0) continue;
                foreignMethods++;
                nForeign += n;
                if (m.MethodId >= 0) hp.Add(new long[] { m.MethodId, mask, Cnt(n) });
            }
            // Rows sort by method id, independent of input order.
            hp.Sort((x, y) => x[0].CompareTo(y[0]));
            rows = new List<object>(hp.ConvertAll<object>(r => r));
            // {patched methods, methods with foreign patches, scrubbed and capped owner list}.
            all = L(Cnt(methods.Count), Cnt(foreignMethods), (object)priv.Keys(owners, KEYS_CAP));
        }

        // ---- the opponent's RPC names ----
        internal sealed class RpcNames
        {
            /// <summary>
            /// Call count per method name, compared by exact ordinal text.
            /// </summary>
            private readonly Dictionary<string, long> _n = new Dictionary<string, long>(StringComparer.Ordinal);
            internal long Overflow;
            /// <summary>
            /// A name already in the table always counts; a new name beyond RPC_CAP only increments
            /// Overflow, once per call.
            /// </summary>
            internal void Add(string method)
            {
                // A null method name is counted under "?".
                string k = method ?? "?";
                long c;
                if (_n.TryGetValue(k, out c)) _n[k] = c + 1;
                else if (_n.Count < RPC_CAP) _n[k] = 1;
                else Overflow++;
            }
            /// {name, count}, sorted by name.
            internal List<object> Entries(Privacy priv)
            {
                // Names are sorted ordinally, so the entry order never depends on arrival.
                List<string> ks = new List<string>(_n.Keys);
                ks.Sort(StringComparer.Ordinal);
                List<object> o = new List<object>();
                // Names are scrubbed and cut to 48 characters at output.
                foreach (string k in ks) o.Add(L(priv.Text(k, 48), Cnt(_n[k])));
                return o;
            }
        }

        // ---- the point clock ----
        internal sealed class Pkg
        {
            /// <summary>
            /// One received package as fed to ClockBook.Package; Stamp and ArrServer are ints
            /// compared through SeatEvidenceCore.WrapDiff.
            /// </summary>
            internal int Stamp, ArrServer;
            internal long ArrSw;
            internal int Px, Py, Vx, Vy, Dx, Dy, Ax, Ay, TdMs;
            internal bool Jump, HoldJump;
        }

        /// This client's side of one point, times relative to the point's start, -1 unseen.
        internal sealed class PointS
        {
            /// <summary>
            /// Stopwatch reading at the point's start; every stored time is relative to it.
            /// </summary>
            internal readonly long StartSw;
            /// <summary>
            /// Each time stays -1 until its event is seen.
            /// </summary>
            internal long MoveAt = -1, ReleaseAt = -1, InputAt = -1, ShotAt = -1, EndAt = -1, CloseAt = -1;
            internal int CurveMs = -1;
            internal long MoveUs, Shots;
            internal double GameMs;
            internal PointS(long sw) { StartSw = sw; }
            /// <summary>
            /// Times are clamped to 0..BIG, so a reading earlier than the start stores 0.
            /// </summary>
            private long Rel(long sw) { return Clamp(sw - StartSw, 0, BIG); }
            /// <summary>
            /// Only the first move start and its curve length are kept.
            /// </summary>
            internal void MoveStart(long sw, int curveMs) { if (MoveAt < 0) { MoveAt = Rel(sw); CurveMs = curveMs; } }
            /// <summary>
            /// Non-positive frames are ignored; the sum is in µs and Row reports ms, so 2500 µs
            /// leaves as 2.
            /// </summary>
            internal void MoveFrame(long frameUs) { if (frameUs > 0) MoveUs += frameUs; }
            internal void Release(long sw) { if (ReleaseAt < 0) ReleaseAt = Rel(sw); }
            /// <summary>
            /// Zero, negative, infinite and NaN frame times are all rejected, NaN because it fails
            /// ms &gt; 0.
            /// </summary>
            internal void GameTime(double ms) { if (ms > 0 && !double.IsInfinity(ms)) GameMs += ms; }
            internal void OwnInput(long sw) { if (InputAt < 0) InputAt = Rel(sw); }
            /// <summary>
            /// Only the first shot's time is kept, but every shot is counted.
            /// </summary>
            internal void OwnShot(long sw) { if (ShotAt < 0) ShotAt = Rel(sw); Shots++; }
            internal void End(long sw) { if (EndAt < 0) EndAt = Rel(sw); }
            /// <summary>
            /// Unlike the other events, Close overwrites, so the last call wins.
            /// </summary>
            internal void Close(long sw) { CloseAt = Rel(sw); }
            internal long[] Row()
            {
                // Row layout: {move, curve ms, move ms, release, game ms rounded, input, shots,
                // first shot, end, close}.
                return new long[] { MoveAt, CurveMs, Cnt(MoveUs / 1000), ReleaseAt, Cnt((long)Math.Round(GameMs)),
                    InputAt, Cnt(Shots), ShotAt, EndAt, CloseAt };
            }
        }

        /// The other client's side of one point, in its own stamps relative to the game's t0.
        internal sealed class PointO
        {
            /// <summary>
            /// Whether the point came with a stamp; Row writes 0 in place of the offset when it did
            /// not.
            /// </summary>
            internal readonly bool HasStamp;
            internal readonly int Stamp, Arr;
            internal readonly long StartSw;
            internal bool HasTarget;
            internal int Tx, Ty;
            /// <summary>
            /// MaxAge and ShotAge start at -1, so a negative or zero-free age never replaces the
            /// sentinel unless it is at least 0.
            /// </summary>
            internal long Pkgs, TdSum, Jumps, Shots, MaxAge = -1, ShotAge = -1, EndAt = -1;
            internal bool HasInput;
            internal int FirstStamp, LastStamp, FirstPx, FirstPy, ShotFirst, InputStamp;
            /// <summary>
            /// arr is the server reading at point start; Row reports it against t0.
            /// </summary>
            internal PointO(bool has, int stamp, int arr, long sw) { HasStamp = has; Stamp = stamp; Arr = arr; StartSw = sw; }
            internal long[] Row(int t0)
            {
                // Package span against summed frame time is the other client's clock balance.
                long span = Pkgs > 1 ? SeatEvidenceCore.WrapDiff(LastStamp, FirstStamp) : 0;
                // Stamps are given as WrapDiff offsets from t0; where an event is absent the field
                // is 0, and the HasStamp and HasInput flags tell that 0 from a real zero offset.
                return new long[] { HasStamp ? 1 : 0, HasStamp ? SeatEvidenceCore.WrapDiff(Stamp, t0) : 0,
                    SeatEvidenceCore.WrapDiff(Arr, t0), HasTarget ? 1 : 0, Tx, Ty, Cnt(Pkgs),
                    Pkgs > 0 ? SeatEvidenceCore.WrapDiff(FirstStamp, t0) : 0, Clamp(span, -BIG, BIG), Cnt(TdSum),
                    FirstPx, FirstPy, Clamp(MaxAge, -1, BIG), Cnt(Jumps), Cnt(Shots),
                    HasInput ? SeatEvidenceCore.WrapDiff(InputStamp, t0) : 0, HasInput ? 1 : 0, Clamp(ShotAge, -1, BIG),
                    Shots > 0 ? SeatEvidenceCore.WrapDiff(ShotFirst, t0) : 0, EndAt };
            }
        }

        /// <summary>
        /// Holds the open point for each side and the closed points in matching order; events
        /// arriving with no open point are tallied as loose.
        /// </summary>
        internal sealed class ClockBook
        {
            /// <summary>
            /// The game's reference stamp, used for every PointO offset.
            /// </summary>
            internal readonly int T0;
            /// <summary>
            /// Both current points are null between points; each ClosePoint clears them together.
            /// </summary>
            internal PointS CurS;
            internal PointO CurO;
            internal readonly List<PointS> PtS = new List<PointS>();
            internal readonly List<PointO> PtO = new List<PointO>();
            /// <summary>
            /// Points without a stamp, loose packages and shots, and closed points past POINTS_CAP.
            /// </summary>
            internal long Unstamped, LoosePkgs, LooseShots, PtOmitted;
            /// The opponent's published fps, -1 while absent.
            internal long LastPubFps = -1;
            internal ClockBook(int t0) { T0 = t0; }

            /// <summary>
            /// A new start closes any open point first, so that point is filed with the new start
            /// as its close time.
            /// </summary>
            internal void PointStart(bool has, int stamp, int serverNow, long sw)
            {
                ClosePoint(sw);
                if (!has) Unstamped++;
                CurS = new PointS(sw);
                CurO = new PointO(has, stamp, serverNow, sw);
            }

            internal void Target(int x, int y)
            {
                // Only the first target per point is recorded.
                if (CurO == null || CurO.HasTarget) return;
                CurO.HasTarget = true; CurO.Tx = x; CurO.Ty = y;
            }

            internal void Package(Pkg p)
            {
                PointO o = CurO;
                // Packages outside a point are counted but not stored.
                if (o == null) { LoosePkgs++; return; }
                // The first package fixes the span's start stamp and the first position.
                if (o.Pkgs == 0) { o.FirstStamp = p.Stamp; o.FirstPx = p.Px; o.FirstPy = p.Py; }
                o.LastStamp = p.Stamp;
                o.Pkgs++;
                // Only positive frame times are summed.
                if (p.TdMs > 0) o.TdSum += p.TdMs;
                if (p.Jump) o.Jumps++;
                // The first package that steers is the other client's first input, as OwnInput is ours.
                if (!o.HasInput && (p.Dx != 0 || p.Dy != 0)) { o.HasInput = true; o.InputStamp = p.Stamp; }
                // The age runs from the package stamp to its server arrival; only ages of 0 or
                // more can displace the -1 start.
                long age = SeatEvidenceCore.WrapDiff(p.ArrServer, p.Stamp);
                if (age > o.MaxAge) o.MaxAge = age;
            }

            internal void OtherShot(int stamp, int serverNow)
            {
                PointO o = CurO;
                if (o == null) { LooseShots++; return; }
                // The first shot's stamp is kept; the age uses the server reading at that shot.
                if (o.Shots == 0) o.ShotFirst = stamp;
                o.Shots++;
                long age = SeatEvidenceCore.WrapDiff(serverNow, stamp);
                if (age > o.ShotAge) o.ShotAge = age;
            }

            internal void EndOfPointSeen(long sw)
            {
                // End is first-only on both sides, clamped just as PointS.Rel clamps it.
                if (CurS != null) CurS.End(sw);
                if (CurO != null && CurO.EndAt < 0) CurO.EndAt = Clamp(sw - CurO.StartSw, 0, BIG);
            }

            internal void ClosePoint(long sw)
            {
                // With no open point this does nothing, so repeated closes are harmless.
                if (CurS == null) return;
                CurS.Close(sw);
                // Both sides are filed together so PtS[i] and PtO[i] are the same point; past the
                // cap both are dropped and counted once.
                if (PtS.Count < POINTS_CAP) { PtS.Add(CurS); PtO.Add(CurO); } else PtOmitted++;
                CurS = null; CurO = null;
            }

            internal SeatEvidenceCore.JObj Summary()
            {
                // fps is clamped to -1..1000, so the absent marker -1 passes through.
                return new SeatEvidenceCore.JObj().Add("fps", Clamp(LastPubFps, -1, 1000))
                    .Add("unstamped", Cnt(Unstamped)).Add("loose", new long[] { Cnt(LoosePkgs), Cnt(LooseShots) });
            }
        }

        /// A published fps: absent (-1) unless it was read whole.
        internal static long PubFps(bool ok, int v) { return ok ? Clamp(v, 0, 1000) : -1; }

        // ---- the small-file survey ----
        internal sealed class FileTarget
        {
            /// <summary>
            /// Caller-chosen id; -1 is taken by the survey for the game assembly itself.
            /// </summary>
            internal int Id;
            internal string Path;
        }

        /// The disk as it is.
        internal class DiskFs
        {
            /// <summary>
            /// Virtual members let a subclass stand in for the real disk.
            /// </summary>
            internal virtual bool Exists(string p) { return File.Exists(p); }
            internal virtual long Length(string p) { return new FileInfo(p).Length; }
            /// <summary>
            /// FileShare.ReadWrite lets a file that another process holds open for writing still be
            /// read.
            /// </summary>
            internal virtual Stream Open(string p) { return new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
            /// <summary>
            /// A missing folder lists as empty instead of throwing.
            /// </summary>
            internal virtual string[] Files(string dir) { return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]; }
        }

        /// The disk behind a combat witness: nothing touches the disk unless combat reads cleanly
        /// not live; a held touch is counted as held in combat or held on an unknown reading.
        internal sealed class WitnessFs
        {
            private readonly DiskFs _fs;
            private readonly Func<int> _combat;
            /// <summary>
            /// How many disk touches were held because combat was live, or because the reading was
            /// neither live nor not live.
            /// </summary>
            internal long InCombat, Unknown;
            internal WitnessFs(DiskFs fs, Func<int> combatState) { _fs = fs; _combat = combatState; }

            /// <summary>
            /// Runs op only on a clean not-live reading; a throwing combat read counts as unknown,
            /// and exceptions from op itself reach the caller.
            /// </summary>
            internal bool Try<T>(Func<DiskFs, T> op, out T value)
            {
                value = default(T);
                int st;
                try { st = _combat(); } catch { st = SeatEvidenceCore.CombatRead.UNKNOWN; }
                if (st == SeatEvidenceCore.CombatRead.LIVE) { InCombat++; return false; }
                if (st != SeatEvidenceCore.CombatRead.NOT_LIVE) { Unknown++; return false; }
                value = op(_fs);
                return true;
            }
        }

        /// <summary>
        /// Per-file survey states; F_NOT_RUN appears only in output, for a target with no result.
        /// </summary>
        internal const int F_OK = 0, F_MISSING = 1, F_FAILED = 2, F_NO_PATH = 3, F_TOO_BIG = 4, F_NOT_RUN = 5;
        /// <summary>
        /// Files larger than 32 MiB are sized but not hashed.
        /// </summary>
        internal const long SMALL_MAX = 32L * 1024 * 1024;
        /// <summary>
        /// Each read unit hashes at most 64 KiB.
        /// </summary>
        internal const int CHUNK = 64 * 1024;

        internal sealed class SurveyResult
        {
            /// <summary>
            /// Every finished target gets a state; only F_OK targets get a hash in Sha.
            /// </summary>
            internal readonly Dictionary<int, long[]> State = new Dictionary<int, long[]>();   // id -> {state, size}
            internal readonly Dictionary<int, string> Sha = new Dictionary<int, string>();
            internal string CoreSha = "";
            /// <summary>
            /// Each folder is summarized as {file count, total bytes}.
            /// </summary>
            internal long[] Plugins = { 0, 0 }, Patchers = { 0, 0 };
            internal List<string> PluginNames = new List<string>(), PatcherNames = new List<string>();
            /// <summary>
            /// Windows counts Step calls that did work during the pass; LiveSeen counts calls
            /// skipped for live combat.
            /// </summary>
            internal long Windows, LiveSeen;
        }

        /// One pass over the targets, the loaded game assembly and the two plugin folders, advanced
        /// in bounded windows; each finished pass answers every game that asked before it began.
        internal sealed class Survey
        {
            /// <summary>
            /// Reserved id for the game assembly, appended after the caller's targets.
            /// </summary>
            private const int CORE_ID = -1;
            private readonly WitnessFs _disk;
            private readonly List<FileTarget> _targets;
            private readonly string _plugins, _patchers;
            /// <summary>
            /// Requests made during a pass wait in _pending for the next one; _serving holds the
            /// generations the current pass will answer.
            /// </summary>
            private readonly List<long> _pending = new List<long>(), _serving = new List<long>();
            private readonly Dictionary<long, SurveyResult> _done = new Dictionary<long, SurveyResult>();
            /// <summary>
            /// Insertion order of answered generations, used to evict the oldest.
            /// </summary>
            private readonly List<long> _doneOrder = new List<long>();
            /// <summary>
            /// Null while idle; a pass is in progress exactly when this is set.
            /// </summary>
            private SurveyResult _cur;
            /// <summary>
            /// _next indexes _targets; _folder goes 0 plugins, 1 patchers, 2 done.
            /// </summary>
            private int _next, _folder;
            /// <summary>
            /// The open stream, hash and byte count persist across windows, so a large file is
            /// hashed over many Step calls.
            /// </summary>
            private Stream _open;
            private IncrementalHash _hash;
            private long _read;

            internal Survey(WitnessFs disk, IList<FileTarget> files, string plugins, string patchers, string coreLoc)
            {
                _disk = disk; _plugins = plugins; _patchers = patchers;
                _targets = new List<FileTarget>(files);
                // A null core location becomes "", which FileUnit records as no path.
                _targets.Add(new FileTarget { Id = CORE_ID, Path = coreLoc ?? "" });
            }

            internal bool Running { get { return _cur != null || _pending.Count > 0; } }

            /// <summary>
            /// Each generation is queued once.
            /// </summary>
            internal void Request(long gen) { if (!_pending.Contains(gen)) _pending.Add(gen); }

            /// <summary>
            /// Null means not answered yet, or evicted by later passes.
            /// </summary>
            internal SurveyResult ResultFor(long gen) { SurveyResult r; return _done.TryGetValue(gen, out r) ? r : null; }

            internal void Step(int st, long budgetUs, Func<long> nowUs)
            {
                // Live combat stops all work; it is tallied only while a pass is open.
                if (SeatEvidenceCore.CombatRead.Live(st)) { if (_cur != null) _cur.LiveSeen++; return; }
                if (budgetUs <= 0) return;
                if (_cur == null)
                {
                    if (_pending.Count == 0) return;
                    // A pass takes every waiting request at its start; later requests wait for the
                    // pass after it.
                    _cur = new SurveyResult(); _next = 0; _folder = 0;
                    _serving.Clear(); _serving.AddRange(_pending); _pending.Clear();
                }
                _cur.Windows++;
                long t0 = nowUs();
                // The budget is checked only between units, so one unit, such as a 64 KiB read or
                // a folder listing, can overrun it; Finish clearing _cur ends the loop.
                while (_cur != null && nowUs() - t0 < budgetUs)
                    if (!Unit()) return;   // held by the witness: try again next window
            }

            /// One bounded piece of work; false when the witness held it.
            private bool Unit()
            {
                // Order within a pass: targets in list order, then the two folders, then Finish.
                if (_next < _targets.Count) return FileUnit(_targets[_next]);
                if (_folder < 2)
                {
                    string dir = _folder == 0 ? _plugins : _patchers;
                    string[] files = new string[0];
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // A held listing retries the whole folder next window; a listing error
                        // counts the folder as empty.
                        try { if (!_disk.Try(fs => fs.Files(dir), out files)) return false; }
                        catch { files = new string[0]; }
                    }
                    long[] cnt = { files.Length, 0 };
                    List<string> names = new List<string>();
                    foreach (string f in files)
                    {
                        long len = 0;
                        // A failed length counts as 0 bytes; a held one returns before anything is
                        // stored, so the folder restarts from its listing.
                        try { if (!_disk.Try(fs => fs.Length(f), out len)) return false; } catch { }
                        cnt[1] += len;
                        // Full paths are kept here; Privacy.Keys in SurveyFields strips them to
                        // file names.
                        names.Add(f);
                    }
                    if (_folder == 0) { _cur.Plugins = cnt; _cur.PluginNames = names; }
                    else { _cur.Patchers = cnt; _cur.PatcherNames = names; }
                    _folder++;
                    return true;
                }
                Finish();
                return true;
            }

            private bool FileUnit(FileTarget t)
            {
                try
                {
                    if (_open == null)
                    {
                        // An empty path ends the target at once, with no disk touch.
                        if (string.IsNullOrEmpty(t.Path)) { Done(t, F_NO_PATH, 0, null); return true; }
                        bool exists;
                        // Each disk step may be held; since _open is still null, a retry restarts
                        // from the existence check.
                        if (!_disk.Try(fs => fs.Exists(t.Path), out exists)) return false;
                        if (!exists) { Done(t, F_MISSING, 0, null); return true; }
                        long len;
                        if (!_disk.Try(fs => fs.Length(t.Path), out len)) return false;
                        // Oversized files keep their size but get no hash.
                        if (len > SMALL_MAX) { Done(t, F_TOO_BIG, len, null); return true; }
                        Stream s;
                        if (!_disk.Try(fs => fs.Open(t.Path), out s)) return false;
                        // Opening is one unit of its own; reading starts on the next one.
                        _open = s; _read = 0;
                        _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        return true;
                    }
                    byte[] buf = new byte[CHUNK];
                    int n;
                    // A held read leaves the stream where it was, so the next window picks up at
                    // the same offset.
                    if (!_disk.Try(fs => _open.Read(buf, 0, buf.Length), out n)) return false;
                    // A zero-byte read means end of stream, which finishes the file with the bytes
                    // actually read.
                    if (n > 0) { _hash.AppendData(buf, 0, n); _read += n; return true; }
                    Done(t, F_OK, _read, SeatEvidenceCore.Hex(_hash.GetHashAndReset()));
                }
                catch { Done(t, F_FAILED, 0, null); }
                return true;
            }

            private void Done(FileTarget t, int state, long size, string sha)
            {
                // Stream and hash are released on every outcome, so none carries into the next
                // target.
                if (_open != null) { try { _open.Dispose(); } catch { } _open = null; }
                if (_hash != null) { _hash.Dispose(); _hash = null; }
                // The game assembly's result goes only to CoreSha; missing, failed or oversized
                // leaves it "".
                if (t.Id == CORE_ID) _cur.CoreSha = sha ?? "";
                else { _cur.State[t.Id] = new long[] { state, size }; if (sha != null) _cur.Sha[t.Id] = sha; }
                _next++;
            }

            private void Finish()
            {
                // Every generation served by this pass shares the same result object.
                foreach (long g in _serving)
                {
                    if (!_done.ContainsKey(g)) _doneOrder.Add(g);
                    _done[g] = _cur;
                }
                // Only the last few games' answers are kept; a capture older than that reads not_yet.
                while (_doneOrder.Count > 8) { _done.Remove(_doneOrder[0]); _doneOrder.RemoveAt(0); }
                _serving.Clear();
                _cur = null;
            }
        }

        internal const int SURVEY_COMPLETE = 0, SURVEY_NOT_YET = 1;

        /// The survey's rows {id, state, size, sha} in target order, its header, its outcome, and the
        /// hash of the game assembly's own file as read ("" when not read).
        internal static void SurveyFields(SurveyResult res, IList<FileTarget> files, Privacy priv,
            out List<object> rows, out SeatEvidenceCore.JObj hdr, out int outcome, out string coreSha)
        {
            // Rows follow the caller's target order, not the order the survey finished them.
            rows = new List<object>();
            foreach (FileTarget t in files)
            {
                long[] st = null; string sha = null;
                if (res != null) { res.State.TryGetValue(t.Id, out st); res.Sha.TryGetValue(t.Id, out sha); }
                // A target with no result, or no pass at all, reads F_NOT_RUN with size 0 and an
                // empty hash.
                rows.Add(L((long)t.Id, st != null ? st[0] : F_NOT_RUN, st != null ? Cnt(st[1]) : 0L, sha ?? ""));
            }
            outcome = res != null ? SURVEY_COMPLETE : SURVEY_NOT_YET;
            coreSha = res != null ? res.CoreSha : "";
            hdr = new SeatEvidenceCore.JObj().Add("state", res != null ? "complete" : "not_yet");
            // Without a result the header carries only its state.
            if (res == null) return;
            // File names only, scrubbed: the folders themselves are the user's and never leave.
            hdr.Add("windows", Cnt(res.Windows)).Add("live_seen", Cnt(res.LiveSeen))
                .Add("plugins", L(Cnt(res.Plugins[0]), Cnt(res.Plugins[1]), (object)priv.Keys(res.PluginNames, KEYS_CAP)))
                .Add("patchers", L(Cnt(res.Patchers[0]), Cnt(res.Patchers[1]), (object)priv.Keys(res.PatcherNames, KEYS_CAP)));
        }

        // ---- the record ----
        internal static SeatEvidenceCore.JObj Record(int t0, bool fromToken, Cost[] cost, ProcLedger proc,
            GameRuns runs, List<object> asmN, List<object> asm, List<object> surveyRows, List<object> coreRec,
            SeatEvidenceCore.JObj surveyHdr, List<object> hpAll, List<object> hp, List<object> rpc, long rpcOverflow,
            List<object> envelope, ClockBook book)
        {
            // One row per gauge, in the order of the cost array.
            List<object> costRows = new List<object>();
            foreach (Cost c in cost) costRows.Add(c.Row());
            List<object> runRows = new List<object>();
            foreach (Run r in runs.Items) runRows.Add(r.Row());
            // Points of both sides are written in filing order, so pts[i] and pto[i] stay paired.
            List<object> pts = new List<object>(), pto = new List<object>();
            foreach (PointS s in book.PtS) pts.Add(s.Row());
            foreach (PointO o in book.PtO) pto.Add(o.Row(book.T0));
            // Lists the ledgers already capped start the omit counts the budgeter adds to.
            SeatEvidenceCore.JObj omit = new SeatEvidenceCore.JObj();
            // Ledger omissions seed the omit object; pts and pto both start from PtOmitted, and
            // the other trimmable lists start at 0.
            foreach (string k in TRIM_ORDER)
                omit.Add(k, k == "runs" ? Cnt(runs.Omitted) : k == "pts" || k == "pto" ? Cnt(book.PtOmitted)
                    : k == "rpc" ? Cnt(rpcOverflow) : 0L);
            // Every TRIM_ORDER key must hold a List<object> here, since Budget casts each one.
            return new SeatEvidenceCore.JObj()
                .Add("schema", (long)SCHEMA).Add("t0", (long)t0).Add("t0_tok", fromToken ? 1L : 0L)
                .Add("proc", proc.ToObj())
                .Add("cost", costRows).Add("runs", runRows)
                .Add("asm_n", asmN).Add("asm", new List<object>(asm))
                .Add("survey", surveyHdr).Add("files", new List<object>(surveyRows)).Add("core", coreRec)
                .Add("hp_all", hpAll).Add("hp", new List<object>(hp))
                .Add("rpc", new List<object>(rpc)).Add("env", envelope)
                .Add("clock", book.Summary()).Add("pts", pts).Add("pto", pto)
                .Add("omit", omit);
        }

        /// Shortens the trimmable lists (the longest first, each keeping its head) until the text
        /// fits, counting every cut; throws when the fixed fields alone do not fit.
        internal static string Budget(SeatEvidenceCore.JObj rec, int limit = RECORD_MAX_BYTES)
        {
            // Starting omit counts from Record; a missing entry or one that is not a long starts
            // at 0.
            SeatEvidenceCore.JObj omit0 = (SeatEvidenceCore.JObj)rec.Get("omit");
            int n = TRIM_ORDER.Length;
            long[] omit = new long[n];
            List<object>[] kept = new List<object>[n];
            List<int>[] lens = new List<int>[n];
            SeatEvidenceCore.JObj outp = new SeatEvidenceCore.JObj();
            // All fields are copied in order; the trimmable ones are replaced by empty lists
            // below.
            for (int i = 0; i < rec.Keys.Count; i++) outp.Add(rec.Keys[i], rec.Values[i]);
            for (int i = 0; i < n; i++)
            {
                object o = omit0 != null ? omit0.Get(TRIM_ORDER[i]) : null;
                omit[i] = o is long ? (long)o : 0;
                // Each list is copied, so trimming never changes the caller's record.
                kept[i] = new List<object>((List<object>)rec.Get(TRIM_ORDER[i]));
                // Each element's serialized length, so size need not reserialize the elements.
                lens[i] = kept[i].ConvertAll(e => SeatEvidenceCore.Json(e).Length);
                outp.Set(TRIM_ORDER[i], new List<object>());
            }
            // Size is the skeleton with empty lists, plus each list's element lengths and
            // separating commas: elements of 10, 12 and 8 chars add 30 + 2 = 32.
            Func<long> size = () =>
            {
                SeatEvidenceCore.JObj om = new SeatEvidenceCore.JObj();
                for (int i = 0; i < n; i++) om.Add(TRIM_ORDER[i], omit[i]);
                outp.Set("omit", om);
                long s = SeatEvidenceCore.Json(outp).Length;
                for (int i = 0; i < n; i++)
                {
                    foreach (int l in lens[i]) s += l;
                    if (lens[i].Count > 1) s += lens[i].Count - 1;
                }
                return s;
            };
            long len = size();
            while (len > limit)
            {
                int worst = 0;
                // The longest list loses first; the strict comparison sends a tie to the earliest
                // name in TRIM_ORDER.
                for (int i = 1; i < n; i++) if (kept[i].Count > kept[worst].Count) worst = i;
                // Once every list is empty and the text still does not fit, no trim can help.
                if (kept[worst].Count == 0) throw new InvalidOperationException("the fixed fields alone exceed the limit");
                // The tail goes, so each list keeps its head, and every removed element adds one
                // to its omit count.
                kept[worst].RemoveAt(kept[worst].Count - 1);
                lens[worst].RemoveAt(lens[worst].Count - 1);
                omit[worst]++;
                len = size();
            }
            for (int i = 0; i < n; i++) outp.Set(TRIM_ORDER[i], kept[i]);
            string text = SeatEvidenceCore.Json(outp);
            // The final text must match the running estimate exactly; any mismatch throws rather
            // than returning a record whose size was never checked.
            if (text.Length != len) throw new InvalidOperationException("budgeter length bookkeeping disagrees with the text");
            return text;
        }

        /// The canonical preimage the host signs, in the siblings' shape.
        internal static string Canonical(string seat, string other, string stable, string attach, string recordText)
        {
            // Shape: prefix, the two seat ids, then SHA-256 hex of the stable key, the attach key
            // and the record text, colon-joined.
            return CANON_PREFIX + seat + ":" + other + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(stable)) + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(attach)) + ":"
                + SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(recordText));
        }

        /// The signed envelope, or null when any field fails its shape check.
        internal static string Envelope(string seat, string other, string stable, string attach, string recordText, string sig)
        {
            // Both ids must pass the id shape check and must differ.
            if (!SeatEvidenceCore.IsSteamId(seat) || !SeatEvidenceCore.IsSteamId(other) || seat == other) return null;
            if (!SeatEvidenceCore.IsAttachKey(stable, attach)) return null;
            if (recordText == null || recordText.Length == 0 || recordText.Length > RECORD_MAX_BYTES) return null;
            // The record must be printable ASCII, the same range Privacy.Text produces.
            for (int i = 0; i < recordText.Length; i++) if (recordText[i] < 0x20 || recordText[i] > 0x7e) return null;
            // Only the signature's length of 64 characters is checked here.
            if (sig == null || sig.Length != 64) return null;
            return SeatEvidenceCore.Json(new SeatEvidenceCore.JObj().Add("contract", (long)CONTRACT)
                .Add("seat_steam_id", seat).Add("other_steam_id", other).Add("stable_game_key", stable)
                .Add("attach_key", attach).Add("record", recordText).Add("sig", sig));
        }

        /// The connection header's live clock: the session id and the three clocks read together.
        internal static string ClockHeader(string procId, long swMs, long unscaledMs, int serverMs)
        {
            // Negative clock readings become 0; serverMs is written as given. Invariant culture
            // keeps locale formatting out of the digits.
            return "1:" + procId + ":" + Clamp(swMs, 0, long.MaxValue).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + Clamp(unscaledMs, 0, long.MaxValue).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + serverMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- the quit drain ----
        internal delegate string BuildOut<T>(T capture, out string text);
        /// <summary>
        /// Static flag, so a second drain in the same process does nothing.
        /// </summary>
        private static bool _flushed;

        /// Builds every waiting capture (at most cap) once and spools it; runs once per process.
        internal static void FlushCaptures<T>(List<T> captures, int cap, BuildOut<T> build, Func<string, bool> spool,
            Func<T, string, string> line, Action<string> info, Action<string> warn, Action fault)
        {
            if (_flushed) return;
            _flushed = true;
            int done = 0;
            foreach (T c in captures)
            {
                // At most cap captures are built; the clear below drops any beyond it.
                if (done++ >= cap) break;
                try
                {
                    string text;
                    // build returns the envelope and passes the record text out for the log line.
                    string env = build(c, out text);
                    if (env == null) warn(" no record at quit: the game key, seat ids or envelope are outside the contract");
                    else if (spool(env)) info(" record spooled at quit: " + line(c, text));
                    else warn(" no record at quit: the spool refused it");
                }
                catch (Exception ex) { fault(); warn(" no record at quit: " + ex.GetType().Name); }
            }
            // Captures are cleared whatever happened, so none is built twice.
            captures.Clear();
        }
    }
}
