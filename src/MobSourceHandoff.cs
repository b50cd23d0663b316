/*
 * Hands ownership of an AI-controlled world object from the owning client to another peer,
 * announcing the handoff to the server first. A version handshake over the mode RPC marks each
 * connection ready. The client's TryCommit then sends a begin packet, runs the supplied commit
 * delegate, and either cancels or publishes the result. The server keeps one time-limited record
 * per object, checks it after each replicated data batch through a Harmony postfix, and returns a
 * latency estimate that PresentationWindow turns into a timing window. All state is static and is
 * cleared when the session objects change or the network shuts down.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags {
    internal static class MobSourceHandoff {
        /// <summary>
        /// A positive value is a probe and its negation the reply. A peer answers 3 with -3 and
        /// never answers -3, so the exchange ends after one round.
        /// </summary>
        private const int Protocol = 3;
        /// <summary>
        /// Upper bound on pending server records. Begin refuses new objects past it, after pruning
        /// expired ones.
        /// </summary>
        private const int Limit = 1024;
        private const string ModeRpc = "TooManyLags_AI_SourceMode";
        private const string BeginRpc = "TooManyLags_AI_SourceBegin";
        private const string CancelRpc = "TooManyLags_AI_SourceCancel";
        private const string TimingRpc = "TooManyLags_AI_SourceTiming";
        /// <summary>
        /// Per-connection state. Registered stops handlers being registered twice on one ZRpc.
        /// Ready is set once a valid mode message arrives. Last is the highest begin token accepted
        /// on that connection, so a begin with a token not above it is ignored.
        /// </summary>
        private sealed class Capability { internal bool Registered; internal bool Ready; internal long Last; }
        /// <summary>
        /// One announced handoff, with an expiry in realtime seconds. It counts as done when the
        /// object's revision reaches Revision + 1.
        /// </summary>
        private sealed class Started {
            internal ZDO Data; internal long Source; internal long Destination; internal long Token;
            internal uint Revision; internal ZDOID Target; internal double Until;
        }
        private sealed class Timing { internal float Seconds; internal double Until; }
        private static Harmony hooks;
        /// <summary>
        /// Server-side pending handoffs, at most one per object id.
        /// </summary>
        private static readonly Dictionary<ZDOID, Started> started = new Dictionary<ZDOID, Started>();
        /// <summary>
        /// Client-side latency estimates keyed by destination peer id, capped at 128 entries.
        /// </summary>
        private static readonly Dictionary<long, Timing> timings = new Dictionary<long, Timing>();
        private static readonly List<ZDOID> scratch = new List<ZDOID>();
        /// <summary>
        /// Keyed weakly by connection object, so entries go away with their ZRpc. Reset replaces
        /// the whole table, dropping registration flags and tokens.
        /// </summary>
        private static ConditionalWeakTable<ZRpc, Capability> capabilities =
            new ConditionalWeakTable<ZRpc, Capability>();
        /// <summary>
        /// The session objects the dictionaries belong to. Context clears the dictionaries when
        /// either differs from the current instance.
        /// </summary>
        private static ZDOMan world;
        private static ZNet network;
        /// <summary>
        /// Record of the commit in progress on this client, set only while CommitLocal runs.
        /// </summary>
        private static Started local;
        /// <summary>
        /// Incremented once per attempt and never reset, so each attempt from this process carries
        /// a larger token than the last.
        /// </summary>
        private static long nextToken;
        /// <summary>
        /// TryCommit returns false when CommitLocal, ValidateLocal, ResolveDestination or
        /// PublishFinal is null. The server and timing hooks are optional.
        /// </summary>
        internal static Action<ZRpc, ZDOID, long> CommitLocal;
        internal static Func<ZDO, ZDOID, long, bool> ValidateLocal;
        internal static Func<ZDO, ZDOID, long> ResolveDestination;
        internal static Action<ZDO, long, ZDOID, long> AcceptedServer;
        internal static Action<ZDO, ZNetPeer> PublishFinal;
        internal static Func<ZNetPeer, float> RoundtripSeconds;
        internal static Action<ZDO, uint, float> PresentationTiming;
        internal static Func<ZDO, bool> SkipLocalCommit = null;
        internal static ZDOID LocalTarget {
            get { return local == null ? ZDOID.None : local.Target; }
        }

        /// <summary>
        /// True only during CommitLocal, and only for the same ZDO instance passed to TryCommit.
        /// </summary>
        internal static bool IsLocalCommit(ZDO data) {
            return local != null && ReferenceEquals(local.Data, data);
        }

        /// <summary>
        /// True on the server while a live record matches this exact instance: the owner is still
        /// the announcing source, the revision is unchanged and the record has not expired. Any
        /// owner change makes it false even before Replicated removes the record.
        /// </summary>
        internal static bool Waiting(ZDO data) {
            Started record;
            return hooks != null && data != null && ReferenceEquals(world, ZDOMan.instance) &&
                started.TryGetValue(data.m_uid, out record) && ReferenceEquals(record.Data, data) &&
                data.IsValid() && data.GetOwner() == record.Source &&
                data.OwnerRevision == record.Revision &&
                record.Until >= Time.realtimeSinceStartupAsDouble;
        }

        internal static void Start() {
            // Stopping first keeps repeated calls from stacking patches or carrying old state.
            Stop();
            try {
                hooks = new Harmony("example.toomanylags.fgnaddon.mobsourcehandoff");
                // The postfix runs reconciliation after each batch of replicated object data. The
                // Shutdown prefix drops all state.
                hooks.Patch(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                    postfix: new HarmonyMethod(typeof(MobSourceHandoff), "Replicated"));
                hooks.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"),
                    prefix: new HarmonyMethod(typeof(MobSourceHandoff), "Reset"));
                if (!ReferenceEquals(ZNet.instance, null) && ZNet.instance) {
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                        Connect(peer);
                        if (peer.IsReady()) {
                            Probe(peer);
                        }
                    }
                }
            } catch (Exception error) {
                // A failure while patching or registering leaves no patches installed.
                Stop();
                Warn("Source handoff unavailable: ", error);
            }
        }

        internal static void Stop() {
            if (hooks != null) hooks.UnpatchSelf();
            hooks = null;
            Reset();
        }

        /// <summary>
        /// Recreating the weak table drops every per-connection flag, so handlers must be
        /// registered again afterwards.
        /// </summary>
        internal static void Reset() {
            started.Clear();
            timings.Clear();
            scratch.Clear();
            capabilities = new ConditionalWeakTable<ZRpc, Capability>();
            world = null;
            network = null;
            local = null;
        }

        /// <summary>
        /// A new ZDOMan or ZNet means a new session, whose ids and revisions must not be matched
        /// against old records. Per-connection capabilities are kept.
        /// </summary>
        private static void Context() {
            if (!ReferenceEquals(world, ZDOMan.instance) || !ReferenceEquals(network, ZNet.instance)) {
                started.Clear();
                timings.Clear();
                world = ZDOMan.instance;
                network = ZNet.instance;
            }
        }

        /// <summary>
        /// While the estimate is fresh, returns twice the server's one-way value, so 0.06 s gives
        /// 0.12 s. A stale or unusable entry is removed and the fallback is used instead. The
        /// fallback is floored at 0.001 s, so the window is never zero or negative.
        /// </summary>
        internal static float PresentationWindow(long destination, float fallback) {
            Context();
            Timing measured;
            if (timings.TryGetValue(destination, out measured)) {
                if (measured.Until >= Time.realtimeSinceStartupAsDouble) {
                    float desired = 2f * measured.Seconds;
                    if (desired > 0f && !float.IsNaN(desired) && !float.IsInfinity(desired)) {
                        return desired;
                    }
                }
                timings.Remove(destination);
            }
            return Math.Max(0.001f, fallback);
        }

        internal static void InvalidatePresentationTiming() {
            timings.Clear();
        }

        /// <summary>
        /// Accepts an RPC only if it came through the peer's current connection and that peer is
        /// still the one the network knows. On the server that is the peer registered under its
        /// uid; on a client it is the server peer.
        /// </summary>
        private static bool Trusted(ZNetPeer peer, ZRpc rpc) {
            if (hooks == null || !ZNet.instance || peer == null || !peer.IsReady() ||
                    !ReferenceEquals(peer.m_rpc, rpc)) return false;
            return ZNet.instance.IsServer()
                ? ReferenceEquals(ZNet.instance.GetPeer(peer.m_uid), peer)
                : peer.m_server && ReferenceEquals(ZNet.instance.GetServerPeer(), peer);
        }

        internal static bool Capable(ZNetPeer peer) {
            Capability capability;
            return hooks != null && peer != null && peer.IsReady() && peer.m_rpc != null &&
                capabilities.TryGetValue(peer.m_rpc, out capability) && capability.Ready;
        }

        /// <summary>
        /// Each handler captures this peer and checks Trusted against the invoking ZRpc, so a
        /// handler firing for a replaced connection does nothing.
        /// </summary>
        internal static void Connect(ZNetPeer peer) {
            if (hooks == null || peer == null || peer.m_rpc == null) return;
            Capability capability = capabilities.GetOrCreateValue(peer.m_rpc);
            if (capability.Registered) return;
            capability.Registered = true;
            peer.m_rpc.Register<int>(ModeRpc, delegate(ZRpc rpc, int mode) {
                // Both signs mark the connection ready, but only the probe is answered.
                if (!Trusted(peer, rpc) || (mode != Protocol && mode != -Protocol)) return;
                capabilities.GetOrCreateValue(rpc).Ready = true;
                if (mode == Protocol) rpc.Invoke(ModeRpc, -Protocol);
            });
            peer.m_rpc.Register<ZDOID, ZPackage>(BeginRpc, delegate(ZRpc rpc, ZDOID id, ZPackage packet) {
                // Begin reads bytes supplied by the peer, which may be short or malformed, so its
                // exceptions are caught here.
                try { Begin(peer, rpc, id, packet); }
                catch (Exception error) { Warn("Source begin rejected: ", error); }
            });
            peer.m_rpc.Register<ZDOID, long>(CancelRpc, delegate(ZRpc rpc, ZDOID id, long token) {
                // A cancel removes a record only if it comes from the recorded source with the
                // same token. A late cancel for an older attempt therefore cannot drop a newer
                // record.
                if (!Trusted(peer, rpc) || !ZNet.instance.IsServer()) return;
                Context();
                Started record;
                if (started.TryGetValue(id, out record) && record.Source == peer.m_uid &&
                        record.Token == token) started.Remove(id);
            });
            peer.m_rpc.Register<ZDOID, ZPackage>(TimingRpc, delegate(ZRpc rpc, ZDOID id, ZPackage packet) {
                // A uint, a float and a long make exactly 16 bytes. Any other size is dropped
                // before reading.
                if (!Trusted(peer, rpc) || ZNet.instance.IsServer() || packet == null || packet.Size() != 16) return;
                Context();
                uint revision = packet.ReadUInt();
                float seconds = packet.ReadSingle();
                long destination = packet.ReadLong();
                ZDO data = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                // Applied only after this client's commit went through: the revision must be one
                // past the announced one and the owner must be the destination.
                if (data == null || !data.IsValid() || data.OwnerRevision != revision + 1u ||
                        data.GetOwner() != destination || !(seconds > 0.0f) ||
                        float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
                // When the table is full and the destination is new, the whole table is cleared
                // rather than one entry evicted.
                if (timings.Count >= 128 && !timings.ContainsKey(destination)) timings.Clear();
                timings[destination] = new Timing {
                    Seconds = seconds, Until = Time.realtimeSinceStartupAsDouble + 5.0
                };
                if (PresentationTiming != null) PresentationTiming(data, revision, seconds);
            });
        }

        internal static void Probe(ZNetPeer peer) {
            if (hooks != null && peer != null && peer.IsReady() && peer.m_rpc != null)
                peer.m_rpc.Invoke(ModeRpc, Protocol);
        }

        /// <summary>
        /// Client side. Returns true only if the object ends with the destination as owner at
        /// exactly the next revision. Every other path returns false, and a sent begin is
        /// cancelled.
        /// </summary>
        internal static bool TryCommit(BaseAI ai, ZDO data, ZDOID target, ZNetPeer server) {
            if (SkipLocalCommit != null && SkipLocalCommit(data)) return false;
            // The revision cap keeps Revision + 1 from passing ushort.MaxValue.
            if (hooks == null || !ai || !ZNet.instance ||
                    ZNet.instance.IsServer() || !Capable(server) || !Trusted(server, server.m_rpc) ||
                    CommitLocal == null || ValidateLocal == null || ResolveDestination == null ||
                    PublishFinal == null || data == null || !data.IsValid() || !data.IsOwner() ||
                    data.OwnerRevision >= ushort.MaxValue) return false;
            Context();
            long destination = ResolveDestination(data, target);
            long source = data.GetOwner();
            // Destination 0 means none was resolved. Handing off to the current owner would change
            // nothing.
            if (destination == 0L || destination == source ||
                    !ValidateLocal(data, target, destination)) return false;

            Started record = new Started {
                Data = data, Source = source, Destination = destination,
                Revision = data.OwnerRevision, Target = target,
                Token = ++nextToken
            };
            // This field order must match the reads in Begin.
            ZPackage packet = new ZPackage();
            packet.Write(record.Token);
            packet.Write(record.Revision);
            packet.Write(data.GetPrefab());
            packet.Write(target);
            packet.Write(destination);
            // The previous record is restored in finally, so a nested commit leaves the outer one
            // visible again.
            Started outer = local;
            bool announced = false;
            try {
                // The begin goes out before CommitLocal, so the server's record can exist before
                // the replicated owner change arrives.
                server.m_rpc.Invoke(BeginRpc, data.m_uid, packet);
                // Set only if Invoke returned, so a failed send is never followed by a cancel.
                announced = true;
                local = record;
                CommitLocal(server.m_rpc, data.m_uid, destination);
            } catch (Exception error) {
                Warn("Local source handoff failed: ", error);
            } finally {
                local = outer;
            }
            // Success is judged from the object, not from whether CommitLocal threw. For example,
            // announced revision 7 succeeds only at revision 8 with the destination as owner.
            bool committed = data.IsValid() && data.GetOwner() == destination &&
                data.OwnerRevision == record.Revision + 1u;
            if (!committed) {
                if (announced) {
                    try { server.m_rpc.Invoke(CancelRpc, data.m_uid, record.Token); }
                    catch (Exception error) { Warn("Source cancellation failed: ", error); }
                }
                return false;
            }
            // A publishing failure still returns true, because ownership has already changed.
            try { PublishFinal(data, server); }
            catch (Exception error) {
                Warn("Immediate mob publication failed; native queue retained: ", error);
            }
            return true;
        }

        private static void Begin(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet) {
            if (!Trusted(peer, rpc) || !ZNet.instance.IsServer() || !Capable(peer) ||
                    id.IsNone() || packet == null || packet.Size() > 64) return;
            Context();
            if (world == null) return;
            long token = packet.ReadLong();
            uint revision = packet.ReadUInt();
            int prefab = packet.ReadInt();
            ZDOID target = packet.ReadZDOID();
            long destination = packet.ReadLong();
            Capability capability = capabilities.GetOrCreateValue(rpc);
            // Trailing bytes are rejected, and the token must exceed the last one accepted on this
            // connection.
            if (packet.GetPos() != packet.Size() || token <= capability.Last ||
                    revision >= ushort.MaxValue || destination == 0L || destination == peer.m_uid) return;
            ZDO data = world.GetZDO(id);
            // The object must still be owned by the sender at the announced revision, with the
            // same prefab, and must not already be waiting.
            if (data == null || !data.IsValid() || data.GetPrefab() != prefab ||
                    data.GetOwner() != peer.m_uid || data.OwnerRevision != revision || Waiting(data)) return;
            // The destination must be the server itself or a connected peer.
            if (destination != ZDOMan.GetSessionID() && network.GetPeer(destination) == null) return;
            Prune();
            if (!started.ContainsKey(id) && started.Count >= Limit) {
                Plugin.Warn("Source queue full; native owner replication retained.");
                return;
            }
            // Last advances only once a record is accepted, so a rejected begin does not use up
            // its token.
            capability.Last = token;
            started[id] = new Started {
                Data = data, Source = peer.m_uid, Destination = destination, Token = token,
                Revision = revision, Target = target, Until = Time.realtimeSinceStartupAsDouble + 5.0
            };
            if (RoundtripSeconds != null) {
                // Half the sum of two round trips: 0.08 s and 0.12 s give 0.1 s. When the server
                // is the destination, only the source link counts, so 0.08 s gives 0.04 s.
                float seconds = 0.5f * (RoundtripSeconds(peer) +
                    (destination == ZDOMan.GetSessionID() ? 0f : RoundtripSeconds(network.GetPeer(destination))));
                if (!float.IsNaN(seconds) && !float.IsInfinity(seconds) && seconds > 0.0001f) {
                    ZPackage timing = new ZPackage();
                    timing.Write(revision);
                    timing.Write(seconds);
                    timing.Write(destination);
                    peer.m_rpc.Invoke(TimingRpc, id, timing);
                }
            }
        }

        /// <summary>
        /// Keys are gathered first because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void Prune() {
            scratch.Clear();
            foreach (KeyValuePair<ZDOID, Started> item in started) {
                if (item.Value.Until < Time.realtimeSinceStartupAsDouble || !item.Value.Data.IsValid())
                    scratch.Add(item.Key);
            }
            foreach (ZDOID id in scratch) started.Remove(id);
            scratch.Clear();
        }

        /// <summary>
        /// A record is dropped when its object was replaced or invalidated, its revision moved past
        /// the next one, or it expired. At exactly the next revision the record is consumed, and
        /// AcceptedServer runs only if the new owner is the announced destination.
        /// </summary>
        private static void Replicated() {
            if (hooks == null || started.Count == 0 || !ZNet.instance || !ZNet.instance.IsServer()) return;
            try {
                Context();
                if (world == null) return;
                foreach (ZDOID id in new List<ZDOID>(started.Keys)) {
                    Started record;
                    if (!started.TryGetValue(id, out record)) continue;
                    ZDO data = world.GetZDO(id);
                    if (!ReferenceEquals(data, record.Data) || data == null || !data.IsValid() ||
                            data.OwnerRevision > record.Revision + 1u ||
                            record.Until < Time.realtimeSinceStartupAsDouble) started.Remove(id);
                    else if (data.OwnerRevision == record.Revision + 1u) {
                        started.Remove(id);
                        if (data.GetOwner() == record.Destination && AcceptedServer != null)
                            AcceptedServer(data, record.Source, record.Target, record.Destination);
                    }
                }
            } catch (Exception error) {
                // Errors are logged here so they do not propagate out of the patched game RPC.
                Warn("Source reconciliation failed: ", error);
            }
        }

        internal static void Forget(ZDOID id) { GC.KeepAlive(id); }
        private static void Warn(string text, Exception error) {
            Plugin.Warn(text + error.GetBaseException().Message);
        }
    }
}
