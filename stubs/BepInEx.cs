/*
 * Stand-in for the BepInEx mod loader, not the loader itself: the plugin attribute, the plugin
 * base class with its config file and log, and the chainloader that loads BepInEx/plugins/.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }
    }

    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + source + "] " + data);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); } }
    }

    /// <summary>
    /// Loads every dll in BepInEx/plugins/ and adds each BepInPlugin class to a GameObject of its
    /// own, which runs its Awake; then the config that Awake bound is written.
    /// </summary>
    internal static class Chainloader
    {
        /// <summary>
        /// Plugins load in the file-name order of their dlls. BepInEx instead orders plugins by
        /// their declared dependencies and adds them all to one shared manager GameObject.
        /// </summary>
        internal static void Start()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "plugins"), "*.dll").OrderBy(f => f))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    ((BaseUnityPlugin)new GameObject { name = info.Name }.AddComponent(type)).Config.Save();
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The plugin's .cfg file: [Section], "## description" and "Key = value" lines. A value found
    /// in the file wins over the default; Save writes every bound entry back.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<Entry> entries = new List<Entry>();

        private sealed record Entry(string Section, string Key, string Description, Func<object> Value);

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) fileValues[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry, so Save writes that key
        /// twice; BepInEx returns the entry it already has. Nothing is written here at Bind time
        /// either, whereas BepInEx saves the file when an entry is bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (fileValues.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(new Entry(section, key, description, () => entry.Value));
            return entry;
        }

        /// <summary>
        /// Each entry gets only its description line. BepInEx also writes a file header plus
        /// setting-type and default-value lines.
        /// </summary>
        internal void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, Entry> group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (Entry e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + Convert.ToString(e.Value(), CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
