using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags;

static internal class PhysicsObjects
{
  /// <summary>
  /// Entries vanish with their GameObject. Reset swaps in a fresh table instead of clearing this
  /// one.
  /// </summary>
  static ConditionalWeakTable<GameObject, State> states = new();
  static readonly Func<ZSyncTransform, bool> wasOwner = FieldReader.Create<ZSyncTransform, bool>(
    AccessTools.Field(typeof(ZSyncTransform), "m_wasOwner"));

  static internal bool Enabled;

  // Use hierarchy roots. Physics children may carry colliders, but only one
  // persistent body-owning ZNetView is valid. Never descend into other owners:
  // wrapper objects like ResourceRoot must remain Valheim's responsibility.
  static bool BodyRoot(GameObject root, out Rigidbody body, out ZSyncTransform sync)
  {
    body = null;
    sync = null;
    if (!root || root.GetComponent<Projectile>() || root.GetComponent<ItemDrop>() ||
        root.GetComponent<Character>() || root.GetComponent<Ship>() ||
        root.GetComponent<Vagon>())
      return false;
    ZNetView view = root.GetComponent<ZNetView>();
    if (!view || !view.m_persistent || view.m_distant) return false;
    body = root.GetComponent<Rigidbody>();
    sync = root.GetComponent<ZSyncTransform>();
    if (!body || !sync || !sync.m_syncPosition || !sync.m_syncRotation ||
        !sync.m_syncBodyVelocity ||
        root.GetComponentsInChildren<Rigidbody>(true).Length != 1 ||
        root.GetComponentInChildren<Joint>(true))
      return false;
    // Any second ZNetView below the root makes this a wrapper owned by someone else.
    foreach (ZNetView child in root.GetComponentsInChildren<ZNetView>(true))
      if (child != view) return false;
    return true;
  }

  // Bounded read-only search for a trunk created by TreeBase. Matching names
  // would collect unrelated resource objects, so this follows typed edges.
  static bool Successor(GameObject root, int depth)
  {
    // The depth limit and the self-reference checks stop cycles between prefabs.
    if (!root || depth > 8 || root.GetComponent<Projectile>() ||
        root.GetComponent<ItemDrop>() || root.GetComponent<Character>())
      return false;
    if (BodyRoot(root, out _, out _)) return true;
    TreeBase tree = root.GetComponent<TreeBase>();
    if (tree && tree.m_logPrefab && !ReferenceEquals(tree.m_logPrefab, root) &&
        Successor(tree.m_logPrefab, depth + 1))
      return true;
    Destructible destructible = root.GetComponent<Destructible>();
    return destructible && destructible.m_ttl <= 0f &&
      destructible.m_spawnWhenDestroyed &&
      !ReferenceEquals(destructible.m_spawnWhenDestroyed, root) &&
      Successor(destructible.m_spawnWhenDestroyed, depth + 1);
  }

  sealed class State
  {
    internal Rigidbody Body;
    internal ZSyncTransform Sync;
    internal bool Source;
  }

  // The hierarchy is static after the prefab is registered. Cache the answer
  // on first use instead of re-walking GetComponentsInChildren for every
  // tree/helper on each query.
  static State Inspect(GameObject root)
  {
    if (states.TryGetValue(root, out State state)) return state;
    state = new State();
    if (BodyRoot(root, out Rigidbody body, out ZSyncTransform sync))
    {
      state.Body = body;
      state.Sync = sync;
    }
    else
    {
      ZNetView view = root.GetComponent<ZNetView>();
      // A source has no Rigidbody anywhere in its hierarchy; only its spawned successor does.
      if (view && view.m_persistent && !root.GetComponent<Projectile>() &&
          !root.GetComponentInChildren<Rigidbody>(true))
      {
        TreeBase tree = root.GetComponent<TreeBase>();
        Destructible destructible = root.GetComponent<Destructible>();
        // && binds tighter than ||, so each branch needs its own component.
        state.Source = tree && Successor(tree.m_logPrefab, 0) ||
          destructible && destructible.m_ttl <= 0f &&
          Successor(destructible.m_spawnWhenDestroyed, 0);
      }
    }
    // Add throws on a duplicate key, which the TryGetValue check above prevents.
    states.Add(root, state);
    return state;
  }

  static internal bool Eligible(GameObject root)
  {
    if (!root) return false;
    State state = Inspect(root);
    return state.Body || state.Source;
  }

  static internal bool FixedSource(GameObject root)
  {
    return root && Inspect(root).Source;
  }

  static internal Rigidbody Body(GameObject root)
  {
    return root ? Inspect(root).Body : null;
  }

