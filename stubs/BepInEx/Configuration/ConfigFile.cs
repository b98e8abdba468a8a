// Stand-in for BepInEx's ConfigFile (no BepInEx here): binds settings, reads and writes a real .cfg file (sections, "key = value").
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin _owner;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => Entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// BepInEx first throws for a type it cannot convert; this stub binds any type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            Entries[def] = entry;
            // A stored value that does not parse throws here after the entry is already kept, as
            // SetSerializedValue in this stub does not catch.
            if (OrphanedEntries.TryGetValue(def, out var raw)) { entry.SetSerializedValue(raw); OrphanedEntries.Remove(def); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                // The same throw ends Reload and leaves later lines unread; BepInEx logs such a
                // value and goes on.
                if (Entries.TryGetValue(def, out var e)) e.SetSerializedValue(value); else OrphanedEntries[def] = value;
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null) sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n");
            var all = Entries.Select(e => (def: e.Key, entry: e.Value, raw: (string)null)).Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, raw: o.Value)));
            foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]\n");
                foreach (var x in group)
                {
                    if (x.entry != null) x.entry.WriteDescription(sb);
                    sb.AppendLine(x.def.Key + " = " + (x.entry != null ? x.entry.GetSerializedValue() : x.raw) + "\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
