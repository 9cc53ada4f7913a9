using System;
using System.Collections.Generic;
using System.Text;

namespace CompetitiveRounds
{
    /// Rules of the combat record: fixed row buffers, the per-gun shot account, the point clock,
    /// aim and frame histograms, the residual integrator, and the record's text, budget and
    /// signed envelope. The layout itself is in CombatEvidenceWire.
    internal static class CombatEvidenceCore
    {
        internal const int CONTRACT = 2;
        internal const int RECORD_MAX_BYTES = 16384;
        internal const string CANON_PREFIX = "combat-evidence:v1:";

        internal static readonly string[] DROP_FIELDS = {
            "mask", "aim", "res", "pack", "vol_s", "vol_o", "wait", "c_unpaired", "c_outside",
            "push_expired", "force_unkeyed", "unkeyed", "ray_full", "res_mask_unknown",
            "res_incomparable", "mask_unscanned",
        };
        internal static readonly string[] A1TOT_FIELDS = { "hits_o", "rx_s", "rx_o", "rx_ticks" };
        // The list fields whose entries can be left off the wire; Rec.Omit counts them.
        internal static readonly string[] OMIT_FIELDS = {
            "rx_s", "rx_o", "gun_s", "gun_o", "ivl_s", "ivl_o", "tb", "cx_s", "cx_o", "sh_s", "sh_o",
            "p3top", "p3tb", "p3ht", "b5_s", "b5_o", "b5_h", "b5_c", "b5_r",
            "push_s", "push_o", "vchg", "bsel", "ch_s", "ch_o", "bd_s", "bd_o",
        };
        // Residual bins: perpendicular miss in hundredths of a unit, angle in mrad, homing ratio
        // in thousandths of the strongest turn the homing force allows.
        internal static readonly long[] PERP_EDGES = { 1, 5, 10, 25, 50, 100, 200, 400, 800, 1600, 3200, 6400, 12800 };
        internal static readonly long[] ANG_EDGES = { 1, 5, 10, 20, 35, 50, 75, 100, 150, 250, 500, 1000, 2000 };
        internal static readonly long[] HOMING_EDGES = { 50, 100, 250, 500, 750, 1000, 1250, 1500, 2000 };

        internal static long Clamp(long v, long lo, long hi) => SeatEvidenceCore.Clamp(v, lo, hi);

        /// Banker's rounding to a long; NaN is 0 and out-of-range values saturate.
        internal static long RoundEven(double v)
        {
            if (double.IsNaN(v)) return 0;
            double r = Math.Round(v, MidpointRounding.ToEven);
            if (r >= long.MaxValue) return long.MaxValue;
            if (r <= long.MinValue) return long.MinValue;
            return (long)r;
        }

        internal static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

        internal static int Ix(string key)
        {
            int t = Array.IndexOf(CombatEvidenceWire.KEYS, key);
            if (t < 0) throw new ArgumentException("not a layout field: " + key);
            return t;
        }

        internal static int OmitPos(string key)
        {
            int i = Array.IndexOf(OMIT_FIELDS, key);
            if (i < 0) throw new ArgumentException("not an omit field: " + key);
            return i;
        }

        /// Bin index: the number of edges at or below v, so edges.Length + 1 bins.
        internal static int Bin(long[] edges, long v)
        {
            int i = 0;
            while (i < edges.Length && v >= edges[i]) i++;
            return i;
        }

        internal static long[] Slice(long[] a, int off, int w)
        {
            var o = new long[w];
            Array.Copy(a, off, o, 0, w);
            return o;
        }

        // ---- fixed row buffers ----------------------------------------------------------

        /// Rows of the field's layout width, up to its cap; later rows are counted, not kept.
        internal sealed class FixedRows
        {
            internal readonly int Width, Cap;
            internal readonly long[] Raw;
            internal int Count;
            internal long Total;
            internal FixedRows(string key)
            {
                int t = Ix(key);
                Width = CombatEvidenceWire.WIDTH[t];
                Cap = CombatEvidenceWire.CAP[t];
                Raw = new long[Cap * Width];
            }
            internal long Omitted => Total - Count;
            /// Offset of a fresh zeroed row, or -1 when full; every call counts toward Total.
            internal int NextSlot()
            {
                Total++;
                if (Count >= Cap) return -1;
                int o = Count * Width;
                Array.Clear(Raw, o, Width);
                Count++;
                return o;
            }
            internal List<long[]> Rows()
            {
                var l = new List<long[]>(Count);
                for (int i = 0; i < Count; i++) l.Add(Slice(Raw, i * Width, Width));
                return l;
            }
        }

