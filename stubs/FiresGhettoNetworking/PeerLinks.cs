// Stand-in for FiresGhettoNetworking: per-peer link state (ConnectionEcho, LinkController, ObberioVersionGate) and RPC registration.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ConnectionPatch
    {
        // FGN's peer-to-peer RPCs are registered on every new connection, on server and client alike.
        private static void Postfix(ZNetPeer peer)
        {
            CreatureOwnership.Register(peer.m_rpc);
            ConnectionEcho.Register(peer.m_rpc);
            ObberioVersionGate.Register(peer.m_rpc);
        }
    }

    internal static class ConnectionEcho
    {
        private const double Interval = 1.0;
        private static readonly Dictionary<ZRpc, float> s_rtt = new Dictionary<ZRpc, float>();
        private static double s_nextEcho;

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<long>("OBBERIO_Echo", OnEcho);
            rpc.Register<long>("OBBERIO_EchoReply", OnReply);
        }

        // Sends a time-stamped echo to every ready peer once per interval.
        internal static void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < s_nextEcho || !ZNet.instance) return;
            s_nextEcho = now + Interval;
            long stamp = (long)(now * 1000000.0);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) peer.m_rpc.Invoke("OBBERIO_Echo", stamp);
        }

        private static void OnEcho(ZRpc rpc, long stamp)
        {
            rpc.Invoke("OBBERIO_EchoReply", stamp);
        }

        private static void OnReply(ZRpc rpc, long stamp)
        {
            s_rtt[rpc] = (float)((Time.realtimeSinceStartupAsDouble * 1000000.0 - stamp) / 1000.0);
        }

        // Last measured echo round trip in milliseconds; false until an echo came back after a measurable time.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryRtt(ZNetPeer peer, out float ms)
        {
            return s_rtt.TryGetValue(peer.m_rpc, out ms) && ms > 0f;
        }
    }

    internal static class LinkController
    {
        // The echo round trip rounded to whole milliseconds, -1 before one was measured.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int PingMs(ZNetPeer peer)
        {
            return ConnectionEcho.TryRtt(peer, out float ms) ? (int)System.Math.Round(ms) : -1;
        }
    }

    internal static class ObberioVersionGate
    {
        // The version this FGN announces to its peers (its plugin version).
        internal const string Version = "1.0.0";
        private static readonly Dictionary<ZRpc, string> s_versions = new Dictionary<ZRpc, string>();

        // Each side of a new connection tells the other which FGN it runs; a peer without FGN never does.
        internal static void Register(ZRpc rpc)
        {
            rpc.Register<string>("OBBERIO_Version", (sender, version) => s_versions[sender] = version);
            rpc.Invoke("OBBERIO_Version", Version);
        }

        // A ready peer that announced the same FGN version.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsMatched(ZNetPeer peer)
        {
            return peer != null && peer.m_rpc != null && peer.IsReady() && s_versions.TryGetValue(peer.m_rpc, out string version) && version == Version;
        }
    }
}
