/*
 * Copies the IL of a fixed set of methods into DynamicMethods so they can run as a separate
 * preview, checking every instruction against a ForkPolicy before any IL is written. The
 * constructor makes three passes: it creates a DynamicMethod for each copied method and reads its
 * original instructions, then validates every instruction of every body, then emits them. The
 * first pass must finish before the others, because calls between copied methods are resolved
 * through the same dictionary. During emission, calls to replaced or copied methods and reads of
 * adapted fields become static calls, and everything else is re-emitted unchanged. Bind hands out
 * a delegate for one copied method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace NativeMobPreviewAudit
{
    internal sealed class PreviewAction : Exception
    {
        internal PreviewAction()
        {
        }
    }

    // Compiles a reviewed method body into a real DynamicMethod. Replacements are
    // explicit typed adapters; every unsupported construct is rejected at build time.
    internal sealed class NativeAiFork
    {
        /// <summary>
        /// Supplies the copy list, the replacement adapters and the allow-lists that Validate
        /// checks.
        /// </summary>
        private readonly ForkPolicy policy;
        /// <summary>
        /// Maps each copied method to its DynamicMethod. It is filled for every copy before
        /// validation, so calls between copies resolve whatever order Copies lists them in.
        /// </summary>
        private readonly Dictionary<MethodInfo, DynamicMethod> methods = new Dictionary<MethodInfo, DynamicMethod>();
        /// <summary>
        /// Original instruction lists, kept until Emit replays them into the matching
        /// DynamicMethod.
        /// </summary>
        private readonly Dictionary<MethodInfo, List<CodeInstruction>> bodies = new Dictionary<MethodInfo, List<CodeInstruction>>();
        internal int MethodCount { get { return methods.Count; } }
        internal NativeAiFork(ForkPolicy specification)
        {
            if (specification == null)
            {
                throw new ArgumentNullException("specification");
            }
            policy = specification;
            foreach (MethodInfo method in policy.Copies)
            {
                // Parameters passes the instance as DeclaringType itself rather than by reference,
                // so methods declared on value types are excluded; abstract or extern methods fail
                // the body check.
                if (method == null || method.ContainsGenericParameters || method.DeclaringType.IsValueType || method.ReturnType.IsByRef || method.GetMethodBody() == null)
                {
                    throw new NotSupportedException("Unsupported fork method.");
                }
                MethodBody body = method.GetMethodBody();
                foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses)
                {
                    // Only finally clauses pass; catch, filter and fault handlers throw here,
                    // before any IL is generated.
                    if (clause.Flags != ExceptionHandlingClauseOptions.Finally)
                    {
                        throw new NotSupportedException("Only audited try/finally regions are supported: " + method);
                    }
                }
                // skipVisibility true lets the copied bodies reach non-public members; a method
                // Update on Bird is named TmlPreview_Bird_Update.
                DynamicMethod dynamic = new DynamicMethod(
                    "TmlPreview_" + method.DeclaringType.Name + "_" + method.Name,
                    method.ReturnType,
                    Parameters(method),
                    typeof(NativeAiFork).Module,
                    true);
                dynamic.InitLocals = body.InitLocals;
                methods.Add(method, dynamic);
                // Harmony's GetOriginalInstructions defines the body's locals and labels on this
                // generator, which is what lets Emit hand LocalBuilder and Label operands back to
                // it.
                bodies.Add(method, PatchProcessor.GetOriginalInstructions(method, dynamic.GetILGenerator()));
            }
            // Every body is validated before any is emitted, so one rejected instruction aborts
            // the constructor with no method half-built.
            foreach (KeyValuePair<MethodInfo, List<CodeInstruction>> body in bodies)
            {
                foreach (CodeInstruction instruction in body.Value)
                {
                    Validate(body.Key, instruction);
                }
            }
            foreach (KeyValuePair<MethodInfo, List<CodeInstruction>> body in bodies)
            {
                Emit(body.Key, body.Value);
            }
        }
        /// <summary>
        /// T must be a delegate type matching Parameters(root), with the instance first for
        /// instance methods; only methods from policy.Copies can be roots.
        /// </summary>
        internal T Bind<T>(MethodInfo root) where T : class
        {
            DynamicMethod method;
            if (!methods.TryGetValue(root, out method))
            {
                throw new NotSupportedException("Root not included.");
            }
            return method.CreateDelegate(typeof(T)) as T;
        }
        private static Type[] Parameters(MethodInfo method)
        {
            ParameterInfo[] arguments = method.GetParameters();
            // An instance method Move(int, float) on Bird yields [Bird, int, float]; a static one
            // yields [int, float].
            Type[] result = new Type[arguments.Length + (method.IsStatic ? 0 : 1)];
            int offset = 0;
            if (!method.IsStatic)
            {
                result[offset++] = method.DeclaringType;
            }
            foreach (ParameterInfo argument in arguments)
            {
                result[offset++] = argument.ParameterType;
            }
            return result;
        }
        /// <summary>
        /// An adapter must be static, return the same type, and take exactly the original's
        /// parameters with the instance first. An instance bool Think(float) on Bird needs static
        /// bool X(Bird, float).
        /// </summary>
        private static void Match(MethodInfo original, MethodInfo replacement)
        {
            Type[] expected = Parameters(original);
            ParameterInfo[] actual = replacement.GetParameters();
            if (!replacement.IsStatic || replacement.ReturnType != original.ReturnType || expected.Length != actual.Length)
            {
                throw new NotSupportedException("Adapter signature mismatch: " + original);
            }
            for (int index = 0; index < expected.Length; index++)
            {
                if (expected[index] != actual[index].ParameterType)
                {
                    throw new NotSupportedException("Adapter argument mismatch: " + original);
                }
            }
        }
        private void Validate(MethodInfo source, CodeInstruction instruction)
        {
            OpCode op = instruction.opcode;
            // Only try and finally boundaries are accepted here, mirroring the clause check in the
            // constructor.
            foreach (ExceptionBlock block in instruction.blocks)
            {
                if (block.blockType != ExceptionBlockType.BeginExceptionBlock &&
                    block.blockType != ExceptionBlockType.BeginFinallyBlock &&
                    block.blockType != ExceptionBlockType.EndExceptionBlock)
                {
                    throw new NotSupportedException("Unsupported exception region in " + source);
                }
            }
            // Rejects function pointers, jmp, stack allocation and raw block copy or init.
            if (op == OpCodes.Calli || op == OpCodes.Jmp || op == OpCodes.Ldftn || op == OpCodes.Ldvirtftn || op == OpCodes.Localloc || op == OpCodes.Cpblk || op == OpCodes.Initblk)
            {
                throw new NotSupportedException("Unsupported instruction in " + source + ": " + op);
            }
            MethodBase operand = instruction.operand as MethodBase;
            if (operand != null)
            {
                MethodInfo method = operand as MethodInfo;
                MethodInfo replacement;
                // Replacements win over copies, and Emit checks them in the same order.
                if (method != null && policy.Replacements.TryGetValue(method, out replacement))
                {
                    Match(method, replacement);
                    return;
                }
                if (method != null && methods.ContainsKey(method))
                {
                    // A direct call to the copy would skip overrides, so an overridable callvirt
                    // target needs an adapter. Non-virtual or sealed targets called with callvirt
                    // pass.
                    if (op == OpCodes.Callvirt && method.IsVirtual && !method.IsFinal)
                    {
                        throw new NotSupportedException("Virtual dispatch needs an explicit adapter: " + method);
                    }
                    return;
                }
                // Everything else, including constructors (a ConstructorInfo is never a
                // MethodInfo), must be listed in policy.Reads and is emitted unchanged.
                if (!policy.Reads.Contains(operand))
                {
                    throw new NotSupportedException("Unreviewed call in " + source + ": " + operand.DeclaringType.FullName + "." + operand);
                }
                return;
            }
            FieldInfo field = instruction.operand as FieldInfo;
            if (op == OpCodes.Ldfld && field != null)
            {
                MethodInfo typed;
                // A field-read adapter takes the owning object and returns the field value. A
                // float field Speed on Bird needs static float X(Bird).
                if (policy.FieldReads.TryGetValue(field, out typed) && (!typed.IsStatic || typed.ReturnType != field.FieldType || typed.GetParameters().Length != 1 || typed.GetParameters()[0].ParameterType != field.DeclaringType))
                {
                    throw new NotSupportedException("Field-read adapter mismatch: " + field);
                }
            }
            // Static stores and static field addresses have no allow-list; any occurrence fails.
            if (op == OpCodes.Stsfld || op == OpCodes.Ldsflda)
            {
                throw new NotSupportedException("Static mutation/address forbidden: " + source);
            }
            // Every instance field store must be listed in policy.Writes.
            if (op == OpCodes.Stfld && !policy.Writes.Contains(field))
            {
                throw new NotSupportedException("Unreviewed field store in " + source + ": " + field);
            }
            if (op == OpCodes.Ldsfld && field != null && policy.StaticReads.ContainsKey(field))
            {
                MethodInfo typed = policy.StaticReads[field];
                // A static-read adapter takes no arguments and returns the field's type.
                if (!typed.IsStatic || typed.ReturnType != field.FieldType || typed.GetParameters().Length != 0)
                {
                    throw new NotSupportedException("Static-buffer adapter mismatch.");
                }
            }
            string opcode = op.Name;
            // The name prefixes cover every variant, such as stind.r4 or stelem.ref. Writes
            // through references, pointers or array elements are allowed only in methods listed in
            // IndirectWrites.
            if (opcode.StartsWith("stind.", StringComparison.Ordinal) || opcode.StartsWith("stelem", StringComparison.Ordinal) || op == OpCodes.Stobj || op == OpCodes.Cpobj || op == OpCodes.Initobj)
            {
                if (!policy.IndirectWrites.Contains(source))
                {
                    throw new NotSupportedException("Indirect mutation requires method audit: " + source);
                }
            }
        }
        private void Emit(MethodInfo source, List<CodeInstruction> body)
        {
            ILGenerator il = methods[source].GetILGenerator();
            foreach (CodeInstruction instruction in body)
            {
                // Blocks open before the instruction's labels are marked, so a label on the first
                // instruction of a try or finally lands inside that region.
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.BeginExceptionBlock)
                    {
                        il.BeginExceptionBlock();
                    }
                    else if (block.blockType == ExceptionBlockType.BeginFinallyBlock)
                    {
                        il.BeginFinallyBlock();
                    }
                }
                foreach (Label label in instruction.labels)
                {
                    il.MarkLabel(label);
                }
                // Adapter calls can change code size, so short branches are widened before
                // emission.
                OpCode op = LongBranch(instruction.opcode);
                object operand = instruction.operand;
                // ILGenerator.EndExceptionBlock writes the endfinally itself, so the original
                // endfinally is dropped to avoid emitting it twice; any other opcode at that
                // boundary throws.
                if (instruction.blocks.Exists(delegate(ExceptionBlock block) { return block.blockType == ExceptionBlockType.EndExceptionBlock; }))
                {
                    if (op != OpCodes.Endfinally)
                    {
                        throw new NotSupportedException("Unexpected finally boundary in " + source);
                    }
                    il.EndExceptionBlock();
                    continue;
                }
                MethodInfo method = operand as MethodInfo;
                MethodInfo replacement;
                if (method != null && policy.Replacements.TryGetValue(method, out replacement))
                {
                    // Emitted as call even when the original used callvirt. The adapter's
                    // parameters start with the instance, so the stack lines up.
                    il.Emit(OpCodes.Call, replacement);
                    continue;
                }
                DynamicMethod copied;
                if (method != null && methods.TryGetValue(method, out copied))
                {
                    il.Emit(OpCodes.Call, copied);
                    continue;
                }
                FieldInfo field = operand as FieldInfo;
                // The object reference already on the stack becomes the adapter's single argument.
                if (op == OpCodes.Ldfld && field != null && policy.FieldReads.TryGetValue(field, out replacement))
                {
                    il.Emit(OpCodes.Call, replacement);
                    continue;
                }
                if (op == OpCodes.Ldsfld && field != null && policy.StaticReads.TryGetValue(field, out replacement))
                {
                    il.Emit(OpCodes.Call, replacement);
                    continue;
                }
                // Operands not covered by this chain throw, so unknown operand kinds never emit
                // silently.
                if (operand == null)
                {
                    il.Emit(op);
                }
                else if (operand is LocalBuilder)
                {
                    il.Emit(op, (LocalBuilder)operand);
                }
                else if (operand is Label)
                {
                    il.Emit(op, (Label)operand);
                }
                else if (operand is Label[])
                {
                    il.Emit(op, (Label[])operand);
                }
                else if (operand is MethodInfo)
                {
                    // Method operands reaching here are allowed reads and keep their original call
                    // opcode.
                    il.Emit(op, (MethodInfo)operand);
                }
                else if (operand is ConstructorInfo)
                {
                    il.Emit(op, (ConstructorInfo)operand);
                }
                else if (operand is FieldInfo)
                {
                    il.Emit(op, (FieldInfo)operand);
                }
                else if (operand is Type)
                {
                    il.Emit(op, (Type)operand);
                }
                else if (operand is string)
                {
                    il.Emit(op, (string)operand);
                }
                else if (operand is int)
                {
                    il.Emit(op, (int)operand);
                }
                else if (operand is byte)
                {
                    il.Emit(op, (byte)operand);
                }
                else if (operand is sbyte)
                {
                    il.Emit(op, (sbyte)operand);
                }
                else if (operand is short)
                {
                    il.Emit(op, (short)operand);
                }
                else if (operand is long)
                {
                    il.Emit(op, (long)operand);
                }
                else if (operand is float)
                {
                    il.Emit(op, (float)operand);
                }
                else if (operand is double)
                {
                    il.Emit(op, (double)operand);
                }
                else
                {
                    throw new NotSupportedException("Unsupported IL operand: " + operand.GetType());
                }
            }
        }
        private static OpCode LongBranch(OpCode op)
        {
            // Short forms carry a signed byte offset (-128 to 127); the long forms use 32-bit
            // offsets and reach any target.
            if (op.OperandType != OperandType.ShortInlineBrTarget)
            {
                return op;
            }
            if (op == OpCodes.Br_S) return OpCodes.Br;
            if (op == OpCodes.Brfalse_S) return OpCodes.Brfalse;
            if (op == OpCodes.Brtrue_S) return OpCodes.Brtrue;
            if (op == OpCodes.Beq_S) return OpCodes.Beq;
            if (op == OpCodes.Bge_S) return OpCodes.Bge;
            if (op == OpCodes.Bge_Un_S) return OpCodes.Bge_Un;
            if (op == OpCodes.Bgt_S) return OpCodes.Bgt;
            if (op == OpCodes.Bgt_Un_S) return OpCodes.Bgt_Un;
            if (op == OpCodes.Ble_S) return OpCodes.Ble;
            if (op == OpCodes.Ble_Un_S) return OpCodes.Ble_Un;
            if (op == OpCodes.Blt_S) return OpCodes.Blt;
            if (op == OpCodes.Blt_Un_S) return OpCodes.Blt_Un;
            if (op == OpCodes.Bne_Un_S) return OpCodes.Bne_Un;
            if (op == OpCodes.Leave_S) return OpCodes.Leave;
            // Any short branch not mapped above throws rather than being re-emitted in short form.
            throw new NotSupportedException("Unknown branch.");
        }
    }
}
