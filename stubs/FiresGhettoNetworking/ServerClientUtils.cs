// Stand-in for FiresGhettoNetworking: ServerClientUtils (dedicated-server detection).
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    internal static class ServerClientUtils
    {
        // A dedicated server runs headless (batch mode); known before any world is loaded.
        internal static bool IsDedicatedServerDetected => Application.isBatchMode;
    }
}
