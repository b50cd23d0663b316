/*
 * Patches ZSyncTransform.CustomFixedUpdate and a mob method supplied by Plugin.Native, so that
 * owned non-player characters carrying a guard from Plugin.Native are stepped according to
 * ReadyPoint checks. It also removes such entities from another assembly's moved-position list
 * before that list is echoed. Install first checks the signatures of that assembly's handoff
 * prefix and echo finalizer, and throws NotSupportedException before patching if they differ.
 * Prepare is the shared gate that both patches use. The sync prefix passes its guard to the
 * postfix in a Snapshot, and the mob prefix caches each character's ZSyncTransform in a weak table
 * that Reset replaces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PupCompatibility
{
    // OBBERIO moves exact no-autonomy entities from CustomFixedUpdate. Exact idle readiness gates that
    // final Unity movement after OBBERIO's handoff.
    internal static class ObberioTakeover
    {
        /// <summary>
        /// Replaces the table with an empty one, dropping every cached ActorSync.
        /// </summary>
        internal static void Reset()
        {
            actors = new ConditionalWeakTable<Character, ActorSync>();
        }

        internal static void Install(Harmony harmony, Assembly obberio)
        {
            // The handoff prefix is only inspected, never patched: it must be public, static, take
            // these three parameters and return bool, or nothing is installed.
            var exactHandoffType = obberio.GetType("FiresGhettoNetworkMod.OwnershipHandoffPatches", false);
            var exactHandoff = exactHandoffType == null ? null : exactHandoffType.GetMethod(
                "ZSyncTransform_CustomFixedUpdate_Prefix",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(ZSyncTransform), typeof(ZNetView), typeof(Rigidbody) }, null);
            if (exactHandoff == null || exactHandoff.ReturnType != typeof(bool))
                throw new NotSupportedException("OBBERIO ownership handoff contract changed.");
            harmony.CreateClassProcessor(typeof(SyncPatch)).Patch();
            harmony.CreateClassProcessor(typeof(MobPatch)).Patch();
            // The echo type is optional; without it, only the two class patches are applied.
            var type = obberio.GetType("FiresGhettoNetworkMod.OwnedPositionEcho", false);
            if (type != null)
            {
                MethodInfo finalizer = type.GetMethod("Receive_Finalizer", BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                FieldInfo moved = type.GetField("s_moved", BindingFlags.Static | BindingFlags.NonPublic);
                // BeforeEcho receives s_moved through Harmony's ___s_moved injection, so that
                // field must have exactly this list type.
                if (finalizer == null || finalizer.ReturnType != typeof(void)
                    || moved == null || moved.FieldType != typeof(List<KeyValuePair<ZDO, ZNetView>>))
                    throw new NotSupportedException("OBBERIO owned-position echo contract changed.");
                // The prefix runs before the finalizer, so the finalizer only sees entries that
                // BeforeEcho kept.
                harmony.Patch(finalizer, prefix: new HarmonyMethod(AccessTools.Method(typeof(ObberioTakeover), "BeforeEcho")));
            }
        }

        /// <summary>
        /// True only for a live sync that has position syncing on and a false m_wasOwner flag, on a
        /// valid view that this peer owns.
        /// </summary>
        private static bool Needs(ZSyncTransform sync, ZNetView view)
        {
            return sync && !wasOwner(sync) && sync.m_syncPosition && view && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// allowed stays true on every early return; only a non-null returned guard comes with a
        /// ForceStep result.
        /// </summary>
        internal static Component Prepare(ZSyncTransform sync, ZNetView view, out bool allowed)
        {
            allowed = true;
            NativePup native = Plugin.Native;
            if (native == null || !native.Active || !Needs(sync, view)) return null;
            Character character = view.GetComponent<Character>();
            if (!character || character is Player || view.GetComponent<Projectile>()) return null;
            Component guard = native.Existing(view.gameObject);
            if (!guard) return null;
            Vector3 authority = view.GetZDO().GetPosition();
            // Once the session is ready, entities whose ZDO position and transform position both
            // fail the 16-unit Relevant check are ignored; before that, every qualifying entity is
            // handled.
            if (native.SessionReady && !native.Relevant(authority, 16f)
                && !native.Relevant(view.transform.position, 16f)) return null;
            // ForceStep is given the negation of ReadyPoint at the ZDO position, and its return
            // value becomes allowed.
            bool ready = native.ReadyPoint(authority, 16f);
            allowed = native.ForceStep(guard, !ready);
            return guard;
        }

        /// <summary>
        /// Compacts the list in place, keeping only entries that fail the same checks Prepare
        /// applies. The write index trails the read index: with A kept, B dropped and C kept, C is
        /// copied into slot 1 and the list is trimmed to two entries.
        /// </summary>
        internal static void BeforeEcho(List<KeyValuePair<ZDO, ZNetView>> ___s_moved)
        {
            NativePup native = Plugin.Native;
            if (native == null || !native.Active || ___s_moved == null || ___s_moved.Count == 0) return;
            int write = 0;
            for (int index = 0; index < ___s_moved.Count; index++)
            {
                var entry = ___s_moved[index];
                ZNetView view = entry.Value;
                bool relevant = false;
                // The view's ZDO must be the very object in the pair's key; otherwise the entry is
                // kept.
                if (view && view.IsValid() && ReferenceEquals(view.GetZDO(), entry.Key) && view.IsOwner())
                {
                    ZSyncTransform sync = view.GetComponent<ZSyncTransform>();
                    if (Needs(sync, view))
                    {
                        Character character = view.GetComponent<Character>();
                        if (character && !(character is Player) && !view.GetComponent<Projectile>()
                            && native.Existing(view.gameObject))
                        {
                            relevant = !native.SessionReady || native.Relevant(entry.Key.GetPosition(), 16f)
                                || native.Relevant(view.transform.position, 16f);
                        }
                    }
                }
                if (!relevant) { if (write != index) ___s_moved[write] = entry; write++; }
            }
            // Removes the leftover tail after compaction.
            if (write < ___s_moved.Count) ___s_moved.RemoveRange(write, ___s_moved.Count - write);
        }

        /// <summary>
        /// Weak keys let entries go away with their characters; the field is not readonly so that
        /// Reset can replace it.
        /// </summary>
        private static ConditionalWeakTable<Character, ActorSync> actors = new ConditionalWeakTable<Character, ActorSync>();
        /// <summary>
        /// Both getters are compiled during static initialization, so these fields must exist when
        /// the class is first used.
        /// </summary>
        private static readonly Func<ZSyncTransform, bool> wasOwner = FieldReader.Create<ZSyncTransform, bool>(
            AccessTools.Field(typeof(ZSyncTransform), "m_wasOwner"));
        private static readonly Func<Character, ZNetView> actorView = FieldReader.Create<Character, ZNetView>(
            AccessTools.Field(typeof(Character), "m_nview"));

        private sealed class ActorSync { internal ZSyncTransform Sync; }

        [HarmonyPatch(typeof(ZSyncTransform), "CustomFixedUpdate")]
        internal static class SyncPatch
        {
            /// <summary>
            /// Runs first and ahead of the other mod's prefix. The allowed result is discarded
            /// here; only the guard is kept for the postfix.
            /// </summary>
            [HarmonyBefore("com.Fire.FiresGhettoNetworkMod")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            internal static void Prefix(ZSyncTransform __instance, ZNetView ___m_nview, out Snapshot __state)
            {
                __state = default(Snapshot);
                // A default Snapshot has no guard, so in this case the postfix does nothing.
                if (wasOwner(__instance)) return;
                bool allowed;
                __state.Guard = Prepare(__instance, ___m_nview, out allowed);
            }

            /// <summary>
            /// Runs last and after the other mod, so ReadyPoint sees the position that every
            /// CustomFixedUpdate patch has left behind.
            /// </summary>
            [HarmonyAfter("com.Fire.FiresGhettoNetworkMod")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            internal static void Postfix(Snapshot __state)
            {
                if (!__state.Guard || Plugin.Native == null) return;
                Vector3 real = __state.Guard.transform.position;
                bool idle = Plugin.Native.ReadyPoint(real, 16f);
                Plugin.Native.ForceStep(__state.Guard, !idle);
            }
        }

        [HarmonyPatch]
        internal static class MobPatch
        {
            /// <summary>
            /// The target is read from Plugin.Native at patch time, so it must be set before
            /// Install is called.
            /// </summary>
            private static MethodBase TargetMethod() { return Plugin.Native.MobMethod; }

            [HarmonyPrefix]
            internal static bool Prefix(Character __0, ref bool __result)
            {
                Character character = __0;
                if (!character || character is Player) return true;
                ZNetView view = actorView(character);
                if (!view || !view.IsValid() || !view.IsOwner()) return true;
                ActorSync actor = actors.GetOrCreateValue(character);
                // Fetched once per character, and fetched again if the cached component has been
                // destroyed.
                if (!actor.Sync) actor.Sync = character.GetComponent<ZSyncTransform>();
                if (!actor.Sync || wasOwner(actor.Sync)) return true;
                bool allowed;
                Component guard = Prepare(actor.Sync, view, out allowed);
                // Skips the original and reports false only when a guard exists and ForceStep
                // disallowed the step.
                if (guard && !allowed) { __result = false; return false; }
                return true;
            }
        }

        internal struct Snapshot { internal Component Guard; }
    }
}
