using UnityEngine;
using Xunit;

namespace TooManyLags.Tests;

public class PluginStartTests : Host {
    [Fact]
    public void AwakeWithoutFiresGhettoNetworkingWritesLaidOutConfigAndStaysInactive() {
        // BepInEx adds each plugin as a component of its manager object; Awake runs on AddComponent.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // FiresGhettoNetworking is absent in this host, so the plugin stays inactive but still
        // writes its config.
        Assert.Contains("TooManyLags inactive: FiresGhettoNetworking is not loaded.", Log);
        string config = ConfigText(Plugin.Id);
        Assert.Contains("[00 - General]", config);
        Assert.Contains("[10 - Object Categories]", config);
        // A freshly written config holds the default pattern.
        Assert.Contains("GridCoveragePattern = Rounded7x7", config);
    }
}
