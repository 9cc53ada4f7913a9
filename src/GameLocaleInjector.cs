using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // Puts the game's own labels into the mod's language where the game has none of its own
    // (GameLocaleCatalogues: English source -> translation). Armed once the other-mod check has
    // passed; shut down for good when it fails. A label it translated goes back to English when
    // the locale has no catalogue.
    internal static class GameLocaleInjector
    {
        private const float Interval = 0.5f;

        private static bool _armed;
        private static bool _shutDown;
        private static float _nextAt;
        private static string _locale;
        private static Dictionary<string, string> _bySource;
        // Labels written here, with the English they showed.
        private static readonly Dictionary<UILocalizedString, string> _written = new Dictionary<UILocalizedString, string>();

        internal static void OnCompatCleared()
        {
            if (_shutDown || _armed) return;
            _armed = true;
            Plugin.Log.LogInfo("[LOCALE] game text injection armed");
        }

        internal static void Shutdown(string reason)
        {
            _shutDown = true;
            _armed = false;
            Restore();
            Plugin.Log.LogInfo("[LOCALE] game text injection off: " + reason);
        }

        internal static void Step()
        {
            if (!_armed || Time.unscaledTime < _nextAt) return;
            _nextAt = Time.unscaledTime + Interval;
            if (_locale != I18n.Locale)
            {
                Restore();
                _locale = I18n.Locale;
                _bySource = null;
                Dictionary<string, string[]> table = GameLocaleCatalogues.ForLocale(_locale);
                if (table != null)
                {
                    _bySource = new Dictionary<string, string>();
                    foreach (string[] pair in table.Values)
                        if (!_bySource.ContainsKey(pair[0])) _bySource[pair[0]] = pair[1];
                }
            }
            if (_bySource == null) return;
            foreach (UILocalizedString label in Object.FindObjectsOfType<UILocalizedString>())
            {
                string text = UIFactory.GetTmpText(label.m_text);
                if (text == null || !_bySource.TryGetValue(text, out string target)) continue;
                UIFactory.SetTextNoHook(label.m_text, target);
                _written[label] = text;
            }
        }

        private static void Restore()
        {
            foreach (KeyValuePair<UILocalizedString, string> w in _written)
                if (w.Key != null) UIFactory.SetTextNoHook(w.Key.m_text, w.Value);
            _written.Clear();
        }
    }
}
