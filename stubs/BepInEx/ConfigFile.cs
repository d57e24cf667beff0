// Stand-in for BepInEx's configuration: ConfigFile, its entries and the .cfg text format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            // BepInEx rejects section and key names that have surrounding whitespace or characters
            // such as = [ ]; this stub trims the names and accepts any text.
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when MinValue is greater than MaxValue; this stub accepts any pair.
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
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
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
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);

        // A value that can't be read as the setting's type is warned about and the setting keeps its value.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", "Config value of setting \"" + Definition.Section + "." + Definition.Key +
                    "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        public void WriteDescription(StreamWriter writer)
        {
            writer.WriteLine("## " + Description.Description);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue));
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
                // This stub only saves here; BepInEx also raises SettingChanged events on the
                // entry and on the file, and this stub has neither.
                ConfigFile.OnSettingChanged();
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
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file; each is taken by the Bind of its key.
        private readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else
            {
                // BepInEx writes a new file here only when its saveOnInit argument asks for one,
                // and BaseUnityPlugin passes false; this stub always writes the file.
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => entries.First(e => e.Definition.Equals(key));

        public bool ContainsKey(ConfigDefinition key) => entries.Any(e => e.Definition.Equals(key));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub; BepInEx
            // returns the entry that is already bound.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue(entry.Definition, out string text))
            {
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            // BepInEx clears its unbound values on reload and pushes the new text into entries
            // that are already bound; this stub does neither.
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
                    stored[new ConfigDefinition(section, line.Substring(0, eq))] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // Sections in first-binding order; values read from the file that nothing has bound yet are kept.
        public void Save()
        {
            var orphans = stored.Where(kv => !ContainsKey(kv.Key)).ToList();
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine("## Plugin GUID: " + owner.GUID + Environment.NewLine);
                foreach (string section in entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o.Key.Section)).Distinct())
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

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    // Text form of each bound setting type (string, int, float, bool, Color), always in the invariant culture.
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written unescaped in this stub, so a value with a newline breaks the line
        /// format; BepInEx escapes them.
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (value is UnityEngine.Color c)
            {
                // Halves round to even, as in Unity's ColorUtility.ToHtmlStringRGBA (0.3 gives 4C).
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(v * 255f, MidpointRounding.ToEven)).ToString("X2")));
            }
            // .NET's default float text is already the shortest form that round-trips.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Colours are stored as RRGGBBAA.
        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(UnityEngine.Color))
            {
                float[] v = Enumerable.Range(0, 4).Select(i => Convert.ToInt32(text.Substring(i * 2, 2), 16) / 255f).ToArray();
                return new UnityEngine.Color(v[0], v[1], v[2], v[3]);
            }
            // Enum settings fail in this stub because Convert.ChangeType cannot build an enum from
            // text; BepInEx parses enums by name.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
