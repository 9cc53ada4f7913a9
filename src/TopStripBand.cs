/*
 * Stacks horizontal strips downward from the top of a per-frame area, placing each claimed height
 * below the previous one plus a fixed gap. All state belongs to one frame number and is reset
 * lazily by the first call carrying a different frame. Open and Close bracket content of unknown
 * height: Open returns the current bottom as the band's top, and Close pushes the bottom past the
 * band's reported end only if that end lies lower. SelfTest drives fresh default values through
 * fixed scenarios and records a PASS or FAIL line for each through Check.
 */
using System.Text;

namespace CompetitiveRounds
{
    internal struct TopStripBand
    {
        /// <summary>
        /// Spacing added below every claim with positive height and below every closed band that
        /// ended past its top.
        /// </summary>
        internal const float Gap = 2f;

        int _frame;
        /// <summary>
        /// Marks a value that has never been used, so Bottom on a default value returns 0 instead
        /// of treating frame 0 as current.
        /// </summary>
        bool _stamped;
        float _bottom;
        float _openAt;
        bool _open;

        /// <summary>
        /// Lazy reset: the first call in a new frame also drops any band left open in an earlier
        /// frame, so it cannot be closed later.
        /// </summary>
        void Gate(int frame)
        {
            if (!_stamped || _frame != frame)
            {
                _stamped = true;
                _frame = frame;
                _bottom = 0f;
                _openAt = 0f;
                _open = false;
            }
        }

        internal float Claim(int frame, float height)
        {
            Gate(frame);
            float y = _bottom;
            // Zero, negative and NaN heights all fail this test, so they return the current bottom
            // without advancing it. After a claim of 18 the bottom is 20, so a NaN claim returns
            // 20 and the next claim also starts at 20.
            if (height > 0f)
                _bottom = y + height + Gap;
            return y;
        }

        /// <summary>
        /// Does not advance the bottom itself; claims made while the band is open still advance it
        /// as usual.
        /// </summary>
        internal float Open(int frame)
        {
            Gate(frame);
            _open = true;
            _openAt = _bottom;
            return _bottom;
        }

        internal void Close(int frame, float bottomY)
        {
            // No Gate here, so a Close for a stale frame, or one with no matching Open, leaves
            // every field unchanged.
            if (!_stamped || _frame != frame || !_open)
                return;
            float openAt = _openAt;
            _open = false;
            // Also rejects NaN, so an empty band or one reported above its own top consumes no
            // space.
            if (!(bottomY > openAt))
                return;
            float want = bottomY + Gap;
            // Keeps the larger value so that a claim made inside the band is not undone. With Open
            // at 0 and a claim of 60, the bottom is 62; closing at 10 wants 12, so the bottom
            // stays 62.
            if (want > _bottom)
                _bottom = want;
        }

        /// <summary>
        /// Read-only: it never resets, and a frame other than the stamped one reads as 0.
        /// </summary>
        internal float Bottom(int frame)
        {
            if (!_stamped || _frame != frame)
                return 0f;
            return _bottom;
        }

        internal static SelfTestResult SelfTest()
        {
            var r = new SelfTestResult();

            // TopStripBand is a struct, so each case mutates its own local value in place.
            var b1 = default(TopStripBand);
            float y0 = b1.Claim(1, 34f);
            float y1 = b1.Claim(1, 26f);
            Check(r, "two claims stack", y0 == 0f && y1 == 34f + Gap, $"first={y0} second={y1}");
            Check(r, "stacked bottom", b1.Bottom(1) == 34f + Gap + 26f + Gap, $"bottom={b1.Bottom(1)}");

            var b2 = default(TopStripBand);
            float[] h2 = { 32f, 40f, 62f, 34f, 44f, 22f };
            float[] got = new float[h2.Length];
            for (int i = 0; i < h2.Length; i++)
                got[i] = b2.Claim(7, h2[i]);
            bool disjoint = true;
            for (int i = 1; i < h2.Length; i++)
                if (got[i] < got[i - 1] + h2[i - 1])
                    disjoint = false;
            Check(r, "six claimants are disjoint", disjoint, Join(got));
            Check(r, "last claimant is last", got[h2.Length - 1] > got[0], Join(got));

            var b3 = default(TopStripBand);
            b3.Claim(2, 20f);
            float y2 = b3.Claim(2, 0f);
            Check(r, "zero claim consumes nothing", y2 == 20f + Gap && b3.Bottom(2) == 20f + Gap,
                $"y={y2} bottom={b3.Bottom(2)}");

            var b4 = default(TopStripBand);
            b4.Claim(3, 18f);
            b4.Claim(3, float.NaN);
            float yn = b4.Claim(3, 10f);
            Check(r, "NaN claim consumes nothing", yn == 18f + Gap, $"after={yn}");

            var b5 = default(TopStripBand);
            b5.Claim(4, 30f);
            float open5 = b5.Open(4);
            b5.Close(4, 0f);
            Check(r, "empty open band consumes nothing",
                open5 == 30f + Gap && b5.Bottom(4) == 30f + Gap,
                $"top={open5} bottom={b5.Bottom(4)}");

            var b6 = default(TopStripBand);
            float open6 = b6.Open(5);
            b6.Close(5, open6 + 62f);
            float next6 = b6.Claim(5, 22f);
            Check(r, "painted open band advances", next6 == open6 + 62f + Gap, $"next={next6}");

            var b7 = default(TopStripBand);
            b7.Claim(6, 50f);
            float open7 = b7.Open(6);
            b7.Close(6, open7 - 40f);
            Check(r, "short close does not climb back", b7.Bottom(6) == 50f + Gap, $"bottom={b7.Bottom(6)}");

            var b8 = default(TopStripBand);
            b8.Claim(8, 12f);
            b8.Close(8, 900f);
            float open8 = b8.Open(8);
            b8.Close(8, open8 + 5f);
            b8.Close(8, 900f);
            Check(r, "unmatched close is a no-op", b8.Bottom(8) == open8 + 5f + Gap,
                $"bottom={b8.Bottom(8)}");

            var b9 = default(TopStripBand);
            b9.Claim(9, 40f);
            Check(r, "stale frame reads zero", b9.Bottom(10) == 0f, $"bottom={b9.Bottom(10)}");
            float y9 = b9.Claim(10, 20f);
            Check(r, "new frame restarts at zero", y9 == 0f, $"y={y9}");

            var b10 = default(TopStripBand);
            float open10 = b10.Open(13);
            b10.Claim(13, 60f);
            b10.Close(13, open10 + 10f);
            Check(r, "close does not undo a claim made inside the band",
                b10.Bottom(13) == open10 + 60f + Gap, $"bottom={b10.Bottom(13)}");

            var b11 = default(TopStripBand);
            b11.Open(11);
            // Claiming in frame 12 resets the state and clears the band opened in frame 11, so the
            // Close is ignored and the bottom is 16 + 2 = 18.
            b11.Claim(12, 16f);
            b11.Close(12, 500f);
            Check(r, "band does not survive a frame tick", b11.Bottom(12) == 18f,
                $"bottom={b11.Bottom(12)}");

            return r;
        }

        static string Join(float[] v)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(v[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts the outcome and appends one report line naming the case and its observed values.
        /// </summary>
        static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            if (ok) r.Passed++; else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL").Append(" | case=").Append(name)
                .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }

        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }
    }
}
