// Stand-in for BepInEx's configuration file: entries bound by section and key, read from and written to a
// plain .cfg text file ("[Section]" headers, "Key = Value" lines, "#" comments).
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
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from disk, by "Section/Key", kept for entries bound later.</summary>
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Writes the file whenever a value is set or an entry bound.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Here, binding the same section and key a second time adds a second entry, and both are
        /// written on Save. BepInEx instead returns the entry already bound under that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fileValues.TryGetValue(section + "/" + key, out var text))
            {
                _reloading = true;
                entry.SetSerializedValue(text);
                _reloading = false;
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; each entry whose value changed raises its SettingChanged.</summary>
        public void Reload()
        {
            _fileValues.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            _reloading = true;
            try
            {
                foreach (var entry in _entries)
                    if (_fileValues.TryGetValue(entry.Section + "/" + entry.Key, out var text))
                        entry.SetSerializedValue(text);
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal string DefaultText;
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultText = Serialize(defaultValue);
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                _file.OnEntryChanged();
            }
        }

        internal override string GetSerializedValue() => Serialize(_value);

        /// <summary>A text that does not parse as T leaves the value as it is.</summary>
        internal override void SetSerializedValue(string text)
        {
            // Here only a FormatException is caught, and nothing is logged. BepInEx catches any
            // failure to convert the text, logs a warning and keeps the old value.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }
}
