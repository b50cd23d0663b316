/*
 * Moves a mob's status effects along with an owner change and forwards damage that still reaches
 * the old owner during the handover. BeforeTransfer records an outgoing Flight keyed by ZDOID and,
 * when the next hop has answered the flight mode, captures a payload. CompleteTransfer then sends
 * that payload over a per-peer RPC, relinquishes the effects locally and renews the outgoing
 * window. Receive either forwards the message toward its destination (the server only) or stores
 * an incoming Flight, which Land restores once this peer owns the ZDO at the sent revision.
 * Replicated retries those landings after each ZDO data batch. Connect registers the RPC only
 * after a successful Start, because it returns while hooks is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    // Carries a mob's status effects across a flight owner change: the source
    // captures them before the owner changes, sends the checkpoint and then
    // relinquishes them; the new owner restores them once it owns the revision.
    // For a few seconds the source forwards damage that still reaches it.
    internal static class MobCombatState
    {
        /// <summary>
        /// Registered on each peer in Connect and invoked in Send, so sender and receiver must use
        /// this same name.
        /// </summary>
        private const string StateRpc = "TooManyLags_AI_CombatState";
        /// <summary>
        /// One pending handover. Outgoing entries fill Data, Actor, Destination, Revision (the
        /// owner revision before SetOwner) and Payload. Incoming entries fill only Destination,
        /// Revision (the expected revision after the change), Payload and Until.
        /// </summary>
        private sealed class Flight
        {
            internal ZDO Data;
            internal Character Actor;
            internal long Destination;
            internal uint Revision;
            internal byte[] Payload;
            /// <summary>
            /// Realtime deadline in seconds: 5 s for outgoing entries (renewed by CompleteTransfer)
            /// and 10 s for incoming ones.
            /// </summary>
            internal double Until;
        }
        /// <summary>
        /// A later BeforeTransfer for the same ZDOID replaces the earlier entry. Stale entries are
        /// removed lazily by Late.
        /// </summary>
        private static readonly Dictionary<ZDOID, Flight> outgoing = new Dictionary<ZDOID, Flight>();
        private static readonly Dictionary<ZDOID, Flight> incoming = new Dictionary<ZDOID, Flight>();
        /// <summary>
        /// Snapshot of incoming keys, so Land and expiry can remove entries while Replicated
        /// iterates.
        /// </summary>
        private static readonly List<ZDOID> scratch = new List<ZDOID>();
        private static Harmony hooks;

        internal static void Start(Assembly obberio)
        {
            // Stopping first means a repeated Start never stacks patches or keeps old flights.
            Stop();
            try
            {
                MobStatusState.Initialize();
                hooks = new Harmony("botanic.toomanylags.fgnaddon.mobcombatstate");
                // Postfix on ZDOMan.RPC_ZDOData: a state message can arrive before the ownership
                // change is replicated here, so each data batch retries pending landings.
                hooks.Patch(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                    postfix: new HarmonyMethod(typeof(MobCombatState), nameof(Replicated)));
                // Prefix on Character.RPC_Damage lets LateDamage redirect hits that still arrive
                // at the previous owner.
                hooks.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                    prefix: new HarmonyMethod(typeof(MobCombatState), nameof(LateDamage)));
            }
            catch (Exception error)
            {
                // Undoes any partial patching and leaves hooks null, which turns CanCheckpoint,
                // HandlesLateDamage, Connect, BeforeTransfer and CompleteTransfer into no-ops.
                Stop();
                Plugin.Warn("Mob combat state transfer unavailable: " + error.GetBaseException().Message);
            }
            GC.KeepAlive(obberio);
        }

        internal static void Stop()
        {
            hooks?.UnpatchSelf();
            hooks = null;
            MobStatusState.Stop();
            outgoing.Clear();
            incoming.Clear();
        }

        internal static bool CanCheckpoint(ZNetPeer server)
        {
            // Requires both installed hooks and a server peer that has answered the flight mode.
            return hooks != null && MobFlightHandoff.Ready(server);
        }

        internal static bool HandlesLateDamage(ZDO data)
        {
            // Late may also drop a stale entry as a side effect, so this call is not read-only.
            return hooks != null && Late(data) != null;
        }

        internal static void Connect(ZNetPeer peer)
        {
            if (hooks == null || peer == null || peer.m_rpc == null)
                return;
            // The handler closes over peer, so Receive knows the sender and never forwards a
            // message back to it. Exceptions are logged rather than thrown into the RPC layer.
            peer.m_rpc.Register<ZDOID, ZPackage>(StateRpc, (ZRpc rpc, ZDOID id, ZPackage payload) =>
            {
                try
                {
                    Receive(peer, id, payload);
                }
                catch (Exception error)
                {
                    Plugin.Warn("Mob combat state not restored: " + error.GetBaseException().Message);
                }
            });
        }

        internal static void BeforeTransfer(ZDO data, long destination)
        {
            // Only the current local owner may start a flight, and only toward a real, different
            // owner.
            if (hooks == null || data == null || !data.IsValid() || !data.IsOwner() ||
                destination == 0 || destination == data.GetOwner() || !ZNet.instance)
                return;
            Flight flight = new Flight
            {
                Data = data,
                Actor = Actor(data),
                Destination = destination,
                Revision = data.OwnerRevision,
                Until = Time.realtimeSinceStartupAsDouble + 5
            };
            // The flight is recorded before capture, so late-damage forwarding still works when
            // capture fails or the relay isn't ready. In that case Payload stays null and only the
            // native transfer moves state.
            outgoing[data.m_uid] = flight;
            try
            {
                // Capture only when the next hop (the server for clients) has answered the flight
                // mode; otherwise nothing could receive the checkpoint.
                if (flight.Actor && MobFlightHandoff.Ready(Relay(destination)))
                    flight.Payload = MobStatusState.Capture(flight.Actor);
            }
            catch (Exception error)
            {
                Plugin.Warn("Mob combat state not captured; native transfer retained: " +
                    error.GetBaseException().Message);
            }
        }

        internal static void CompleteTransfer(ZDO data, long destination)
        {
            if (hooks == null || data == null)
                return;
            try
            {
                // Runs after SetOwner. When the mob came to this peer, a payload that arrived
                // earlier may now be restorable.
                if (destination == ZDOMan.GetSessionID())
                {
                    Land(data);
                    return;
                }
                // Late accepts only exactly one owner change since BeforeTransfer. Example:
                // recorded revision 7, now 8 with the owner equal to Destination, so the flight is
                // kept and revision 8 is sent.
                Flight flight = Late(data);
                if (flight == null)
                    return;
                // Renewing the deadline keeps late damage forwarded for 5 s after the change
                // itself.
                flight.Until = Time.realtimeSinceStartupAsDouble + 5;
                if (flight.Payload == null)
                    return;
                Send(Relay(destination), data.m_uid, destination, data.OwnerRevision, flight.Payload);
                MobStatusState.Relinquish(flight.Actor, flight.Payload, destination);
                // Clearing the payload stops a second CompleteTransfer from resending or
                // relinquishing again.
                flight.Payload = null;
            }
            catch (Exception error)
            {
                Plugin.Warn("Mob combat state not transferred: " + error.GetBaseException().Message);
            }
        }

        // Clients reach every destination through the server.
        private static ZNetPeer Relay(long destination)
        {
            return ZNet.instance.IsServer()
                ? ZNet.instance.GetPeer(destination)
                : ZNet.instance.GetServerPeer();
        }

        private static void Send(ZNetPeer peer, ZDOID id, long destination, long revision, byte[] state)
        {
            // Write order (destination, revision, state) must match Receive's read order.
            ZPackage package = new ZPackage();
            package.Write(destination);
            package.Write(revision);
            package.Write(state);
            peer.m_rpc.Invoke(StateRpc, id, package);
        }

        private static Character Actor(ZDO data)
        {
            // The scene instance must hold this exact ZDO object. Players are excluded, so only
            // non-player characters carry combat state; no scene means null.
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            Character actor = view && view.IsValid() && ReferenceEquals(view.GetZDO(), data)
                ? view.GetComponent<Character>()
                : null;
            return actor && !(actor is Player) ? actor : null;
        }

        private static Flight Late(ZDO data)
        {
            Flight flight;
            if (data == null || !outgoing.TryGetValue(data.m_uid, out flight))
                return null;
            // A flight is live only for the same ZDO object, owned by the destination, exactly one
            // revision later and before Until. Anything else, such as a further change to revision
            // 9, removes the entry.
            if (ReferenceEquals(flight.Data, data) && data.IsValid() &&
                data.GetOwner() == flight.Destination &&
                data.OwnerRevision == flight.Revision + 1u &&
                Time.realtimeSinceStartupAsDouble < flight.Until)
                return flight;
            outgoing.Remove(data.m_uid);
            return null;
        }

        private static void Receive(ZNetPeer peer, ZDOID id, ZPackage payload)
        {
            long destination = payload.ReadLong();
            long revision = payload.ReadLong();
            byte[] state = payload.ReadByteArray();
            // Messages with a revision outside 1..65535 or with no ZDO manager are ignored.
            if (id.IsNone() || revision <= 0 || revision > ushort.MaxValue || ZDOMan.instance == null)
                return;
            if (destination != ZDOMan.GetSessionID())
            {
                // Only the server forwards, never back to the sender, and only to a ready peer
                // that answered the flight mode. A client drops messages addressed to someone
                // else.
                ZNetPeer next = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(destination) : null;
                if (next != null && !ReferenceEquals(next, peer) && next.IsReady() && MobFlightHandoff.Ready(next))
                    Send(next, id, destination, revision, state);
                return;
            }
            // Stored before the ZDO lookup and overwriting any earlier message for this id, so a
            // landing that can't happen yet is retried by CompleteTransfer or Replicated for up to
            // 10 s.
            incoming[id] = new Flight
            {
                Destination = destination,
                Revision = (uint)revision,
                Payload = state,
                Until = Time.realtimeSinceStartupAsDouble + 10
            };
            ZDO data = ZDOMan.instance.GetZDO(id);
            if (data != null)
                Land(data);
        }

        private static void Land(ZDO data)
        {
            Flight flight;
            if (!incoming.TryGetValue(data.m_uid, out flight))
                return;
            // The entry is dropped when the ZDO is invalid, its revision has already passed the
            // sent one, or the deadline expired. Example: sent 8, local 9, so it is dropped.
            if (!data.IsValid() || data.OwnerRevision > flight.Revision ||
                Time.realtimeSinceStartupAsDouble > flight.Until)
            {
                incoming.Remove(data.m_uid);
                return;
            }
            Character actor = Actor(data);
            // Otherwise it waits: not yet owner, revision still earlier (local 7 against sent 8),
            // or actor not spawned. It is removed before Restore, so it is restored at most once.
            if (!data.IsOwner() || data.OwnerRevision != flight.Revision || !actor)
                return;
            incoming.Remove(data.m_uid);
            MobStatusState.Restore(actor, flight.Payload);
        }

        private static void Replicated()
        {
            if (incoming.Count == 0 || ZDOMan.instance == null)
                return;
            try
            {
                // References are refreshed before any restore in this batch.
                MobStatusState.RefreshReferences();
                scratch.Clear();
                scratch.AddRange(incoming.Keys);
                foreach (ZDOID id in scratch)
                {
                    ZDO data = ZDOMan.instance.GetZDO(id);
                    // Entries whose ZDO isn't known yet are kept until their deadline, then
                    // removed.
                    if (data != null)
                        Land(data);
                    else if (Time.realtimeSinceStartupAsDouble > incoming[id].Until)
                        incoming.Remove(id);
                }
            }
            catch (Exception error)
            {
                // Clearing every pending entry means one failure is logged once instead of being
                // hit again on each later batch.
                incoming.Clear();
                Plugin.Warn("Mob combat state not restored: " + error.GetBaseException().Message);
            }
            finally
            {
                scratch.Clear();
            }
        }

        private static bool LateDamage(Character __instance, HitData hit, bool __runOriginal)
        {
            // Keeps another prefix's decision to skip the native handler.
            if (!__runOriginal)
                return false;
            if (outgoing.Count == 0 || !__instance || hit == null)
                return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only a non-owner view with a live flight forwards. The hit is resent to the new
            // owner as RPC_Damage, and returning false skips local handling. Returning true leaves
            // native damage unchanged.
            Flight flight = view && view.IsValid() && !view.IsOwner() ? Late(view.GetZDO()) : null;
            if (flight == null)
                return true;
            view.InvokeRPC(flight.Destination, "RPC_Damage", hit);
            return false;
        }
    }
}
