/*
 * Wraps a reflected MonoBehaviour named PUP to answer whether collision around a point is ready.
 * The constructor resolves private fields and methods by name into delegates bound to that
 * instance. It emits small dynamic methods that read dictionary fields and call ContainsKey or
 * Count, and it checks the IL of IsZoneReplacementReady before use, throwing when any expected
 * member or pattern is absent. ReadyPoint treats a missing instance as ready and an inactive or
 * unready session as not ready. Nearby zone transitions block readiness, cells absent from the
 * tracked dictionaries pass, and the rest defers to the instance's own collision preparation plus
 * CellReadiness.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
internal sealed class NativePup {
    private readonly MonoBehaviour pup;
    private readonly Func<object, bool> manifest;
    private readonly Func<object, bool> rejected;
    private readonly Func<object, ZNet> loaded;
    private readonly Func<Vector2Int, bool> records;
    private readonly Func<Vector2Int, bool> remote;
    private readonly Func<Vector2Int, bool> restores;
    private readonly Func<Vector3, float, bool> exact;
    private readonly Func<Vector3, float, bool> transition;
    private readonly CellReadiness readiness;
    private readonly Func<int> restoreCount;
    private readonly Func<int> transitionCount;

    internal NativePup(MonoBehaviour instance) {
        pup = instance;
        // With no instance, all delegates stay null and Present is false, so ReadyPointCore
        // returns before using any of them.
        if (ReferenceEquals(instance, null)) { return; }
        Type type = instance.GetType();
        ValidateDedicatedReadiness(type);
        manifest = FieldReader.Create<object, bool>(Field(type, "multiplayerManifestReceived"));
        rejected = FieldReader.Create<object, bool>(Field(type, "multiplayerRejected"));
        loaded = FieldReader.Create<object, ZNet>(Field(type, "loadedZNet"));
        records = Contains(type, "records");
        remote = Contains(type, "multiplayerRemoteCells");
        restores = Contains(type, "restoreSupportCells");
        restoreCount = Count(type, "restoreSupportCells");
        transitionCount = Count(type, "zoneTransitions");
        exact = Bind<Func<Vector3, float, bool>>(type, "PrepareExactCollision", pup);
        transition = Bind<Func<Vector3, float, bool>>(type, "IsZoneTransitionNear", pup);
        readiness = CellReadiness.Create(pup);
    }

    internal bool Present { get { return !ReferenceEquals(pup, null); } }
    internal bool Active {
        get { return pup && pup.isActiveAndEnabled && ZNet.instance && !ZNet.IsSinglePlayer; }
    }
    internal bool SessionReady {
        get {
            if (!Active) { return true; }
            // A client is ready once a manifest arrived or it was rejected, and a server once the
            // instance loaded against the current ZNet.
            if (!ZNet.instance.IsServer()) { return manifest(pup) || rejected(pup); }
            return ReferenceEquals(loaded(pup), ZNet.instance);
        }
    }

    // Conservatively widens relevance through native peripheral cells.
    internal bool Relevant(Vector3 point, float radius) {
        // Unusable input reports relevance, so callers take the stricter path.
        if (!Finite(point.x) || !Finite(point.z) || !Finite(radius) || radius < 0f || radius > 1e8f ||
            Mathf.Abs(point.x) > 1e8f || Mathf.Abs(point.z) > 1e8f) { return true; }
        const float sectorSize = 64f;
        // Cells are 64 units square and cover the bounding square of the circle; point (100, 0,
        // -10) with radius 30 spans x cells 1..2 and y cells -1..0.
        int minX = Mathf.FloorToInt((point.x - radius) / sectorSize);
        int maxX = Mathf.FloorToInt((point.x + radius) / sectorSize);
        int minY = Mathf.FloorToInt((point.z - radius) / sectorSize);
        int maxY = Mathf.FloorToInt((point.z + radius) / sectorSize);
        // Spans wider than 64 cells are treated as relevant instead of being scanned.
        if ((long)maxX - minX > 64 || (long)maxY - minY > 64) { return true; }
        for (int x = minX; x <= maxX; x++)
        for (int y = minY; y <= maxY; y++) {
            Vector2Int coordinate = new Vector2Int(x, y);
            if (records(coordinate) || remote(coordinate) || restores(coordinate)) { return true; }
        }
        return false;
    }

    internal bool ReadyPoint(Vector3 point, float radius) {
        // Any exception is logged and reported as not ready.
        try { return ReadyPointCore(point, radius); }
        catch (Exception error) {
            Plugin.Warn("PUP collision readiness pending: " + error.Message);
            return false;
        }
    }

    private bool ReadyPointCore(Vector3 point, float radius) {
        if (!Present) { return true; }
        if (!Active || !SessionReady ||
            !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || !Finite(radius) ||
            radius < 0f || radius > 56f || Mathf.Abs(point.x) > 1e8f || Mathf.Abs(point.z) > 1e8f) { return false; }
        // The transition check runs only when a transition or restore collection is non-empty.
        if ((transitionCount() != 0 || restoreCount() != 0) && transition(point, radius)) { return false; }
        if (!Relevant(point, radius)) { return true; }
        return exact(point, radius) && readiness.Ready(point, radius);
    }

    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private static void ValidateDedicatedReadiness(Type type) {
        MethodInfo readiness = type.GetMethod("IsZoneReplacementReady",
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(Vector3), typeof(float) }, null);
        if (readiness == null || readiness.ReturnType != typeof(bool)) {
            throw new NotSupportedException("PUP replacement readiness contract changed.");
        }
        MethodInfo proxy = type.GetMethod("HasPreparedDedicatedCollision",
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            new[] { typeof(Vector2Int), typeof(Vector3), typeof(float) }, null);
        List<CodeInstruction> instructions = PatchProcessor.GetOriginalInstructions(readiness);
        // When the proxy method exists, it must return bool and be called directly inside the
        // readiness method.
        if (proxy != null) {
            if (proxy.ReturnType == typeof(bool)) {
                foreach (CodeInstruction instruction in instructions) {
                    if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && proxy.Equals(instruction.operand)) { return; }
                }
            }
            throw new NotSupportedException("PUP dedicated proxy readiness contract changed.");
        }
        MethodInfo dedicated = typeof(ZNet).GetMethod("IsDedicated", Type.EmptyTypes);
        // Otherwise, the first IsDedicated call must be followed by a brtrue whose target starts a
        // load-local, push-1, add sequence.
        for (int i = 0; i + 1 < instructions.Count; i++) {
            if (!dedicated.Equals(instructions[i].operand)) { continue; }
            CodeInstruction branch = instructions[i + 1];
            if ((branch.opcode != OpCodes.Brtrue && branch.opcode != OpCodes.Brtrue_S) ||
                !(branch.operand is Label)) { break; }
            Label home = (Label)branch.operand;
            for (int j = i + 2; j + 2 < instructions.Count; j++) {
                if (!instructions[j].labels.Contains(home)) { continue; }
                if (!instructions[j].opcode.Name.StartsWith("ldloc", StringComparison.Ordinal) ||
                    instructions[j + 1].opcode != OpCodes.Ldc_I4_1 || instructions[j + 2].opcode != OpCodes.Add) { break; }
                return;
            }
            break;
        }
        throw new NotSupportedException("PUP dedicated readiness contract changed.");
    }

    private static FieldInfo Field(Type type, string name) {
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field == null) { throw new MissingFieldException(type.FullName, name); }
        return field;
    }

    private static MethodInfo Method(Type type, string name) {
        // Overloaded names make GetMethod throw AmbiguousMatchException.
        MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (method == null) { throw new MissingMethodException(type.FullName, name); }
        return method;
    }

    private static T Bind<T>(Type type, string name, object target) where T : class {
        // The delegate is closed over the target instance.
        return (T)(object)Delegate.CreateDelegate(typeof(T), target, Method(type, name));
    }

    private Func<Vector2Int, bool> Contains(Type type, string name) {
        FieldInfo field = Field(type, name);
        MethodInfo method = field.FieldType.GetMethod("ContainsKey", new[] { typeof(Vector2Int) });
        if (method == null) { throw new MissingMethodException(field.FieldType.FullName, "ContainsKey"); }
        // Skipping visibility checks lets the emitted code read the private field; binding the
        // delegate to pup supplies it as the first argument.
        DynamicMethod dynamic = new DynamicMethod("TooManyLagsNativeContains_" + name,
            typeof(bool), new[] { type, typeof(Vector2Int) }, typeof(NativePup).Module, true);
        ILGenerator il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Callvirt, method); il.Emit(OpCodes.Ret);
        return (Func<Vector2Int, bool>)dynamic.CreateDelegate(typeof(Func<Vector2Int, bool>), pup);
    }

    private Func<int> Count(Type type, string name) {
        FieldInfo field = Field(type, name);
        // Reads Count through the field type's Count property getter.
        DynamicMethod dynamic = new DynamicMethod("TooManyLagsNativeCount_" + name,
            typeof(int), new[] { type }, typeof(NativePup).Module, true);
        ILGenerator il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Callvirt, field.FieldType.GetProperty("Count").GetGetMethod());
        il.Emit(OpCodes.Ret);
        return (Func<int>)dynamic.CreateDelegate(typeof(Func<int>), pup);
    }
}
}
