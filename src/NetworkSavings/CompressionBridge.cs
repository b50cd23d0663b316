/*
 * Redirects a packet-compression size threshold inside another assembly's method to this program's
 * own minimum, using a Harmony transpiler. Validate finds the non-public instance TryCompress on
 * the named type. It runs Rewrite over both the method's original IL and its currently patched IL,
 * so an unexpected shape throws before anything is patched. Install then registers the transpiler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TooManyLags.NetworkSavings
{
    internal static class CompressionBridge
    {
        /// <summary>
        /// Throws NotSupportedException when the type or method is missing, or when either IL
        /// listing does not contain exactly one matching constant.
        /// </summary>
        internal static MethodInfo Validate(Assembly obberio)
        {
            Type type = obberio.GetType("FiresGhettoNetworkMod.CompressionPolicy", false);
            MethodInfo method = type == null ? null : type.GetMethod("TryCompress",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null) throw new NotSupportedException("OBBERIO's bounded packet compression contract is unavailable.");
            Rewrite(PatchProcessor.GetOriginalInstructions(method));
            Rewrite(PatchProcessor.GetCurrentInstructions(method, int.MaxValue));
            return method;
        }

        internal static void Install(Harmony harmony, MethodInfo method)
        {
            // Priority.Last makes Harmony run this transpiler after others on the same method, so
            // it sees their output.
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(CompressionBridge),
                nameof(Transpiler)) { priority = Priority.Last });
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            return Rewrite(source);
        }

        /// <summary>
        /// Each ldc.i4 512 becomes ldarg.1 followed by a call to StateTransfer.CompressionMinimum,
        /// so the fixed value is replaced by that method's result for the method's first declared
        /// argument. The short form ldc.i4.s cannot hold 512, so ldc.i4 is the only encoding to
        /// match. Exactly one occurrence is required; zero or several throw.
        /// </summary>
        internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int literalConstants = 0;
            foreach (CodeInstruction instruction in source)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (copy.opcode == OpCodes.Ldc_I4 && Equals(copy.operand, 512))
                {
                    copy.opcode = OpCodes.Ldarg_1;
                    copy.operand = null;
                    result.Add(copy);
                    result.Add(new CodeInstruction(OpCodes.Call, typeof(StateTransfer).GetMethod(
                        nameof(StateTransfer.CompressionMinimum),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                    literalConstants++;
                }
                else result.Add(copy);
            }
            if (literalConstants != 1) throw new NotSupportedException("OBBERIO's packet compression threshold changed.");
            return result;
        }
    }
}