        // ---- aim delivery ----------------------------------------------------------------

        static readonly long[] AIM_EDGES = { 5, 10, 20, 40, 80, 160, 320, 640, 1280 };

        /// Signed aim errors in mrad: a histogram of the absolute error and a summary row
        /// {n, out of sight, mean |err|, max |err|, mean err}.
        internal sealed class AimSet
        {
            readonly long[] _hist = new long[AIM_EDGES.Length + 1];
            long _n, _hidden, _absSum, _max, _sum;
            internal void Add(long err, bool hidden)
            {
                long a = Math.Abs(err);
                _hist[Bin(AIM_EDGES, a)]++;
                _n++;
                if (hidden) _hidden++;
                _absSum += a;
                _sum += err;
                if (a > _max) _max = a;
            }
            internal long[] HistClamped()
            {
                var o = new long[_hist.Length];
                for (int i = 0; i < o.Length; i++) o[i] = Clamp(_hist[i], 0, 99_999L);
                return o;
            }
            internal long[] Summary() => new[] {
                Clamp(_n, 0, 9_999_999L), Clamp(_hidden, 0, 9_999_999L),
                _n == 0 ? 0 : Clamp(RoundEven((double)_absSum / _n), 0, 9_999_999L),
                Clamp(_max, 0, 9_999_999L),
                _n == 0 ? 0 : Clamp(RoundEven((double)_sum / _n), -9_999_999L, 9_999_999L) };
        }

        // ---- frame times -------------------------------------------------------------------

        /// Frame times in 100 us bins up to 200 ms; longer frames share the last bin.
        internal sealed class FrameHist
        {
            const int BIN_US = 100, BINS = 2001;
            readonly long[] _bins = new long[BINS];
            long _n;
            internal void Add(long us)
            {
                _bins[(int)Clamp(us / BIN_US, 0, BINS - 1)]++;
                _n++;
            }
            /// The median frame time in us (the middle of its bin); 0 with no frame.
            internal long Median()
            {
                if (_n == 0) return 0;
                long half = (_n + 1) / 2, seen = 0;
                for (int i = 0; i < BINS; i++)
                {
                    seen += _bins[i];
                    if (seen >= half) return (long)i * BIN_US + BIN_US / 2;
                }
                return (long)(BINS - 1) * BIN_US;
            }
        }

        // ---- point clock -----------------------------------------------------------------

        /// One point's clock: server start and end, the base time scale, and the frames with
        /// their real, game and engine time, so a point's row shows how time ran in it.
        internal sealed class PointClock
        {
            internal int Point, SrvStart, SrvEnd;
            internal long BaseMil;
            long _frames, _offBase;
            double _realS, _gameS, _engineS;
            long _scaleMin, _scaleMax;
            internal void Reset(int point, int srvStart, int srvEnd, long baseMil)
            {
                Point = point; SrvStart = srvStart; SrvEnd = srvEnd; BaseMil = baseMil;
                _frames = 0; _offBase = 0; _realS = 0; _gameS = 0; _engineS = 0;
                _scaleMin = long.MaxValue; _scaleMax = long.MinValue;
            }
            internal void Frame(double unscaled, double gameDelta, double engineDelta, float scale, float baseScale)
            {
                _frames++;
                _realS += unscaled;
                _gameS += gameDelta;
                _engineS += engineDelta;
                long s = RoundEven(scale * 1000.0);
                if (s < _scaleMin) _scaleMin = s;
                if (s > _scaleMax) _scaleMax = s;
                if (scale != baseScale) _offBase++;
            }
            /// {point, start, end, span ms, base mil, frames, real ms, game ms, engine ms,
            /// scale min, scale max, frames off base}; 12 columns from off.
            internal void PointRowInto(int off, long[] dst)
            {
                dst[off] = Point;
                dst[off + 1] = SrvStart;
                dst[off + 2] = SrvEnd;
                dst[off + 3] = Clamp(SeatEvidenceCore.WrapDiff(SrvEnd, SrvStart), -1, 99_999_999L);
                dst[off + 4] = Clamp(BaseMil, 0, 99_999L);
                dst[off + 5] = Clamp(_frames, 0, 99_999_999L);
                dst[off + 6] = Clamp(RoundEven(_realS * 1000.0), 0, 99_999_999L);
                dst[off + 7] = Clamp(RoundEven(_gameS * 1000.0), 0, 99_999_999L);
                dst[off + 8] = Clamp(RoundEven(_engineS * 1000.0), 0, 99_999_999L);
                dst[off + 9] = _frames == 0 ? 0 : Clamp(_scaleMin, 0, 99_999L);
                dst[off + 10] = _frames == 0 ? 0 : Clamp(_scaleMax, 0, 99_999L);
                dst[off + 11] = Clamp(_offBase, 0, 99_999_999L);
            }
        }

