// Stand-in for the BepInEx loader assembly, not BepInEx itself: plugin metadata and base class,
// Paths rooted at a folder the host sets, the plugin registry, config entries kept in a .cfg
// file and log sources writing to LogOutput.log and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it on the
        /// attribute as the plugin's parsed Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        // The host sets the root (the game folder's BepInEx directory) before any plugin loads.
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");
        // The game folder holds the BepInEx folder and the player's data with its managed assemblies.
        public static string GameRootPath => Path.GetDirectoryName(BepInExRootPath);
        /// <summary>
        /// This stub always uses a folder named Game_Data; BepInEx takes the data folder from the
        /// game executable's own name.
        /// </summary>
        public static string ManagedPath => Path.Combine(GameRootPath, "Game_Data", "Managed");

        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info);
            Info = info ?? new PluginInfo { Metadata = meta };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // One line per call, as BepInEx's disk and console listeners write it.
        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null)
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        // Setting a value saves the file, as BepInEx does with SaveOnConfigSet.
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        // Booleans are written lower-case, as BepInEx writes them.
        internal string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> read = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<(string section, string key, Func<string> text)> entries = new List<(string, string, Func<string>)>();
        private readonly Dictionary<(string, string), object> bound = new Dictionary<(string, string), object>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // A key bound again gets the entry it already has, as BepInEx does.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // The description argument is ignored in this stub, so no comment lines are written
            // into the file; BepInEx writes the description and the default value above each key.
            if (bound.TryGetValue((section, key), out object existing)) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (read.TryGetValue(section, out var keys) && keys.TryGetValue(key, out string text))
            {
                try { value = (T)Parse(text, typeof(T)); } catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, value);
            entries.Add((section, key, () => entry.Text));
            bound[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // Reads "[Section]" headers and "Key = Value" lines; '#' starts a comment.
        public void Reload()
        {
            // In this stub, reloading refills only the raw text, and entries already bound keep
            // their values; BepInEx sets bound entries from the reloaded file.
            read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    if (!read.TryGetValue(name, out current)) read[name] = current = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
            foreach (var (section, keys) in read)
                foreach (var (key, text) in keys)
                    Section(sections, section)[key] = text;
            foreach (var (section, key, text) in entries)
                Section(sections, section)[key] = text();
            using (var w = new StreamWriter(ConfigFilePath))
            {
                foreach (var (section, keys) in sections)
                {
                    w.WriteLine("[" + section + "]");
                    foreach (var (key, text) in keys) w.WriteLine(key + " = " + text);
                    w.WriteLine();
                }
            }
        }

        private static SortedDictionary<string, string> Section(SortedDictionary<string, SortedDictionary<string, string>> all, string name)
        {
            if (!all.TryGetValue(name, out var s)) all[name] = s = new SortedDictionary<string, string>(StringComparer.Ordinal);
            return s;
        }
    }
}
