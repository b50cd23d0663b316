// Stand-in for FiresGhettoNetworking: routed-RPC dispatch (VanillaAccess, RoutedRpcManager, StationRouter).
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace FiresGhettoNetworkMod
{
    internal static class VanillaAccess
    {
        // Valheim's own ZRoutedRpc.HandleRoutedRPC body (an unpatched copy), so FGN's dispatcher can end in vanilla handling.
        internal static Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> HandleRoutedRpc;
        // ZRoutedRpc.RouteRPC as the game runs it (forwarding through the server).
        internal static Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> RouteRpc;

        internal static void Bind()
        {
            Harmony.ReversePatch(AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"),
                new HarmonyMethod(typeof(VanillaAccess), nameof(OriginalHandleRoutedRpc)));
            HandleRoutedRpc = OriginalHandleRoutedRpc;
            RouteRpc = AccessTools.MethodDelegate<Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(
                AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OriginalHandleRoutedRpc(ZRoutedRpc instance, ZRoutedRpc.RoutedRPCData data)
        {
            throw new NotImplementedException("Replaced by the reverse patch of ZRoutedRpc.HandleRoutedRPC.");
        }
    }

    internal static class RoutedRpcManager
    {
        // Every routed RPC handled locally goes through FGN: station routing first, otherwise vanilla handling.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ProcessRoutedRPC(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData data)
        {
            if (StationRouter.ConfigEnabled.Value && StationRouter.TryRoute(rpc, data)) return;
            VanillaAccess.HandleRoutedRpc(rpc, data);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        internal static class HandlePatch
        {
            private static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                CreatureOwnership.NoteRoutedRpc(__0);
                ProcessRoutedRPC(__instance, __0);
                return false;
            }
        }
    }

    internal static class StationRouter
    {
        internal static ConfigEntry<bool> ConfigEnabled;

        // On the server: a request addressed to this server for a station another peer owns is delivered to that owner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryRoute(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData data)
        {
            if (data.m_targetZDO.IsNone() || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                data.m_targetPeerID != ZDOMan.GetSessionID()) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
            return zdo != null && Station(zdo) && Deliver(rpc, zdo, data, data.m_senderPeerID);
        }

        // Stations are the objects players refill or craft at (smelters, kilns, cooking stations, fermenters, fires, workbenches).
        private static bool Station(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            return view && (view.GetComponent<Smelter>() || view.GetComponent<CookingStation>() || view.GetComponent<Fermenter>() ||
                view.GetComponent<Fireplace>() || view.GetComponent<CraftingStation>());
        }

        // Sends a copy of the request from sender on to the object's current owner; false when this peer (or nobody) owns it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Deliver(ZRoutedRpc rpc, ZDO zdo, ZRoutedRpc.RoutedRPCData data, long sender)
        {
            long owner = zdo.GetOwner();
            if (owner == 0L || owner == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(owner) == null) return false;
            VanillaAccess.RouteRpc(rpc, new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = data.m_msgID,
                m_senderPeerID = sender,
                m_targetPeerID = owner,
                m_targetZDO = data.m_targetZDO,
                m_methodHash = data.m_methodHash,
                m_parameters = data.m_parameters
            });
            return true;
        }
    }
}
