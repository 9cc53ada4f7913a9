// Stand-in for the mod's web API server, not the server itself: a plain HTTP server on loopback
// (127.0.0.1, a free port) that answers the routes the mod's ApiClient calls from its own state
// (sessions, queues and room assignment, shop, chat relay, i18n packs, each player's stats,
// history, blocked list and admin flag) and keeps every POST it receives in Received, where a run
// or a test can read it; a route it does not serve answers 404. Shop ownership and balance start
// empty, so a purchase is refused unpaid; only a test's own call (Grant) gives gold, as the
// other levers (SetStats, AddMatch, Block, SetAdmin) set a player's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CompetitiveRounds.ApiServer
{
    public sealed class ApiServer
    {
        public sealed class Request
        {
            public string Method;
            public string Path;
            public string Body;
        }

        public sealed class Item
        {
            public string Sku;
            public int ItemId;
            public string Name;
            public int Price;
        }

        private sealed class Assignment
        {
            public string Room;
            public string Region;
            public int Slot;
            public string SeriesId;
            public string Lobby;
        }

        private HttpListener listener;
        private readonly object gate = new object();

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        // Settings of the stand-in: the region a match is placed in, the FFA lobby size, the
        // read-gate mode it advertises and the version it names.
        public string Region = "eu";
        public int FfaLobbySize = 6;
        public string ReadGateMode = "off";
        public string ModVersion = "1.0.0";

        public readonly List<Request> Received = new List<Request>();
        public readonly Dictionary<string, Dictionary<string, string>> I18nPacks = new Dictionary<string, Dictionary<string, string>>();
        public readonly List<Item> Items = new List<Item>
        {
            new Item { Sku = "title_rookie_1", ItemId = 1001, Name = "Rookie", Price = 100 },
            new Item { Sku = "title_veteran_1", ItemId = 1002, Name = "Veteran", Price = 500 },
            new Item { Sku = "title_rookie_2", ItemId = 1003, Name = "Rookie II", Price = 300 },
            new Item { Sku = "title_veteran_2", ItemId = 1004, Name = "Veteran II", Price = 1500 },
            // A custom character item (ids from 1000), sold as an ordinary row.
            new Item { Sku = "detail_1000", ItemId = 1000, Name = "Custom detail", Price = 200 },
        };
        // The server's quick-chat phrases, by id, each on a page of the wheel.
        public sealed class QuickPhrase
        {
            public string Page;
            public string Text;
        }

        public readonly List<QuickPhrase> QuickPhrases = new List<QuickPhrase>
        {
            new QuickPhrase { Page = "main", Text = "Good game!" }, new QuickPhrase { Page = "main", Text = "Nice shot!" },
            new QuickPhrase { Page = "main", Text = "Well played!" }, new QuickPhrase { Page = "more", Text = "Thanks!" },
            new QuickPhrase { Page = "more", Text = "Oops!" },
        };

        // Title ladders: each line's rungs are shop items, a tier each; a player wears one owned
        // title at a time (the active title, by player).
        public sealed class Rung
        {
            public string Sku;
            public int Tier;
            public string Color;
        }

        public sealed class Ladder
        {
            public string Line;
            public string Name;
            public List<Rung> Rungs = new List<Rung>();
        }

        public readonly List<Ladder> Ladders = new List<Ladder>
        {
            new Ladder { Line = "rookie", Name = "Rookie", Rungs = { new Rung { Sku = "title_rookie_1", Tier = 1, Color = "#6FA8DC" }, new Rung { Sku = "title_rookie_2", Tier = 2, Color = "#3D85C6" } } },
            new Ladder { Line = "veteran", Name = "Veteran", Rungs = { new Rung { Sku = "title_veteran_1", Tier = 1, Color = "#B45F06" }, new Rung { Sku = "title_veteran_2", Tier = 2, Color = "#783F04" } } },
        };
        private readonly Dictionary<string, string> activeTitle = new Dictionary<string, string>();

        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> queues = new Dictionary<string, List<string>>();
        private readonly Dictionary<(string, string), Assignment> assigned = new Dictionary<(string, string), Assignment>();
        private readonly Dictionary<string, int> balance = new Dictionary<string, int>();
        private readonly Dictionary<string, HashSet<string>> owned = new Dictionary<string, HashSet<string>>();
        private readonly List<JsonObject> chat = new List<JsonObject>();
        private readonly HashSet<string> recorded = new HashSet<string>();
        // Each account's key for signing its match evidence, given at sign-in.
        private readonly Dictionary<string, string> evidenceKeys = new Dictionary<string, string>();
        private int rooms;

        // Starts on the given port, or on a free one.
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            listener.BeginGetContext(OnContext, listener);
        }

        public void Stop()
        {
            try { listener?.Close(); } catch { }
            listener = null;
        }

        // A test's own call: gold for a player, as a real purchase of gold would give.
        public void Grant(string steamId, int gold)
        {
            lock (gate) balance[steamId] = Balance(steamId) + gold;
        }

        // A test's own calls: a player's stats, a game in its history, a player it blocks, and
        // whether it is an admin.
        public void SetStats(string steamId, int rating, int wins, int losses)
        {
            lock (gate) stats[steamId] = (rating, wins, losses);
        }

        public void AddMatch(string steamId, string opponent, bool won)
        {
            lock (gate) PerPlayer(matches, steamId).Add(new JsonObject { ["opponent_steam_id"] = opponent, ["won"] = won });
        }

        public void Block(string steamId, string blocked)
        {
            lock (gate) PerPlayer(blockedBy, steamId).Add(blocked);
        }

        public void SetAdmin(string steamId, bool on)
        {
            lock (gate) { if (on) admins.Add(steamId); else admins.Remove(steamId); }
        }

        private readonly Dictionary<string, (int rating, int wins, int losses)> stats = new Dictionary<string, (int, int, int)>();
        private readonly Dictionary<string, List<JsonObject>> matches = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<string, List<string>> blockedBy = new Dictionary<string, List<string>>();
        private readonly HashSet<string> admins = new HashSet<string>();

        private static List<T> PerPlayer<T>(Dictionary<string, List<T>> table, string steamId)
        {
            if (!table.TryGetValue(steamId, out var list)) table[steamId] = list = new List<T>();
            return list;
        }

        // A test's own call: the server names this account the broadcast identity (or stops).
        public void SetBroadcast(string steamId, bool on)
        {
            lock (gate) { if (on) broadcastAccounts.Add(steamId); else broadcastAccounts.Remove(steamId); }
        }

        private readonly HashSet<string> broadcastAccounts = new HashSet<string>();

        public List<Request> Posts(string path)
        {
            lock (gate) return Received.Where(r => r.Path == path).ToList();
        }

        public string SessionOf(string steamId)
        {
            lock (gate) return sessions.LastOrDefault(s => s.Value == steamId).Key;
        }

        // Another client's call, as it would reach the server over HTTP.
        public (int status, string body) Call(string method, string pathAndQuery, string body, string token)
        {
            var headers = new Dictionary<string, string> { ["X-Session-Token"] = token };
            lock (gate) return Handle(method, pathAndQuery, body, headers);
        }

        private void OnContext(IAsyncResult ar)
        {
            var l = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try { ctx = l.EndGetContext(ar); }
            catch { return; }
            try { l.BeginGetContext(OnContext, l); } catch { }
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var headers = new Dictionary<string, string> { ["X-Session-Token"] = ctx.Request.Headers["X-Session-Token"] };
                (int status, string text) answer;
                lock (gate) answer = Handle(ctx.Request.HttpMethod, ctx.Request.RawUrl, body, headers);
                byte[] bytes = Encoding.UTF8.GetBytes(answer.text);
                ctx.Response.StatusCode = answer.status;
                ctx.Response.ContentType = "application/json";
                // No kept-alive connection outlives an answer: HttpListener's Close answers each idle
                // one with a bare 200 as it shuts it, which a client writing on it reads as its own
                // answer, so a stopped server would seem to take writes; a down server takes none.
                ctx.Response.KeepAlive = false;
                if (answer.status == 401) ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }

        private (int, string) Handle(string method, string rawUrl, string body, Dictionary<string, string> headers)
        {
            string path = rawUrl, query = "";
            int q = rawUrl.IndexOf('?');
            if (q >= 0) { path = rawUrl.Substring(0, q); query = rawUrl.Substring(q + 1); }
            var args = query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            if (method == "POST") Received.Add(new Request { Method = method, Path = path, Body = body });
            JsonObject json = null;
            if (!string.IsNullOrEmpty(body)) { try { json = JsonNode.Parse(body) as JsonObject; } catch { } }
            string[] seg = path.Trim('/').Split('/');
            if (seg.Length < 3 || seg[0] != "api" || seg[1] != "v1") return (404, Detail("Not found"));
            string route = string.Join("/", seg.Skip(2));

            if (route == "mod-version")
                return (200, new JsonObject { ["version"] = ModVersion, ["read_gate"] = ReadGateMode, ["read_gate_open"] = new JsonArray() }.ToJsonString());
            if (route == "session" && method == "POST")
            {
                string sid = Str(json, "steam_id");
                if (sid.Length == 0 || Str(json, "ticket").Length == 0) return (400, Detail("A Steam ticket is required"));
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = sid;
                if (!evidenceKeys.ContainsKey(sid)) evidenceKeys[sid] = Guid.NewGuid().ToString("N");
                return (200, new JsonObject { ["token"] = token, ["steam_id"] = sid, ["evidence_key"] = evidenceKeys[sid] }.ToJsonString());
            }
            headers.TryGetValue("X-Session-Token", out string tok);
            if (tok == null || !sessions.TryGetValue(tok, out string me))
                return (401, Detail("player_session_required"));

            if (seg.Length >= 4 && seg[2] == "queue") return Queue(method, seg, json, args, me);
            if (seg.Length >= 4 && seg[2] == "ffa") return Ffa(method, seg, json, args, me);
            if (seg.Length >= 5 && seg[2] == "match") return Match(method, seg, json, args, me);
            // Match evidence: one record a seat, route and game (attach key); a second copy is
            // answered as already recorded. The compat outcome is taken as it comes.
            if (seg.Length == 4 && seg[2] == "matches" && seg[3].EndsWith("-evidence") && method == "POST")
            {
                string seat = Str(json, "seat_steam_id"), attach = Str(json, "attach_key");
                if (seat.Length == 0 || attach.Length == 0 || Str(json, "record").Length == 0) return (400, Detail("malformed"));
                if (seat != me) return (403, Detail("seat_is_not_the_session"));
                bool fresh = recorded.Add(seg[3] + "|" + seat + "|" + attach);
                return (200, new JsonObject { ["status"] = fresh ? "recorded" : "already_recorded" }.ToJsonString());
            }
            // Whether the session's account is the broadcast identity.
            if (route == "broadcast/identity" && method == "GET")
                return (200, new JsonObject { ["steam_id"] = me, ["broadcast"] = broadcastAccounts.Contains(me) }.ToJsonString());
            if (route == "client/compat-outcome" && method == "POST")
                return Str(json, "outcome").Length == 0 ? (400, Detail("malformed")) : (200, "{\"status\":\"recorded\"}");
            if (seg.Length == 5 && seg[2] == "team-series" && seg[4] == "spawn-confirm")
                return (200, "{\"ok\":true}");
            if ((seg.Length == 5 && seg[2] == "team-series") || route == "spectate/validate") return TeamSeries(method, seg, json, me);
            // The automatic log upload: the bundle is filed as a bug report, numbered by arrival;
            // the request stays in Received.
            if (route == "logs/auto" && method == "POST")
            {
                string log = Str(json, "log");
                if (log.Length == 0) return (400, Detail("A log is required"));
                return (200, new JsonObject { ["bug_number"] = Received.Count(r => r.Path == path), ["log_bytes"] = Encoding.UTF8.GetByteCount(log) }.ToJsonString());
            }
            if (seg.Length == 4 && seg[2] == "i18n")
            {
                if (!I18nPacks.TryGetValue(seg[3], out var pack)) return (404, Detail("No pack for this language"));
                var o = new JsonObject();
                foreach (var kv in pack) o[kv.Key] = kv.Value;
                return (200, o.ToJsonString());
            }
            if (route == "items" && method == "GET")
            {
                string sid = args.TryGetValue("steam_id", out string s) ? s : me;
                var list = new JsonArray();
                foreach (Item i in Items)
                    list.Add(new JsonObject { ["sku"] = i.Sku, ["item_id"] = i.ItemId, ["name"] = i.Name, ["price"] = i.Price, ["owned"] = Owned(sid).Contains(i.Sku) });
                return (200, new JsonObject { ["balance"] = Balance(sid), ["items"] = list }.ToJsonString());
            }
            if (seg.Length == 5 && seg[2] == "items" && seg[4] == "purchase" && method == "POST")
            {
                Item item = Items.FirstOrDefault(i => i.Sku == seg[3]);
                if (item == null) return (404, Detail("Item not found"));
                if (json?["price"] != null && (int)json["price"] != item.Price) return (409, "{\"error\":\"price_changed\"}");
                if (Owned(me).Contains(item.Sku)) return (409, Detail("Already owned"));
                if (Balance(me) < item.Price) return (402, Detail("Insufficient gold"));
                balance[me] = Balance(me) - item.Price;
                Owned(me).Add(item.Sku);
                return (200, new JsonObject { ["balance"] = balance[me] }.ToJsonString());
            }
            if (route == "title-ladders" && method == "GET")
            {
                string sid = args.TryGetValue("steam_id", out string s) ? s : me;
                var lines = new JsonArray();
                foreach (Ladder l in Ladders)
                {
                    var rungs = new JsonArray();
                    foreach (Rung r in l.Rungs)
                    {
                        Item i = Items.First(x => x.Sku == r.Sku);
                        rungs.Add(new JsonObject { ["sku"] = i.Sku, ["item_id"] = i.ItemId, ["name"] = i.Name, ["tier"] = r.Tier, ["price"] = i.Price, ["preview_color"] = r.Color,
                            ["owned"] = Owned(sid).Contains(i.Sku), ["active"] = activeTitle.TryGetValue(sid, out string a) && a == i.Sku });
                    }
                    lines.Add(new JsonObject { ["line"] = l.Line, ["name"] = l.Name, ["max_tier"] = l.Rungs.Max(r => r.Tier), ["rungs"] = rungs });
                }
                return (200, new JsonObject { ["lines"] = lines }.ToJsonString());
            }
            if (route == "titles/active" && method == "POST")
            {
                int id = json?["item_id"] != null ? (int)json["item_id"] : 0;
                Item item = Items.FirstOrDefault(i => i.ItemId == id);
                if (item == null) return (404, Detail("Item not found"));
                if (!Owned(me).Contains(item.Sku)) return (403, Detail("You don't own this title"));
                activeTitle[me] = item.Sku;
                return (200, new JsonObject { ["active"] = item.Sku }.ToJsonString());
            }
            // A player's data, kept per player; a player starts at 1000 with no games, no one
            // blocked and no admin flag. A player who never signed in is not found.
            if (seg.Length == 5 && seg[2] == "players" && method == "GET")
            {
                string sid = seg[3];
                if (!sessions.ContainsValue(sid)) return (404, Detail("Player not found"));
                switch (seg[4])
                {
                    case "stats":
                        var (rating, wins, losses) = stats.TryGetValue(sid, out var st) ? st : (1000, 0, 0);
                        return (200, new JsonObject { ["steam_id"] = sid, ["rating"] = rating, ["wins"] = wins, ["losses"] = losses }.ToJsonString());
                    case "matches": return (200, new JsonObject { ["matches"] = new JsonArray(PerPlayer(matches, sid).Select(m => (JsonNode)m.DeepClone()).ToArray()) }.ToJsonString());
                    case "blocked": return (200, new JsonObject { ["blocked"] = new JsonArray(PerPlayer(blockedBy, sid).Select(b => (JsonNode)b).ToArray()) }.ToJsonString());
                    case "admin": return (200, new JsonObject { ["admin"] = admins.Contains(sid) }.ToJsonString());
                }
            }
            if (route == "chat" && method == "POST")
            {
                string text = Str(json, "text");
                if (json?["quick_id"] != null)
                {
                    int id = (int)json["quick_id"];
                    if (id < 0 || id >= QuickPhrases.Count) return (400, Detail("Unknown quick chat"));
                    text = QuickPhrases[id].Text;
                }
                if (text.Trim().Length == 0) return (400, Detail("Message can't be empty"));
                var m = new JsonObject { ["id"] = chat.Count + 1, ["steam_id"] = me, ["name"] = Str(json, "name"), ["locale"] = Str(json, "locale"), ["text"] = text };
                chat.Add(m);
                return (200, new JsonObject { ["id"] = chat.Count }.ToJsonString());
            }
            if (route == "chat" && method == "GET")
            {
                int after = args.TryGetValue("after", out string a) && int.TryParse(a, out int n) ? n : 0;
                string locale = args.TryGetValue("locale", out string lc) ? lc : "";
                var list = new JsonArray();
                foreach (JsonObject m in chat)
                    if ((int)m["id"] > after && Str(m, "locale") == locale) list.Add(m.DeepClone());
                return (200, new JsonObject { ["messages"] = list }.ToJsonString());
            }
            // A page of the quick-chat wheel: its phrases with their ids.
            if (route == "chat/quick" && method == "GET")
            {
                string page = args.TryGetValue("page", out string pg) ? pg : "main";
                var list = new JsonArray();
                for (int i = 0; i < QuickPhrases.Count; i++)
                    if (QuickPhrases[i].Page == page) list.Add(new JsonObject { ["id"] = i, ["text"] = QuickPhrases[i].Text });
                return (200, new JsonObject { ["page"] = page, ["phrases"] = list }.ToJsonString());
            }
            return (404, Detail("Not found"));
        }

        // Team series as the queue placed them: a series assembles until its four seats have
        // confirmed their spawn, and is canceled (assembly_timeout) when that takes longer than
        // SeriesAssemblySeconds from its first state read. One disconnect report settles it: zero
        // totals as dc_incomplete, else dc_complete; a later report is ignored. The reports stay in
        // Received. The spectator check names the actors whose Steam id no session signed in.
        public int SeriesAssemblySeconds = 20;
        private readonly Dictionary<string, (DateTime first, string status, string reason)> series = new Dictionary<string, (DateTime, string, string)>();

        private (int, string) TeamSeries(string method, string[] seg, JsonObject json, string me)
        {
            if (seg[2] == "spectate")
            {
                var unknown = new JsonArray();
                foreach (JsonNode n in json?["actors"] as JsonArray ?? new JsonArray())
                    if (!sessions.ContainsValue(Str(n as JsonObject, "steam_id"))) unknown.Add(Int(n as JsonObject, "actor"));
                return (200, new JsonObject { ["status"] = "ok", ["unknown"] = unknown }.ToJsonString());
            }
            string id = seg[3];
            if (!series.TryGetValue(id, out var st))
            {
                // The queue numbers a team series by its room (series_N), whether or not its seats have left the queue since.
                if (!id.StartsWith("series_") || !int.TryParse(id.Substring(7), out int n) || n < 1 || n > rooms) return (404, Reason("unknown_series"));
                series[id] = st = (DateTime.UtcNow, "assembling", "");
            }
            int conf = Received.Where(r => r.Path == "/api/v1/team-series/" + id + "/spawn-confirm")
                .Select(r => { try { return JsonNode.Parse(r.Body)?["steam_id"]?.GetValue<string>(); } catch { return null; } })
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().Count();
            if (st.status == "assembling" && conf >= 4) st = (st.first, "active", "");
            else if (st.status == "assembling" && (DateTime.UtcNow - st.first).TotalSeconds >= SeriesAssemblySeconds) st = (st.first, "canceled", "assembly_timeout");
            series[id] = st;
            if (seg[4] == "state" && method == "GET")
                return (200, new JsonObject { ["series_id"] = id, ["status"] = st.status, ["reason"] = st.reason, ["confirmations"] = conf }.ToJsonString());
            if (seg[4] == "dc-report" && method == "POST")
            {
                if (Str(json, "reporter_steam_id") != me) return (403, Reason("not_your_seat"));
                if (Str(json, "dc_steam_id").Length == 0) return (400, Reason("malformed"));
                if (st.status != "assembling" && st.status != "active") return (200, new JsonObject { ["status"] = "ignored", ["series_status"] = st.status }.ToJsonString());
                bool zero = Int(json, "t1_points") == 0 && Int(json, "t2_points") == 0;
                series[id] = (st.first, zero ? "dc_incomplete" : "dc_complete", "");
                return (200, new JsonObject { ["status"] = "recorded", ["series_status"] = series[id].status }.ToJsonString());
            }
            return (404, Detail("Not found"));
        }

        // Queues pair their players into one room as soon as enough are queued: two for ranked,
        // four for teams, three for one-against-two, the lobby size for FFA.
        private (int, string) Queue(string method, string[] seg, JsonObject json, Dictionary<string, string> args, string me)
        {
            string mode = seg[3];
            int size = mode == "ranked" ? 2 : mode == "team" ? 4 : mode == "ovt" ? 3 : mode == "ffa" ? FfaLobbySize : 0;
            if (size == 0) return (404, Detail("Unknown queue"));
            if (!queues.TryGetValue(mode, out var queue)) queues[mode] = queue = new List<string>();
            string sid = Str(json, "steam_id");
            if (sid.Length == 0) sid = args.TryGetValue("steam_id", out string s) && s.Length > 0 ? s : me;
            string action = seg.Length > 4 ? seg[4] : "";
            if (method == "POST" && action == "join")
            {
                assigned.Remove((mode, sid));
                if (!queue.Contains(sid)) queue.Add(sid);
                if (queue.Count >= size)
                {
                    string room = mode + "_" + (++rooms) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    string lobby = mode == "ffa" ? NewFfaLobby(room, queue.Take(size)) : "";
                    for (int i = 0; i < size; i++)
                        assigned[(mode, queue[i])] = new Assignment { Room = room, Region = Region, Slot = i, SeriesId = mode == "team" ? "series_" + rooms : "", Lobby = lobby };
                    queue.RemoveRange(0, size);
                }
                return (200, "{\"status\":\"queued\"}");
            }
            if (method == "POST" && action == "leave")
            {
                queue.Remove(sid);
                // An empty id leaves for the whole lobby the caller was placed in.
                if (Str(json, "steam_id").Length == 0 && assigned.TryGetValue((mode, sid), out var mine))
                    foreach (var key in assigned.Where(k => k.Value.Room == mine.Room).Select(k => k.Key).ToList()) assigned.Remove(key);
                assigned.Remove((mode, sid));
                return (200, "{\"status\":\"left\"}");
            }
            if (method == "GET" && action == "count") return (200, new JsonObject { ["count"] = queue.Count }.ToJsonString());
            if (method == "GET" && action == "")
            {
                var o = new JsonObject { ["queued"] = queue.Count, ["max_players"] = size, ["region_guard"] = false, ["extra_pick"] = false };
                if (assigned.TryGetValue((mode, sid), out var a))
                {
                    o["status"] = "matched"; o["room"] = a.Room; o["region"] = a.Region; o["slot"] = a.Slot; o["series_id"] = a.SeriesId;
                    if (mode == "ffa") { o["lobby_id"] = a.Lobby; o["assembly"] = 1; o["readmit"] = 1; }
                    // Team rooms hold a leaver's seat; the roster names who was placed there.
                    if (mode == "team" || mode == "ovt")
                    {
                        o["hold"] = true;
                        o["roster"] = new JsonArray(assigned.Where(k => k.Key.Item1 == mode && k.Value.Room == a.Room).OrderBy(k => k.Value.Slot)
                            .Select(k => (JsonNode)new JsonObject { ["steam_id"] = k.Key.Item2 }).ToArray());
                    }
                }
                // A queued team or 1v2 player whose seat is held is offered it back.
                else if ((mode == "team" || mode == "ovt") && queue.Contains(sid) && Mine(sid, mode, DateTime.UtcNow) is JsonObject held)
                {
                    foreach (var kv in held) o[kv.Key] = kv.Value?.DeepClone();
                    o["status"] = "readmissible";
                }
                else o["status"] = queue.Contains(sid) ? "queued" : "idle";
                if (mode == "ffa" && Offer(sid) is JsonObject offer) foreach (var kv in offer) o[kv.Key] = kv.Value?.DeepClone();
                return (200, o.ToJsonString());
            }
            return (404, Detail("Not found"));
        }

        // FFA lobbies: a lobby is made when the FFA queue fills, its seats numbered as placed. A
        // presence census from the lobby's room holds the seat of each member missing from it
        // for FfaHoldSeconds under a new round n, and so does a member's own ask for its offer
        // (a client asks once it is out of the lobby's room); while held and unclaimed the seat
        // is offered for readmission; a claim gets the seat's token and the room (and the queue's
        // poll answers it matched there); a bind from the room admits it late (kind "r") into the
        // lobby's game, and its entry ends the hold. A hold that ends before the bind releases the
        // seat, and later steps are refused "hold_lapsed".
        public int FfaHoldSeconds = 30;

        private sealed class FfaSeat
        {
            public string SteamId;
            public int Slot, N, Actor;
            public DateTime? HeldUntil;
            public bool Claimed, Bound, Released;
        }

        private sealed class FfaLobby
        {
            public string Id, Room, Region;
            public int Game = 1;
            public List<FfaSeat> Seats = new List<FfaSeat>();
        }

        private readonly Dictionary<string, FfaLobby> ffaLobbies = new Dictionary<string, FfaLobby>();

        private string NewFfaLobby(string room, IEnumerable<string> members)
        {
            var l = new FfaLobby { Id = "lobby_" + Guid.NewGuid().ToString("N").Substring(0, 12), Room = room, Region = Region };
            foreach (string sid in members) l.Seats.Add(new FfaSeat { SteamId = sid, Slot = l.Seats.Count });
            ffaLobbies[l.Id] = l;
            return l.Id;
        }

        // A held seat whose hold ran out before it was bound is released for good.
        private static bool Lapsed(FfaSeat s)
        {
            if (s.HeldUntil != null && !s.Bound && DateTime.UtcNow >= s.HeldUntil) s.Released = true;
            return s.Released;
        }

        // A seat neither held nor given up is held anew.
        private void Hold(FfaSeat s)
        {
            if (s.HeldUntil != null || s.Released) return;
            s.N++; s.HeldUntil = DateTime.UtcNow.AddSeconds(FfaHoldSeconds); s.Claimed = s.Bound = false;
        }

        private static int HoldLeft(FfaSeat s) => s.HeldUntil == null ? 0 : Math.Max(0, (int)Math.Ceiling((s.HeldUntil.Value - DateTime.UtcNow).TotalSeconds));

        // A player's lobby is the newest one the queue placed it in.
        private (FfaLobby, FfaSeat) SeatOf(string sid)
        {
            foreach (FfaLobby l in ffaLobbies.Values.Reverse())
                foreach (FfaSeat s in l.Seats)
                    if (s.SteamId == sid) return (l, s);
            return (null, null);
        }

        private JsonObject Offer(string sid)
        {
            var (l, s) = SeatOf(sid);
            if (s == null || s.HeldUntil == null || s.Claimed || Lapsed(s)) return null;
            return new JsonObject { ["readmissible"] = 1, ["lobby_id"] = l.Id, ["slot"] = s.Slot, ["n"] = s.N, ["hold_s"] = HoldLeft(s) };
        }

        private static JsonArray Holds(FfaLobby l, string except)
        {
            var holds = new JsonArray();
            foreach (FfaSeat s in l.Seats)
                if (s.SteamId != except && s.HeldUntil != null && !Lapsed(s))
                    holds.Add(new JsonObject { ["slot"] = s.Slot, ["hold_s"] = HoldLeft(s) });
            return holds;
        }

        private (int, string) Ffa(string method, string[] seg, JsonObject json, Dictionary<string, string> args, string me)
        {
            string route = string.Join("/", seg.Skip(3));
            string sid = args.TryGetValue("steam_id", out string q) && q.Length > 0 ? q : me;
            if (method == "GET" && route == "readmit/offer")
            {
                var (_, left) = SeatOf(sid);
                if (left != null) Hold(left);
                return (200, (Offer(sid) ?? new JsonObject { ["readmissible"] = 0 }).ToJsonString());
            }
            if (method == "GET" && route == "state")
            {
                var (mine, _) = SeatOf(sid);
                return (200, new JsonObject { ["lobby_id"] = mine?.Id, ["game"] = mine?.Game ?? 0, ["holds"] = mine != null ? Holds(mine, sid) : new JsonArray() }.ToJsonString());
            }
            if (seg.Length != 6 || seg[3] != "lobby" || method != "POST") return (404, Detail("Not found"));
            if (!ffaLobbies.TryGetValue(seg[4], out FfaLobby lobby))
                return seg[5] == "readmit" ? Readmit(new JsonObject { ["status"] = "refused", ["reason"] = "lobby_closed" }) : (404, Detail("No such lobby"));
            FfaSeat seat = lobby.Seats.FirstOrDefault(x => x.SteamId == me);
            if (seg[5] == "presence")
            {
                if (seat == null) return (403, Detail("not_in_lobby"));
                var present = new Dictionary<string, int>();
                foreach (JsonNode p in json?["present"] as JsonArray ?? new JsonArray())
                    present[Str(p as JsonObject, "steam_id")] = (int?)p?["actor"] ?? 0;
                var seen = new JsonArray();
                foreach (FfaSeat s in lobby.Seats)
                {
                    if (present.TryGetValue(s.SteamId, out int actor))
                    {
                        if (s.Bound) { s.HeldUntil = null; seen.Add(new JsonObject { ["actor"] = actor }); }
                    }
                    else Hold(s);
                }
                return (200, new JsonObject { ["seen"] = seen, ["holds"] = Holds(lobby, null) }.ToJsonString());
            }
            // An arrival in the lobby's room is admitted into its game; attempts and failures are kept.
            if (seg[5] == "arrived")
                return seat == null ? (403, Detail("not_in_lobby")) : (200, new JsonObject { ["status"] = "admitted", ["game"] = lobby.Game }.ToJsonString());
            // The lane's attempts and failures are kept in Received.
            if (seg[5] == "attempt" || seg[5] == "failed") return (200, "{\"ok\":true}");
            if (seg[5] != "readmit") return (404, Detail("Not found"));
            string step = Str(json, "step");
            int n = (int?)json?["n"] ?? 0, act = (int?)json?["actor"] ?? 0;
            if (seat == null) return Readmit(new JsonObject { ["status"] = "refused", ["reason"] = "other_lobby" });
            var o = new JsonObject { ["n"] = seat.N, ["slot"] = seat.Slot };
            if (step == "decline")
            {
                seat.Released = true;
                o["status"] = "declined";
                return Readmit(o);
            }
            o["status"] = "refused";
            // The entry is taken once bound, even after the room's census has seen the seat back.
            if (n != seat.N) o["reason"] = "not_held";
            else if (step == "entered" && seat.Bound)
            {
                seat.HeldUntil = null; seat.Claimed = false;
                o["status"] = "entered";
            }
            else if (seat.HeldUntil == null) o["reason"] = "not_held";
            else if (Lapsed(seat)) o["reason"] = "hold_lapsed";
            else if (step == "claim")
            {
                seat.Claimed = true;
                assigned[("ffa", me)] = new Assignment { Room = lobby.Room, Region = lobby.Region, Slot = seat.Slot, SeriesId = "", Lobby = lobby.Id };
                o["status"] = "claimed"; o["token"] = Guid.NewGuid().ToString("N"); o["room"] = lobby.Room; o["region"] = lobby.Region; o["hold_s"] = HoldLeft(seat);
            }
            else if (step == "bind" && seat.Claimed && act > 0)
            {
                seat.Bound = true; seat.Actor = act;
                o["status"] = "admitted_late"; o["kind"] = "r"; o["game"] = lobby.Game; o["actor"] = act;
            }
            else o["reason"] = "not_held";
            return Readmit(o);
        }

        private static (int, string) Readmit(JsonObject o) => (200, new JsonObject { ["readmit"] = o }.ToJsonString());

        // === Match games and the team seat hold ===
        // A game is numbered when its room's master starts it; a seat left in a team game is held
        // for HoldSeconds, found by room and by the leaver's id while live, and moves through
        // opened, claimed (the leaver takes a token), bound (a survivor's beat saw the leaver's
        // actor) and entered, or closes when ended or out of time. Each step raises its seq.
        public int HoldSeconds = 60;

        private sealed class HoldRec
        {
            public string Id, RequestId, Mode, Room, Game, Held, Opener, Secret, ClosedReason;
            public int Slot, Team, Seq = 1, BoundActor;
            public string State = "opened";
            public DateTime Deadline, ClaimedAt;
            public DateTime? ClosedAt;
            public bool Live => State == "opened" || State == "claimed" || State == "bound";
        }

        // A survivor's last beat in a room: when, and the actors it saw with their ids.
        private sealed class BeatRec
        {
            public DateTime At;
            public Dictionary<int, string> Seen = new Dictionary<int, string>();
        }

        private readonly Dictionary<string, string> gameRooms = new Dictionary<string, string>();
        private readonly List<HoldRec> holds = new List<HoldRec>();
        private readonly Dictionary<(string room, string sender), BeatRec> beats = new Dictionary<(string, string), BeatRec>();
        private readonly Dictionary<string, string> boundaryDigests = new Dictionary<string, string>();

        private (int, string) Match(string method, string[] seg, JsonObject json, Dictionary<string, string> args, string me)
        {
            DateTime now = DateTime.UtcNow;
            foreach (HoldRec x in holds.Where(x => x.Live && now >= x.Deadline)) Close(x, "expired", now);
            string route = string.Join("/", seg.Skip(3));
            // Only the session's own seat acts: the id in the body or the query is the caller's.
            string sid = json != null ? Str(json, json.ContainsKey("opener_steam_id") ? "opener_steam_id" : "steam_id")
                : args.TryGetValue("steam_id", out string q) ? q : "";
            if (sid != me) return (403, Reason("not_your_seat"));
            if (route == "game/start" && method == "POST")
            {
                string room = Str(json, "room");
                if (room.Length == 0) return (400, Reason("malformed"));
                string g = "g" + (gameRooms.Count + 1) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                gameRooms[g] = room;
                return (200, new JsonObject { ["game_id"] = g }.ToJsonString());
            }
            if (route == "hold/beat" && method == "POST")
            {
                string room = Str(json, "room");
                if (room.Length == 0) return (400, Reason("malformed"));
                var beat = new BeatRec { At = now };
                foreach (JsonNode n in json["seen"] as JsonArray ?? new JsonArray())
                    if (n?["actor"] != null) beat.Seen[(int)n["actor"]] = Str(n as JsonObject, "u_id");
                beats[(room, me)] = beat;
                if (Str(json, "boundary_digest").Length > 0) boundaryDigests[room] = Str(json, "boundary_digest");
                return (200, "{\"status\":\"ok\"}");
            }
            if (route == "hold/open" && method == "POST")
            {
                string rid = Str(json, "request_id"), mode = Str(json, "mode"), room = Str(json, "room"), g = Str(json, "game_id"), held = Str(json, "held_steam_id");
                HoldRec h = holds.FirstOrDefault(x => rid.Length > 0 && x.RequestId == rid && x.Opener == me);
                if (h == null)
                {
                    int slot = Int(json, "slot"), team = Int(json, "team");
                    if ((mode != "team" && mode != "ovt") || held.Length == 0 || slot < 0 || team < 0) return (400, Reason("malformed"));
                    // The open is signed with the opener's evidence key over the hold's canonical fields.
                    string canonical = "hold-open:" + mode + ":" + room + ":" + g + ":" + held + ":" + slot + ":" + team + ":" + me;
                    using (var mac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(evidenceKeys.TryGetValue(me, out string key) ? key : "")))
                        if (key == null || Str(json, "hmac") != Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant())
                            return (403, Reason("bad_signature"));
                    if (!gameRooms.TryGetValue(g, out string gameRoom) || gameRoom != room) return (200, Refused("unknown_game"));
                    if (holds.Any(x => x.Room == room && x.Game == g && x.Slot == slot)) return (200, Refused("already_held"));
                    h = new HoldRec { Id = "hold_" + (holds.Count + 1), RequestId = rid, Mode = mode, Room = room, Game = g, Held = held, Opener = me,
                        Slot = slot, Team = team, Deadline = now.AddSeconds(HoldSeconds) };
                    holds.Add(h);
                }
                return (200, new JsonObject { ["status"] = "opened", ["hold_id"] = h.Id, ["seq"] = h.Seq, ["hold_s"] = HoldSeconds }.ToJsonString());
            }
            if (route == "hold/mine" && method == "GET")
                return (200, (Mine(me, null, now) ?? new JsonObject { ["readmissible"] = false }).ToJsonString());
            if (route == "hold/by-room" && method == "GET")
            {
                string room = args.TryGetValue("room", out string r) ? r : "", g = args.TryGetValue("game_id", out string gg) ? gg : "";
                HoldRec h = holds.LastOrDefault(x => x.Live && x.Room == room && x.Game == g);
                return h == null ? (404, Reason("no_hold")) : (200, StateOf(h, now));
            }
            if (seg.Length != 6 || seg[3] != "hold") return (404, Detail("Not found"));
            HoldRec hold = holds.FirstOrDefault(x => x.Id == seg[4]);
            if (hold == null) return (404, Reason("no_hold"));
            switch (method + " " + seg[5])
            {
                case "GET state":
                    return (200, StateOf(hold, now));
                case "POST end":
                    if (me != hold.Held && me != hold.Opener && !beats.ContainsKey((hold.Room, me))) return (403, Reason("not_in_room"));
                    if (hold.Live) Close(hold, Str(json, "reason").Length > 0 ? Str(json, "reason") : "refused", now);
                    return (200, StateOf(hold, now));
                case "POST claim":
                    if (me != hold.Held) return (403, Reason("not_your_seat"));
                    if (hold.State != "opened" && hold.State != "claimed") return (409, Reason(hold.ClosedReason ?? "not_open"));
                    hold.Secret = Guid.NewGuid().ToString("N");
                    hold.State = "claimed"; hold.Seq++; hold.ClaimedAt = now;
                    var roster = new JsonArray();
                    foreach (string id in new[] { hold.Opener, hold.Held }.Concat(beats.Keys.Where(k => k.room == hold.Room).Select(k => k.sender)).Distinct())
                        roster.Add(new JsonObject { ["steam_id"] = id });
                    return (200, new JsonObject { ["status"] = "claimed", ["token"] = hold.Secret, ["room_name"] = hold.Room, ["room_region"] = Region,
                        ["slot"] = hold.Slot, ["team"] = hold.Team, ["game_id"] = hold.Game, ["hold"] = true, ["series_id"] = "",
                        ["boundary_digest"] = boundaryDigests.TryGetValue(hold.Room, out string bd) ? bd : null, ["roster"] = roster, ["series_tally"] = Tally() }.ToJsonString());
                case "POST bind":
                    if (me != hold.Held) return (403, Reason("not_your_seat"));
                    int actor = Int(json, "actor");
                    if (hold.State == "bound" && hold.BoundActor == actor) return (200, "{\"status\":\"bound\"}");
                    if (hold.State != "claimed") return (409, Reason(hold.ClosedReason ?? "not_claimed"));
                    // Bound only once another seat's beat, sent after the claim, saw this actor as the leaver.
                    if (!beats.Any(b => b.Key.room == hold.Room && b.Key.sender != me && b.Value.At >= hold.ClaimedAt
                        && b.Value.Seen.TryGetValue(actor, out string uid) && uid == me)) return (409, Reason("uncorroborated"));
                    hold.State = "bound"; hold.Seq++; hold.BoundActor = actor;
                    return (200, "{\"status\":\"bound\"}");
                case "POST entered":
                    if (me != hold.Held) return (403, Reason("not_your_seat"));
                    if (hold.State != "bound") return (409, Reason(hold.ClosedReason ?? "not_bound"));
                    if (Str(json, "game_id") != hold.Game || Int(json, "actor") != hold.BoundActor) return (409, Reason("mismatch"));
                    hold.State = "entered"; hold.Seq++;
                    return (200, "{\"status\":\"entered\"}");
            }
            return (404, Detail("Not found"));
        }

        // The player's seat held and not yet bound (of the queue's mode, when given), as a readmit offer.
        private JsonObject Mine(string sid, string mode, DateTime now)
        {
            HoldRec h = holds.LastOrDefault(x => x.Held == sid && (x.State == "opened" || x.State == "claimed") && now < x.Deadline && (mode == null || x.Mode == mode));
            if (h == null) return null;
            return new JsonObject { ["readmissible"] = true, ["hold_id"] = h.Id, ["mode"] = h.Mode, ["room_name"] = h.Room, ["room_region"] = Region,
                ["slot"] = h.Slot, ["team"] = h.Team, ["hold_s"] = Left(h, now), ["series_tally"] = Tally() };
        }

        private static void Close(HoldRec h, string reason, DateTime now)
        {
            h.State = "closed"; h.Seq++; h.ClosedAt = now; h.ClosedReason = reason;
        }

        private static int Left(HoldRec h, DateTime now) => Math.Max(0, (int)Math.Ceiling((h.Deadline - now).TotalSeconds));

        // No route tells the stand-in who won a game, so every series stands at 0-0.
        private static JsonArray Tally() => new JsonArray(0, 0);

        private static string StateOf(HoldRec h, DateTime now)
        {
            var o = new JsonObject { ["hold_id"] = h.Id, ["game_id"] = h.Game, ["state"] = h.State, ["seq"] = h.Seq,
                ["deadline_s"] = h.Live ? Left(h, now) : 0, ["bound_actor"] = h.BoundActor };
            if (h.ClosedAt != null) { o["closed_at"] = h.ClosedAt.Value.ToString("o"); o["closed_reason"] = h.ClosedReason; }
            // The survivors check the leaver's token against its hash.
            if (h.Secret != null)
                o["verifier"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(h.Secret))).ToLowerInvariant();
            return o.ToJsonString();
        }

        private static int Int(JsonObject o, string key)
        {
            try { return o?[key]?.GetValue<int>() ?? -1; } catch { return -1; }
        }

        private static string Reason(string r) => new JsonObject { ["reason"] = r }.ToJsonString();

        private static string Refused(string r) => new JsonObject { ["status"] = "refused", ["reason"] = r }.ToJsonString();

        private int Balance(string sid) => balance.TryGetValue(sid, out int b) ? b : 0;

        private HashSet<string> Owned(string sid)
        {
            if (!owned.TryGetValue(sid, out var set)) owned[sid] = set = new HashSet<string>();
            return set;
        }

        private static string Str(JsonObject o, string key)
        {
            try { return o?[key]?.GetValue<string>() ?? ""; } catch { return ""; }
        }

        private static string Detail(string d) => new JsonObject { ["detail"] = d }.ToJsonString();
    }
}
