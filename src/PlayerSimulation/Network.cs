/*
 * Tracks each peer's RPC channel, runs a versioned Hello/Welcome handshake over one named RPC to
 * learn which peers speak this protocol and which optional features they support, and sends
 * messages in queued batches. Poll registers new peers, drops departed ones, resends Hello on
 * clients, samples and smooths round-trip time on the server, pushes mob-watch policy and flushes
 * queues. Incoming batches are split into messages, and Handle passes them to the local
 * simulation, request routing or the controller depending on role and message. RankVersion rises
 * whenever peer set, capability or latency bucket changes, so consumers can tell when rankings are
 * stale.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PlayerSimulation
{
    internal sealed class Network
    {
        /// <summary>
        /// Both Hello and Welcome carry this value first; a message with any other value is ignored
        /// by the receiver.
        /// </summary>
        internal const int Protocol = 1;
        const string RpcName = "TooManyLags_OBBERIO_PlayerSimulation_1";

        /// <summary>
        /// Keyed by the peer's ZRpc rather than uid; the stored Peer lets feature checks confirm
        /// the channel still belongs to the same ZNetPeer object.
        /// </summary>
        readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc, Connection>();
        /// <summary>
        /// Reused scratch list so departed connections can be removed after enumerating the
        /// dictionary instead of during it.
        /// </summary>
        readonly List<ZRpc> gone = new List<ZRpc>();
        /// <summary>
        /// Bumped on join, leave, handshake, Reset and whenever smoothed latency crosses a 10 ms
        /// bucket or goes stale.
        /// </summary>
        internal int RankVersion;
        /// <summary>
        /// Set on a client from the server's Welcome; true only when the server reported its mode
        /// as active.
        /// </summary>
        internal bool Confirmed;
        internal static bool TextEditingAvailable;

        sealed class Connection
        {
            internal ZNetPeer Peer;
            internal bool Capable;
            internal bool SupportsMobs;
            internal bool ModeKnown;
            internal bool TextEditing;
            internal bool LooseItems;
            /// <summary>
            /// Nullable so the first server Poll after a handshake always sends a Policy, since
            /// null never equals true or false.
            /// </summary>
            internal bool? MobWatch;
            /// <summary>
            /// Starts at 0, so a client sends Hello on its first Poll once the server peer is
            /// ready, then every 3 seconds until Welcome arrives.
            /// </summary>
            internal float HelloAt;
            internal float NextPing;
            internal float MeasuredAt;
            /// <summary>
            /// Infinity means no current measurement; Measure takes the first valid sample as is.
            /// </summary>
            internal float Rtt = float.PositiveInfinity;
            /// <summary>
            /// Messages waiting to be sent; Flush drains up to 64 per call.
            /// </summary>
            internal readonly Queue<ZPackage> Out = new Queue<ZPackage>();
        }

        /// <summary>
        /// True only for a ready peer whose channel is still registered to this same ZNetPeer and
        /// whose handshake reported text editing.
        /// </summary>
        internal bool SupportsTextEditing(ZNetPeer peer)
        {
            Connection connection;
            return peer != null && peer.IsReady() && peer.m_rpc != null &&
                connections.TryGetValue(peer.m_rpc, out connection) && object.ReferenceEquals(connection.Peer, peer) &&
                connection.Capable && connection.TextEditing;
        }

        internal bool SupportsLooseItems(long uid)
        {
            // The local session always counts as supporting loose items.
            if (ZNet.instance && uid == ZDOMan.GetSessionID()) return true;
            var peer = ZNet.instance ? ZNet.instance.GetPeer(uid) : null;
            Connection connection;
            return peer != null && peer.IsReady() && peer.m_rpc != null &&
                connections.TryGetValue(peer.m_rpc, out connection) && object.ReferenceEquals(connection.Peer, peer) &&
                connection.Capable && connection.LooseItems;
        }

        internal bool NeedsPoll
        {
            get
            {
                // Once the server confirmed active mode, polling continues; otherwise it continues
                // only until the server's Welcome has arrived, so an inactive server ends it.
                if (Confirmed) return true;
                var server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
                Connection connection;
                return server == null || server.m_rpc == null || !connections.TryGetValue(server.m_rpc, out connection) ||
                    !connection.ModeKnown;
            }
        }

        internal void Register(ZNetPeer peer)
        {
            // Duplicates are skipped so the RPC handler is registered only once per channel.
            if (peer == null || peer.m_rpc == null || connections.ContainsKey(peer.m_rpc)) return;
            connections.Add(peer.m_rpc, new Connection { Peer = peer, NextPing = Time.unscaledTime });
            peer.m_rpc.Register<ZPackage>(RpcName, Receive);
        }

        internal void Poll(float now)
        {
            var znet = ZNet.instance;
            if (!znet) return;
            var peers = znet.GetPeers();
            foreach (var peer in peers) Register(peer);
            gone.Clear();
            foreach (var pair in connections)
            {
                var connection = pair.Value;
                // Peers missing from ZNet's list are collected and removed after the loop.
                if (!peers.Contains(connection.Peer)) { gone.Add(pair.Key); continue; }
                if (!connection.Peer.IsReady()) continue;
                // A measurement older than max(10, 3 × PingInterval) seconds is discarded; with
                // PingInterval 2 that is 10 s, with 5 it is 15 s.
                if (znet.IsServer() && !float.IsInfinity(connection.Rtt) &&
                    now - connection.MeasuredAt >= Math.Max(10f, Plugin.Options.PingInterval * 3f))
                { connection.Rtt = float.PositiveInfinity; RankVersion++; }
                if (!znet.IsServer() && !connection.ModeKnown && now >= connection.HelloAt)
                {
                    connection.HelloAt = now + 3f;
                    Send(connection.Peer.m_uid, Message.Hello, p =>
                    {
                        p.Write(Protocol);
                        p.Write(Plugin.Options.Mobs);
                        p.Write(TextEditingAvailable);
                        // Fields after the mob flag are optional: the receiver reads text editing
                        // and loose items only if bytes remain, otherwise they are false.
                        p.Write(true);
                    });
                }
                if (znet.IsServer() && now >= connection.NextPing)
                {
                    connection.NextPing = now + Plugin.Options.PingInterval;
                    // Measure rejects invalid samples, so a failed read leaves the previous value
                    // in place.
                    Measure(connection, NativeLatency.Read(connection.Peer.m_rpc), now);
                }
                if (znet.IsServer() && connection.Capable && Plugin.Controller != null)
                {
                    // Watching needs the server option, the peer's advertised mob support and the
                    // controller's per-peer decision; a Policy is sent only when this result
                    // changes.
                    bool watch = Plugin.Options.Mobs && connection.SupportsMobs &&
                        Plugin.Controller.WatchMobs(connection.Peer.m_uid);
                    if (connection.MobWatch != watch) { connection.MobWatch = watch; Send(connection.Peer.m_uid, Message.Policy, p => p.Write(watch)); }
                }
                // Every ready connection is flushed each Poll, sending at most 64 queued messages
                // per pass.
                Flush(connection);
            }
            foreach (var rpc in gone) { connections.Remove(rpc); RankVersion++; }
            gone.Clear();
        }

        internal void FlushAll()
        {
            foreach (var connection in connections.Values)
                if (connection.Peer.IsReady()) Flush(connection);
        }

        static void Flush(Connection connection)
        {
            if (connection.Out.Count == 0) return;
            // A batch is a count followed by that many packages; with 100 queued, 64 go now and 36
            // wait for the next flush.
            int count = Math.Min(64, connection.Out.Count);
            var batch = new ZPackage();
            batch.Write(count);
            for (int i = 0; i < count; i++) batch.Write(connection.Out.Dequeue());
            connection.Peer.m_rpc.Invoke(RpcName, new object[] { batch });
        }

        internal bool Capable(long uid)
        {
            if (uid == 0 || !ZNet.instance || ZDOMan.instance == null) return false;
            // The own session counts only on a listen server with a spawned local player, never on
            // a dedicated server or a client.
            if (uid == ZDOMan.GetSessionID())
                return ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && Player.m_localPlayer;
            var peer = ZNet.instance.GetPeer(uid);
            Connection connection;
            return peer != null && peer.IsReady() && peer.m_rpc != null && connections.TryGetValue(peer.m_rpc, out connection) && connection.Capable;
        }

        internal bool Present(long uid)
        {
            if (uid == 0 || !ZNet.instance || ZDOMan.instance == null) return false;
            if (uid == ZDOMan.GetSessionID()) return ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && Player.m_localPlayer;
            var peer = ZNet.instance.GetPeer(uid);
            // Unlike Capable, no handshake is required; presence depends on the peer being ready
            // and matched by NativeLatency.
            return peer != null && peer.IsReady() && peer.m_rpc != null && NativeLatency.Matched(peer);
        }

        void Measure(Connection connection, float rtt, float now)
        {
            // Samples that are NaN, infinite, negative or above 10000 are ignored and leave
            // MeasuredAt unchanged.
            if (float.IsNaN(rtt) || float.IsInfinity(rtt) || rtt < 0f || rtt > 10000f) return;
            float old = connection.Rtt;
            // Exponential smoothing with weight 0.3: old 100, sample 200 gives 130.
            connection.Rtt = float.IsInfinity(old) ? rtt : old + (rtt - old) * .3f;
            connection.MeasuredAt = now;
            // RankVersion changes only when the 10 ms bucket changes; 100 → 130 moves bucket 10 to
            // 13, while 100 → 106 stays in 10.
            if (float.IsInfinity(old) || (int)(old / 10f) != (int)(connection.Rtt / 10f)) RankVersion++;
        }

        internal float Latency(long uid)
        {
            // The listen-server host's own session has zero latency.
            if (ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && ZDOMan.instance != null && uid == ZDOMan.GetSessionID()) return 0f;
            var peer = ZNet.instance ? ZNet.instance.GetPeer(uid) : null;
            Connection connection;
            // Unknown, unready or stale peers report infinity, using the same staleness window as
            // Poll.
            return peer == null || !peer.IsReady() || peer.m_rpc == null || !connections.TryGetValue(peer.m_rpc, out connection) ||
                Time.unscaledTime - connection.MeasuredAt >= Math.Max(10f, Plugin.Options.PingInterval * 3f) ?
                float.PositiveInfinity : connection.Rtt;
        }

        internal bool MobCapable(long uid)
        {
            if (!Capable(uid)) return false;
            if (uid == ZDOMan.GetSessionID()) return Plugin.Local != null && Plugin.Local.MobsEnabled;
            var peer = ZNet.instance.GetPeer(uid);
            Connection connection;
            // Capable has already checked that the peer and its RPC exist and are registered.
            return peer != null && connections.TryGetValue(peer.m_rpc, out connection) && connection.SupportsMobs;
        }

        /// <summary>
        /// Server only: the alive local player on a listen server, then each present peer whose
        /// character ZDO it owns and whose health is above zero; missing health reads as 1, so it
        /// counts as alive.
        /// </summary>
        internal void Players(List<PlayerPeer> output)
        {
            output.Clear();
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
            {
                var view = Player.m_localPlayer.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_health, 1f) > 0f)
                    output.Add(new PlayerPeer { Uid = ZDOMan.GetSessionID(), Character = view.GetZDO(), Reference = ZNet.instance.GetReferencePosition(), Local = true });
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!Present(peer.m_uid) || peer.m_characterID.IsNone()) continue;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.IsValid() && zdo.GetOwner() == peer.m_uid && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
                    output.Add(new PlayerPeer { Uid = peer.m_uid, Character = zdo, Reference = peer.GetRefPos() });
            }
        }

        internal void ToServer(Message message, Action<ZPackage> write)
        {
            if (!ZNet.instance || ZDOMan.instance == null) return;
            // On the server the target is its own session, which Send loops back; on a client it
            // is the server peer, or 0, which Send drops.
            long target = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0;
            Send(target, message, write);
        }

        internal void Send(long uid, Message message, Action<ZPackage> write)
        {
            if (uid == 0 || !ZNet.instance || ZDOMan.instance == null) return;
            var packet = new ZPackage();
            packet.Write((int)message);
            write(packet);
            // Messages to the server's own session skip the network and are handled at once with a
            // null connection after rewinding the package.
            if (ZNet.instance.IsServer() && uid == ZDOMan.GetSessionID()) { packet.SetPos(0); Handle(null, uid, packet); return; }
            var peer = ZNet.instance.GetPeer(uid);
            Connection connection;
            if (peer == null || !peer.IsReady() || peer.m_rpc == null ||
                !connections.TryGetValue(peer.m_rpc, out connection)) return;
            // The server queues only for peers that finished Hello; clients queue for any
            // registered peer so their Hello can go out.
            if (ZNet.instance.IsServer() && !connection.Capable) return;
            // Forward messages are never dropped: a full queue of 2048 is flushed by 64 first.
            // Other messages are dropped once the queue is full.
            if (message == Message.Forward && connection.Out.Count >= 2048) Flush(connection);
            if (message == Message.Forward || connection.Out.Count < 2048)
                connection.Out.Enqueue(packet);
        }

        /// <summary>
        /// Ignores channels that are unknown or not ready; after handling, flushes so replies
        /// queued by Handle go out at once.
        /// </summary>
        void Receive(ZRpc rpc, ZPackage batch)
        {
            Connection connection;
            if (batch == null || !connections.TryGetValue(rpc, out connection) || !connection.Peer.IsReady()) return;
            try
            {
                int count = batch.ReadInt();
                // Counts above 64 match Flush's batch limit; anything outside 0–64 drops the whole
                // batch.
                if (count < 0 || count > 64) return;
                var packet = new ZPackage();
                for (int i = 0; i < count; i++)
                {
                    batch.ReadPackage(ref packet);
                    // An oversized message stops the rest of the batch, but earlier messages stay
                    // handled.
                    if (packet.Size() > 16384) return;
                    Handle(connection, connection.Peer.m_uid, packet);
                }
                Flush(connection);
            }
            catch (Exception exception) { Plugin.Warn("Ignored invalid standalone packet: " + exception.GetBaseException().Message); }
        }

        void Handle(Connection connection, long uid, ZPackage packet)
        {
            Message message = (Message)packet.ReadInt();
            var znet = ZNet.instance;
            bool server = znet.IsServer();
            // The first Hello resets latency and schedules an immediate ping; each Hello refreshes
            // the flags and sends a new Welcome.
            if (server && message == Message.Hello && connection != null)
            {
                if (packet.ReadInt() != Protocol) return;
                bool added = !connection.Capable;
                if (added) { connection.Rtt = float.PositiveInfinity; connection.NextPing = Time.unscaledTime; }
                connection.SupportsMobs = packet.ReadBool();
                connection.Capable = true; RankVersion++;
                connection.TextEditing = packet.GetPos() < packet.Size() && packet.ReadBool();
                connection.LooseItems = packet.GetPos() < packet.Size() && packet.ReadBool();
                if (added && Plugin.Controller != null) Plugin.Controller.CapabilityChanged(uid);
                Send(uid, Message.Welcome, p => { p.Write(Protocol); p.Write(Plugin.Options.Mobs); p.Write(Plugin.ServerMode); p.Write(TextEditingAvailable); p.Write(true); });
                return;
            }
            // Clients accept only messages from the current server connection, which also rejects
            // looped-back messages.
            if (!server && (connection == null || znet.GetServerPeer() != connection.Peer)) return;
            if (message == Message.Welcome && !server && connection != null)
            {
                if (packet.ReadInt() != Protocol) return;
                bool mobs = packet.ReadBool(), active = packet.ReadBool();
                connection.ModeKnown = true;
                connection.TextEditing = packet.GetPos() < packet.Size() && packet.ReadBool();
                connection.LooseItems = packet.GetPos() < packet.Size() && packet.ReadBool();
                connection.Capable = true;
                // Mobs are enabled locally only when both the local option and the server's
                // setting allow them.
                if (active) { Plugin.Activate(); Plugin.Local.MobsEnabled = Plugin.Options.Mobs && mobs; }
                else Plugin.Deactivate();
                Confirmed = active;
                return;
            }
            // Before the handshake, any other message from a peer is dropped.
            if (connection != null && !connection.Capable) return;
            // Past this point the server must be in server mode and a client must have an active
            // Welcome.
            if ((server && !Plugin.ServerMode) || (!server && !Confirmed)) return;
            if (message == Message.Policy && !server && Plugin.Local != null) { Plugin.Local.SetMobWatch(packet.ReadBool()); return; }
            if (message == Message.Prepare || message == Message.Commit || message == Message.Cancel ||
                message == Message.ActivationCheck)
            {
                // These go to the local simulation on clients, and on the server only when looped
                // back from its own session.
                if (!server || (connection == null && uid == ZDOMan.GetSessionID()))
                {
                    if (Plugin.Local != null) Plugin.Local.Receive(message, packet);
                    return;
                }
            }
            if (!server || Plugin.Controller == null) return;
            if (message == Message.Forward) RequestRouter.Forwarded(uid, packet);
            else if (message == Message.Target)
                Plugin.Controller.Mobs.Report(uid, packet.ReadZDOID(), packet.ReadUShort(), packet.ReadZDOID());
            else Plugin.Controller.Handoffs.Receive(uid, message, packet);
        }

        /// <summary>
        /// Drops every connection, so peers are registered again and clients send a new Hello on
        /// the next Poll.
        /// </summary>
        internal void Reset() { connections.Clear(); gone.Clear(); Confirmed = false; RankVersion++; }
    }

    /// <summary>
    /// Runs the controller's Poll with unscaled time before each ZDOMan.ReleaseZDOS call.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseZDOS))]
    internal static class CyclePatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            if (Plugin.Controller != null) Plugin.Controller.Poll(Time.unscaledTime);
        }
    }
}
