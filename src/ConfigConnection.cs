/*
 * Harmony patches on ZNet forward three network events to ConfigConsole: each new connection's
 * peer, a reset at shutdown, and the peer-info RPC that marks readiness.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

using UnityEngine;
using UnityEngine.PlayerLoop;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TooManyLags 
{
  [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
  static class ConfigConnectionPatch
  {
    [HarmonyPostfix]
    static void Postfix(ZNetPeer peer)
    {
      ConfigConsole.Connect(peer);
    }
  }
  
  [HarmonyPatch(typeof(ZNet), "Shutdown")]
  static class ConfigShutdownPatch
  {
    /// <summary>
    /// A prefix, so the reset runs before ZNet's own Shutdown body.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix()
    {
      ConfigConsole.Reset();
    }
  }
  
  [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
  static class ConfigReadyPatch
  {
    /// <summary>
    /// A postfix, so Ready sees the peer info after ZNet has handled it.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(ZRpc rpc)
    {
      ConfigConsole.Ready(rpc);
    }
  }
  
}
