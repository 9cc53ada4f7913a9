/*
 * Keeps one string-to-string dictionary per language code and, when Install is called, passes each
 * to I18n.RegisterCatalogue under that code.
 */
namespace CompetitiveRounds;

/// <summary>
/// Translation catalogues (es, ru, uk, sv).
/// </summary>
internal static partial class I18nCatalogues
{
    private static readonly System.Collections.Generic.Dictionary<string, string> ES = new()
    {
    };

    private static readonly System.Collections.Generic.Dictionary<string, string> RU = new()
    {
    };

    private static readonly System.Collections.Generic.Dictionary<string, string> UK = new()
    {
    };

    private static readonly System.Collections.Generic.Dictionary<string, string> SV = new()
    {
    };

    /// <summary>
    /// Static field initialisers run before this method's first call, so each dictionary it passes
    /// is already constructed and never null.
    /// </summary>
    public static void Install()
    {
        I18n.RegisterCatalogue("es", ES);
        I18n.RegisterCatalogue("ru", RU);
        I18n.RegisterCatalogue("uk", UK);
        I18n.RegisterCatalogue("sv", SV);
    }
}
