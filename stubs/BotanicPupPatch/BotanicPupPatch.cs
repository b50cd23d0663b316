// Stand-in for BotanicPupPatch (botanic.pup.patch), not the real mod: only its own FiresGhettoNetworking AI ownership
// policy, which TooManyLags suspends and restores. The policy keeps a creature FiresGhettoNetworking has just handed
// to a player from being handed on again for HandOffCooldownSeconds. Its PUP FPS guards are not stood in.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BotanicPupPatch
{
    [BepInPlugin("botanic.pup.patch", "BotanicPupPatch", "1.0.0")]
    [BepInDependency("com.Fire.FiresGhettoNetworkMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.pup.instancecombiner.safe", BepInDependency.DependencyFlags.SoftDependency)]
    public class BotanicPupPatchPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            if (Chainloader.PluginInfos.TryGetValue("com.Fire.FiresGhettoNetworkMod", out PluginInfo network) && network.Instance)
                ObberioCombatOwnership.Install(Config, network.Instance.GetType().Assembly, network.Metadata.Version);
        }

        private void OnDestroy() { ObberioCombatOwnership.Stop(); }
    }

    public static class ObberioCombatOwnership
    {
        internal const string Owner = "botanic.pup.patch.obberio.aiownership";
        public static bool Enabled;
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("BotanicPupPatch");
        private static ConfigEntry<float> cooldown;
        private static readonly Dictionary<ZDOID, double> handedAt = new Dictionary<ZDOID, double>();

        public static void Install(ConfigFile config, Assembly network, Version version)
        {
            cooldown = config.Bind("AI Ownership", "HandOffCooldownSeconds", 8f,
                "Seconds a creature FiresGhettoNetworking has handed to a player stays with that player.");
            MethodInfo handOff = AccessTools.Method(network.GetType("FiresGhettoNetworkMod.CreatureOwnership", true), "TryHandOff");
            new Harmony(Owner).Patch(handOff, new HarmonyMethod(typeof(ObberioCombatOwnership), nameof(BeforeHandOff)),
                new HarmonyMethod(typeof(ObberioCombatOwnership), nameof(AfterHandOff)));
            Enabled = true;
            Log.LogInfo("AI ownership policy installed.");
        }

        public static void Stop()
        {
            new Harmony(Owner).UnpatchAll(Owner);
            handedAt.Clear();
            if (Enabled) Log.LogInfo("AI ownership policy stopped.");
            Enabled = false;
        }

        private static bool BeforeHandOff(ZDO zdo, double now, ref bool __result)
        {
            if (handedAt.TryGetValue(zdo.m_uid, out double at) && now - at < cooldown.Value) return __result = false;
            return true;
        }

        private static void AfterHandOff(ZDO zdo, double now, bool __result)
        {
            if (__result) handedAt[zdo.m_uid] = now;
        }
    }
}
