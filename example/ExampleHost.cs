// The example host: does BepInEx's and Unity's part and no more. It roots BepInEx's Paths in a
// folder, registers the plugin as the chainloader would, starts the API server stand-in and points
// the mod's ApiBaseUrl at it, creates the plugin's object (Awake runs),
// steps frames (pressing the keys it is given) and quits; the plugin's log lines reach the
// console as they are written.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CompetitiveRounds;
using UnityEngine;

namespace CompetitiveRounds.Example
{
    public static class ExampleHost
    {
        public static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public static ApiServer.ApiServer Server { get; private set; }

        // Loads the plugin as BepInEx does; the root folder stands for the game's BepInEx folder.
        public static Plugin Start(string bepInExRoot, bool consent = false)
        {
            Paths.SetRoot(bepInExRoot);
            File.Delete(LogPath);
            Server = new ApiServer.ApiServer();
            Server.Start();
            SetConfig("Api", "ApiBaseUrl", Server.BaseUrl);
            // A player who gave consent earlier: ranked goes into the queue at the start.
            if (consent) SetConfig("Privacy", "DataConsent", "true");
            BepInPlugin meta = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = typeof(Plugin).Assembly.Location };
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        // A mod config entry, written into its config file before Awake binds it.
        private static void SetConfig(string section, string key, string value)
        {
            string cfg = Path.Combine(Paths.ConfigPath, "com.competitiverounds.mod.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            var lines = new System.Collections.Generic.List<string>(File.Exists(cfg) ? File.ReadAllLines(cfg) : new string[0]);
            lines.RemoveAll(l => l.TrimStart().StartsWith(key + " ", StringComparison.Ordinal));
            int at = lines.IndexOf("[" + section + "]");
            if (at < 0) { lines.Add("[" + section + "]"); at = lines.Count - 1; }
            lines.Insert(at + 1, key + " = " + value);
            File.WriteAllLines(cfg, lines);
        }

        // The game's network side, as its scene has it for a queue run: the connection handler the
        // queue joiner connects through and the player assigner that spawns the local fighter;
        // false takes them away again.
        public static void GameNetwork(bool on)
        {
            foreach (var nch in UnityEngine.Object.FindObjectsOfType<NetworkConnectionHandler>()) UnityEngine.Object.Destroy(nch.gameObject);
            foreach (var pa in UnityEngine.Object.FindObjectsOfType<PlayerAssigner>()) UnityEngine.Object.Destroy(pa.gameObject);
            if (!on) return;
            new GameObject("NetworkConnectionHandler").AddComponent<NetworkConnectionHandler>();
            new GameObject("PlayerAssigner").AddComponent<PlayerAssigner>();
        }

        // Another player, signed in on the server stand-in and queued for the mode.
        private static void OtherQueuer(string mode, string steamId)
        {
            var (_, session) = Server.Call("POST", "/api/v1/session", "{\"steam_id\":\"" + steamId + "\",\"ticket\":\"ab\"}", null);
            string token = System.Text.Json.Nodes.JsonNode.Parse(session)?["token"]?.ToString();
            Server.Call("POST", "/api/v1/queue/" + mode + "/join", "{\"steam_id\":\"" + steamId + "\"}", token);
        }

        // A player's click on the showing object of that name (a button of the mod's menu).
        public static void Click(string name)
        {
            RectTransform rt = UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(t => t.gameObject.name == name);
            if (rt != null) Input.Click(rt.position + new Vector3(rt.sizeDelta.x / 2f, rt.sizeDelta.y / 2f, 0f));
        }

        // Arguments after the seconds are keys (Unity's KeyCode names) or the names of the menu's
        // buttons to click, one each half second once the host behaviour reads them (its start runs
        // 3 s in), as a player would press them. "queue" first makes it a queue run: consent given,
        // the game's network side, and a second player queued for ranked; "team" the same with three
        // others queued for 2v2.
        // "othermod" first gives consent and lists another BepInEx plugin beside the mod.
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "competitiverounds-example", "BepInEx");
            float seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 5f;
            bool team = args.Length > 2 && args[2] == "team";
            bool queue = args.Length > 2 && args[2] == "queue" || team;
            bool otherMod = args.Length > 2 && args[2] == "othermod";
            int keys = queue || otherMod ? 3 : 2;
            Start(root, queue || otherMod);
            if (otherMod)
                Chainloader.PluginInfos["com.example.othermod"] = new PluginInfo { Metadata = new BepInPlugin("com.example.othermod", "Other Mod", "1.0.0") };
            // The game's main menu, where the mod adds its entry.
            new GameObject("MainMenu").AddComponent<MainMenuHandler>();
            if (queue)
            {
                GameNetwork(true);
                if (!team) OtherQueuer("ranked", "76561190000000002");
                else foreach (string id in new[] { "76561190000000003", "76561190000000004", "76561190000000005" }) OtherQueuer("team", id);
            }
            int pressed = 0;
            const float KeysFrom = 3.5f;
            for (float t = 0f; t < seconds && Application.isPlaying; t += 1f / 60f)
            {
                if (args.Length > keys + pressed && t >= KeysFrom + pressed * 0.5f)
                {
                    string press = args[keys + pressed++];
                    if (Enum.TryParse(press, true, out KeyCode key)) Input.PressKey(key);
                    else Click(press);
                }
                EngineLoop.Step();
                // The server stand-in answers over real sockets while the queue run's frames pass.
                if (queue || otherMod) System.Threading.Thread.Sleep(2);
            }
            Application.Quit();
            Server.Stop();
            Console.WriteLine("(server stand-in received: " + string.Join(", ", Server.Received.Select(r => r.Method + " " + r.Path).Distinct()) + ")");
            Console.WriteLine("(log kept in " + LogPath + ")");
            return 0;
        }
    }
}
