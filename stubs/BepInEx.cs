// Stand-in for the BepInEx mod loader (it can't be had here): plug-in attributes and base class,
// the config file that is written to and read back from <ConfigPath>/<Guid>.cfg, and logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public static class Paths
    {
        // The host sets it before loading plug-ins.
        public static string ConfigPath { get; set; } = "config";
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T Default;

        public T Value
        {
            get { return _value; }
            set { _value = value; ConfigFile.Save(); }
        }

        public override Type SettingType { get { return typeof(T); } }
        internal override string DefaultText { get { return Write(Default); } }
        public override string GetSerializedValue() { return Write(_value); }

        // A value that doesn't convert keeps the current one, as the loader does.
        public override void SetSerializedValue(string value)
        {
            try { _value = Read(value); }
            catch (Exception) { }
        }

        internal void Load(string text) { SetSerializedValue(text); }

        private static string Write(T v)
        {
            if (typeof(T) == typeof(bool)) return v.ToString().ToLowerInvariant();
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static T Read(string text)
        {
            if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
            return (T)Convert.ChangeType(text.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        internal void SetInitial(T value) { _value = value; }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;
        private readonly string ConfigFilePath;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            Reload();
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries.First(e => e.Section == section && e.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description, Default = defaultValue };
            entry.SetInitial(defaultValue);
            string text;
            if (_read.TryGetValue(section + "\n" + key, out text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again; bound entries take the values found in it.
        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in _entries)
            {
                string text;
                if (_read.TryGetValue(e.Section + "\n" + e.Key, out text)) e.SetSerializedValue(text);
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n')
                        .Append("# Setting type: ").Append(e.SettingType.Name).Append('\n')
                        .Append("# Default value: ").Append(e.DefaultText).Append('\n')
                        .Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
    }

    // Prints each message to the console, as the loader's console does.
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
            EventHandler<LogEventArgs> handler = LogEvent;
            if (handler != null) handler(this, new LogEventArgs(data, level, this));
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}
