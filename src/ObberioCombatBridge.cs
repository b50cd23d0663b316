/*
 * Binds by reflection to another loaded assembly's creature ownership code. The constructor checks
 * each static method's signature and each field's type, so a mismatch throws before anything is
 * used. Callers get typed delegates, MethodInfo handles, live references to that assembly's static
 * collections, and readers for its config flag, simulation flag, next-pass time and round-trip
 * time. The last-attacker table's value type is known only at runtime, so ObberioTargetReader is
 * closed over it and builds stamp values with emitted IL, asking ObberioCombatOwnership whether to
 * answer from the real table or from a chosen peer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace TooManyLags
{
    // Reflection view of OBBERIO's creature ownership balancer. Every member is
    // checked once here; a missing one leaves AI ownership uninstalled.
    internal sealed class ObberioCombatBridge
    {
        /// <summary>
        /// Matches a static bool method taking a ZNetPeer and an out float; Func cannot express the
        /// out parameter, so a dedicated delegate type is needed.
        /// </summary>
        internal delegate bool RttReader(ZNetPeer peer, out float milliseconds);
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        internal readonly MethodInfo TryHandOff;
        internal readonly MethodInfo Veto;
        internal readonly MethodInfo OnHandOff;
        internal readonly MethodInfo OnResult;
        internal readonly MethodInfo Balance;
        /// <summary>
        /// Points at the closed TryGetValue below, which takes the table first, the same argument
        /// order as an instance call to Dictionary.TryGetValue on that table.
        /// </summary>
        internal readonly MethodInfo TargetReader;
        internal readonly Func<ZDO, bool> Held;
        internal readonly Func<ZDO, bool> Possessed;
        internal readonly Func<int, bool> ExcludedPrefab;
        internal readonly Func<ZNetPeer, bool> Matched;
        internal readonly RttReader TryMeasuredRtt;
        internal readonly Func<ZDOID, double, bool> Pending;
        internal readonly Action<ZDOID, long, double> MarkPending;
        internal readonly Action<ZDOID> ClearPending;
        internal readonly Action<ZDOID> ClearOwned;
        internal readonly Action<ZDOID> ClearStreak;
        internal readonly Func<ZDO, double, bool> TryTransfer;
        internal readonly Action<ZRpc, ZDOID, long> Commit;
        internal readonly Action<ZRpc, ZDOID, bool, string> Result;
        /// <summary>
        /// These three hold the other assembly's collection objects as read once in the
        /// constructor, so changes made by either side are shared; if it later assigns a new object
        /// to a field, these references no longer track it.
        /// </summary>
        internal readonly Dictionary<ZDOID, double> Cooldowns;
        internal readonly Dictionary<long, int> PerOwner;
        internal readonly ICollection<ZNetPeer> Candidates;
        private readonly Func<ZNetPeer, int> ping;
        /// <summary>
        /// These FieldInfo values are read on every call rather than cached, so they always return
        /// the current static values.
        /// </summary>
        private readonly FieldInfo enabled;
        private readonly FieldInfo simulation;
        private readonly FieldInfo nextPass;

        internal ObberioCombatBridge(Assembly obberio)
        {
            // GetType with throwOnError set throws its own exception for a missing type, not the
            // NotSupportedException used for members.
            Type owner = obberio.GetType("FiresGhettoNetworkMod.CreatureOwnership", true);
            TryHandOff = Method(owner, "TryHandOff", typeof(bool), typeof(ZDO), typeof(double));
            Veto = Method(owner, "Veto", typeof(string), typeof(ZDO), typeof(long));
            OnHandOff = Method(owner, "OnHandOff", typeof(void), typeof(ZRpc), typeof(ZDOID), typeof(long));
            OnResult = Method(owner, "OnResult", typeof(void), typeof(ZRpc), typeof(ZDOID), typeof(bool), typeof(string));
            Balance = Method(owner, "Balance", typeof(void));
            // The field's type is not checked by Field here; its dictionary shape is inspected
            // below instead.
            Type table = Field(owner, "s_lastHitBy", null).FieldType;
            // Stamp is the value type of a Dictionary keyed by ZDOID; for example a
            // Dictionary<ZDOID, Hit> yields Hit, while any other collection type yields null.
            Type stamp = table.IsGenericType && table.GetGenericTypeDefinition() == typeof(Dictionary<,>) &&
                table.GetGenericArguments()[0] == typeof(ZDOID) ? table.GetGenericArguments()[1] : null;
            // The emitted IL writes public fields Peer as long and At as double, so a struct
            // without both, in exactly those types, is rejected here.
            if (stamp == null || !stamp.IsValueType || stamp.GetField("Peer") == null ||
                stamp.GetField("Peer").FieldType != typeof(long) || stamp.GetField("At") == null ||
                stamp.GetField("At").FieldType != typeof(double))
                throw new NotSupportedException("OBBERIO last-attacker table changed.");
            Type reader = typeof(ObberioTargetReader<>).MakeGenericType(stamp);
            // Forcing the reader's static initializer here makes a failure to build the stamp
            // factory surface during construction instead of on the first lookup.
            AccessTools.Method(reader, "Initialize").Invoke(null, null);
            TargetReader = AccessTools.Method(reader, "TryGetValue");
            Held = Bind<Func<ZDO, bool>>(owner, "Held", typeof(bool), typeof(ZDO));
            Possessed = Bind<Func<ZDO, bool>>(owner, "Possessed", typeof(bool), typeof(ZDO));
            ExcludedPrefab = Bind<Func<int, bool>>(owner, "ExcludedPrefab", typeof(bool), typeof(int));
            Pending = Bind<Func<ZDOID, double, bool>>(owner, "Pending", typeof(bool), typeof(ZDOID), typeof(double));
            MarkPending = Bind<Action<ZDOID, long, double>>(
                owner, "MarkPending", typeof(void), typeof(ZDOID), typeof(long), typeof(double));
            ClearPending = Bind<Action<ZDOID>>(owner, "ClearPending", typeof(void), typeof(ZDOID));
            ClearOwned = Bind<Action<ZDOID>>(owner, "ClearOwned", typeof(void), typeof(ZDOID));
            ClearStreak = Bind<Action<ZDOID>>(owner, "ClearStreak", typeof(void), typeof(ZDOID));
            // Delegates over the original methods enter their Harmony patches.
            TryTransfer = (Func<ZDO, double, bool>)Delegate.CreateDelegate(typeof(Func<ZDO, double, bool>), TryHandOff);
            Commit = (Action<ZRpc, ZDOID, long>)Delegate.CreateDelegate(typeof(Action<ZRpc, ZDOID, long>), OnHandOff);
            Result = (Action<ZRpc, ZDOID, bool, string>)Delegate.CreateDelegate(
                typeof(Action<ZRpc, ZDOID, bool, string>), OnResult);
            Cooldowns = (Dictionary<ZDOID, double>)Field(
                owner, "s_cooldowns", typeof(Dictionary<ZDOID, double>)).GetValue(null);
            PerOwner = (Dictionary<long, int>)Field(owner, "s_perOwner", typeof(Dictionary<long, int>)).GetValue(null);
            // Using as rather than a cast turns a field of another collection type into null,
            // which the check below then rejects.
            Candidates = Field(owner, "s_candidates", null).GetValue(null) as ICollection<ZNetPeer>;
            if (Cooldowns == null || PerOwner == null || Candidates == null)
                throw new NotSupportedException("OBBERIO creature ownership tables unavailable.");
            enabled = Field(owner, "ConfigEnabled", typeof(ConfigEntry<bool>));
            nextPass = Field(owner, "s_nextPass", typeof(double));
            simulation = Field(obberio.GetType("FiresGhettoNetworkMod.ServerAuthorityPatches", true),
                "SimulationActive", typeof(bool));
            // MakeByRefType gives the float& parameter type that an out float parameter has in
            // reflection.
            TryMeasuredRtt = Bind<RttReader>(obberio.GetType("FiresGhettoNetworkMod.ConnectionEcho", true),
                "TryRtt", typeof(bool), typeof(ZNetPeer), typeof(float).MakeByRefType());
            ping = Bind<Func<ZNetPeer, int>>(obberio.GetType("FiresGhettoNetworkMod.LinkController", true),
                "PingMs", typeof(int), typeof(ZNetPeer));
            Matched = Bind<Func<ZNetPeer, bool>>(obberio.GetType("FiresGhettoNetworkMod.ObberioVersionGate", true),
                "IsMatched", typeof(bool), typeof(ZNetPeer));
        }

        internal bool Active()
        {
            // A null entry, such as a config not yet bound, counts as inactive rather than
            // throwing.
            ConfigEntry<bool> entry = (ConfigEntry<bool>)enabled.GetValue(null);
            return entry != null && entry.Value;
        }

        internal bool Simulation()
        {
            return (bool)simulation.GetValue(null);
        }

        internal double NextPass()
        {
            return (double)nextPass.GetValue(null);
        }

        internal float Rtt(ZNetPeer peer)
        {
            float measured;
            // A measured value wins; otherwise the integer ping is widened, so a failed
            // measurement with PingMs returning 85 yields 85f.
            return TryMeasuredRtt(peer, out measured) ? measured : ping(peer);
        }

        private static MethodInfo Method(Type type, string name, Type result, params Type[] parameters)
        {
            // Lookup uses the exact parameter types, so only the overload with that list matches;
            // the return type is compared separately because GetMethod does not consider it.
            MethodInfo method = type.GetMethod(name, Static, null, parameters, null);
            if (method == null || method.ReturnType != result)
                throw new NotSupportedException("OBBERIO member changed: " + type.Name + "." + name);
            return method;
        }

        private static T Bind<T>(Type type, string name, Type result, params Type[] parameters) where T : Delegate
        {
            // CreateDelegate still throws if T's signature differs from the checked method, so
            // each caller's type arguments must mirror the listed parameters.
            return (T)Delegate.CreateDelegate(typeof(T), Method(type, name, result, parameters));
        }

        private static FieldInfo Field(Type type, string name, Type expected)
        {
            FieldInfo field = type.GetField(name, Static);
            // And binds tighter than or: a missing field always fails, and the type is compared
            // only when expected is given.
            if (field == null || expected != null && field.FieldType != expected)
                throw new NotSupportedException("OBBERIO member changed: " + type.Name + "." + name);
            return field;
        }
    }

    internal static class ObberioTargetReader<TStamp>
    {
        /// <summary>
        /// Built once per closed stamp type, during that type's static initialization.
        /// </summary>
        private static readonly Func<long, double, TStamp> create = Create();

        internal static void Initialize()
        {
            // Reading create is what triggers the initializer; the null check gives that read a
            // use.
            if (create == null) throw new NotSupportedException();
        }

        internal static bool TryGetValue(
            Dictionary<ZDOID, TStamp> table,
            ZDOID id,
            out TStamp value)
        {
            // Without an override the call behaves exactly like the dictionary's own lookup,
            // including its out value.
            if (!ObberioCombatOwnership.ShouldOverride(id))
                return table.TryGetValue(id, out value);

            long target;
            // A zero peer is treated as no target, returning false with a default stamp just as a
            // missing key would.
            if (!ObberioCombatOwnership.TryTargetPeer(id, out target) || target == 0L) {
                value = default(TStamp);
                return false;
            }
            // At receives the current real time, so the synthesized entry carries a fresh
            // timestamp each time it is read.
            value = create(target, Time.realtimeSinceStartupAsDouble);
            return true;
        }

        private static Func<long, double, TStamp> Create()
        {
            // Attaching to this module with skipVisibility set lets the IL use the stamp type even
            // if that type is not public.
            DynamicMethod method = new DynamicMethod(
                "TooManyLagsCombatTargetStamp", typeof(TStamp),
                new[] { typeof(long), typeof(double) },
                typeof(ObberioCombatBridge).Module, true);
            var il = method.GetILGenerator();
            var value = il.DeclareLocal(typeof(TStamp));
            il.Emit(OpCodes.Ldloca, value);
            // Initobj zeroes every field first, so fields other than Peer and At keep default
            // values; the sequence equals new TStamp { Peer = peer, At = at }.
            il.Emit(OpCodes.Initobj, typeof(TStamp));
            il.Emit(OpCodes.Ldloca, value);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stfld, typeof(TStamp).GetField("Peer"));
            il.Emit(OpCodes.Ldloca, value);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, typeof(TStamp).GetField("At"));
            // Ldloc pushes a copy of the struct, which becomes the return value.
            il.Emit(OpCodes.Ldloc, value);
            il.Emit(OpCodes.Ret);
            return (Func<long, double, TStamp>)method.CreateDelegate(
                typeof(Func<long, double, TStamp>));
        }
    }
}
