/*
 * Negotiates a per-connection session between a dedicated server and its clients over one named
 * RPC, queues routed RPC requests aimed at managed objects until their owner can act on them, and
 * lets the server take ownership of static structures near connected peers. On the client,
 * ServerSession.Poll keeps asking the server with flags -1 until a reply arrives; the server
 * answers with its flag bits, and the client decodes them into Plugin settings. RequestRouter
 * keeps one FIFO queue per object id. It delivers queued packets once the owner's replicated
 * record carries the current owner revision, and it denies stale inventory requests after five
 * seconds. StaticBuildings.Begin must run before Manage, because Manage only considers objects
 * inside the zones that Begin collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace TooManyLags;

internal static class ServerSession {
	const string RpcName = "TooManyLags_ServerSession_1";

	static ZNet? current;
	static ZNetPeer? source;
	static ZRpc? socket;
	static bool known;
	static bool visualKnown;
	static int attempts;
	static double retryAt;

	internal static void Connect(ZNetPeer peer) {
		if (peer == null || peer.m_rpc == null) return;
		// A new server peer invalidates any session applied for an earlier connection.
		if (peer.m_server && !object.ReferenceEquals(source, peer)) Reset();
		// Captured by the handler below, so the once-per-second reply limit applies separately to
		// each registered peer.
		double nextRequest = double.NegativeInfinity;
		peer.m_rpc.Register<int, int>(RpcName, delegate(ZRpc rpc, int version, int flags) {
			ZNet network = ZNet.instance;
			// Replies are accepted only for protocol versions 1 and 2, on the same RPC object,
			// from a peer that the network still maps to this uid.
			if (version != 1 && version != 2 || !network || !peer.IsReady() || !object.ReferenceEquals(rpc, peer.m_rpc) || !object.ReferenceEquals(network.GetPeer(peer.m_uid), peer)) return;
			if (network.IsDedicated()) {
				// On a dedicated server, only request packets (flags -1) are answered.
				if (flags != -1 || Time.realtimeSinceStartupAsDouble < nextRequest) return;
				nextRequest = Time.realtimeSinceStartupAsDouble + 1;
				Send(peer, version);
				return;
			}
			// Rejects undefined bits: version 2 allows mask 31, and version 1 allows 23, which
			// excludes bit 8. Bits 2, 4 and 8 also require bit 1. For example, flags 6 is dropped
			// because bit 1 is missing.
			if (!peer.m_server || !object.ReferenceEquals(network.GetServerPeer(), peer) || flags < 0 || (flags & ~(version == 2 ? 31 : 23)) != 0 || (flags & 6) != 0 && (flags & 1) == 0 || (flags & 8) != 0 && (flags & 1) == 0) return;
			bool unchanged = object.ReferenceEquals(current, network) && object.ReferenceEquals(source, peer) && object.ReferenceEquals(socket, rpc);
			// The session is already applied for this connection, so a later version-2 reply can
			// only add the visual part, and does so once.
			if (unchanged && known) {
				if (version == 2 && !visualKnown) {
					visualKnown = true;
					Plugin.ApplyVisualSession((flags & 8) != 0);
				}
				return;
			}
			if (!unchanged) Reset();
			current = network;
			source = peer;
			socket = rpc;
			known = true;
			// A version-1 reply with flags 0 needs no visual answer, so polling stops.
			visualKnown = version == 2 || flags == 0;
			try {
				// Example: flags 3 gives (true, true, true, false), because bit 4 is clear and the
				// third argument is its inverse.
				Plugin.ApplyServerSession((flags & 1) != 0, (flags & 2) != 0, (flags & 4) == 0, (flags & 16) != 0);
				if (version == 2) Plugin.ApplyVisualSession((flags & 8) != 0);
			} catch (Exception error) {
				// On failure, the client session is cleared so the native behaviour stays in
				// effect.
				Plugin.ClearClientSession();
				Plugin.Report("Server-controlled startup failed; native ownership retained. " + error.GetBaseException().Message);
			}
		});
	}

	internal static void Ready(ZNetPeer peer) {
		if (ZNet.instance && ZNet.instance.IsDedicated() && peer != null && peer.IsReady()) Send(peer);
	}

	/// <summary>
	/// Version 2 sends the visual flag set, and version 1 sends the plain session flags. Send
	/// errors are ignored.
	/// </summary>
	static void Send(ZNetPeer peer, int version = 1) {
		try {
			if (peer.m_rpc != null) peer.m_rpc.Invoke(RpcName, version, version == 2 ? Plugin.VisualSessionFlags() : Plugin.SessionFlags());
		} catch (Exception) {
		}
	}

	/// <summary>
	/// Runs on clients only. Requests are retried every 2 seconds, up to 15 attempts.
	/// </summary>
	internal static void Poll() {
		if (known && visualKnown) return;
		ZNet network = ZNet.instance;
		if (!network || network.IsServer()) return;
		ZNetPeer? peer = network.GetServerPeer();
		if (peer == null || !peer.IsReady() || peer.m_rpc == null) {
			// Without a ready server peer, any session from the lost connection is dropped.
			if (current != null) Reset();
			return;
		}
		// A changed network, peer or RPC object starts a fresh attempt cycle that may send
		// immediately.
		if (!object.ReferenceEquals(current, network) || !object.ReferenceEquals(source, peer) || !object.ReferenceEquals(socket, peer.m_rpc)) {
			Reset();
			current = network;
			source = peer;
			socket = peer.m_rpc;
			retryAt = double.NegativeInfinity;
		}
		if (attempts >= 15 || Time.realtimeSinceStartupAsDouble < retryAt) return;
		retryAt = Time.realtimeSinceStartupAsDouble + 2;
		++attempts;
		try {
			// Attempts 1 and 2 ask for version 2. Later attempts fall back to version 1 unless the
			// server session is already known. Flags -1 marks a request.
			socket!.Invoke(RpcName, attempts <= 2 || known ? 2 : 1, -1);
		} catch (Exception) {
		}
	}

	/// <summary>
	/// Returns to the unconnected state and resets the retry counter and timer.
	/// </summary>
	internal static void Reset() {
		Plugin.ClearClientSession();
		current = null;
		source = null;
		socket = null;
		known = visualKnown = false;
		attempts = 0;
		retryAt = 0;
	}
}


internal sealed class RequestRouter {
	/// <summary>
	/// Seconds a cancellable request may wait in a queue before it is denied.
	/// </summary>
	internal const float InventoryRequestLifetime = 5;
	internal static readonly int Pick = StringExtensionMethods.GetStableHashCode("RPC_Pick");
	static readonly int open = StringExtensionMethods.GetStableHashCode("RPC_RequestOpen");
	static readonly int stack = StringExtensionMethods.GetStableHashCode("RPC_RequestStack");
	static readonly int take = StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll");

	/// <summary>
	/// Wraps exceptions thrown by the native handler so callers can tell them apart from router
	/// faults and rethrow them with the original stack.
	/// </summary>
	sealed class DispatchFailure(Exception error) : Exception {
		internal readonly ExceptionDispatchInfo Original = ExceptionDispatchInfo.Capture(error);
	}
	sealed class QueuedRequest { internal ZRoutedRpc.RoutedRPCData Packet = null!; internal float At; internal bool Cancellable; }
	/// <summary>
	/// One object's pending requests. SentTo and SentRevision remember the last forced send so that
	/// Force does not repeat it for the same owner and revision.
	/// </summary>
	sealed class Waiting {
		internal AuthorityController.NativeNode Node = null!;
		internal readonly Queue<QueuedRequest> Requests = new();
		internal long SentTo;
		internal ushort SentRevision;
		internal float NextExpiry = float.PositiveInfinity;
	}

	readonly AuthorityController controller;
	readonly Dictionary<ZDOID, Waiting> waiting = new();
	readonly List<Waiting> scratch = new();
	readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> handle;
	readonly Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> route;
	readonly Func<ZDOMan, long, ZDO, bool> knows;
	/// <summary>
	/// dispatching keeps TryHandle from intercepting packets the router is delivering itself;
	/// flushing blocks re-entrant flushes.
	/// </summary>
	bool dispatching, flushing;
	/// <summary>
	/// Optional extra test that a recipient must also pass before delivery.
	/// </summary>
	internal static Func<ZDOMan, long, ZDO, bool>? RecipientReady { get; set; }

	internal RequestRouter(AuthorityController controller) {
		this.controller = controller;
		// handle runs a packet locally, and route forwards it to a remote peer.
		handle = AccessTools.MethodDelegate<Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC"));
		route = AccessTools.MethodDelegate<Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC"));
		knows = BindKnowledge();
	}

	/// <summary>
	/// Counts only when the queue belongs to this node instance, not to an older node with the same
	/// id.
	/// </summary>
	internal int PendingRequests(AuthorityController.NativeNode node) => waiting.TryGetValue(node.Id, out Waiting? entry) && object.ReferenceEquals(entry.Node, node) ? entry.Requests.Count : 0;
	/// <summary>
	/// Returns true when the router takes the packet (delivered or queued), and false to let native
	/// handling continue.
	/// </summary>
	internal bool TryHandle(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData data, bool local) {
		if (dispatching || controller.SendingInventory || !controller.IsActive || data == null || data.m_targetPeerID == 0 || data.m_targetZDO.IsNone()) return false;
		try {
			AuthorityController.NativeNode? node = controller.RequestNode(data.m_targetZDO, data.m_methodHash);
			if (node == null) return false;
			node.Refilled(data.m_methodHash);
			long owner = node.Data.GetOwner();
			bool available = controller.AvailableOwner(owner, node.Data.GetPosition());
			// An unavailable owner is waited for only for inventory requests that can later be
			// denied.
			if (!available && ResponseName(data.m_methodHash) == null) return false;
			// An existing queue receives the packet so ordering per object is preserved.
			if (waiting.TryGetValue(node.Id, out Waiting? entry)) { Hold(entry, Copy(data)); return true; }
			bool pendingTransfer = controller.TransferPending(node.Data);
			if (available && !pendingTransfer && owner == data.m_targetPeerID) {
				// If the addressed owner can already act on the packet, native routing is left to
				// handle it. For the server, that means a local call with an instance present; for
				// a remote owner, it must hold the current owner revision.
				if (owner == controller.Server ? local && !node.AwaitingInstance : Knows(owner, node.Data)) return false;
			}
			// A separate packet object whose target can be rewritten without altering the caller's
			// data.
			ZRoutedRpc.RoutedRPCData packet = Copy(data);
			if (available && !pendingTransfer && Deliver(rpc, node, packet, owner)) return true;
			entry = new Waiting { Node = node };
			waiting.Add(node.Id, entry);
			Hold(entry, packet);
			// Pushes the object to its owner so the owner learns the current ownership.
			if (available) Force(entry, owner);
			return true;
		} catch (DispatchFailure wrapped) {
			wrapped.Original.Throw();
			// Unreachable after Throw; satisfies the compiler's flow analysis.
			throw;
		} catch (Exception error) {
			// Router errors are reported and native handling takes over.
			controller.RouterFault(error);
			return false;
		}
	}

	internal void Flush() {
		if (flushing || waiting.Count == 0 || ZDOMan.instance == null || ZRoutedRpc.instance == null || !ZNet.instance) return;
		flushing = true;
		try {
			scratch.Clear();
			// Iterates over a snapshot, because FlushEntry can remove entries from the dictionary.
			foreach (Waiting entry in waiting.Values) scratch.Add(entry);
			foreach (Waiting entry in scratch) FlushEntry(entry);
		} catch (Exception error) {
			controller.RouterFault(error);
		} finally {
			scratch.Clear();
			flushing = false;
		}
	}

	internal void Flush(ZDOID id) {
		if (flushing || waiting.Count == 0 || ZDOMan.instance == null || ZRoutedRpc.instance == null || !ZNet.instance || !waiting.TryGetValue(id, out Waiting? entry)) return;
		flushing = true;
		try { FlushEntry(entry); } catch (Exception error) { controller.RouterFault(error); } finally { flushing = false; }
	}
	bool Current(Waiting entry) => waiting.TryGetValue(entry.Node.Id, out Waiting? current) && object.ReferenceEquals(current, entry);

	/// <summary>
	/// Steps in order: drop queues for removed nodes, expire stale requests, then wait for any
	/// transfer, an available owner, the server instance or the remote owner's knowledge. Only then
	/// are queued packets delivered.
	/// </summary>
	void FlushEntry(Waiting entry) {
		if (!Current(entry)) return;
		AuthorityController.NativeNode node = entry.Node;
		if (node.Removed || !node.Identity()) { Remove(node); return; }
		Expire(entry);
		if (!Current(entry)) return;
		if (entry.Requests.Count == 0) { Finish(entry); return; }
		if (controller.IsActive && controller.TransferPending(node.Data)) return;
		long owner = node.Data.GetOwner();
		if (!controller.AvailableOwner(owner, node.Data.GetPosition())) return;
		if (owner == controller.Server && node.AwaitingInstance) return;
		// Re-forces only when owner or revision changed since the last forced send.
		if (owner != controller.Server && !Knows(owner, node.Data)) { Force(entry, owner); return; }
		while (entry.Requests.Count != 0 && !node.Removed) {
			ZRoutedRpc.RoutedRPCData packet = entry.Requests.Dequeue().Packet;
			// A delivery fault is reported without stopping the remaining packets.
			try { Deliver(ZRoutedRpc.instance, node, packet, owner); }
			catch (DispatchFailure fault) { controller.RequestFault(fault.Original.SourceException); }
			// If the owner changed during dispatch, the remaining packets stay queued for the new
			// owner.
			if (node.Removed || node.Data.GetOwner() != owner) break;
		}
		if (entry.Requests.Count == 0) Finish(entry);
	}

	void Finish(Waiting entry) {
		if (!Current(entry)) return;
		waiting.Remove(entry.Node.Id);
		controller.RequestFinished(entry.Node);
	}

	bool Deliver(ZRoutedRpc rpc, AuthorityController.NativeNode node, ZRoutedRpc.RoutedRPCData request, long target) {
		// Returns false without sending while the target cannot act on the packet yet.
		if (target == controller.Server && node.AwaitingInstance || target != controller.Server && !Knows(target, node.Data)) return false;
		request.m_targetPeerID = target;
		// Rewinds the parameter buffer so the handler reads the packet from the start.
		request.m_parameters.SetPos(0);
		node.Refilled(request.m_methodHash);
		dispatching = true;
		try {
			if (target == controller.Server) handle(rpc, request); else route(rpc, request);
		} catch (Exception error) {
			throw new DispatchFailure(error);
		} finally {
			dispatching = false;
		}
		return true;
	}

	static ZRoutedRpc.RoutedRPCData Copy(ZRoutedRpc.RoutedRPCData data) => new() {
		m_msgID = data.m_msgID,
		m_senderPeerID = data.m_senderPeerID,
		m_targetPeerID = data.m_targetPeerID,
		m_targetZDO = data.m_targetZDO,
		m_methodHash = data.m_methodHash,
		m_parameters = new ZPackage(data.m_parameters.GetArray())
	};

	/// <summary>
	/// True only when the peer's replicated copy of the object has the same owner revision, and any
	/// RecipientReady check also passes.
	/// </summary>
	bool Knows(long target, ZDO data) => knows(ZDOMan.instance, target, data) && (RecipientReady == null || RecipientReady(ZDOMan.instance, target, data));

	/// <summary>
	/// Queues a forwarded request unconditionally, then tries to deliver that object's queue at
	/// once.
	/// </summary>
	internal void Forwarded(ZRoutedRpc.RoutedRPCData request) {
		AuthorityController.NativeNode? node = controller.RequestNode(request.m_targetZDO, request.m_methodHash);
		if (node == null) return;
		controller.RequireRecipient(node);
		if (!waiting.TryGetValue(node.Id, out Waiting? entry)) { entry = new Waiting { Node = node }; waiting.Add(node.Id, entry); }
		node.Refilled(request.m_methodHash);
		Hold(entry, Copy(request));
		Flush(node.Id);
	}

	static void Hold(Waiting entry, ZRoutedRpc.RoutedRPCData request) {
		float now = Time.unscaledTime;
		int method = request.m_methodHash;
		// Pick counts as cancellable only while the node awaits its instance. Pick has no response
		// name, so an expired Pick is dropped silently.
		bool cancellable = method == open || method == stack || method == take ||
			entry.Node.AwaitingInstance && method == Pick;
		entry.Requests.Enqueue(new QueuedRequest {
			Packet = request,
			At = now,
			Cancellable = cancellable
		});
		if (cancellable) entry.NextExpiry = Math.Min(entry.NextExpiry, now + InventoryRequestLifetime);
	}

	/// <summary>
	/// Rotates through the queue exactly once so surviving requests keep their order. NextExpiry is
	/// rebuilt from the survivors. Example: At 10 and now 16 gives age 6, which is at least 5, so
	/// the request is denied. A time earlier than At also counts as expired.
	/// </summary>
	void Expire(Waiting entry) {
		float now = Time.unscaledTime;
		if (now < entry.NextExpiry) return;
		entry.NextExpiry = float.PositiveInfinity;
		for (int count = entry.Requests.Count, index = 0; index < count; ++index) {
			QueuedRequest request = entry.Requests.Dequeue();
			int method = request.Packet.m_methodHash;
			string? response = ResponseName(method);
			if (!request.Cancellable || (now >= request.At && now - request.At < InventoryRequestLifetime)) {
				entry.Requests.Enqueue(request);
				if (request.Cancellable) entry.NextExpiry = Math.Min(entry.NextExpiry, request.At + InventoryRequestLifetime);
				continue;
			}
			Deny(entry.Node, request.Packet, response);
		}
	}

	static string? ResponseName(int method) =>
		method == open ? "RPC_OpenResponse" :
		method == stack ? "RPC_StackResponse" :
		method == take ? "RPC_TakeAllResponse" :
		null;

	void Deny(AuthorityController.NativeNode node, ZRoutedRpc.RoutedRPCData request, string? response) {
		// Only inventory requests have a response, and only a ready sender receives one.
		if (response == null || !ZNet.instance || ZRoutedRpc.instance == null) return;
		ZNetPeer? peer = ZNet.instance.GetPeer(request.m_senderPeerID);
		if (peer == null || !peer.IsReady()) return;
		// The response carries false, which tells the requesting client its request was refused.
		try { ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, node.Id, response, false); } catch (Exception error) { controller.RequestFault(error); }
	}

	/// <summary>
	/// Denies every queued request and empties the queue.
	/// </summary>
	void Cancel(Waiting entry) {
		foreach (QueuedRequest request in entry.Requests) Deny(entry.Node, request.Packet, ResponseName(request.Packet.m_methodHash));
		entry.Requests.Clear();
	}

	/// <summary>
	/// Skips the send if this owner and revision were already forced.
	/// </summary>
	static void Force(Waiting entry, long target) {
		if (entry.SentTo == target && entry.SentRevision == entry.Node.Data.OwnerRevision) return;
		entry.SentTo = target;
		entry.SentRevision = entry.Node.Data.OwnerRevision;
		ZDOMan.instance.ForceSendZDO(target, entry.Node.Id);
	}

	internal void Remove(AuthorityController.NativeNode node) {
		if (!waiting.TryGetValue(node.Id, out Waiting? entry)) return;
		waiting.Remove(node.Id);
		Cancel(entry);
	}

	internal void Clear() {
		if (waiting.Count == 0) return;
		// Copies the entries before clearing so each queue can still be denied.
		List<Waiting> entries = new(waiting.Values);
		waiting.Clear();
		foreach (Waiting entry in entries) Cancel(entry);
	}

	/// <summary>
	/// Builds a fast check for whether a peer has received the object's current owner revision. It
	/// reads ZDOMan's private per-peer records and throws NotSupportedException if their shape does
	/// not match.
	/// </summary>
	static Func<ZDOMan, long, ZDO, bool> BindKnowledge() {
		MethodInfo method = typeof(ZDOMan).GetMethod("GetPeer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(long) }, null);
		if (method == null) throw new NotSupportedException("Native ZDO peer lookup changed.");
		Type peer = method.ReturnType;
		Type? info = peer.GetNestedType("PeerZDOInfo", BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo? zdos = peer.GetField("m_zdos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		FieldInfo? ownerRevision = info == null ? null : info.GetField("m_ownerRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (zdos == null || ownerRevision == null || ownerRevision.FieldType != typeof(ushort) || zdos.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(ZDOID), info!))
			throw new NotSupportedException("Native owner replication contract changed.");
		DynamicMethod generated = new(
			"BotanicOwnerWasSent",
			typeof(bool),
			new[] { typeof(ZDOMan), typeof(long), typeof(ZDO) },
			typeof(RequestRouter).Module,
			true
		);
		ILGenerator il = generated.GetILGenerator();
		LocalBuilder peerLocal = il.DeclareLocal(peer);
		LocalBuilder infoLocal = il.DeclareLocal(info!);
		Label missing = il.DefineLabel();
		// Emitted logic: peer = GetPeer(target). A null peer returns false, and a missing entry
		// for the object's uid returns false. Otherwise it returns whether the stored owner
		// revision equals the object's OwnerRevision.
		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldarg_1);
		il.Emit(OpCodes.Call, method);
		il.Emit(OpCodes.Stloc, peerLocal);
		il.Emit(OpCodes.Ldloc, peerLocal);
		il.Emit(OpCodes.Brfalse, missing);
		il.Emit(OpCodes.Ldloc, peerLocal);
		il.Emit(OpCodes.Ldfld, zdos);
		il.Emit(OpCodes.Ldarg_2);
		il.Emit(OpCodes.Ldfld, typeof(ZDO).GetField("m_uid")!);
		il.Emit(OpCodes.Ldloca, infoLocal);
		il.Emit(OpCodes.Callvirt, zdos.FieldType.GetMethod("TryGetValue")!);
		il.Emit(OpCodes.Brfalse, missing);
		il.Emit(OpCodes.Ldloca, infoLocal);
		il.Emit(OpCodes.Ldfld, ownerRevision);
		il.Emit(OpCodes.Ldarg_2);
		il.Emit(OpCodes.Call, AccessTools.PropertyGetter(typeof(ZDO), "OwnerRevision"));
		il.Emit(OpCodes.Ceq);
		il.Emit(OpCodes.Ret);
		il.MarkLabel(missing);
		il.Emit(OpCodes.Ldc_I4_0);
		il.Emit(OpCodes.Ret);
		return (Func<ZDOMan, long, ZDO, bool>)generated.CreateDelegate(typeof(Func<ZDOMan, long, ZDO, bool>));
	}
}

/// <summary>
/// Decides whether an object is a static, server-owned structure near a player. Eligible objects
/// may have their ownership moved to the server.
/// </summary>
internal sealed class StaticBuildings {
	sealed class State {
		internal ZDO Data = null!;
		internal ZDOID Id;
		internal WearNTear? Wear;
		internal bool Eligible;
		internal bool Ready;
		internal Vector3 ReadyPosition;
	}

	ZNetScene scene = null!;
	long server;
	int baked;
	bool takeovers;
	readonly Func<bool> takeoversReady;
	/// <summary>
	/// Cached eligibility per prefab hash, so Safe runs on each prefab at most once.
	/// </summary>
	readonly Dictionary<int, bool> prefabs = new();
	readonly List<Vector2s> centers = new();
	/// <summary>
	/// Weakly keyed per view, so state does not keep destroyed views alive.
	/// </summary>
	readonly ConditionalWeakTable<ZNetView, State> states = new();
	internal StaticBuildings(Func<bool> takeoversReady) { this.takeoversReady = takeoversReady; }

	/// <summary>
	/// Records the distinct zones of ready peers with finite reference positions. Manage accepts
	/// only objects in the active area around one of them.
	/// </summary>
	internal void Begin(ZNet network, ZNetScene scene, long server, int baked, bool takeovers) {
		this.scene = scene;
		this.server = server;
		this.baked = baked;
		this.takeovers = takeovers;
		centers.Clear();
		foreach (ZNetPeer peer in network.GetPeers()) {
			if (peer == null || !peer.IsReady() || !Finite(peer.GetRefPos())) continue;
			Vector2s center = ZoneSystem.GetZone(peer.GetRefPos());
			if (!centers.Contains(center)) centers.Add(center);
		}
	}

	/// <summary>
	/// Returns true when the object is a static structure owned by the server, claiming it for the
	/// server if takeovers are allowed.
	/// </summary>
	internal bool Manage(ZDO data) {
		if (centers.Count == 0 || !data.IsValid() || data.m_uid.IsNone() || BakedObjects.IsBaked(data) || baked != 0 && data.GetBool(baked, false)) return false;
		int prefab = data.GetPrefab();
		if (!prefabs.TryGetValue(prefab, out bool eligible)) {
			GameObject candidate = scene.GetPrefab(prefab);
			if (!candidate) return false;
			eligible = Safe(candidate);
			prefabs.Add(prefab, eligible);
		}
		if (!eligible) return false;
		Vector3 position = data.GetPosition();
		if (!Finite(position)) return false;
		bool covered = false;
		foreach (Vector2s center in centers) if (ZNetScene.InActiveArea(position, center)) { covered = true; break; }
		if (!covered) return false;
		ZNetView? view = scene.FindInstance(data);
		if (!view || !view.IsValid() || !view.gameObject.activeInHierarchy || !object.ReferenceEquals(view.GetZDO(), data)) return false;
		Transform transform = view.transform;
		Vector3 actual = transform.position;
		// Rejects parented objects and instances more than 0.05 units from their stored position,
		// since the squared limit is 0.0025.
		if (transform.parent != null || !Finite(actual) || (actual - position).sqrMagnitude > 0.0025f) return false;
		if (!states.TryGetValue(view, out State? state)) {
			state = new State {
				Data = data,
				Id = data.m_uid,
				Wear = view.GetComponent<WearNTear>(),
				Eligible = Safe(view.gameObject)
			};
			states.Add(view, state);
		}
		if (!object.ReferenceEquals(state.Data, data) || state.Id != data.m_uid || !state.Eligible || state.Wear && (!state.Wear.enabled || !state.Wear.m_staticPosition)) return false;
		// Fast path for an object already claimed at this same position.
		if (data.GetOwner() == server && state.Ready && state.ReadyPosition == position) return true;
		if (!takeovers || !data.IsValid() || state.Id != data.m_uid || !view || !view.IsValid() ||
			!object.ReferenceEquals(view.GetZDO(), data) || data.GetPosition() != position) return false;
		if (data.GetOwner() != server) {
			// Ownership is not changed when the owner revision sits at its maximum value, or when
			// the takeover callback reports not ready.
			if (data.OwnerRevision == ushort.MaxValue || !takeoversReady() || !Safe(view.gameObject)) return false;
			data.SetOwner(server);
		}
		state.Ready = true;
		state.ReadyPosition = position;
		return true;
	}

	internal void Remove(ZNetView view) => states.Remove(view);

	/// <summary>
	/// Accepts a persistent, rigidbody-free object that is marked static, either as a WearNTear
	/// with m_staticPosition or as a tree, rock or non-expiring destructible. Every component,
	/// including those of children, must be non-interactive, non-spawning and non-moving, and must
	/// belong to the root's own ZNetView. A caller may pass a gathered component list.
	/// </summary>
	internal static bool Safe(GameObject root, MonoBehaviour[]? components = null) {
		WearNTear? wear = root.GetComponent<WearNTear>();
		ZNetView? view = root.GetComponent<ZNetView>();
		if (!view || !view.m_persistent || root.GetComponentsInChildren<Rigidbody>(true).Length != 0) return false;
		if (root.GetComponent<Projectile>() || PhysicsObjects.FixedSource(root)) return false;
		Destructible? destructible = root.GetComponent<Destructible>();
		bool explicitStatic = wear && wear.m_staticPosition;
		bool natureStatic = root.GetComponent<TreeBase>() || root.GetComponent<MineRock>() || root.GetComponent<MineRock5>() || destructible && destructible.m_ttl <= 0;
		if (!explicitStatic && !natureStatic || wear && !wear.m_staticPosition) return false;
		foreach (MonoBehaviour component in components ?? root.GetComponentsInChildren<MonoBehaviour>(true)) {
			if (!component || component is Interactable || component is Character || component is BaseAI || component is ItemDrop ||
				component is Container || component is ZSyncTransform || component is TreeLog || component is SpawnArea || component is CreatureSpawner || component is SpawnSystem ||
				(component is Destructible d && d.m_ttl > 0 || (component is ZNetView && component != view || component.GetComponentInParent<ZNetView>(true) != view))) return false;
		}
		return true;
	}

	/// <summary>
	/// Rejects NaN and infinite coordinates.
	/// </summary>
	static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
		!float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
}
