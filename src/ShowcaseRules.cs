using System;
using System.Collections.Generic;
using System.Text;

// The auto-showcase's decision space, free of Unity and the game so the
// self-test can run it.
namespace CompetitiveRounds
{
    internal static class ShowcaseRules
    {
        internal const int KIND_HOME = 0;
        internal const int KIND_COMPARE = 1;
        internal const int KIND_PROFILE = 2;
        internal const int KIND_TEAM = 3;
        internal const int KIND_FFA = 4;

        internal const float HOME_SECONDS = 18f;
        internal const float PROFILE_SECONDS = 30f;
        internal const float TEAM_SECONDS = 22f;
        internal const float FFA_SECONDS = 22f;

        // The per-metric compare dwell and its hold band. Seconds per metric:
        // the rotation's length is the metric count.
        internal const float DEFAULT_METRIC_SECONDS = 15f;
        internal const float MIN_METRIC_SECONDS = 3f;
        internal const float MAX_METRIC_SECONDS = 300f;

        // The compare dwell the config value actually buys, held to the band; a
        // non-finite or non-positive value is the default, not a zero-length dwell.
        internal static float MetricDwell(float configured)
        {
            if (float.IsNaN(configured) || float.IsInfinity(configured) || configured <= 0f)
                return MetricDwell(DEFAULT_METRIC_SECONDS);
            // Clamps into 3..300. For example, 0.5 gives 3, 9000 gives 300, and 21 stays 21.
            return Math.Min(MAX_METRIC_SECONDS, Math.Max(MIN_METRIC_SECONDS, configured));
        }

        // The views that go on a stadium: Home once, EVERY candidate metric once
        // each, a first and a second profile, a 2v2 view and an FFA view --
        // in that order.
        internal static List<View> Script(IList<string> metrics, float configuredMetricSeconds)
        {
            float dwell = MetricDwell(configuredMetricSeconds);
            int count = metrics == null ? 0 : metrics.Count;
            // Capacity is the metric views plus the five fixed views. With 34 metrics that is 39.
            var script = new List<View>(count + 5);
            script.Add(new View(KIND_HOME, 0, HOME_SECONDS));
            // Arg is the metric's index into the caller's list, and every compare view gets the
            // same clamped dwell.
            for (int i = 0; i < count; i++) script.Add(new View(KIND_COMPARE, i, dwell));
            script.Add(new View(KIND_PROFILE, 0, PROFILE_SECONDS));
            script.Add(new View(KIND_PROFILE, 1, PROFILE_SECONDS));
            script.Add(new View(KIND_TEAM, 0, TEAM_SECONDS));
            script.Add(new View(KIND_FFA, 0, FFA_SECONDS));
            return script;
        }

        // The next view, skipping every entry declined right now: a Compare view
        // past the first with fewer than two candidates and any profile with no
        // candidate. The skip is bounded by one trip round the script. Returns -1
        // for an empty script; wrapped reports that the walk came back round.
        internal static int Next(IList<View> script, int cur, int candidates, out bool wrapped)
        {
            wrapped = false;
            int n = script == null ? 0 : script.Count;
            if (n == 0) return -1;
            int pos = cur + 1;
            // A cur of -1 or one at or past the end starts the walk at index 0, which is how a
            // fresh rotation begins at Home.
            if (pos >= n || pos < 0) pos = 0;
            int guard = 0;
            // The guard caps the scan at n steps. Home is never declined, so a script built by
            // Script always stops on a real view.
            while (guard++ < n)
            {
                View v = script[pos];
                bool declined =
                    v.Kind == KIND_COMPARE && v.Arg > 0 && candidates < 2 ||
                    v.Kind == KIND_PROFILE && candidates < 1;
                if (!declined) break;
                pos++;
                if (pos >= n) pos = 0;
            }
            // A fresh start (cur -1) never reports a wrap. From the last view, index 38 of 39, the
            // walk lands on 0, which counts as wrapped.
            wrapped = cur >= 0 && pos <= cur;
            return pos;
        }

        // One compare view's log line, indexed against the rotation's metric list.
        internal static string MetricLine(int index, int count, string name)
        {
            // The number shown is 1-based. Index 0 of 34 prints "metric 1/34".
            return "[SHOWCASE] metric " + (index + 1) + "/" + count + ": " + name;
        }

        internal struct View
        {
            public int Kind;
            public int Arg;
            public float Dwell;
            public View(int kind, int arg, float dwell) { Kind = kind; Arg = arg; Dwell = dwell; }
        }

        internal sealed class SelfTestResult
        {
            internal int Passed;
            internal int Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        private static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            if (ok) r.Passed++; else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL").Append(" | case=").Append(name)
                    .Append(" | got=").Append(got ?? "(null)").Append('\n');
        }

