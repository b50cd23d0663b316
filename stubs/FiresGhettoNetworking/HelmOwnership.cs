// Stand-in for FiresGhettoNetworking: HelmOwnership (optional server ownership of ships).
using BepInEx.Configuration;

namespace FiresGhettoNetworkMod
{
    internal static class HelmOwnership
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        // The server keeps ship ownership when this is set and ConfigEnabled is on.
        internal static bool ServerOwnsShips;
    }
}
