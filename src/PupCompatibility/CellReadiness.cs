/*
 * Defines an abstract readiness check for a point and radius. Create builds a matching
 * TypedCellReadiness from the generic arguments of three private fields on the given component.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags.PupCompatibility
{
    internal abstract class CellReadiness
    {
        internal abstract bool Ready(Vector3 point, float radius, bool dedicatedProved = false);

        internal static CellReadiness Create(MonoBehaviour pup)
        {
            Type pupType = pup.GetType();
            // The generic arguments are read positionally; records contributes the first argument
            // of its own second argument. If a field is missing, GetField returns null and this
            // line throws.
            Type storageType = pupType.GetField("multiplayerRemoteCells", BindingFlags.Instance | BindingFlags.NonPublic).FieldType.GetGenericArguments()[1];
            Type colliderType = pupType.GetField("fastColliderCells", BindingFlags.Instance | BindingFlags.NonPublic).FieldType.GetGenericArguments()[1];
            Type recordType = pupType.GetField("records", BindingFlags.Instance | BindingFlags.NonPublic).FieldType.GetGenericArguments()[1].GetGenericArguments()[0];
            Type type = typeof(TypedCellReadiness<,,>).MakeGenericType(storageType, colliderType, recordType);
            return (CellReadiness)Activator.CreateInstance(type, new object[] { pup });
        }
    }
}
