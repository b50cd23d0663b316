/*
 * Returns a latency estimate in seconds. It prefers a positive injected value, then the bridge's
 * measured value in milliseconds, then the socket's reported ping.
 */
using System;

namespace TooManyLags
{
    internal static class MobBridgeLatency
    {
        internal static float Measure(ZNetPeer peer, ObberioCombatBridge bridge, float injected = 0f)
        {
            if (MobBridgeTimeline.Finite(injected) && injected > 0f) { return injected; }
            float measuredMs;
            if (peer != null && bridge != null && bridge.TryMeasuredRtt(peer, out measuredMs) && MobBridgeTimeline.Finite(measuredMs) && measuredMs > 0f) { return measuredMs / 1000f; }
            ISocket socket = peer == null || peer.m_rpc == null ? null : peer.m_rpc.GetSocket();
            // Falls back to 0.1 s when there is no connected socket or the ping is outside 0 to
            // 60000 ms.
            if (socket == null || !socket.IsConnected()) { return 0.1f; }
            float send, recv, lost, jitter;
            int pingMs;
            socket.GetConnectionQuality(out send, out recv, out pingMs, out lost, out jitter);
            if (pingMs < 0 || pingMs > 60000) { return 0.1f; }
            // Floors the result at 1 ms, so a ping of 0 gives 0.001.
            return Math.Max(0.001f, pingMs / 1000f);
        }
    }
}
