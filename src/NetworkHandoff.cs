/*
 * Relays mob ownership handoffs to peers that neither give up nor take the mob, so their view of
 * it carries on across the owner change. A Harmony prefix and postfix around
 * MobFlightHandoff.Transfer record the mob's motion and confirm the new owner. The owning client
 * then sends the transition to the server, which relays it to capable peers whose active area
 * covers the mob. Each observer queues the transition until its copy reaches the matching owner
 * and data revisions and a live instance exists, then hands it to MobHandoffVisual. Meanwhile the
 * source streams preview frames through the server for a short window. MobPolicyHandoff separately
 * stops an earlier ownership policy and reinstalls it unless the caller commits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    /// <summary>
    /// Pushes one ZDO straight to one peer as a ZDOData call, outside the usual sync queue.
    /// </summary>
    internal static class MobNativePublication
    {
        // Sends the full serialized object with its owner and data revisions
        // as a single ordinary ZDOData record.
        internal static void Send(ZDO data, ZNetPeer peer)
        {
            // Invalid data, a peer that isn't ready, or an owner revision above ushort range makes
            // this a silent no-op rather than an error.
            if (data == null || !data.IsValid() || peer == null || !peer.IsReady()
                || peer.m_rpc == null || data.OwnerRevision > ushort.MaxValue)
            {
                return;
            }
            var raw = new ZPackage();
            data.Serialize(raw);
            // An oversized serialized object throws instead of returning, so the caller sees the
            // failure.
            if (raw.Size() > 64 * 1024)
            {
                throw new InvalidOperationException(
                    "Mob cutoff native state exceeds 64 KiB.");
            }
            // The fields go out in exactly this order, and the serialized object is nested as a
            // package inside the outer one.
            var package = new ZPackage();
            package.Write(0);
            package.Write(data.m_uid);
            package.Write(data.OwnerRevision);
            package.Write(data.DataRevision);
            package.Write(data.GetOwner());
            package.Write(data.GetPosition());
            package.Write(raw);
            package.Write(ZDOID.None);
            peer.m_rpc.Invoke("ZDOData", package);
        }
    }

    // Relays a committed mob ownership transfer to nearby capable observers
    // so they can continue the visual across the handoff, and forwards the
    // source's short-lived preview frames until the handoff expires.
    internal static class MobObserverHandoff
    {
        /// <summary>
        /// One mob's handoff, used on both ends: it is captured on the source and decoded on
        /// observers.
        /// </summary>
        private sealed class Transition
        {
            /// <summary>
            /// Id is the object; Target is the ZDOID of the creature the AI was targeting, or None.
            /// </summary>
            internal ZDOID Id, Target;
            internal ZDO Data;
            internal long Source, Destination;
            /// <summary>
            /// Revision is the owner revision before the transfer, so the committed one is Revision
            /// + 1. Cutoff is the data revision read right after the commit.
            /// </summary>
            internal uint Revision, Cutoff;
            internal int Prefab;
            internal Vector3 Velocity, Direction;
            internal bool Flight;
            /// <summary>
            /// Window is a latency estimate in seconds, clamped to 0.04–0.5. RotationFactor is read
            /// from Character's currentRotSpeedFactor.
            /// </summary>
            internal float Window, RotationFactor;
            /// <summary>
            /// Until is the realtime expiry deadline. NextFrame is the earliest time the next
            /// preview frame may be sent or relayed.
            /// </summary>
            internal double Until, NextFrame;
            /// <summary>
            /// Frame is the counter of the last preview frame; it only grows, so receivers drop
            /// frames that arrive late or out of order.
            /// </summary>
            internal uint Frame;
            internal Vector3 Preview;
            internal float Yaw;
        }
        /// <summary>
        /// Records, per ZDO, the highest owner revision already applied or relayed, so duplicate
        /// transitions are ignored.
        /// </summary>
        private sealed class Fence
        {
            internal uint Revision;
            internal bool Applied;
        }
        /// <summary>
        /// Registered stops the RPCs from being registered twice on one connection. Ready is set
        /// once the handshake succeeds.
        /// </summary>
        private sealed class Capability { internal bool Ready, Registered; }

        private const string CapabilityRpc = "TooManyLags_ObserverCapability";
        private const string TransitionRpc = "TooManyLags_ObserverTransition";
        private const string PreviewRpc = "TooManyLags_ObserverPreview";
        /// <summary>
        /// Limit caps both the pending and active tables at 256 entries each.
        /// </summary>
        private const int Protocol = 1, Limit = 256;
        private const double Lifetime = 5d;
        /// <summary>
        /// Capability and Fence tables are weak-keyed, so entries vanish with their ZRpc or ZDO and
        /// are never removed by hand.
        /// </summary>
        private static ConditionalWeakTable<ZRpc, Capability> capabilities =
            new ConditionalWeakTable<ZRpc, Capability>();
        private static ConditionalWeakTable<ZDO, Fence> delivered =
            new ConditionalWeakTable<ZDO, Fence>();
        /// <summary>
        /// pending holds received transitions that are not yet applied; active holds committed ones
        /// whose preview frames may still flow.
        /// </summary>
        private static readonly Dictionary<ZDOID, Transition> pending =
            new Dictionary<ZDOID, Transition>();
        private static readonly Dictionary<ZDOID, Transition> active =
            new Dictionary<ZDOID, Transition>();
        /// <summary>
        /// Shared buffer for keys collected during Tick, because Attempt and expiry both change the
        /// dictionaries being walked.
        /// </summary>
        private static readonly List<ZDOID> scratch = new List<ZDOID>();
        private static Harmony hooks;
        private static ZDOMan world;
        private static ZNet network;
        /// <summary>
        /// Guards Tick against running again inside itself, since Receive calls Tick when the queue
        /// is full.
        /// </summary>
        private static bool pumping;
        private static Func<Character, float> rotationFactor;
        // When another publication already handles this object, the
        // transition is left to it.
        internal static Func<ZDO, bool> RecordedActive;

        /// <summary>
        /// Always unpatches first, so calling Start again, or with false, leaves nothing installed
        /// from an earlier run.
        /// </summary>
        internal static void Start(bool enabled)
        {
            Stop();
            if (!enabled) return;
            try
            {
                // The field reader is built before any patch, so a missing field throws into the
                // catch before hooks are live.
                rotationFactor = FieldReader.Create<Character, float>(
                    AccessTools.Field(typeof(Character), "currentRotSpeedFactor"));
                hooks = new Harmony("botanic.toomanylags.fgnaddon.mobobservers");
                hooks.Patch(
                    AccessTools.Method(typeof(MobFlightHandoff), "Transfer"),
                    prefix: new HarmonyMethod(typeof(MobObserverHandoff), "BeforeTransfer"),
                    postfix: new HarmonyMethod(typeof(MobObserverHandoff), "AfterTransfer"));
                hooks.Patch(
                    AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                    postfix: new HarmonyMethod(typeof(MobObserverHandoff), "Connected"));
                hooks.Patch(
                    AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
                    postfix: new HarmonyMethod(typeof(MobObserverHandoff), "PeerReady"));
                // Reset runs as a prefix on shutdown, so the tables are cleared before the network
                // objects are destroyed.
                hooks.Patch(
                    AccessTools.Method(typeof(ZNet), "Shutdown"),
                    prefix: new HarmonyMethod(typeof(MobObserverHandoff), "Reset"));
                // Tick is a postfix on every received ZDOData batch, so pending transitions are
                // retried right after new replicated data arrives.
                hooks.Patch(
                    AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                    postfix: new HarmonyMethod(typeof(MobObserverHandoff), "Tick"));
                hooks.Patch(
                    AccessTools.Method(typeof(BaseAI), "Awake"),
                    postfix: new HarmonyMethod(typeof(MobObserverHandoff), "Awoke"));
                // Connections that already existed before the patches were applied get their RPCs
                // registered and are probed here.
                Context();
                MobHandoffVisual.SourcePreview = PublishPreview;
                if (!ReferenceEquals(network, null) && network)
                {
                    foreach (var peer in network.GetPeers())
                    {
                        Connected(peer);
                        Probe(peer);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure undoes the patches that were applied before it, leaving the feature
                // fully off.
                Stop();
                Plugin.Report("Mob spectator bridge inactive: " +
                    e.GetBaseException().Message);
            }
        }

        internal static void Stop()
        {
            MobHandoffVisual.SourcePreview = null;
            // UnpatchSelf removes only patches under this Harmony id.
            if (hooks != null) hooks.UnpatchSelf();
            hooks = null;
            Reset();
        }

        private static void Reset()
        {
            pending.Clear();
            active.Clear();
            scratch.Clear();
            pumping = false;
            // Capabilities are rebuilt only here, not in Context, so all peers must redo the
            // handshake after Stop.
            capabilities = new ConditionalWeakTable<ZRpc, Capability>();
            delivered = new ConditionalWeakTable<ZDO, Fence>();
            world = null;
            network = null;
        }

        // A new network instance drops queued transitions and delivered fences
        // left over from the previous connection.
        private static void Context()
        {
            // Instance identity, not equality, decides whether the session changed; a new ZNet or
            // ZDOMan drops the queued transitions and fences.
            if (object.ReferenceEquals(world, ZDOMan.instance) &&
                object.ReferenceEquals(network, ZNet.instance)) return;
            pending.Clear();
            active.Clear();
            scratch.Clear();
            delivered = new ConditionalWeakTable<ZDO, Fence>();
            world = ZDOMan.instance;
            network = ZNet.instance;
        }

        /// <summary>
        /// The sender must be the ready peer bound to this exact ZRpc. A server also requires it to
        /// be the registered peer for that uid; a client accepts only its server peer.
        /// </summary>
        private static bool Trusted(ZNetPeer peer, ZRpc rpc)
        {
            if (!network || peer == null || !peer.IsReady() ||
                !ReferenceEquals(peer.m_rpc, rpc)) return false;
            return network.IsServer()
                ? ReferenceEquals(network.GetPeer(peer.m_uid), peer)
                : peer.m_server && ReferenceEquals(network.GetServerPeer(), peer);
        }

        private static bool Capable(ZNetPeer peer)
        {
            Capability state;
            return peer != null && peer.IsReady() && peer.m_rpc != null &&
                capabilities.TryGetValue(peer.m_rpc, out state) && state.Ready;
        }

        /// <summary>
        /// __0 is the peer passed to OnNewConnection. The handlers capture this peer so later calls
        /// can check that the rpc still belongs to it.
        /// </summary>
        private static void Connected(ZNetPeer __0)
        {
            if (hooks == null || __0 == null || __0.m_rpc == null) return;
            var peer = __0;
            var state = capabilities.GetOrCreateValue(peer.m_rpc);
            if (state.Registered) return;
            state.Registered = true;
            peer.m_rpc.Register<int>(CapabilityRpc, delegate(ZRpc rpc, int protocol)
            {
                if (hooks == null) return;
                Context();
                // Protocol 1 is a probe and -1 a reply. Both mark the channel ready, but only a
                // probe is answered, so the two sides don't bounce replies forever.
                if (!Trusted(peer, rpc) || (protocol != Protocol && protocol != -Protocol)) return;
                capabilities.GetOrCreateValue(rpc).Ready = true;
                if (protocol == Protocol) rpc.Invoke(CapabilityRpc, -Protocol);
            });
            peer.m_rpc.Register<ZDOID, ZPackage>(TransitionRpc,
                delegate(ZRpc rpc, ZDOID id, ZPackage packet)
                {
                    try { Receive(peer, rpc, id, packet); }
                    catch (Exception e)
                    {
                        Plugin.Warn("Mob spectator transition ignored: " +
                            e.GetBaseException().Message);
                    }
                });
            peer.m_rpc.Register<ZDOID, ZPackage>(PreviewRpc,
                delegate(ZRpc rpc, ZDOID id, ZPackage packet)
                {
                    try { ReceivePreview(peer, rpc, id, packet); }
                    catch (Exception e)
                    {
                        Plugin.Warn("Mob visual frame ignored: " +
                            e.GetBaseException().Message);
                    }
                });
        }

        /// <summary>
        /// Registration on a new connection can come before the peer is ready, so the probe is sent
        /// again once peer info has arrived for this rpc.
        /// </summary>
        private static void PeerReady(ZRpc rpc)
        {
            if (hooks == null || !ZNet.instance) return;
            Context();
            foreach (var peer in network.GetPeers())
            {
                if (!ReferenceEquals(peer.m_rpc, rpc)) continue;
                Connected(peer);
                Probe(peer);
                break;
            }
        }

        private static void Probe(ZNetPeer peer)
        {
            if (peer != null && peer.IsReady() && peer.m_rpc != null)
                peer.m_rpc.Invoke(CapabilityRpc, Protocol);
        }

        /// <summary>
        /// Server only: true when some capable peer other than the two owners has the mob's
        /// position in its active area.
        /// </summary>
        private static bool HasObserver(long source, long destination, Vector3 position)
        {
            foreach (var peer in network.GetPeers())
            {
                if (peer.m_uid == source || peer.m_uid == destination ||
                    !Capable(peer) || !ZNetScene.InActiveArea(position, peer.GetRefPos()))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns ping into seconds: ping 120 gives 0.12, ping 900 caps at 0.5, and ping 0, a
        /// missing socket or any error gives the 0.04 floor.
        /// </summary>
        private static float Window(ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_socket == null) return 0.04f;
                float local, remote, jitter, loss;
                int ping;
                peer.m_socket.GetConnectionQuality(out local, out remote,
                    out ping, out jitter, out loss);
                return Math.Max(0.04f, Math.Min(0.5f, ping > 0 ? ping / 1000f : 0));
            }
            catch (Exception) { return 0.04f; }
        }

        /// <summary>
        /// Harmony prefix on Transfer, where __0 is the ZDO and __1 the new owner. __state stays
        /// null whenever no handoff should be sent, and the postfix then does nothing.
        /// </summary>
        private static void BeforeTransfer(ZDO __0, long __1, out Transition __state)
        {
            __state = null;
            try
            {
                // The local peer must own the mob and the new owner must differ. The revision must
                // stay below ushort.MaxValue so that Revision + 1 still fits.
                if (hooks == null || __0 == null || !ZNet.instance ||
                    !ZNetScene.instance || !__0.IsValid() || !__0.IsOwner() ||
                    __1 == 0L || __0.GetOwner() == __1 || __0.OwnerRevision >= ushort.MaxValue)
                    return;
                Context();
                if (world == null || !ReferenceEquals(
                    world.GetZDO(__0.m_uid), __0)) return;
                var source = __0.GetOwner();
                // On a client the window comes from the server connection; on the server peer is
                // null, so the window is the 0.04 floor.
                var peer = network.IsServer() ? null : network.GetServerPeer();
                // A server needs a nearby third-party observer; a client needs only a capable
                // server, which then decides who receives the relay.
                if (network.IsServer()
                    ? !HasObserver(source, __1, __0.GetPosition())
                    : !Capable(peer)) return;
                var view = ZNetScene.instance.FindInstance(__0);
                var character = view && view.IsValid() &&
                    ReferenceEquals(view.GetZDO(), __0)
                    ? view.GetComponent<Character>() : null;
                var ai = character ? view.GetComponent<BaseAI>() : null;
                if (!character || character is Player || character.IsDead() ||
                    !ai) return;
                // The target is kept only when ObberioTargetBoundary.FreshTarget accepts the AI.
                var target = ObberioTargetBoundary.FreshTarget(ai)
                    ? ai.GetTargetCreature() : null;
                var state = new Transition
                {
                    Id = __0.m_uid,
                    Data = __0,
                    Source = source,
                    Destination = __1,
                    Revision = __0.OwnerRevision,
                    Prefab = __0.GetPrefab(),
                    Velocity = Vector3.ClampMagnitude(character.GetVelocity(), 20),
                    Direction = Vector3.ClampMagnitude(character.GetMoveDir(), 1),
                    Target = target ? target.GetZDOID() : ZDOID.None,
                    Flight = character.IsFlying(),
                    RotationFactor = rotationFactor(character),
                    Window = Window(peer),
                    Until = Time.realtimeSinceStartupAsDouble + Lifetime
                };
                if (Valid(state)) __state = state;
            }
            catch (Exception e)
            {
                Plugin.Warn("Mob spectator capture ignored: " +
                    e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs after Transfer and continues only if the owner really moved to Destination at
        /// Revision + 1; a transfer that was refused leaves the ZDO unchanged and fails Committed.
        /// </summary>
        private static void AfterTransfer(Transition __state)
        {
            try
            {
                if (__state == null || hooks == null) return;
                Context();
                var data = __state.Data;
                if (RecordedActive != null && RecordedActive(data)) return;
                if (world == null || !ReferenceEquals(
                    world.GetZDO(__state.Id), data) ||
                    !Committed(data, __state)) return;
                if (!network.IsServer())
                {
                    // The source keeps only 1.3 s of preview publishing, shorter than the 5 s
                    // lifetime used while a transition waits on observers.
                    __state.Until = Time.realtimeSinceStartupAsDouble + 1.3;
                    // When the table is full, only an existing entry may be replaced; new handoffs
                    // are dropped from previews.
                    if (active.Count < Limit || active.ContainsKey(__state.Id))
                        active[__state.Id] = __state;
                }
                // The data revision right after the commit marks which replicated state observers
                // must wait for.
                __state.Cutoff = data.DataRevision;
                if (network.IsServer())
                {
                    Relay(data, __state);
                }
                else
                {
                    var peer = network.GetServerPeer();
                    if (Capable(peer))
                        peer.m_rpc.Invoke(TransitionRpc, __state.Id,
                            Encode(__state));
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Mob spectator commit ignored: " +
                    e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Rejects decoded or captured states with equal or zero owners, non-finite vectors, or
        /// values outside the ranges the capture path produces.
        /// </summary>
        private static bool Valid(Transition state)
        {
            return !state.Id.IsNone() && state.Source != 0 &&
                state.Destination != 0 && state.Source != state.Destination &&
                state.Revision < ushort.MaxValue &&
                MobVisualCurve.Finite(state.Velocity) &&
                state.Velocity.sqrMagnitude <= 400.01f &&
                MobVisualCurve.Finite(state.Direction) &&
                state.Direction.sqrMagnitude <= 1.01f &&
                MobVisualCurve.Finite(state.Window) &&
                state.Window >= 0.04f && state.Window <= 0.5f &&
                MobVisualCurve.Finite(state.RotationFactor) &&
                state.RotationFactor >= 0f && state.RotationFactor <= 1f;
        }

        // Accepts either the captured old owner at the old revision or the
        // committed new owner at the next revision.
        private static bool OldOrCommitted(ZDO data, Transition state)
        {
            return data != null && data.IsValid() &&
                data.GetPrefab() == state.Prefab && ((data.OwnerRevision == state.Revision &&
                data.GetOwner() == state.Source) || Committed(data, state));
        }

        /// <summary>
        /// Example: captured Revision 7 from Source A to Destination B is committed only when the
        /// ZDO shows revision 8 owned by B.
        /// </summary>
        private static bool Committed(ZDO data, Transition state)
        {
            return data != null && data.IsValid() &&
                data.GetPrefab() == state.Prefab &&
                data.OwnerRevision == state.Revision + 1u &&
                data.GetOwner() == state.Destination;
        }

        /// <summary>
        /// The layout must match Decode read for read; the leading byte is the protocol number.
        /// </summary>
        private static ZPackage Encode(Transition state)
        {
            var package = new ZPackage();
            package.Write((byte)Protocol);
            package.Write(state.Source);
            package.Write(state.Destination);
            package.Write(state.Revision);
            package.Write(state.Cutoff);
            package.Write(state.Prefab);
            package.Write(state.Target);
            package.Write(state.Velocity);
            package.Write(state.Direction);
            package.Write((byte)(state.Flight ? 1 : 0));
            package.Write(state.Window);
            package.Write(state.RotationFactor);
            return package;
        }

        private static Transition Decode(ZDOID id, ZPackage packet)
        {
            // Packets larger than 96 bytes are refused before reading. The final position check
            // then rejects any trailing bytes.
            if (id.IsNone() || packet == null || packet.Size() > 96 ||
                packet.ReadByte() != Protocol) return null;
            var state = new Transition
            {
                Id = id,
                Source = packet.ReadLong(), Destination = packet.ReadLong(),
                Revision = packet.ReadUInt(), Cutoff = packet.ReadUInt(),
                Prefab = packet.ReadInt(), Target = packet.ReadZDOID(),
                Velocity = packet.ReadVector3(), Direction = packet.ReadVector3()
            };
            var flight = packet.ReadByte();
            state.Flight = flight == 1;
            state.Window = packet.ReadSingle();
            state.RotationFactor = packet.ReadSingle();
            state.Until = Time.realtimeSinceStartupAsDouble + Lifetime;
            // A flight byte above 1 is refused, not treated as true.
            return flight <= 1 && packet.GetPos() == packet.Size() &&
                Valid(state) ? state : null;
        }

        private static bool Seen(ZDO data, Transition state)
        {
            Fence seen;
            return delivered.TryGetValue(data, out seen) && seen.Applied &&
                seen.Revision >= state.Revision;
        }

        private static void Mark(ZDO data, Transition state)
        {
            var seen = delivered.GetOrCreateValue(data);
            seen.Revision = state.Revision;
            seen.Applied = true;
        }

        /// <summary>
        /// A server accepts a transition only from its own source peer, and only while the ZDO
        /// exists in the old or committed state.
        /// </summary>
        private static void Receive(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet)
        {
            if (hooks == null) return;
            Context();
            if (world == null || !Trusted(peer, rpc) || !Capable(peer)) return;
            var state = Decode(id, packet);
            if (state == null) return;
            var host = network.IsServer();
            var data = world.GetZDO(id);
            if (host && (state.Source != peer.m_uid || data == null ||
                !OldOrCommitted(data, state)))
                return;
            // A client ignores a transition for which it is source or destination, since that side
            // already handled it locally. An object not loaded yet may still be queued.
            if (!host && (state.Source == ZDOMan.GetSessionID() ||
                state.Destination == ZDOMan.GetSessionID() ||
                (data != null && !OldOrCommitted(data, state))))
                return;
            if (data != null && Seen(data, state)) return;
            Transition current;
            // Only a strictly newer owner revision replaces a queued entry for the same object.
            if (pending.TryGetValue(id, out current) &&
                current.Revision >= state.Revision) return;
            if (!pending.ContainsKey(id) && pending.Count >= Limit)
            {
                // A full queue first gets a Tick to expire stale entries; if it is still full, the
                // new transition is dropped.
                Tick();
                if (pending.Count >= Limit) return;
            }
            pending[id] = state;
            Attempt(id, state);
        }

        private static void Relay(ZDO data, Transition state)
        {
            // Marking before sending means a later duplicate from the client or from Attempt is
            // not relayed twice.
            if (Seen(data, state)) return;
            Mark(data, state);
            state.Until = Math.Min(state.Until,
                Time.realtimeSinceStartupAsDouble + 1.3);
            if (active.Count < Limit || active.ContainsKey(state.Id))
                active[state.Id] = state;
            // The package is encoded at most once and the same instance is reused for every
            // recipient.
            ZPackage package = null;
            foreach (var peer in network.GetPeers())
            {
                if (peer.m_uid == state.Source || peer.m_uid == state.Destination ||
                    !Capable(peer) || !ZNetScene.InActiveArea(data.GetPosition(),
                    peer.GetRefPos())) continue;
                package = package ?? Encode(state);
                peer.m_rpc.Invoke(TransitionRpc, state.Id, package);
            }
        }

        // The object or its instance may not exist yet; the transition then
        // stays pending and is retried on load or on the next tick.
        private static void Attempt(ZDOID id, Transition state)
        {
            // Each outcome either waits, leaving the entry pending, or removes it. Only an exact
            // match on both revisions and a live instance on a client leads to the visual capture.
            if (state.Until < Time.realtimeSinceStartupAsDouble)
            {
                pending.Remove(id);
                return;
            }
            var data = world.GetZDO(id);
            if (data == null) return;
            if (!OldOrCommitted(data, state) || Seen(data, state))
            {
                pending.Remove(id);
                return;
            }
            // The old owner is still shown locally, so it waits for the ownership change to
            // replicate.
            if (!Committed(data, state)) return;
            // Example: Cutoff 40 with local data revision 39 waits; 40 proceeds; 41 means newer
            // state already arrived, so the handoff is dropped and fenced.
            if (data.DataRevision < state.Cutoff) return;
            if (data.DataRevision > state.Cutoff)
            {
                // A newer data revision supersedes the initial view.
                pending.Remove(id);
                Mark(data, state);
                return;
            }
            // The server relays at this point rather than drawing the mob itself.
            if (network.IsServer())
            {
                pending.Remove(id);
                Relay(data, state);
                return;
            }
            var view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            if (!view || !view.IsValid() || !ReferenceEquals(view.GetZDO(), data))
                return;
            pending.Remove(id);
            Mark(data, state);
            state.Until = Math.Min(state.Until,
                Time.realtimeSinceStartupAsDouble + 1.3);
            if (active.Count < Limit || active.ContainsKey(id)) active[id] = state;
            // The larger of the sender's window and this client's own server latency is used, so
            // the slower link sets the blend time.
            var snapshot = MobHandoffVisual.CaptureObserver(data, state.Source,
                state.Destination, state.Revision, state.Target, state.Velocity,
                state.Direction, state.Flight,
                Math.Max(state.Window, Window(network.GetServerPeer())),
                state.RotationFactor);
            if (snapshot != null)
            {
                MobHandoffVisual.CommitObserver(snapshot);
                // Preview frames that arrived while the transition was pending are replayed once,
                // using only the latest one stored.
                if (state.Frame != 0)
                    MobHandoffVisual.ReceivePreview(data, state.Source,
                        state.Destination, state.Revision, state.Preview, state.Yaw);
            }
        }

        /// <summary>
        /// BaseAI.Awake postfix: a mob that spawns after its transition was queued gets an
        /// immediate attempt, without waiting for the next data batch.
        /// </summary>
        private static void Awoke(BaseAI __instance)
        {
            if (pending.Count == 0 || !__instance) return;
            try
            {
                Context();
                if (world == null || !ZNet.instance) return;
                var view = __instance.GetComponent<ZNetView>();
                var data = view && view.IsValid() ? view.GetZDO() : null;
                Transition state;
                if (data != null && pending.TryGetValue(data.m_uid, out state))
                    Attempt(data.m_uid, state);
            }
            catch (Exception e)
            {
                Plugin.Warn("Mob spectator load ignored: " +
                    e.GetBaseException().Message);
            }
        }

        // Runs after each received ZDOData batch and when the pending queue
        // is full; retries pending transitions and expires active ones.
        internal static void Tick()
        {
            // Returns at once when both tables are empty, so the per-batch postfix costs almost
            // nothing at rest.
            if (hooks == null || (pending.Count == 0 && active.Count == 0) || pumping)
                return;
            pumping = true;
            try
            {
                Context();
                if (world == null || !ZNet.instance) return;
                scratch.Clear();
                // Keys are copied first because Attempt removes entries from pending.
                foreach (var id in pending.Keys) scratch.Add(id);
                Transition state;
                foreach (var id in scratch)
                    if (pending.TryGetValue(id, out state)) Attempt(id, state);

                scratch.Clear();
                // Active entries end at their deadline or once the ZDO is gone or no longer shows
                // the committed owner and revision.
                foreach (var pair in active)
                    if (pair.Value.Until < Time.realtimeSinceStartupAsDouble ||
                        !Committed(world.GetZDO(pair.Key), pair.Value))
                        scratch.Add(pair.Key);
                foreach (var id in scratch) active.Remove(id);
            }
            catch (Exception e)
            {
                // An error clears only pending; active entries expire on their own deadlines.
                pending.Clear();
                Plugin.Warn("Mob spectator queue cleared: " +
                    e.GetBaseException().Message);
            }
            finally
            {
                scratch.Clear();
                pumping = false;
            }
        }

        // Sends at most one frame every 0.05 s while the handoff is active.
        private static void PublishPreview(ZDO data, Vector3 position, float yaw)
        {
            Transition state;
            double now = Time.realtimeSinceStartupAsDouble;
            if (hooks == null || network == null || network.IsServer() ||
                !active.TryGetValue(data.m_uid, out state) || now > state.Until ||
                now < state.NextFrame || !Committed(data, state)) return;
            // The gate and frame counter advance even when the server can't take the frame, so
            // numbering stays increasing.
            state.NextFrame = now + 0.05;
            ++state.Frame;
            var peer = network.GetServerPeer();
            if (!Capable(peer)) return;
            var package = new ZPackage();
            package.Write(state.Source);
            package.Write(state.Destination);
            package.Write(state.Revision);
            package.Write(state.Frame);
            package.Write(position);
            package.Write(yaw);
            peer.m_rpc.Invoke(PreviewRpc, state.Id, package);
        }

        // The server relays frames from the source only; other clients apply
        // them once the handoff is committed.
        private static void ReceivePreview(
            ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet)
        {
            // 40 bytes is exactly two longs, two uints, a Vector3 and a float, so any other size
            // is refused unread.
            if (hooks == null || packet == null || packet.Size() != 40) return;
            Context();
            if (world == null || !Trusted(peer, rpc) || !Capable(peer)) return;
            long source = packet.ReadLong(), destination = packet.ReadLong();
            uint revision = packet.ReadUInt(), frame = packet.ReadUInt();
            Vector3 position = packet.ReadVector3();
            float yaw = packet.ReadSingle();
            Transition state;
            if (!active.TryGetValue(id, out state) &&
                !pending.TryGetValue(id, out state)) return;
            // Frame must be newer than the last one stored; equal or older counters are dropped.
            if (state.Source != source || state.Destination != destination ||
                state.Revision != revision || frame <= state.Frame ||
                state.Until < Time.realtimeSinceStartupAsDouble ||
                !MobVisualCurve.Finite(position) || !MobVisualCurve.Finite(yaw)) return;
            var data = world.GetZDO(id);
            // Frames more than 5 units from the replicated position are rejected.
            if (data == null || !OldOrCommitted(data, state) ||
                (position - data.GetPosition()).sqrMagnitude > 25f) return;
            if (network.IsServer())
            {
                // The server forwards only frames from the source after the commit, and throttles
                // to one per 0.04 s, just under the source's 0.05 s send interval.
                if (source != peer.m_uid || !Committed(data, state) ||
                    Time.realtimeSinceStartupAsDouble < state.NextFrame) return;
                state.NextFrame = Time.realtimeSinceStartupAsDouble + 0.04;
            }
            else if (source == ZDOMan.GetSessionID() ||
                destination == ZDOMan.GetSessionID()) return;
            state.Frame = frame;
            state.Preview = position;
            state.Yaw = yaw;
            if (network.IsServer())
            {
                // The original packet is forwarded unchanged to the same nearby third-party
                // audience as Relay.
                foreach (var audience in network.GetPeers())
                    if (audience.m_uid != source && audience.m_uid != destination &&
                        Capable(audience) && ZNetScene.InActiveArea(
                        data.GetPosition(), audience.GetRefPos()))
                        audience.m_rpc.Invoke(PreviewRpc, id, packet);
            }
            else if (Committed(data, state))
            {
                MobHandoffVisual.ReceivePreview(data, source, destination,
                    revision, position, yaw);
            }
        }
    }

    // Suspends an existing mob ownership policy and restores it on Dispose
    // unless the handoff was committed.
    internal sealed class MobPolicyHandoff : IDisposable
    {
        /// <summary>
        /// Harmony owner id whose patches mark the earlier policy as still hooked.
        /// </summary>
        private const string Owner = "botanic.pup.patch.obberio.aiownership";
        private const BindingFlags Flags = BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Set only when the earlier policy was enabled. Commit or Dispose clears it.
        /// </summary>
        private Action restore;

        /// <summary>
        /// Returns a handle that does nothing when not requested, or when the policy was neither
        /// enabled nor patched. Otherwise it stops the policy and the caller must Commit or
        /// Dispose.
        /// </summary>
        internal static MobPolicyHandoff Begin(bool requested, ConfigFile config,
            Type policy, Assembly network, Version version)
        {
            var result = new MobPolicyHandoff();
            if (!requested) return result;
            var hooked = HasPatches();
            // Patches under that owner with no policy type to stop them cannot be released, so
            // this throws instead of running alongside them.
            if (policy == null)
            {
                if (hooked) throw new NotSupportedException(
                    "Existing mob policy has no supported handoff contract.");
                return result;
            }
            // The policy type must expose a static bool Enabled, a parameterless void Stop and a
            // void Install(ConfigFile, Assembly, Version).
            var enabled = policy.GetField("Enabled", Flags);
            if (enabled == null || enabled.FieldType != typeof(bool))
                throw new NotSupportedException("Existing mob policy state is unavailable.");
            var wasEnabled = (bool)enabled.GetValue(null);
            if (!wasEnabled && !hooked) return result;
            var stop = policy.GetMethod("Stop", Flags, null, Type.EmptyTypes, null);
            var install = policy.GetMethod("Install", Flags, null, new[] {
                typeof(ConfigFile), typeof(Assembly), typeof(Version)}, null);
            if (config == null || stop == null || stop.ReturnType != typeof(void) ||
                install == null || install.ReturnType != typeof(void))
                throw new NotSupportedException(
                    "Existing mob policy cannot be safely suspended and restored.");
            var suspend = (Action)Delegate.CreateDelegate(typeof(Action), stop);
            var resume = (Action<ConfigFile, Assembly, Version>)
                Delegate.CreateDelegate(typeof(Action<ConfigFile, Assembly, Version>), install);
            if (wasEnabled) result.restore = delegate
            {
                resume(config, network, version);
                // Reinstalling is checked by reading Enabled again, and failure throws out of
                // Dispose.
                if (!(bool)enabled.GetValue(null))
                    throw new InvalidOperationException(
                        "Previous mob policy could not be restored.");
            };
            try
            {
                suspend();
                // Stop must leave Enabled false and remove every patch under the owner id, or the
                // begin fails.
                if ((bool)enabled.GetValue(null) || HasPatches())
                    throw new InvalidOperationException(
                        "Existing mob policy did not release its ownership hooks.");
                return result;
            }
            catch
            {
                // If Stop threw but still fully released the policy, the policy is reinstalled
                // before rethrowing. A partial release is left as it is.
                if (!(bool)enabled.GetValue(null) && !HasPatches()) result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Walks every method Harmony has patched in the process, looking for the owner id.
        /// </summary>
        private static bool HasPatches()
        {
            foreach (var method in Harmony.GetAllPatchedMethods())
            {
                var patches = Harmony.GetPatchInfo(method);
                if (patches != null && patches.Owners.Contains(Owner)) return true;
            }
            return false;
        }

        // Keeps the previous policy suspended.
        internal void Commit() { restore = null; }
        /// <summary>
        /// restore is cleared before running it, so a second Dispose, or one after Commit, does
        /// nothing even if reinstalling throws.
        /// </summary>
        public void Dispose()
        {
            var undo = restore;
            restore = null;
            if (undo != null) undo();
        }
    }
}
