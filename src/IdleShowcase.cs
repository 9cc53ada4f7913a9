/*
 * Runs one timed pass of the idle showcase. DevRunOneRotation gathers the numeric stat metrics and
 * the count of players present, builds ShowcaseRules' script from them, takes the overlay and
 * starts Rotate. Rotate logs each view ShowcaseRules.Next picks and waits its dwell, until the
 * script wraps or the overlay is no longer owned, then releases the overlay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The idle showcase: while it owns the overlay it walks ShowcaseRules' script, a view per
    // dwell; the compare views are the player's stats metrics and the candidates the players here.
    internal static class IdleShowcase
    {
        internal static bool Running { get; private set; }

        internal static void DevRunOneRotation()
        {
            // Unity runs a coroutine up to its first yield inside StartCoroutine, so Running is
            // already true when a second call arrives.
            if (Running) { Plugin.Log.LogInfo("[SHOWCASE] a rotation is already running"); return; }
            List<string> metrics = Metrics();
            PlayerManager pm = PlayerManager.instance;
            // Zero candidates when the manager or its list is missing.
            int candidates = pm != null && pm.players != null ? pm.players.Count : 0;
            List<ShowcaseRules.View> script = ShowcaseRules.Script(metrics, ShowcaseRules.DEFAULT_METRIC_SECONDS);
            NativeUI.TakeShowcaseOwnership();
            Plugin.Log.LogInfo("[SHOWCASE] rotation: " + script.Count + " views, " + metrics.Count + " metrics, " + candidates + " candidates");
            Plugin.Instance.StartCoroutine(Rotate(script, metrics, candidates));
        }

        // The numeric members of the player's stats.
        private static List<string> Metrics()
        {
            var metrics = new List<string>();
            string stats = ApiClient.PlayerStats;
            if (string.IsNullOrEmpty(stats)) return metrics;
            foreach (KeyValuePair<string, string> m in SessionReportRules.Members(stats))
                if (!float.IsNaN(SessionReportRules.Num(m.Value, float.NaN))) metrics.Add(m.Key);
            return metrics;
        }

        // One trip round the script; the walk ends where it wraps, or when the overlay is taken back.
        private static IEnumerator Rotate(List<ShowcaseRules.View> script, List<string> metrics, int candidates)
        {
            Running = true;
            int cur = -1, shown = 0;
            while (NativeUI.ShowcaseOwned)
            {
                // Starting from -1 makes the first call pick the script's first view, and stopping
                // at the wrap limits the walk to one trip.
                cur = ShowcaseRules.Next(script, cur, candidates, out bool wrapped);
                if (cur < 0 || wrapped) break;
                ShowcaseRules.View v = script[cur];
                Plugin.Log.LogInfo(v.Kind == ShowcaseRules.KIND_COMPARE
                    ? ShowcaseRules.MetricLine(v.Arg, metrics.Count, metrics[v.Arg])
                    : "[SHOWCASE] " + KindName(v.Kind) + " " + v.Arg);
                shown++;
                // Real-time waits keep each dwell its length whatever the game's time scale.
                yield return new WaitForSecondsRealtime(v.Dwell);
            }
            Running = false;
            // Ownership still held means the script ran out, not that the overlay was taken back.
            Plugin.Log.LogInfo("[SHOWCASE] rotation " + (NativeUI.ShowcaseOwned ? "done" : "taken back") + " after " + shown + " views");
            NativeUI.ReleaseShowcaseOwnership();
        }

        private static string KindName(int kind)
        {
            switch (kind)
            {
                case ShowcaseRules.KIND_HOME: return "home";
                case ShowcaseRules.KIND_PROFILE: return "profile";
                case ShowcaseRules.KIND_TEAM: return "2v2";
                default: return "ffa";
            }
        }
    }
}
