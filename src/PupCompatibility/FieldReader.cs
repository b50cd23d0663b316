/*
 * Builds a delegate from a dynamic method whose IL loads one instance field from a reference-type
 * argument and returns it. When the source type differs from the field's declaring type, the
 * argument is cast to the declaring type first.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace TooManyLags.PupCompatibility
{
    // Compiles a fresh dynamic-method accessor that reads one exact instance field.
    internal static class FieldReader
    {
        internal static Func<TSource, TValue> Create<TSource, TValue>(FieldInfo field)
        {
            // Null, static or mismatched fields and value-type sources or owners are rejected with
            // NotSupportedException, because the emitted IL treats the argument as an object
            // reference.
            if (field == null || field.IsStatic || !typeof(TValue).IsAssignableFrom(field.FieldType)
                || typeof(TSource).IsValueType || field.DeclaringType.IsValueType)
                throw new NotSupportedException("Unsupported read-only field getter.");
            // Passing the module with skipVisibility set to true lets the IL read non-public
            // fields.
            var method = new DynamicMethod("BotanicRead_" + field.Name,
                typeof(TValue), new[] { typeof(TSource) }, typeof(FieldReader).Module, true);
            ILGenerator generator = method.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            // For Create<object, T> the argument is cast here, so passing an instance of the wrong
            // type throws InvalidCastException when the delegate is called.
            if (typeof(TSource) != field.DeclaringType) generator.Emit(OpCodes.Castclass, field.DeclaringType);
            generator.Emit(OpCodes.Ldfld, field);
            generator.Emit(OpCodes.Ret);
            return (Func<TSource, TValue>)method.CreateDelegate(typeof(Func<TSource, TValue>));
        }
    }
}
