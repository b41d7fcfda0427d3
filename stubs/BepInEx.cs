// Stand-in for BepInEx, the mod loader that loads the plugin: its plugin attribute, the base class
// that gives a plugin its Logger and Config, a console logger and an .ini-style config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    // One console line a message: simulated time, level and source name.
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) =>
            Console.WriteLine($"[{Time.time,5:0.0}s {level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. A BepInEx entry raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    // Reads "key = value" lines under "[section]" headers; Bind takes the file's value, else the
    // default, and writes every bound entry back with its description.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly SortedDictionary<string, (string value, string description, string def)> _bound =
            new SortedDictionary<string, (string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A new entry is made on every call. BepInEx returns the entry already bound to the
            // same section and key.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "\n" + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T));
            _bound[section + "\n" + key] = (Convert.ToString(entry.Value), description, Convert.ToString(defaultValue));
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (var kv in _bound)
            {
                var parts = kv.Key.Split('\n');
                if (parts[0] != section) { section = parts[0]; lines.Add($"[{section}]"); lines.Add(""); }
                lines.Add("## " + kv.Value.description);
                lines.Add("# Default value: " + kv.Value.def);
                lines.Add($"{parts[1]} = {kv.Value.value}");
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
