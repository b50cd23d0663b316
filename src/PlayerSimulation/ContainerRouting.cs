/*
 * Sends a routed RPC that may need object ownership to the peer that owns its target object, not
 * to the peer it was addressed to. Handle returns false when it takes a call over. On the server
 * it holds, redirects or passes managed calls. On a client it can wrap a call in a Forward
 * message, which Forwarded unpacks and checks on the server. Held calls wait in per-object queues
 * until Flush, given the current time, delivers them to the owner or answers inventory requests
 * with a failure response. Deliver sets the dispatching flag, so a call it re-dispatches passes
 * back through Handle unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PlayerSimulation
{
    internal static class RequestRouter
    {
        /// <summary>
        /// Queues of held copies, keyed by target object. A key stays until its queue empties, so
        /// while it exists, later calls for that object are queued behind it and keep their order.
        /// </summary>
        static readonly Dictionary<ZDOID,Queue<Waiting>> waiting = new Dictionary<ZDOID, Queue<Waiting>>();
        /// <summary>
        /// Holds a snapshot of the keys so Flush can remove entries from waiting during its pass.
        /// </summary>
        static readonly List<ZDOID> scratch = new List<ZDOID>();
        /// <summary>
        /// Delegate to ZRoutedRpc's non-public HandleRoutedRPC. It runs a call on this peer when
        /// this peer owns the target.
        /// </summary>
        static readonly Action<ZRoutedRpc,ZRoutedRpc.RoutedRPCData> handle = AccessTools.MethodDelegate<Action<ZRoutedRpc,ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc),"HandleRoutedRPC"));
        static readonly Action<ZRoutedRpc,ZRoutedRpc.RoutedRPCData> route = AccessTools.MethodDelegate<Action<ZRoutedRpc,ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc),"RouteRPC"));
        /// <summary>
        /// Hashes of the three inventory requests; these are the only calls that receive a false
        /// response when dropped.
        /// </summary>
        static readonly int open = StringExtensionMethods.GetStableHashCode("RPC_RequestOpen");
        static readonly int stack = StringExtensionMethods.GetStableHashCode("RPC_RequestStack");
        static readonly int take = StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll");
        /// <summary>
        /// True only while Deliver runs, so the nested Handle call for the same packet returns true
        /// at once instead of rerouting it again.
        /// </summary>
        static bool dispatching;
        /// <summary>
        /// Total number of packets across all queues. Flush returns early at zero, and Saturated
        /// compares it to 2048.
        /// </summary>
        static int held;

        internal static bool Handle(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet, bool local)
        {
            // Calls with no target peer (0), no target object, or a method outside the catalog's
            // potential-owner set take the native path, as do calls in single player.
            if (dispatching || ZNet.IsSinglePlayer || packet == null || packet.m_targetPeerID == 0L || packet.m_targetZDO.IsNone() ||
                !ObjectCatalog.PotentialOwnerRequest(packet.m_methodHash) || !ZNet.instance || ZDOMan.instance == null) return true;
            ZDO target = ZDOMan.instance.GetZDO(packet.m_targetZDO);
            if (local && Plugin.Local != null && target != null && target.IsOwner()) Plugin.Local.Refilling(target, packet.m_methodHash);
            if (ZNet.instance.IsServer() && Plugin.Controller != null && Plugin.Controller.Active && Plugin.Controller.IsManaged(target, packet.m_methodHash))
            {
                // Hold always returns true, so a call arriving during a handoff commit, or behind
                // already-waiting calls, is consumed here.
                if (Plugin.Controller.Handoffs.Committing(packet.m_targetZDO) || waiting.ContainsKey(packet.m_targetZDO))
                { if (Hold(packet)) return false; }
                long owner = target.GetOwner();
                // Redirects only when the owner differs from the addressed peer and the controller
                // reports the owner available. A copy is passed so Deliver's changes leave the
                // caller's packet untouched.
                if (owner != packet.m_targetPeerID && Plugin.Controller.Available(owner, target.GetPosition()))
                { Deliver(rpc, Copy(packet), owner); return false; }
                return true;
            }
            if (local && Plugin.Local != null)
            {
                long owner; ushort revision;
                if (Plugin.Local.ForwardDestination(packet.m_targetZDO, target, packet.m_methodHash, out owner, out revision))
                {
                    ZPackage original = new ZPackage();
                    packet.Serialize(original);
                    // Writes owner, revision and the serialized call in this order; Forwarded
                    // reads them in the same order.
                    Plugin.Network.ToServer(Message.Forward, delegate(ZPackage p) { p.Write(owner); p.Write(revision); p.Write(original); });
                    return false;
                }
            }
            return true;
        }

        internal static void Forwarded(long sender, ZPackage packet)
        {
            if (Plugin.Controller == null || !Plugin.Controller.Active) return;
            long owner = packet.ReadLong();
            ushort revision = packet.ReadUShort();
            ZPackage original = new ZPackage();
            packet.ReadPackage(ref original);
            // Nested packages over 16 × 1024 = 16384 bytes are dropped before they are
            // deserialized.
            if (original.Size() > 16 * 1024) return;
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(original);
            // The forwarded call must be addressed to the forwarding peer itself, and the handoffs
            // must accept that owner and revision for the object.
            if (data.m_targetPeerID != sender || data.m_targetPeerID == 0L || data.m_targetZDO.IsNone() ||
                !Plugin.Controller.Handoffs.AcceptsForward(data.m_targetZDO, sender, owner, revision, data.m_methodHash)) return;
            ZDO target = ZDOMan.instance.GetZDO(data.m_targetZDO);
            if (target == null) return;
            // If neither branch applies, the call is dropped with no response.
            if (Plugin.Controller.Handoffs.Committing(data.m_targetZDO)) Hold(data);
            else if (Plugin.Controller.Available(target.GetOwner(), target.GetPosition())) Deliver(ZRoutedRpc.instance, data, target.GetOwner());
        }

        static bool Hold(ZRoutedRpc.RoutedRPCData packet)
        {
            if (!waiting.TryGetValue(packet.m_targetZDO, out Queue<Waiting> queue)) { queue = new Queue<Waiting>(); waiting.Add(packet.m_targetZDO, queue); }
            // At stores the unscaled time; Flush measures the 5 s and 12 s limits from it.
            queue.Enqueue(new Waiting { Packet = Copy(packet), At = Time.unscaledTime }); held++;
            return true;
        }

        internal static void Flush(float now)
        {
            if (held == 0 || !ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ZDOMan.instance == null) return;
            scratch.Clear(); foreach (ZDOID id in waiting.Keys) scratch.Add(id);
            foreach (ZDOID id in scratch)
            {
                if (!waiting.TryGetValue(id, out Queue<Waiting> queue)) continue;
                ZDO target = ZDOMan.instance.GetZDO(id); bool commit = Plugin.Controller != null && Plugin.Controller.Handoffs.Committing(id);
                // Only the items present at the start are visited, so items re-queued in this pass
                // are not seen again until the next Flush.
                for (int count = queue.Count; count > 0; count--)
                {
                    Waiting item = queue.Dequeue();
                    int method = item.Packet.m_methodHash;
                    // Inventory requests expire after 5 s in any state. For example, an item held
                    // at 10.0 and flushed at 15.0 is denied.
                    if (Inventory(method) && now - item.At >= 5f) { held--; Deny(item.Packet); continue; }
                    if (target == null || !target.IsValid()) { held--; if (Inventory(method)) Deny(item.Packet); continue; }
                    // Calls wait while a commit runs, or for up to 12 s while the object has no
                    // owner (0). After that an ownerless call is dropped; otherwise it is
                    // delivered to the current owner.
                    if (commit || (target.GetOwner() == 0L && now - item.At < 12f)) queue.Enqueue(item);
                    else if (target.GetOwner() == 0L) { held--; if (Inventory(method)) Deny(item.Packet); }
                    else { held--; Deliver(ZRoutedRpc.instance, item.Packet, target.GetOwner()); }
                }
                // Removing the empty queue ends the queue-behind rule that Handle applies to this
                // object.
                if (queue.Count == 0) waiting.Remove(id);
            }
            scratch.Clear();
        }

        static bool Inventory(int method) { return method == open || method == stack || method == take; }
        static void Deny(ZRoutedRpc.RoutedRPCData packet)
        {
            // Any method other than open or stack maps to the take-all response. Only the three
            // inventory hashes reach here.
            string rpc = packet.m_methodHash == open ? "RPC_OpenResponse" : (packet.m_methodHash == stack ? "RPC_StackResponse" : "RPC_TakeAllResponse");
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(packet.m_senderPeerID, packet.m_targetZDO, rpc, new object[] { false });
        }
        static void Deliver(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet, long target)
        {
            // Rewinds the parameters to position 0 so the receiver reads them from the start.
            packet.m_targetPeerID = target; packet.m_parameters.SetPos(0); dispatching = true;
            // If the new owner is this session, the call runs here after the refill notice;
            // otherwise it is routed on. The finally block clears the flag even if the handler
            // throws.
            try { if (target == ZDOMan.GetSessionID()) { if (Plugin.Local != null) Plugin.Local.Refilling(ZDOMan.instance.GetZDO(packet.m_targetZDO), packet.m_methodHash); handle(rpc, packet); } else route(rpc, packet); }
            finally { dispatching = false; }
        }
        static ZRoutedRpc.RoutedRPCData Copy(ZRoutedRpc.RoutedRPCData packet)
        { return new ZRoutedRpc.RoutedRPCData { m_msgID = packet.m_msgID, m_senderPeerID = packet.m_senderPeerID, m_targetPeerID = packet.m_targetPeerID, m_targetZDO = packet.m_targetZDO, m_methodHash = packet.m_methodHash, m_parameters = new ZPackage(packet.m_parameters.GetArray()) }; }
        internal static bool Saturated { get { return held >= 2048; } }
        internal static void Reset() { waiting.Clear(); scratch.Clear(); held = 0; dispatching = false; }
        sealed class Waiting { internal ZRoutedRpc.RoutedRPCData Packet; internal float At; }
    }
}