        /// Game totals of the point clock rows: {points, base changes, frames, real ms, game ms,
        /// engine ms, frames off base}.
        internal static long[] TbTot(List<long[]> tb, long baseChanges, long points)
        {
            var o = new long[7];
            o[0] = points; o[1] = baseChanges;
            foreach (long[] r in tb) { o[2] += r[5]; o[3] += r[6]; o[4] += r[7]; o[5] += r[8]; o[6] += r[11]; }
            for (int i = 0; i < o.Length; i++) o[i] = Clamp(o[i], 0, 99_999_999L);
            return o;
        }

        // ---- per-gun shot account ----------------------------------------------------------

        /// Shots grouped by volley (sh rows), ammo cycles closed by reloads (cx rows) and the
        /// game totals (tot row) of one gun.
        internal sealed class GunAccount
        {
            const int SH_W = 11, CX_W = 12, SH_CAP = 128, CX_CAP = 64;
            internal readonly bool Own;
            internal int Point;
            internal long Mag, Rexp;
            readonly List<long[]> _sh = new List<long[]>(), _cx = new List<long[]>();
            internal long GroupsOmitted, CxOmitted;
            long[] _group;
            // Totals: shots, volleys, no-ammo inits, separate-gun inits, calls that got no init,
            // regen events, regen rounds, cycles of kinds 0 to 4.
            readonly long[] _tot = new long[12];
            long _cycShots, _cycStart = -1;
            internal GunAccount(bool own) { Own = own; }
            /// A cycle is open while shots were booked since the last close.
            internal bool Open => _cycShots > 0;

            internal void AddShot(int viewId, int stamp, int ammo, bool reloading, long reloadMs,
                long rep, long since, long fl, long msgMs)
            {
                _tot[0]++;
                if (_cycShots++ == 0) _cycStart = stamp;
                // Shots with the same server stamp are one volley and extend the open group.
                if (_group != null && _group[1] == stamp) { _group[2]++; _group[4] = ammo; return; }
                _tot[1]++;
                _group = new long[SH_W] { Point, stamp, 1, ammo, ammo, reloading ? 1 : 0,
                    Clamp(reloadMs, -1, 600_000L), rep, Clamp(since, -1, 600_000L), fl, Clamp(msgMs, -600_000L, 600_000L) };
                // Past the cap the group is still tracked, so the rest of its volley stays one volley.
                if (_sh.Count >= SH_CAP) { GroupsOmitted++; return; }
                _sh.Add(_group);
            }
            internal void AddKind(bool noAmmo) { _tot[noAmmo ? 2 : 3]++; }
            internal void AddNoInit() { _tot[4]++; }
            /// Rounds regained outside a reload: counted, and listed as a kind 5 row that leaves
            /// the cycle open.
            internal void AddRegen(int rounds, int now, long gameMs, long srvMs, long swMs)
            {
                _tot[5]++;
                _tot[6] += Math.Max(0, rounds);
                Row(5, 0, rounds, now, gameMs, srvMs, swMs);
            }
            /// Closes the ammo cycle. Kind 0 (point end) writes a row only for an open cycle.
            internal void CloseCycle(int kind, int sub, int missing, int now, long gameMs, long srvMs, long swMs)
            {
                if (kind == 0 && !Open) return;
                _tot[7 + Math.Min(Math.Max(kind, 0), 4)]++;
                Row(kind, sub, missing, now, gameMs, srvMs, swMs);
                _cycShots = 0;
                _cycStart = -1;
                _group = null;
            }
            // {point, kind, sub, shots in the cycle, rounds, cycle start, stamp, game, server and
            // stopwatch ms, magazine, expected reload ms}.
            void Row(int kind, int sub, int rounds, int now, long gameMs, long srvMs, long swMs)
            {
                if (_cx.Count >= CX_CAP) { CxOmitted++; return; }
                _cx.Add(new long[CX_W] { Point, kind, sub, _cycShots, rounds, _cycStart, now,
                    Clamp(gameMs, -1, 600_000L), Clamp(srvMs, -1, 600_000L), Clamp(swMs, -1, 600_000L), Mag, Rexp });
            }
            internal long[] TotRow()
            {
                var o = new long[_tot.Length];
                for (int i = 0; i < o.Length; i++) o[i] = Clamp(_tot[i], 0, 99_999_999L);
                return o;
            }
            internal List<long[]> CxRows() => new List<long[]>(_cx);
            internal List<long[]> Groups() => new List<long[]>(_sh);
        }

