using System;

namespace CompetitiveRounds
{
    /// The combat record's wire layout: for every array field its row width, its row cap (0 for a
    /// flat array) and the per-column bounds the server accepts.
    internal static class CombatEvidenceWire
    {
        const long I32N = int.MinValue, I32X = int.MaxValue, C8 = 99_999_999L, C7 = 9_999_999L;

        // {field, row width, row cap}; a cap of 0 marks a flat array of width values.
        static readonly (string Key, int Width, int Cap)[] LAYOUT = {
            ("cost", 4, 13), ("tb_tot", 7, 0), ("tb", 12, 64), ("a1s", 10, 0), ("a1p", 10, 0),
            ("a1m", 10, 0), ("a1n", 10, 0), ("a1sum", 5, 4), ("rx_s", 4, 64), ("rx_o", 4, 64),
            ("gun_s", 19, 32), ("gun_o", 19, 32), ("tot_s", 12, 0), ("tot_o", 12, 0), ("ivl_s", 6, 64),
            ("ivl_o", 6, 64), ("cx_s", 12, 64), ("cx_o", 12, 64), ("sh_s", 11, 128), ("sh_o", 11, 128),
            ("p3n", 7, 0), ("p3dp0", 14, 0), ("p3an0", 14, 0), ("p3dp1", 14, 0), ("p3an1", 14, 0),
            ("p3hm", 10, 0), ("p3self", 10, 0), ("p3top", 8, 32), ("p3tb", 6, 64), ("p3ht", 4, 16),
            ("b5_tot", 8, 0), ("b5_s", 12, 64), ("b5_o", 13, 64), ("b5_h", 8, 64), ("b5_c", 7, 64),
            ("b5_r", 3, 64), ("push_s", 15, 64), ("push_o", 15, 64), ("vchg", 8, 128), ("bsel", 8, 64),
            ("ch_s", 9, 64), ("ch_o", 7, 64), ("bd_s", 35, 64), ("bd_o", 35, 64), ("r_tot", 8, 0),
        };

        internal static readonly string[] KEYS = Array.ConvertAll(LAYOUT, l => l.Key);
        internal static readonly int[] WIDTH = Array.ConvertAll(LAYOUT, l => l.Width);
        internal static readonly int[] CAP = Array.ConvertAll(LAYOUT, l => l.Cap);

        // Gun stat block: point, magazine, seven times in ms, projectiles, bursts, burst gap,
        // regen, four flags, spread in mrad, projectile kinds.
        static readonly long[] GUN_LO = { 0, 0, -C8, -C8, -C8, -C8, -C8, -C8, -C8, 0, 0, -C8, -C8, 0, 0, 0, 0, 0, 0 };
        static readonly long[] GUN_HI = { 99, 9999, C8, C8, C8, C8, C8, C8, C8, 999, 999, C8, C8, 1, 1, 1, 1, 1571, 999 };

        internal static readonly long[][] LO = new long[KEYS.Length][];
        internal static readonly long[][] HI = new long[KEYS.Length][];

        static CombatEvidenceWire()
        {
            for (int t = 0; t < KEYS.Length; t++)
            {
                string k = KEYS[t];
                long lo, hi;
                // Counters and histograms are non-negative; rows carrying server stamps, ids and
                // signed deltas take the int range.
                if (k == "cost") { lo = 0; hi = I32X; }
                else if (k.StartsWith("a1") && k != "a1sum" || k.StartsWith("p3dp") || k.StartsWith("p3an") || k == "p3hm") { lo = 0; hi = 99_999L; }
                else if (k == "a1sum") { lo = -C7; hi = C7; }
                else if (k == "tb_tot" || k == "tot_s" || k == "tot_o" || k == "p3n" || k == "p3self" || k == "b5_tot" || k == "r_tot") { lo = 0; hi = C8; }
                else { lo = I32N; hi = I32X; }
                LO[t] = new long[WIDTH[t]];
                HI[t] = new long[WIDTH[t]];
                for (int i = 0; i < WIDTH[t]; i++) { LO[t][i] = lo; HI[t][i] = hi; }
            }
            Array.Copy(GUN_LO, LO[Array.IndexOf(KEYS, "gun_s")], GUN_LO.Length);
            Array.Copy(GUN_HI, HI[Array.IndexOf(KEYS, "gun_s")], GUN_HI.Length);
            Array.Copy(GUN_LO, LO[Array.IndexOf(KEYS, "gun_o")], GUN_LO.Length);
            Array.Copy(GUN_HI, HI[Array.IndexOf(KEYS, "gun_o")], GUN_HI.Length);
        }
    }
}
