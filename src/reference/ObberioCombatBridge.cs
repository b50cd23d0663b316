using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace TooManyLags
{
    internal static class ObberioTargetReader<TStamp>
    {
        private static readonly Func<long, double, TStamp> create = Create();

        internal static void Initialize()
        {
            if (create == null) throw new NotSupportedException();
        }

        internal static bool TryGetValue(
            Dictionary<ZDOID, TStamp> unused,
            ZDOID id,
            out TStamp value)
        {
            if (!ObberioCombatOwnership.ShouldOverride(id))
                return unused.TryGetValue(id, out value);

            long target;
            if (!ObberioCombatOwnership.TryTargetPeer(id, out target) || target == 0L) {
                value = default(TStamp);
                return false;
            }
            value = create(target, Time.realtimeSinceStartupAsDouble);
            return true;
        }

        private static Func<long, double, TStamp> Create()
        {
            DynamicMethod method = new DynamicMethod(
                "TooManyLagsCombatTargetStamp", typeof(TStamp),
                new[] { typeof(long), typeof(double) },
                typeof(ObberioCombatBridge).Module, true);
            var il = method.GetILGenerator();
            var value = il.DeclareLocal(typeof(TStamp));
            il.Emit(OpCodes.Ldloca, value);
            il.Emit(OpCodes.Initobj, typeof(TStamp));
            il.Emit(OpCodes.Ldloca, value);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stfld, typeof(TStamp).GetField("Peer"));
            il.Emit(OpCodes.Ldloca, value);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, typeof(TStamp).GetField("At"));
            il.Emit(OpCodes.Ldloc, value);
            il.Emit(OpCodes.Ret);
            return (Func<long, double, TStamp>)method.CreateDelegate(
                typeof(Func<long, double, TStamp>));
        }
    }
}
