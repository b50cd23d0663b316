/*
 * Hands a humanoid mob's AI state from its current owner to the peer about to take ownership, so
 * the new owner continues the same fight instead of restarting it. Before a transfer, the owner
 * captures a checkpoint and sends it over a capability-checked RPC; when the sender is a client,
 * it goes through the server. The receiver holds the checkpoint as pending until replicated ZDO
 * data shows the expected owner at one revision higher, then applies it. While the new owner runs
 * the mob, per-mob epochs pin its target, replay a seeded random stream and publish clock samples
 * back to the source, until finish notices or timeouts retire them. Peers also swap game-speed and
 * timing samples every half second, and Maintain must be called regularly to flush notices, expire
 * state and publish clocks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobBridgeProtocol
    {
        /// <summary>
        /// Per-connection handshake state, keyed by ZRpc in a weak table. Registered stops the RPC
        /// handlers from being registered twice on one connection. Ready is set once the peer has
        /// answered with the protocol number.
        /// </summary>
        private sealed class Capability
        {
            internal bool Ready;
            internal bool Registered;
        }

        /// <summary>
        /// A received checkpoint waiting until the replicated ZDO shows Destination as owner at
        /// Revision + 1. ReleaseStage holds the highest finish reason (1 or 2) seen before it was
        /// applied, and any nonzero value stops it being treated as presented by the source.
        /// </summary>
        private sealed class Pending
        {
            internal ZDO Data;
            internal MobBridgeCheckpoint State;
            internal long Source;
            internal long Destination;
            internal uint Revision;
            internal Vector3 Origin;
            internal Quaternion Rotation;
            internal Vector3 Velocity;
            internal int Prefab;
            internal double Until;
            internal double ReceivedAt;
            internal byte ReleaseStage;
        }

        /// <summary>
        /// What the current owner keeps between BeforeTransfer and Transferred: the live objects,
        /// the seed and status shadow, and the rates known for the destination at capture time.
        /// With these, a client source can start its own visual continuation once ownership has
        /// moved.
        /// </summary>
        private sealed class Outgoing
        {
            internal ZDO Data;
            internal MonsterAI Ai;
            internal Humanoid Actor;
            internal Character Target;
            internal MobBridgeSeed Seed;
            internal Vector3 Origin;
            internal Vector3 Velocity;
            internal Quaternion Rotation;
            internal float Latency;
            internal long Destination;
            internal double Until;
            internal float InitialRealRate;
            internal float InitialAiRate;
            internal uint Revision;
            internal MobStatusState.Shadow Status;
            internal MobBridgeTiming Timing;
        }

        /// <summary>
        /// A queued finish message for one mob. Final goes on the wire as reason byte 2, otherwise
        /// 1, and a repeat notice for the same Revision and Token can only raise Final, never clear
        /// it.
        /// </summary>
        private sealed class FinishNotice
        {
            internal long Destination;
            internal uint Revision;
            internal uint Token;
            internal bool Final;
        }

        /// <summary>
        /// The saved UnityEngine.Random state used for one mob's UpdateAI calls. Remaining starts
        /// at the checkpoint horizon and counts down by each call's delta.
        /// </summary>
        private sealed class RandomEpoch
        {
            internal ZDOID Id;
            internal UnityEngine.Random.State State;
            internal long Destination;
            internal uint Revision;
            internal float Remaining;
            internal double Until;
        }

        /// <summary>
        /// Pins one mob's target creature inside UpdateTarget while Remaining, in seconds from the
        /// checkpoint horizon, lasts, or for as long as the mob's clock is still matching.
        /// </summary>
        private sealed class TargetEpoch
        {
            internal Character Target;
            internal long Destination;
            internal uint Revision;
            internal float Remaining;
            internal double Until;
        }

        /// <summary>
        /// Clock state that the new owner publishes back to the source. Tick counts completed
        /// UpdateAI calls and AiSimulation sums their deltas. Simulation is physics progress since
        /// GameStarted. MatchActive says the source is still expected to follow along.
        /// </summary>
        private sealed class ClockEpoch
        {
            internal ZDOID Id;
            internal long Source;
            internal long Destination;
            internal uint Revision;
            internal uint Token;
            internal long Tick;
            internal float Simulation;
            internal float AiSimulation;
            internal float GameStarted;
            internal float Horizon;
            /// <summary>
            /// -1 means no successful attack has been recorded yet; AfterAttack replaces it with
            /// the progress time of the attack.
            /// </summary>
            internal float AttackTime = -1f;
            internal string Attack = "";
            internal double FirstWall;
            internal double Until;
            internal MobBridgeClockCadence Cadence;
            internal bool MatchActive;
            internal bool PresentedSource;
            internal float DecisionDelta;
            internal bool AttackActive;
            internal Humanoid Actor;
            internal Rigidbody Body;
            internal bool ReadyMeasured;
            internal float Startup;
        }

        /// <summary>
        /// Timing sample for one peer. Ratio is game seconds per wall second, AiRatio is a
        /// frame-based AI rate, and the rest are per-step timings. Received is the local wall time,
        /// and entries older than two seconds are ignored by lookups and removed by Maintain.
        /// </summary>
        private sealed class PeerRate
        {
            internal float Ratio;
            internal float AiRatio;
            internal float Step;
            internal float Frame;
            internal float Ready;
            internal float FirstProgress;
            internal float Startup;
            internal double Received;
        }

        /// <summary>
        /// Pose and visual blend inputs held until the mob's ZSyncTransform reports that it was
        /// owner, so that OwnerSyncPost can apply the source pose and start the visual gain after
        /// that sync step.
        /// </summary>
        private struct OwnerPose
        {
            internal ZDOID Id;
            internal Humanoid Actor;
            internal Vector3 Origin;
            internal Vector3 Velocity;
            internal Vector3 DisplayedVelocity;
            internal Quaternion Rotation;
            internal double Until;
            internal Vector3 VisualPosition;
            internal Quaternion VisualRotation;
            internal float GainSeconds;
        }

        /// <summary>
        /// Harmony __state carried from BeforeRandom to AfterRandom for one UpdateAI call. Original
        /// is the global random state to restore, and Active is set only when a RandomEpoch was
        /// swapped in.
        /// </summary>
        private struct RandomScope
        {
            internal bool Active;
            internal UnityEngine.Random.State Original;
            internal ClockEpoch Clock;
            internal RandomEpoch Random;
            internal float Delta;
            internal double Wall;
        }

        internal static NativeMobPreviewAudit.NativeSteeringPlan Plan
        {
            get { return plan; }
        }

        internal static float GameRate
        {
            get { return localRate; }
        }

        /// <summary>
        /// Divides the smoothed frame time by the measured game rate: smoothDeltaTime 0.02 at
        /// localRate 0.5 gives 0.04. The rate is floored at 0.1 and the result at 0.001, so the
        /// value stays positive.
        /// </summary>
        internal static float FrameSeconds
        {
            get { return Math.Max(0.001f, Time.smoothDeltaTime / Math.Max(0.1f, localRate)); }
        }

        internal static bool Started
        {
            get { return hooks != null; }
        }

        /// <summary>
        /// True while any finish notice, pending checkpoint, outgoing record or epoch exists, or
        /// while the observer reports activity.
        /// </summary>
        internal static bool HasActive
        {
            get { return finishes.Count != 0 || pending.Count != 0 || outgoing.Count != 0 || random.Count != 0 || targets.Count != 0 || clocks.Count != 0 || MobBridgeObserver.Active; }
        }

        /// <summary>
        /// Builds the native steering plan on the first call only; later calls just report whether
        /// that first attempt produced a plan, so a failure is not retried.
        /// </summary>
        internal static bool Prepare()
        {
            if (tried)
            {
                return plan != null;
            }
            tried = true;
            try { plan = new NativeMobPreviewAudit.NativeSteeringPlan(); }
            catch (Exception exception) { Plugin.Report("Mob bridge simulation unavailable; .86 transfer retained: " + exception.GetBaseException().Message); }
            return plan != null;
        }

        /// <summary>
        /// Calls Stop first, so calling Start twice leaves one set of patches. Postfixes on
        /// connection and peer info bring new peers into the capability handshake, and a prefix on
        /// ZNet.Shutdown clears session state. Peers already connected are handshaken at once. Any
        /// failure is undone through Stop and reported.
        /// </summary>
        internal static void Start()
        {
            Stop();
            if (!Prepare())
            {
                return;
            }
            try
            {
                hooks = new Harmony("botanic.toomanylags.fgnaddon.mobbridge");
                hooks.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), null,
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("Connected", BindingFlags.Static | BindingFlags.NonPublic)));
                hooks.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"), null,
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("PeerReady", BindingFlags.Static | BindingFlags.NonPublic)));
                hooks.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"),
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("Shutdown", BindingFlags.Static | BindingFlags.NonPublic)));
                // Context must run before peers are connected, so that world and network point at
                // the live session and the receive and AI hooks exist.
                Context();
                MobBridgeObserver.Start();
                if (network != null)
                {
                    foreach (ZNetPeer peer in network.GetPeers())
                    {
                        Connected(peer);
                    }
                }
                // From here on, the flight handoff calls BeforeTransfer before an ownership move
                // and Transferred after it.
                MobFlightHandoff.SimulationTransfer = BeforeTransfer;
                MobFlightHandoff.SimulationTransferred = Transferred;
                MobBridgeWarmup.Begin();
            }
            catch (Exception exception)
            {
                Stop();
                Plugin.Report("Mob bridge protocol unavailable; .86 transfer retained: " + exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Full teardown: removes all three Harmony patch sets, detaches the handoff callbacks and
        /// empties every per-session table. Capabilities get a fresh weak table, so every peer must
        /// handshake again after the next Start.
        /// </summary>
        internal static void Stop()
        {
            MobBridgeObserver.Stop();
            DisableReceiveHook();
            DisableAiHook();
            if (hooks != null)
            {
                hooks.UnpatchSelf();
                hooks = null;
            }
            MobFlightHandoff.SimulationTransfer = null;
            MobFlightHandoff.SimulationTransferred = null;
            MobBridgeVisual.EndSession();
            MobBridgeWarmup.Cancel();
            ClearOwnerPoses();
            finishes.Clear();
            pending.Clear();
            outgoing.Clear();
            random.Clear();
            targets.Clear();
            clocks.Clear();
            rates.Clear();
            ids.Clear();
            capabilities = new ConditionalWeakTable<ZRpc, Capability>();
            world = null;
            network = null;
        }

        /// <summary>
        /// Prefix on ZNet.Shutdown. Drops session state and the receive and AI patches but keeps
        /// the main patches and the capability table, so Connected still picks up the next
        /// session's connections.
        /// </summary>
        private static void Shutdown()
        {
            MobBridgeObserver.Stop();
            MobBridgeVisual.EndSession();
            ClearOwnerPoses();
            DisableReceiveHook();
            DisableAiHook();
            finishes.Clear();
            pending.Clear();
            outgoing.Clear();
            random.Clear();
            targets.Clear();
            clocks.Clear();
            rates.Clear();
            ids.Clear();
            world = null;
            network = null;
        }

        /// <summary>
        /// Periodic housekeeping, in this order: send queued finish notices, tick the observer, and
        /// expire random and target epochs that stopped matching and ran out of time or horizon.
        /// Then it drops invalid clocks together with their random and target epochs, publishes due
        /// clocks, expires outgoing records and drops peer rates older than two seconds.
        /// </summary>
        internal static void Maintain()
        {
            if (!Started)
            {
                return;
            }
            FlushFinishes();
            MobBridgeObserver.Tick();
            double now = Time.realtimeSinceStartupAsDouble;
            ids.Clear();
            foreach (KeyValuePair<ZDOID, RandomEpoch> epoch in random)
            {
                // A matching clock keeps its random epoch alive past Until and Remaining; the
                // epoch is dropped here only once matching has stopped.
                if (!Matching(epoch.Key) && (epoch.Value.Until < now || epoch.Value.Remaining <= 0f)) { ids.Add(epoch.Key); }
            }
            foreach (ZDOID id in ids) { random.Remove(id); }
            ids.Clear();
            foreach (KeyValuePair<ZDOID, TargetEpoch> epoch in targets)
            {
                // A dead or missing target always ends the target epoch, even while the clock is
                // matching.
                if ((!Matching(epoch.Key) && (epoch.Value.Until < now || epoch.Value.Remaining <= 0f)) || epoch.Value.Target == null || epoch.Value.Target.IsDead()) { ids.Add(epoch.Key); }
            }
            foreach (ZDOID id in ids) { targets.Remove(id); }
            ids.Clear();
            // Valid clocks are copied into a snapshot so the dictionary is not enumerated while
            // samples are sent and handed to the observer.
            clockSnapshot.Clear();
            foreach (KeyValuePair<ZDOID, ClockEpoch> epoch in clocks)
            {
                if (!ClockValid(epoch.Value, now)) { ids.Add(epoch.Key); continue; }
                clockSnapshot.Add(epoch.Value);
            }
            foreach (ZDOID id in ids) { clocks.Remove(id); random.Remove(id); targets.Remove(id); }
            int index;
            ClockEpoch current;
            try
            {
                for (index = 0; index < clockSnapshot.Count; index++)
                {
                    // ReferenceEquals skips an epoch that was removed, or replaced under the same
                    // id, after the snapshot was taken.
                    if (clocks.TryGetValue(clockSnapshot[index].Id, out current) && ReferenceEquals(current, clockSnapshot[index]))
                    {
                        PublishPhysicsClock(current, now);
                    }
                }
            }
            finally { clockSnapshot.Clear(); }
            ids.Clear();
            foreach (KeyValuePair<ZDOID, Outgoing> epoch in outgoing)
            {
                if (epoch.Value.Until < now || epoch.Value.Data == null || !epoch.Value.Data.IsValid()) { ids.Add(epoch.Key); }
            }
            foreach (ZDOID id in ids) { outgoing.Remove(id); }
            rateIds.Clear();
            foreach (KeyValuePair<long, PeerRate> epoch in rates)
            {
                // PollRate resends every half second, so a live peer normally refreshes its entry
                // about four times within this two-second window.
                if (epoch.Value.Received < now - 2.0) { rateIds.Add(epoch.Key); }
            }
            foreach (long id in rateIds) { rates.Remove(id); }
        }

        /// <summary>
        /// Postfix on ZDOMan.RPC_ZDOData, so pending checkpoints are retried right after each batch
        /// of replicated ZDO data. It is installed on session setup or when the first checkpoint is
        /// received.
        /// </summary>
        private static void EnsureReceiveHook()
        {
            if (receiveHooks != null)
            {
                return;
            }
            receiveHooks = new Harmony("botanic.toomanylags.fgnaddon.mobbridge.receive");
            receiveHooks.Patch(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"), null,
                new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("Replicated", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static void DisableReceiveHook()
        {
            if (receiveHooks == null)
            {
                return;
            }
            receiveHooks.UnpatchSelf();
            receiveHooks = null;
        }

        /// <summary>
        /// Patches MonsterAI.UpdateAI with a prefix and a finalizer, DoAttack with a postfix and
        /// UpdateTarget with a prefix. aiHooks is assigned only after all three patches succeed; on
        /// failure the partial patches are removed and the exception goes on to the caller.
        /// </summary>
        private static void EnsureAiHook()
        {
            if (aiHooks != null)
            {
                return;
            }
            Harmony created = new Harmony("botanic.toomanylags.fgnaddon.mobbridge.ai");
            try
            {
                created.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) }),
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("BeforeRandom", BindingFlags.Static | BindingFlags.NonPublic)), null, null,
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("AfterRandom", BindingFlags.Static | BindingFlags.NonPublic)));
                created.Patch(AccessTools.Method(typeof(MonsterAI), "DoAttack"), null,
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("AfterAttack", BindingFlags.Static | BindingFlags.NonPublic)));
                created.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateTarget"),
                    new HarmonyMethod(typeof(MobBridgeProtocol).GetMethod("BeforeTarget", BindingFlags.Static | BindingFlags.NonPublic)));
                aiHooks = created;
            }
            catch { created.UnpatchSelf(); throw; }
        }

        private static void DisableAiHook()
        {
            if (aiHooks == null)
            {
                return;
            }
            aiHooks.UnpatchSelf();
            aiHooks = null;
        }

        /// <summary>
        /// Detects a new session by comparing the cached ZDOMan and ZNet with the live instances.
        /// When they differ, all per-mob state of the old session is cleared before the new
        /// instances are cached. If Start has run, the receive and AI hooks and the effects are
        /// then prepared, and visuals too on a client not in batch mode.
        /// </summary>
        private static void Context()
        {
            if (ZDOMan.instance != null && ZNet.instance != null && ReferenceEquals(world, ZDOMan.instance) && ReferenceEquals(network, ZNet.instance))
            {
                return;
            }
            MobBridgeVisual.EndSession();
            DisableReceiveHook();
            DisableAiHook();
            ClearOwnerPoses();
            finishes.Clear();
            pending.Clear();
            outgoing.Clear();
            random.Clear();
            targets.Clear();
            clocks.Clear();
            rates.Clear();
            ids.Clear();
            world = ZDOMan.instance;
            network = ZNet.instance;
            if (hooks != null && world != null && network != null)
            {
                EnsureReceiveHook();
                EnsureAiHook();
                MobBridgeEffects.PrepareSession();
                if (!Application.isBatchMode && !network.IsServer())
                {
                    MobBridgeVisual.PrepareSession();
                }
            }
        }

        /// <summary>
        /// Runs the capability handshake for one peer. Handlers are registered once per ZRpc, and
        /// the local side keeps sending the protocol number until the peer answers. A receiver of
        /// the positive number marks that connection ready and replies with the negative one, and
        /// the negative reply marks the initiator's side ready, so the two ends agree without
        /// echoing forever.
        /// </summary>
        private static void Connected(ZNetPeer peer)
        {
            if (hooks == null || peer == null || peer.m_rpc == null)
            {
                return;
            }
            Context();
            MobBridgeObserver.Connect(peer);
            // GetOrCreateValue creates the entry the first time this ZRpc is seen.
            Capability capability = capabilities.GetOrCreateValue(peer.m_rpc);
            if (capability.Registered && capability.Ready)
            {
                return;
            }
            if (!capability.Registered)
            {
                capability.Registered = true;
                peer.m_rpc.Register<int>(CapabilityRpc, delegate(ZRpc rpc, int value)
                {
                    // Any value other than Protocol or its negative leaves the connection not
                    // ready.
                    if (hooks == null || !Trusted(peer, rpc) || (value != Protocol && value != -Protocol)) { return; }
                    Capability current = capabilities.GetOrCreateValue(rpc);
                    current.Ready = true;
                    if (value == Protocol) { rpc.Invoke(CapabilityRpc, -Protocol); }
                });
                // Each handler catches its own exceptions, so a malformed packet only logs a
                // warning instead of leaving the handler.
                peer.m_rpc.Register<ZDOID, ZPackage>(StateRpc, delegate(ZRpc rpc, ZDOID id, ZPackage packet) { try { Receive(peer, rpc, id, packet); } catch (Exception exception) { Plugin.Warn("Mob bridge state ignored: " + exception.GetBaseException().Message); } });
                peer.m_rpc.Register<ZDOID, ZPackage>(ClockRpc, delegate(ZRpc rpc, ZDOID id, ZPackage packet) { try { ReceiveClock(peer, rpc, id, packet); } catch (Exception exception) { Plugin.Warn("Mob bridge clock ignored: " + exception.GetBaseException().Message); } });
                peer.m_rpc.Register<ZDOID, ZPackage>(FinishRpc, delegate(ZRpc rpc, ZDOID id, ZPackage packet) { try { ReceiveFinish(peer, rpc, id, packet); } catch (Exception exception) { Plugin.Warn("Mob bridge finish ignored: " + exception.GetBaseException().Message); } });
                peer.m_rpc.Register<ZPackage>(RateRpc, delegate(ZRpc rpc, ZPackage packet) { try { ReceiveRate(peer, rpc, packet); } catch (Exception) { } });
                peer.m_rpc.Register<string>(DiagnosticRpc, new Action<ZRpc, string>(ReceiveDiagnostic));
            }
            if (!capability.Ready)
            {
                // Repeated on each later Connected call, which PollRate makes for every ready
                // peer, until the peer answers.
                peer.m_rpc.Invoke(CapabilityRpc, Protocol);
            }
        }

        private static void ReceiveDiagnostic(ZRpc rpc, string line) { }

        /// <summary>
        /// Postfix on ZNet.RPC_PeerInfo: finds the peer that owns this ZRpc and runs the handshake,
        /// now that the peer is identified.
        /// </summary>
        private static void PeerReady(ZRpc rpc)
        {
            if (hooks == null || network == null || rpc == null)
            {
                return;
            }
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (peer != null && ReferenceEquals(peer.m_rpc, rpc))
                {
                    Connected(peer);
                    return;
                }
            }
        }

        /// <summary>
        /// Conditional on TML_BRIDGE_DIAGNOSTICS: without that symbol, the compiler removes every
        /// call, including the evaluation of its argument.
        /// </summary>
        [System.Diagnostics.Conditional("TML_BRIDGE_DIAGNOSTICS")]
        internal static void Report(string line)
        {
        }

        /// <summary>
        /// Accepts a message only from a ready peer arriving on that peer's own ZRpc. On the
        /// server, the peer must also be the one registered under its uid. On a client, it must be
        /// the server peer, so clients take bridge messages only through the server.
        /// </summary>
        private static bool Trusted(ZNetPeer peer, ZRpc rpc)
        {
            if (hooks == null || !network || peer == null || !peer.IsReady() || !ReferenceEquals(peer.m_rpc, rpc))
            {
                return false;
            }
            return network.IsServer()
                ? ReferenceEquals(network.GetPeer(peer.m_uid), peer)
                : peer.m_server && ReferenceEquals(network.GetServerPeer(), peer);
        }

        /// <summary>
        /// True only for a ready peer that has completed the handshake; state and rate packets are
        /// sent or relayed only to such peers.
        /// </summary>
        private static bool Capable(ZNetPeer peer)
        {
            Capability capability;
            return peer != null && peer.IsReady() && peer.m_rpc != null && capabilities.TryGetValue(peer.m_rpc, out capability) && capability.Ready;
        }

        /// <summary>
        /// Every half second of wall time, this measures game seconds per wall second and a
        /// frame-based AI rate, reruns the handshake for ready peers and sends this peer's timing.
        /// The server broadcasts to capable clients and records its own entry; a client sends only
        /// to the server, which relays the packet.
        /// </summary>
        internal static void PollRate()
        {
            if (!Started || network == null)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < nextRateAt)
            {
                return;
            }
            float simulation = Time.time;
            // A sample needs at least 0.1 s of wall time since the previous one. It is clamped to
            // 0.1..1.5 and localRate moves halfway toward it: from 1.0, a sample of 0.6 gives 0.8,
            // and a second equal sample gives 0.7.
            if (lastRateWall > 0.0 && now - lastRateWall >= 0.1)
            {
                float sampled = (simulation - lastRateSimulation) / (float)(now - lastRateWall);
                if (MobBridgeTimeline.Finite(sampled))
                {
                    localRate += ((float)Math.Max(0.1, Math.Min(1.5, sampled)) - localRate) * 0.5f;
                }
            }
            lastRateWall = now;
            lastRateSimulation = simulation;
            nextRateAt = now + 0.5;
            float frame = Time.smoothDeltaTime;
            if (frame > 0.0f && MobBridgeTimeline.Finite(frame))
            {
                // Frames of 0.05 s or shorter give 1.0 and a 0.1 s frame gives 0.5; the result is
                // blended halfway into localAiRate.
                float sampled = (float)Math.Min(1.0, 0.05 / Math.Max(0.05, frame));
                localAiRate += (sampled - localAiRate) * 0.5f;
            }
            if (network != null)
            {
                foreach (ZNetPeer peer in network.GetPeers())
                {
                    if (peer != null && peer.IsReady() && peer.m_rpc != null) { Connected(peer); }
                }
            }
            // The layout is one long and seven floats, 36 bytes, which is the exact size
            // ReceiveRate requires.
            ZPackage packet = new ZPackage();
            packet.Write(ZDOMan.GetSessionID());
            packet.Write(localRate);
            packet.Write(localAiRate);
            PeerRate timing = LocalTiming(now);
            packet.Write(timing.Step);
            packet.Write(timing.Frame);
            packet.Write(timing.Ready);
            packet.Write(timing.FirstProgress);
            packet.Write(timing.Startup);
            if (network.IsServer())
            {
                foreach (ZNetPeer peer in network.GetPeers())
                {
                    if (peer != null && peer.IsReady() && Capable(peer))
                    {
                        peer.m_rpc.Invoke(RateRpc, packet);
                    }
                }
                // The server stores its own timing under its session id; this is the shared
                // localTimingCache object, rewritten by later LocalTiming calls.
                rates[ZDOMan.GetSessionID()] = timing;
                return;
            }
            ZNetPeer server = network.GetServerPeer();
            if (server != null && server.IsReady() && server.m_rpc != null)
            {
                server.m_rpc.Invoke(RateRpc, packet);
            }
        }

        /// <summary>
        /// Builds this peer's timing. Ready and first-progress times come from
        /// MobBridgeTiming.DefaultReady, unless SendClock measured them in the last two seconds at
        /// the same fixed step. In that case the measurement is used, with ready rescaled by the
        /// rate at measurement over the current rate: 0.2 s measured at rate 1.0 becomes 0.25 s at
        /// rate 0.8. The same cached instance is overwritten and returned on every call.
        /// </summary>
        private static PeerRate LocalTiming(double wall)
        {
            float step = Time.fixedDeltaTime;
            float frame = FrameSeconds;
            float ready;
            float firstProgress;
            float startup = Math.Max(frame, 0.05f);
            MobBridgeTiming.DefaultReady(localRate, step, frame, out ready, out firstProgress);
            if (localReadyAt > 0.0 && wall - localReadyAt <= 2.0 && localReadyStep == step && localReadyRate > 0.0f)
            {
                ready = localReady * localReadyRate / localRate;
                firstProgress = localFirstProgress;
                startup = localStartup;
            }
            localTimingCache.Ratio = localRate;
            localTimingCache.AiRatio = localAiRate;
            localTimingCache.Step = step;
            localTimingCache.Frame = frame;
            localTimingCache.Ready = ready;
            localTimingCache.FirstProgress = firstProgress;
            localTimingCache.Received = wall;
            localTimingCache.Startup = startup;
            return localTimingCache;
        }

        /// <summary>
        /// Timing for a destination comes, in order, from the server's own live timing, a peer
        /// entry younger than two seconds, or else a neutral rate-1 profile built from this peer's
        /// step and frame.
        /// </summary>
        private static PeerRate TimingFor(long destination)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (network != null && network.IsServer() && destination == ZDOMan.GetSessionID())
            {
                return LocalTiming(now);
            }
            PeerRate known;
            if (rates.TryGetValue(destination, out known) && known.Received >= now - 2.0)
            {
                return known;
            }
            PeerRate local = LocalTiming(now);
            PeerRate incapable = new PeerRate { Ratio = 1.0f, AiRatio = 1.0f, Step = local.Step, Frame = local.Frame, Startup = Math.Max(local.Frame, 0.05f) };
            MobBridgeTiming.DefaultReady(1.0f, incapable.Step, incapable.Frame, out incapable.Ready, out incapable.FirstProgress);
            return incapable;
        }

        /// <summary>
        /// Same lookup as TimingFor but only for the game rate, giving 1.0 when there is no fresh
        /// entry.
        /// </summary>
        private static float RateFor(long destination)
        {
            if (network != null && network.IsServer() && destination == ZDOMan.GetSessionID())
            {
                return localRate;
            }
            PeerRate known;
            if (rates.TryGetValue(destination, out known) && known.Received >= Time.realtimeSinceStartupAsDouble - 2.0)
            {
                return known.Ratio;
            }
            return 1.0f;
        }

        private static float AiRateFor(long destination)
        {
            if (network != null && network.IsServer() && destination == ZDOMan.GetSessionID())
            {
                return localAiRate;
            }
            PeerRate known;
            return rates.TryGetValue(destination, out known) && known.Received >= Time.realtimeSinceStartupAsDouble - 2.0 ? known.AiRatio : 1.0f;
        }

        /// <summary>
        /// Rejects any packet that is not exactly 36 bytes or has values out of range: rates
        /// 0.1..1.5, step, frame and ready positive and at most 5 s, first progress up to 7.5 s,
        /// startup 0..5 s. The server accepts only the sender's own uid in the leading field and
        /// relays the packet unchanged to other capable peers. A client accepts entries only from
        /// the server.
        /// </summary>
        private static void ReceiveRate(ZNetPeer peer, ZRpc rpc, ZPackage packet)
        {
            if (!Trusted(peer, rpc) || packet == null || packet.Size() != 36)
            {
                return;
            }
            long destination = packet.ReadLong();
            float ratio = packet.ReadSingle();
            float aiRatio = packet.ReadSingle();
            float step = packet.ReadSingle();
            float frame = packet.ReadSingle();
            float ready = packet.ReadSingle();
            float firstProgress = packet.ReadSingle();
            float startup = packet.ReadSingle();
            if (destination == 0 || !MobBridgeTimeline.Finite(ratio) || ratio < 0.1f || ratio > 1.5f || !MobBridgeTimeline.Finite(aiRatio) || aiRatio < 0.1f || aiRatio > 1.5f || !MobBridgeTiming.Positive(step) || !MobBridgeTiming.Positive(frame) || !MobBridgeTiming.Positive(ready) || !MobBridgeTiming.Positive(firstProgress) || !MobBridgeTimeline.Finite(startup) || startup < 0f || startup > 5.0 || step > 5.0 || frame > 5.0 || ready > 5.0 || firstProgress > 7.5)
            {
                return;
            }
            PeerRate timing = new PeerRate { Ratio = ratio, AiRatio = aiRatio, Step = step, Frame = frame, Ready = ready, FirstProgress = firstProgress, Startup = startup, Received = Time.realtimeSinceStartupAsDouble };
            if (network.IsServer())
            {
                if (destination != peer.m_uid)
                {
                    return;
                }
                rates[destination] = timing;
                foreach (ZNetPeer candidate in network.GetPeers())
                {
                    if (candidate != null && candidate.m_uid != destination && candidate.IsReady() && Capable(candidate))
                    {
                        candidate.m_rpc.Invoke(RateRpc, packet);
                    }
                }
                return;
            }
            if (!peer.m_server)
            {
                return;
            }
            rates[destination] = timing;
        }

        /// <summary>
        /// Called by the flight handoff before this peer gives up ownership of data to destination.
        /// It proceeds only for a valid, owned Humanoid with a MonsterAI whose target ZDO is known,
        /// a nonzero owner revision and a capable route: the destination peer on the server, or the
        /// server on a client. It captures the seed, the status shadow and the checkpoint, keeps
        /// them in outgoing for Lifetime seconds and sends the checkpoint. Any exception is logged
        /// with the stage name and leaves the normal transfer alone.
        /// </summary>
        private static void BeforeTransfer(ZDO data, long destination)
        {
            string stage = "prepare";
            try
            {
                Context();
                if (plan == null || world == null || network == null || data == null || !data.IsValid() || !data.IsOwner() || destination == 0)
                {
                    return;
                }
                ZNetView view = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(data);
                Character character = view ? view.GetComponent<Character>() : null;
                MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
                Character target = ai ? ai.GetTargetCreature() : null;
                if (!character || !(character is Humanoid) || ai == null || !target)
                {
                    return;
                }
                if (data.OwnerRevision == 0)
                {
                    return;
                }
                ZDO targetData = world.GetZDO(target.GetZDOID());
                if (targetData == null || !targetData.IsValid())
                {
                    return;
                }
                ZNetPeer peer = network.IsServer() ? network.GetPeer(destination) : network.GetServerPeer();
                if (!Capable(peer))
                {
                    return;
                }
                uint seedValue = MobBridgeRandom.NewSeed();
                float simulation = 0.0f;
                float measuredLatency = MobBridgeLatency.Measure(peer, ObberioCombatOwnership.Obberio, simulation);
                // simulation is 0 here, so the latency used is the presentation window that
                // MobSourceHandoff derives from the measured latency.
                float deltaLatency = simulation > 0.0f ? measuredLatency : MobSourceHandoff.PresentationWindow(destination, measuredLatency);
                float ratio = RateFor(destination);
                PeerRate destinationTiming = TimingFor(destination);
                MobBridgeTiming timing = MobBridgeTiming.Create(deltaLatency, ratio, destinationTiming.Step, destinationTiming.Frame, destinationTiming.Ready, destinationTiming.FirstProgress, LocalTiming(Time.realtimeSinceStartupAsDouble).Frame, destinationTiming.Startup);
                Humanoid actor = (Humanoid)character;
                stage = "native seed";
                MobBridgeSeed seed = new MobBridgeSeed(plan, ai, actor, target, seedValue, Time.realtimeSinceStartupAsDouble);
                stage = "status shadow";
                byte[] baseline = MobStatusState.Capture(actor);
                MobStatusState.Shadow status = MobStatusState.CreateShadow(actor, baseline);
                stage = "portable checkpoint";
                MobBridgeCheckpoint checkpoint = MobBridgeCheckpoint.Capture(plan, ai, actor, target, seedValue, deltaLatency, timing);
                stage = "outgoing state";
                // Stored before sending, so Transferred can find it; a second transfer of the same
                // ZDO within Lifetime replaces it.
                outgoing[data.m_uid] = new Outgoing
                {
                    Data = data,
                    Ai = ai,
                    Actor = actor,
                    Target = target,
                    Seed = seed,
                    Origin = character.transform.position,
                    Rotation = character.transform.rotation,
                    Velocity = character.GetVelocity(),
                    Latency = deltaLatency,
                    Destination = destination,
                    Until = Time.realtimeSinceStartupAsDouble + Lifetime,
                    InitialRealRate = ratio,
                    InitialAiRate = AiRateFor(destination),
                    Revision = data.OwnerRevision,
                    Status = status,
                    Timing = timing
                };
                stage = "packet";
                ZPackage packet = new ZPackage();
                // Header: current owner, destination, owner revision widened to long and prefab
                // hash, followed by the checkpoint bytes. Receive reads the fields in this order.
                packet.Write(data.GetOwner());
                packet.Write(destination);
                packet.Write((long)data.OwnerRevision);
                packet.Write(data.GetPrefab());
                packet.Write(checkpoint.Payload);
                // The 16 KiB cap is the same limit Receive enforces, so an oversized checkpoint
                // fails here with a logged stage instead of being discarded on arrival.
                if (packet.Size() > MaxBytes)
                {
                    throw new InvalidOperationException("Mob bridge packet too large.");
                }
                stage = "send";
                peer.m_rpc.Invoke(StateRpc, data.m_uid, packet);
            }
            catch (Exception exception)
            {
                Plugin.Warn("Mob bridge checkpoint unavailable at " + stage + "; native transfer retained: " + exception.GetBaseException().Message + Environment.NewLine + exception.GetBaseException().StackTrace);
            }
        }

        /// <summary>
        /// Forgets every trace of one mob in this class and in the visual, effects and observer
        /// code, including a queued finish notice.
        /// </summary>
        internal static void Cancel(ZDOID id)
        {
            MobBridgeVisual.Cancel(id);
            MobBridgeEffects.Cancel(id);
            MobBridgeObserver.Cancel(id);
            ForgetOwnerPose(id);
            pending.Remove(id);
            outgoing.Remove(id);
            random.Remove(id);
            targets.Remove(id);
            clocks.Remove(id);
            finishes.Remove(id);
        }

        /// <summary>
        /// Called after ownership has moved. The outgoing record is always consumed. Only a client
        /// that handed the mob to the expected destination starts its local visual continuation. If
        /// the visual does not hold the handoff afterwards, a final finish notice is queued, so the
        /// new owner applies the checkpoint without presentation or ends its matching clock.
        /// </summary>
        private static void Transferred(ZDO data, long destination)
        {
            Outgoing state;
            if (data == null || !outgoing.TryGetValue(data.m_uid, out state))
            {
                return;
            }
            outgoing.Remove(data.m_uid);
            if (state.Destination != destination || network == null || network.IsServer())
            {
                return;
            }
            MobBridgeVisual.Start(state.Data, destination, state.Ai, state.Actor, state.Target, state.Seed, state.Status, state.Origin, state.Rotation, state.Velocity, state.Latency, state.InitialRealRate, state.InitialAiRate, state.Revision, state.Timing);
            if (!MobBridgeVisual.Contains(data.m_uid, state.Revision, state.Seed.Seed))
            {
                Finish(data.m_uid, destination, state.Revision, state.Seed.Seed, true);
            }
        }

        /// <summary>
        /// Handles an incoming checkpoint. The server checks that the sender is the claimed source
        /// and that the ZDO still has that owner, revision and prefab. It then relays the
        /// checkpoint to a capable destination, or keeps it if the server itself is the
        /// destination. A client keeps only checkpoints addressed to it. The first checkpoint per
        /// id wins until that entry is applied or expires, and at most Limit entries are held.
        /// </summary>
        private static void Receive(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet)
        {
            if (!Trusted(peer, rpc) || id.IsNone() || packet == null || packet.Size() > MaxBytes)
            {
                return;
            }
            Context();
            long source = packet.ReadLong();
            long destination = packet.ReadLong();
            uint revision = (uint)packet.ReadLong();
            int prefab = packet.ReadInt();
            ZPackage checkpointPayload = new ZPackage(packet.ReadByteArray());
            MobBridgeCheckpoint checkpoint = MobBridgeCheckpoint.Decode(checkpointPayload);
            // uint.MaxValue is refused because the expected next revision, Revision + 1, would
            // wrap around to 0.
            if (source == 0 || destination == 0 || source == destination || revision == uint.MaxValue)
            {
                return;
            }
            if (network.IsServer())
            {
                if (source != peer.m_uid)
                {
                    return;
                }
                ZDO data = world.GetZDO(id);
                if (data == null || !data.IsValid() || data.GetOwner() != source || data.OwnerRevision != revision || data.GetPrefab() != prefab)
                {
                    return;
                }
                if (destination != ZDOMan.GetSessionID())
                {
                    ZNetPeer target = network.GetPeer(destination);
                    if (Capable(target))
                    {
                        target.m_rpc.Invoke(StateRpc, id, packet);
                    }
                    return;
                }
            }
            else if (destination != ZDOMan.GetSessionID())
            {
                return;
            }
            if (pending.ContainsKey(id))
            {
                return;
            }
            // When the table is full, expired entries are pruned once before the checkpoint is
            // given up.
            if (pending.Count >= Limit) { Prune(); }
            if (pending.Count >= Limit) { return; }
            pending[id] = new Pending
            {
                Data = world.GetZDO(id),
                State = checkpoint,
                Source = source,
                Destination = destination,
                Revision = revision,
                Prefab = prefab,
                Until = Time.realtimeSinceStartupAsDouble + Lifetime,
                ReceivedAt = Time.realtimeSinceStartupAsDouble,
                Origin = checkpoint.Origin,
                Rotation = checkpoint.Rotation,
                Velocity = checkpoint.Velocity
            };
            EnsureReceiveHook();
        }

        /// <summary>
        /// Postfix on ZDOMan.RPC_ZDOData: new ZDO data may have advanced owner and revision, so
        /// pending entries are retried and then expired ones are pruned.
        /// </summary>
        private static void Replicated()
        {
            if (pending.Count == 0) { return; }
            try { ApplyPending(); Prune(); }
            catch (Exception exception) { Plugin.Warn("Mob bridge state apply stopped: " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Applies each pending checkpoint once the replicated ZDO shows the destination as owner
        /// at exactly one revision past the source's. Entries are dropped if their ZDO was
        /// replaced, became invalid, changed prefab or moved more than one revision ahead. Entries
        /// still waiting, or whose mob, AI or target is not loaded, stay for a later call. Applying
        /// sets the AI state and pose, arms the owner-gain blend and opens a clock epoch, plus
        /// random and target epochs when the source presents.
        /// </summary>
        private static void ApplyPending()
        {
            Context();
            if (world == null || ZNetScene.instance == null)
            {
                pending.Clear();
                return;
            }
            ids.Clear();
            // Keys are copied first because entries are removed during the loop.
            foreach (ZDOID candidate in pending.Keys) { ids.Add(candidate); }
            foreach (ZDOID id in ids)
            {
                Pending entry;
                if (!pending.TryGetValue(id, out entry))
                {
                    continue;
                }
                ZDO data = world.GetZDO(id);
                // For a checkpoint sent at revision 4, a ZDO at revision 6 or higher means a later
                // transfer overtook it, so the entry is dropped. Revision 4, or a different owner,
                // means replication has not caught up yet.
                if (!ReferenceEquals(data, entry.Data) || data == null || !data.IsValid() || data.GetPrefab() != entry.Prefab || data.OwnerRevision > entry.Revision + 1)
                {
                    pending.Remove(id);
                    continue;
                }
                if (data.OwnerRevision != entry.Revision + 1 || data.GetOwner() != entry.Destination)
                {
                    continue;
                }
                ZNetView view = ZNetScene.instance.FindInstance(data);
                MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
                Humanoid humanoid = view ? view.GetComponent<Humanoid>() : null;
                ZDO targetData = world.GetZDO(entry.State.Target);
                ZNetView targetView = targetData != null && targetData.IsValid() ? ZNetScene.instance.FindInstance(targetData) : null;
                Character target = targetView ? targetView.GetComponent<Character>() : null;
                if (!ai || !humanoid || !target || !targetData.IsValid())
                {
                    continue;
                }
                EnsureAiHook();
                entry.State.Apply(plan, ai, humanoid, target);
                Transform visual = humanoid.GetVisual() ? humanoid.GetVisual().transform : null;
                Vector3 previousPosition = humanoid.transform.position;
                Quaternion previousRotation = humanoid.transform.rotation;
                Vector3 previousVisualPosition = visual ? visual.position : humanoid.transform.position;
                Quaternion previousVisualRotation = visual ? visual.rotation : humanoid.transform.rotation;
                Vector3 previousVelocity = humanoid.GetVelocity();
                // The owner-gain blend lasts one physics step, but at least 0.05 s.
                float physicsStep = Math.Max(Time.fixedDeltaTime, 0.05f);
                bool clientReceiver = !network.IsServer();
                // A client receiver keeps its current position and rotation and only takes the
                // source velocity; the server takes the pose recorded by the source.
                Vector3 origin = clientReceiver ? previousPosition : entry.Origin;
                Quaternion rotation = clientReceiver ? previousRotation : entry.Rotation;
                ApplySourcePose(humanoid, origin, rotation, entry.Velocity);
                MobBridgeVisual.PrimeOwnerAnimation(humanoid);
                ArmSourcePose(id, humanoid, origin, rotation, entry.Velocity, previousVisualPosition, previousVisualRotation, previousVelocity, physicsStep);
                // Presentation counts only while no finish notice has arrived for this entry and
                // the source is a client rather than the server.
                bool sourcePresented = entry.ReleaseStage == 0 && SourceHasPresentation(entry.Source);
                // Without presentation, the clock is worth opening only if the observer still
                // wants it; otherwise the checkpoint is discarded.
                if (!sourcePresented && !MobBridgeObserver.KeepClock(id, entry.Source, entry.Destination, entry.Revision, entry.State.Seed, 0.0f))
                {
                    pending.Remove(id);
                    continue;
                }
                if (sourcePresented)
                {
                    // Both epochs run for the checkpoint horizon and Lifetime seconds of wall
                    // time, but while the clock is matching they stay alive past either limit.
                    random[id] = new RandomEpoch { Id = id, State = MobBridgeRandom.Create(entry.State.Seed), Destination = entry.Destination, Revision = entry.Revision, Remaining = entry.State.Horizon, Until = Time.realtimeSinceStartupAsDouble + Lifetime };
                    targets[id] = new TargetEpoch { Target = target, Destination = entry.Destination, Revision = entry.Revision, Remaining = entry.State.Horizon, Until = Time.realtimeSinceStartupAsDouble + Lifetime };
                }
                // The wall deadline covers first arrival, two recording windows and half a second
                // of slack; Startup is the delay between receipt and apply.
                clocks[id] = new ClockEpoch
                {
                    Id = id,
                    Source = entry.Source,
                    Destination = entry.Destination,
                    Revision = entry.Revision,
                    Token = entry.State.Seed,
                    FirstWall = Time.realtimeSinceStartupAsDouble,
                    GameStarted = Time.fixedTime,
                    Startup = (float)Math.Max(0.0, Time.realtimeSinceStartupAsDouble - entry.ReceivedAt),
                    Horizon = entry.State.Horizon,
                    Until = Time.realtimeSinceStartupAsDouble + entry.State.FirstArrival + 2.0f * entry.State.RecordingWindow + 0.5,
                    Actor = humanoid,
                    PresentedSource = SourceHasPresentation(entry.Source),
                    Body = humanoid.GetComponent<Rigidbody>(),
                    MatchActive = sourcePresented
                };
                if (sourcePresented)
                {
                    // Effects are told to expect this handoff only when the source presents.
                    MobBridgeEffects.Expect(data, entry.Revision, entry.State.Seed);
                }
                // An initial sample with time 0 tells the source that the new owner has started.
                SendClock(clocks[id], 0.0f, clocks[id].FirstWall);
                pending.Remove(id);
            }
        }

        /// <summary>
        /// Moves the mob to the given pose and ignores non-finite or degenerate input. The
        /// rigidbody is always set, and its velocity only when it is not kinematic. The transform
        /// is written only when it differs by more than 0.001 units (squared distance 1e-6) or 0.05
        /// degrees.
        /// </summary>
        private static void ApplySourcePose(Humanoid actor, Vector3 origin, Quaternion rotation, Vector3 velocity)
        {
            if (!actor || !MobBridgeFrame.Finite(origin) || !actor.transform)
            {
                return;
            }
            if (!Finite(rotation) || !MobBridgeFrame.Finite(velocity))
            {
                return;
            }
            Transform transform = actor.transform;
            Rigidbody body = actor.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = origin;
                body.rotation = rotation;
                if (!body.isKinematic)
                {
                    body.linearVelocity = velocity;
                }
            }
            if ((transform.position - origin).sqrMagnitude <= 0.000001f && Quaternion.Angle(transform.rotation, rotation) <= 0.05f)
            {
                return;
            }
            transform.SetPositionAndRotation(origin, rotation);
        }

        /// <summary>
        /// Reader for the private ZSyncTransform.m_wasOwner field, created on first use.
        /// </summary>
        private static Func<ZSyncTransform, bool> syncWasOwner;

        /// <summary>
        /// If the sync component already records ownership, the visual blend from the previously
        /// displayed pose starts now. Otherwise the pose is parked per ZSyncTransform for Lifetime
        /// seconds, and OwnerSyncPost is installed as the after-sync callback to apply it once that
        /// flag turns true. Without a ZSyncTransform, nothing is armed.
        /// </summary>
        private static void ArmSourcePose(ZDOID id, Humanoid actor, Vector3 origin,
            Quaternion rotation, Vector3 velocity, Vector3 visualPosition,
            Quaternion visualRotation, Vector3 displayedVelocity, float gainSeconds)
        {
            ZSyncTransform sync = actor.GetComponent<ZSyncTransform>();
            if (!sync)
            {
                return;
            }
            if (syncWasOwner == null)
            {
                syncWasOwner = FieldReader.Create<ZSyncTransform, bool>(
                    AccessTools.Field(typeof(ZSyncTransform), "m_wasOwner"));
            }
            if (syncWasOwner(sync))
            {
                MobBridgeVisual.BeginOwnerGain(id, actor, visualPosition, visualRotation,
                    displayedVelocity, velocity, gainSeconds);
                return;
            }
            if (ownerPoses == null)
            {
                ownerPoses = new Dictionary<ZSyncTransform, OwnerPose>();
            }
            ownerPoses[sync] = new OwnerPose
            {
                Id = id,
                Actor = actor,
                Origin = origin,
                Rotation = rotation,
                Velocity = velocity,
                DisplayedVelocity = displayedVelocity,
                VisualPosition = visualPosition,
                VisualRotation = visualRotation,
                GainSeconds = gainSeconds,
                Until = Time.realtimeSinceStartupAsDouble + Lifetime
            };
            // Installing the callback is idempotent; it is cleared again whenever the parked table
            // becomes empty.
            MobBridgeEffects.AfterOwnerSync = OwnerSyncPost;
        }

        /// <summary>
        /// Runs after each owner sync step and acts once per parked pose, only when the sync now
        /// reports that it was owner. The callback is removed when no parked poses remain.
        /// </summary>
        private static void OwnerSyncPost(ZSyncTransform sync)
        {
            OwnerPose pose;
            if (ownerPoses == null || !ownerPoses.TryGetValue(sync, out pose)
                || syncWasOwner == null || !syncWasOwner(sync))
            {
                return;
            }
            ownerPoses.Remove(sync);
            ApplySourcePose(pose.Actor, pose.Origin, pose.Rotation, pose.Velocity);
            MobBridgeVisual.BeginOwnerGain(pose.Id, pose.Actor, pose.VisualPosition,
                pose.VisualRotation, pose.DisplayedVelocity, pose.Velocity,
                pose.GainSeconds);
            if (ownerPoses.Count == 0)
            {
                MobBridgeEffects.AfterOwnerSync = null;
            }
        }

        /// <summary>
        /// Keys are collected first because a dictionary cannot change while it is enumerated. The
        /// visual gain for the id is cancelled even when no parked pose matched.
        /// </summary>
        private static void ForgetOwnerPose(ZDOID id)
        {
            if (ownerPoses == null || ownerPoses.Count == 0)
            {
                return;
            }
            ownerPoseKeys.Clear();
            foreach (var pair in ownerPoses)
            {
                if (pair.Value.Id == id)
                {
                    ownerPoseKeys.Add(pair.Key);
                }
            }
            for (int index = 0; index < ownerPoseKeys.Count; index++)
            {
                ownerPoses.Remove(ownerPoseKeys[index]);
            }
            ownerPoseKeys.Clear();
            MobBridgeVisual.CancelOwnerGain(id);
            if (ownerPoses.Count == 0)
            {
                MobBridgeEffects.AfterOwnerSync = null;
            }
        }

        private static void ClearOwnerPoses()
        {
            if (ownerPoses != null)
            {
                ownerPoses.Clear();
            }
            ownerPoseKeys.Clear();
            MobBridgeEffects.AfterOwnerSync = null;
            MobBridgeVisual.CancelOwnerGains();
        }

        /// <summary>
        /// Rejects quaternions with non-finite components or a squared length at or below 0.0001
        /// (length 0.01), which are too close to zero to serve as a rotation.
        /// </summary>
        private static bool Finite(Quaternion value)
        {
            float length = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return MobBridgeTimeline.Finite(length) && length > 0.0001f;
        }

        /// <summary>
        /// Prefix on MonsterAI.UpdateTarget. It acts only for a mob with a live target epoch owned
        /// by the expected destination at revision + 1. It writes the pinned target, clears the
        /// static target, steps the private timers by dt and computes hearing and sight, then
        /// returns false so Harmony skips the original method and these out values stand. Every
        /// other case returns true and runs the original.
        /// </summary>
        private static bool BeforeTarget(MonsterAI __instance, Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
        {
            // Out parameters must be assigned on every path, including the ones that hand control
            // back to the original method.
            canHearTarget = false;
            canSeeTarget = false;
            if (targets.Count == 0 || __instance == null)
            {
                return true;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO data = view && view.IsValid() ? view.GetZDO() : null;
            if (data == null)
            {
                return true;
            }
            TargetEpoch epoch;
            if (!targets.TryGetValue(data.m_uid, out epoch))
            {
                return true;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            if ((!Matching(data.m_uid) && (epoch.Until < now || epoch.Remaining <= 0f)) || epoch.Target == null
                || epoch.Target.IsDead() || data.GetOwner() != epoch.Destination
                || data.OwnerRevision != epoch.Revision + 1)
            {
                targets.Remove(data.m_uid);
                return true;
            }
            targetWrite(__instance, epoch.Target);
            staticTargetWrite(__instance, null);
            // The update-target timer is floored at zero; the unable-to-attack timer is not.
            updateTargetWrite(__instance, Math.Max(0.0f, updateTargetRead(__instance) - dt));
            unableTargetWrite(__instance, unableTargetRead(__instance) - dt);
            canHearTarget = __instance.CanHearTarget(epoch.Target);
            canSeeTarget = __instance.CanSeeTarget(epoch.Target);
            // Time since sensed resets to dt when the target is heard or seen, and otherwise grows
            // by dt.
            sensedWrite(__instance, canHearTarget || canSeeTarget ? dt : sensedRead(__instance) + dt);
            attackingWrite(__instance, attackingRead(__instance) + dt);
            // The horizon is spent per UpdateTarget call, separately from the random epoch's
            // countdown.
            epoch.Remaining = Math.Max(0.0f, epoch.Remaining - dt);
            return false;
        }

        /// <summary>
        /// Prefix on MonsterAI.UpdateAI(float). For a mob with a valid clock, it records the call's
        /// delta and wall time for AfterRandom; an invalid or mismatched clock is removed instead.
        /// When a live random epoch exists, the global UnityEngine.Random state is saved and
        /// replaced by the epoch's, so random draws during this AI update come from the stream
        /// seeded by the checkpoint.
        /// </summary>
        private static void BeforeRandom(MonsterAI __instance, float __0, out RandomScope __state)
        {
            __state = new RandomScope();
            if (clocks.Count == 0 || __instance == null)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO data = view && view.IsValid() ? view.GetZDO() : null;
            if (data == null)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            ClockEpoch clock;
            if (!clocks.TryGetValue(data.m_uid, out clock) || !ClockValid(clock, now)
                || data.GetOwner() != clock.Destination || data.OwnerRevision != clock.Revision + 1)
            {
                if (clocks.ContainsKey(data.m_uid)) { clocks.Remove(data.m_uid); }
                return;
            }
            // Negative deltas count as zero for both the decision delta and the clock.
            clock.DecisionDelta = Math.Max(0.0f, __0);
            __state.Clock = clock;
            __state.Delta = Math.Max(0.0f, __0);
            __state.Wall = now;
            RandomEpoch epoch;
            if (random.TryGetValue(data.m_uid, out epoch))
            {
                if ((!Matching(data.m_uid) && (epoch.Until < now || epoch.Remaining <= 0f))
                    || data.GetOwner() != epoch.Destination || data.OwnerRevision != epoch.Revision + 1)
                {
                    random.Remove(data.m_uid);
                    return;
                }
                __state.Original = UnityEngine.Random.state;
                __state.Active = true;
                __state.Random = epoch;
                UnityEngine.Random.state = epoch.State;
            }
        }

        /// <summary>
        /// Finalizer for UpdateAI, so it runs even when the update threw. It stores the advanced
        /// random state back into the epoch, always restores the global state, and then spends the
        /// delta from the epoch's horizon. The clock tick and AI time advance only for updates that
        /// finished without an exception. Returning the exception lets Harmony rethrow it.
        /// </summary>
        private static Exception AfterRandom(MonsterAI __instance, RandomScope __state, Exception __exception)
        {
            if (__state.Active)
            {
                try
                {
                    ZNetView view = __instance ? __instance.GetComponent<ZNetView>() : null;
                    ZDO data = view && view.IsValid() ? view.GetZDO() : null;
                    RandomEpoch epoch;
                    if (data != null && random.TryGetValue(data.m_uid, out epoch))
                    {
                        // The epoch is looked up again rather than taken from __state, so one
                        // removed during the update does not get the state written back.
                        epoch.State = UnityEngine.Random.state;
                    }
                }
                finally
                {
                    UnityEngine.Random.state = __state.Original;
                }
                if (__state.Random != null)
                {
                    __state.Random.Remaining = Math.Max(0.0f, __state.Random.Remaining - __state.Delta);
                    // An exhausted epoch is kept while its clock is still matching.
                    if (__state.Random.Remaining <= 0.0f && !Matching(__state.Random.Id))
                    {
                        random.Remove(__state.Random.Id);
                    }
                }
            }
            if (__state.Clock != null && __exception == null)
            {
                ClockEpoch clock = __state.Clock;
                if (double.IsNaN(clock.FirstWall))
                {
                    clock.FirstWall = __state.Wall;
                }
                clock.Tick++;
                clock.AiSimulation += __state.Delta;
            }
            return __exception;
        }

        /// <summary>
        /// Progress is the larger of the last published value and fixed time since apply, so it
        /// never goes backwards. A sample is sent when the cadence says it is due or when the
        /// attack state changed since the last send, so an attack starting or ending is reported
        /// without waiting for the cadence.
        /// </summary>
        private static void PublishPhysicsClock(ClockEpoch clock, double now)
        {
            float progress = Math.Max(clock.Simulation, Time.fixedTime - clock.GameStarted);
            bool attacking = clock.Actor != null && clock.Actor.InAttack();
            if (!clock.Cadence.Due(now, clock.AttackTime, progress, clock.Horizon, clock.Tick)
                && attacking == clock.AttackActive)
            {
                return;
            }
            if (!ClockValid(clock, now))
            {
                return;
            }
            clock.Simulation = progress;
            SendClock(clock, (float)Math.Max(0.0, now - clock.FirstWall), now);
        }

        /// <summary>
        /// Sends the mob's pose (rigidbody if present, else transform) with tick, progress, AI time
        /// and attack data toward the source. The server sends straight to the source peer and a
        /// client sends to the server, which relays the sample. On the server, the sample also goes
        /// to the observer. The first sample with positive progress and positive sample time
        /// becomes this peer's measured readiness for LocalTiming.
        /// </summary>
        private static void SendClock(ClockEpoch clock, float sampleTime, double sampledAt)
        {
            if (network == null || !clock.Actor)
            {
                return;
            }
            ZNetPeer peer = network.IsServer() ? network.GetPeer(clock.Source) : network.GetServerPeer();
            // A server with no ready source peer still builds the sample and hands it to the
            // observer.
            if (!network.IsServer() && (peer == null || !peer.IsReady() || peer.m_rpc == null))
            {
                return;
            }
            ZPackage packet = new ZPackage();
            Vector3 position = clock.Body ? clock.Body.position : clock.Actor.transform.position;
            Quaternion rotation = clock.Body ? clock.Body.rotation : clock.Actor.transform.rotation;
            Vector3 velocity = clock.Body ? clock.Body.linearVelocity : clock.Actor.GetVelocity();
            clock.AttackActive = clock.Actor.InAttack();
            packet.Write(clock.Source);
            packet.Write(clock.Destination);
            // Revision and token go out as uint here, unlike the long revision of the state
            // packet; ReceiveClock reads them with ReadUInt.
            packet.Write(clock.Revision);
            packet.Write(clock.Token);
            packet.Write(clock.Tick);
            packet.Write(clock.Simulation);
            packet.Write(sampleTime);
            packet.Write(clock.AiSimulation);
            packet.Write(position);
            packet.Write(rotation);
            packet.Write(velocity);
            packet.Write(clock.AttackTime);
            packet.Write(clock.Attack);
            packet.Write(clock.AttackActive);
            if (network.IsServer())
            {
                MobBridgeObserver.ObserveClock(clock.Id, clock.Source, clock.Destination,
                    clock.Revision, clock.Token, clock.Tick, clock.Simulation, sampleTime,
                    position, rotation, velocity, clock.AttackTime, clock.Attack,
                    clock.AiSimulation, packet, clock.AttackActive);
            }
            try
            {
                if (peer != null && peer.IsReady() && peer.m_rpc != null)
                {
                    peer.m_rpc.Invoke(ClockRpc, clock.Id, packet);
                }
                MobBridgeObserver.ClockSent(clock.Id, clock.Source, clock.Destination, clock.Revision, clock.Token, clock.Simulation);
                clock.Cadence.Sent(sampledAt, clock.AttackTime, clock.Simulation, clock.Horizon, clock.Tick);
                if (!clock.ReadyMeasured && clock.Simulation > 0.0f && sampleTime > 0.0f)
                {
                    clock.ReadyMeasured = true;
                    localReady = sampleTime;
                    localFirstProgress = clock.Simulation;
                    localStartup = clock.Startup;
                    localReadyAt = sampledAt;
                    localReadyRate = localRate;
                    localReadyStep = Time.fixedDeltaTime;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Packets over 512 bytes or with invalid fields are dropped. On the server, only the
        /// destination, the new owner, may send a clock; the server observes it and relays it to
        /// the source. On a client, a clock for another source goes to the observer, while one for
        /// this peer's own handed-off mob drives the local visual continuation.
        /// </summary>
        private static void ReceiveClock(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet)
        {
            if (!Trusted(peer, rpc) || id.IsNone() || packet == null || packet.Size() > 512)
            {
                return;
            }
            long source = packet.ReadLong();
            long destination = packet.ReadLong();
            uint revision = packet.ReadUInt();
            uint token = packet.ReadUInt();
            long tick = packet.ReadLong();
            float simulation = packet.ReadSingle();
            float sampledAt = packet.ReadSingle();
            float aiSimulation = packet.ReadSingle();
            Vector3 position = packet.ReadVector3();
            Quaternion rotation = packet.ReadQuaternion();
            Vector3 velocity = packet.ReadVector3();
            float attackTime = packet.ReadSingle();
            string attack = packet.ReadString();
            bool attacking = packet.ReadBool();
            if (source == 0 || destination == 0 || token == 0 || tick < 0 || !MobBridgeTimeline.Finite(simulation) || !MobBridgeTimeline.Finite(sampledAt) || simulation < 0f || sampledAt < 0f || aiSimulation < 0f || !MobBridgeFrame.Valid(simulation, sampledAt, position, rotation, velocity, attackTime, attack, aiSimulation))
            {
                return;
            }
            if (network.IsServer())
            {
                if (peer.m_uid != destination)
                {
                    return;
                }
                MobBridgeObserver.ObserveClock(id, source, destination, revision, token, tick, simulation, sampledAt, position, rotation, velocity, attackTime, attack, aiSimulation, packet, attacking);
                ZNetPeer target = network.GetPeer(source);
                if (target != null && target.IsReady())
                {
                    target.m_rpc.Invoke(ClockRpc, id, packet);
                }
                return;
            }
            if (source != ZDOMan.GetSessionID())
            {
                MobBridgeObserver.ObserveClock(id, source, destination, revision, token, tick, simulation, sampledAt, position, rotation, velocity, attackTime, attack, aiSimulation, packet, attacking);
                return;
            }
            MobBridgeVisual.ObserveClock(id, revision, token, tick, simulation, sampledAt, position, rotation, velocity, attackTime, attack, aiSimulation, Time.realtimeSinceStartupAsDouble, attacking);
        }

        /// <summary>
        /// True when the source is a client: on the server, any source other than itself; on a
        /// client, any source other than the server peer. Transferred starts a visual continuation
        /// only on clients, so only such a source has one for the new owner to match.
        /// </summary>
        private static bool SourceHasPresentation(long source)
        {
            ZNetPeer server = network.IsServer() ? null : network.GetServerPeer();
            return network.IsServer() ? source != ZDOMan.GetSessionID() : server != null && source != server.m_uid;
        }

        /// <summary>
        /// True while the mob's clock exists and still matches the source's presentation; this
        /// keeps random and target epochs alive past their limits.
        /// </summary>
        private static bool Matching(ZDOID id)
        {
            ClockEpoch clock;
            return clocks.TryGetValue(id, out clock) && clock.MatchActive;
        }

        /// <summary>
        /// The order of checks matters. The ZDO must still show the destination at revision + 1 and
        /// a living actor. A non-matching clock then survives while the observer keeps it, or else
        /// until Until. A clock whose source does not present lives until Until. For a presenting
        /// source, the clock stays valid while that peer is ready. Once the source is gone, the
        /// clock survives only as an observed, non-matching clock, with its random and target
        /// epochs dropped.
        /// </summary>
        private static bool ClockValid(ClockEpoch clock, double now)
        {
            ZDO data = world == null ? null : world.GetZDO(clock.Id);
            if (data == null || !data.IsValid() || data.GetOwner() != clock.Destination
                || data.OwnerRevision != clock.Revision + 1 || !clock.Actor || clock.Actor.IsDead())
            {
                return false;
            }
            if (!clock.MatchActive && MobBridgeObserver.KeepClock(clock.Id, clock.Source, clock.Destination, clock.Revision, clock.Token, clock.Simulation))
            {
                return true;
            }
            if (!clock.MatchActive && clock.Until < now)
            {
                return false;
            }
            if (!clock.PresentedSource)
            {
                return clock.Until >= now;
            }
            ZNetPeer peer = network.IsServer() ? network.GetPeer(clock.Source) : network.GetServerPeer();
            if (peer != null && peer.IsReady())
            {
                return true;
            }
            if (!MobBridgeObserver.KeepClock(clock.Id, clock.Source, clock.Destination,
                clock.Revision, clock.Token, clock.Simulation))
            {
                return false;
            }
            clock.MatchActive = false;
            random.Remove(clock.Id);
            targets.Remove(clock.Id);
            return true;
        }

        /// <summary>
        /// Postfix on MonsterAI.DoAttack. On a successful attack, it stamps the progress time and
        /// the weapon's attack animation name, or an empty string when there is none, for the next
        /// clock sample.
        /// </summary>
        private static void AfterAttack(MonsterAI __instance, bool __result)
        {
            if (clocks.Count == 0 || !__result || __instance == null)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO data = view && view.IsValid() ? view.GetZDO() : null;
            ClockEpoch clock;
            if (data == null || !clocks.TryGetValue(data.m_uid, out clock) || !ClockValid(clock, Time.realtimeSinceStartupAsDouble))
            {
                return;
            }
            clock.AttackTime = Math.Max(clock.Simulation, Time.fixedTime - clock.GameStarted);
            ItemDrop.ItemData weapon = clock.Actor.GetCurrentWeapon();
            clock.Attack = weapon == null || weapon.m_shared.m_attack == null ? "" : weapon.m_shared.m_attack.m_attackAnimation;
        }

        /// <summary>
        /// Queues a finish notice for id and tries to send it at once. A second notice for the same
        /// revision and token only upgrades it to final; one with a new revision or token replaces
        /// the old notice. At Limit entries a flush is tried first, and if that frees nothing the
        /// notice is dropped.
        /// </summary>
        internal static void Finish(ZDOID id, long destination, uint revision, uint token, bool final)
        {
            if (network == null)
            {
                return;
            }
            FinishNotice notice;
            if (finishes.TryGetValue(id, out notice) && notice.Revision == revision && notice.Token == token)
            {
                notice.Final |= final;
            }
            else
            {
                if (finishes.Count >= Limit) { FlushFinishes(); }
                if (finishes.Count >= Limit) { return; }
                finishes[id] = new FinishNotice { Destination = destination, Revision = revision, Token = token, Final = final };
            }
            FlushFinishes();
        }

        /// <summary>
        /// Sends each queued notice to the destination peer from the server, or to the server from
        /// a client, and removes only the notices that were sent. Notices whose peer is not ready,
        /// or whose send threw, stay for the next Maintain. Each packet is 25 bytes: two longs, two
        /// uints and the reason byte.
        /// </summary>
        private static void FlushFinishes()
        {
            if (network == null || finishes.Count == 0)
            {
                return;
            }
            List<ZDOID> sent = new List<ZDOID>();
            foreach (var pair in finishes)
            {
                FinishNotice notice = pair.Value;
                ZNetPeer peer = network.IsServer() ? network.GetPeer(notice.Destination) : network.GetServerPeer();
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }
                ZPackage packet = new ZPackage();
                packet.Write(ZDOMan.GetSessionID());
                packet.Write(notice.Destination);
                packet.Write(notice.Revision);
                packet.Write(notice.Token);
                packet.Write(notice.Final ? (byte)2 : (byte)1);
                try
                {
                    peer.m_rpc.Invoke(FinishRpc, pair.Key, packet);
                    sent.Add(pair.Key);
                }
                catch (Exception) { }
            }
            foreach (ZDOID id in sent) { finishes.Remove(id); }
        }

        /// <summary>
        /// Accepts only reason 1 or 2 with a nonzero token. The server takes a notice only from its
        /// claimed source and relays it to the destination unless that is the server itself. At the
        /// destination, the clock for the same source, destination, revision and token stops
        /// matching. Reason 2 removes that clock unless the observer still keeps it; reason 1
        /// extends it by Lifetime. A pending entry for the same handoff records the reason, so it
        /// is applied without presentation.
        /// </summary>
        private static void ReceiveFinish(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage packet)
        {
            if (!Trusted(peer, rpc) || packet == null || packet.Size() > 32 || id.IsNone())
            {
                return;
            }
            long source = packet.ReadLong();
            long destination = packet.ReadLong();
            uint revision = packet.ReadUInt();
            uint token = packet.ReadUInt();
            byte reason = packet.ReadByte();
            if (reason < 1 || reason > 2 || token == 0)
            {
                return;
            }
            if (network.IsServer())
            {
                if (source != peer.m_uid)
                {
                    return;
                }
                if (destination != ZDOMan.GetSessionID())
                {
                    ZNetPeer target = network.GetPeer(destination);
                    if (target != null && target.IsReady())
                    {
                        target.m_rpc.Invoke(FinishRpc, id, packet);
                    }
                    return;
                }
            }
            else if (destination != ZDOMan.GetSessionID())
            {
                return;
            }
            MobBridgeEffects.Finished(id, revision, token, reason);
            ClockEpoch clock;
            if (clocks.TryGetValue(id, out clock) && clock.Source == source && clock.Destination == destination
                && clock.Revision == revision && clock.Token == token)
            {
                clock.MatchActive = false;
                bool observed = MobBridgeObserver.KeepClock(id, source, destination,
                    revision, token, clock.Simulation);
                if (!observed)
                {
                    random.Remove(id);
                    targets.Remove(id);
                }
                if (reason == 2 && !observed)
                {
                    clocks.Remove(id);
                }
                else if (reason == 1)
                {
                    clock.Until = Math.Max(clock.Until, Time.realtimeSinceStartupAsDouble + Lifetime);
                }
            }
            Pending entry;
            if (pending.TryGetValue(id, out entry) && entry.Source == source && entry.Destination == destination
                && entry.Revision == revision && entry.State.Seed == token)
            {
                entry.ReleaseStage = Math.Max(entry.ReleaseStage, reason);
            }
        }

        /// <summary>
        /// Drops parked owner poses older than Lifetime and pending checkpoints past Until. A
        /// pending entry whose ZDO already shows the destination at revision + 1 is kept past
        /// Until, because it can now be applied.
        /// </summary>
        private static void Prune()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (ownerPoses != null && ownerPoses.Count != 0)
            {
                ownerPoseKeys.Clear();
                foreach (KeyValuePair<ZSyncTransform, OwnerPose> pair in ownerPoses)
                {
                    if (pair.Value.Until < now)
                    {
                        ownerPoseKeys.Add(pair.Key);
                    }
                }
                for (int index = 0; index < ownerPoseKeys.Count; index++)
                {
                    ownerPoses.Remove(ownerPoseKeys[index]);
                }
                ownerPoseKeys.Clear();
                if (ownerPoses.Count == 0)
                {
                    MobBridgeEffects.AfterOwnerSync = null;
                }
            }
            if (pending.Count == 0) { return; }
            ids.Clear();
            foreach (KeyValuePair<ZDOID, Pending> pair in pending)
            {
                ZDO data = world == null ? null : world.GetZDO(pair.Key);
                bool advanced = data != null && data.IsValid() && data.GetOwner() == pair.Value.Destination && data.OwnerRevision == pair.Value.Revision + 1;
                if (pair.Value.Until < now && !advanced) { ids.Add(pair.Key); }
            }
            foreach (ZDOID id in ids) { pending.Remove(id); }
        }

        internal const double ClockInterval = 0.05;
        private const string CapabilityRpc = "TooManyLags_MobBridgeCapability";
        private const string StateRpc = "TooManyLags_MobBridgeState";
        private const string ClockRpc = "TooManyLags_MobBridgeClock";
        private const string FinishRpc = "TooManyLags_MobBridgeFinish";
        private const string RateRpc = "TooManyLags_MobBridgeRate";
        private const string DiagnosticRpc = "TooManyLags_MobBridgeDiagnostic";
        /// <summary>
        /// Sent positive to open the handshake and negative to answer it; both ends must use the
        /// same value.
        /// </summary>
        private const int Protocol = 7;
        /// <summary>
        /// Cap on pending checkpoints and on queued finish notices.
        /// </summary>
        private const int Limit = 256;
        /// <summary>
        /// Largest state packet that is sent or accepted, 16384 bytes.
        /// </summary>
        private const int MaxBytes = 16 * 1024;
        /// <summary>
        /// Seconds of wall time that outgoing records, pending checkpoints, parked poses and epochs
        /// last without matching or progress.
        /// </summary>
        private const double Lifetime = 5.0;
        /// <summary>
        /// Per-mob tables are keyed by the mob's ZDOID and emptied on Stop, on Shutdown and on a
        /// session change.
        /// </summary>
        private static readonly Dictionary<ZDOID, FinishNotice> finishes = new Dictionary<ZDOID, FinishNotice>();
        private static readonly Dictionary<ZDOID, Pending> pending = new Dictionary<ZDOID, Pending>();
        private static readonly List<ZSyncTransform> ownerPoseKeys = new List<ZSyncTransform>(16);
        private static Dictionary<ZSyncTransform, OwnerPose> ownerPoses;
        private static readonly Dictionary<ZDOID, Outgoing> outgoing = new Dictionary<ZDOID, Outgoing>();
        private static readonly Dictionary<ZDOID, RandomEpoch> random = new Dictionary<ZDOID, RandomEpoch>();
        private static readonly Dictionary<ZDOID, TargetEpoch> targets = new Dictionary<ZDOID, TargetEpoch>();
        private static readonly Dictionary<ZDOID, ClockEpoch> clocks = new Dictionary<ZDOID, ClockEpoch>();
        /// <summary>
        /// Reused by Maintain so that publishing clocks never enumerates the clocks dictionary
        /// itself.
        /// </summary>
        private static readonly List<ClockEpoch> clockSnapshot = new List<ClockEpoch>();
        private static readonly Dictionary<long, PeerRate> rates = new Dictionary<long, PeerRate>();
        private static readonly PeerRate localTimingCache = new PeerRate();
        /// <summary>
        /// Reusable scratch lists for keys that are removed after an enumeration ends.
        /// </summary>
        private static readonly List<ZDOID> ids = new List<ZDOID>();
        private static readonly List<long> rateIds = new List<long>();
        /// <summary>
        /// Weak keys let a closed ZRpc's capability entry be collected along with it.
        /// </summary>
        private static ConditionalWeakTable<ZRpc, Capability> capabilities = new ConditionalWeakTable<ZRpc, Capability>();
        private static Harmony hooks;
        private static Harmony receiveHooks;
        private static Harmony aiHooks;
        private static NativeMobPreviewAudit.NativeSteeringPlan plan;
        private static ZDOMan world;
        private static ZNet network;
        private static bool tried;
        /// <summary>
        /// Wall time and game time of the previous rate sample; a lastRateWall of 0 means no sample
        /// has been taken yet.
        /// </summary>
        private static double lastRateWall;
        private static double nextRateAt;
        private static float lastRateSimulation;
        private static float localRate = 1.0f;
        private static float localAiRate = 1.0f;
        /// <summary>
        /// Readiness measured from the first qualifying clock sample; LocalTiming uses it for two
        /// seconds and only at the same fixed step.
        /// </summary>
        private static float localReady;
        private static float localFirstProgress;
        private static float localReadyRate;
        private static float localReadyStep;
        private static float localStartup;
        private static double localReadyAt;
        /// <summary>
        /// Delegates for private MonsterAI fields, which BeforeTarget uses to pin and advance the
        /// target state.
        /// </summary>
        private static readonly Func<MonsterAI, Character> targetRead = NativeMobPreviewAudit.FieldAccess.Reader<MonsterAI, Character>(AccessTools.Field(typeof(MonsterAI), "m_targetCreature"));
        private static readonly Action<MonsterAI, Character> targetWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, Character>(AccessTools.Field(typeof(MonsterAI), "m_targetCreature"));
        private static readonly Action<MonsterAI, StaticTarget> staticTargetWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, StaticTarget>(AccessTools.Field(typeof(MonsterAI), "m_targetStatic"));
        private static readonly Func<MonsterAI, float> updateTargetRead = NativeMobPreviewAudit.FieldAccess.Reader<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer"));
        private static readonly Action<MonsterAI, float> updateTargetWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer"));
        private static readonly Func<MonsterAI, float> unableTargetRead = NativeMobPreviewAudit.FieldAccess.Reader<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer"));
        private static readonly Action<MonsterAI, float> unableTargetWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer"));
        private static readonly Func<MonsterAI, float> sensedRead = NativeMobPreviewAudit.FieldAccess.Reader<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature"));
        private static readonly Action<MonsterAI, float> sensedWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature"));
        private static readonly Func<MonsterAI, float> attackingRead = NativeMobPreviewAudit.FieldAccess.Reader<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking"));
        private static readonly Action<MonsterAI, float> attackingWrite = NativeMobPreviewAudit.FieldAccess.Writer<MonsterAI, float>(AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking"));
    }
}
