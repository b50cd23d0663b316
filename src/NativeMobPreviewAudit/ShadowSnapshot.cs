/*
 * Saves and restores a fixed set of instance fields on one object so a shadow copy can be swapped
 * in and out around a step. Create validates each field and builds one slot per field: read-only
 * Vector3 lists get a path slot, and every other field gets a generic FieldSlot made through a
 * cached, emitted constructor delegate. Calls must run in the order CaptureReal, InstallShadow,
 * optionally CaptureShadow, then RestoreReal. The installed and captured flags make any other
 * order throw, except RestoreReal, which does nothing unless a shadow is installed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace NativeMobPreviewAudit
{
    internal sealed class ShadowSnapshot<A> where A : class
    {
        /// <summary>
        /// Shared by every snapshot with the same A, keyed by field type, and guarded by the lock
        /// in Factory.
        /// </summary>
        private static readonly Dictionary<Type, Func<A, FieldInfo, IShadowSlot>> factories =
            new Dictionary<Type, Func<A, FieldInfo, IShadowSlot>>();

        private readonly IShadowSlot[] slots;
        private bool installed;
        private bool captured;

        private ShadowSnapshot(IShadowSlot[] value) { slots = value; }

        /// <summary>
        /// Each field must be a non-null instance field declared on A or a base of A, listed only
        /// once. Beyond read-only List&lt;Vector3&gt;, only writable primitives, enums, decimal,
        /// Vector3, Quaternion, string and Unity objects are accepted; anything else throws
        /// NotSupportedException before a snapshot is returned.
        /// </summary>
        internal static ShadowSnapshot<A> Create(A actor, FieldInfo[] fields, int maxPathPoints)
        {
            if (actor == null || fields == null) throw new ArgumentNullException("snapshot input");
            IShadowSlot[] values = new IShadowSlot[fields.Length];
            HashSet<FieldInfo> seenFields = new HashSet<FieldInfo>();
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field == null || field.IsStatic || !field.DeclaringType.IsAssignableFrom(typeof(A)) ||
                    !seenFields.Add(field))
                    throw new NotSupportedException("Snapshot field is invalid or duplicated.");
                // Checked before the scalar rule, so this read-only field escapes the read-only
                // rejection below.
                if (field.FieldType == typeof(List<Vector3>) && field.IsInitOnly)
                {
                    values[i] = new VectorPathSlot<A>(actor, field, maxPathPoints);
                    continue;
                }
                Type type = field.FieldType;
                bool scalar = type.IsPrimitive || type.IsEnum || type == typeof(decimal) ||
                              type == typeof(Vector3) || type == typeof(Quaternion) || type == typeof(string) ||
                              typeof(UnityEngine.Object).IsAssignableFrom(type);
                // Read-only scalar fields are rejected, as are all field types outside the
                // accepted list.
                if (!scalar || field.IsInitOnly)
                    throw new NotSupportedException("Unsupported mutable/reference field: " +
                                                    field.DeclaringType.FullName + "." + field.Name);
                values[i] = Factory(type).Invoke(actor, field);
            }
            return new ShadowSnapshot<A>(values);
        }

        /// <summary>
        /// Closes FieldSlot&lt;A, type&gt; and emits a two-argument method that calls its (A,
        /// FieldInfo) constructor. The dynamic method skips visibility checks, so that constructor
        /// need not be public. Each type is built once per A and served from the cache after that.
        /// A PrepareMethod failure is ignored, because it only pre-compiles the constructor.
        /// </summary>
        private static Func<A, FieldInfo, IShadowSlot> Factory(Type type)
        {
            lock (factories)
            {
                Func<A, FieldInfo, IShadowSlot> existing;
                if (factories.TryGetValue(type, out existing)) return existing;
                Type generic = typeof(FieldSlot<,>).MakeGenericType(new Type[] { typeof(A), type });
                ConstructorInfo constructor = generic.GetConstructor(new Type[] { typeof(A), typeof(FieldInfo) });
                if (constructor == null) throw new NotSupportedException("Missing snapshot slot constructor.");
                try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(constructor.MethodHandle); }
                catch (Exception) { }
                DynamicMethod method = new DynamicMethod("SandboxSlot_" + type.Name, typeof(IShadowSlot),
                    new Type[] { typeof(A), typeof(FieldInfo) },
                    typeof(ShadowSnapshot<A>).Module, true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Newobj, constructor);
                il.Emit(OpCodes.Ret);
                existing = (Func<A, FieldInfo, IShadowSlot>)method.CreateDelegate(
                    typeof(Func<A, FieldInfo, IShadowSlot>));
                factories.Add(type, existing);
                return existing;
            }
        }

        /// <summary>
        /// Builds and caches the factory for a type ahead of any Create call.
        /// </summary>
        internal static void PrepareType(Type type) { Factory(type); }

        /// <summary>
        /// captured is cleared first, so a slot that throws partway leaves the snapshot refusing
        /// InstallShadow.
        /// </summary>
        internal void CaptureReal()
        {
            if (installed) throw new InvalidOperationException("Snapshot is already installed.");
            captured = false;
            for (int i = 0; i < slots.Length; i++) slots[i].CaptureReal();
            captured = true;
        }

        internal void InstallShadow()
        {
            if (installed || !captured) throw new InvalidOperationException("Snapshot must capture real state before installation.");
            installed = true;
            for (int i = 0; i < slots.Length; i++) slots[i].InstallShadow();
        }

        internal void CaptureShadow()
        {
            if (!installed) throw new InvalidOperationException("Shadow state is not installed.");
            for (int i = 0; i < slots.Length; i++) slots[i].CaptureShadow();
        }

        /// <summary>
        /// Tries every slot even after one throws, resets both flags, and only then rethrows the
        /// first error, so the snapshot can capture again afterwards.
        /// </summary>
        internal void RestoreReal()
        {
            if (!installed) return;
            Exception error = null;
            for (int i = 0; i < slots.Length; i++)
            {
                try { slots[i].RestoreReal(); }
                catch (Exception restoreError) { if (error == null) { error = restoreError; } }
            }
            installed = false;
            captured = false;
            if (error != null) throw error;
        }
    }
}
