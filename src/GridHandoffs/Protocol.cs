/*
 * Runs a side channel on one named RPC per peer that negotiates feature flags between a dedicated
 * server and its clients, and that carries ownership-handoff traffic for world objects. The server
 * sends commit and status requests tagged with an epoch token. The client decides whether to hand
 * the object over natively and answers with a Result. Readiness probes ask a recipient client
 * whether it already holds a current replica before routed requests go through. Small control
 * messages queued between BeginBatch and EndBatch go out as one Bundle. Per-peer state lives in
 * Connection objects keyed by ZRpc, and Start must run before any of this is wired or patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TooManyLags.NetworkSavings;
using UnityEngine;

namespace TooManyLags.GridHandoffs
{
    internal static class Protocol
    {
        /// <summary>
        /// Wire opcode written as the first int of every packet. Values follow declaration order,
        /// so inserting or reordering members changes what both sides read.
        /// </summary>
        private enum Message
        {
            Hello,
            Welcome,
            Commit,
            Status,
            Result,
            Ready,
            ReadyResult,
            Relay,
            ReadyLost,
            Loaded,
            PhysicsCommit,
            Bundle,
            TamedCommit
        }

        /// <summary>
        /// Single RPC name registered on each connection; both sides must use the same string.
        /// </summary>
        private const string RpcName = "TooManyLags_GridHandoff_1";
        /// <summary>
        /// Maximum records per Bundle, enforced when queuing and again when a Bundle is received.
        /// </summary>
        private const int BatchRecords = 32;
        /// <summary>
        /// Byte ceiling for one Bundle. Send flushes before a record would push the packed bundle
        /// past it, and ReceiveBundle drops larger bundles.
        /// </summary>
        private const int BatchBytes = 4096;
        /// <summary>
        /// Largest single control packet. Bigger packets are never queued on send and, except
        /// Relay, are ignored on receive.
        /// </summary>
        private const int ControlBytes = 256;

        /// <summary>
        /// Per-RPC state for one peer. On the server the capability bools come from the client's
        /// Hello flags; on the client StaticGrid, TextEditing, LooseItems, PhysicsObjects and
        /// Batching come from the server's Welcome.
        /// </summary>
        private sealed class Connection
        {
            internal ZNetPeer Peer;
            internal bool Capable;
            internal bool LoadedProof;
            internal bool IncineratorGuard;
            internal bool InitialProof;
            internal bool StaticGrid;
            internal bool TextEditing;
            internal bool LooseItems;
            internal bool PhysicsGuard;
            internal bool PhysicsObjects;
            internal bool Batching;
            /// <summary>
            /// True while this connection sits in the shared outgoing list, so a link is added at
            /// most once per flush cycle.
            /// </summary>
            internal bool Queued;
            /// <summary>
            /// Packets waiting for the next Bundle, created lazily with room for BatchRecords
            /// entries.
            /// </summary>
            internal List<ZPackage> Outgoing;
            internal bool TamedGuard;
            /// <summary>
            /// Running size of queued records, counting each as a 4-byte length prefix plus its
            /// packet size.
            /// </summary>
            internal int Bytes;
            /// <summary>
            /// Tracks commit epochs from the server; Begin, Settle and Decided gate and report each
            /// handoff decision.
            /// </summary>
            internal readonly CommitFence Fence = new CommitFence();
            /// <summary>
            /// Client-side timing for re-sending Hello until a Welcome is accepted.
            /// </summary>
            internal readonly CapabilityGreeting Greeting = new CapabilityGreeting();
        }

        /// <summary>
        /// Remembers that this client answered a readiness probe positively for a view, so Unload
        /// can send ReadyLost with the same id and token.
        /// </summary>
        private sealed class Advertisement
        {
            internal ZNetPeer Peer;
            internal ZDOID Id;
            internal long Token;
        }

        /// <summary>
        /// Server-side readiness record for one object and recipient, reused only while Data, Rpc,
        /// Owner and Revision still match the object's current state.
        /// </summary>
        private sealed class Readiness
        {
            internal ZDO Data;
            internal ZRpc Rpc;
            internal long Owner;
            internal uint Revision;
            internal uint MinimumState;
            internal ReadinessProbe Probe;
        }

        /// <summary>
        /// Per-view classification memo; Inspected marks that the InitialRoot check has already run
        /// and its results are stored.
        /// </summary>
        private sealed class KindCache
        {
            internal Kinds Kind;
            internal bool Inspected;
            internal bool Initial;
            internal Container Inventory;
            internal Incinerator Incinerator;
        }

        /// <summary>
        /// Unscaled time until which a commit of this object is refused after a local refill
        /// request.
        /// </summary>
        private sealed class Lease
        {
            internal float Until;
        }

        /// <summary>
        /// Connections with queued packets awaiting FlushBatches.
        /// </summary>
        private static readonly List<Connection> outgoing = new List<Connection>();
        /// <summary>
        /// Double buffer for deferred Loaded probes: new probes go to localPending, and
        /// FlushDeferred swaps it with localWork before processing.
        /// </summary>
        private static List<LocalProbe> localPending = new List<LocalProbe>();
        private static List<LocalProbe> localWork = new List<LocalProbe>();
        /// <summary>
        /// A Loaded probe that failed its immediate replica check on the client, retried later by
        /// FlushDeferred with the same fields.
        /// </summary>
        private struct LocalProbe
        {
            internal Connection Link;
            internal ZRpc Rpc;
            internal ZDOID Id;
            internal long Token;
            internal long Owner;
            internal uint Revision;
            internal uint Minimum;
            internal Vector3 Position;
            internal Kinds InitialKind;
        }
        private static readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc, Connection>();
        /// <summary>
        /// Server-side readiness records keyed by object id.
        /// </summary>
        private static readonly Dictionary<ZDOID, Readiness> ready = new Dictionary<ZDOID, Readiness>();
        /// <summary>
        /// Scratch list reused by Disconnect to collect keys, since the dictionary can't be changed
        /// while it is enumerated.
        /// </summary>
        private static readonly List<ZDOID> retiring = new List<ZDOID>();
        /// <summary>
        /// Weak tables: entries disappear when the view or ZDO is collected, and Unload removes
        /// them earlier.
        /// </summary>
        private static ConditionalWeakTable<ZNetView, KindCache> kinds = new ConditionalWeakTable<ZNetView, KindCache>();
        private static ConditionalWeakTable<ZDO, Lease> refills = new ConditionalWeakTable<ZDO, Lease>();
        private static ConditionalWeakTable<ZNetView, Advertisement> advertised = new ConditionalWeakTable<ZNetView, Advertisement>();
        /// <summary>
        /// Optional hook; when set and it returns true for an object, the client refuses a commit
        /// for it.
        /// </summary>
        internal static Func<ZDO, bool> TextEditBusy;
        internal static bool TextEditingAvailable;
        /// <summary>
        /// Nesting count of BeginBatch calls; packets are only queued while it is above zero.
        /// </summary>
        private static int batchDepth;
        /// <summary>
        /// Re-entry guard for FlushBatches.
        /// </summary>
        private static bool flushingBatches;
        /// <summary>
        /// Shared counter passed by reference to each probe Query, which draws the token carried in
        /// a Ready message.
        /// </summary>
        private static long readinessToken;
        private static Harmony patches;
        /// <summary>
        /// Bound in Start to the static OnHandOff method of the given assembly and invoked as the
        /// native handoff.
        /// </summary>
        private static Action<ZRpc, ZDOID, long> nativeCommit;
        private static bool started;
        /// <summary>
        /// Set when a Welcome did not satisfy the greeting; ClientHello keeps sending Hello only
        /// while it is true.
        /// </summary>
        private static bool clientGreetingPending;

        /// <summary>
        /// Reader for Container's non-public loading field, or null if it cannot be bound. Null
        /// clears Hello bit 4 and makes InitialCommit refuse any object with an inventory.
        /// </summary>
        private static readonly Func<Container, bool> inventoryLoading = BindInventoryLoading();

        /// <summary>
        /// Each Supports query is false unless the peer passes Capable and its connection carries
        /// the matching Hello flag, here bit 8.
        /// </summary>
        internal static bool SupportsTextEditing(ZNetPeer peer)
        {
            if (!Capable(peer) || !connections.TryGetValue(peer.m_rpc, out var link))
                return false;
            return link.TextEditing;
        }

        /// <summary>
        /// Loose-item support comes from Hello bit 16.
        /// </summary>
        internal static bool SupportsLooseItems(ZNetPeer peer)
        {
            if (!Capable(peer) || !connections.TryGetValue(peer.m_rpc, out var link))
                return false;
            return link.LooseItems;
        }

        /// <summary>
        /// Physics support is the PhysicsGuard flag from Hello bit 32.
        /// </summary>
        internal static bool SupportsPhysics(ZNetPeer peer)
        {
            if (!Capable(peer) || !connections.TryGetValue(peer.m_rpc, out var link))
                return false;
            return link.PhysicsGuard;
        }

        /// <summary>
        /// Tamed support comes from Hello bit 256.
        /// </summary>
        internal static bool SupportsTamed(ZNetPeer peer)
        {
            if (!Capable(peer) || !connections.TryGetValue(peer.m_rpc, out var link))
                return false;
            return link.TamedGuard;
        }

        /// <summary>
        /// Builds the reader through FieldReader. Any reflection failure, including a missing
        /// field, yields null instead of an exception.
        /// </summary>
        private static Func<Container, bool> BindInventoryLoading()
        {
            try
            {
                const BindingFlags flags = BindingFlags.Instance |
                                           BindingFlags.NonPublic;
                return FieldReader.Create<Container, bool>(
                    typeof(Container).GetField("m_loading", flags));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Published as AuthorityController.InitialClient; true only for a capable peer whose Hello
        /// set bit 4.
        /// </summary>
        private static bool InitialPeer(ZNetPeer peer)
        {
            return Capable(peer) && connections.TryGetValue(peer.m_rpc, out var link) &&
                link.InitialProof;
        }

        /// <summary>
        /// A StateTransfer failure is only logged. A missing handoff type or OnHandOff method
        /// throws here, through GetType with throwOnError true or CreateDelegate, before any
        /// callback is wired or patch applied.
        /// </summary>
        internal static void Start(Assembly obberio)
        {
            try { StateTransfer.Start(obberio); }
            catch (Exception error)
            {
                Plugin.Warn("Compact ownership unavailable; full native state retained. " +
                    error.GetBaseException().Message);
            }

            var type = obberio.GetType("FiresGhettoNetworkMod.CreatureOwnership", true);
            var method = type.GetMethod("OnHandOff", BindingFlags.Static | BindingFlags.NonPublic);
            nativeCommit = (Action<ZRpc, ZDOID, long>)Delegate.CreateDelegate(
                typeof(Action<ZRpc, ZDOID, long>), method);
            // Publishes this class's checks and senders as delegates on other components; Stop
            // clears the same set.
            ObberioOwnerHandoff.CooperativeClient = Capable;
            AuthorityController.LooseItemClient = SupportsLooseItems;
            AuthorityController.PhysicsClient = SupportsPhysics;
            AuthorityController.TamedClient = SupportsTamed;
            AuthorityController.BeginNetworkBatch = BeginBatch;
            AuthorityController.EndNetworkBatch = EndBatch;
            AuthorityController.FlushNetworkBatch = FlushBatches;
            ObberioOwnerHandoff.IdentifiedSend = SendCommit;
            ObberioOwnerHandoff.IdentifiedStatus = SendStatus;
            RequestRouter.RecipientReady = Ready;
            AuthorityController.ReadinessRemoved = Forget;
            AuthorityController.ReadinessReset = ClearReadiness;
            AuthorityController.InitialClient = InitialPeer;
            patches = new Harmony("botanic.toomanylags.fgnaddon.gridhandoff");
            TamedMobHandoff.Install(patches, obberio);
            // Patch classes are applied one by one; if one throws, the later ones and the started
            // flag stay unset.
            foreach (var candidate in new[]
            {
                typeof(ConnectPatch), typeof(PeerReadyPatch), typeof(ReceivePatch),
                typeof(UnloadPatch), typeof(ShutdownPatch), typeof(DisconnectPatch),
                typeof(IncineratorOpenPatch), typeof(IncineratorStackPatch),
                typeof(IncineratorTakeAllPatch)
            })
            {
                patches.CreateClassProcessor(candidate).Patch();
            }
            patches.CreateClassProcessor(typeof(PhysicsObjects.GainPatch)).Patch();
            IncineratorProtection.Active = IncineratorProtection.Supported;
            IncineratorProtection.Client = IncineratorCapable;
            started = true;
            // Peers that connected before this point never passed through ConnectPatch, so they
            // are registered here.
            if (ZNet.instance)
            {
                foreach (var peer in ZNet.instance.GetPeers()) Connect(peer);
            }
        }

        /// <summary>
        /// Undoes Start: it removes the patches, clears every delegate Start set, drops
        /// nativeCommit and then wipes protocol state through Reset.
        /// </summary>
        internal static void Stop()
        {
            StateTransfer.Stop();
            patches?.UnpatchSelf();
            patches = null;
            IncineratorProtection.Active = false;
            IncineratorProtection.Client = null;
            ObberioOwnerHandoff.CooperativeClient = null;
            ObberioOwnerHandoff.IdentifiedSend = null;
            ObberioOwnerHandoff.IdentifiedStatus = null;
            AuthorityController.LooseItemClient = null;
            AuthorityController.TamedClient = null;
            AuthorityController.PhysicsClient = null;
            PhysicsObjects.Reset();
            AuthorityController.EndNetworkBatch = null;
            AuthorityController.BeginNetworkBatch = null;
            AuthorityController.FlushNetworkBatch = null;
            RequestRouter.RecipientReady = null;
            AuthorityController.ReadinessRemoved = null;
            AuthorityController.ReadinessReset = null;
            AuthorityController.InitialClient = null;
            nativeCommit = null;
            started = false;
            Reset();
        }

        /// <summary>
        /// Also called by ShutdownPatch, which leaves the patches and the started flag in place.
        /// The weak tables are replaced with new instances, which drops all their entries.
        /// </summary>
        private static void Reset()
        {
            StateTransfer.Reset();
            connections.Clear();
            outgoing.Clear();
            batchDepth = 0;
            ready.Clear();
            retiring.Clear();
            localPending.Clear();
            localWork.Clear();
            kinds = new ConditionalWeakTable<ZNetView, KindCache>();
            refills = new ConditionalWeakTable<ZDO, Lease>();
            advertised = new ConditionalWeakTable<ZNetView, Advertisement>();
            clientGreetingPending = false;
        }

        /// <summary>
        /// A peer counts as capable only if it is ready, its rpc is registered here for that same
        /// peer object, the link is marked Capable, and Current still holds.
        /// </summary>
        internal static bool Capable(ZNetPeer peer)
        {
            return peer != null && peer.IsReady() && peer.m_rpc != null &&
                connections.TryGetValue(peer.m_rpc, out var link) &&
                ReferenceEquals(link.Peer, peer) && link.Capable && Current(link, peer.m_rpc);
        }

        private static bool IncineratorCapable(ZNetPeer peer)
        {
            return Capable(peer) && connections.TryGetValue(peer.m_rpc, out var link) &&
                link.IncineratorGuard;
        }

        /// <summary>
        /// Guards against stale links: the peer must still be the one ZNet returns for its uid and
        /// must still use this rpc. Returns false when ZNet is gone.
        /// </summary>
        private static bool Current(Connection connection, ZRpc rpc)
        {
            return ZNet.instance && ReferenceEquals(
                ZNet.instance.GetPeer(connection.Peer.m_uid), connection.Peer) &&
                ReferenceEquals(connection.Peer.m_rpc, rpc);
        }

        /// <summary>
        /// Ignores peers already registered, so Start and ConnectPatch can both call it. The
        /// handler closes over this Connection, so Receive always gets the link that registered it.
        /// </summary>
        private static void Connect(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null || connections.ContainsKey(peer.m_rpc)) return;
            StateTransfer.Connect(peer);
            var connection = new Connection { Peer = peer };
            connections.Add(peer.m_rpc, connection);
            peer.m_rpc.Register<ZPackage>(RpcName, (rpc, packet) => Receive(connection, rpc, packet));
        }

        /// <summary>
        /// Client only: while a greeting is pending and the server link is current, sends Hello
        /// when Greeting says it is due. Once the link is capable or Greeting stops waiting, the
        /// pending flag is cleared and no further Hello goes out.
        /// </summary>
        internal static void ClientHello()
        {
            if (!started || !clientGreetingPending || !ZNet.instance ||
                ZNet.instance.IsDedicated()) return;
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null || !peer.IsReady() || peer.m_rpc == null ||
                !connections.TryGetValue(peer.m_rpc, out var link) ||
                !Current(link, peer.m_rpc)) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (link.Capable || !link.Greeting.Waiting(now))
            {
                clientGreetingPending = false;
                return;
            }
            if (link.Greeting.Due(now))
            {
                try
                {
                    Send(peer, Message.Hello, delegate(ZPackage packet)
                    {
                        // With incinerator protection the low bits are 3, otherwise 1. Bit 4 is
                        // set when the loading reader exists, 8 for text editing and 128 when
                        // state transfer is active; 16, 32, 64 and 256 are always set. Example:
                        // protection on, reader bound, no text editing and no state transfer gives
                        // 3+4+16+32+64+256 = 375.
                        packet.Write((IncineratorProtection.Active ? 3 : 1) |
                            (inventoryLoading != null ? 4 : 0) |
                            (TextEditingAvailable ? 8 : 0) |
                            16 |
                            32 |
                            64 |
                            256 |
                            (TooManyLags.NetworkSavings.StateTransfer.Active ? 128 : 0));
                    });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Server only: sends Welcome to a ready, current peer, telling it whether its Hello has
        /// already been accepted.
        /// </summary>
        internal static void Offer(ZNetPeer peer)
        {
            if (!started || !ZNet.instance || !ZNet.instance.IsDedicated() || peer == null ||
                !peer.IsReady() || peer.m_rpc == null) return;
            if (connections.TryGetValue(peer.m_rpc, out var link) && Current(link, peer.m_rpc))
            {
                try { Send(peer, Message.Welcome,
                    packet => Welcome(packet, link.Capable)); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Field order is the order the client reads in Receive: acknowledged, static grid, text
        /// editing, loose items, physics objects, batching, state transfer. Loose items and
        /// batching are always offered.
        /// </summary>
        private static void Welcome(ZPackage packet, bool acknowledged)
        {
            packet.Write(acknowledged);
            packet.Write(Plugin.Controller != null && Plugin.Controller.StaticGridEnabled);
            packet.Write(TextEditingAvailable);
            packet.Write(true);
            packet.Write(Plugin.Controller != null && Plugin.Controller.PhysicsEnabled);
            packet.Write(true);
            packet.Write(StateTransfer.Active);
        }

        /// <summary>
        /// Runs after peer info is processed, so a dedicated server offers Welcome as soon as the
        /// peer is ready.
        /// </summary>
        private static void PeerReady(ZRpc rpc)
        {
            if (!connections.TryGetValue(rpc, out var connection) ||
                !Current(connection, rpc) || !connection.Peer.IsReady())
                return;
            if (ZNet.instance.IsDedicated()) Offer(connection.Peer);
        }

        /// <summary>
        /// Writes opcode plus payload. While a batch is open and the peer negotiated batching,
        /// small batchable packets are queued. Anything else first flushes that peer's queue, so
        /// earlier queued packets still arrive before it, and is then sent at once. Peers with no
        /// Connection get a direct Invoke.
        /// </summary>
        private static void Send(ZNetPeer peer, Message message, Action<ZPackage> write)
        {
            var packet = new ZPackage();
            packet.Write((int)message);
            if (write != null) write(packet);
            if (connections.TryGetValue(peer.m_rpc, out var link))
            {
                if (batchDepth > 0 && link.Capable && link.Batching && Batchable(message) &&
                    packet.Size() <= ControlBytes)
                {
                    if (link.Outgoing == null) link.Outgoing = new List<ZPackage>(BatchRecords);
                    // The 12 covers the bundle's opcode and count ints plus this record's 4-byte
                    // prefix, so a flush happens when 8 + Bytes + 4 + size would exceed 4096.
                    // Example: Bytes 4000 and a 100-byte packet gives 4112, so the queue is sent
                    // first.
                    if (link.Outgoing.Count > 0 && (link.Outgoing.Count == BatchRecords ||
                        link.Bytes + 12 + packet.Size() > BatchBytes)) Flush(link);
                    if (!link.Queued)
                    {
                        link.Queued = true;
                        outgoing.Add(link);
                    }
                    link.Outgoing.Add(packet);
                    link.Bytes += 4 + packet.Size();
                    return;
                }
                Flush(link);
            }
            peer.m_rpc.Invoke(RpcName, packet);
        }

        /// <summary>
        /// Hello, Welcome, Relay, Bundle and TamedCommit are excluded and always go out
        /// immediately.
        /// </summary>
        private static bool Batchable(Message message)
        {
            return message == Message.Commit || message == Message.PhysicsCommit ||
                message == Message.Status || message == Message.Result ||
                message == Message.Ready || message == Message.ReadyResult ||
                message == Message.ReadyLost || message == Message.Loaded;
        }

        internal static void BeginBatch()
        {
            batchDepth++;
        }

        /// <summary>
        /// Ignores calls with no open batch, and flushes only when the outermost batch closes.
        /// </summary>
        internal static void EndBatch()
        {
            if (batchDepth <= 0 || --batchDepth != 0) return;
            FlushBatches();
        }

        /// <summary>
        /// Flushes every queued link once. Queued is cleared before each flush so the link can
        /// queue again later. The list is cleared in finally even if a flush throws.
        /// </summary>
        private static void FlushBatches()
        {
            if (flushingBatches || outgoing.Count == 0) return;
            flushingBatches = true;
            try
            {
                for (int i = 0; i < outgoing.Count; ++i)
                {
                    var link = outgoing[i];
                    link.Queued = false;
                    Flush(link);
                }
            }
            finally
            {
                outgoing.Clear();
                flushingBatches = false;
            }
        }

        /// <summary>
        /// Drops the queue when the peer is stale or not ready. One queued packet is sent
        /// unwrapped; two or more go as one Bundle holding the opcode, the count and each
        /// length-prefixed record. Packing errors fall back to individual sends, and any other
        /// error drops the queue with a warning.
        /// </summary>
        private static void Flush(Connection c)
        {
            if (c.Outgoing == null || c.Outgoing.Count == 0) return;
            try
            {
                if (!Current(c, c.Peer.m_rpc) || !c.Peer.IsReady())
                {
                    c.Outgoing.Clear();
                    c.Bytes = 0;
                    return;
                }

                if (!c.Batching)
                {
                    FlushIndividual(c);
                    return;
                }

                ZPackage bundle;
                try
                {
                    if (c.Outgoing.Count == 1)
                    {
                        bundle = c.Outgoing[0];
                    }
                    else
                    {
                        bundle = new ZPackage();
                        bundle.Write((int)Message.Bundle);
                        bundle.Write(c.Outgoing.Count);
                        foreach (var packet in c.Outgoing) bundle.Write(packet);
                    }
                }
                catch (Exception error)
                {
                    BatchWarning("pack", error);
                    FlushIndividual(c);
                    return;
                }
                // The queue is emptied before sending, so a send failure does not resend these
                // records later.
                c.Outgoing.Clear();
                c.Bytes = 0;
                InvokeControl(c, bundle);
            }
            catch (Exception error)
            {
                c.Outgoing.Clear();
                c.Bytes = 0;
                BatchWarning("flush", error);
            }
        }

        /// <summary>
        /// Works on a copy and empties the queue first. If the peer goes stale or not ready midway,
        /// the rest of the copy is dropped.
        /// </summary>
        private static void FlushIndividual(Connection c)
        {
            var packets = c.Outgoing.ToArray();
            c.Outgoing.Clear();
            c.Bytes = 0;
            foreach (var packet in packets)
            {
                if (packet == null) continue;
                if (!Current(c, c.Peer.m_rpc)) break;
                if (!c.Peer.IsReady()) return;
                InvokeControl(c, packet);
            }
        }

        /// <summary>
        /// Send errors are logged, not thrown, so one failing peer does not stop FlushBatches for
        /// the others.
        /// </summary>
        private static void InvokeControl(Connection c, ZPackage packet)
        {
            try
            {
                c.Peer.m_rpc.Invoke(RpcName, packet);
            }
            catch (Exception error)
            {
                BatchWarning("send", error);
            }
        }

        private static void BatchWarning(string stage, Exception error)
        {
            Plugin.Warn("Grid control batch " + stage + " failed: " +
                error.GetBaseException().Message);
        }

        /// <summary>
        /// Validates the whole bundle before acting on any record. The sender must have negotiated
        /// batching and the count must be 2 to 32. Each record must be 4 to ControlBytes long, fit
        /// in the remaining bytes and be batchable. The bundle must also be consumed exactly. Any
        /// failure discards every record.
        /// </summary>
        private static void ReceiveBundle(Connection c, ZRpc rpc, ZPackage packet)
        {
            if (!c.Capable || !c.Batching || packet.Size() > BatchBytes) return;
            int count = packet.ReadInt();
            if (count < 2 || count > BatchRecords) return;
            var records = new List<ZPackage>(count);
            for (int i = 0; i < count; ++i)
            {
                int start = packet.GetPos();
                int size = packet.ReadInt();
                if (size < 4 || size > ControlBytes || size > packet.Size() - packet.GetPos()) return;
                // Rewinds to the length prefix because ReadPackage reads it again.
                packet.SetPos(start);
                var record = packet.ReadPackage();
                if (!Batchable((Message)record.ReadInt())) return;
                // Rewinds the record so Receive reads its opcode again.
                record.SetPos(0);
                records.Add(record);
            }
            if (packet.GetPos() != packet.Size()) return;
            // Records are replayed inside a batch so the replies they trigger can be bundled.
            BeginBatch();
            try
            {
                foreach (var record in records) Receive(c, rpc, record);
            }
            finally
            {
                EndBatch();
            }
        }

        /// <summary>
        /// Picks TamedCommit for tamed objects, else PhysicsCommit when the controller reports a
        /// physics transfer, else Commit. Payload is token, id, target and owner revision, then the
        /// sleep flag for physics or the initial kind when known. The client reads a trailing kind
        /// only if bytes remain.
        /// </summary>
        private static void SendCommit(ZNetPeer peer, ZDOID id, long target, uint revision,
            long token)
        {
            var data = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            var initial = data != null && Plugin.Controller != null
                ? Plugin.Controller.CommitKind(data) : Kinds.Unknown;
            bool sleepRequired = true;
            bool physics = data != null && Plugin.Controller != null &&
                Plugin.Controller.PhysicsTransfer(data, out sleepRequired);
            bool tamed = data != null && data.GetBool(ZDOVars.s_tamed);
            Send(peer, tamed ? Message.TamedCommit
                 : physics ? Message.PhysicsCommit : Message.Commit,
                delegate(ZPackage packet)
            {
                packet.Write(token);
                packet.Write(id);
                packet.Write(target);
                packet.Write(revision);
                if (physics) packet.Write(sleepRequired);
                else if (initial != Kinds.Unknown) packet.Write((int)initial);
            });
        }

        /// <summary>
        /// Status carries only the token and id; the client settles that epoch and reports without
        /// a handoff.
        /// </summary>
        private static void SendStatus(ZNetPeer peer, ZDOID id, long token)
        {
            Send(peer, Message.Status, delegate(ZPackage packet)
            {
                packet.Write(token);
                packet.Write(id);
            });
        }

        /// <summary>
        /// Single entry for all messages on this RPC. It ignores stale links and null packets,
        /// unwraps Bundles and drops oversized packets except Relay. A dedicated server then
        /// handles Hello, Result, ReadyResult, ReadyLost and Relay; a client accepts only messages
        /// from its current server peer. Read errors are caught and logged.
        /// </summary>
        private static void Receive(Connection connection, ZRpc rpc, ZPackage packet)
        {
            if (!Current(connection, rpc) || !connection.Peer.IsReady() || packet == null) return;
            try
            {
                var message = (Message)packet.ReadInt();
                bool dedicated = ZNet.instance.IsDedicated();
                if (message == Message.Bundle)
                {
                    ReceiveBundle(connection, rpc, packet);
                    return;
                }
                if (message != Message.Relay && packet.Size() > ControlBytes)
                {
                    return;
                }
                if (dedicated)
                {
                    if (message == Message.Hello)
                    {
                        // Flags follow the 4-byte opcode, so a Hello shorter than 8 bytes counts
                        // as no flags.
                        int flags = packet.Size() >= 8 ? packet.ReadInt() : 0;
                        bool loadedProof = (flags & 1) != 0;
                        bool incinerator = (flags & 2) != 0;
                        bool initial = (flags & 4) != 0;
                        // Counts as a change on first contact, on newly gained loaded proof, and
                        // on any change in the incinerator, initial, physics or tamed flags; only
                        // then is the controller told.
                        bool capabilityChanged =
                            !connection.Capable ||
                            (!connection.LoadedProof && loadedProof) ||
                            connection.IncineratorGuard != incinerator ||
                            connection.InitialProof != initial;
                        connection.Capable = true;
                        connection.LoadedProof = loadedProof;
                        connection.IncineratorGuard = incinerator;
                        connection.InitialProof = initial;
                        connection.TextEditing = (flags & 8) != 0;
                        connection.LooseItems = (flags & 16) != 0;
                        capabilityChanged |= connection.PhysicsGuard != ((flags & 32) != 0);
                        connection.PhysicsGuard = (flags & 32) != 0;
                        connection.Batching = (flags & 64) != 0;
                        capabilityChanged |= connection.TamedGuard != ((flags & 256) != 0);
                        connection.TamedGuard = (flags & 256) != 0;
                        StateTransfer.Enable(rpc, (flags & 128) != 0);
                        if (capabilityChanged && Plugin.Controller != null)
                            Plugin.Controller.CapabilityChanged(connection.Peer.m_uid);
                        // Every Hello is answered with a Welcome marked acknowledged.
                        Send(connection.Peer, Message.Welcome, reply => Welcome(reply, true));
                        return;
                    }
                    // Everything after Hello needs a capable sender and a live controller and ZDO
                    // manager.
                    if (!connection.Capable || Plugin.Controller == null ||
                        ZDOMan.instance == null) return;
                    if (message == Message.Result)
                    {
                        // Fields are read in the order Report writes them. The bool read as
                        // present is Report's fence decision, and the one read as owned is whether
                        // the object exists on the client. The pickup and physics flags are read
                        // only if bytes remain.
                        long token = packet.ReadLong();
                        var id = packet.ReadZDOID();
                        bool present = packet.ReadBool();
                        bool owned = packet.ReadBool();
                        long owner = packet.ReadLong();
                        uint revision = packet.ReadUInt();
                        uint state = packet.ReadUInt();
                        bool pickup = packet.GetPos() < packet.Size() &&
                            packet.ReadBool();
                        bool physics = packet.GetPos() < packet.Size() &&
                            packet.ReadBool();
                        // Results that the cooperative tracker does not accept for this rpc, id
                        // and token are dropped.
                        if (Plugin.Controller.Cooperative == null || !Plugin.Controller.Cooperative.Observed(
                            rpc, id, token, present, owned, owner, revision))
                            return;
                        var data = ZDOMan.instance.GetZDO(id);
                        // If the server thinks the sender owns the object but the reported
                        // revision is older than its own, the server pushes its copy to that peer.
                        if (owned && data != null && revision < data.OwnerRevision &&
                            data.GetOwner() == connection.Peer.m_uid)
                            ZDOMan.instance.ForceSendZDO(connection.Peer.m_uid, id);
                        // A readiness record for this rpc is discarded unless the report shows the
                        // sender as owner.
                        if (!owned || owner != connection.Peer.m_uid)
                            if (ready.TryGetValue(id, out var cleared) &&
                                ReferenceEquals(cleared.Rpc, rpc)) ready.Remove(id);
                        if (owned && data != null) SetFloor(data, owner, revision, state);
                        if (present && owned && pickup && data != null && owner == connection.Peer.m_uid)
                            Plugin.Controller.PickupBlocked(data, owner, revision);
                        if (present && owned && physics && data != null && owner == connection.Peer.m_uid)
                            Plugin.Controller.PhysicsBlocked(data, owner, revision);
                        // Waiting requests for this object are reconsidered after every accepted
                        // Result.
                        Plugin.Controller.Router.Flush(id);
                        return;
                    }
                    if (message == Message.ReadyResult)
                    {
                        var id = packet.ReadZDOID();
                        long token = packet.ReadLong();
                        bool available = packet.ReadBool();
                        // Responses count only while the record still belongs to the replying rpc;
                        // the extra replica bool a client appends for Loaded is not read here.
                        if (ready.TryGetValue(id, out var expected) &&
                            ReferenceEquals(expected.Rpc, rpc))
                            expected.Probe.Response(token, available, Time.unscaledTime);
                        Plugin.Controller.Router.Flush(id);
                        return;
                    }
                    if (message == Message.ReadyLost)
                    {
                        var id = packet.ReadZDOID();
                        long owner = packet.ReadLong();
                        // The long read here is the token the client wrote in Unload; it is passed
                        // on to Lost.
                        if (ready.TryGetValue(id, out var lost) &&
                            ReferenceEquals(lost.Rpc, rpc))
                            lost.Probe.Lost(owner);
                        return;
                    }
                    if (message == Message.Relay)
                    {
                        var request = new ZRoutedRpc.RoutedRPCData();
                        request.Deserialize(packet);
                        // Relayed requests must target the sending peer and a real object; the
                        // readiness record is dropped before the router takes over.
                        if (request.m_targetPeerID != connection.Peer.m_uid ||
                            request.m_targetZDO.IsNone()) return;
                        ready.Remove(request.m_targetZDO);
                        Plugin.Controller.Router.Forwarded(request);
                    }
                    return;
                }
                // On a client, only the current server peer may send the remaining messages.
                if (!connection.Peer.m_server ||
                    !ReferenceEquals(ZNet.instance.GetServerPeer(), connection.Peer)) return;
                if (message == Message.Welcome)
                {
                    // A Welcome holding only the opcode passes null to Greeting. Later flags
                    // default to false when absent, so a shorter Welcome turns those features off.
                    bool? acknowledged = packet.Size() > 4 ? packet.ReadBool() : (bool?)null;
                    connection.StaticGrid = packet.GetPos() < packet.Size() && packet.ReadBool();
                    connection.TextEditing = packet.GetPos() < packet.Size() && packet.ReadBool();
                    connection.LooseItems = packet.GetPos() < packet.Size() && packet.ReadBool();
                    connection.PhysicsObjects = packet.GetPos() < packet.Size() &&
                        packet.ReadBool();
                    // PhysicsObjects.Enabled is global and follows the latest Welcome.
                    PhysicsObjects.Enabled = connection.PhysicsObjects;
                    connection.Batching = packet.GetPos() < packet.Size() && packet.ReadBool();
                    StateTransfer.Enable(rpc, packet.GetPos() < packet.Size() && packet.ReadBool());
                    // If Greeting accepts the Welcome the link becomes capable; otherwise the
                    // client keeps sending Hello.
                    if (connection.Greeting.Welcome(acknowledged))
                    {
                        connection.Capable = true;
                        clientGreetingPending = false;
                    }
                    else
                    {
                        clientGreetingPending = true;
                        ClientHello();
                    }
                    return;
                }
                if (ZDOMan.instance == null) return;
                // Only commit, status and readiness messages are handled here, and receiving one
                // also marks the link capable.
                if (message != Message.Commit && message != Message.PhysicsCommit &&
                    message != Message.TamedCommit &&
                    message != Message.Status && message != Message.Ready &&
                    message != Message.Loaded)
                    return;
                connection.Capable = true;
                // Ready asks whether this client holds a live view of an object it owns. Loaded
                // asks whether it holds a current replica owned by another session at the same
                // position.
                if (message == Message.Ready || message == Message.Loaded)
                {
                    var id = packet.ReadZDOID();
                    long token = packet.ReadLong();
                    long owner = packet.ReadLong();
                    uint revision = packet.ReadUInt();
                    uint state = packet.ReadUInt();
                    bool before = message == Message.Loaded;
                    var position = before ? packet.ReadVector3() : default(Vector3);
                    var initial = before && packet.GetPos() < packet.Size() &&
                        packet.ReadBool() ? (Kinds)packet.ReadInt() : Kinds.Unknown;
                    var data = ZDOMan.instance.GetZDO(id);
                    var view = data != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
                    // For Ready, a positive token, this session as owner, a matching owner
                    // revision and a data revision at least the requested state make a replica.
                    // For Loaded with an unknown kind the owner must be the server peer's uid.
                    // With a known kind, any owner other than zero and this session will do, and
                    // the position must match exactly.
                    bool replica = token > 0 && data != null && data.IsValid() &&
                        data.GetOwner() == owner && ((before
                        ? (initial == Kinds.Unknown
                            ? owner == connection.Peer.m_uid
                            : owner != 0 && owner != ZDOMan.GetSessionID())
                        : owner == ZDOMan.GetSessionID())) &&
                        data.OwnerRevision == revision && data.DataRevision >= state &&
                        (!before || data.GetPosition() == position);
                    // A failing Loaded probe is not answered now but queued for FlushDeferred.
                    // Once 4096 probes are waiting, it is answered negatively at once.
                    if (before && !replica && localPending.Count < 4096)
                    {
                        localPending.Add(new LocalProbe
                        {
                            Link = connection, Rpc = rpc, Id = id, Token = token,
                            Owner = owner, Revision = revision, Minimum = state,
                            Position = position, InitialKind = initial
                        });
                        return;
                    }
                    // Loaded answers with replica alone; Ready also needs a valid, active view
                    // bound to this same ZDO.
                    bool available = replica && (before ||
                        (view && view.IsValid() && ReferenceEquals(view.GetZDO(), data) &&
                        view.gameObject.activeInHierarchy));
                    // A failed Ready pushes this client's copy of the object to the server.
                    if (!available && !before && data != null)
                        ZDOMan.instance.ForceSendZDO(id);
                    // The new advertisement replaces any earlier one for the view, so Unload
                    // reports the latest token.
                    if (available && view)
                    {
                        advertised.Remove(view);
                        advertised.Add(view, new Advertisement
                        {
                            Peer = connection.Peer, Id = id, Token = token
                        });
                    }
                    // Reply layout: id, token and available, plus replica for Loaded.
                    Send(connection.Peer, Message.ReadyResult, delegate(ZPackage writer)
                    {
                        writer.Write(id);
                        writer.Write(token);
                        writer.Write(available);
                        if (before) writer.Write(replica);
                    });
                    return;
                }
                // Commit and Status start with an epoch token and the object id; zero or negative
                // epochs are ignored without a reply.
                long epoch = packet.ReadLong();
                var creature = packet.ReadZDOID();
                if (epoch <= 0) return;
                bool physicsGridOwner = false;
                if (message == Message.Status)
                {
                    // Status settles the epoch and reports current state without trying a handoff.
                    connection.Fence.Settle(epoch);
                    Report(connection, creature, epoch, physicsGridOwner);
                    return;
                }

                long target = packet.ReadLong();
                uint ownerRevision = packet.ReadUInt();
                bool physicsCommit = message == Message.PhysicsCommit;
                bool sleepRequired = physicsCommit && packet.ReadBool();
                var initialKind = !physicsCommit && packet.GetPos() < packet.Size()
                    ? (Kinds)packet.ReadInt() : Kinds.Unknown;
                // The fence decides whether this epoch may attempt the handoff; either way a
                // Result follows.
                if (connection.Fence.Begin(epoch))
                {
                    var data = ZDOMan.instance.GetZDO(creature);
                    ZNetView view = data != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
                    if (physicsCommit)
                    {
                        // The client keeps a physics object, reported as blocked, when physics
                        // objects are off or no sleep is required but the target isn't the server
                        // peer. It also keeps it when the view or body is missing, or sleep is
                        // required but the object isn't sleeping.
                        physicsGridOwner = !connection.PhysicsObjects ||
                            (!sleepRequired && target != connection.Peer.m_uid) ||
                            !view || !PhysicsObjects.Body(view.gameObject) ||
                            (sleepRequired && !PhysicsObjects.Sleeping(view));
                    }
                    // view is non-null here, because the flag is only false when the view exists.
                    // A view not classified as a physics object also stays with this client.
                    if (physicsCommit && !physicsGridOwner &&
                        ObjectCatalog.Classify(view.gameObject) != Kinds.PhysicsObjects)
                        physicsGridOwner = true;
                    // Refusals: a missing or text-busy object, no local ownership, or an owner
                    // revision that mismatches or reaches ushort.MaxValue. Also: a zero target or
                    // this client as target, an invalid or inactive view, a recorded user, or a
                    // pending stand update. Finally: a loose-item guard, an unexpired refill
                    // lease, or a failed initial-kind check.
                    bool refused = physicsGridOwner || data == null ||
                        (TextEditBusy != null && TextEditBusy.Invoke(data)) ||
                        !data.IsOwner() || data.OwnerRevision != ownerRevision ||
                        ownerRevision >= ushort.MaxValue || target == 0 ||
                        target == ZDOMan.GetSessionID() || !view || !view.IsValid() ||
                        !view.gameObject.activeInHierarchy ||
                        data.GetLong(ZDOVars.s_user) != 0 || StandAction(view) ||
                        LooseItemGuard.Busy(view) ||
                        (refills.TryGetValue(data, out var lease) && Time.unscaledTime < lease.Until) ||
                        (initialKind != Kinds.Unknown && !InitialCommit(view, initialKind));
                    if (!refused)
                    {
                        // Motion is flushed before a physics object is handed over.
                        if (physicsCommit) PhysicsObjects.FlushMotion(view);
                        try
                        {
                            // Tamed commits use their own handler, while other commits skip tamed
                            // objects. Handoff errors are logged, so a Result is still sent.
                            if (message == Message.TamedCommit)
                            {
                                TamedMobHandoff.Commit(nativeCommit, rpc, creature, target);
                            }
                            else if (!data.GetBool(ZDOVars.s_tamed))
                            {
                                nativeCommit(rpc, creature, target);
                            }
                        }
                        catch (Exception error)
                        {
                            Plugin.Warn("Native grid handoff failed: " + error.GetBaseException().Message);
                        }
                    }
                }
                // Physics blocking is reported only for physics commits.
                Report(connection, creature, epoch, physicsCommit && physicsGridOwner);
            }
            catch (Exception error)
            {
                Plugin.Warn("Grid handoff packet rejected: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Sends this client's view of the object as a Result: the fence decision for the token,
        /// presence, owner, both revisions, and whether a loose-item guard or physics rule blocked
        /// it. Present objects are also force-sent so the server sees the same state.
        /// </summary>
        private static void Report(Connection connection, ZDOID id, long token,
            bool physicsBlocked = false)
        {
            var data = ZDOMan.instance.GetZDO(id);
            bool present = data != null && data.IsValid();
            long owner = present ? data.GetOwner() : 0;
            uint revision = present ? data.OwnerRevision : 0u;
            uint state = present ? data.DataRevision : 0;
            if (present) ZDOMan.instance.ForceSendZDO(id);
            // Pickup blocking is only checked when this client owns the object and a view exists.
            ZNetView view = present && data.IsOwner() && ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            bool pickupBlocked = view && LooseItemGuard.Busy(view);
            Send(connection.Peer, Message.Result, delegate(ZPackage packet)
            {
                packet.Write(token);
                packet.Write(id);
                packet.Write(connection.Fence.Decided(token));
                packet.Write(present);
                packet.Write(owner);
                packet.Write(revision);
                packet.Write(state);
                packet.Write(pickupBlocked);
                packet.Write(physicsBlocked);
            });
        }

        /// <summary>
        /// Swaps the buffers, so probes queued during processing wait for the next call. The early
        /// return still clears the swapped list in finally, discarding those probes. Probes whose
        /// link is stale or not the server peer are skipped.
        /// </summary>
        internal static void FlushDeferred()
        {
            if (localPending.Count == 0) return;
            var previousWork = localWork;
            localWork = localPending;
            localPending = previousWork;
            BeginBatch();
            try
            {
                if (!started || !ZNet.instance || ZNet.instance.IsDedicated() ||
                    ZDOMan.instance == null || !ZNetScene.instance) return;
                for (int i = 0; i < localWork.Count; ++i)
                {
                    var probe = localWork[i];
                    var connection = probe.Link;
                    if (!Current(connection, probe.Rpc) || !connection.Peer.IsReady() ||
                        !connection.Peer.m_server || !ReferenceEquals(
                        ZNet.instance.GetServerPeer(), connection.Peer)) continue;
                    var data = ZDOMan.instance.GetZDO(probe.Id);
                    var view = data != null ? ZNetScene.instance.FindInstance(data) : null;
                    // Same replica rule as an immediate Loaded check; every deferred probe is
                    // answered, passing or not.
                    bool replica = probe.Token > 0 && data != null && data.IsValid() &&
                        data.GetOwner() == probe.Owner && ((probe.InitialKind == Kinds.Unknown
                        ? probe.Owner == connection.Peer.m_uid
                        : probe.Owner != 0 && probe.Owner != ZDOMan.GetSessionID())) &&
                        data.OwnerRevision == probe.Revision &&
                        data.DataRevision >= probe.Minimum &&
                        data.GetPosition() == probe.Position;
                    bool available = replica;
                    if (available && view)
                    {
                        advertised.Remove(view);
                        advertised.Add(view, new Advertisement
                        {
                            Peer = connection.Peer, Id = probe.Id, Token = probe.Token
                        });
                    }
                    try
                    {
                        // Each reply is isolated so one failed send does not stop the rest; the
                        // surrounding batch bundles them.
                        Send(connection.Peer, Message.ReadyResult,
                            delegate(ZPackage packet)
                            {
                                packet.Write(probe.Id);
                                packet.Write(probe.Token);
                                packet.Write(available);
                                packet.Write(replica);
                            });
                    }
                    catch (Exception error)
                    {
                        Plugin.Warn("Deferred destination proof failed: " +
                            error.GetBaseException().Message);
                    }
                }
            }
            finally
            {
                localWork.Clear();
                EndBatch();
            }
        }

        /// <summary>
        /// True while an item or armor stand still has a pending Invoke of its attach or
        /// orientation update.
        /// </summary>
        private static bool StandAction(ZNetView view)
        {
            var stand = view.GetComponent<ItemStand>();
            if (stand && (stand.IsInvoking("UpdateAttach") ||
                stand.IsInvoking("UpdateOrientation"))) return true;
            var armor = view.GetComponent<ArmorStand>();
            return armor && armor.IsInvoking("UpdateAttach");
        }

        /// <summary>
        /// Classifies the view once and caches the result. Returns the cache only when the kind
        /// equals expected, InitialRoot accepted the object, and any inventory it found is public;
        /// otherwise returns null.
        /// </summary>
        private static KindCache InitialView(ZNetView view, Kinds expected)
        {
            if (!kinds.TryGetValue(view, out var cache))
            {
                cache = new KindCache { Kind = ObjectCatalog.Classify(view.gameObject) };
                kinds.Add(view, cache);
            }
            if (cache.Kind != expected) return null;
            if (!cache.Inspected)
            {
                cache.Inspected = true;
                cache.Initial = ObjectCatalog.InitialRoot(view.gameObject, expected,
                    out cache.Inventory);
                if (cache.Initial && expected == Kinds.Incinerators)
                    cache.Incinerator = view.GetComponent<Incinerator>();
            }
            return cache.Initial && (!cache.Inventory || cache.Inventory.m_privacy == Container.PrivacySetting.Public)
                ? cache : null;
        }

        /// <summary>
        /// Adds live checks to InitialView. An inventory must not be loading or in use and must
        /// still be public, which also needs the loading reader; an incinerator must not be busy.
        /// </summary>
        private static bool InitialCommit(ZNetView view, Kinds expected)
        {
            var cache = InitialView(view, expected);
            return cache != null && (!cache.Inventory || (inventoryLoading != null &&
                !inventoryLoading(cache.Inventory) && !cache.Inventory.IsInUse() &&
                cache.Inventory.m_privacy == Container.PrivacySetting.Public)) &&
                (!cache.Incinerator || !IncineratorProtection.Busy(cache.Incinerator));
        }

        /// <summary>
        /// Records the recipient's reported owner, owner revision and data revision with the
        /// controller.
        /// </summary>
        private static void SetFloor(ZDO data, long owner, uint revision, uint state)
        {
            if (Plugin.Controller != null)
                Plugin.Controller.RecordRecipient(data, owner, revision, state);
        }

        /// <summary>
        /// Gate RequestRouter uses before letting a request reach owner; true when the controller
        /// tracks no recipient state or owner isn't capable. Otherwise it keeps one record per
        /// object and raises its minimum data revision when the controller's state is newer,
        /// invalidating the probe. It returns true only once the probe is ready; while waiting it
        /// may push the object and send Ready, then returns false.
        /// </summary>
        internal static bool Ready(ZDOMan world, long owner, ZDO data)
        {
            if (Plugin.Controller == null || !Plugin.Controller.TryRecipientState(
                data, owner, out var state)) return true;
            var peer = ZNet.instance ? ZNet.instance.GetPeer(owner) : null;
            if (!Capable(peer)) return true;
            // A record is rebuilt when the object instance, owner, owner revision or rpc differ,
            // which also starts a fresh probe.
            if (!ready.TryGetValue(data.m_uid, out var record) ||
                !ReferenceEquals(record.Data, data) || record.Owner != owner ||
                record.Revision != data.OwnerRevision || !ReferenceEquals(record.Rpc, peer.m_rpc))
            {
                record = new Readiness
                {
                    Data = data, Rpc = peer.m_rpc, Owner = owner,
                    Revision = data.OwnerRevision, MinimumState = data.DataRevision
                };
                ready[data.m_uid] = record;
            }
            if (state > record.MinimumState)
            {
                record.MinimumState = state;
                record.Probe.Invalidate();
            }
            if (record.Probe.Ready) return true;
            if (record.Probe.Query(Time.unscaledTime, ref readinessToken))
            {
                // The object is force-sent before the query so the recipient can reach the minimum
                // revision it is asked about.
                world.ForceSendZDO(owner, data.m_uid);
                try
                {
                    Send(peer, Message.Ready, delegate(ZPackage packet)
                    {
                        packet.Write(data.m_uid);
                        packet.Write(record.Probe.Token);
                        packet.Write(owner);
                        packet.Write(record.Revision);
                        packet.Write(record.MinimumState);
                    });
                }
                catch (Exception error)
                {
                    Plugin.Warn("Recipient readiness query failed: " + error.GetBaseException().Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the readiness record for the object; null is ignored.
        /// </summary>
        internal static void Forget(ZDO data)
        {
            if (data == null) return;
            ready.Remove(data.m_uid);
        }

        private static void ClearReadiness()
        {
            ready.Clear();
        }

        /// <summary>
        /// Runs before a view resets or is destroyed. If this client advertised the view as ready,
        /// it tells the server the view is lost, then drops the readiness, kind and refill entries
        /// for it.
        /// </summary>
        private static void Unload(ZNetView view)
        {
            if (advertised.TryGetValue(view, out var advertisement))
            {
                advertised.Remove(view);
                if (Capable(advertisement.Peer))
                {
                    try
                    {
                        Send(advertisement.Peer, Message.ReadyLost,
                            delegate(ZPackage packet)
                            {
                                packet.Write(advertisement.Id);
                                packet.Write(advertisement.Token);
                            });
                    }
                    catch (Exception) { }
                }
            }
            var data = view.GetZDO();
            Forget(data);
            kinds.Remove(view);
            if (data != null) refills.Remove(data);
        }

        /// <summary>
        /// Removes a peer's connection, its waiting deferred probes and every readiness record
        /// bound to its rpc.
        /// </summary>
        private static void Disconnect(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            connections.Remove(peer.m_rpc);
            if (localPending.Count > 0)
                localPending.RemoveAll(q => ReferenceEquals(q.Rpc, peer.m_rpc));
            if (localWork.Count > 0)
                localWork.RemoveAll(q => ReferenceEquals(q.Rpc, peer.m_rpc));
            retiring.Clear();
            foreach (var pair in ready)
                if (ReferenceEquals(pair.Value.Rpc, peer.m_rpc)) retiring.Add(pair.Key);
            foreach (var id in retiring) ready.Remove(id);
            retiring.Clear();
        }

        /// <summary>
        /// Client-side routed RPC filter: true lets the game handle the request locally, false
        /// swallows it after relaying it to the server. Only requests aimed at this client and an
        /// object, with an owner-request method hash, are considered, and only with a capable
        /// server.
        /// </summary>
        private static bool ReceiveRequest(ZRoutedRpc.RoutedRPCData request)
        {
            if (!ZNet.instance || ZNet.instance.IsServer() || request == null ||
                request.m_targetPeerID == 0 || request.m_targetZDO.IsNone() ||
                request.m_targetPeerID != ZDOMan.GetSessionID()) return true;
            if (!ObjectCatalog.AnyOwnerRequest(request.m_methodHash)) return true;
            var peer = ZNet.instance.GetServerPeer();
            if (!Capable(peer)) return true;
            var data = ZDOMan.instance.GetZDO(request.m_targetZDO);
            var view = data != null && ZNetScene.instance
                ? ZNetScene.instance.FindInstance(data) : null;
            if (view && view.IsValid())
            {
                if (!kinds.TryGetValue(view, out var cache))
                {
                    cache = new KindCache { Kind = ObjectCatalog.Classify(view.gameObject) };
                    kinds.Add(view, cache);
                }
                // Static buildings and physics objects stay local unless the server enabled those
                // features, as do unknown and tamed kinds and methods that aren't owner requests
                // for the kind.
                if (cache.Kind == Kinds.StaticBuildings &&
                    (!connections.TryGetValue(peer.m_rpc, out var staticLink) || !staticLink.StaticGrid))
                {
                    return true;
                }
                if (cache.Kind == Kinds.PhysicsObjects &&
                    (!connections.TryGetValue(peer.m_rpc, out var physicsLink) ||
                    !physicsLink.PhysicsObjects)) return true;
                if (cache.Kind == Kinds.Unknown || cache.Kind == Kinds.TamedAnimals ||
                    !ObjectCatalog.OwnerRequest(cache.Kind, request.m_methodHash))
                    return true;
                // A request for an object this client owns and has active runs locally. A refill
                // request also opens a one-second lease during which commits of the object are
                // refused.
                if (data.IsOwner() && view.gameObject.activeInHierarchy)
                {
                    if (ObjectCatalog.RefillRequest(cache.Kind, request.m_methodHash))
                    {
                        var lease = refills.GetOrCreateValue(data);
                        lease.Until = Time.unscaledTime + 1f;
                    }
                    return true;
                }
            }
            // Otherwise the local copy is pushed and the request is handed to the server as a
            // Relay.
            if (data != null) ZDOMan.instance.ForceSendZDO(request.m_targetZDO);
            Send(peer, Message.Relay, packet => request.Serialize(packet));
            return false;
        }

        /// <summary>
        /// Registers the handler for each new connection.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ConnectPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetPeer peer)
            {
                Connect(peer);
            }
        }

        /// <summary>
        /// Each incinerator prefix lets Container run only when no earlier prefix skipped it and
        /// IncineratorProtection allows the sender; the matching response RPC name is passed
        /// through.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class IncineratorOpenPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long __0, bool __runOriginal)
            {
                return __runOriginal && IncineratorProtection.Allow(__instance, __0,
                    "RPC_OpenResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static class IncineratorStackPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long __0, bool __runOriginal)
            {
                return __runOriginal && IncineratorProtection.Allow(__instance, __0,
                    "RPC_StackResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static class IncineratorTakeAllPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long __0, bool __runOriginal)
            {
                return __runOriginal && IncineratorProtection.Allow(__instance, __0,
                    "RPC_TakeAllResponse");
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PeerReadyPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ZRpc rpc)
            {
                PeerReady(rpc);
            }
        }

        /// <summary>
        /// Runs before other prefixes; an exception in the filter drops the request instead of
        /// letting it run.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static class ReceivePatch
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(ZRoutedRpc.RoutedRPCData __0, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                try { return ReceiveRequest(__0); }
                catch (Exception error)
                {
                    Plugin.Warn("Receiver handoff safeguard failed: " +
                        error.GetBaseException().Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Both ResetZDO and OnDestroy are patched so Unload sees each view before it loses its
        /// ZDO.
        /// </summary>
        [HarmonyPatch]
        private static class UnloadPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ZNetView), "ResetZDO");
                yield return AccessTools.Method(typeof(ZNetView), "OnDestroy");
            }

            [HarmonyPrefix]
            private static void Prefix(ZNetView __instance)
            {
                Unload(__instance);
            }
        }

        /// <summary>
        /// Clears protocol state before ZNet shuts down.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                Reset();
            }
        }

        /// <summary>
        /// Cleans up the peer before the game's own disconnect runs.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) })]
        private static class DisconnectPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetPeer peer)
            {
                Disconnect(peer);
            }
        }
    }
}
