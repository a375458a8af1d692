// Stand-in for BepInEx's config system: entries bound in code, checked against their acceptable
// values, and kept in a plain "[Section]" / "Key = value" file. Written from the plugin's calls;
// the real loader is not used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the file once, in the ConfigFile constructor, into a text map keyed by section and
    /// key. Each Bind then makes or returns the one entry for that pair, converts the stored text
    /// through TomlTypeConverter and checks it against the description's acceptable values. Save
    /// rewrites the whole file from the bound entries alone, grouped by section, so a key that was
    /// never bound is gone after the next save.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// A plain property in this stub: setting it neither clamps to the acceptable values,
        /// raises SettingChanged nor saves, unlike BepInEx, whose setter clamps the value and
        /// reports the change.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>The values the file held when it was opened, as text.</summary>
        private readonly Dictionary<ConfigDefinition, string> _inFile = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _inFile[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Takes the file's value when it converts and is acceptable, else the default; an entry new
        /// to the file is written to it at once.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase found = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (found != null) return (ConfigEntry<T>)found;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries.Add(entry);
            if (_inFile.TryGetValue(definition, out string text))
            {
                try
                {
                    object value = TomlTypeConverter.ConvertToValue(text, typeof(T));
                    // A file value outside the acceptable values keeps the default here, where
                    // BepInEx clamps it to an acceptable value instead.
                    if (description?.AcceptableValues == null || description.AcceptableValues.IsValid(value)) entry.Value = (T)value;
                }
                catch (Exception)
                {
                    // A value that does not convert leaves the default in place.
                }
            }
            else
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append('\n');
                    if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Text to value and back, in the invariant culture: bool, string, numbers and enums by name.</summary>
    public static class TomlTypeConverter
    {
        private static readonly Type[] Numbers =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        public static bool CanConvert(Type type)
        {
            return type == typeof(bool) || type == typeof(string) || type.IsEnum || Numbers.Contains(type);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType.Name);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable && !valueType.IsEnum) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (valueType == typeof(string)) return value ?? "";
            string text = (value ?? "").Trim();
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType.IsEnum)
            {
                // A name or number that is not a defined member is refused here, while BepInEx's
                // enum converter takes whatever Enum.Parse accepts.
                if (Enum.TryParse(valueType, text, true, out object named) && Enum.IsDefined(valueType, named)) return named;
                throw new FormatException("'" + text + "' is not a " + valueType.Name + ".");
            }
            return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
        }
    }
}
