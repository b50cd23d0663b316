/*
 * Keeps the game's structural wear and support logic from running on a piece until a native
 * readiness source reports the piece's surroundings ready. A Harmony prefix on UpdateWear opens a
 * per-thread pass record, and a finalizer restores it afterwards. The transpiler routes that
 * method's m_noSupportWear check and HaveSupport call through Evaluate and Supported, which, like
 * the UpdateSupport prefix, ask Allow. Allow caches its decision in the pass and remembers per
 * piece the world, ZDO, owner and owner revision it last saw. Readiness comes from SupportBounds,
 * which turns each support bound into a padded world box.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PupCompatibility
{
    internal static class Statics
    {
        /// <summary>
        /// Snapshot of one UpdateWear call on this thread: the piece it is for, whether Allow has
        /// decided yet, the decision, and the coverage, zone count, world, ZDO and ownership it was
        /// made under.
        /// </summary>
        internal struct Pass
        {
            internal WearNTear Wear; internal bool Checked; internal bool Ready; internal int Coverage, Zones;
            internal ZNet World; internal ZDO Data; internal long Owner; internal uint OwnerRevision;
        }
        /// <summary>
        /// If Bounds is null, the call in Allow's try throws, is logged as a warning and leaves the
        /// piece not ready; current is thread-static, so each thread keeps its own pass.
        /// </summary>
        internal static SupportBounds Bounds; [ThreadStatic] private static Pass current;
        /// <summary>
        /// Per-piece memory of what Allow last saw; Pending marks a piece found not ready, whose
        /// support must be cleared once it turns ready.
        /// </summary>
        private sealed class State { internal ZNet World; internal ZDO Data; internal long Owner; internal uint Revision; internal bool Pending; }
        /// <summary>
        /// Keys are held weakly, so destroyed pieces do not keep entries alive; Reset swaps in a
        /// fresh table.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<WearNTear, State> states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<WearNTear, State>();
        /// <summary>
        /// Delegates are bound once to private WearNTear members, so later calls skip reflection
        /// lookups.
        /// </summary>
        private static readonly Func<WearNTear, ZNetView> view = FieldReader.Create<WearNTear, ZNetView>(AccessTools.Field(typeof(WearNTear), "m_nview"));
        private static readonly Action<WearNTear> clear = (Action<WearNTear>)Delegate.CreateDelegate(typeof(Action<WearNTear>),
            AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));
        private static readonly Func<WearNTear, bool> support = (Func<WearNTear, bool>)Delegate.CreateDelegate(typeof(Func<WearNTear, bool>),
            AccessTools.Method(typeof(WearNTear), "HaveSupport"));
        /// <summary>
        /// Drops the current pass and all per-piece memory, so each piece is treated as changed on
        /// its next Allow.
        /// </summary>
        internal static void Reset() { current = default(Pass); states = new System.Runtime.CompilerServices.ConditionalWeakTable<WearNTear, State>(); }
        /// <summary>
        /// True only when the native source exists and is active and this client owns a valid
        /// network view for the piece; other pieces keep the game's normal logic.
        /// </summary>
        internal static bool Guarded(WearNTear wear) {
            ZNetView view = wear ? Statics.view(wear) : null;
            return Plugin.Native != null && Plugin.Native.Active && view && view.IsValid() && view.IsOwner();
        }
        /// <summary>
        /// Unguarded pieces and an empty native source always pass; within one pass the first
        /// decision is reused, otherwise readiness is computed fresh and any exception counts as
        /// not ready.
        /// </summary>
        internal static bool Allow(WearNTear wear) {
            if (!Guarded(wear)) return true;
            NativePup native = Plugin.Native;
            if (native.Empty) return true;
            ZDO data = view(wear).GetZDO();
            if (SamePass(wear, data, native)) return current.Ready;
            State state = states.GetOrCreateValue(wear);
            // A new State has null World and Data, so a piece seen for the first time normally
            // counts as changed.
            bool changed = !ReferenceEquals(state.World, ZNet.instance) || !ReferenceEquals(state.Data, data) ||
                state.Owner != data.GetOwner() || state.Revision != data.OwnerRevision;
            bool ready = false;
            try { ready = native.SessionReady && Bounds.Ready(wear, native); }
            catch (Exception ex) { Plugin.Warn("Structural readiness pending: " + ex.Message); }
            // ClearCachedSupport is called only when the piece turns ready after being pending or
            // after its world, ZDO, owner or revision changed; a piece that stays ready is left
            // alone.
            if (ready && (state.Pending || changed)) clear(wear);
            state.World = ZNet.instance; state.Data = data; state.Owner = data.GetOwner(); state.Revision = data.OwnerRevision;
            state.Pending = !ready;
            // Only the piece that opened the current UpdateWear pass records its decision here;
            // Allow calls for other pieces leave the pass untouched.
            if (current.Wear == wear) {
                current.Checked = true; current.Ready = ready; current.Coverage = native.Coverage; current.Zones = native.Zones;
                current.World = ZNet.instance; current.Data = data; current.Owner = data.GetOwner(); current.OwnerRevision = data.OwnerRevision;
            }
            return ready;
        }
        /// <summary>
        /// Reuse needs this thread's pass to be for this piece, already hold a decision, and match
        /// the native coverage and zone counts, world, ZDO, owner and owner revision; any
        /// difference forces a new check.
        /// </summary>
        private static bool SamePass(WearNTear wear, ZDO data, NativePup native) {
            return current.Wear == wear && current.Checked && native != null && current.Coverage == native.Coverage &&
                current.Zones == native.Zones && ReferenceEquals(current.World, ZNet.instance) && ReferenceEquals(current.Data, data) &&
                data != null && current.Owner == data.GetOwner() && current.OwnerRevision == data.OwnerRevision;
        }
        /// <summary>
        /// Stands in for the m_noSupportWear read in UpdateWear; the support branch runs only if
        /// the flag is set and Allow approves, and Allow is skipped when the flag is false.
        /// </summary>
        internal static bool Evaluate(WearNTear wear) { return wear.m_noSupportWear && Allow(wear); }
        /// <summary>
        /// Stands in for HaveSupport inside that branch: a piece that is not ready reports as
        /// supported, so it takes no damage for lacking support, and in the same pass Allow reuses
        /// Evaluate's decision.
        /// </summary>
        internal static bool Supported(WearNTear wear) { return !Allow(wear) || support(wear); }
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        internal static class WearPatch {
            /// <summary>
            /// Saves the caller's pass in __state and opens a new one for guarded pieces while the
            /// native source is not empty; otherwise current is cleared so no stale decision is
            /// reused.
            /// </summary>
            [HarmonyPrefix]private static void Prefix(WearNTear __instance, out Pass __state) {
                __state = current; current = Guarded(__instance) && !Plugin.Native.Empty ? new Pass { Wear = __instance } : default(Pass);
            }
            /// <summary>
            /// Runs even when UpdateWear throws, restoring the saved pass and passing the original
            /// exception on unchanged.
            /// </summary>
            [HarmonyFinalizer]private static Exception Finalizer(Pass __state, Exception __exception) { current = __state; return __exception; }
            [HarmonyTranspiler]private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                return StructuralTranspiler.Rewrite(instructions,
                    AccessTools.Field(typeof(WearNTear), "m_noSupportWear"),
                    AccessTools.Method(typeof(Statics), "Evaluate"),
                    AccessTools.Method(typeof(Statics), "Supported"));
            }
        }
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        internal static class SupportPatch {
            [HarmonyAfter("com.pup.instancecombiner.safe")]
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]private static bool Prefix(WearNTear __instance) {
                return Allow(__instance);
            }
        }
        [HarmonyPatch]
        internal static class PreservePatch {
            /// <summary>
            /// The target comes from Plugin.Native, so it must be set when patches are applied.
            /// </summary>
            private static MethodBase TargetMethod() { return Plugin.Native.PreserveMethod; }
            [HarmonyPrefix]private static bool Prefix(WearNTear __0) {
                // Suppresses that method for every guarded piece, ready or not.
                return !Guarded(__0);
            }
        }
        [HarmonyPatch]
        internal static class RepairPatch {
            private static MethodBase TargetMethod() { return Plugin.Native.RepairMethod; }
            [HarmonyPrefix]private static bool Prefix(WearNTear __0) {
                ZNetView view = __0 ? Statics.view(__0) : null;
                // Skips the native repair method only when this thread's pass already found the
                // argument piece ready under unchanged conditions; outside such a pass, or without
                // a view, it runs.
                return !current.Ready || view == null || !SamePass(__0, view.GetZDO(), Plugin.Native);
            }
        }
    }
    internal static class StructuralTranspiler {
        /// <summary>
        /// Works on copies and throws NotSupportedException rather than returning a partial
        /// rewrite, so a changed method body stops patching instead of losing the guard.
        /// </summary>
        internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source, FieldInfo field, MethodInfo decision, MethodInfo supportDecision) {
            List<CodeInstruction> code = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in source) code.Add(new CodeInstruction(instruction));
            int condition = -1;
            // Looks for exactly one ldarg.0, ldfld field, brfalse triple; starting at 1 and
            // stopping one short of the end guarantees both neighbours exist, and a second match
            // throws.
            for (int i = 1; i + 1 < code.Count; i++) {
                if (code[i].opcode == OpCodes.Ldfld && field.Equals(code[i].operand)) {
                    if (condition >= 0 || code[i - 1].opcode != OpCodes.Ldarg_0 ||
                        (code[i + 1].opcode != OpCodes.Brfalse && code[i + 1].opcode != OpCodes.Brfalse_S))
                        throw new NotSupportedException("Unexpected native structural wear condition.");
                    condition = i;
                }
            }
            // decision must return bool and take one parameter of the field's declaring type,
            // because the instance that ldarg.0 already pushed becomes its argument.
            if (condition < 0 || decision == null || decision.ReturnType != typeof(bool) ||
                decision.GetParameters().Length != 1 || decision.GetParameters()[0].ParameterType != field.DeclaringType)
                throw new NotSupportedException("Native structural wear condition missing.");
            bool sawUpdateSupport = false, sawSupport = false;
            // The brfalse target marks the end of the guarded arm; with ldfld at 10 and brfalse at
            // 11, the search for the labelled instruction starts at 12.
            Label target = (Label)code[condition + 1].operand;
            int armEnd = code.FindIndex(condition + 2, instruction => instruction.labels.Contains(target));
            if (armEnd < 0) throw new NotSupportedException("Structural branch target missing.");
            // Inside the arm, UpdateSupport must appear and HaveSupport exactly once; that call is
            // swapped for supportDecision, which takes the instance already on the stack.
            for (int i = condition + 2; i < armEnd; i++) {
                MethodInfo method = code[i].operand as MethodInfo;
                if (method == null) continue;
                sawUpdateSupport |= method.Name == "UpdateSupport";
                if (method.Name == "HaveSupport") {
                    if (sawSupport || supportDecision == null || supportDecision.ReturnType != typeof(bool) ||
                        supportDecision.GetParameters().Length != 1 || supportDecision.GetParameters()[0].ParameterType != field.DeclaringType)
                        throw new NotSupportedException("Unexpected structural damage decision.");
                    sawSupport = true;
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = supportDecision;
                }
            }
            if (!sawUpdateSupport || !sawSupport) throw new NotSupportedException("Structural condition no longer encloses support and damage decision.");
            // Replacing ldfld with a call keeps the stack balanced: both consume the instance and
            // push one value for brfalse to test.
            code[condition].opcode = OpCodes.Call;
            code[condition].operand = decision;
            return code;
        }
    }
    /// <summary>
    /// Reaches m_bounds, whose element type is only known at runtime, through a TypedBounds built
    /// for that type.
    /// </summary>
    internal abstract class SupportBounds {
        internal abstract bool Ready(WearNTear wear, NativePup pup);
        internal static SupportBounds Create() {
            FieldInfo field = typeof(WearNTear).GetField("m_bounds", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null || !field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(List<>))
                throw new NotSupportedException("Native support bounds contract changed.");
            // A non-struct element type fails here, because TypedBounds requires a struct
            // argument.
            Type type = typeof(TypedBounds<>).MakeGenericType(field.FieldType.GetGenericArguments()[0]);
            return (SupportBounds)Activator.CreateInstance(type, field);
        }
    }
    internal sealed class TypedBounds<T> : SupportBounds where T : struct {
        private readonly Func<WearNTear, List<T>> read;
        private readonly Func<T, Vector3> position, size;
        private readonly Func<T, Quaternion> rotation;
        private readonly Func<WearNTear, Collider[]> colliders;
        private readonly Action<WearNTear> setup;
        public TypedBounds(FieldInfo field) {
            read = FieldReader.Create<WearNTear, List<T>>(field);
            position = Getter<Vector3>("m_pos");
            size = Getter<Vector3>("m_size");
            rotation = Getter<Quaternion>("m_rot");
            colliders = FieldReader.Create<WearNTear, Collider[]>(typeof(WearNTear).GetField("m_colliders", BindingFlags.Instance | BindingFlags.NonPublic));
            setup = (Action<WearNTear>)Delegate.CreateDelegate(typeof(Action<WearNTear>),
                typeof(WearNTear).GetMethod("SetupColliders", BindingFlags.Instance | BindingFlags.NonPublic));
        }
        /// <summary>
        /// Emits a method that loads the address of the struct argument and reads the field,
        /// skipping visibility checks; a missing field or a different field type throws
        /// MissingFieldException.
        /// </summary>
        private static Func<T, V> Getter<V>(string name) {
            FieldInfo field = typeof(T).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.FieldType != typeof(V)) throw new MissingFieldException(typeof(T).FullName, name);
            DynamicMethod method = new DynamicMethod("BotanicSupport_" + name, typeof(V), new[] { typeof(T) },
                typeof(SupportBounds).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarga_S, (byte)0); il.Emit(OpCodes.Ldfld, field); il.Emit(OpCodes.Ret);
            return (Func<T, V>)method.CreateDelegate(typeof(Func<T, V>));
        }
        internal override bool Ready(WearNTear wear, NativePup pup) {
            List<T> bounds = read(wear);
            // If bounds or colliders are missing, SetupColliders runs once and the bounds are read
            // again.
            if (bounds == null || colliders(wear) == null) { setup(wear); bounds = read(wear); }
            if (bounds == null) return false;
            // A piece with no bounds is checked at its transform position, passing 0.3 to
            // ReadyPoint.
            if (bounds.Count == 0) return pup.ReadyPoint(wear.transform.position, 0.3f);
            foreach (T bound in bounds) {
                Vector3 local = size(bound);
                Quaternion rot = rotation(bound);
                // The rotated axes give an axis-aligned extent: size (1,2,0.5) turned 90° about Y
                // yields an extent of (0.5,2,1).
                Vector3 x = rot * new Vector3(local.x, 0f, 0f), y = rot * new Vector3(0f, local.y, 0f), z = rot * new Vector3(0f, 0f, local.z);
                Vector3 extent = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                    Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                // The box size is twice the extent plus 0.1 per axis, so (0.5,2,1) becomes
                // (1.1,4.1,2.1); the first bound that is not ready makes the whole piece not
                // ready.
                if (!pup.ReadyBounds(new Bounds(position(bound), extent * 2f + Vector3.one * 0.1f))) return false;
            }
            return true;
        }
    }
}
