// Stand-in for BepInEx.Configuration (the mod loader's settings, which cannot be had here): a .cfg file
// of [Section] headers, "Key = value" lines and # comments, read where it exists and saved with every entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly List<(string section, string key, string value)> unbound = new List<(string, string, string)>();

        // Reads the file where it exists, so a user's edit counts; writes it where it does not, when saveOnInit.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key]
            => Find(section, key) ?? throw new KeyNotFoundException("No setting " + key + " in [" + section + "].");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value if it has one (clamped), then the file is saved. The same section and key give the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Find(section, key) is ConfigEntryBase existing) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            int index = unbound.FindIndex(u => u.section == section && u.key == key);
            if (index >= 0)
            {
                entry.Load(unbound[index].value);
                unbound.RemoveAt(index);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, with its description, type and default, then the unbound keys read from the file.
        public void Save()
        {
            List<string> sections = entries.ConvertAll(e => e.Definition.Section);
            sections.AddRange(unbound.ConvertAll(u => u.section));
            var text = new StringBuilder();
            foreach (string section in sections.FindAll(new HashSet<string>().Add)) // each section once, in order
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in entries.FindAll(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    foreach (string line in e.Description.Description.Split('\n'))
                    {
                        if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd()).Append('\n');
                    }
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues?.Describe() is string range) text.Append("# ").Append(range).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(ConfigEntryBase.Serialize(e.Current)).Append('\n');
                }
                unbound.FindAll(u => u.section == section).ForEach(u => text.Append('\n').Append(u.key).Append(" = ").Append(u.value).Append('\n'));
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }

        // Reads the file again into the bound entries; keys not bound are kept for saving.
        public void Reload()
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return;
            }
            unbound.Clear();
            string section = string.Empty;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                    unbound.RemoveAll(u => u.section == section && u.key == key);
                    if (Find(section, key) is ConfigEntryBase entry) entry.Load(value);
                    else unbound.Add((section, key, value));
                }
            }
        }

        private ConfigEntryBase Find(string section, string key)
            => entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
    }

    public sealed class ConfigDefinition
    {
        internal ConfigDefinition(string section, string key) => (Section, Key) = (section, key);

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
            => (Description, AcceptableValues) = (description ?? string.Empty, acceptableValues);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile owner, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            (Owner, Definition, SettingType, DefaultValue) = (owner, definition, settingType, defaultValue);
            Description = description ?? new ConfigDescription(string.Empty);
        }

        internal ConfigFile Owner { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        internal abstract object Current { get; }

        public void SetSerializedValue(string value)
        {
            Load(value);
            Owner.Save();
        }

        // Takes a value written in the file: parsed invariant, the default when it does not parse, then clamped.
        internal void Load(string text)
        {
            object value;
            try
            {
                value = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentException)
            {
                // A value that does not parse falls back to the default here. BepInEx instead logs
                // a warning and keeps the entry's current value.
                value = DefaultValue;
            }
            Store(value);
        }

        internal abstract void Store(object value);

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile owner, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(owner, definition, typeof(T), defaultValue, description) => Store(defaultValue);

        // Setting clamps the value and saves the file.
        public T Value
        {
            get => value;
            set
            {
                Store(value);
                // Saves on every set, even one that does not change the value. BepInEx returns
                // early on an unchanged value and saves only when SaveOnConfigSet is on.
                Owner.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override object Current => value;

        internal override void Store(object raw) => value = (T)(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(raw) : raw);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        internal virtual string Describe() => null;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal minimum and maximum pass this check. BepInEx's AcceptableValueRange throws
            // unless the minimum is below the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            (min, max) = (minValue, maxValue);
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return min.CompareTo(v) > 0 ? min : max.CompareTo(v) < 0 ? max : v;
        }

        internal override string Describe() => "Acceptable value range: From " + ConfigEntryBase.Serialize(min) + " to " + ConfigEntryBase.Serialize(max);
    }
}
