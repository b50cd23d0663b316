/*
 * Hooks routed RPC handling. Install delegates to the shared TooManyLags.ObberioRpcIntegration
 * helper, which fills the handler field and the original delegate and receives Rewrite. Rewrite
 * passes that field and the Dispatch method to the helper's own rewriter. Dispatch forwards to the
 * original only when RequestRouter.Handle returns true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

#nullable disable
namespace TooManyLags.PlayerSimulation;

internal static class ObberioRpcIntegration
{
    private static FieldInfo handler;
    private static Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> original;

    internal static void Install(Harmony harmony, Assembly assembly)
        => TooManyLags.ObberioRpcIntegration.Install(harmony, assembly,
        typeof(ObberioRpcIntegration), out handler, out original, Rewrite);

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> source) => Rewrite(source);

    private static List<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> source) => TooManyLags
        .ObberioRpcIntegration.Rewrite(source, handler, AccessTools.Method(
        typeof(ObberioRpcIntegration), nameof(Dispatch)));

    private static void Dispatch(ZRoutedRpc rpc, ZRoutedRpc.RoutedRPCData packet)
    { if (RequestRouter.Handle(rpc, packet, true)) original(rpc, packet); }
    /// <summary>
    /// Follows the Harmony prefix convention: if another prefix already skipped the original, this
    /// steps aside. Otherwise, when Handle returns false, it reports true and skips the original.
    /// </summary>
    private static bool Station(ZRoutedRpc __0, ZRoutedRpc.RoutedRPCData __1,
        bool __runOriginal, ref bool __result)
    {
        if (!__runOriginal || RequestRouter.Handle(__0, __1, false)) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// The last Handle argument is whether __3 equals the local session id.
    /// </summary>
    private static bool HeldStation(ZRoutedRpc __0, ZRoutedRpc.RoutedRPCData __2, long __3,
        bool __runOriginal, ref bool __result)
    {
        if (!__runOriginal || RequestRouter.Handle(__0, __2, __3 == ZDOMan.GetSessionID())) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Uses ZRoutedRpc.instance in place of a receiver argument.
    /// </summary>
    private static bool HeldStationCurrent(ZRoutedRpc.RoutedRPCData __1, long __2,
        bool __runOriginal, ref bool __result) => HeldStation(ZRoutedRpc.instance, __1, __2,
        __runOriginal, ref __result);
}
