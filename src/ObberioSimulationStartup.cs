/*
 * Checks and rewires the simulation patch groups of another Harmony-based mod loaded in the same
 * process, and is meant to run before a world loads: Validate and SynchronizeHooks both refuse
 * once a ZNet or ZNetScene instance exists. Validate scans the IL of that mod's installer method
 * and pairs each type token it loads with the following call to TryPatchAll. It throws unless
 * every name in groups is reached. Remove unpatches the hooks that the mod's own Harmony instance
 * installed for its simulation groups. SynchronizeHooks writes the mod's static bool dispatch
 * flags and installs dispatcher patch classes, rolling both back if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TooManyLags;

internal static class ObberioSimulationStartup
{
    /// <summary>
    /// Group type names that Validate must see installed, and that IsSimulationGroup accepts;
    /// ordinal comparison makes the match case-sensitive.
    /// </summary>
    static readonly HashSet<string> groups = new(StringComparer.Ordinal)
    {
        "ShipFixesGroup", "ServerShipSimulationPatches", "ServerAuthorityPatches",
        "ServerStabilityPatches", "MonsterAIPatches", "ServerOwnershipPatches", "ServerOwnershipPatchesV3"
    };
    /// <summary>
    /// Opcode lookup tables: shortCodes is indexed by a one-byte opcode, and longCodes by the
    /// second byte of a two-byte opcode whose first byte is 0xFE.
    /// </summary>
    static readonly OpCode[] shortCodes = new OpCode[256], longCodes = new OpCode[256];
    static ObberioSimulationStartup()
    {
        foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            OpCode c = (OpCode)f.GetValue(null); ushort v = (ushort)c.Value;
            // OpCode.Value is a short, so a two-byte opcode such as 0xFE01 is negative; cast to
            // ushort it becomes 0xFE01 again and lands in longCodes[0x01].
            if (v < 256) shortCodes[v] = c; else if ((v & 0xFF00) == 0xFE00) longCodes[v & 0xFF] = c;
        }
    }

    internal static void Validate(MethodInfo initialize)
    {
        if (ZNet.instance is not null || ZNetScene.instance is not null)
            throw new NotSupportedException("Server-Side Simulation can only be selected before loading a world; restart the server.");
        HashSet<string> found = new(StringComparer.Ordinal);
        // Looked up on the installer's own declaring type with a single Type parameter; a missing
        // or non-void match stops before any IL is read.
        MethodInfo execute = initialize.DeclaringType.GetMethod("TryPatchAll", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(Type) }, null)!;
        if (execute == null || execute.ReturnType != typeof(void))
            throw new NotSupportedException("FiresGhettoNetworking's simulation installer changed.");
        // Walks the raw IL one instruction at a time, skipping each operand by OperandSize and
        // keeping only 4-byte operands as a possible token.
        byte[] il = initialize.GetMethodBody()!.GetILAsByteArray();
        Type? pending = null;
        for (int i = 0; i < il.Length;)
        {
            byte b = il[i++];
            // A 0xFE prefix consumes one more byte to select the two-byte opcode.
            OpCode op = b == 0xFE ? longCodes[il[i++]] : shortCodes[b];
            int size = OperandSize(op.OperandType, il, i);
            int token = size == 4 ? BitConverter.ToInt32(il, i) : 0;
            i += size;
            // An ldtoken whose top byte is 0x02 is a type-definition token, and that type is
            // remembered. The next call to the installer consumes it, so a call with no remembered
            // type, with a type from another assembly, or with a non-group type aborts the scan.
            if (op == OpCodes.Ldtoken && ((uint)token & 0xFF000000U) == 0x02000000U)
                pending = initialize.Module.ResolveType(token);
            else if (op == OpCodes.Call && token == execute.MetadataToken)
            {
                if (pending is null || pending.Assembly != initialize.DeclaringType.Assembly || !IsSimulationGroup(pending))
                    throw new NotSupportedException("FiresGhettoNetworking's simulation patch groups changed; no hooks were removed.");
                // SssQuietPass passes the group check but is not counted, and repeated calls for
                // one group collapse into a single entry.
                if (groups.Contains(pending.Name)) found.Add(pending.Name);
                pending = null;
            }
        }
        // Extra calls to accepted groups are tolerated; only a group that is never reached fails.
        if (!found.SetEquals(groups))
            throw new NotSupportedException("FiresGhettoNetworking's simulation startup contract changed; no hooks were removed.");
    }

    static bool IsSimulationGroup(Type type)
        => type.Namespace == "FiresGhettoNetworkMod" && (groups.Contains(type.Name) || type.Name == "SssQuietPass");

    /// <summary>
    /// Operand length in bytes by operand type. InlineSwitch reads its own target count at offset:
    /// a count of 3 gives 4 + 3 * 4 = 16 bytes, and checked arithmetic turns a huge count into an
    /// OverflowException. Every other type, including tokens and long branch targets, takes 4
    /// bytes.
    /// </summary>
    static int OperandSize(OperandType type, byte[] il, int offset) => type switch
    {
        OperandType.InlineNone => 0,
        OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
        OperandType.InlineVar => 2,
        OperandType.InlineI8 or OperandType.InlineR => 8,
        OperandType.InlineSwitch => checked(4 + BitConverter.ToInt32(il, offset) * 4),
        _ => 4
    };

    /// <summary>
    /// Unpatches only hooks whose owner id is the mod's Harmony instance and whose patch class
    /// comes from a simulation group in the given assembly; it throws before touching anything if
    /// the static Harmony property is missing or holds no Harmony.
    /// </summary>
    internal static void Remove(Assembly assembly)
    {
        Type mod = assembly.GetType("FiresGhettoNetworkMod.FiresGhettoNetworkMod", true)!;
        PropertyInfo? hp = mod.GetProperty("Harmony", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Harmony? harmony = hp?.GetValue(null, null) as Harmony;
        if (harmony is null)
            throw new NotSupportedException("FiresGhettoNetworking's patch owner is unavailable.");
        // Matches are collected first and unpatched afterwards, so nothing is removed while
        // patched methods are still being enumerated.
        List<KeyValuePair<MethodBase, MethodInfo>> selected = new();
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
        foreach (Patch patch in All(Harmony.GetPatchInfo(method)))
        {
            // Climbs to the outermost declaring type, so a patch method in a class nested inside a
            // group counts as that group's.
            Type? owner = patch.PatchMethod.DeclaringType;
            while (owner?.DeclaringType != null) owner = owner.DeclaringType;
            if (patch.owner == harmony.Id && owner?.Assembly == assembly && IsSimulationGroup(owner))
                selected.Add(new KeyValuePair<MethodBase, MethodInfo>(method, patch.PatchMethod));
        }
        foreach (KeyValuePair<MethodBase, MethodInfo> hook in selected) harmony.Unpatch(hook.Key, hook.Value);
    }

    /// <summary>
    /// Flattens one method's patch info in a fixed order: prefixes, postfixes, transpilers, then
    /// finalizers.
    /// </summary>
    static IEnumerable<Patch> All(Patches patches)
    {
        foreach (Patch patch in patches.Prefixes) yield return patch;
        foreach (Patch patch in patches.Postfixes) yield return patch;
        foreach (Patch patch in patches.Transpilers) yield return patch;
        foreach (Patch patch in patches.Finalizers) yield return patch;
    }

    /// <summary>
    /// Returns quietly if the hook holder type is absent. Every lookup and signature check runs
    /// before any flag is written.
    /// </summary>
    internal static void SynchronizeHooks(Assembly assembly, bool enabled)
    {
        Type? holderType = assembly.GetType("FiresGhettoNetworkMod.ObberioHooks", false);
        if (holderType is null)
            return;
        if (ZNet.instance is not null || ZNetScene.instance is not null)
            throw new NotSupportedException("FiresGhettoNetworking's simulation hooks require a server restart.");
        MethodInfo dispatcher = holderType.GetMethod("On", BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(Type) }, null)!;
        if (dispatcher is null || dispatcher.ReturnType != typeof(bool))
            throw new NotSupportedException("FiresGhettoNetworking's feature dispatcher contract changed.");
        // There are six flags but only four group names. Each of the first four takes its value
        // from the mod's On dispatcher, while the two ownership flags sit past the end of
        // groupNames and always become false. When enabled is false, all six become false.
        string[] fieldNames = { "s_serverAuthority", "s_stability", "s_shipSim", "s_shipFixes", "s_ownershipV2", "s_ownershipV3" };
        string[] groupNames = { "ServerAuthorityPatches", "ServerStabilityPatches", "ServerShipSimulationPatches", "ShipFixesGroup" };
        FieldInfo[] fields = new FieldInfo[fieldNames.Length];
        bool[] original = new bool[fieldNames.Length];
        bool[] intended = new bool[fieldNames.Length];
        for (int i = 0; i < fieldNames.Length; i++)
        {
            fields[i] = holderType.GetField(fieldNames[i], BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic)!;
            // The fields are written later, so a readonly or non-bool field is rejected up front.
            if (fields[i] == null || fields[i].FieldType != typeof(bool) || fields[i].IsInitOnly)
                throw new NotSupportedException("FiresGhettoNetworking's simulation dispatch field changed: " + fieldNames[i]);
            // Entry values are kept so the catch block can restore them.
            original[i] = (bool)fields[i].GetValue(null)!;
            intended[i] = enabled && i < groupNames.Length && (bool)dispatcher.Invoke(null, new object[] { assembly.GetType(
                "FiresGhettoNetworkMod." + groupNames[i], true)! })!;
        }
        string[] dispatchers = { "ZoneSystemUpdate", "ZDOManRemovePeer", "TombStoneAwake", "ZRoutedRpcRouteRPC",
            "WearNTearUpdateSupport", "ShipCustomFixedUpdate", "ZNetSceneShutdown" };
        List<Type> pendingDispatchers = new();
        HashSet<MethodInfo> dispatcherPatches = new();
        // Only when enabling, each nested dispatcher class must exist, expose a parameterless
        // static bool Prepare, and declare at least one method with a Harmony patch attribute;
        // those methods make up dispatcherPatches.
        if (enabled) foreach (string name in dispatchers)
        {
            Type? dispatcherType = holderType.GetNestedType(name, BindingFlags.NonPublic);
            if (dispatcherType is null)
                throw new NotSupportedException("FiresGhettoNetworking's simulation dispatcher changed: " + name);
            MethodInfo? prepare = dispatcherType.GetMethod("Prepare", BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (prepare == null || prepare.ReturnType != typeof(bool))
                throw new NotSupportedException("FiresGhettoNetworking's dispatcher preparation changed: " + name);
            int total = 0;
            foreach (MethodInfo candidate in dispatcherType.GetMethods(BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic))
                if (candidate.IsDefined(typeof(HarmonyPrefix), false) || candidate.IsDefined(typeof(HarmonyPostfix), false)
                    || candidate.IsDefined(typeof(HarmonyTranspiler), false) || candidate.IsDefined(typeof(HarmonyFinalizer), false))
                { dispatcherPatches.Add(candidate); total++; }
            if (total == 0)
                throw new NotSupportedException("FiresGhettoNetworking's dispatcher patches are absent: " + name);
            pendingDispatchers.Add(dispatcherType);
        }
        // Holds only the patches added by this call, so a rollback never removes patches that were
        // present before.
        List<KeyValuePair<MethodBase, MethodInfo>> installed = new();
        Harmony? dispatcherOwner = null;
        try
        {
            // Writing the flags is the whole job when disabling.
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, intended[i]);
            if (!enabled) return;
            Type mod = assembly.GetType("FiresGhettoNetworkMod.FiresGhettoNetworkMod", true)!;
            PropertyInfo? prop = mod.GetProperty("Harmony", BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic);
            dispatcherOwner = prop?.GetValue(null, null) as Harmony;
            if (dispatcherOwner is null)
                throw new NotSupportedException("FiresGhettoNetworking's patch owner is unavailable.");
            // Patches of dispatcher classes that this Harmony owner had installed before this
            // call.
            HashSet<MethodInfo> alreadyInstalled = new();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                foreach (Patch patch in All(Harmony.GetPatchInfo(method)))
                    if (patch.owner == dispatcherOwner.Id && dispatcherPatches.Contains(patch.PatchMethod))
                        alreadyInstalled.Add(patch.PatchMethod);
            List<Type> installing = new();
            foreach (Type candidate in pendingDispatchers)
            {
                int total = 0, present = 0;
                foreach (MethodInfo patch in dispatcherPatches)
                    if (patch.DeclaringType == candidate)
                    { total++; if (alreadyInstalled.Contains(patch)) present++; }
                // A class whose patches are all present is skipped. A class with none present is
                // patched only if its Prepare returns true. A partial state, such as 2 of 3
                // present, throws.
                if (present != total)
                {
                    if (present != 0)
                        throw new NotSupportedException("FiresGhettoNetworking's shared dispatcher is only partly installed: " + candidate.Name);
                    if ((bool)candidate.GetMethod("Prepare", BindingFlags.Static | BindingFlags.DeclaredOnly
                        | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, null)!)
                        installing.Add(candidate);
                }
            }
            try
            {
                foreach (Type candidate in installing) dispatcherOwner.CreateClassProcessor(candidate).Patch();
            }
            finally
            {
                // The finally block runs even when a Patch call throws partway, so installed also
                // records patches from a class that never finished patching.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                    foreach (Patch patch in All(Harmony.GetPatchInfo(method)))
                        if (patch.owner == dispatcherOwner.Id && dispatcherPatches.Contains(patch.PatchMethod)
                            && !alreadyInstalled.Contains(patch.PatchMethod))
                            installed.Add(new KeyValuePair<MethodBase, MethodInfo>(method, patch.PatchMethod));
            }
        }
        catch
        {
            // Any failure, including the checks inside the try, removes the newly added patches,
            // restores every flag to its entry value, and rethrows.
            if (dispatcherOwner is not null)
                foreach (KeyValuePair<MethodBase, MethodInfo> patch in installed)
                    dispatcherOwner.Unpatch(patch.Key, patch.Value);
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, original[i]);
            throw;
        }
    }
}
