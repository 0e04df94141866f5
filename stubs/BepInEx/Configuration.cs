/*
 * Stand-in for BepInEx's configuration file. A plug-in binds each setting by section and key;
 * a value already in the file is the one the setting takes, and after each bind the file is
 * written again with every bound setting, its description, type and default. Values are written
 * and read in the invariant culture: booleans, integers, floats and enum names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> storedValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0) storedValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a section and key that is already bound adds a second entry here, so the file
        /// lists that key twice, unlike BepInEx, which hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            string stored;
            if (storedValues.TryGetValue(section + "\n" + key, out stored))
            {
                T parsed;
                if (ConfigEntry<T>.TryParse(stored, out parsed)) entry.Value = parsed;
                else Console.WriteLine("[Warning:BepInEx] Could not read " + section + "." + key + " = " + stored + "; the default is used.");
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in entries)
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in entries)
                {
                    if (entry.Section != section) continue;
                    text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            // Setting a new value here raises SettingChanged but writes nothing to the file,
            // unlike BepInEx, which by default saves its file on each change.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override Type SettingType { get { return typeof(T); } }
        internal override string DefaultText { get { return Format(defaultValue); } }
        internal override string ValueText { get { return Format(value); } }

        internal static bool TryParse(string text, out T parsed)
        {
            parsed = default(T);
            try
            {
                object result = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                parsed = (T)result;
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                return false;
            }
        }

        private static string Format(T item)
        {
            string text = Convert.ToString(item, CultureInfo.InvariantCulture);
            return item is bool ? text.ToLowerInvariant() : text;
        }
    }
}
