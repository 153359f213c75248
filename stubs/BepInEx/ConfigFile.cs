// Stand-in for BepInEx's ConfigFile: settings bound by section and key, read from and saved to a .cfg file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            if (System.IO.File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// An unbound section and key give null in this stub, while BepInEx's indexer reads its
        /// entry dictionary directly and so throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase entry);
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new ArgumentException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                OrphanedEntries.Remove(definition);
                entry.Load(text);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.Load(value);
                }
                else
                {
                    OrphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').AppendLine();
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    // An empty description still writes one bare "## " line here, because
                    // splitting "" gives one empty string; BepInEx writes no description line when
                    // the description is empty.
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        text.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    text.Append("# Default value: ").Append(entry.Serialize(entry.DefaultValue)).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).AppendLine();
                }
                text.AppendLine();
            }
            string folder = System.IO.Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
