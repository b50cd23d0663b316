/*
 * Turns writes to MonsterAI's target field into deferred change notifications. Install checks that
 * it runs under Unity's synchronization context and counts the stores to the target field in
 * MonsterAI's own methods. It builds read and write delegates, then patches each method that has
 * such stores so every store becomes a call to AssignTarget. AssignTarget makes the write and,
 * when a Player gains or loses the target, Schedule posts at most one Dispatch per watched AI to
 * the captured context, which then runs the change callback. Reset increases epoch and replaces
 * the pending table, so posts made earlier do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using TooManyLags.PlayerSimulation;

namespace TooManyLags.PlayerSimulation
{
    internal static class TargetEvents
    {
        static FieldInfo targetField;
        static Func<MonsterAI,Character> readTarget;
        static Action<MonsterAI,Character> writeTarget;
        static Func<BaseAI,bool> watched;
        static Action<BaseAI> notify;
        static Action<Exception> fail;
        static SynchronizationContext context;
        /// <summary>
        /// Generation counter; a Dispatch whose Pending carries an older epoch is ignored.
        /// </summary>
        static long epoch;
        /// <summary>
        /// Keyed weakly, so an entry does not keep its AI alive.
        /// </summary>
        static ConditionalWeakTable<BaseAI,Pending> pending = new ConditionalWeakTable<BaseAI, Pending>();
        /// <summary>
        /// Cached so each Post reuses one delegate.
        /// </summary>
        static readonly SendOrPostCallback dispatch = Dispatch;
        /// <summary>
        /// Store count per method, recorded at install and checked again by the transpiler.
        /// </summary>
        static readonly Dictionary<MethodBase,int> expected = new Dictionary<MethodBase, int>();
        internal static Action<BaseAI,Character> FlightAdopt;
        sealed class Pending { internal BaseAI Ai; internal long Epoch; internal bool Queued; }

        internal static void Install(Harmony harmony, Func<BaseAI,bool> isWatched, Action<BaseAI> onChange, Action<Exception> onFailure)
        {
            if (harmony == null || isWatched == null || onChange == null || onFailure == null) throw new ArgumentNullException("Native target-event installation input.");
            SynchronizationContext received = SynchronizationContext.Current;
            // The context type is checked by its full name.
            if (received == null || received.GetType().FullName != "UnityEngine.UnitySynchronizationContext")
                throw new NotSupportedException("Native target events require Unity's main-thread synchronization context.");
            targetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            if (targetField == null || targetField.IsStatic || targetField.FieldType != typeof(Character))
                throw new NotSupportedException("Native MonsterAI target field unavailable.");
            expected.Clear();
            int total = 0;
            // DeclaredOnly limits the scan to MonsterAI's own methods; bodiless and open generic
            // methods are skipped.
            foreach (MethodInfo method in typeof(MonsterAI).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.GetMethodBody() == null || method.ContainsGenericParameters) continue;
                int assignments = CountAssignments(PatchProcessor.GetOriginalInstructions(method));
                if (assignments == 0) continue;
                expected.Add(method, assignments); total += assignments;
            }
            if (total == 0) throw new NotSupportedException("Native MonsterAI target writes unavailable.");
            readTarget = FieldReader.Create<MonsterAI,Character>(targetField);
            // The final true lets the dynamic method store into the non-public field.
            DynamicMethod writer = new DynamicMethod("TooManyLagsAssignMonsterTarget", typeof(void),
                new[] { typeof(MonsterAI), typeof(Character) }, typeof(TargetEvents).Module, true);
            ILGenerator il = writer.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, targetField);
            il.Emit(OpCodes.Ret);
            writeTarget = (Action<MonsterAI,Character>)writer.CreateDelegate(typeof(Action<MonsterAI,Character>));
            // Reset runs before patching, so no Pending from an earlier install can dispatch.
            watched = isWatched; notify = onChange; fail = onFailure; context = received; Reset();
            HarmonyMethod transpiler = new HarmonyMethod(AccessTools.Method(typeof(TargetEvents), nameof(RewriteAssignments)));
            foreach (KeyValuePair<MethodBase,int> item in expected) harmony.Patch(item.Key, transpiler: transpiler);
        }

        static bool IsAssignment(CodeInstruction code) { return code.opcode == OpCodes.Stfld && Equals(code.operand as FieldInfo, targetField); }
        static int CountAssignments(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (CodeInstruction code in instructions) if (IsAssignment(code)) count++;
            return count;
        }

        /// <summary>
        /// A store takes an object and a value from the stack, and the static
        /// AssignTarget(MonsterAI, Character) takes the same two, so swapping the opcode keeps the
        /// stack balanced.
        /// </summary>
        static IEnumerable<CodeInstruction> RewriteAssignments(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>();
            // A method not recorded at install gets -1, so patching it always fails the count
            // check.
            int count = 0, expectedCount = expected.TryGetValue(__originalMethod, out int wanted) ? wanted : -1;
            MethodInfo hook = AccessTools.Method(typeof(TargetEvents), nameof(AssignTarget));
            foreach (CodeInstruction item in instructions)
            {
                if (IsAssignment(item)) { item.opcode = OpCodes.Call; item.operand = hook; count++; }
                code.Add(item);
            }
            // A count that differs from install time throws, which makes the patch fail.
            if (count != expectedCount) throw new NotSupportedException("Monster target assignments changed while patching " + __originalMethod + ".");
            return code;
        }

        static void AssignTarget(MonsterAI ai, Character value)
        {
            Character old = readTarget(ai); writeTarget(ai, value);
            // Only a real change involving a Player schedules: wolf to boar is skipped, but null
            // to a player is scheduled.
            if (ReferenceEquals(old, value) || (!(old is Player) && !(value is Player))) return;
            Schedule(ai);
        }

        internal static void Schedule(BaseAI ai)
        {
            try
            {
                if (ReferenceEquals(ai, null) || context == null || watched == null || !watched(ai)) return;
                Pending pendingState = pending.GetOrCreateValue(ai);
                // A notification already pending for this AI absorbs further changes until it is
                // dispatched.
                if (pendingState.Queued) return;
                pendingState.Ai = ai; pendingState.Epoch = epoch; pendingState.Queued = true;
                try { context.Post(dispatch, pendingState); }
                catch { pendingState.Queued = false; throw; }
            }
            catch (Exception error) { Fail(error); }
        }

        static void Dispatch(object state)
        {
            Pending item = (Pending)state;
            // A stale item is left Queued, but it lives in the replaced table, so Schedule makes a
            // new one.
            if (item.Epoch != epoch) return;
            // Cleared before the callback, so the callback itself can schedule again.
            item.Queued = false;
            try { if (watched != null && watched(item.Ai) && notify != null) notify(item.Ai); }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Exceptions thrown by the failure callback are swallowed.
        /// </summary>
        static void Fail(Exception error) { try { if (fail != null) fail(error); } catch { } }
        internal static Character Read(MonsterAI ai) { return readTarget(ai); }
        /// <summary>
        /// Writes directly rather than through AssignTarget, so no notification is scheduled.
        /// </summary>
        internal static void Adopt(MonsterAI ai, Character target)
        {
            writeTarget(ai, target);
            if (FlightAdopt != null) FlightAdopt.Invoke(ai, target);
        }
        internal static void Reset() { epoch++; pending = new ConditionalWeakTable<BaseAI,Pending>(); }
    }
}
