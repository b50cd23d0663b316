// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its own metadata, config file and log source.
namespace BepInEx;

using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
        // The chainloader registers the info before adding the component, so Awake already sees Instance.
        var own = PluginInfo.Of(GetType());
        Info = Chainloader.PluginInfos.TryGetValue(own.Metadata.GUID, out var loaded) ? loaded : own;
        Info.Instance ??= this;
        Logger = new ManualLogSource(Info.Metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
    }

    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
