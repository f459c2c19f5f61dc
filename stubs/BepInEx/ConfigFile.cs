// Stand-in for the loader (BepInEx): a plugin's .cfg file, read, bound, saved and reloaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            // Saves here even right after reading an existing file; BepInEx saves on creation only
            // when no file exists.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        // Values the file holds that no code bound; written back on Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                if (ConfigValues.TryParse(text, typeof(T), out object v)) value = (T)v;
                OrphanedEntries.Remove(def);
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, value, configDescription);
            _entries[def] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Re-reads the file, sets the bound entries from it, then raises SettingChanged for each
        // entry that changed and ConfigReloaded. The file is not saved meanwhile.
        public void Reload()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            OrphanedEntries.Clear();
            var changed = new List<ConfigEntryBase>();
            foreach (var kv in read)
            {
                if (!_entries.TryGetValue(kv.Key, out ConfigEntryBase e)) OrphanedEntries[kv.Key] = kv.Value;
                else if (e.GetSerializedValue() != kv.Value && ConfigValues.TryParse(kv.Value, e.SettingType, out object v) && e.Assign(v))
                    changed.Add(e);
            }
            _reloading = true;
            try
            {
                foreach (var e in changed) OnSettingChanged(e);
            }
            finally { _reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        // Bound entries and orphans, by section then key.
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                foreach (var e in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    e.Write(sb);
                }
                foreach (var kv in OrphanedEntries.Where(kv => kv.Key.Section == section).OrderBy(kv => kv.Key.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    sb.AppendLine(kv.Key.Key + " = " + kv.Value);
                }
                sb.AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            // A handler that throws here stops the remaining handlers and reaches the caller.
            // BepInEx catches and logs each handler's exception.
            entry.RaiseSettingChanged();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
