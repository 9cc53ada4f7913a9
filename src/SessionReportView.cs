/*
 * Shows a session report panel built from a parsed envelope. Derive works out the set and
 * per-player figures, and Show writes one header line and one line per player into a panel kept
 * across scene loads. DevDirective turns text into an envelope and shows it. Close destroys the
 * panel and clears Shown, which holds the figures on display.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The session report: a set's envelope worked by SessionReportRules, a line for the set and
    // one per player, drawn in its own panel.
    internal static class SessionReportView
    {
        private static readonly Color C_PANEL = new Color(0.08f, 0.09f, 0.12f, 0.95f);
        private const float LineHeight = 30f;
        private const float Width = 760f;

        private static GameObject _root;

        internal static bool IsOpen => _root != null;
        internal static SessionReportRules.Derived Shown { get; private set; }

        // Test lever: an envelope to show, as a developer entry (playback does not wait for the
        // stream), or "close".
        internal static void DevDirective(string directive)
        {
            string v = (directive ?? "").Trim();
            if (v == "close") { Close(); return; }
            SessionReportRules.Envelope env = SessionReportRules.Parse(v);
            // Passes whether the text parsed, null, and true as the developer flag. Any result
            // other than PLAYBACK_REPORT logs a line and shows nothing.
            if (SessionReportRules.PlaybackAfterFetch(env != null, null, true) != SessionReportRules.PLAYBACK_REPORT)
            {
                Plugin.Log.LogInfo("[REPORT] directive: not an envelope, no report to show");
                return;
            }
            Show(env);
        }

        internal static void Close()
        {
            // Returns at once when nothing is open, which lets Show call it unconditionally to
            // replace any report on screen.
            if (_root == null) return;
            Object.Destroy(_root);
            _root = null;
            Shown = null;
            Plugin.Log.LogInfo("[REPORT] report closed");
        }

        private static void Show(SessionReportRules.Envelope env)
        {
            Close();
            SessionReportRules.Derived d = SessionReportRules.Derive(env, env.Players);
            Shown = d;
            var lines = new List<string> { I18n.TrF("Session report: {0} games", d.Set.Games) };
            // The derived Wins and Players are indexed by the envelope's player position, so each
            // must hold one entry per envelope player, in the same order.
            for (int i = 0; i < env.Players.Count; i++)
            {
                SessionReportRules.PlayerLine p = d.Players[i];
                lines.Add(env.Players[i].Name + ": " + I18n.TrF("{0} wins", d.Set.Wins[i])
                    + ", " + I18n.TrF("points {0}/{1}", Known(p.PointsWon), Known(p.PointsLost))
                    + ", " + I18n.TrF("kills {0}", Known(p.Kills)));
            }
            _root = new GameObject("CompetitiveRounds_SessionReport", typeof(RectTransform));
            Object.DontDestroyOnLoad(_root);
            if (UIFactory.tCanvas != null) _root.AddComponent(UIFactory.tCanvas);
            GameObject panel = UIFactory.CreatePanel("Panel", _root.transform, C_PANEL);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(Width, LineHeight * lines.Count + 20f);
            // The panel is offset by half the spare width and placed at half the screen height.
            // Its height is 30 per line plus 20, so three lines need 110.
            panel.transform.position = new Vector3((Screen.width - Width) / 2f, Screen.height / 2f, 0f);
            for (int i = 0; i < lines.Count; i++)
            {
                object text = UIFactory.CreateText("Line" + i, panel.transform, lines[i], i == 0 ? 22f : 18f, Color.white, 0, new Vector2(Width, LineHeight));
                // CreateText returns an object, and only a Component result is moved: line i sits
                // 30 × i below the panel's position.
                if (text is Component c) c.transform.position = panel.transform.position + new Vector3(0f, -LineHeight * i, 0f);
                Plugin.Log.LogInfo("[REPORT] " + lines[i]);
            }
        }

        /// <summary>
        /// A value without a number shows as "-". Floats are rounded to a whole number, so 12.6
        /// shows as 13.
        /// </summary>
        private static string Known(float? v) => v.HasValue ? v.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "-";

        private static string Known(int? v) => v.HasValue ? v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";
    }
}
