/*
 * Puts one Transfer routine and a per-connection ready marker into the delegate slots of the
 * ownership, simulation, tamed-mob and target-event code. Transfer wraps the native SetOwner with
 * optional before and after callbacks, simulation before combat. A peer counts as ready once it
 * has sent mode 11 or 12 on the shared mode RPC. Probe asks the server with 11, and Mode answers
 * 11 with 12 when combat callbacks exist. Stop clears every slot that Start sets and forgets all
 * ready peers.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TooManyLags
{
    // The owner change of a hostile or tamed mob ("in flight"), with the bridge
    // simulation and combat state around it. Peers that answer the flight mode
    // receive combat checkpoints; older peers keep the plain native transfer.
    internal static class MobFlightHandoff
    {
        /// <summary>
        /// ProbeMode asks a peer, and ReadyMode answers it. Either one marks the sender as ready.
        /// </summary>
        private const int ProbeMode = 11, ReadyMode = 12;
        /// <summary>
        /// The four callbacks are filled by other code; a null callback simply skips that step.
        /// </summary>
        internal static Action<ZDO, long> SimulationTransfer;
        internal static Action<ZDO, long> SimulationTransferred;
        internal static Action<ZDO, long> CombatTransfer;
        internal static Action<ZDO, long> CombatTransferred;
        /// <summary>
        /// Weakly keyed by connection, so a mark disappears with its ZRpc. Only the presence of a
        /// key matters, never its value.
        /// </summary>
        private static ConditionalWeakTable<ZRpc, object> ready = new ConditionalWeakTable<ZRpc, object>();

        internal static void Start(Assembly obberio)
        {
            Stop();
            ObberioCombatOwnership.FlightConnect = Connect;
            ObberioCombatOwnership.FlightProbe = Probe;
            ObberioCombatOwnership.FlightMode = Mode;
            ObberioCombatOwnership.FlightTransfer = Transfer;
            PlayerSimulation.LocalAgent.FlightTransfer = Transfer;
            TamedMobHandoff.FlightTransfer = Transfer;
            ObberioTargetEvents.FlightAdopt = Adopted;
            PlayerSimulation.TargetEvents.FlightAdopt = Adopted;
            GC.KeepAlive(obberio);
        }

        internal static void Stop()
        {
            ObberioCombatOwnership.FlightConnect = null;
            ObberioCombatOwnership.FlightProbe = null;
            ObberioCombatOwnership.FlightMode = null;
            ObberioCombatOwnership.FlightTransfer = null;
            PlayerSimulation.LocalAgent.FlightTransfer = null;
            TamedMobHandoff.FlightTransfer = null;
            ObberioTargetEvents.FlightAdopt = null;
            PlayerSimulation.TargetEvents.FlightAdopt = null;
            ready = new ConditionalWeakTable<ZRpc, object>();
        }

        // Harmony patches this method by name (MobObserverHandoff).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Transfer(ZDO data, long destination)
        {
            // Before-callbacks run while this peer still owns the ZDO at its old revision, so
            // capture sees the pre-change state. After-callbacks see the new owner and revision.
            if (SimulationTransfer != null) SimulationTransfer(data, destination);
            if (CombatTransfer != null) CombatTransfer(data, destination);
            data.SetOwner(destination);
            if (SimulationTransferred != null) SimulationTransferred(data, destination);
            if (CombatTransferred != null) CombatTransferred(data, destination);
        }

        internal static bool Ready(ZNetPeer peer)
        {
            object value;
            return peer != null && peer.m_rpc != null && ready.TryGetValue(peer.m_rpc, out value);
        }

        private static void Connect(ZNetPeer peer)
        {
            // A reconnect clears any stale ready mark before the state RPC is registered on the
            // new connection.
            ready.Remove(peer.m_rpc);
            MobCombatState.Connect(peer);
        }

        private static void Probe(ZNetPeer server)
        {
            // Probes only when combat callbacks are wired and the server connection is usable.
            if (CombatTransferred != null && server != null && server.IsReady() && server.m_rpc != null)
                server.m_rpc.Invoke("TooManyLags_AI_Mode", ProbeMode);
        }

        // Modes 1-7 belong to AI ownership and 8-10 to the target boundary.
        private static bool Mode(ZNetPeer peer, int mode)
        {
            // Other modes return false so their own handlers can take them.
            if (mode != ProbeMode && mode != ReadyMode)
                return false;
            ready.GetOrCreateValue(peer.m_rpc);
            // Only a probe is answered. A mode 12 reply never triggers another reply, so the
            // exchange can't loop.
            if (mode == ProbeMode && CombatTransferred != null)
                peer.m_rpc.Invoke("TooManyLags_AI_Mode", ReadyMode);
            return true;
        }

        // The new owner adopted the previous target: the flight has landed here.
        private static void Adopted(BaseAI ai, Character target)
        {
            ZNetView view = ai ? ai.GetComponent<ZNetView>() : null;
            ZDO data = view && view.IsValid() ? view.GetZDO() : null;
            // Passes this peer's own session ID as the destination when it already owns the ZDO,
            // which lets a combat handler treat the flight as arriving here.
            if (data != null && data.IsOwner() && CombatTransferred != null)
                CombatTransferred(data, ZDOMan.GetSessionID());
            GC.KeepAlive(target);
        }
    }
}
