// The example host: does BepInEx's and Unity's part and no more. It roots BepInEx's Paths in a
// folder, registers the plugin as the chainloader would, starts the API server stand-in and points
// the mod's ApiBaseUrl at it, creates the plugin's object (Awake runs),
// steps frames (pressing the keys it is given) and quits; the plugin's log lines reach the
// console as they are written.
using System;
using System.IO;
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
        public static Plugin Start(string bepInExRoot)
        {
            Paths.SetRoot(bepInExRoot);
            File.Delete(LogPath);
            Server = new ApiServer.ApiServer();
            Server.Start();
            SetApiBaseUrl(Server.BaseUrl);
            BepInPlugin meta = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = typeof(Plugin).Assembly.Location };
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }

        // The mod's config entry, written into its config file before Awake binds it.
        private static void SetApiBaseUrl(string url)
        {
            string cfg = Path.Combine(Paths.ConfigPath, "com.competitiverounds.mod.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            var lines = new System.Collections.Generic.List<string>(File.Exists(cfg) ? File.ReadAllLines(cfg) : new string[0]);
            lines.RemoveAll(l => l.TrimStart().StartsWith("ApiBaseUrl", StringComparison.Ordinal));
            int api = lines.IndexOf("[Api]");
            if (api < 0) { lines.Add("[Api]"); api = lines.Count - 1; }
            lines.Insert(api + 1, "ApiBaseUrl = " + url);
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

        // Arguments after the seconds are keys (Unity's KeyCode names), pressed one a second from
        // the first second on, as a player would press them.
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "competitiverounds-example", "BepInEx");
            float seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 5f;
            Start(root);
            // The game's main menu, where the mod adds its entry.
            new GameObject("MainMenu").AddComponent<MainMenuHandler>();
            int pressed = 0;
            for (float t = 0f; t < seconds && Application.isPlaying; t += 1f / 60f)
            {
                if (args.Length > 2 + pressed && t >= pressed + 1f)
                    Input.PressKey(Enum.Parse<KeyCode>(args[2 + pressed++], true));
                EngineLoop.Step();
            }
            Application.Quit();
            Server.Stop();
            Console.WriteLine("(log kept in " + LogPath + ")");
            return 0;
        }
    }
}
