/*
 * Provides two helpers for the mob bridge. The first is a check that a character's network object
 * is gone or has advanced more than one owner revision past a given number. The second is a warmup
 * that spreads reflection-driven JIT preparation over many frames. Begin captures a field list and
 * six method handles into shared static state. Each later Pump call warms at most one field and
 * prepares at most one method until both lists run out. Cancel drops the lists and resets the
 * cursors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags;

internal static class MobBridgeActorExtensions
{
    /// <summary>
    /// Returns true when the character is destroyed, has no valid ZNetView or ZDO, or its ZDO owner
    /// revision is at least two above the given one; for example, revision 5 counts as revised only
    /// from OwnerRevision 7.
    /// </summary>
    internal static bool OwnerRevisionRevised(
        this Character actor,
        uint revision)
    {
        ZNetView view = actor
            ? actor.GetComponent<ZNetView>()
            : null;
        ZDO zdo = view && view.IsValid()
            ? view.GetZDO()
            : null;
        return zdo == null || zdo.OwnerRevision > revision + 1u;
    }
}

internal static class MobBridgeWarmup
{
    /// <summary>
    /// Shared cursor state for Pump: the arrays are walked by the two indexes and exist only while
    /// active is true.
    /// </summary>
    private static FieldInfo[] fields;
    private static MethodBase[] methods;
    private static int fieldIndex;
    private static int methodIndex;
    private static bool active;
    private static bool failed;

    internal static void Begin()
    {
        // Once a failure is recorded it is never cleared, not even by Cancel, so every later Begin
        // returns here without retrying.
        if (active || failed)
        {
            return;
        }

        try
        {
            fields = MobBridgeNativeActor.WarmFields();
            // Indexing [0] throws when a type exposes no instance constructor, which lands in the
            // catch; a missing Create method becomes a null entry that Pump skips.
            methods = new MethodBase[]
            {
                typeof(MobBridgeNativeActor).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance)[0],
                typeof(MobBridgeAnimation).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance)[0],
                typeof(MobBridgeSimulation).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance)[0],
                typeof(MobBridgeHit).GetMethod(
                    "Create",
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static),
                typeof(MobBridgeSkin).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance)[0],
                typeof(MobBridgeEffects).GetConstructors(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance)[0],
            };
            active = true;
        }
        catch (Exception error)
        {
            // Leaves active false, so Pump does nothing and setup happens at runtime instead.
            failed = true;
            Plugin.Warn(
                "Mob bridge warmup unavailable; runtime setup retained: " +
                error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Stops the warmup immediately; it does not touch the failed flag.
    /// </summary>
    internal static void Cancel()
    {
        active = false;
        fields = null;
        methods = null;
        fieldIndex = 0;
        methodIndex = 0;
    }

    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "Optional JIT warmup has an explicit lazy fallback")]
    internal static void Pump()
    {
        // Does nothing until Begin has succeeded, so the arrays are never dereferenced while null.
        if (!active)
        {
            return;
        }

        try
        {
            if (fieldIndex < fields.Length)
            {
                MobBridgeNativeActor.WarmField(fields[fieldIndex++]);
            }

            if (methodIndex < methods.Length)
            {
                MethodBase current = methods[methodIndex++];
                // Generic method definitions cannot be prepared without type arguments, so they
                // are passed over.
                if (current != null && !current.IsGenericMethodDefinition)
                {
                    RuntimeHelpers.PrepareMethod(current.MethodHandle);
                }
            }

            // With, say, 3 fields and 6 methods, the sixth call finishes both lists and releases
            // them here.
            if (fieldIndex >= fields.Length && methodIndex >= methods.Length)
            {
                active = false;
                fields = null;
                methods = null;
            }
        }
        catch (Exception)
        {
            // Skips the entry that threw in both lists, so one bad item cannot stall the warmup.
            fieldIndex++;
            methodIndex++;
        }
    }
}