  // Never pause a body that has just been thrown or is awake for any other
  // reason. Only a body Unity reports asleep on its owner is stable.
  static internal bool Sleeping(ZNetView view)
  {
    Rigidbody body = view && view.IsValid() && view.IsOwner() ?
      Body(view.gameObject) : null;
    return body && !body.isKinematic && body.IsSleeping();
  }

  // Take one last snapshot of an owned, non-kinematic body so the stored
  // state matches where the object actually is.
  static internal void FlushMotion(ZNetView view)
  {
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    State state = Inspect(view.gameObject);
    if (state.Body && !state.Body.isKinematic && state.Sync) state.Sync.SyncNow();
  }

  static internal void Reset()
  {
    Enabled = false;
    states = new();
  }

  // When ownership has just been gained, snapshot the body before Valheim's
  // fixed update runs. Kinematic bodies skip the native update entirely.
  [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.CustomFixedUpdate))]
  static internal class GainPatch
  {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("com.Fire.FiresGhettoNetworkMod")]
    static bool Prefix(ZSyncTransform __instance, ZNetView ___m_nview)
    {
      // wasOwner is still false on the first owned tick, which is how a fresh ownership gain is
      // told apart from steady ownership.
      if (!Enabled || wasOwner(__instance) || !___m_nview || !___m_nview.IsValid() ||
          !___m_nview.IsOwner())
        return true;
      State state = Inspect(___m_nview.gameObject);
      // Only act for the ZSyncTransform that Inspect cached for this root; other instances run
      // natively.
      if (!state.Body || state.Sync != __instance) return true;
      // Returning false skips Valheim's CustomFixedUpdate for this tick, so a kinematic body gets
      // no native update here.
      if (state.Body.isKinematic) return false;
      __instance.SyncNow();
      return true;
    }
  }
}

// Valheim feeds the local player as actor into the pick effect. Replace that
// one local actor with the actual sender; the rest of the original is unchanged.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
static internal class PickableServerPatch
{
  // Copies the instructions and rewrites the single local actor lookup.
  // Throws when the native shape differs from what is expected.
  static internal List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
  {
    List<CodeInstruction> code = new();
    foreach (CodeInstruction i in source) code.Add(new(i));

    FieldInfo field = typeof(Player).GetField("m_localPlayer",
      BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
    MethodInfo getId = typeof(Character).GetMethod("GetZDOID",
      BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
    MethodInfo effect = typeof(PickableServerPatch).GetMethod(
      nameof(EffectActor), BindingFlags.Static | BindingFlags.NonPublic);
    if (field == null || getId == null || effect == null)
      throw new NotSupportedException("Native Pickable actor API changed.");

    int older = 0;
    int already = 0;
    // Matches look at pairs, so the loop stops one short of the end.
    for (int i = 0; i + 1 < code.Count; ++i)
    {
      // A call to LocalPlayerZdoid followed by a bare nop counts as a site another patch has
      // already rewritten. It is counted but left as it is.
      if (code[i].operand is MethodInfo method && code[i].opcode == OpCodes.Call &&
          method.IsStatic && method.DeclaringType != null &&
          method.DeclaringType.FullName ==
            "FiresGhettoNetworkMod.ServerSafePick" &&
          method.Name == "LocalPlayerZdoid" && method.ReturnType == typeof(ZDOID) &&
          method.GetParameters().Length == 0 &&
          code[i + 1].opcode == OpCodes.Nop && code[i + 1].operand == null)
      {
        ++already;
        continue;
      }

      if (code[i].opcode != OpCodes.Ldsfld || !field.Equals(code[i].operand) ||
          code[i + 1].opcode != OpCodes.Callvirt ||
          !getId.Equals(code[i + 1].operand))
        continue;
      // RPC_Pick is an instance method, so argument 1 is the sender long. Both pairs push one
      // ZDOID, so the stack stays balanced and labels on these instructions keep their targets.
      code[i].opcode = OpCodes.Ldarg_1;
      code[i].operand = null;
      code[i + 1].opcode = OpCodes.Call;
      code[i + 1].operand = effect;
      ++older;
    }

    // Exactly one site must exist across both forms. Zero or two or more means the method shape is
    // unknown, so patching stops.
    if (older + already != 1)
      throw new NotSupportedException("Native Pickable effect actor contract changed.");
    return code;
  }

  [HarmonyTranspiler]
  static IEnumerable<CodeInstruction> Transpiler(
    IEnumerable<CodeInstruction> source) => Rewrite(source);

  static internal ZDOID EffectActor(long sender)
  {
    // When a local player exists, the result is the same as the native lookup.
    if (Player.m_localPlayer) return Player.m_localPlayer.GetZDOID();
    ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(sender) : null;
    // An unknown sender yields a default ZDOID.
    return peer != null ? peer.m_characterID : default;
  }
}
