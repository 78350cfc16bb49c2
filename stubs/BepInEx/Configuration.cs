// Stand-in for BepInEx.Configuration: a ConfigFile that reads and writes its file ([Section], the
// description as a comment, "Key = value"), keeps each key it read and has not bound in the private
// property OrphanedEntries, clamps to AcceptableValueRange, takes no value outside an
// AcceptableValueList, writes Color as hex, honours SaveOnConfigSet and raises SettingChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Takes any section and key, while BepInEx throws on ones with leading or trailing
        /// whitespace or with characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that MinValue is below MaxValue, whereas BepInEx's constructor throws when it
        /// is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, whereas BepInEx throws when given no values.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        /// <summary>A value outside the list gives the first listed one.</summary>
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Does not check that AcceptableValues is for the setting's type, which BepInEx rejects
        /// with an ArgumentException.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>A value that does not parse is reported and leaves the setting as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(Color)
                    ? (ColorUtility.TryParseHtmlString("#" + value.Trim(), out Color c) ? c : throw new FormatException("not a colour: " + value))
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                System.Console.WriteLine("[Warning:   BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal static string Serialize(object value) =>
            value is Color c ? ColorUtility.ToHtmlStringRGBA(c) : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (!EqualityComparer<T>.Default.Equals(_value, value))
                {
                    _value = value;
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Values read from the file whose keys nothing has bound (yet).</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Leaves orphaned values from an earlier read in place and raises no ConfigReloaded event.
        /// BepInEx's Reload clears the orphans first and raises that event when done.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        /// <summary>Sections by name; in each, the bound entries by the order their binder gave (highest first), then the orphaned keys.</summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (string section in _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in _entries.Values.Where(e => e.Definition.Section == section)
                    .OrderByDescending(e => e.Description.Tags.OfType<int>().FirstOrDefault()))
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.SettingType.Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    if (e.Description.AcceptableValues != null)
                    {
                        lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
                lines.AddRange(OrphanedEntries.Where(o => o.Key.Section == section).Select(o => o.Key.Key + " = " + o.Value));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
