/*
 * Swaps private AI state between real and shadow copies through emitted field accessors. A slot
 * holds one field, or one path list, of a target object and moves values in four steps: capture
 * the real value, install the shadow, capture the shadow back, and restore the real value. Field
 * readers and writers are emitted once per field and per value type, then cached in per-generic
 * dictionaries under a lock. Method readers are cached the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace NativeMobPreviewAudit
{
    internal sealed class FieldSlot<A, V> : IShadowSlot where A : class
    {
        private readonly A target;
        private readonly Func<A, V> read;
        private readonly Action<A, V> write;
        private V real;
        private V shadow;

        /// <summary>
        /// The shadow starts as the field's value at construction. Until CaptureReal has run,
        /// RestoreReal writes the default value of V.
        /// </summary>
        public FieldSlot(A value, FieldInfo field)
        {
            target = value;
            read = FieldAccess.Reader<A, V>(field);
            write = FieldAccess.Writer<A, V>(field);
            shadow = read(target);
        }

        public void CaptureReal() { real = read(target); }
        public void InstallShadow() { write(target, shadow); }
        public void CaptureShadow() { shadow = read(target); }
        public void RestoreReal() { write(target, real); }
    }

    // Cached IL field accessors, one closed generic instantiation per actor/value type.
    internal static class FieldAccess
    {
        // Resolve and prewarm closed generic instantiations for the given field type.
        internal static void Prepare(Type actorType, Type valueType, FieldInfo field)
        {
            // The generic Reader and Writer are closed over the runtime types and invoked once, so
            // later typed calls for this field only hit the cache.
            MethodInfo reader = typeof(FieldAccess).GetMethod("Reader",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(
                new Type[] { actorType, valueType });
            MethodInfo writer = typeof(FieldAccess).GetMethod("Writer",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(
                new Type[] { actorType, valueType });
            reader.Invoke(null, new object[] { field });
            writer.Invoke(null, new object[] { field });
        }
        internal static Func<A, V> Reader<A, V>(FieldInfo field)
        {
            // Lookup and insert both happen inside the lock, so concurrent callers for one field
            // share a single delegate and the accessor is emitted only once.
            lock (FieldCache<A, V>.Readers)
            {
                Func<A, V> found;
                if (!FieldCache<A, V>.Readers.TryGetValue(field, out found))
                    FieldCache<A, V>.Readers.Add(field, found = CreateReader<A, V>(field));
                return found;
            }
        }
        private static Func<A, V> CreateReader<A, V>(FieldInfo field)
        {
            // With skipVisibility set, the emitted code can read private fields. Because A is a
            // reference type, the first argument is the object reference that ldfld reads from.
            DynamicMethod method = new DynamicMethod("SandboxRead_" + field.Name,
                typeof(V), new Type[] { typeof(A) }, typeof(FieldAccess).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<A, V>)method.CreateDelegate(typeof(Func<A, V>));
        }
        internal static Action<A, V> Writer<A, V>(FieldInfo field)
        {
            lock (FieldCache<A, V>.Writers)
            {
                Action<A, V> found;
                if (!FieldCache<A, V>.Writers.TryGetValue(field, out found))
                    FieldCache<A, V>.Writers.Add(field, found = CreateWriter<A, V>(field));
                return found;
            }
        }
        private static Action<A, V> CreateWriter<A, V>(FieldInfo field)
        {
            // Like the reader, this skips visibility checks and stores the second argument into
            // the field of the first.
            DynamicMethod method = new DynamicMethod("SandboxWrite_" + field.Name,
                typeof(void), new Type[] { typeof(A), typeof(V) },
                typeof(FieldAccess).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            return (Action<A, V>)method.CreateDelegate(typeof(Action<A, V>));
        }
    }
    /// <summary>
    /// Static fields of a generic class exist once per closed type pair, so each actor and value
    /// combination has its own dictionaries.
    /// </summary>
    internal static class FieldCache<A, V>
    {
        internal static readonly Dictionary<FieldInfo, Func<A, V>> Readers =
            new Dictionary<FieldInfo, Func<A, V>>();
        internal static readonly Dictionary<FieldInfo, Action<A, V>> Writers =
            new Dictionary<FieldInfo, Action<A, V>>();
    }

    internal static class MethodReader<A, V> where A : class
    {
        private static readonly Dictionary<MethodInfo, Func<A, V>> Readers =
            new Dictionary<MethodInfo, Func<A, V>>();
        internal static Func<A, V> Bind(MethodInfo method)
        {
            // A null method throws before the lock is taken.
            if (method == null) throw new ArgumentNullException("method");
            lock (Readers)
            {
                Func<A, V> found;
                if (!Readers.TryGetValue(method, out found))
                    Readers.Add(method, found = Create(method));
                return found;
            }
        }
        private static Func<A, V> Create(MethodInfo method)
        {
            // Only instance methods whose declaring type can hold an A are accepted; a static
            // method or another receiver type throws NotSupportedException.
            if (method.IsStatic || !method.DeclaringType.IsAssignableFrom(typeof(A)))
                throw new NotSupportedException("Method reader receiver mismatch.");
            DynamicMethod dynamic = new DynamicMethod("SandboxReadMethod_" + method.Name,
                typeof(V), new Type[] { typeof(A) }, typeof(MethodReader<A, V>).Module, true);
            ILGenerator il = dynamic.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // OpCodes.Call runs the given method body directly, so an override in a subclass of A
            // is not dispatched to.
            il.Emit(OpCodes.Call, method);
            il.Emit(OpCodes.Ret);
            return (Func<A, V>)dynamic.CreateDelegate(typeof(Func<A, V>));
        }
    }

    // Path lists are copied into fixed-size buffers; the list instance itself is kept.
    internal sealed class VectorPathSlot<A> : IShadowSlot where A : class
    {
        private readonly A target;
        private readonly Func<A, List<Vector3>> read;
        private readonly List<Vector3> path;
        private readonly Vector3[] real;
        private readonly Vector3[] shadow;
        private int realCount;
        private int shadowCount;
        private int realCapacity;
        /// <summary>
        /// A negative limit or a null list throws. The list instance is kept, and the shadow starts
        /// as a copy of its current points, so a list longer than limit also throws here.
        /// </summary>
        public VectorPathSlot(A value, FieldInfo field, int limit)
        {
            if (limit < 0) throw new ArgumentOutOfRangeException("limit");
            target = value;
            read = FieldAccess.Reader<A, List<Vector3>>(field);
            path = read(target);
            if (path == null) throw new NotSupportedException("A null path list is unsupported.");
            real = new Vector3[limit];
            shadow = new Vector3[limit];
            shadowCount = CopyTo(shadow);
        }
        private int CopyTo(Vector3[] destination)
        {
            // If the field now holds a different list, the kept instance no longer matches and the
            // copy throws.
            if (!ReferenceEquals(read(target), path))
                throw new InvalidOperationException("Path list identity changed.");
            int count = path.Count;
            // Example: with limit 8, a list of 3 points is copied and 3 is returned, while 9
            // points throw.
            if (count > destination.Length) throw new NotSupportedException("Path point bound exceeded.");
            path.CopyTo(destination, 0);
            return count;
        }
        private void CopyFrom(Vector3[] source, int count)
        {
            // Refilling in place keeps the same list object, so the identity check in CopyTo still
            // holds afterwards.
            path.Clear();
            for (int idx = 0; idx < count; idx++) path.Add(source[idx]);
        }
        public void CaptureReal() { realCount = CopyTo(real); realCapacity = path.Capacity; }
        public void InstallShadow() { CopyFrom(shadow, shadowCount); }
        public void CaptureShadow() { shadowCount = CopyTo(shadow); }
        public void RestoreReal()
        { CopyFrom(real, realCount); if (path.Capacity != realCapacity) path.Capacity = realCapacity; }
    }
}
