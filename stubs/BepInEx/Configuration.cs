// Stand-in for BepInEx.Configuration: a plug-in's .cfg file of [Section] and "Key = Value" lines.
// Bound values come from the file when present, else from their defaults, and the file is rewritten
// with every bound entry so that a user can edit it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        internal override object Clamp(object value)
        {
            T typed = (T)value;
            if (typed.CompareTo(MinValue) < 0) return MinValue;
            if (typed.CompareTo(MaxValue) > 0) return MaxValue;
            return typed;
        }

        internal override string Describe() { return "From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue); }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal object BoxedValue;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Read-only here; the ConfigEntry&lt;T&gt;.Value of BepInEx also has a setter that clamps
        /// the new value and raises SettingChanged.
        /// </summary>
        public T Value { get { return (T)BoxedValue; } }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// Takes only the path; the BepInEx constructor also takes whether to save the file on
        /// creation.
        /// </summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    int split = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.Length > 0 && line[0] != '#' && split > 0)
                        _stored[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A new entry is made on every call, so binding the same section and key twice writes
            // that key twice; BepInEx instead returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.Section = section;
            entry.Key = key;
            entry.Description = configDescription;
            entry.DefaultValue = defaultValue;
            object value = defaultValue;
            string text;
            if (_stored.TryGetValue(section + "\n" + key, out text))
            {
                try { value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            if (configDescription != null && configDescription.AcceptableValues != null) value = configDescription.AcceptableValues.Clamp(value);
            entry.BoxedValue = value;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries) if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    if (entry.Description != null) text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n');
                    if (entry.Description != null && entry.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(ToText(entry.BoxedValue)).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal static string ToText(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
