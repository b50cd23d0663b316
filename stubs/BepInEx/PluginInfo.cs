// Stand-in for BepInEx's PluginInfo: what the chainloader knows about one plugin.
namespace BepInEx;

using System;
using System.Collections.Generic;

/// <summary>
/// BepInEx's PluginInfo also exposes the plugin's Processes from BepInProcess; this stub has no
/// such property.
/// </summary>
public class PluginInfo {
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInDependency> Dependencies { get; internal set; }
    public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; }
    public string Location { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }

    internal static PluginInfo Of(Type type) {
        return new PluginInfo {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)),
            Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
            Incompatibilities = (BepInIncompatibility[])Attribute.GetCustomAttributes(type, typeof(BepInIncompatibility)),
            Location = type.Assembly.Location
        };
    }

    public override string ToString() {
        return Metadata.Name + " " + Metadata.Version;
    }
}
