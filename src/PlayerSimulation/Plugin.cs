/*
 * Wires the player-simulation add-on into the game. Initialize builds the settings and network
 * layer and applies the connection and shutdown patches for the plugin's whole life. Activate,
 * which runs immediately in server mode, applies the other patch classes in this namespace under a
 * second Harmony id, so Deactivate can remove them alone. Poll is the periodic driver: it notices
 * a new ZNet or ZDOMan instance and rebuilds per-session state, then runs the network, the
 * controller and the local agent. ResetWorld and Stop tear this down.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TooManyLags;

namespace TooManyLags.PlayerSimulation
{
    internal static class Plugin
    {
        internal const string Id = "samplemaker.toomanylags.fgnaddon.playersimulation";
        internal static AuthorityController Controller;
        internal static Network Network;
        internal static LocalAgent Local;
        internal static Settings Options;
        internal static bool ServerMode;

        /// <summary>
        /// harmony keeps the two lifetime patches. activeHarmony holds the rest and is created
        /// again on each Activate.
        /// </summary>
        static Harmony harmony, activeHarmony;
        /// <summary>
        /// Assembly given to Initialize; it is passed to NativeLatency.Bind and
        /// ObberioRpcIntegration.Install.
        /// </summary>
        static Assembly obberio;
        /// <summary>
        /// Set only after Activate finishes without error, making further Activate calls no-ops.
        /// </summary>
        static bool hooks;
        /// <summary>
        /// ZNet and ZDOMan instances seen at the last Poll; a different instance means a new
        /// session.
        /// </summary>
        static ZNet network;
        static ZDOMan world;
        static float nextNetwork;

        internal static void Initialize(ConfigFile config, Assembly assembly, bool serverMode, bool mobs)
        {
            Options = new Settings(config, mobs);
            obberio = assembly;
            ServerMode = serverMode;
            NativeLatency.Bind(obberio);
            Network = new Network();
            harmony = new Harmony(Id);
            harmony.CreateClassProcessor(typeof(ConnectionPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShutdownPatch)).Patch();
            // Registers peers that are already connected when Initialize runs.
            if (ZNet.instance) foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Network.Register(peer);
            if (serverMode) Activate();
        }

        internal static void Activate()
        {
            if (hooks) return;
            NativeContracts.Validate();
            Local = new LocalAgent { MobsEnabled = Options.Mobs };
            activeHarmony = new Harmony(Id + ".active");
            try
            {
                // Patches each type in this namespace marked HarmonyPatch, except the two patch
                // classes that harmony already applied.
                foreach (var type in typeof(Plugin).Assembly.GetTypes())
                    if (type.Namespace == typeof(Plugin).Namespace && type != typeof(ConnectionPatch) && type != typeof(ShutdownPatch) && Attribute.IsDefined(type, typeof(HarmonyPatch)))
                        activeHarmony.CreateClassProcessor(type).Patch();
                if (Options.Mobs) TargetEvents.Install(activeHarmony,
                    Local.Watched,
                    Local.TargetChanged,
                    MobFault);
                ObberioRpcIntegration.Install(activeHarmony, obberio);
                hooks = true;
            }
            catch
            {
                // Rolls back whatever part was patched, then rethrows.
                Deactivate();
                throw;
            }
        }

        internal static void Deactivate()
        {
            activeHarmony?.UnpatchSelf();
            activeHarmony = null;
            Local?.Reset();
            Local = null;
            TargetEvents.Reset();
            hooks = false;
        }

        internal static void Poll()
        {
            if (Network == null || !ZNet.instance || ZDOMan.instance == null || ZNet.IsSinglePlayer) return;
            // A server polls only in server mode; a client polls only when Network asks for it.
            if (ZNet.instance.IsServer() && !ServerMode) return;
            if (!ZNet.instance.IsServer() && !Network.NeedsPoll) return;
            float now = Time.unscaledTime;
            // A session change clears the per-session state and builds a controller only on a
            // server in server mode.
            if (!ReferenceEquals(network, ZNet.instance) || !ReferenceEquals(world, ZDOMan.instance))
            {
                Local?.Reset();
                TargetEvents.Reset();
                NativeEvents.Reset();
                network = ZNet.instance;
                world = ZDOMan.instance;
                Controller = network.IsServer() && ServerMode ? new AuthorityController(Options) : null;
                nextNetwork = now;
                // Registers the mob policy's four ZDO keys with ZDOExtraData.AddSessionHash for
                // the new session.
                foreach (int key in new[] { MobPolicy.TargetKey.Key, MobPolicy.TargetKey.Value, MobPolicy.WriterKey, MobPolicy.RevisionKey })
                    ZDOExtraData.AddSessionHash(key);
            }
            if (now >= nextNetwork)
            {
                // Limits network polling to one run per 0.1 s; for example, a poll at 5.03 sets
                // the next one at 5.13.
                nextNetwork = now + 0.1f;
                Network.Poll(now);
            }
            Controller?.Poll(now);
            if (Local != null && Local.HasWork) Local.Tick(now);
        }

        static void MobFault(Exception error)
        {
            // Turns mobs off only on the local agent; Options.Mobs keeps its value.
            if (Local != null) Local.MobsEnabled = false;
            TooManyLags.Plugin.Report("Player-owned mob handoffs inactive: " + error.GetBaseException().Message);
        }

        internal static void Warn(string text) { TooManyLags.Plugin.Warn(text); }

        internal static void Fault(Exception error)
        {
            // Stops the controller but keeps the reference, so the next Poll still calls it.
            if (Controller != null) Controller.Stop();
            TooManyLags.Plugin.Report("Player-owned handoffs inactive; native ownership retained. " + error.GetBaseException().Message);
        }

        internal static void ResetWorld()
        {
            if (Controller != null) Controller.Stop();
            Controller = null;
            if (Local != null) Local.Reset();
            if (Network != null) Network.Reset();
            TargetEvents.Reset();
            // Clearing these makes the next Poll treat the current instances as a new session.
            network = null;
            world = null;
        }

        internal static void Stop()
        {
            ResetWorld();
            Deactivate();
            if (harmony != null) harmony.UnpatchSelf();
            Network = null;
        }
    }
}