        // ---- residuals ---------------------------------------------------------------------

        /// A projectile state: position and velocity.
        internal struct St
        {
            internal float X, Y, VX, VY;
            internal St(float x, float y, float vx, float vy) { X = x; Y = y; VX = vx; VY = vy; }
        }

        /// The movement parameters of the game's projectile mover.
        internal struct MovePrm
        {
            internal float Gravity, Drag, DragMin, Mult, Sim;
            internal bool AllowStop;
            internal int SimGravity;
        }

        /// Moves a state forward by seconds in fixed steps as the projectile mover does: gravity
        /// while it is simulated, drag above the minimum speed, position by velocity scaled by the
        /// multiplier and simulation speed.
        internal static St IntegrateSpan(St s, double seconds, double step, MovePrm p)
        {
            double x = s.X, y = s.Y, vx = s.VX, vy = s.VY;
            double left = seconds;
            int guard = 0;
            while (left > 1e-9 && guard++ < 100_000)
            {
                double dt = Math.Min(step, left) * p.Sim;
                left -= Math.Min(step, left);
                if (p.SimGravity == 0) vy -= p.Gravity * dt * p.Mult;
                double sp = Hypot(vx, vy);
                if (p.Drag > 0 && sp > p.DragMin)
                {
                    double k = Math.Max(0.0, 1.0 - p.Drag * dt);
                    // Without AllowStop drag never takes the speed below the minimum.
                    if (!p.AllowStop && sp * k < p.DragMin) k = p.DragMin / sp;
                    vx *= k; vy *= k;
                }
                x += vx * dt * p.Mult;
                y += vy * dt * p.Mult;
            }
            return new St((float)x, (float)y, (float)vx, (float)vy);
        }

        /// Residual of an observed state against a predicted one: {perpendicular miss and
        /// along-track offset in hundredths of a unit, velocity angle in mrad}.
        internal static void ResidualInto(St predicted, St actual, long[] res)
        {
            double dx = actual.X - predicted.X, dy = actual.Y - predicted.Y;
            double sp = Hypot(predicted.VX, predicted.VY);
            if (sp > 1e-6)
            {
                double ux = predicted.VX / sp, uy = predicted.VY / sp;
                res[0] = RoundEven(Math.Abs(ux * dy - uy * dx) * 100.0);
                res[1] = RoundEven((ux * dx + uy * dy) * 100.0);
            }
            else
            {
                res[0] = RoundEven(Hypot(dx, dy) * 100.0);
                res[1] = 0;
            }
            double a = Math.Atan2(predicted.VX * actual.VY - predicted.VY * actual.VX,
                predicted.VX * actual.VX + predicted.VY * actual.VY);
            res[2] = RoundEven(Math.Abs(a) * 1000.0);
        }

