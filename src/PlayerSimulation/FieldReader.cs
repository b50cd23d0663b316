/*
 * Produces a compiled getter for an instance field on a reference type. The DynamicMethod loads
 * its argument, casts it to the declaring type when TSource differs from that type, reads the
 * field and returns it. Static fields, value-type sources or declaring types, and fields not
 * assignable to TValue throw NotSupportedException.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
#nullable disable
namespace TooManyLags.PlayerSimulation;

// Direct Harmony PropertyGetter delegates retain their instance specialisation.
// Emit the equivalent field load so one reader services every ZDOExtraData.
internal static class FieldReader
{
    internal static Func<TSource, TValue> Create<TSource, TValue>(FieldInfo field)
    {
        if (field == null || field.IsStatic || !typeof(TValue).IsAssignableFrom(field.FieldType)
            || typeof(TSource).IsValueType || field.DeclaringType.IsValueType)
            throw new NotSupportedException("Unsupported read-only field getter.");
        // The final true argument skips JIT visibility checks, so non-public fields can be read;
        // the method is hosted in this type's module.
        var method = new DynamicMethod("TooManyLagsRead_" + field.Name,
            typeof(TValue), new[] { typeof(TSource) }, typeof(FieldReader).Module, true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        if (typeof(TSource) != field.DeclaringType)
            il.Emit(OpCodes.Castclass, field.DeclaringType);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<TSource, TValue>)method.CreateDelegate(typeof(Func<TSource, TValue>));
    }
}
