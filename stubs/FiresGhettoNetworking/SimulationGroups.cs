// Stand-in for FiresGhettoNetworking: the seven Server-Side Simulation patch groups installed by ApplyServerSideSimulationPatches.
namespace FiresGhettoNetworkMod
{
    // Live Server-Side Simulation state (ConfigEnableServerAuthority is the setting).
    internal static class ServerAuthorityPatches
    {
        internal static bool SimulationActive;
    }

    internal static class ServerStabilityPatches { }

    internal static class ServerShipSimulationPatches { }

    internal static class ShipFixesGroup { }

    internal static class MonsterAIPatches { }

    internal static class ServerOwnershipPatches { }

    internal static class ServerOwnershipPatchesV3 { }
}
