/*
 * Checks at startup, through reflection, that every game method and field the mod patches or reads
 * exists with the expected shape, throwing NotSupportedException otherwise. Harmony patches
 * forward game events (ZDO deserialization and ownership changes, connections, shutdown, routed
 * RPCs, container responses, inventory closing) to Plugin.Controller, Plugin.Local, Plugin.Network
 * and RequestRouter. NativeEvents catches any exception from these handlers and reports it to
 * Plugin.Fault. Ownership imports are queued while a ZDO data packet is applied and are replayed
 * as changes once RPC_ZDOData returns. Delegates to round-trip-time and version-match methods in
 * an assembly passed to Bind supply peer latency, and NativeOwnership checks whether an object's
 * prefab and state allow an ownership transfer.
 */
using System; using System.Linq; using System.Reflection;
namespace TooManyLags.PlayerSimulation
{
    internal static class NativeContracts
    {
        /// <summary>
        /// Covers public, private, static and instance members, because most of the patched methods
        /// are non-public.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        internal static void Validate()
        {
            foreach (var name in new[] { "Deserialize", "InternalSetPosition", "SetPrefab", "SetOwner", "SetOwnerInternal" }) Required(typeof(ZDO), name);
            foreach (var name in new[] { "ReleaseZDOS", "RPC_ZDOData", "HandleDestroyedZDO", "FindObjects" }) Required(typeof(ZDOMan), name);
            foreach (var name in new[] { "RouteRPC", "HandleRoutedRPC" }) Required(typeof(ZRoutedRpc), name);
            foreach (var name in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse", "SetInUse", "IsInUse" }) Required(typeof(Container), name);
            Required(typeof(ZNet), "OnNewConnection"); Required(typeof(ZNet), "Shutdown"); Required(typeof(ZNetScene), "AddInstance");
            Required(typeof(InventoryGui), "Hide"); Required(typeof(InventoryGui), "CloseContainer");
            // InventoryAccess reads this private field to find the open container.
            if (typeof(InventoryGui).GetField("m_currentContainer", Flags) == null) throw new NotSupportedException("Native inventory GUI ownership guard unavailable.");
            var target = typeof(MonsterAI).GetField("m_targetCreature", Flags);
            if (target == null || target.FieldType != typeof(Character)) throw new NotSupportedException("Native monster target contract changed.");
            // Required has already confirmed FindObjects exists, so `method` isn't null here.
            var method = typeof(ZDOMan).GetMethod("FindObjects", Flags);
            var expected = new[] { typeof(Vector2s), typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.HashSet<ZoneSystem.SectorIndex>) };
            var actual = method.GetParameters();
            if (actual.Length != expected.Length) throw new NotSupportedException("Native sector lookup changed.");
            // Parameter types must match exactly and in order.
            for (int i = 0; i < expected.Length; i++) if (actual[i].ParameterType != expected[i]) throw new NotSupportedException("Native sector lookup changed.");
        }
        /// <summary>
        /// The message names the type and method, so a failed check identifies what is missing.
        /// </summary>
        private static void Required(Type type, string method)
        { if (type.GetMethod(method, Flags) == null) throw new NotSupportedException("Native method unavailable: " + type.Name + "." + method); }
    }
    internal static class NativeEvents
    {
        /// <summary>
        /// Controller goes first, then the local observer with `true`. The catch keeps a handler
        /// failure out of the game's own call.
        /// </summary>
        internal static void Changed(ZDO data) { try { if (Plugin.Controller != null) Plugin.Controller.Changed(data); if (Plugin.Local != null) Plugin.Local.Observe(data, true); } catch (Exception error) { Plugin.Fault(error); } }
        /// <summary>
        /// A HashSet, so a ZDO imported several times in one packet is replayed only once. Only
        /// ZDOs with a pending handoff, or that Local still needs, are queued.
        /// </summary>
        internal static void Import(ZDO data) { try { if (Plugin.Local != null) Plugin.Local.Observe(data, false); if (Plugin.Controller != null && Plugin.Controller.Handoffs.Pending(data.m_uid) || Plugin.Local != null && Plugin.Local.NeedsFinalImport(data)) receipts.Add(data); } catch (Exception error) { Plugin.Fault(error); } }
        internal static void ServerChanged(ZDO data) { try { if (Plugin.Controller != null) Plugin.Controller.Changed(data); } catch (Exception error) { Plugin.Fault(error); } }
        /// <summary>
        /// Changed catches its own exceptions, so Clear always runs after the replay.
        /// </summary>
        internal static void CompleteImports() { foreach (var data in receipts) Changed(data); receipts.Clear(); }
        /// <summary>
        /// Clears the queued imports, router state and prefab classification cache.
        /// </summary>
        internal static void Reset() { receipts.Clear(); RequestRouter.Reset(); MobPolicy.ResetPrefabs(); }
        static readonly System.Collections.Generic.HashSet<ZDO> receipts = new System.Collections.Generic.HashSet<ZDO>();
    }
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnNewConnection")] internal static class ConnectionPatch { static void Postfix(ZNetPeer peer) { if (Plugin.Network != null) Plugin.Network.Register(peer); } }
    /// <summary>
    /// A prefix, so state is cleared before the network shuts down.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Shutdown")] internal static class ShutdownPatch { static void Prefix() { NativeEvents.Reset(); Plugin.ResetWorld(); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDO), "Deserialize")] internal static class DeserializePatch { static void Postfix(ZDO __instance) { NativeEvents.Changed(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDO), "InternalSetPosition")] internal static class PositionPatch { static void Postfix(ZDO __instance) { NativeEvents.ServerChanged(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetPrefab")] internal static class PrefabPatch { static void Postfix(ZDO __instance) { NativeEvents.ServerChanged(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetOwner")] internal static class OwnerPatch { static void Postfix(ZDO __instance) { NativeEvents.Changed(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetOwnerInternal")] internal static class ImportOwnerPatch { static void Postfix(ZDO __instance) { NativeEvents.Import(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")] internal static class FinishImportPatch { static void Postfix() { NativeEvents.CompleteImports(); } }
    [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")] internal static class DestroyPatch { static void Prefix(ZDOID uid) { if (Plugin.Controller != null) Plugin.Controller.Destroyed(uid); } }
    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "AddInstance")] internal static class InstancePatch { static void Postfix(ZNetView nview) { if (Plugin.Local != null) Plugin.Local.Instance(nview); } }
    /// <summary>
    /// A prefix returning false skips the original method, so RequestRouter decides whether the
    /// game routes the RPC. Dispatch passes true, routing passes false.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")] internal static class RoutePatch { static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0) { return RequestRouter.Handle(__instance, __0, false); } }
    [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")] internal static class DispatchPatch { static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0) { return RequestRouter.Handle(__instance, __0, true); } }
    /// <summary>
    /// Matches the overload by parameter types. __1 is the target ZDOID and __2 the method name,
    /// hashed the same way MobPolicy.Managed compares it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "InvokeRoutedRPC", new[] { typeof(long), typeof(ZDOID), typeof(string), typeof(object[]) })] internal static class RequestPatch { static void Prefix(ZDOID __1, string __2) { if (Plugin.Local != null && !__1.IsNone()) Plugin.Local.Outgoing(__1, __2.GetStableHashCode()); } }
    [HarmonyLib.HarmonyPatch(typeof(Container), "RPC_OpenResponse")] internal static class OpenResponsePatch { static void Postfix(Container __instance) { if (Plugin.Local != null) Plugin.Local.Response(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(Container), "RPC_StackResponse")] internal static class StackResponsePatch { static void Postfix(Container __instance) { if (Plugin.Local != null) Plugin.Local.Response(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")] internal static class TakeResponsePatch { static void Postfix(Container __instance) { if (Plugin.Local != null) Plugin.Local.Response(__instance); } }
    /// <summary>
    /// The prefix records whether the container was in use, and the postfix reports only a change
    /// from in use to free.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "SetInUse")] internal static class InventoryUsePatch { static void Prefix(Container __instance, out bool __state) { __state = __instance.IsInUse(); } static void Postfix(Container __instance, bool __state) { if (__state && !__instance.IsInUse() && Plugin.Local != null) Plugin.Local.Response(__instance); } }
    /// <summary>
    /// The container is captured before Hide runs. Unity's bool conversion treats a destroyed
    /// container as false.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Hide")] internal static class InventoryHidePatch { static void Prefix(InventoryGui __instance, out Container __state) { __state = InventoryAccess.Current(__instance); } static void Postfix(Container __state) { if (__state && Plugin.Local != null) Plugin.Local.Response(__state); } }
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "CloseContainer")] internal static class InventoryClosePatch { static void Prefix(InventoryGui __instance, out Container __state) { __state = InventoryAccess.Current(__instance); } static void Postfix(Container __state) { if (__state && Plugin.Local != null) Plugin.Local.Response(__state); } }
    internal static class InventoryAccess { internal static readonly Func<InventoryGui, Container> Current = FieldReader.Create<InventoryGui, Container>(HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_currentContainer")); }
    internal static class NativeLatency
    {
        const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// These stay null until Bind succeeds, and Read and Matched then fall back to infinity and
        /// false.
        /// </summary>
        delegate bool Echo(ZNetPeer peer, out float milliseconds); static Echo echo; static Func<ZNetPeer, int> ping; static Func<ZNetPeer, bool> matched;
        /// <summary>
        /// GetType is called with throwOnError true, so a missing type throws. Each delegate needs
        /// a static method with exactly the listed parameters.
        /// </summary>
        internal static void Bind(Assembly obberio)
        {
            var echoType = obberio.GetType("FiresGhettoNetworkMod.ConnectionEcho", true); var linkType = obberio.GetType("FiresGhettoNetworkMod.LinkController", true); var gateType = obberio.GetType("FiresGhettoNetworkMod.ObberioVersionGate", true);
            echo = (Echo)Delegate.CreateDelegate(typeof(Echo), echoType.GetMethod("TryRtt", StaticFlags, null, new[] { typeof(ZNetPeer), typeof(float).MakeByRefType() }, null));
            ping = HarmonyLib.AccessTools.MethodDelegate<Func<ZNetPeer, int>>(linkType.GetMethod("PingMs", StaticFlags, null, new[] { typeof(ZNetPeer) }, null)); matched = HarmonyLib.AccessTools.MethodDelegate<Func<ZNetPeer, bool>>(gateType.GetMethod("IsMatched", StaticFlags, null, new[] { typeof(ZNetPeer) }, null));
        }
        internal static bool Matched(ZNetPeer peer) { return matched != null && matched(peer); }
        /// <summary>
        /// Finds the peer by reference to its ZRpc and requires a version match. An echo round trip
        /// is used first, then a positive rounded ping. No ZNet, a null rpc, no matched peer or any
        /// exception gives PositiveInfinity, and Desired then leaves the mob with its target.
        /// </summary>
        internal static float Read(ZRpc rpc)
        {
            try { if (!ZNet.instance || rpc == null) return float.PositiveInfinity; foreach (var peer in ZNet.instance.GetPeers()) if (ReferenceEquals(peer.m_rpc, rpc) && Matched(peer))
                { float value; if (echo != null && echo(peer, out value)) return value; int rounded = ping == null ? -1 : ping(peer); return rounded > 0 ? rounded : float.PositiveInfinity; } }
            catch { }
            return float.PositiveInfinity;
        }
    }
    internal static class NativeOwnership
    {
        /// <summary>
        /// Only the listed kinds qualify, and prefabs with a Character or any Container (inactive
        /// children included) are rejected. Every Interactable must be exactly one of the listed
        /// types (a subclass fails), and at least one must exist.
        /// </summary>
        internal static bool SafePrefab(UnityEngine.GameObject root, Kinds kind)
        {
            if (kind != Kinds.Doors && kind != Kinds.Seats && kind != Kinds.Beds && kind != Kinds.Workstations && kind != Kinds.Wards && kind != Kinds.Signs && kind != Kinds.Portals || root.GetComponent<Character>() || root.GetComponentsInChildren<Container>(true).Length > 0) return false;
            bool authoritative = false;
            foreach (var behaviour in root.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            {
                if (!behaviour || !(behaviour is Interactable)) continue;
                authoritative = true; var type = behaviour.GetType();
                if (type != typeof(Door) && type != typeof(Chair) && type != typeof(Barber) && type != typeof(Bed) && type != typeof(CraftingStation) && type != typeof(PrivateArea) && type != typeof(Sign) && type != typeof(TeleportWorld) && type != typeof(Teleport)) return false;
            }
            return authoritative;
        }
        /// <summary>
        /// No user, no in-use count, and the bool stored under s_attachJointHash is false.
        /// </summary>
        internal static bool Idle(ZDO data) { return data.GetLong(ZDOVars.s_user, 0) == 0 && data.GetInt(ZDOVars.s_inUse, 0) == 0 && !data.GetBool(ZDOVars.s_attachJointHash, false); }
    }
}
