// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap),
// written from the plug-in's calls. Not BepInEx. Chainloader.LoadPlugin does the host's part:
// it registers a plug-in's info and adds the plug-in to a manager object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Unlike BepInEx 5, which builds a new PluginInfo for a GUID it has not registered,
            // this indexer throws unless Chainloader.LoadPlugin registered the type first.
            Info = Chainloader.PluginInfos[meta.GUID];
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

        public static BaseUnityPlugin LoadPlugin(Type type, GameObject manager)
        {
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)typeof(GameObject).GetMethod(nameof(GameObject.AddComponent))
                .MakeGenericMethod(type).Invoke(manager, null);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public List<string> Lines { get; } = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    // A plain .cfg file: [Section] headers, "## description" lines and "Key = value" lines.
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string description, Func<string> value)> entries =
            new List<(string, string, string, Func<string>)>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        /// <summary>
        /// saveOnInit is ignored, so the file is first written by Bind, while BepInEx saves at once
        /// when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry, which is then written twice,
        /// where BepInEx returns the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (stored.TryGetValue(section + "." + key, out var text))
                entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        /// <summary>
        /// Values read from the file but never bound are dropped on save, unlike BepInEx, which
        /// keeps them.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.description, e.key + " = " + e.value() });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            this.file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Saves on every set and raises no SettingChanged event, where BepInEx skips an equal
            // value and notifies listeners.
            set { this.value = value; file.Save(); }
        }
    }
}
