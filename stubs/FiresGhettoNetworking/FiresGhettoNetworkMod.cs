// Stand-in for FiresGhettoNetworking: the BepInEx plugin (config entries, Harmony owner, Server-Side Simulation installer).
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace FiresGhettoNetworkMod
{
    [BepInPlugin("com.Fire.FiresGhettoNetworkMod", "FiresGhettoNetworking", "1.0.0")]
    public class FiresGhettoNetworkMod : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> ConfigEnableServerAuthority;
        internal static ConfigEntry<bool> ConfigEnableServerOwnership;
        internal static ConfigEntry<bool> ConfigEnableServerOwnershipSelective;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static Harmony Harmony { get; } = new Harmony("com.Fire.FiresGhettoNetworkMod");

        private void Awake()
        {
            Log = Logger;
            ConfigEnableServerAuthority = Config.Bind("Server", "EnableServerSideSimulation", false,
                "Dedicated server simulates the world (Server-Side Simulation).");
            ConfigEnableServerOwnership = Config.Bind("Server", "EnableServerOwnership", false,
                "Dedicated server keeps ownership of all ZDOs.");
            ConfigEnableServerOwnershipSelective = Config.Bind("Server", "EnableServerOwnershipSelective", false,
                "Dedicated server keeps ownership of selected ZDOs only.");
            CreatureOwnership.Configure(Config.Bind("Creatures", "EnableCreatureOwnershipBalancing", true,
                "Hand hostile creatures to the player fighting them."),
                Config.Bind("Creatures", "ExcludedCreaturePrefabs", "", "Creature prefab names (comma separated) that are never handed over."));
            StationRouter.ConfigEnabled = Config.Bind("Stations", "EnableStationRouting", true,
                "Route station requests that reach a non-owner to the owner.");
            HelmOwnership.ConfigEnabled = Config.Bind("Ships", "EnableHelmOwnership", false,
                "Dedicated server owns ships (see ServerOwnsShips).");
            VanillaAccess.Bind();
            Harmony.CreateClassProcessor(typeof(RoutedRpcManager.HandlePatch)).Patch();
            Harmony.CreateClassProcessor(typeof(ConnectionPatch)).Patch();
            Harmony.CreateClassProcessor(typeof(CreatureOwnership.RoutePatch)).Patch();
            Harmony.CreateClassProcessor(typeof(OwnershipHandoffPatches)).Patch();
            Harmony.CreateClassProcessor(typeof(CompressionPolicy.SendPatch)).Patch();
            Harmony.CreateClassProcessor(typeof(CompressionPolicy.RecvPatch)).Patch();
            if (ServerClientUtils.IsDedicatedServerDetected && ConfigEnableServerAuthority.Value)
            {
                ValheimCommunityPatchCompat.Detect();
                if (!ValheimCommunityPatchCompat.SchedulesSceneObjects) ApplyServerSideSimulationPatches();
            }
        }

        private void Update()
        {
            if (CreatureOwnership.ConfigEnabled.Value && ZNet.instance && ZNet.instance.IsServer()) CreatureOwnership.Balance();
            ConnectionEcho.Update();
        }

        private void OnDestroy()
        {
            Harmony.UnpatchAll(Harmony.Id);
            ServerAuthorityPatches.SimulationActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ApplyServerSideSimulationPatches()
        {
            TryPatchAll(typeof(ServerAuthorityPatches));
            TryPatchAll(typeof(ServerStabilityPatches));
            TryPatchAll(typeof(ServerShipSimulationPatches));
            TryPatchAll(typeof(ShipFixesGroup));
            TryPatchAll(typeof(MonsterAIPatches));
            TryPatchAll(typeof(ServerOwnershipPatches));
            TryPatchAll(typeof(ServerOwnershipPatchesV3));
            ServerAuthorityPatches.SimulationActive = true;
        }

        // Patches every nested [HarmonyPatch] class of a patch group with this plugin's Harmony; a failing class is logged and skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void TryPatchAll(Type group)
        {
            foreach (Type nested in group.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!nested.IsDefined(typeof(HarmonyPatch), true)) continue;
                try { Harmony.CreateClassProcessor(nested).Patch(); }
                catch (Exception error) { Log?.LogWarning("Patch group " + group.Name + "." + nested.Name + " failed: " + error.GetBaseException().Message); }
            }
        }
    }
}
