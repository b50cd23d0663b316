/*
 * Builds a cell readiness check for a component by reading the generic arguments of three of its
 * non-public fields through reflection, then instantiating TypedCellReadiness closed over those
 * types.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TooManyLags;

internal abstract class CellReadiness
{
    private const BindingFlags Fields =
        BindingFlags.Instance | BindingFlags.NonPublic;

    protected CellReadiness()
    {
    }

    internal abstract bool Ready(Vector3 point, float radius);
    /// <summary>
    /// Takes the second generic argument of each cell field, and for records the first argument
    /// nested inside its second; a missing field throws before anything is created.
    /// </summary>
    internal static CellReadiness Create(MonoBehaviour pup)
    {
        var type = pup.GetType();
        var remote = type.GetField(
            "multiplayerRemoteCells",
            Fields).FieldType.GetGenericArguments()[1];
        var field = type.GetField(
            "fastColliderCells",
            Fields).FieldType.GetGenericArguments()[1];
        var record = type.GetField(
            "records",
            Fields).FieldType.GetGenericArguments()[1].GetGenericArguments()[0];
        var typed = typeof(TypedCellReadiness<,,>)
            .MakeGenericType(remote, field, record);
        return (CellReadiness)Activator.CreateInstance(typed, new object[] { pup });
    }
}