        /// The turn between two sync packages against the most the homing could turn in that
        /// time (force times amount times seconds), in thousandths; -1 when not measurable.
        internal static long HomingRatio(float td, float pvx, float pvy, float vx, float vy, float force, float amount)
        {
            double cap = (double)force * amount * td;
            if (!(td > 0f) || !(cap > 0.0)) return -1;
            double turn = Hypot(vx - pvx, vy - pvy);
            if (double.IsNaN(turn) || double.IsInfinity(turn)) return -1;
            return Clamp(RoundEven(turn / cap * 1000.0), 0, 9_999_999L);
        }

        // ---- the record ------------------------------------------------------------------

        internal sealed class A1Part
        {
            internal readonly long[] Drop = new long[DROP_FIELDS.Length];
            internal readonly long[] Tot = new long[A1TOT_FIELDS.Length];
            internal readonly List<long[]> Cost = new List<long[]>();
        }

        /// The record: fields in insertion order, the omit counts and the a1 part.
        internal sealed class Rec
        {
            internal readonly SeatEvidenceCore.JObj F = new SeatEvidenceCore.JObj();
            internal readonly long[] Omit = new long[OMIT_FIELDS.Length];
            internal A1Part A1 = new A1Part();
            internal object this[string key] { get => F.Get(key); set => F.Set(key, value); }
        }

        internal static Rec Empty() => new Rec();

        static SeatEvidenceCore.JObj Named(string[] names, long[] v)
        {
            var o = new SeatEvidenceCore.JObj();
            for (int i = 0; i < names.Length; i++) o.Add(names[i], v[i]);
            return o;
        }

        static SeatEvidenceCore.JObj ToJ(Rec r)
        {
            var o = new SeatEvidenceCore.JObj();
            for (int i = 0; i < r.F.Keys.Count; i++) o.Add(r.F.Keys[i], r.F.Values[i]);
            o.Set("omit", Named(OMIT_FIELDS, r.Omit));
            o.Set("a1", new SeatEvidenceCore.JObj().Add("drop", Named(DROP_FIELDS, r.A1.Drop))
                .Add("tot", Named(A1TOT_FIELDS, r.A1.Tot)).Add("cost", r.A1.Cost));
            return o;
        }

        /// Clamps every layout field to its bounds and cuts lists to their caps, counting the cut
        /// rows as omitted.
        internal static void ClampToLayout(Rec r)
        {
            for (int t = 0; t < CombatEvidenceWire.KEYS.Length; t++)
            {
                string key = CombatEvidenceWire.KEYS[t];
                long[] lo = CombatEvidenceWire.LO[t], hi = CombatEvidenceWire.HI[t];
                object v = r[key];
                if (v is long[] flat) { for (int i = 0; i < flat.Length && i < lo.Length; i++) flat[i] = Clamp(flat[i], lo[i], hi[i]); continue; }
                if (!(v is List<long[]> rows)) continue;
                int cap = CombatEvidenceWire.CAP[t];
                if (rows.Count > cap)
                {
                    int pos = Array.IndexOf(OMIT_FIELDS, key);
                    if (pos >= 0) r.Omit[pos] += rows.Count - cap;
                    rows.RemoveRange(cap, rows.Count - cap);
                }
                foreach (long[] row in rows)
                    for (int i = 0; i < row.Length && i < lo.Length; i++) row[i] = Clamp(row[i], lo[i], hi[i]);
            }
        }

        /// The first field outside the layout (missing, wrong width, over its cap or out of
        /// bounds), or null when the record fits.
        internal static string Check(Rec r)
        {
            for (int t = 0; t < CombatEvidenceWire.KEYS.Length; t++)
            {
                string key = CombatEvidenceWire.KEYS[t];
                int w = CombatEvidenceWire.WIDTH[t], cap = CombatEvidenceWire.CAP[t];
                object v = r[key];
                if (cap == 0)
                {
                    if (!(v is long[] flat) || flat.Length != w || !InBounds(flat, t)) return key;
                    continue;
                }
                if (!(v is List<long[]> rows) || rows.Count > cap) return key;
                foreach (long[] row in rows) if (row == null || row.Length != w || !InBounds(row, t)) return key;
            }
            for (int i = 0; i < r.Omit.Length; i++) if (r.Omit[i] < 0) return "omit." + OMIT_FIELDS[i];
            return null;
        }

