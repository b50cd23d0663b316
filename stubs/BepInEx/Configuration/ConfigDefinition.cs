// Stand-in for BepInEx's ConfigDefinition and ConfigDescription: a setting's section/key and its documentation.
namespace BepInEx.Configuration;

using System;

public class ConfigDefinition : IEquatable<ConfigDefinition> {
    /// <summary>
    /// Accepts any section and key; BepInEx throws on null or on characters such as '=' or
    /// newlines.
    /// </summary>
    public ConfigDefinition(string section, string key) {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) {
        return other != null && Section == other.Section && Key == other.Key;
    }

    public override bool Equals(object obj) {
        return Equals(obj as ConfigDefinition);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Section, Key);
    }

    public override string ToString() {
        return Section + "." + Key;
    }
}

public class ConfigDescription {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
        Description = description;
        AcceptableValues = acceptableValues;
        Tags = tags;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}
