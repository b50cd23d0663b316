/*
 * Harmony patches that forward game networking events to Plugin.Controller, most of which fall
 * through to native behaviour when no controller exists. Scene creation, registration, destruction
 * and shutdown keep the controller's object tracking in step; ZDO position, data, ownership and
 * tamed-flag changes notify it; the ownership transpiler and NativeOwnerTarget route owner
 * decisions through it. The routed-RPC prefixes let its Router consume requests before the game
 * handles them, and the SendZDOs postfix flushes the Router after each send pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    internal static class OwnershipPatch
    {
        /// <summary>
        /// Hands the ReleaseNearbyZDOS IL to OwnershipTranspiler together with the Persistent hook;
        /// the priority and HarmonyBefore make it run ahead of the named mod's transpilers.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh), HarmonyTranspiler]
        [HarmonyBefore("com.Fire.FiresGhettoNetworkMod")]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            MethodInfo persistentHook = AccessTools.Method(typeof(OwnershipPatch), nameof(Persistent));
            return OwnershipTranspiler.Rewrite(source, persistentHook);
        }

        /// <summary>
        /// Without a controller this returns the ZDO's own Persistent flag, so callers see native
        /// behaviour.
        /// </summary>
        internal static bool Persistent(ZDO data)
        {
            return Plugin.Controller != null ? Plugin.Controller.Persistent(data) : data.Persistent;
        }

        /// <summary>
        /// Any exception from the controller is reported and the incoming owner is returned
        /// unchanged.
        /// </summary>
        internal static long NativeOwnerTarget(ZDO data, long owner)
        {
            try
            {
                return Plugin.Controller == null ? owner : Plugin.Controller.NativeOwnerTarget(data, owner);
            }
            catch (Exception exception)
            {
                Plugin.Report("Initial server assignment retained native ownership: " + exception.GetBaseException().Message);
                return owner;
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class InitialMobLoadPatch
    {
        [HarmonyPrefix]
        static void Prefix(ZDO zdo)
        {
            // Only unowned ZDOs (owner 0) are handled; the combat ownership call runs even without
            // a controller.
            if (zdo == null || zdo.GetOwner() != 0L) return;
            if (Plugin.Controller != null) Plugin.Controller.InitialMobLoad(zdo);
            ObberioCombatOwnership.InitialMobLoad(zdo);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
    internal static class AddPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZDO zdo, ZNetView nview)
        {
            // Postfix, so the view is registered after AddInstance has run.
            if (Plugin.Controller != null) Plugin.Controller.Register(zdo, nview);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    internal static class InitialDestroyedPatch
    {
        [HarmonyPrefix]
        static void Prefix(ZDO __0)
        {
            // Prefix sees the instance before RemoveInstance removes its current-boundary entry.
            if (Plugin.Controller != null) Plugin.Controller.DataDestroyed(__0);
        }
    }

    [HarmonyPatch]
    internal static class RemovePatch
    {
        /// <summary>
        /// Both ResetZDO and OnDestroy unregister the view, as a prefix so the controller sees it
        /// before either original body runs.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZNetView), "ResetZDO");
            yield return AccessTools.Method(typeof(ZNetView), "OnDestroy");
        }

        [HarmonyPrefix]
        static void Prefix(ZNetView __instance)
        {
            if (Plugin.Controller != null) Plugin.Controller.Unregister(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ShutdownPatch
    {
        /// <summary>
        /// Both scene and network shutdown reset the controller.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZNetScene), "Shutdown");
            yield return AccessTools.Method(typeof(ZNet), "Shutdown");
        }

        [HarmonyPrefix]
        static void Prefix()
        {
            if (Plugin.Controller != null) Plugin.Controller.Reset();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class SceneDestroyedPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance)
        {
            // Runs after the scene's OnDestroy, unlike the shutdown reset, which runs before
            // Shutdown.
            if (Plugin.Controller != null) Plugin.Controller.SceneDestroyed(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
    internal static class PositionPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZDO __instance)
        {
            if (Plugin.Controller != null) Plugin.Controller.Position(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class DataPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZDO __instance)
        {
            if (Plugin.Controller != null) Plugin.Controller.DataChanged(__instance);
        }
    }

    [HarmonyPatch]
    internal static class OwnerPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZDO), "SetOwnerInternal");
            yield return AccessTools.PropertySetter(typeof(ZDO), "OwnerRevision");
        }

        [HarmonyPostfix]
        static void Postfix(ZDO __instance, MethodBase __originalMethod)
        {
            // The flag is true only for SetOwnerInternal and false for the OwnerRevision setter.
            if (Plugin.Controller != null) Plugin.Controller.OwnerChanged(__instance, __originalMethod.Name == "SetOwnerInternal");
        }
    }

    [HarmonyPatch(typeof(ZDO), "Set", new Type[] { typeof(int), typeof(bool) })]
    internal static class TamedFlagPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZDO __instance, int __0)
        {
            // Only the bool overload with the tamed key reaches DataChanged; other keys are
            // ignored.
            if (__0 == ZDOVars.s_tamed && Plugin.Controller != null) Plugin.Controller.DataChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class InventoryResponsePatch
    {
        [HarmonyPostfix]
        static void Postfix(Container __instance, long __0, bool __1)
        {
            if (Plugin.Controller != null) Plugin.Controller.InventoryResponse(__instance, __0, __1);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class SentPatch
    {
        /// <summary>
        /// Last priority plus HarmonyAfter order this flush after other SendZDOs postfixes,
        /// including the named mod's.
        /// </summary>
        [HarmonyPriority(Priority.Last), HarmonyPostfix]
        [HarmonyAfter("com.Fire.FiresGhettoNetworkMod")]
        static void Postfix()
        {
            if (Plugin.Controller != null) Plugin.Controller.Router.Flush();
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
    internal static class LocalRequestPatch
    {
        // The local peer sends to itself on servers and clients.
        [HarmonyPriority(Priority.VeryHigh), HarmonyPrefix]
        [HarmonyBefore("com.Fire.FiresGhettoNetworkMod")]
        static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, the router is not consulted;
            // otherwise the original is skipped exactly when TryHandle consumes the request,
            // passing true here and false in the RouteRPC prefix.
            return __runOriginal && (Plugin.Controller == null || !Plugin.Controller.Router.TryHandle(__instance, __0, true));
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
    internal static class RemoteRequestPatch
    {
        // Remote clients send directly to the authoritative peer.
        [HarmonyPriority(Priority.VeryHigh), HarmonyPrefix]
        [HarmonyBefore("com.Fire.FiresGhettoNetworkMod")]
        static bool Prefix(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData __0, bool __runOriginal)
        {
            // Same rule as the local prefix, but TryHandle receives false for requests leaving
            // through RouteRPC.
            return __runOriginal && (Plugin.Controller == null || !Plugin.Controller.Router.TryHandle(__instance, __0, false));
        }
    }
}