        static bool InBounds(long[] a, int t)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] < CombatEvidenceWire.LO[t][i] || a[i] > CombatEvidenceWire.HI[t][i]) return false;
            return true;
        }

        /// The record text within limit bytes: the last row of the longest omittable list goes
        /// first (ties: the earlier field), each cut row counted in omit. Scalars are never cut;
        /// if they alone do not fit it throws.
        internal static string Budget(Rec r, int limit = RECORD_MAX_BYTES)
        {
            var keep = new List<long[]>[OMIT_FIELDS.Length];
            var lens = new List<int>[OMIT_FIELDS.Length];
            long[] omit = (long[])r.Omit.Clone();
            var j = ToJ(r);
            for (int i = 0; i < OMIT_FIELDS.Length; i++)
            {
                if (!(j.Get(OMIT_FIELDS[i]) is List<long[]> src)) { keep[i] = new List<long[]>(); lens[i] = new List<int>(); continue; }
                keep[i] = new List<long[]>(src);
                lens[i] = new List<int>(src.Count);
                foreach (long[] e in src) lens[i].Add(SeatEvidenceCore.Json(e).Length);
                j.Set(OMIT_FIELDS[i], keep[i]);
            }
            j.Set("omit", Named(OMIT_FIELDS, omit));
            long size = SeatEvidenceCore.Json(j).Length;
            while (size > limit)
            {
                int worst = -1;
                for (int i = 0; i < OMIT_FIELDS.Length; i++) if (worst < 0 || keep[i].Count > keep[worst].Count) worst = i;
                if (keep[worst].Count == 0) throw new InvalidOperationException("the scalar fields alone exceed the limit");
                int n = keep[worst].Count;
                // The row and, unless it was the only one, its comma leave the text.
                size -= lens[worst][n - 1] + (n > 1 ? 1 : 0);
                keep[worst].RemoveAt(n - 1);
                lens[worst].RemoveAt(n - 1);
                long before = SeatEvidenceCore.Json(Named(OMIT_FIELDS, omit)).Length;
                omit[worst]++;
                size += SeatEvidenceCore.Json(Named(OMIT_FIELDS, omit)).Length - before;
            }
            j.Set("omit", Named(OMIT_FIELDS, omit));
            string text = SeatEvidenceCore.Json(j);
            if (text.Length != size) throw new InvalidOperationException("budget length bookkeeping disagrees with the text");
            return text;
        }

        /// The canonical preimage the host signs: prefix, the two seats, then the hashes of the
        /// free-text parts so their colons cannot shift the fields.
        internal static string Canonical(string seat, string other, string stable, string attach, string recordText)
        {
            var parts = new List<string> { seat, other };
            foreach (string part in new[] { stable, attach, recordText })
                parts.Add(SeatEvidenceCore.Sha256Hex(Encoding.ASCII.GetBytes(part)));
            return CANON_PREFIX + string.Join(":", parts);
        }

        /// The signed envelope for the shared upload queue (the same fields as the seat and card
        /// records), or null when a field fails its shape.
        internal static string Envelope(string seat, string other, string stable, string attach, string recordText, string sig)
        {
            bool ok = SeatEvidenceCore.IsSteamId(seat) && SeatEvidenceCore.IsSteamId(other) && seat != other
                && SeatEvidenceCore.IsAttachKey(stable, attach) && sig != null && sig.Length == 64
                && !string.IsNullOrEmpty(recordText) && recordText.Length <= RECORD_MAX_BYTES;
            // Printable ASCII only, so the byte count equals the length.
            for (int i = 0; ok && i < recordText.Length; i++) ok = recordText[i] >= 0x20 && recordText[i] <= 0x7e;
            if (!ok) return null;
            var env = new SeatEvidenceCore.JObj().Add("contract", (long)CONTRACT);
            string[] names = { "seat_steam_id", "other_steam_id", "stable_game_key", "attach_key", "record", "sig" };
            string[] values = { seat, other, stable, attach, recordText, sig };
            for (int i = 0; i < names.Length; i++) env.Add(names[i], values[i]);
            return SeatEvidenceCore.Json(env);
        }
    }
}
