// Stand-in for BepInEx's ConfigEntryBase/ConfigEntry<T>: one bound setting, its value and its text form in the .cfg file.
namespace BepInEx.Configuration;

using System;
using System.Globalization;
using BepInEx.Logging;

public abstract class ConfigEntryBase {
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription configDescription) {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() {
        return ToText(BoxedValue, SettingType);
    }

    // Unparsable text is reported and ignored, keeping the current value.
    public void SetSerializedValue(string value) {
        try {
            BoxedValue = FromText(value, SettingType);
        } catch (Exception error) {
            ManualLogSource.Host.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                + error.Message + "; Value: " + value);
        }
    }

    // Invariant culture; bools as true/false, enums by name, strings as they are.
    internal static string ToText(object value, Type type) {
        if (type == typeof(bool)) {
            return (bool)value ? "true" : "false";
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    internal static object FromText(string text, Type type) {
        if (type.IsEnum) {
            return Enum.Parse(type, text, true);
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public class ConfigEntry<T> : ConfigEntryBase {
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) {
        value = Clamp(defaultValue);
    }

    public event EventHandler SettingChanged;

    // Out-of-range values are clamped; a change raises SettingChanged and saves the file when SaveOnConfigSet is on.
    public T Value {
        get => value;
        set {
            value = Clamp(value);
            if (Equals(this.value, value)) {
                return;
            }
            this.value = value;
            // Handlers receive EventArgs.Empty here; in BepInEx they receive
            // SettingChangedEventArgs naming the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.Changed();
        }
    }

    public override object BoxedValue {
        get => Value;
        set => Value = (T)value;
    }

    private T Clamp(T candidate) {
        return Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }
}
