/*
 * Puts the grid router ahead of FiresGhettoNetworking's routed RPC handling at three points: the
 * dispatcher's call through its handler delegate, StationRouter.TryRoute and
 * StationRouter.Deliver. Install reads the delegate once as the fallback, checks each reflected
 * member's signature and trial-runs the rewrite on the dispatcher's original and current IL. An
 * unexpected shape therefore throws NotSupportedException before any patch is applied. When Routed
 * reports the request consumed, each hook skips native handling; the station prefixes also return
 * true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

#nullable disable
namespace TooManyLags;

// Object grid: routed RPCs that FiresGhettoNetworking dispatches or holds for stations
// pass the grid request router first; a consumed request is not handled natively.
internal static class ObberioRpcIntegration
{
    /// <summary>
    /// Filled by Install; Dispatch later calls the captured delegate.
    /// </summary>
    private static FieldInfo handler;
    private static Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> original;

    internal static void Install(Harmony harmony, Assembly assembly)
        => Install(harmony, assembly, typeof(ObberioRpcIntegration), out handler, out original, Transpiler);

    // Shared by grid and player-simulation mode: finds FiresGhettoNetworking's routed RPC dispatcher
    // and station router, checks the dispatcher rewrite on its original and current IL, then patches
    // them with the mode's hooks (Transpiler, Station, HeldStation or HeldStationCurrent).
    internal static void Install(Harmony harmony, Assembly assembly, Type hooks, out FieldInfo handler,
        out Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> original,
        Func<IEnumerable<CodeInstruction>, IEnumerable<CodeInstruction>> rewrite)
    {
        handler = assembly.GetType("FiresGhettoNetworkMod.VanillaAccess", true)
            .GetField("HandleRoutedRpc", BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic);
        if (handler == null || handler.FieldType
                != typeof(Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>))
            throw new NotSupportedException(
                "FiresGhettoNetworking's local RPC delegate changed.");
        // Captured once, so Dispatch keeps calling this value even if the field is reassigned
        // later.
        original = (Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>)handler.GetValue(null);

        var dispatch = assembly.GetType("FiresGhettoNetworkMod.RoutedRpcManager", true)
            .GetMethod("ProcessRoutedRPC", BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic);
        var router = assembly.GetType("FiresGhettoNetworkMod.StationRouter", true);
        var station = router.GetMethod("TryRoute", BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(ZRoutedRpc), typeof(ZRoutedRpc.RoutedRPCData) }, null);
        var held = router.GetMethod("Deliver", BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(ZRoutedRpc), typeof(ZDO), typeof(ZRoutedRpc.RoutedRPCData), typeof(long) }, null);
        // When the four-parameter Deliver is absent, the three-parameter form without ZRoutedRpc
        // is used and patched with HeldStationCurrent, whose parameter indices match it.
        bool current = held == null;
        if (current)
            held = router.GetMethod("Deliver", BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(ZDO), typeof(ZRoutedRpc.RoutedRPCData), typeof(long) }, null);
        if (original == null || dispatch == null || dispatch.ReturnType != typeof(void)
                || station == null || held == null
                || station.ReturnType != typeof(bool) || held.ReturnType != typeof(bool))
            throw new NotSupportedException("FiresGhettoNetworking's station routing contract changed.");

        // Trial runs whose results are discarded. They throw if the IL no longer has the expected
        // shape, including when other patches have already changed it.
        rewrite(PatchProcessor.GetOriginalInstructions(dispatch));
        rewrite(PatchProcessor.GetCurrentInstructions(dispatch));
        // Patches by name, so every hooks type must declare Transpiler, Station and the held
        // prefix under these names.
        harmony.Patch(dispatch, transpiler: new HarmonyMethod(hooks, nameof(Transpiler)));
        // Priority.First makes the router run before other prefixes on these methods.
        harmony.Patch(station, prefix: new HarmonyMethod(hooks, nameof(Station))
            { priority = Priority.First });
        harmony.Patch(held, prefix: new HarmonyMethod(hooks,
            current ? nameof(HeldStationCurrent) : nameof(HeldStation))
            { priority = Priority.First });
    }

    // Replaces the single straight-line "handler.Invoke(rpc, data)" by "dispatch(rpc, data)".
    internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source,
        FieldInfo handler, MethodInfo dispatch)
    {
        // Instructions are copied, so the source list is left unchanged.
        var invoke = typeof(Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>).GetMethod("Invoke");
        var result = new List<CodeInstruction>();
        int loads = 0, calls = 0;
        bool straight = true;
        foreach (var instruction in source)
        {
            var copy = new CodeInstruction(instruction);
            if (copy.opcode == OpCodes.Ldsfld && Equals(copy.operand, handler))
            {
                loads++;
                // Turned into a Nop rather than removed, which keeps any labels on it valid. The
                // two arguments already on the stack then feed the static dispatch.
                copy.opcode = OpCodes.Nop;
                copy.operand = null;
            }
            else if (copy.opcode == OpCodes.Callvirt && Equals(copy.operand, invoke))
            {
                calls++;
                // The call counts as straight only if exactly one handler load came before it.
                straight &= loads == 1;
                copy.opcode = OpCodes.Call;
                copy.operand = dispatch;
            }
            else if (loads > calls && (copy.opcode == OpCodes.Dup || copy.Branches(out _)))
                straight = false;
            result.Add(copy);
        }
        // Requires exactly one load, one call and a static void dispatch(ZRoutedRpc,
        // RoutedRPCData).
        if (loads != 1 || calls != 1 || !straight || dispatch == null || !dispatch.IsStatic
                || dispatch.ReturnType != typeof(void) || dispatch.GetParameters().Length != 2
                || dispatch.GetParameters()[0].ParameterType != typeof(ZRoutedRpc)
                || dispatch.GetParameters()[1].ParameterType != typeof(ZRoutedRpc.RoutedRPCData))
            throw new NotSupportedException("FiresGhettoNetworking's routed RPC dispatch changed.");
        return result;
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> source) => Rewrite(source, handler,
        AccessTools.Method(typeof(ObberioRpcIntegration), nameof(Dispatch)));

    // True when the grid router consumed the request.
    private static bool Routed(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet, bool local)
        => Plugin.Controller != null && Plugin.Controller.Router.TryHandle(rpc, packet, local);

    private static void Dispatch(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet)
    { if (!Routed(rpc, packet, true)) original(rpc, packet); }
    private static bool Station(ZRoutedRpc __0, ZRoutedRpc.RoutedRPCData __1,
        bool __runOriginal, ref bool __result)
    {
        // Keeps another prefix's decision to skip. When the router consumes the request, TryRoute
        // reports true without running. The request is treated as non-local.
        if (!__runOriginal || !Routed(__0, __1, false)) return true;
        __result = true;
        return false;
    }
    private static bool HeldStation(ZRoutedRpc __0, ZRoutedRpc.RoutedRPCData __2, long __3,
        bool __runOriginal, ref bool __result)
    {
        // The request counts as local when the long argument equals this session's ID.
        if (!__runOriginal || !Routed(__0, __2, __3 == ZDOMan.GetSessionID())) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// This Deliver form has no ZRoutedRpc parameter, so ZRoutedRpc.instance is passed instead.
    /// </summary>
    private static bool HeldStationCurrent(ZRoutedRpc.RoutedRPCData __1, long __2,
        bool __runOriginal, ref bool __result) => HeldStation(ZRoutedRpc.instance, __1, __2,
        __runOriginal, ref __result);
}
