// Stand-in for BepInEx's configuration: ConfigFile, its entries and the .cfg text format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key) || key.Contains('='))
            {
                throw new ArgumentException("Invalid config section or key: " + section + "." + key);
            }
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => Clamp(value).Equals(value);
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A hand-edited typo must not stop the game: keep the current value and say why.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception ex)
            {
                ConfigFile.Log.LogWarning("Ignoring bad value \"" + value + "\" for " + Definition + ": " + ex.Message);
            }
        }

        public void WriteDescription(StreamWriter writer)
        {
            foreach (string line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
            {
                writer.WriteLine("## " + line.TrimEnd('\r'));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T ClampValue(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind claimed yet; Save writes them back so nothing is lost.
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath))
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
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries.FirstOrDefault(e => e.Definition.Equals(key)) ?? throw new KeyNotFoundException(key.ToString());
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public bool ContainsKey(ConfigDefinition key) => entries.Any(e => e.Definition.Equals(key));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            }
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Equals(configDefinition));
            if (existing != null)
            {
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(configDefinition + " is already bound as " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries.Add(entry);
            ApplyOrphan(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            string section = null;
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!string.IsNullOrEmpty(section) && eq > 0 && !line.StartsWith("#"))
                {
                    var definition = new ConfigDefinition(section, line.Substring(0, eq));
                    orphans.RemoveAll(o => o.Key.Equals(definition));
                    orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(eq + 1).Trim()));
                }
            }
            entries.ForEach(ApplyOrphan);
        }

        public void Save()
        {
            // Sections in first-binding order, then those that only hold orphans.
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o.Key.Section)).Distinct();
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                writer.WriteLine(owner == null ? "## Settings file" : "## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine(owner == null ? string.Empty : "## Plugin GUID: " + owner.GUID + Environment.NewLine);
                foreach (string section in sections)
                {
                    writer.WriteLine("[" + section + "]" + Environment.NewLine);
                    foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                    {
                        entry.WriteDescription(writer);
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue() + Environment.NewLine);
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                    {
                        writer.WriteLine(orphan.Key.Key + " = " + orphan.Value + Environment.NewLine);
                    }
                }
            }
        }

        // A snapshot, so callers may change values (and trigger saves) while walking it.
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading)
            {
                Save();
            }
        }

        // Moves a stored file value into a freshly bound or reloaded entry, without saving half-way.
        private void ApplyOrphan(ConfigEntryBase entry)
        {
            int index = orphans.FindIndex(o => o.Key.Equals(entry.Definition));
            if (index < 0)
            {
                return;
            }
            loading = true;
            try
            {
                entry.SetSerializedValue(orphans[index].Value);
            }
            finally
            {
                loading = false;
            }
            orphans.RemoveAt(index);
        }
    }

    // Text form of each supported setting type, always in the invariant culture.
    internal static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || type.IsPrimitive || type == typeof(UnityEngine.Color);

        public static string ConvertToString(object value, Type type)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (value is UnityEngine.Color c)
            {
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f, MidpointRounding.AwayFromZero)).ToString("X2")));
            }
            // .NET's default float/double text is already the shortest form that round-trips.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            text = text.Trim();
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(UnityEngine.Color))
            {
                text = text.TrimStart('#');
                if ((text.Length != 6 && text.Length != 8) || !text.All(Uri.IsHexDigit))
                {
                    throw new FormatException("expected RRGGBBAA or RRGGBB hex digits");
                }
                float[] v = Enumerable.Range(0, 4).Select(i => i * 2 < text.Length ? Convert.ToInt32(text.Substring(i * 2, 2), 16) / 255f : 1f).ToArray();
                return new UnityEngine.Color(v[0], v[1], v[2], v[3]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
