/*
 * Coordinates editing of sign and portal text between a client and the server, so the client only
 * opens the native text dialog once it owns the object's network data. Harmony prefixes catch the
 * native text request on the client, which sends Begin over a private RPC. The server checks
 * distance, health and limits, then either answers Native or opens a session and asks a controller
 * to prepare the object. The server's Poll grants the session once the peer owns the object, and
 * the client's Poll opens the dialog once the granted revision and data have arrived. Release,
 * disconnect, unload and owner changes tear sessions down on both sides. Every mutation of the
 * session collections is followed by Bind, which publishes lookup delegates to both authority
 * controllers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TooManyLags.GridHandoffs;
using TooManyLags.PlayerSimulation;
using UnityEngine;

namespace TooManyLags.TextEditing
{
    internal static class Protection
    {
        private const string Endpoint = "TooManyLags_TextEditing_1";
        /// <summary>
        /// Sent on the wire as its int value, so reordering members would change what the other
        /// peer reads.
        /// </summary>
        private enum Message { Begin, Grant, End, Reject, Native }
        /// <summary>
        /// One edit session. Clients keep it in local; the server keeps it in server, editors and,
        /// until granted, preparing. Anchor, Input, Receiver, Topic and Limit are filled only on
        /// the client. Revision is the owner revision at grant, and MinimumState is the data
        /// revision the client must hold before the dialog opens.
        /// </summary>
        private sealed class Entry
        {
            internal ZDO Data;
            internal ZDOID Id;
            internal ZNetPeer Peer;
            internal long Token;
            internal Vector3 Anchor;
            internal float Deadline;
            internal bool Granted;
            internal uint Revision;
            internal uint MinimumState;
            internal TextInput Input;
            internal TextReceiver Receiver;
            internal string Topic;
            internal int Limit;
        }
        /// <summary>
        /// Per-connection state. LastToken is the highest token this peer has sent, so a Begin
        /// whose token is not greater is ignored.
        /// </summary>
        private sealed class Link
        {
            internal ZNetPeer Peer;
            internal long LastToken;
        }
        /// <summary>
        /// Keyed by the connection's RPC object, so a replaced connection gets a new Link.
        /// </summary>
        private static readonly Dictionary<ZRpc, Link> links = new Dictionary<ZRpc, Link>();
        /// <summary>
        /// Server sessions, one per object id; Begin rejects a second request for the same object.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> server = new Dictionary<ZDOID, Entry>();
        /// <summary>
        /// Server sessions grouped by peer uid, capped at 64 per peer; a list is removed once it
        /// empties.
        /// </summary>
        private static readonly Dictionary<long, List<Entry>> editors = new Dictionary<long, List<Entry>>();
        /// <summary>
        /// Server sessions not yet granted; Poll only walks these.
        /// </summary>
        private static readonly HashSet<Entry> preparing = new HashSet<Entry>();
        /// <summary>
        /// Client sessions by object id, capped at 64.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> local = new Dictionary<ZDOID, Entry>();
        /// <summary>
        /// Scratch snapshot so Poll can remove entries from the collections it iterates.
        /// </summary>
        private static readonly List<Entry> work = new List<Entry>();
        /// <summary>
        /// Private field holding the receiver the native input is editing; Start refuses to run if
        /// it is missing or has another type.
        /// </summary>
        private static readonly FieldInfo queued = AccessTools.Field(typeof(TextInput), "m_queuedSign");
        private static Harmony hooks;
        /// <summary>
        /// The one client session still waiting for a grant; Request blocks new sessions while it
        /// is set.
        /// </summary>
        private static Entry opening;
        /// <summary>
        /// The client session whose dialog is open; Save only checks the edit when this matches.
        /// </summary>
        private static Entry displayed;
        /// <summary>
        /// Set only inside Open so its own RequestText call passes the Request prefix untouched.
        /// </summary>
        private static bool bypass;
        /// <summary>
        /// Client token counter, pre-incremented so the first token is 1; tokens of zero or below
        /// are dropped on receipt.
        /// </summary>
        private static long sequence;
        /// <summary>
        /// Earliest unscaled time at which Poll works again, throttling it to every 0.05 seconds.
        /// </summary>
        private static float next;

        /// <summary>
        /// Calling it again while active does nothing. Any failure unpatches whatever was applied,
        /// resets state and rethrows, so no partial set of hooks is left behind.
        /// </summary>
        internal static void Start()
        {
            if (hooks != null) return;
            Harmony created = new Harmony("samplemaker.toomanylags.fgnaddon.textediting");
            try
            {
                if (queued == null || queued.FieldType != typeof(TextReceiver))
                    throw new NotSupportedException("Native text receiver changed.");
                Patch(created, typeof(TextInput), "RequestText", "Request",
                    new[] { typeof(TextReceiver), typeof(string), typeof(int) });
                Patch(created, typeof(TextInput), "setText", "Save", new[] { typeof(string) });
                Patch(created, typeof(ZNet), "OnNewConnection", "Connected",
                    new[] { typeof(ZNetPeer) }, true);
                Patch(created, typeof(ZNet), "Disconnect", "Disconnected",
                    new[] { typeof(ZNetPeer) });
                Patch(created, typeof(ZNet), "Shutdown", "Shutdown", new[] { typeof(bool) });
                Patch(created, typeof(ZNetView), "ResetZDO", "Unloaded", Type.EmptyTypes);
                Patch(created, typeof(ZNetView), "OnDestroy", "Unloaded", Type.EmptyTypes);
                hooks = created;
                Protocol.TextEditingAvailable = PlayerSimulation.Network.TextEditingAvailable = true;
                // Peers connected before the OnNewConnection postfix was installed are registered
                // here instead.
                if (ZNet.instance)
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Connected(peer);
            }
            catch
            {
                created.UnpatchSelf();
                Reset();
                throw;
            }
        }

        /// <summary>
        /// Hooks are matched by method name on this class and run at last priority. A missing
        /// target throws, which makes Start roll back.
        /// </summary>
        private static void Patch(
            Harmony harmony, Type type, string name, string hook, Type[] arguments, bool postfix = false)
        {
            MethodInfo target = AccessTools.Method(type, name, arguments);
            if (target == null)
                throw new NotSupportedException(
                    "Native text protection target changed: " + type.Name + "." + name);
            HarmonyMethod replacement = new HarmonyMethod(typeof(Protection), hook) { priority = Priority.Last };
            if (postfix) harmony.Patch(target, postfix: replacement);
            else harmony.Patch(target, prefix: replacement);
        }

        /// <summary>
        /// Local sessions are released with End messages before unpatching, so the server can drop
        /// its sessions too.
        /// </summary>
        internal static void Stop()
        {
            ClearLocal(true);
            if (hooks != null) hooks.UnpatchSelf();
            hooks = null;
            Protocol.TextEditingAvailable = PlayerSimulation.Network.TextEditingAvailable = false;
            Reset();
        }

        /// <summary>
        /// True only while the link's peer is ready, still uses this RPC object and is the peer
        /// ZNet holds for that uid. Messages from a stale or replaced connection are rejected.
        /// </summary>
        private static bool Current(Link link, ZRpc rpc)
        {
            return ZNet.instance && link.Peer.IsReady() &&
                   ReferenceEquals(link.Peer.m_rpc, rpc) &&
                   ReferenceEquals(ZNet.instance.GetPeer(link.Peer.m_uid), link.Peer);
        }

        private static bool Supported(ZNetPeer peer)
        {
            return Protocol.SupportsTextEditing(peer) ||
                   (PlayerSimulation.Plugin.Network != null && PlayerSimulation.Plugin.Network.SupportsTextEditing(peer));
        }

        /// <summary>
        /// Duplicate registrations for the same RPC are skipped. The handler captures this Link, so
        /// Receive can confirm it is still the stored one.
        /// </summary>
        private static void Connected(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null || links.ContainsKey(peer.m_rpc)) return;
            Link link = new Link { Peer = peer };
            links.Add(peer.m_rpc, link);
            peer.m_rpc.Register<ZPackage>(Endpoint,
                (rpc, packet) => Receive(link, rpc, packet));
        }

        /// <summary>
        /// Packet layout is fixed: message int, object id, token, revision and minimum state, which
        /// Receive reads back in the same order. Send failures are logged and reported as false.
        /// </summary>
        private static bool Send(ZNetPeer peer, Message message, ZDOID id, long token,
            uint revision = 0, uint minimumState = 0)
        {
            try
            {
                ZPackage packet = new ZPackage();
                packet.Write((int)message);
                packet.Write(id);
                packet.Write(token);
                packet.Write(revision);
                packet.Write(minimumState);
                peer.m_rpc.Invoke(Endpoint, packet);
                return true;
            }
            catch (Exception error)
            {
                Plugin.Warn("Text-edit message unavailable: " + error.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Prefix on RequestText; returning false suppresses the native dialog. A request passes
        /// through when another prefix already skipped the original, during Open's bypass, on the
        /// server or with no local player, and for any receiver that is not exactly a Sign or
        /// TeleportWorld.
        /// </summary>
        private static bool Request(TextInput __instance, TextReceiver __0, string __1, int __2,
            bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (bypass || ZNet.instance == null || ZNet.instance.IsServer() ||
                Player.m_localPlayer == null) return true;
            // A request for a different receiver abandons the pending one and tells the server.
            if (opening != null && !ReferenceEquals(opening.Receiver, __0)) Release(opening);
            Component source = __0 as Component;
            if (source == null || (source.GetType() != typeof(Sign) && source.GetType() != typeof(TeleportWorld)))
                return true;
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // A server without this protocol keeps the plain native behaviour.
            if (!Supported(serverPeer)) return true;
            ZNetView view = source.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.gameObject.activeInHierarchy) return false;
            ZDO data = view.GetZDO();
            Entry current;
            // An existing session is reused only while the player has not moved. It opens natively
            // only if granted for the same ZDO and still owned at the granted revision; otherwise
            // the request is swallowed.
            if (local.TryGetValue(data.m_uid, out current))
            {
                if (!Here(current))
                {
                    Release(current);
                }
                else
                {
                    bool ready = current.Granted && ReferenceEquals(current.Data, data) &&
                                 data.IsOwner() && data.OwnerRevision == current.Revision;
                    if (ready) displayed = current;
                    return ready;
                }
            }
            // Only one session may wait for a grant at a time, and at most 64 may exist locally.
            if (opening != null || local.Count >= 64)
            {
                Notice("Another text edit is still being prepared.");
                return false;
            }
            // The session expires 8 unscaled seconds after creation. Anchor is compared by Here,
            // so the player must stay within 0.1 metres of it.
            Entry entry = new Entry
            {
                Data = data,
                Id = data.m_uid,
                Peer = serverPeer,
                Token = ++sequence,
                Anchor = Player.m_localPlayer.transform.position,
                Deadline = Time.unscaledTime + 8f,
                Input = __instance,
                Receiver = __0,
                Topic = __1,
                Limit = __2
            };
            opening = entry;
            local.Add(data.m_uid, entry);
            // Bind runs after the entry is stored so Busy reports this object to the local agents.
            Bind();
            if (!Send(serverPeer, Message.Begin, data.m_uid, entry.Token))
            {
                RemoveLocal(entry);
                Notice("Text editing could not be prepared. Please try again.");
            }
            // The dialog is opened later by Poll or a Native reply, so the native call is always
            // skipped here.
            return false;
        }

        /// <summary>
        /// Prefix on setText. It only intervenes for the displayed session's own input and
        /// receiver, and cancels the save if the view now holds another ZDO, the object lost its
        /// identity, ownership or owner revision changed, or the player moved.
        /// </summary>
        private static bool Save(TextInput __instance, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            Entry entry = displayed;
            if (entry == null || !ReferenceEquals(entry.Input, __instance) ||
                !ReferenceEquals(queued.GetValue(__instance), entry.Receiver))
                return true;
            Component source = entry.Receiver as Component;
            ZNetView view = source ? source.GetComponent<ZNetView>() : null;
            if (view == null || !ReferenceEquals(view.GetZDO(), entry.Data) || !Identity(entry) ||
                !entry.Data.IsOwner() || entry.Data.OwnerRevision != entry.Revision || !Here(entry))
            {
                Release(entry);
                Notice("Text editing was cancelled because the object or player changed.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops packets when hooks are off, the link was replaced, the peer lacks support or the
        /// packet exceeds 64 bytes. Read errors are logged rather than thrown.
        /// </summary>
        private static void Receive(Link link, ZRpc rpc, ZPackage packet)
        {
            Link stored;
            if (hooks == null || !links.TryGetValue(rpc, out stored) ||
                !ReferenceEquals(stored, link) || !Current(link, rpc) ||
                !Supported(link.Peer) || packet == null || packet.Size() > 64) return;
            try
            {
                Message message = (Message)packet.ReadInt();
                ZDOID id = packet.ReadZDOID();
                long token = packet.ReadLong();
                uint revision = packet.ReadUInt();
                uint minimumState = packet.ReadUInt();
                if (token <= 0 || id.IsNone()) return;
                // On the server only End and Begin are handled. End raises LastToken as well, so a
                // Begin with that token arriving late is ignored, and it removes a session only if
                // peer and token both match.
                if (ZNet.instance.IsServer())
                {
                    if (message == Message.End)
                    {
                        link.LastToken = Math.Max(link.LastToken, token);
                        Entry ended;
                        if (server.TryGetValue(id, out ended) &&
                            ReferenceEquals(ended.Peer, link.Peer) && ended.Token == token)
                            RemoveServer(ended, false);
                    }
                    else if (message == Message.Begin && token > link.LastToken)
                    {
                        link.LastToken = token;
                        Begin(link.Peer, id, token);
                    }
                    return;
                }
                // On a client only the current server peer is heard, and only for a local session
                // with the same token.
                if (!link.Peer.m_server || !ReferenceEquals(ZNet.instance.GetServerPeer(), link.Peer)) return;
                Entry entry;
                if (!local.TryGetValue(id, out entry) || !ReferenceEquals(entry.Peer, link.Peer) || entry.Token != token) return;
                if (message == Message.Reject)
                {
                    RemoveLocal(entry);
                    Notice("Text editing was cancelled or the object is busy. Please try again.");
                }
                else if (message == Message.Grant)
                {
                    // The grant is only recorded; Poll opens the dialog once ownership and data
                    // have caught up.
                    entry.Granted = true;
                    entry.Revision = revision;
                    entry.MinimumState = minimumState;
                }
                else if (message == Message.Native && ReferenceEquals(entry, opening))
                {
                    RemoveLocal(entry);
                    Open(entry);
                }
            }
            catch (Exception error)
            {
                Plugin.Warn("Text-edit packet rejected: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Rejects a request when the object already has a session, the server holds 768 or the
        /// peer 64, or either ZDO is missing or invalid. It also rejects it when the character is
        /// dead (missing health counts as 1), a position is not finite, or the character is over 10
        /// metres away: 8 metres gives 64 and passes, 11 gives 121 and fails.
        /// </summary>
        private static void Begin(ZNetPeer peer, ZDOID id, long token)
        {
            ZDO data = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            ZDO character = ZDOMan.instance == null || peer.m_characterID.IsNone() ?
                null : ZDOMan.instance.GetZDO(peer.m_characterID);
            List<Entry> ownEntries;
            int ownCount = editors.TryGetValue(peer.m_uid, out ownEntries) ? ownEntries.Count : 0;
            if (server.ContainsKey(id) || server.Count >= 768 || ownCount >= 64 || data == null ||
                !data.IsValid() || character == null || !character.IsValid() ||
                character.GetFloat(ZDOVars.s_health, 1f) <= 0f || !Finite(character.GetPosition()) ||
                !Finite(data.GetPosition()) ||
                (character.GetPosition() - data.GetPosition()).sqrMagnitude > 100f)
            {
                Send(peer, Message.Reject, id, token);
                return;
            }
            // The TooManyLags controller is preferred over the PlayerSimulation one. If the chosen
            // one does not manage this object, the client edits natively with no server session.
            bool managesText = Plugin.Controller != null
                ? Plugin.Controller.ManagesText(data)
                : PlayerSimulation.Plugin.Controller != null &&
                  PlayerSimulation.Plugin.Controller.ManagesText(data);
            if (!managesText)
            {
                Send(peer, Message.Native, id, token);
                return;
            }
            // The session is stored in all three collections and bound before PrepareTextEdit, so
            // the controller already sees this peer as the target.
            Entry entry = new Entry { Data = data, Id = id, Peer = peer, Token = token,
                Deadline = Time.unscaledTime + 8f };
            server.Add(id, entry);
            preparing.Add(entry);
            if (ownEntries == null)
            {
                ownEntries = new List<Entry>();
                editors.Add(peer.m_uid, ownEntries);
            }
            ownEntries.Add(entry);
            Bind();
            try
            {
                bool prepared = Plugin.Controller != null
                    ? Plugin.Controller.PrepareTextEdit(data)
                    : PlayerSimulation.Plugin.Controller != null &&
                      PlayerSimulation.Plugin.Controller.PrepareTextEdit(data);
                // A refused or throwing preparation removes the session and sends Reject; the
                // exception is then rethrown.
                if (!prepared) RemoveServer(entry, true);
            }
            catch
            {
                RemoveServer(entry, true);
                throw;
            }
        }

        /// <summary>
        /// Does nothing without sessions or before the throttle time. The server and client halves
        /// share the 0.05-second throttle.
        /// </summary>
        internal static void Poll()
        {
            if (preparing.Count == 0 && local.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < next) return;
            next = now + 0.05f;
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                if (preparing.Count == 0) return;
                work.Clear();
                foreach (Entry entry in preparing) work.Add(entry);
                foreach (Entry entry in work)
                {
                    if (!server.ContainsKey(entry.Id))
                        continue;
                        // Server sessions end at their deadline, when the object's identity is
                        // lost or when the peer is no longer ready.
                        if (now >= entry.Deadline || !Identity(entry) || !entry.Peer.IsReady())
                            RemoveServer(entry, true);
                        else
                        {
                            if (Plugin.Controller != null && (!Plugin.Controller.IsActive ||
                                Plugin.Controller.Cooperative == null))
                            {
                                RemoveServer(entry, true);
                                continue;
                            }
                            // With neither controller present, pending stays true and the session
                            // can only expire.
                            bool pending = Plugin.Controller != null
                                ? (Plugin.Controller.TransferPending(entry.Data) ||
                                   Plugin.Controller.Cooperative.Reserved(entry.Data))
                                : PlayerSimulation.Plugin.Controller == null ||
                                  PlayerSimulation.Plugin.Controller.Handoffs.Pending(entry.Id);
                            // The grant requires no transfer in progress and the peer to own the
                            // object. Leaving preparing and rebinding moves the object from Target
                            // to Locked before the controllers are told the edit ended.
                            if (!pending && entry.Data.GetOwner() == entry.Peer.m_uid)
                            {
                                entry.Granted = true;
                                entry.Revision = entry.Data.OwnerRevision;
                                preparing.Remove(entry);
                                Bind();
                                // The client must reach at least the current data revision, or a
                                // higher forked state reported for that recipient. Forcing the ZDO
                                // out delivers that state.
                                entry.MinimumState = entry.Data.DataRevision;
                                uint forked;
                                if (Plugin.Controller != null &&
                                    Plugin.Controller.TryRecipientState(entry.Data, entry.Peer.m_uid,
                                        out forked))
                                    entry.MinimumState = Math.Max(entry.MinimumState, forked);
                                EndPolicy(entry.Data);
                                ZDOMan.instance.ForceSendZDO(entry.Peer.m_uid, entry.Id);
                                // If the Grant cannot be sent the session is dropped without a
                                // Reject.
                                if (!Send(entry.Peer, Message.Grant, entry.Id, entry.Token,
                                    entry.Revision, entry.MinimumState))
                                    RemoveServer(entry, false);
                            }
                        }
                }
                work.Clear();
                return;
            }
            // On a client without network or player, every session is released with End.
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                ClearLocal(true);
                return;
            }
            work.Clear();
            foreach (Entry entry in local.Values) work.Add(entry);
            // Sessions whose object changed identity or whose player moved are released.
            foreach (Entry entry in work)
                if (!Identity(entry) || !Here(entry)) Release(entry);
                else
                {
                    // A granted session that is no longer waiting to open is dropped once this
                    // client loses ownership or the owner revision moves.
                    if (entry.Granted && !ReferenceEquals(entry, opening) &&
                        (!entry.Data.IsOwner() || entry.Data.OwnerRevision != entry.Revision))
                    { Release(entry); continue; }
                    if (ReferenceEquals(entry, opening))
                    {
                        // The waiting session times out after 8 seconds, or opens once it is
                        // granted, still owned at that revision, with data at least at
                        // MinimumState.
                        if (now >= entry.Deadline)
                        {
                            Release(entry);
                            Notice("Text editing timed out. Please try again.");
                        }
                        else if (entry.Granted && entry.Data.IsOwner() &&
                            entry.Data.OwnerRevision == entry.Revision &&
                            entry.Data.DataRevision >= entry.MinimumState)
                        {
                            // Cleared before Open so the waiting slot frees even if Open fails and
                            // the entry is released.
                            opening = null;
                            if (!Open(entry)) Release(entry);
                        }
                    }
                }
            work.Clear();
        }

        /// <summary>
        /// Rechecks the object, player position and ward access before opening. It marks the entry
        /// as displayed only if it is still tracked, and finally resets bypass even if the native
        /// call throws.
        /// </summary>
        private static bool Open(Entry entry)
        {
            Component source = entry.Receiver as Component;
            ZNetView view = source ? source.GetComponent<ZNetView>() : null;
            if (!source || !entry.Input || view == null || !view.IsValid() || !Identity(entry) ||
                !ReferenceEquals(view.GetZDO(), entry.Data) || !view.gameObject.activeInHierarchy ||
                !Here(entry) || !PrivateArea.CheckAccess(source.transform.position, 0f, true, false))
                return false;
            try
            {
                bypass = true;
                entry.Input.RequestText(entry.Receiver, entry.Topic, entry.Limit);
                displayed = local.ContainsKey(entry.Id) ? entry : null;
                return true;
            }
            catch (Exception error)
            {
                Plugin.Warn("Native text input failed: " + error.GetBaseException().Message);
                return false;
            }
            finally { bypass = false; }
        }

        /// <summary>
        /// Peer uid whose ungranted session covers this exact ZDO, otherwise 0.
        /// </summary>
        private static long Target(ZDO data)
        {
            Entry entry;
            return data == null || !server.TryGetValue(data.m_uid, out entry) ||
                   !ReferenceEquals(entry.Data, data) || entry.Granted ? 0 : entry.Peer.m_uid;
        }
        /// <summary>
        /// True when a granted server session covers this exact ZDO.
        /// </summary>
        private static bool Locked(ZDO data)
        {
            Entry entry;
            return data != null && server.TryGetValue(data.m_uid, out entry) &&
                   ReferenceEquals(entry.Data, data) && entry.Granted;
        }
        /// <summary>
        /// True when this client has a session for this exact ZDO.
        /// </summary>
        private static bool Busy(ZDO data)
        {
            Entry entry;
            return data != null && local.TryGetValue(data.m_uid, out entry) &&
                   ReferenceEquals(entry.Data, data);
        }

        /// <summary>
        /// Publishes each delegate only while it can matter and null otherwise. Locked appears only
        /// once some session is granted, because server then outnumbers preparing.
        /// PlayerSimulation's destroy hook takes an id, so it gets DestroyedId.
        /// </summary>
        private static void Bind()
        {
            AuthorityController.TextEditTarget = preparing.Count == 0 ? null : (Func<ZDO, long>)Target;
            AuthorityController.TextEditLocked = server.Count == preparing.Count ? null : (Func<ZDO, bool>)Locked;
            AuthorityController.TextEditOwnerObserved = server.Count == 0 ? null : (Action<ZDO>)OwnerChanged;
            AuthorityController.TextEditDestroyed = server.Count == 0 ? null : (Action<ZDO>)Destroyed;
            AuthorityController.TextEditNodeRemoved = server.Count == 0 ? null : (Action<ZDOID>)DestroyedId;
            PlayerSimulation.AuthorityController.TextEditTarget = AuthorityController.TextEditTarget;
            PlayerSimulation.AuthorityController.TextEditLocked = AuthorityController.TextEditLocked;
            PlayerSimulation.AuthorityController.TextEditOwnerObserved =
                AuthorityController.TextEditOwnerObserved;
            PlayerSimulation.AuthorityController.TextEditDestroyed =
                server.Count == 0 ? null : (Action<ZDOID>)DestroyedId;
            Protocol.TextEditBusy = local.Count == 0 ? null : (Func<ZDO, bool>)Busy;
            LocalAgent.TextEditBusy = Protocol.TextEditBusy;
        }

        private static void EndPolicy(ZDO data)
        {
            if (Plugin.Controller != null) Plugin.Controller.EndTextEdit(data);
            if (PlayerSimulation.Plugin.Controller != null)
                PlayerSimulation.Plugin.Controller.EndTextEdit(data);
        }

        /// <summary>
        /// Removes the session everywhere. Controllers are told the edit ended only while the ZDO
        /// keeps its id, and notify also sends Reject.
        /// </summary>
        private static void RemoveServer(Entry entry, bool notify)
        {
            server.Remove(entry.Id);
            preparing.Remove(entry);
            List<Entry> ownEntries;
            if (editors.TryGetValue(entry.Peer.m_uid, out ownEntries))
            {
                ownEntries.Remove(entry);
                if (ownEntries.Count == 0) editors.Remove(entry.Peer.m_uid);
            }
            if (Identity(entry)) EndPolicy(entry.Data);
            Bind();
            if (notify && entry.Peer.IsReady()) Send(entry.Peer, Message.Reject, entry.Id, entry.Token);
        }
        /// <summary>
        /// Tells the server with End when possible, then drops the local session.
        /// </summary>
        private static void Release(Entry entry)
        {
            if (entry.Peer.IsReady()) Send(entry.Peer, Message.End, entry.Id, entry.Token);
            RemoveLocal(entry);
        }
        /// <summary>
        /// If the native input still shows this receiver, it is cleared and hidden so the text
        /// cannot be saved afterwards.
        /// </summary>
        private static void RemoveLocal(Entry entry)
        {
            local.Remove(entry.Id);
            if (ReferenceEquals(opening, entry)) opening = null;
            if (ReferenceEquals(displayed, entry)) displayed = null;
            if (entry.Input && ReferenceEquals(queued.GetValue(entry.Input), entry.Receiver))
            {
                queued.SetValue(entry.Input, null);
                entry.Input.Hide();
            }
            Bind();
        }
        /// <summary>
        /// Iterates a copy because both paths remove from local.
        /// </summary>
        private static void ClearLocal(bool notify)
        {
            List<Entry> entries = new List<Entry>(local.Values);
            foreach (Entry entry in entries)
                if (notify) Release(entry);
                else RemoveLocal(entry);
        }

        /// <summary>
        /// Prefix on ResetZDO and OnDestroy, so the ZDO is read before the view drops it.
        /// </summary>
        private static void Unloaded(ZNetView __instance) { Destroyed(__instance.GetZDO()); }
        private static void Destroyed(ZDO data)
        {
            if (data == null) return;
            Entry entry;
            if (server.Count != 0 && server.TryGetValue(data.m_uid, out entry) && ReferenceEquals(entry.Data, data))
                RemoveServer(entry, true);
            if (local.Count != 0 && local.TryGetValue(data.m_uid, out entry) && ReferenceEquals(entry.Data, data))
                Release(entry);
        }
        /// <summary>
        /// Only granted server sessions are checked; a changed owner revision cancels the session
        /// even if the owner uid matches.
        /// </summary>
        private static void OwnerChanged(ZDO data)
        {
            if (data == null) return;
            Entry entry;
            if (server.Count != 0 && server.TryGetValue(data.m_uid, out entry) &&
                ReferenceEquals(entry.Data, data) && entry.Granted &&
                (data.GetOwner() != entry.Peer.m_uid ||
                 data.OwnerRevision != entry.Revision)) RemoveServer(entry, true);
        }
        /// <summary>
        /// Used when only the object id is known.
        /// </summary>
        private static void DestroyedId(ZDOID id)
        {
            Entry entry;
            if (server.TryGetValue(id, out entry)) RemoveServer(entry, true);
        }
        /// <summary>
        /// Drops the connection's link and its server sessions without messages. Losing the server
        /// also drops every client session silently.
        /// </summary>
        private static void Disconnected(ZNetPeer peer)
        {
            if (peer == null) return;
            if (peer.m_rpc != null) links.Remove(peer.m_rpc);
            List<Entry> entries = new List<Entry>();
            foreach (Entry entry in server.Values)
                if (ReferenceEquals(entry.Peer, peer)) entries.Add(entry);
            foreach (Entry entry in entries) RemoveServer(entry, false);
            if (peer.m_server) ClearLocal(false);
        }

        private static bool Finite(Vector3 value)
        {
            return PlayerSimulation.AuthorityController.Finite(value);
        }
        private static bool Identity(Entry entry)
        {
            return entry.Data.IsValid() && entry.Data.m_uid.Equals(entry.Id);
        }
        /// <summary>
        /// Fails for a missing or dead player. 0.01 is the squared 0.1-metre limit around the
        /// anchor.
        /// </summary>
        private static bool Here(Entry entry)
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return false;
            Vector3 position = Player.m_localPlayer.transform.position;
            return Finite(position) && (position - entry.Anchor).sqrMagnitude <= 0.01f;
        }
        private static void Notice(string text)
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "TooManyLags: " + text, 0, null);
        }
        /// <summary>
        /// Prefix on ZNet.Shutdown.
        /// </summary>
        private static void Shutdown() { Reset(); }
        /// <summary>
        /// Drops every session without sending messages, then rebinds so all published delegates
        /// become null.
        /// </summary>
        private static void Reset()
        {
            ClearLocal(false);
            List<Entry> entries = new List<Entry>(server.Values);
            foreach (Entry entry in entries) RemoveServer(entry, false);
            links.Clear();
            editors.Clear();
            preparing.Clear();
            displayed = null;
            opening = null;
            work.Clear();
            next = 0;
            bypass = false;
            Bind();
        }
    }
}
