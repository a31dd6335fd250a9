// Stands in for BepInEx (the mod loader): the [BepInPlugin] attribute, the IL2CPP BasePlugin,
// console log sources, and the plain-text .cfg config file with bound, range-clamped entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>()
                ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin] attribute.");
            Log = new ManualLogSource(info.Name);
            // The config folder is resolved from the current working directory. BepInEx puts
            // BepInEx/config under the game's root folder, whatever the working directory is.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        void Write(string level, object data)
        {
            Console.WriteLine($"[{level}:{sourceName}] {data}");
            Console.Out.Flush();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new();
        // Raw "Key = Value" text last read from disk, so a later Bind finds keys not yet bound.
        Dictionary<(string, string), string> stored;

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
            stored = Read();
            // Only creates a missing file: the file holds just bound keys, so saving now would empty it.
            if (saveOnInit && !File.Exists(this.path)) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (entries.Find(e => e.Section == section && e.Key == key) is { } bound) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text)) entry.SetText(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        // Rereads the file; an entry whose key is missing or whose value doesn't parse keeps its current value.
        // Doesn't write the file back, so the user's text stays as typed until the next save.
        public void Reload()
        {
            stored = Read();
            foreach (var e in entries)
                if (stored.TryGetValue((e.Section, e.Key), out var text)) e.SetText(text);
        }

        // Writes every bound entry, grouped by section in bind order; unbound keys from the file are dropped.
        public void Save()
        {
            // Keys read from the file but not bound are left out. BepInEx keeps them as orphaned
            // entries and writes them back. This stub also writes no file header and no type or
            // default-value notes.
            var sb = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]");
                foreach (var e in section)
                    sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "))
                      .Append(e.Key).Append(" = ").AppendLine(e.GetText());
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString());
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (line.IndexOf('=') is > 0 and var i) values[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        internal ConfigFile File { get; } = file;
        internal string Section { get; } = section;
        internal string Key { get; } = key;
        internal ConfigDescription Description { get; } = description;
        internal abstract string GetText();
        // Parses and clamps text from the file without saving; leaves the value alone if it doesn't parse.
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => value = Clamp(defaultValue);

        public T Value
        {
            get => value;
            // Every set writes the file, even when the value is unchanged, and no SettingChanged
            // event exists. BepInEx saves only when SaveOnConfigSet is on and raises
            // SettingChanged when the value changes.
            set { this.value = Clamp(value); File.Save(); }
        }

        T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v!) : v;

        internal override string GetText() => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
        };

        internal override void SetText(string text)
        {
            if (Parse(text) is T parsed) value = Clamp(parsed);
        }

        static object? Parse(string text)
        {
            var type = typeof(T);
            if (type == typeof(float)) return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
            if (type.IsEnum) return Enum.TryParse(type, text, out var e) ? e : null;
            try { return Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        internal string Description { get; } = description;
        internal AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        internal override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