        private static string Describe(List<View> s, int from, int to)
        {
            var b = new StringBuilder();
            for (int i = from; i < to && i < s.Count; i++)
            {
                if (b.Length > 0) b.Append(' ');
                b.Append(s[i].Kind).Append(':').Append(s[i].Arg).Append('@')
                 .Append(s[i].Dwell.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        internal static SelfTestResult SelfTest()
        {
            var r = new SelfTestResult();
            var metrics = new List<string>();
            // 34 metrics give a 39-view script: Home, then 34 compare views, then four fixed
            // views.
            for (int i = 0; i < 34; i++) metrics.Add("m" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));

            List<View> script = Script(metrics, DEFAULT_METRIC_SECONDS);
            bool allCompare = script.Count == metrics.Count + 5;
            // Compare view i sits at script index 1+i, because Home takes index 0.
            for (int i = 0; allCompare && i < metrics.Count; i++) allCompare = script[1 + i].Kind == KIND_COMPARE && script[1 + i].Arg == i && script[1 + i].Dwell == DEFAULT_METRIC_SECONDS;
            Check(r, "showcase: every metric is one Compare view, in list order, one dwell each",
                allCompare, "views=" + script.Count + " first " + Describe(script, 1, 3) + " last "
                + Describe(script, script.Count - 6, script.Count - 4));

            // Home, the two profiles, 2v2 and FFA keep their places and dwells.
            List<View> fixedScript = Script(metrics, DEFAULT_METRIC_SECONDS);
            int n = fixedScript.Count;
            // The fixed views are checked from the end, so the test holds for any metric count.
            bool fixedPlaces = fixedScript[0].Kind == KIND_HOME && fixedScript[0].Dwell == HOME_SECONDS
                && fixedScript[n - 4].Kind == KIND_PROFILE && fixedScript[n - 4].Arg == 0 && fixedScript[n - 4].Dwell == PROFILE_SECONDS
                && fixedScript[n - 3].Kind == KIND_PROFILE && fixedScript[n - 3].Arg == 1 && fixedScript[n - 3].Dwell == PROFILE_SECONDS
                && fixedScript[n - 2].Kind == KIND_TEAM && fixedScript[n - 2].Dwell == TEAM_SECONDS
                && fixedScript[n - 1].Kind == KIND_FFA && fixedScript[n - 1].Dwell == FFA_SECONDS;
            Check(r, "showcase: Home, the two profiles, 2v2 and FFA keep their places and dwells", fixedPlaces,
                Describe(fixedScript, 0, 1) + " ... " + Describe(fixedScript, n - 4, n));

            // The dwell has a hold band: 0/negative/non-finite is the default,
            // everything else clamps into 3..300 s.
            float d1 = Script(metrics, 0f)[1].Dwell;
            float d2 = Script(metrics, -4f)[1].Dwell;
            // NaN must take the default path, not reach the clamp.
            float d3 = Script(metrics, float.NaN)[1].Dwell;
            float d4 = Script(metrics, 0.5f)[1].Dwell;
            float d5 = Script(metrics, 9000f)[1].Dwell;
            float d6 = Script(metrics, 21f)[1].Dwell;
            Check(r, "showcase: the metric dwell defaults to 15 s and is held to 3-300 s",
                d1 == DEFAULT_METRIC_SECONDS && d2 == DEFAULT_METRIC_SECONDS && d3 == DEFAULT_METRIC_SECONDS
                && d4 == MIN_METRIC_SECONDS && d5 == MAX_METRIC_SECONDS && d6 == 21f,
                "0->" + d1 + " -4->" + d2 + " NaN->" + d3 + " 0.5->" + d4 + " 9000->" + d5 + " 21->" + d6);

            // One trip round reaches every stop once and restarts at Home.
            List<View> rotation = Script(metrics, DEFAULT_METRIC_SECONDS);
            var order = new List<int>();
            int cur = -1;
            int wraps = 0;
            int seen = 0;
            do
            {
                // Two candidates decline nothing, so the walk visits 0..38 and the 40th call wraps
                // to 0.
                cur = Next(rotation, cur, 2, out bool wrapped);
                if (wrapped) { wraps++; break; }
                order.Add(cur);
            } while (++seen < 200);
            // The view that wrapped is not recorded, so order should list each index exactly once.
            bool everyMetric = order.Count == rotation.Count;
            for (int i = 0; everyMetric && i < order.Count; i++) everyMetric = order[i] == i;
            var log = new StringBuilder();
            foreach (int k in order)
                if (rotation[k].Kind == KIND_COMPARE) log.Append(MetricLine(rotation[k].Arg, metrics.Count, metrics[rotation[k].Arg])).Append('|');
            string logged = log.ToString();
            bool oneLinePerMetric = logged.StartsWith("[SHOWCASE] metric 1/34: m0|", StringComparison.Ordinal)
                && logged.EndsWith("[SHOWCASE] metric 34/34: m33|", StringComparison.Ordinal);
            Check(r, "showcase: one rotation shows all 34 metrics in order and logs each once",
                everyMetric && wraps == 1 && cur == 0 && oneLinePerMetric,
                "views seen " + order.Count + "/" + rotation.Count + ", wraps " + wraps + ", back at " + cur
                + ", metric lines " + (logged.Length - logged.Replace("|", "").Length));

            // Control: with fewer than two candidates the metric walk is skipped.
            List<View> small = Script(metrics, DEFAULT_METRIC_SECONDS);
            // From Home, the first compare view (index 1) is never declined, even with no
            // candidates.
            int a = Next(small, 0, 0, out bool w1);
            // With no candidates, compare views 2..34 and both profiles are declined, so the walk
            // lands on the 2v2 view at index 37.
            int bIndex = Next(small, 1, 0, out bool w2);
            // One candidate still declines the later compare views but allows the first profile,
            // at index 35.
            int c = Next(small, 1, 1, out bool w3);
            Check(r, "showcase (control): with fewer than 2 candidates the metric walk is skipped, as before",
                a == 1 && !w1 && small[bIndex].Kind == KIND_TEAM && !w2 && small[c].Kind == KIND_PROFILE && small[c].Arg == 0 && !w3,
                "home->" + a + " setup+nobody->" + bIndex + " setup+one->" + c);
            return r;
        }
    }
}
