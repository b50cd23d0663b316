// Stand-in for BepInEx's ConfigFile: binds settings and reads/writes them as a BepInEx-style .cfg file.
namespace BepInEx.Configuration;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// This stub offers only enumeration; BepInEx's ConfigFile is an IDictionary of entries, with
/// indexer, Count and Remove, and it raises ConfigReloaded and SettingChanged events.
/// </summary>
public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> {
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file whose keys are not bound yet; applied on Bind and written back on Save.
    private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin owner;
    private bool reloading;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) {
    }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
        owner = ownerMetadata;
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) {
            Reload();
        } else if (saveOnInit) {
            Save();
        }
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
        return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    }

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
        if (entries.TryGetValue(configDefinition, out var existing)) {
            return (ConfigEntry<T>)existing;
        }
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries[configDefinition] = entry;
        if (orphans.Remove(configDefinition, out var text)) {
            entry.SetSerializedValue(text);
        }
        if (SaveOnConfigSet) {
            Save();
        }
        return entry;
    }

    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry) {
        entry = entries.TryGetValue(configDefinition, out var existing) ? (ConfigEntry<T>)existing : null;
        return entry != null;
    }

    // Values read here already are the file's content, so applying them does not save it again.
    public void Reload() {
        orphans.Clear();
        reloading = true;
        try {
            Read();
        } finally {
            reloading = false;
        }
    }

    private void Read() {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
            var line = raw.Trim();
            if (line.StartsWith("#")) {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]")) {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            var parts = line.Split('=', 2);
            if (parts.Length != 2) {
                continue;
            }
            var definition = new ConfigDefinition(section, parts[0].Trim());
            if (entries.TryGetValue(definition, out var entry)) {
                entry.SetSerializedValue(parts[1].Trim());
            } else {
                orphans[definition] = parts[1].Trim();
            }
        }
    }

    // Patched by name with Harmony (AccessTools.Method(typeof(ConfigFile), "Save")): keep it a single, non-inlined overload.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() {
        // No lock is taken around the write; BepInEx serializes Save and Reload with a private
        // lock.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        var text = new StringBuilder();
        if (owner != null) {
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID);
            text.AppendLine();
        }
        var all = entries.Select(item => (Definition: item.Key, Entry: item.Value, Text: item.Value.GetSerializedValue()))
            .Concat(orphans.Select(item => (Definition: item.Key, Entry: (ConfigEntryBase)null, Text: item.Value)));
        foreach (var section in all.GroupBy(item => item.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal)) {
            text.AppendLine("[" + section.Key + "]");
            foreach (var item in section) {
                text.AppendLine();
                if (item.Entry != null) {
                    var description = item.Entry.Description;
                    if (!string.IsNullOrEmpty(description.Description)) {
                        text.AppendLine("## " + description.Description.Replace("\n", "\n## "));
                    }
                    text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(item.Entry.DefaultValue, item.Entry.SettingType));
                    // Enum settings get no list of names here; BepInEx writes their acceptable
                    // names when no AcceptableValues is set.
                    if (description.AcceptableValues != null) {
                        text.AppendLine(description.AcceptableValues.ToDescriptionString());
                    }
                }
                text.AppendLine(item.Definition.Key + " = " + item.Text);
            }
            text.AppendLine();
        }
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    internal void Changed() {
        if (SaveOnConfigSet && !reloading) {
            Save();
        }
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() {
        return entries.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}
