// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin, its paths, config file and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// A string here; in BepInEx this is a System.Version parsed from the constructor's
        /// argument.
        /// </summary>
        public string Version { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }

        // Stand-in only: where the game's folder is; the host sets it before loading plugins.
        public static void SetGameRoot(string path) { GameRootPath = Path.GetFullPath(path); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, this stub fails with a NullReferenceException on
            // metadata.GUID, while BepInEx throws an InvalidOperationException that names the
            // missing attribute.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object Default;

        internal abstract object Boxed { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it, while in BepInEx the setter raises SettingChanged and
        /// saves the file while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }

        internal override object Boxed { get { return Value; } set { Value = (T)value; } }
        internal override Type SettingType { get { return typeof(T); } }
    }

    // A BepInEx-style .cfg file: [Section] headers, each entry with its description, type and default as
    // comments, then "Key = value". Bind takes a value already in the file and writes every entry back.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private Dictionary<string, string> _values;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            _values = Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key adds another entry here, while BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Default = defaultValue, Value = defaultValue };
            _entries.Add(entry);
            if (_values.TryGetValue(section + "." + key, out string text) && TryParse(text, typeof(T), out object value))
                entry.Value = (T)value;
            Save();
            return entry;
        }

        // Re-reads the file and sets each bound entry to the value it holds there.
        public void Reload()
        {
            _values = Read();
            foreach (ConfigEntryBase entry in _entries)
                if (_values.TryGetValue(entry.Section + "." + entry.Key, out string text) && TryParse(text, entry.SettingType, out object value))
                    entry.Boxed = value;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            foreach (string section in Sections())
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in _entries.FindAll(e => e.Section == section))
                {
                    text.AppendLine().AppendLine("## " + entry.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Format(entry.Default));
                    text.AppendLine(entry.Key + " = " + Format(entry.Boxed));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private List<string> Sections()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            return sections;
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line == "") continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    values[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return values;
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Vector3 v:
                    return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(Vector3))
            {
                string[] parts = text.Trim('{', '}').Split(',');
                var v = new float[3];
                if (parts.Length != 3) return false;
                for (int i = 0; i < 3; i++)
                    if (!float.TryParse(parts[i].Substring(parts[i].IndexOf(':') + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
                value = new Vector3(v[0], v[1], v[2]);
            }
            return value != null;
        }
    }
}

namespace BepInEx.Logging
{
    // Prints each line as BepInEx's console does: "[Info   :Source] message".
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// Writes straight to the console, while BepInEx's ManualLogSource only raises LogEvent for
        /// its registered listeners to write.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data); }
    }
}
