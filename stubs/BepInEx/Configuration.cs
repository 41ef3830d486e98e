/*
 * Stand-in for BepInEx.Configuration: a .cfg file of [Section] blocks with "Key = Value" lines.
 * Values already in the file win over the defaults given to Bind, and every change of an entry's
 * Value saves the whole file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _raw = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = "")
        {
            lock (_raw)
            {
                // A second Bind of the same key returns the entry already bound.
                if (_entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (_raw.TryGetValue((section, key), out var text))
                {
                    // Text that does not parse keeps the default with no log line, and only
                    // FormatException is caught here; BepInEx catches any parse failure and logs a
                    // warning.
                    try { entry.SetQuiet(ConfigEntry<T>.Parse(text)); } catch (FormatException) { }
                }
                _entries[(section, key)] = entry;
                _raw[(section, key)] = entry.Text;
                Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_raw)
            {
                string section = "";
                foreach (var line in File.ReadAllLines(ConfigFilePath))
                {
                    var l = line.Trim();
                    if (l.StartsWith("[") && l.EndsWith("]")) { section = l[1..^1]; continue; }
                    int eq = l.IndexOf('=');
                    if (l.Length == 0 || l.StartsWith("#") || eq < 0) continue;
                    // Only the raw text is refreshed, so entries already bound keep their values,
                    // while BepInEx's Reload also sets the file's values on bound entries.
                    _raw[(section, l[..eq].Trim())] = l[(eq + 1)..].Trim();
                }
            }
        }

        public void Save()
        {
            lock (_raw)
            {
                var sb = new StringBuilder();
                string? section = null;
                foreach (var kv in _raw.OrderBy(k => k.Key.Item1, StringComparer.Ordinal))
                {
                    if (kv.Key.Item1 != section)
                    {
                        section = kv.Key.Item1;
                        sb.Append('[').Append(section).AppendLine("]").AppendLine();
                    }
                    if (_entries.TryGetValue(kv.Key, out var e) && e.Description.Length > 0)
                        sb.Append("## ").AppendLine(e.Description);
                    sb.Append(kv.Key.Item2).Append(" = ").AppendLine(kv.Value).AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void Changed(ConfigEntryBase entry)
        {
            lock (_raw) _raw[(entry.Section, entry.Key)] = entry.Text;
            Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description.Replace("\n", " ");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Every set saves the whole file, even when the value is unchanged; BepInEx
                // ignores an unchanged value and saves only while SaveOnConfigSet is on.
                _file.Changed(this);
            }
        }

        internal void SetQuiet(T value) => _value = value;

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        internal static T Parse(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
