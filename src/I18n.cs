using System.Collections.Generic;

namespace CompetitiveRounds
{
    // The mod's texts by locale: an English text is its own key, the catalogues translate it.
    internal static class I18n
    {
        private static readonly Dictionary<string, Dictionary<string, string>> catalogues =
            new Dictionary<string, Dictionary<string, string>>();

        // English until a setting chooses another locale.
        private static string locale = "en";

        static I18n()
        {
            I18nCatalogues.Install();
        }

        internal static void RegisterCatalogue(string code, Dictionary<string, string> table)
        {
            catalogues[code] = table;
        }

        // A text missing from the locale's catalogue stays in English.
        internal static string Tr(string key)
        {
            return catalogues.TryGetValue(locale, out Dictionary<string, string> table)
                && table.TryGetValue(key, out string text) ? text : key;
        }

        internal static string TrF(string key, params object[] args)
        {
            return string.Format(Tr(key), args);
        }
    }
}
