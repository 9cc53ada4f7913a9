using BepInEx.Configuration;

namespace CompetitiveRounds
{
    // The in-game stats overlay.
    internal static class TabStatsOverlay
    {
        // How health reads on screen: Rounded (whole points) or Decimals (one decimal place),
        // for when a card leaves max health on a fraction. Damage numbers follow it.
        internal static class HealthPrecisionSetting
        {
            internal const string Rounded = "Rounded";
            internal const string Decimals = "Decimals";
            private static ConfigEntry<string> _entry;

            private static ConfigEntry<string> Entry()
            {
                if (_entry == null && Plugin.ConfigFileForLevers != null)
                    _entry = Plugin.ConfigFileForLevers.Bind("UI", "HealthPrecision", Rounded, "Health readout: Rounded or Decimals. Local display only.");
                return _entry;
            }

            internal static string Fmt => Entry()?.Value == Decimals ? "F1" : "F0";

            internal static void Set(string level)
            {
                ConfigEntry<string> e = Entry();
                if (e != null) e.Value = level == Decimals ? Decimals : Rounded;
            }
        }
    }
}
