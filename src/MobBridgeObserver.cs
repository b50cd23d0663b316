/*
 * Relays recorded mob motion across an ownership handoff so that third-party clients can replay
 * it. The handing-off client, the source, describes the handoff and streams sample batches to the
 * server. The server forwards each packet to capable peers whose active area holds the object. It
 * also asks the new owner, the destination, to keep sending clock updates until the recording end.
 * Each observer buffers the samples and starts playback once the object's owner is the
 * destination. All state is static, shared by these three roles, and keyed by object id. Every
 * packet for an id must match the descriptor's source, destination, revision and token. Each
 * packet's sequence must be exactly one past the last accepted one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TooManyLags;

internal static class MobBridgeObserver
{
    /// <summary>
    /// Per-connection handshake state. Registered keeps the handlers from being bound twice on one
    /// ZRpc. Ready marks a peer that sent an accepted capability value. On a client, Clients holds
    /// the count of capable peers that the server last announced.
    /// </summary>
    private sealed class Capability
    {
        internal bool Ready;
        internal bool Registered;
        internal int Clients;
    }

    /// <summary>
    /// One tracked recording per object. The source uses Sequence, Batches, NextSend and Until. The
    /// server uses Recipients, Received, End, NextCheck and the clock relay fields. An observer
    /// buffers Samples until playback starts, then records Started, Matched and LastClock.
    /// </summary>
    private sealed class Entry
    {
        internal MobBridgeObserverPacket Descriptor;
        internal uint Sequence;
        internal int Batches;
        internal int Received;
        internal bool Closed;
        internal bool Started;
        internal bool Matched;
        internal double Until;
        internal double NextSend;
        internal double NextCheck;
        internal float End;
        internal Clock LastClock;
        internal ZPackage ClockPacket;
        internal bool ClockRetry;
        internal readonly List<MobBridgeObserverPacket.Sample> Samples = new();
        internal readonly HashSet<long> Recipients = new();
    }

    /// <summary>
    /// Newest clock update an observer accepted. It is kept so that it can be applied when playback
    /// starts later.
    /// </summary>
    private sealed class Clock
    {
        internal long Tick;
        internal float Simulation;
        internal float Sample;
        internal float Ai;
        internal float AttackTime;
        internal bool AttackActive;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal Quaternion Rotation;
        internal string Attack;
        internal double Received;
    }

    /// <summary>
    /// Clock duty held by the destination: keep sending clock updates until Sent reaches End. Sent
    /// starts at -1, so nothing counts as sent yet.
    /// </summary>
    private sealed class Demand
    { internal MobBridgeObserverPacket Epoch; internal float End; internal double Until; internal float Sent = -1f; }

    private const string CapabilityRpc = "TooManyLags_RecordedObserverCapability";
    private const string StreamRpc = "TooManyLags_RecordedObserver";
    private const string ClockRpc = "TooManyLags_MobBridgeClock";
    private const int Protocol = 4;
    /// <summary>
    /// Keyed weakly by connection, so the entry for a closed ZRpc can be collected without explicit
    /// removal.
    /// </summary>
    private static ConditionalWeakTable<ZRpc, Capability> capabilities = new();
    private const int Limit = 256;
    private const int MaxSamples = 4096;
    private static ZDOMan world;
    private static ZNet network;
    private static bool started;
    private static readonly Dictionary<ZDOID, Entry> entries = new();
    private static readonly Dictionary<ZDOID, Demand> demands = new();
    private static readonly List<ZDOID> expired = new();

    /// <summary>
    /// True while any recording or clock demand exists. Tick does nothing when this is false.
    /// </summary>
    internal static bool Active => entries.Count != 0 || demands.Count != 0;

    internal static void Start()
    {
        Stop();
        started = true;
        Context();
        // Reports whether a tracked handoff for this object has completed: the object is at the
        // next revision and owned by the destination.
        MobObserverHandoff.RecordedActive = data => data != null && entries.TryGetValue(data.m_uid, out var entry) && data.OwnerRevision == entry.Descriptor.Revision + 1U && data.GetOwner() == entry.Descriptor.Destination;
    }

    internal static void Stop()
    {
        started = false;
        entries.Clear();
        demands.Clear();
        expired.Clear();
        world = null;
        network = null;
        // A fresh table resets Registered, so later Connect calls bind the handlers again.
        capabilities = new();
        MobObserverHandoff.RecordedActive = null;
    }

    private static void Context()
    {
        ZDOMan currentWorld = ZDOMan.instance;
        ZNet currentNetwork = ZNet.instance;
        // Keeps state while the same world and network objects are live. A new session clears
        // every recording and demand, but capabilities stay.
        if (ReferenceEquals(world, currentWorld) && ReferenceEquals(network, currentNetwork)) return;
        entries.Clear();
        demands.Clear();
        world = currentWorld;
        network = currentNetwork;
    }

    /// <summary>
    /// Capable means the peer is ready and its connection has sent an accepted capability value.
    /// </summary>
    private static bool Capable(ZNetPeer peer) => peer != null && peer.IsReady() && peer.m_rpc != null && capabilities.TryGetValue(peer.m_rpc, out var capability) && capability.Ready;

    /// <summary>
    /// On the server, the peer must be the one registered under its own uid. On a client, it must
    /// be the server peer. In both cases the RPC must arrive on that peer's own connection.
    /// </summary>
    private static bool Trusted(ZNetPeer peer, ZRpc rpc)
        => started && network && peer != null && peer.IsReady() && ReferenceEquals(peer.m_rpc, rpc) &&
           (network.IsServer() ? ReferenceEquals(network.GetPeer(peer.m_uid), peer) : peer.m_server && ReferenceEquals(network.GetServerPeer(), peer));

    /// <summary>
    /// Binds both stream handlers once per connection, then offers the protocol number if the
    /// handshake is not done yet.
    /// </summary>
    internal static void Connect(ZNetPeer peer)
    {
        if (!started || peer == null || peer.m_rpc == null) return;
        Context();
        var capability = capabilities.GetOrCreateValue(peer.m_rpc);
        if (!capability.Registered)
        {
            capability.Registered = true;
            peer.m_rpc.Register<int>(CapabilityRpc, (rpc, value) =>
            {
                Context();
                // Accepts only the protocol number or a count from -Limit to -1. For example, 4
                // and -3 pass, while 0, 5 and -300 are dropped.
                if (!Trusted(peer, rpc) || (value != Protocol && value is > -1 or < -Limit)) return;
                var state = capabilities.GetOrCreateValue(rpc);
                state.Ready = true;
                // Each newly ready peer makes the server re-announce the capable-peer count to
                // everyone.
                if (network.IsServer()) AnnounceInterest();
                else
                {
                    // A negative value is the server's count of capable peers, used later by
                    // Begin.
                    if (value < 0) state.Clients = -value;
                    // When the server offers the protocol, the client answers with its negative.
                    // That value is in the accepted range, so the server also marks this
                    // connection ready.
                    if (value == Protocol) rpc.Invoke(CapabilityRpc, -Protocol);
                }
            });
            peer.m_rpc.Register<ZDOID, ZPackage>(StreamRpc, (rpc, id, packet) =>
            {
                try { Receive(peer, rpc, id, packet); }
                catch (Exception error) { Plugin.Warn("Observer recording packet ignored: " + error.GetBaseException().Message); }
            });
        }
        if (!capability.Ready && peer.IsReady()) peer.m_rpc.Invoke(CapabilityRpc, Protocol);
    }

    /// <summary>
    /// Sends every capable peer the negated count of capable peers, never less than 1. With three
    /// ready peers, each one receives -3.
    /// </summary>
    private static void AnnounceInterest()
    {
        int count = 0;
        foreach (var peer in network.GetPeers()) if (Capable(peer)) count++;
        int value = Math.Max(1, count);
        foreach (var peer in network.GetPeers()) if (Capable(peer)) peer.m_rpc.Invoke(CapabilityRpc, -value);
    }

    /// <summary>
    /// The object must still be owned by the source at the handoff revision, or by the destination
    /// at the next revision. Any other owner or revision makes packets and entries stale.
    /// </summary>
    private static bool Epoch(ZDO data, MobBridgeObserverPacket packet)
        => data != null && data.IsValid() &&
           ((data.OwnerRevision == packet.Revision && data.GetOwner() == packet.Source) ||
            (data.OwnerRevision == packet.Revision + 1U && data.GetOwner() == packet.Destination));
    private static bool Matches(Entry entry, MobBridgeObserverPacket packet) => entry.Descriptor.Same(packet.Source, packet.Destination, packet.Revision, packet.Token);

    /// <summary>
    /// Keeps a recording for eight times its length, but never less than five seconds. For example,
    /// 0.4 s gives 5 s and 2 s gives 16 s.
    /// </summary>
    private static double Lifetime(MobBridgeObserverPacket packet)
        => Math.Max(5.0, packet.RecordingSeconds * 8.0);

    /// <summary>
    /// Copies the epoch identity into a new packet of the given kind. The sequence it carries is
    /// the last one used, so callers add one before sending.
    /// </summary>
    private static MobBridgeObserverPacket Header(Entry entry, byte kind)
    {
        var source = entry.Descriptor;
        return new()
        {
            Kind = kind,
            Source = source.Source,
            Destination = source.Destination,
            Revision = source.Revision,
            Token = source.Token,
            Sequence = entry.Sequence
        };
    }

    /// <summary>
    /// Called on the handing-off client. It sends the descriptor to the server and starts tracking
    /// the object. Any exception is logged and leaves nothing tracked.
    /// </summary>
    internal static void Begin(ZDO data, long destination, uint revision, uint token,
        float window, float rate, float aiRate, Vector3 origin, Quaternion rotation,
        MobBridgeAnimation animation, ZDOID[] effects, float recordingWindow = 0f,
        float firstArrival = 0f, float physicsStep = 0f, float expectedMatch = 0f,
        float startup = 0f, int physicsLayer = -1)
    {
        try
        {
            if (!started || !ZNet.instance || ZNet.instance.IsServer()) return;
            Context();
            var server = network.GetServerPeer();
            // The announced count includes the source and the destination. So with a client
            // destination, a count of 2 leaves no observer and the handoff is skipped. When the
            // server itself is the destination, a count of 2 is enough.
            if (!Capable(server) || !capabilities.TryGetValue(server.m_rpc, out var capability) ||
                capability.Clients <= (destination == server.m_uid ? 1 : 2) ||
                entries.Count >= Limit || animation.BoneCount > MobBridgeObserverPacket.MaxBones) return;
            // Captures the model root at time 0, so observers can seed their first sample before
            // any batch arrives.
            animation.History.SampleRoot(0f, out Vector3 modelPosition, out Quaternion modelRotation);
            var packet = new MobBridgeObserverPacket
            {
                Kind = MobBridgeObserverPacket.Descriptor,
                Source = ZDOMan.GetSessionID(),
                Destination = destination,
                Revision = revision,
                Token = token,
                Prefab = data.GetPrefab(),
                Window = window,
                Rate = rate,
                AiRate = aiRate,
                RecordingWindow = recordingWindow,
                FirstArrival = firstArrival,
                PhysicsStep = physicsStep,
                ExpectedMatch = expectedMatch,
                Startup = startup,
                PhysicsLayer = physicsLayer,
                Origin = origin,
                Rotation = rotation,
                ModelPosition = modelPosition,
                ModelRotation = modelRotation,
                Bones = animation.BoneCount,
                Paths = animation.RigPaths(),
                Effects = effects ?? new ZDOID[0]
            };
            // Stored only after the send succeeds. If Encode or Invoke throws, nothing is tracked.
            var entry = new Entry { Descriptor = packet, Until = Time.realtimeSinceStartupAsDouble + Lifetime(packet) };
            server.m_rpc.Invoke(StreamRpc, data.m_uid, packet.Encode());
            entries[data.m_uid] = entry;
        }
        catch (Exception error)
        {
            Plugin.Warn("Observer descriptor retained local playback: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// True only on the source client, for an open recording of this exact epoch.
    /// </summary>
    internal static bool Publishing(ZDOID id, uint revision, uint token)
        => started && entries.TryGetValue(id, out var entry) && !entry.Closed && entry.Descriptor.Source == ZDOMan.GetSessionID() && entry.Descriptor.Revision == revision && entry.Descriptor.Token == token;

    /// <summary>
    /// Streams history samples from cursor onward in sequenced batches. The caller's cursor
    /// advances past each sample sent. When closed is true, it also sends the end marker and stops
    /// the stream.
    /// </summary>
    internal static void Publish(ZDO data, MobBridgeRecording recording,
        MobBridgeAnimation animation, ref int cursor, bool closed)
    {
        if (!entries.TryGetValue(data.m_uid, out var entry) || entry.Closed) return;
        double now = Time.realtimeSinceStartupAsDouble;
        // The first two batches go out right away. Later ones are spaced at least 50 ms apart,
        // except for the final call.
        if (!closed && entry.Batches >= 2 && now < entry.NextSend) return;
        var server = network.GetServerPeer();
        if (!Capable(server)) return;
        var batch = Header(entry, MobBridgeObserverPacket.SampleBatch);
        // Payload is an estimate: 40 bytes of header, plus 80 bytes per sample and 41 per extra
        // position.
        int payload = 32 + 8;
        int index = cursor;
        // While the recording is open, the newest history sample is held back, though at least two
        // are allowed. With 5 samples, indexes 0 to 3 are eligible. The final call sends them all.
        int count = closed ? animation.History.Count : Math.Max(2, animation.History.Count - 1);
        count = Math.Min(count, animation.History.Count);
        for (; index < count && animation.History.TimeAt(index) <= recording.End; index++)
        {
            var exported = animation.History.Export(index);
            recording.Sample(exported.Time, out exported.Position, out exported.Rotation);
            int bytes = 32 + 48 + (exported.Positions == null ? 0 : exported.Positions.Length * 41);
            // Starts a new batch before a sample would push the estimate past 60000 bytes or the
            // frame cap. A batch always carries at least one sample.
            if (batch.Samples.Count > 0 && (payload + bytes > 60000 || batch.Samples.Count == MobBridgeObserverPacket.MaxFrames))
            {
                SendBatch(server, data.m_uid, entry, batch);
                // Index is the sample not yet added, so the next call resumes with it.
                cursor = index;
                batch = Header(entry, MobBridgeObserverPacket.SampleBatch);
                payload = 32 + 8;
            }
            batch.Samples.Add(exported);
            payload += bytes;
        }
        if (batch.Samples.Count > 0)
        {
            SendBatch(server, data.m_uid, entry, batch);
            cursor = index;
        }
        entry.NextSend = now + 0.05;
        // The closing packet carries the recording end. The server and observers reject it unless
        // this End matches the time of the last sample they accepted.
        if (closed)
        {
            var end = Header(entry, MobBridgeObserverPacket.RecordingClosed);
            end.Sequence = entry.Sequence + 1U;
            end.End = recording.End;
            server.m_rpc.Invoke(StreamRpc, data.m_uid, end.Encode());
            entry.Sequence = end.Sequence;
            entry.Closed = true;
        }
    }

    /// <summary>
    /// Sequence is only committed after Invoke returns. A throwing send therefore leaves the
    /// numbering unchanged.
    /// </summary>
    private static void SendBatch(ZNetPeer server, ZDOID id, Entry entry, MobBridgeObserverPacket packet)
    {
        packet.Sequence = entry.Sequence + 1U;
        server.m_rpc.Invoke(StreamRpc, id, packet.Encode());
        entry.Sequence = packet.Sequence;
        entry.Batches++;
    }

    /// <summary>
    /// Common entry for stream packets on both roles. It drops packets from peers that are not
    /// trusted and ready, and packets whose epoch no longer fits the object.
    /// </summary>
    private static void Receive(ZNetPeer peer, ZRpc rpc, ZDOID id, ZPackage raw)
    {
        if (!started || id.IsNone()) return;
        Context();
        if (world == null || !Trusted(peer, rpc) || !Capable(peer)) return;
        // The server decodes with the relay variant, because it forwards the original raw package
        // unchanged.
        var packet = network.IsServer() ? MobBridgeObserverPacket.DecodeForRelay(raw) : MobBridgeObserverPacket.Decode(raw);
        ZDO data = world.GetZDO(id);
        if (!Epoch(data, packet)) return;
        if (network.IsServer()) ReceiveServer(peer, id, data, packet, raw);
        else ReceiveClient(id, data, packet);
    }

    /// <summary>
    /// Server side. It accepts the source's packets in order, forwards them to relevant observers
    /// and drives the destination's clock demand. It also drops observers that report a match.
    /// </summary>
    private static void ReceiveServer(ZNetPeer peer, ZDOID id, ZDO data, MobBridgeObserverPacket packet, ZPackage raw)
    {
        // An observer reports a match. Once the last recipient is gone, the destination stops
        // sending clocks and the source stops publishing.
        if (packet.Kind == MobBridgeObserverPacket.ClientMatched)
        {
            if (!entries.TryGetValue(id, out var owner) || !Matches(owner, packet) || !owner.Recipients.Remove(peer.m_uid)) return;
            if (owner.Recipients.Count == 0)
            {
                SendDemand(id, owner, 0f);
                StopSource(id, owner);
            }
            return;
        }
        // Any other packet must come from the source itself and be of kind RecordingClosed or
        // lower.
        if (peer.m_uid != packet.Source || packet.Kind > MobBridgeObserverPacket.RecordingClosed) return;
        if (packet.Kind == MobBridgeObserverPacket.Descriptor)
        {
            if (data.GetPrefab() != packet.Prefab) return;
            if (entries.TryGetValue(id, out var existing))
            {
                // A repeated descriptor replaces an entry only if it has a higher revision.
                if (existing.Descriptor.Revision >= packet.Revision) return;
            }
            else if (entries.Count >= Limit) return;

            var entry = new Entry { Descriptor = packet, Until = Time.realtimeSinceStartupAsDouble + Lifetime(packet) };
            foreach (var other in network.GetPeers())
                if (Relevant(other, data, packet)) entry.Recipients.Add(other.m_uid);
            // With no one to watch, the source is told at once to stop, and nothing is stored.
            if (entry.Recipients.Count == 0)
            {
                var nothing = Header(entry, MobBridgeObserverPacket.WatcherGone);
                peer.m_rpc.Invoke(StreamRpc, id, nothing.Encode());
                return;
            }
            entries[id] = entry;
            Relay(id, data, entry, raw);
            // The first demand covers the whole recording span, RecordingSeconds multiplied by
            // Rate.
            SendDemand(id, entry, packet.RecordingSeconds * packet.Rate);
            return;
        }
        // Packets must come in strict sequence. A single lost or reordered packet makes every
        // later one fail this check.
        if (!entries.TryGetValue(id, out var publication) || !Matches(publication, packet) ||
            publication.Closed || packet.Sequence != publication.Sequence + 1U) return;
        if (packet.Kind == MobBridgeObserverPacket.SampleBatch)
        {
            // Batches must keep time order and stay within the span and the total sample cap. The
            // upper bound allows a 1e-5 tolerance.
            if (publication.Received + packet.Samples.Count > MaxSamples || packet.Samples[0].Time < publication.End ||
                packet.Samples[packet.Samples.Count - 1].Time > publication.Descriptor.RecordingSeconds * publication.Descriptor.Rate + 0.00001f) return;
            publication.Received += packet.Samples.Count;
            publication.End = packet.Samples[packet.Samples.Count - 1].Time;
        }
        else
        {
            // The close is accepted only if its End equals the last accepted sample time, within
            // 1e-5. The demand is then trimmed to that end.
            if (Math.Abs(packet.End - publication.End) > 0.00001f) return;
            publication.Closed = true;
            SendDemand(id, publication, packet.End);
        }
        publication.Sequence = packet.Sequence;
        Relay(id, data, publication, raw);
    }

    /// <summary>
    /// A recipient is any capable peer other than the source or the destination whose reference
    /// position keeps the object in its active area.
    /// </summary>
    private static bool Relevant(ZNetPeer peer, ZDO data, MobBridgeObserverPacket descriptor)
        => peer != null && peer.m_uid != descriptor.Source && peer.m_uid != descriptor.Destination && Capable(peer) && ZNetScene.InActiveArea(data.GetPosition(), peer.GetRefPos());

    private static void StopSource(ZDOID id, Entry entry)
    {
        var source = network.GetPeer(entry.Descriptor.Source);
        if (Capable(source)) source.m_rpc.Invoke(StreamRpc, id, Header(entry, MobBridgeObserverPacket.WatcherGone).Encode());
    }

    /// <summary>
    /// Prunes recipients that no longer qualify, forwards the raw package to the rest, and ends the
    /// stream if none remain. Tick then removes the entry.
    /// </summary>
    private static void Relay(ZDOID id, ZDO data, Entry entry, ZPackage packet)
    {
        entry.Recipients.RemoveWhere(uid => !Relevant(network.GetPeer(uid), data, entry.Descriptor));
        foreach (long uid in entry.Recipients)
        {
            var other = network.GetPeer(uid);
            if (other != null && Relevant(other, data, entry.Descriptor))
                other.m_rpc.Invoke(StreamRpc, id, packet);
        }
        if (entry.Recipients.Count == 0)
        {
            SendDemand(id, entry, 0f);
            StopSource(id, entry);
        }
    }

    /// <summary>
    /// An end of 0 or less cancels the demand. When the server is itself the destination, the
    /// demand is applied locally instead of sent.
    /// </summary>
    private static void SendDemand(ZDOID id, Entry entry, float end)
    {
        var demand = Header(entry, MobBridgeObserverPacket.ControlDemand);
        demand.End = end;
        if (entry.Descriptor.Destination == ZDOMan.GetSessionID()) { DemandClock(id, demand); return; }
        var owner = network.GetPeer(entry.Descriptor.Destination);
        if (Capable(owner)) owner.m_rpc.Invoke(StreamRpc, id, demand.Encode());
    }

    /// <summary>
    /// Stores or updates the clock duty for an object. A new epoch gets 30 s, after which Tick
    /// drops it if the object is still not owned by the destination.
    /// </summary>
    private static void DemandClock(ZDOID id, MobBridgeObserverPacket request)
    {
        if (request.End <= 0f) { demands.Remove(id); return; }
        if (demands.TryGetValue(id, out var demand) && demand.Epoch.Same(request.Source, request.Destination, request.Revision, request.Token))
        {
            demand.End = request.End;
            return;
        }
        // New epochs are ignored beyond Limit demands, but existing epochs can still update their
        // End.
        if (demands.Count >= Limit) return;
        demands[id] = new Demand { Epoch = request, End = request.End, Until = Time.realtimeSinceStartupAsDouble + 30.0 };
    }

    /// <summary>
    /// Client side. It handles demands aimed at this client and stop notices for its own
    /// recordings. As an observer, it buffers or forwards the recorded stream.
    /// </summary>
    private static void ReceiveClient(ZDOID id, ZDO data, MobBridgeObserverPacket packet)
    {
        if (packet.Kind == MobBridgeObserverPacket.ControlDemand)
        {
            if (packet.Destination == ZDOMan.GetSessionID()) DemandClock(id, packet);
            return;
        }
        if (packet.Kind == MobBridgeObserverPacket.WatcherGone)
        {
            // WatcherGone ends the publication only when this client is that recording's source.
            if (entries.TryGetValue(id, out var stopped) && Matches(stopped, packet) && packet.Source == ZDOMan.GetSessionID()) entries.Remove(id);
            return;
        }
        // The source and destination never replay their own handoff.
        if (packet.Source == ZDOMan.GetSessionID() || packet.Destination == ZDOMan.GetSessionID()) return;
        if (packet.Kind == MobBridgeObserverPacket.Descriptor)
        {
            if (packet.Prefab != data.GetPrefab()) return;
            if (entries.TryGetValue(id, out var existing))
            {
                if (existing.Descriptor.Revision >= packet.Revision) return;
            }
            else if (entries.Count >= Limit) return;
            var entry = new Entry { Descriptor = packet, Until = Time.realtimeSinceStartupAsDouble + Lifetime(packet) };
            // Seeds the buffer with the handoff pose at time 0. A batch sample at time 0 later
            // replaces it, while any later sample is appended.
            entry.Samples.Add(new()
            {
                Time = 0f,
                Position = packet.Origin,
                Rotation = packet.Rotation,
                ModelPosition = packet.ModelPosition,
                ModelRotation = packet.ModelRotation
            });
            entries[id] = entry;
            // Recorded playback takes the place of the plain handoff visual for this object.
            MobHandoffVisual.Cancel(id);
            return;
        }
        // Once matched, an observer ignores the rest of the stream.
        if (!entries.TryGetValue(id, out var publication) || !Matches(publication, packet) ||
            publication.Closed || packet.Sequence != publication.Sequence + 1U || publication.Matched) return;
        if (packet.Kind == MobBridgeObserverPacket.SampleBatch)
        {
            if (publication.Received + packet.Samples.Count > MaxSamples || packet.Samples[0].Time < publication.End ||
                packet.Samples[packet.Samples.Count - 1].Time > publication.Descriptor.RecordingSeconds * publication.Descriptor.Rate + 0.00001f) return;
            publication.Received += packet.Samples.Count;
            // Before playback starts, samples are buffered and End tracks the newest one. After it
            // starts, End still advances but whole batches go straight to the visual.
            foreach (var sample in packet.Samples)
                if (!publication.Started && sample.Time == 0f && publication.End == 0f) publication.Samples[0] = sample;
                else if (sample.Time > publication.End) { if (!publication.Started) publication.Samples.Add(sample); publication.End = sample.Time; }
            if (publication.Started) MobBridgeVisual.AppendObserver(id, packet.Revision, packet.Token, packet.Samples, false);
        }
        else if (packet.Kind == MobBridgeObserverPacket.RecordingClosed)
        {
            if (Math.Abs(packet.End - publication.End) > 0.00001f) return;
            publication.Closed = true;
            // An empty final append tells running playback that no more samples will come.
            if (publication.Started) MobBridgeVisual.AppendObserver(id, packet.Revision, packet.Token, new MobBridgeObserverPacket.Sample[0], true);
        }
        publication.Sequence = packet.Sequence;
        TryStart(id, data, publication);
    }

    /// <summary>
    /// Starts observer playback once at least one real sample follows the seed, and only when the
    /// object is owned by the destination. Tick calls this again for entries that have not started.
    /// </summary>
    private static void TryStart(ZDOID id, ZDO data, Entry entry)
    {
        if (entry.Started || entry.Matched || entry.Samples.Count < 2 || data.GetOwner() != entry.Descriptor.Destination) return;
        entry.Started = MobBridgeVisual.StartObserver(data, entry.Descriptor, entry.Samples, entry.Closed);
        if (entry.Started)
        {
            // The buffered samples now belong to the visual, and later batches are appended
            // directly.
            entry.Samples.Clear();
            if (entry.LastClock != null) ApplyClock(id, entry);
        }
    }

    /// <summary>
    /// Clock updates sent by the destination. The server stores the raw package and relays it. An
    /// observer keeps only updates that advance and applies them during playback.
    /// </summary>
    internal static void ObserveClock(ZDOID id, long source, long destination, uint revision, uint token, long tick,
        float simulation, float sample, Vector3 position, Quaternion rotation, Vector3 velocity,
        float attackTime, string attack, float ai, ZPackage raw, bool attackActive = false)
    {
        if (!started || !entries.TryGetValue(id, out var entry) || !entry.Descriptor.Same(source, destination, revision, token)) return;
        ZDO data = world.GetZDO(id);
        if (!Epoch(data, entry.Descriptor)) return;
        if (network.IsServer())
        {
            entry.ClockPacket = raw;
            RelayClock(id, data, entry);
            return;
        }
        if (!entry.Matched && source != ZDOMan.GetSessionID() && destination != ZDOMan.GetSessionID())
        {
            // Drops updates with an older tick. Within the same tick and attack state, it drops
            // updates where simulation or sample does not increase, or where ai changed. It also
            // drops any update where simulation, sample or ai went backwards.
            if (entry.LastClock != null &&
                (tick < entry.LastClock.Tick ||
                 (tick == entry.LastClock.Tick && attackActive == entry.LastClock.AttackActive &&
                  (simulation <= entry.LastClock.Simulation || sample <= entry.LastClock.Sample || ai != entry.LastClock.Ai)) ||
                 (simulation < entry.LastClock.Simulation || sample < entry.LastClock.Sample || ai < entry.LastClock.Ai))) return;
            entry.LastClock = new()
            {
                Tick = tick,
                Simulation = simulation,
                Sample = sample,
                Position = position,
                Rotation = rotation,
                Velocity = velocity,
                AttackTime = attackTime,
                Attack = attack,
                Ai = ai,
                AttackActive = attackActive,
                Received = Time.realtimeSinceStartupAsDouble
            };
            if (entry.Started) ApplyClock(id, entry);
        }
    }

    private static void ApplyClock(ZDOID id, Entry entry)
    {
        var descriptor = entry.Descriptor;
        var clock = entry.LastClock;
        MobBridgeVisual.ObserveClock(id, descriptor.Revision, descriptor.Token, clock.Tick, clock.Simulation, clock.Sample,
            clock.Position, clock.Rotation, clock.Velocity, clock.AttackTime, clock.Attack, clock.Ai, clock.Received, clock.AttackActive);
    }

    /// <summary>
    /// A failed send sets ClockRetry, and Tick resends the stored package on its next 50 ms check.
    /// </summary>
    private static void RelayClock(ZDOID id, ZDO data, Entry entry)
    {
        entry.ClockRetry = false;
        foreach (long uid in entry.Recipients)
        {
            var other = network.GetPeer(uid);
            if (Relevant(other, data, entry.Descriptor))
                try { other.m_rpc.Invoke(ClockRpc, id, entry.ClockPacket); }
                catch (Exception) { entry.ClockRetry = true; }
        }
    }

    /// <summary>
    /// Asks whether the destination should still send clocks for this epoch. It answers yes until
    /// the newest simulation time sent comes within 1e-6 of End.
    /// </summary>
    internal static bool KeepClock(ZDOID id, long source, long destination, uint revision, uint token, float simulation)
        => started && demands.TryGetValue(id, out var demand) && demand.Epoch.Same(source, destination, revision, token) && demand.Sent + 0.000001f < demand.End;

    /// <summary>
    /// Sent only grows, so an out-of-order report cannot lower it.
    /// </summary>
    internal static void ClockSent(ZDOID id, long source, long destination, uint revision, uint token, float simulation)
    {
        if (demands.TryGetValue(id, out var demand) && demand.Epoch.Same(source, destination, revision, token))
            demand.Sent = Math.Max(demand.Sent, simulation);
    }

    /// <summary>
    /// Called when observer playback has matched the live object. The server is told once, so it
    /// can drop this recipient. When final is true, the entry is also removed.
    /// </summary>
    internal static void Finish(ZDOID id, uint revision, uint token, bool final)
    {
        if (!entries.TryGetValue(id, out var entry) || entry.Descriptor.Revision != revision || entry.Descriptor.Token != token) return;
        if (!entry.Matched)
        {
            entry.Matched = true;
            var matched = Header(entry, MobBridgeObserverPacket.ClientMatched);
            var server = network ? network.GetServerPeer() : null;
            try { if (Capable(server)) server.m_rpc.Invoke(StreamRpc, id, matched.Encode()); }
            catch (Exception) { }
        }
        if (final) entries.Remove(id);
    }

    /// <summary>
    /// Drops both the recording and the clock demand for the object.
    /// </summary>
    internal static void Cancel(ZDOID id) { entries.Remove(id); demands.Remove(id); }

    /// <summary>
    /// Periodic upkeep for all three roles. It expires stale entries and demands, and on the server
    /// it watches the source and the recipients.
    /// </summary>
    internal static void Tick()
    {
        if (!started || !Active) return;
        Context();
        if (!network || world == null) return;
        expired.Clear();
        double now = Time.realtimeSinceStartupAsDouble;
        foreach (var item in entries)
        {
            var entry = item.Value;
            ZDO data = world.GetZDO(item.Key);
            if (!Epoch(data, entry.Descriptor)) { expired.Add(item.Key); continue; }
            if (network.IsServer())
            {
                var source = network.GetPeer(entry.Descriptor.Source);
                // If the source disconnects, the server closes the stream for it at the last
                // accepted sample time. The same numbering is kept, so observers accept the close.
                if (!entry.Closed && (source == null || !source.IsReady()))
                {
                    entry.Closed = true;
                    var closed = Header(entry, MobBridgeObserverPacket.RecordingClosed);
                    closed.Sequence = ++entry.Sequence;
                    closed.End = entry.End;
                    Relay(item.Key, data, entry, closed.Encode());
                    SendDemand(item.Key, entry, entry.End);
                }
                // Every 50 ms the server prunes recipients and retries clock relays that failed.
                if (now >= entry.NextCheck)
                {
                    entry.Recipients.RemoveWhere(uid => !Relevant(network.GetPeer(uid), data, entry.Descriptor));
                    if (entry.ClockRetry) RelayClock(item.Key, data, entry);
                    entry.NextCheck = now + 0.05;
                }
                // An entry with no recipients left cancels its demand, stops the source and is
                // removed.
                if (entry.Recipients.Count == 0) { SendDemand(item.Key, entry, 0f); StopSource(item.Key, entry); expired.Add(item.Key); }
            }
            else if (entry.Descriptor.Source == ZDOMan.GetSessionID()) { if (entry.Until < now) expired.Add(item.Key); }
            else
            {
                // An observer that has not started by its lifetime gives up. Finish then tells the
                // server so it can drop this recipient.
                if (entry.Until < now && !entry.Started) { Finish(item.Key, entry.Descriptor.Revision, entry.Descriptor.Token, false); expired.Add(item.Key); continue; }
                // Retries the start, for example when ownership reaches the destination after the
                // stream has arrived.
                if (!network.IsServer() && entry.Descriptor.Source != ZDOMan.GetSessionID() && !entry.Started && !entry.Matched) TryStart(item.Key, data, entry);
            }
        }
        foreach (var id in expired) entries.Remove(id);
        expired.Clear();
        // A demand ends when its epoch goes stale or its end has been sent. It also ends once its
        // 30 s pass while the object is still not owned by the destination.
        foreach (var item in demands)
        {
            ZDO data = world.GetZDO(item.Key);
            var demand = item.Value;
            if (!Epoch(data, demand.Epoch) || demand.Sent + 0.000001f >= demand.End ||
                (demand.Until < now && data.GetOwner() != demand.Epoch.Destination)) expired.Add(item.Key);
        }
        foreach (var id in expired) demands.Remove(id);
        expired.Clear();
    }
}
