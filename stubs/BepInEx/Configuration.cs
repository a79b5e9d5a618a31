// Stand-in for BepInEx's configuration, written for this project: settings bound to a .cfg file of "[Section]" and
// "Key = Value" lines, read from what the user wrote there and written back on every bind or change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A config file: bound entries, plus lines read from disk that nothing has bound yet.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            // The file is saved here whenever saveOnInit is set, even if it already exists;
            // BepInEx saves on init only when the file does not exist yet, and otherwise just
            // reloads it.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The entry under section/key: the file's value when it parses as T, else the default; then saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
                if (_unbound.TryGetValue((section, key), out var text))
                {
                    entry.SetSerializedValue(text);
                    _unbound.Remove((section, key));
                }
                _entries[(section, key)] = entry;
                Save();
                return entry;
            }
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every entry, by section, with its description, type and default as comments.</summary>
        internal void Save()
        {
            lock (_entries)
            {
                var text = new StringBuilder();
                var keys = _entries.Keys.Concat(_unbound.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal);
                foreach (var group in keys.GroupBy(k => k.Item1))
                {
                    text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                    foreach (var k in group)
                    {
                        if (_entries.TryGetValue(k, out var e))
                        {
                            if (e.Description.Description.Length > 0) text.Append("## ").AppendLine(e.Description.Description);
                            text.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                            text.Append("# Default value: ").AppendLine(e.SerializedDefault());
                            if (e.Description.AcceptableValues != null) text.AppendLine("# " + e.Description.AcceptableValues.ToDescriptionString());
                            text.Append(k.Item2).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                        }
                        else text.Append(k.Item2).Append(" = ").AppendLine(_unbound[k]).AppendLine();
                    }
                }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
        public object[] Tags { get; private set; }
    }

    /// <summary>A rule on an entry's values: out-of-rule values are brought back in.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds, whereas BepInEx's AcceptableValueRange throws
        /// ArgumentException when minValue is greater than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract Type SettingType { get; }

        public abstract string GetSerializedValue();
        internal abstract string SerializedDefault();

        /// <summary>Takes the text as the value when it parses as the setting's type; otherwise keeps the value.</summary>
        public abstract void SetSerializedValue(string value);

        internal static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value != null ? value.ToString() : "";
        }

        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Accept(defaultValue);
        }

        public T DefaultValue { get; private set; }
        public override Type SettingType { get { return typeof(T); } }

        /// <summary>Setting a new value (clamped to the acceptable values) writes the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                value = Accept(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() { return Write(_value); }
        internal override string SerializedDefault() { return Write(DefaultValue); }

        public override void SetSerializedValue(string value)
        {
            if (TryParse(typeof(T), value, out var parsed)) _value = Accept((T)parsed);
        }

        private T Accept(T value)
        {
            var rule = Description.AcceptableValues;
            return rule != null ? (T)rule.Clamp(value) : value;
        }
    }
}
