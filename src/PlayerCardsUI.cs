using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CompetitiveRounds
{
    // The player cards: the labels the settings rows show for their choices, and the binder's
    // tiles with what the player does to them (sort, shard a pack's duplicates, offer in a trade).
    internal static class PlayerCardsUI
    {
        // Dance ids travel as decimal text; "0" is no dance.
        internal static string DanceOptionLabel(string id)
        {
            return id == "0" ? I18n.Tr("None") : I18n.TrF("Dance {0}", id);
        }

        // A card's preset is a portrait preset slot, labelled as the avatar rows label theirs.
        internal static string PresetLabel(int slot)
        {
            return AvatarDefaults.PresetLabel(slot);
        }

        // Duplicates one quick shard takes at most, and prints one trade side holds at most.
        internal const int DupesCap = 10;
        internal const int SideMax = 5;

        // The binder's prints in shown order, the last pack opened (its prints are in the binder
        // too), the shards they made and the give side of the trade being composed.
        internal static readonly List<BinderSortRules.Subject> Tiles = new List<BinderSortRules.Subject>();
        internal static readonly List<string> Pack = new List<string>();
        internal static readonly List<string> Give = new List<string>();
        internal static BinderSortRules.Mode Sort = BinderSortRules.Mode.Name;
        internal static int Shards;
        private static readonly PcShardTombstones _gone = new PcShardTombstones();
        private static readonly PcShardFlight _flight = new PcShardFlight();

        // Test lever: faces of binder prints, then after '|' those of a pack just opened
        // ("a,b|a,a,c"); each print gets its own id.
        internal static void DevSeedTiles(string seed)
        {
            Tiles.Clear(); Pack.Clear(); Give.Clear(); _gone.Clear(); _flight.Reset();
            Shards = 0;
            string[] parts = (seed ?? "").Split('|');
            for (int part = 0; part < parts.Length && part < 2; part++)
            {
                foreach (string raw in parts[part].Split(','))
                {
                    string face = raw.Trim();
                    if (face.Length == 0) continue;
                    string id = "00000000-0000-4000-8000-" + (Tiles.Count + 1).ToString("D12", CultureInfo.InvariantCulture);
                    Tiles.Add(new BinderSortRules.Subject { PrintId = id, CardId = face, Name = face });
                    if (part == 1) Pack.Add(id);
                }
            }
            SortTiles();
            Plugin.Log.LogInfo("[PC] tiles seeded: " + Tiles.Count + " prints, " + Pack.Count + " from the pack");
        }

        // Test lever: "sort" steps the sort mode, "dupes" shards the pack's duplicates,
        // "offer:N" puts the Nth tile on the give side, "propose:STEAMID" composes the trade.
        internal static void DevAct(string act)
        {
            string a = (act ?? "").Trim();
            if (a == "sort")
            {
                // The standings are never read here, so the modes that need them are withheld.
                Sort = BinderSortRules.Next(Sort, BinderSortRules.Standings.Unknown);
                SortTiles();
                Plugin.Log.LogInfo("[PC] sort " + BinderSortRules.NameOf(Sort) + ": " + string.Join(",", Tiles.ConvertAll(t => t.Name)));
            }
            else if (a == "dupes") ShardDupes();
            else if (a.StartsWith("offer:")) Offer(a.Substring(6));
            else if (a.StartsWith("propose:"))
            {
                string to = a.Substring(8).Trim();
                string me = GameStateWatcher.LocalSteamId;
                string items = PcTradeRules.TradeItems(me, Give, to, new List<string>());
                Plugin.Log.LogInfo("[PC] proposal to " + to + ": " + (items ?? "no items") + " digest " + (PcTradeRules.TradeDigest(items) ?? "none"));
            }
            else Plugin.Log.LogInfo("[PC] act " + a + ": unknown");
        }

        private static void SortTiles()
        {
            Tiles.Sort((x, y) => BinderSortRules.Compare(x, y, Sort));
        }

        // Each face keeps one copy; the pack's other copies become shards.
        private static void ShardDupes()
        {
            var pageFaces = new List<string>();
            foreach (string id in Pack) pageFaces.Add(Tiles.Find(t => t.PrintId == id).Name);
            List<string> dupes = PcQuickShardRules.PackDupes(pageFaces, Pack, Tiles.ConvertAll(t => t.Name),
                Tiles.ConvertAll(t => t.PrintId), _gone, out bool ready);
            if (_flight.InFlight || !PcQuickShardRules.DupesOffered(ready, dupes.Count, DupesCap))
            {
                Plugin.Log.LogInfo("[PC] dupes: none offered (ready=" + ready + ", count=" + dupes.Count + ", in flight=" + _flight.InFlight + ")");
                return;
            }
            int serial = _flight.Begin(Time.time, "pack", null, string.Join(",", dupes));
            // This build has no shard route on the server: the shard is taken here and settles
            // its flight as the server's "ok" would.
            foreach (string id in dupes)
            {
                _gone.Add(id);
                Tiles.RemoveAll(t => t.PrintId == id);
                Pack.Remove(id);
                Give.Remove(id);
            }
            Shards += dupes.Count;
            _flight.Settle(serial, "ok");
            Plugin.Log.LogInfo("[PC] dupes: sharded " + dupes.Count + " prints, " + Shards + " shards; binder " + string.Join(",", Tiles.ConvertAll(t => t.Name)));
        }

        private static void Offer(string arg)
        {
            if (!int.TryParse(arg.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 1 || n > Tiles.Count)
            {
                Plugin.Log.LogInfo("[PC] offer " + arg + ": no such tile");
                return;
            }
            string id = Tiles[n - 1].PrintId;
            if (Give.Contains(id) || !PcTradeRules.CanAddToSide(Give.Count, SideMax))
            {
                Plugin.Log.LogInfo("[PC] offer " + n + ": refused (" + Give.Count + " of " + SideMax + " on the give side)");
                return;
            }
            Give.Add(id);
            Plugin.Log.LogInfo("[PC] offer " + n + " (" + Tiles[n - 1].Name + "): " + Give.Count + " on the give side");
        }
    }
}
