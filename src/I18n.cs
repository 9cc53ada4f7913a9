using System;
using System.Collections.Generic;
using System.Globalization;

namespace CompetitiveRounds
{
    // The mod's texts by locale: an English text is its own key, the catalogues translate it.
    internal static class I18n
    {
        private static readonly Dictionary<string, Dictionary<string, string>> catalogues =
            new Dictionary<string, Dictionary<string, string>>();

        // Raised after the locale changes, so what shows or caches texts can renew them.
        internal static event Action LocaleChanged;

        static I18n()
        {
            I18nCatalogues.Install();
        }

        // English until a setting chooses another locale.
        internal static string Locale => Plugin.Language?.Value ?? "en";

        // English first, then every locale a catalogue is registered for.
        internal static List<string> Codes()
        {
            var codes = new List<string> { "en" };
            foreach (string code in catalogues.Keys)
                if (code != "en") codes.Add(code);
            return codes;
        }

        internal static void RegisterCatalogue(string code, Dictionary<string, string> table)
        {
            catalogues[code] = table;
        }

        // A pack of texts joins the locale's catalogue (made if it has none); returns how many.
        internal static int MergeCatalogue(string code, Dictionary<string, string> texts)
        {
            if (!catalogues.TryGetValue(code, out Dictionary<string, string> table))
                catalogues[code] = table = new Dictionary<string, string>();
            foreach (var kv in texts) table[kv.Key] = kv.Value;
            return texts.Count;
        }

        internal static void SetLocale(string code)
        {
            if (code == Locale || !Codes().Contains(code)) return;
            Plugin.Language.Value = code;
            Plugin.Log.LogInfo("[I18N] locale " + code);
            LocaleChanged?.Invoke();
        }

        // The OS language where a catalogue has it, else English.
        internal static string SuggestFromOs()
        {
            string os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Codes().Contains(os) ? os : "en";
        }

        // A text missing from the locale's catalogue stays in English.
        internal static string Tr(string key)
        {
            return catalogues.TryGetValue(Locale, out Dictionary<string, string> table)
                && table.TryGetValue(key, out string text) ? text : key;
        }

        internal static string TrF(string key, params object[] args)
        {
            return string.Format(Tr(key), args);
        }
    }
}
