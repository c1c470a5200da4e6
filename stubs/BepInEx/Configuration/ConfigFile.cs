// Stand-in for BepInEx.Configuration.ConfigFile: the settings of one plugin, bound by section and
// key, read from and written to a BepInEx-style .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = NewLog();

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>
        /// Values read from the file that no Bind has claimed yet; a later Bind takes its value from
        /// here, and Save writes the rest back so nothing in the file is lost.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>Write the file each time a setting is bound or changed.</summary>
        public bool SaveOnConfigSet { get; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// BepInEx refuses a type its TomlTypeConverter cannot convert with an ArgumentException
        /// before binding; this stub makes no such check.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                // A second Bind of the same definition with another type throws an
                // ArgumentException here, where BepInEx casts the stored entry and so throws an
                // InvalidCastException.
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("The setting " + configDefinition + " is already bound with the type " + existing.SettingType.Name + ".");
                }

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out var text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Writes every bound setting and every unclaimed one read from the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_ownerMetadata.Name).Append(" v").Append(_ownerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_ownerMetadata.GUID).Append('\n');
                    sb.Append('\n');
                }

                var all = _entries.Select(e => new { e.Key, Entry = e.Value, Text = e.Value.GetSerializedValue() })
                    .Concat(_orphans.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var x in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        if (x.Entry != null)
                        {
                            var d = x.Entry.Description;
                            if (!string.IsNullOrEmpty(d.Description))
                                sb.Append("## ").Append(d.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
                            sb.Append("# Setting type: ").Append(x.Entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(x.Entry.DefaultValue, x.Entry.SettingType)).Append('\n');
                            if (d.AcceptableValues != null)
                                sb.Append(d.AcceptableValues.ToDescriptionString()).Append('\n');
                            else if (x.Entry.SettingType.IsEnum)
                                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(x.Entry.SettingType))).Append('\n');
                        }
                        sb.Append(x.Key.Key).Append(" = ").Append(x.Text).Append("\n\n");
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Reads the file: bound settings take their values, the rest wait for their Bind.
        private void Load()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(text);
                    else _orphans[definition] = text;
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            // This stub raises no SettingChanged event, as BepInEx does before saving, and its
            // SaveOnConfigSet has no setter, unlike BepInEx's, so every change to a bound setting
            // is written to disk.
            if (SaveOnConfigSet && _entries.ContainsKey(entry.Definition)) Save();
        }

        private static ManualLogSource NewLog()
        {
            var log = new ManualLogSource("Config");
            Logger.Sources.Add(log);
            return log;
        }
    }
}
