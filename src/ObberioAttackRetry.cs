/*
 * Holds one pending retry per MonsterAI and fires it from a postfix on MonsterAI.UpdateAI(float)
 * once ObberioTargetBoundary.Busy reports the mob free. Install stores the callback and fault
 * handler, clears pending entries and applies the patch. Arm records or replaces the entry for a
 * humanoid mob.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace TooManyLags
{
    // A mob whose transfer waited for its attack is retried after the owner's
    // next AI update that finds the attack finished.
    internal static class ObberioAttackRetry
    {
        private sealed class Armed
        {
            internal Humanoid Mob;
            internal ZDO Data;
        }
        /// <summary>
        /// Keyed by AI component, so arming the same mob again replaces its earlier ZDO.
        /// </summary>
        private static readonly Dictionary<MonsterAI, Armed> armed = new Dictionary<MonsterAI, Armed>();
        private static Action<Humanoid, ZDO> ended;
        private static Action<Exception> fail;

        internal static void Install(Harmony harmony, Action<Humanoid, ZDO> attackEnded, Action<Exception> fault)
        {
            if (harmony == null || attackEnded == null || fault == null)
                throw new ArgumentNullException("OBBERIO attack retry installation input.");
            ended = attackEnded;
            fail = fault;
            Reset();
            harmony.Patch(
                AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) }),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ObberioAttackRetry), nameof(AfterAi))));
        }

        internal static void Arm(Character mob, ZDO data)
        {
            Humanoid humanoid = mob as Humanoid;
            MonsterAI ai = humanoid ? humanoid.GetComponent<MonsterAI>() : null;
            // Non-humanoids and mobs without a MonsterAI are ignored.
            if (ai && data != null)
                armed[ai] = new Armed { Mob = humanoid, Data = data };
        }

        internal static void Reset()
        {
            armed.Clear();
        }

        private static void AfterAi(MonsterAI __instance)
        {
            Armed item;
            if (armed.Count == 0 || !armed.TryGetValue(__instance, out item) ||
                ObberioTargetBoundary.Busy(item.Mob))
                return;
            // The entry is removed before the callback, so it fires once even if the callback
            // throws. Faults go to the handler instead of escaping the AI update.
            armed.Remove(__instance);
            try { ended(item.Mob, item.Data); }
            catch (Exception error) { fail(error); }
        }
    }
}
