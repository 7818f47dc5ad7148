// Stand-in for the BepInEx mod loader: ConfigFile, the settings of one plug-in kept in a "[Section]\nKey = Value" .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's ConfigFile is also a dictionary of its entries with Remove and ContainsKey, and
    /// raises ConfigReloaded after a reload; this stub has none of these.
    /// </summary>
    public class ConfigFile
    {
        readonly object _ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept and written back on Save.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            // The folder is created on construction even when nothing is saved; BepInEx creates it
            // only in Save.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default) every Bind and every changed value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound setting changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The bound setting with that section and key (KeyNotFoundException when there is none).</summary>
        public ConfigEntryBase this[string section, string key]
        {
            get { lock (_ioLock) return _entries[new ConfigDefinition(section, key)]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    // BepInEx casts the existing entry here instead, so a type mismatch throws
                    // InvalidCastException rather than ArgumentException.
                    throw new ArgumentException($"The setting {configDefinition} is already bound as {existing.SettingType.Name}.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out var text))
                {
                    _orphans.Remove(configDefinition);
                    _disableSaving = true;
                    try { entry.SetSerializedValue(text); }
                    finally { _disableSaving = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound settings take its values, unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                var read = new List<(ConfigDefinition def, string value)>();
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    if (key.Length == 0) continue;
                    read.Add((new ConfigDefinition(section, key), line.Substring(eq + 1).Trim()));
                }
                _disableSaving = true;
                try
                {
                    foreach (var (def, value) in read)
                    {
                        if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                        else _orphans[def] = value;
                    }
                }
                finally { _disableSaving = false; }
            }
        }

        /// <summary>Writes every bound setting (with its description) and every kept unknown key to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
                }
                var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    // Lines end in '\n' on every platform, where BepInEx writes
                    // Environment.NewLine.
                    text.Append('[').Append(section).Append("]\n");
                    // Keys are sorted ordinally, bound ones before kept unknown ones; BepInEx
                    // writes each section's keys in the order they were bound or read.
                    foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        text.Append('\n');
                        foreach (var line in entry.DescriptionLines()) text.Append(line).Append('\n');
                        text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                        text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_disableSaving) Save();
        }
    }
}
