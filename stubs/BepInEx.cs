// Stand-in for the BepInEx mod loader: a small working replacement of the parts the mod calls.
// The plug-in attribute, the plug-in base class with its Logger and Config, and the config file:
// `<GUID>.cfg` in the config folder, plain `[Section]` and `Key = Value` lines, read at Bind and
// written whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// ConfigPath has a public setter here, unlike BepInEx, where only the loader sets it.
    /// </summary>
    public static class Paths
    {
        /// <summary>The config folder; the host may point it elsewhere before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin leaves info null and fails here with
            // NullReferenceException. BepInEx instead refuses such a class with its own error.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to standard output. BepInEx instead hands log messages to its log
        /// listeners, such as its console and log file, in its own format.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string section, string key), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry holds the saved value when the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out var text))
                entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (var e in _entries) _saved[(e.Section, e.Key)] = e.Serialized;
            var sb = new StringBuilder();
            foreach (var section in _saved.Keys.Select(k => k.section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var pair in _saved.Where(p => p.Key.section == section))
                {
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.key);
                    if (entry != null) sb.Append(entry.Comment());
                    sb.Append(pair.Key.key).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }

        internal string Comment()
        {
            var sb = new StringBuilder();
            foreach (var line in (Description?.Description ?? "").Split('\n'))
                sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Default value: ").Append(DefaultSerialized).Append('\n');
            if (Description?.AcceptableValues != null) sb.Append("# ").Append(Description.AcceptableValues).Append('\n');
            return sb.ToString();
        }

        protected static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        /// <summary>Setting clamps to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        internal override string Serialized => ToText(_value);
        internal override string DefaultSerialized => ToText(_default);

        /// <summary>A saved text that does not read as a T leaves the default in place.</summary>
        internal void Load(string text)
        {
            try
            {
                object v = typeof(T) == typeof(string) ? text
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Clamp((T)v);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
        }

        private T Clamp(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that the minimum is below the maximum, unlike BepInEx, which
        /// throws ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            ((T)value).CompareTo(MinValue) < 0 ? MinValue : ((T)value).CompareTo(MaxValue) > 0 ? MaxValue : value;

        public override string ToString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }
}
