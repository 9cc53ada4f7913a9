using System.Collections.Generic;
using BepInEx.Configuration;

namespace CompetitiveRounds
{
    // The in-game stats overlay.
    internal static class TabStatsOverlay
    {
        // Cards each player held at its last full reset, by player id: the overlay counts the
        // cards taken since.
        private static readonly Dictionary<int, int> _cardBaseline = new Dictionary<int, int>();

        internal static void RecordCardBaseline(Player player)
        {
            if (player == null || player.data == null) return;
            _cardBaseline[player.PlayerID] = player.data.currentCards.Count;
        }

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
