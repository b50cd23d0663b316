/*
 * Stores a per-boss decision about server ownership and rewrites OBBERIO's veto so a boss stays
 * vetoed unless ObberioMobHandoff authorizes it. Configure sets the switch and the radius. Record
 * fixes a decision for each new target, and WantsServer reads it only while OBBERIO's simulation
 * is on. Install only checks its inputs and clears decisions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    // BossAlwaysServerOwned: a boss's player-target change decides once whether
    // the server owns it (at least two living players within BossPlayerRadius).
    // OBBERIO's native boss veto only yields to TooManyLags' own commits.
    internal static class ObberioBossPolicy
    {
        private sealed class Decision
        {
            internal ZDO Data;
            internal ZDOID Target;
            internal bool Server;
        }
        /// <summary>
        /// Keyed by ZDOID but also storing the ZDO object, so a new object under the same id never
        /// inherits an old decision.
        /// </summary>
        private static readonly Dictionary<ZDOID, Decision> decisions = new Dictionary<ZDOID, Decision>();
        private static bool serverOwned;
        private static float radius;

        internal static void Configure(bool alwaysServerOwned, float playerRadius)
        {
            serverOwned = alwaysServerOwned;
            radius = playerRadius;
        }

        internal static void Install(Harmony harmony, Assembly obberio)
        {
            if (harmony == null || obberio == null)
                throw new ArgumentNullException("OBBERIO boss policy installation input.");
            Reset();
        }

        internal static void Reset()
        {
            decisions.Clear();
        }

        internal static void Record(ZDO data, ZDOID target)
        {
            Decision decision;
            // Nothing is recorded when the policy is off or the ZDO isn't a boss. The same target
            // on the same ZDO object keeps the earlier decision.
            if (!serverOwned || data == null || !data.IsValid() || !IsBoss(data) ||
                decisions.TryGetValue(data.m_uid, out decision) &&
                ReferenceEquals(decision.Data, data) && decision.Target == target)
                return;
            // With no target, Server is false. Example: radius 30, two living players at 10 m and
            // 25 m, so the count is 2 and Server is true.
            decisions[data.m_uid] = new Decision
            {
                Data = data,
                Target = target,
                Server = !target.IsNone() && LivingPlayers(data.GetPosition()) >= 2
            };
        }

        internal static bool IsBoss(ZDO data)
        {
            Character actor = ObberioCombatOwnership.CreatureActor(data);
            return actor && actor.IsBoss();
        }

        internal static bool WantsServer(ZDO data)
        {
            Decision decision;
            return serverOwned && data != null &&
                decisions.TryGetValue(data.m_uid, out decision) &&
                ReferenceEquals(decision.Data, data) && decision.Server &&
                ObberioCombatOwnership.Obberio != null &&
                ObberioCombatOwnership.Obberio.Simulation();
        }

        private static int LivingPlayers(Vector3 point)
        {
            int count = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a spawned character are skipped. A missing health value counts as
                // 1, so that player is alive.
                ZDO player = peer == null || peer.m_characterID.IsNone()
                    ? null
                    : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (player != null && player.IsValid() &&
                    player.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                    (player.GetPosition() - point).sqrMagnitude <= radius * radius)
                    count++;
            }
            return count;
        }

        // Tail of ObberioCombatOwnership.RewriteVeto: the single native boss
        // check in OBBERIO's Veto becomes NativeBoss.
        internal static List<CodeInstruction> RewriteVeto(List<CodeInstruction> source)
        {
            int sites = 0;
            MethodInfo isBoss = AccessTools.Method(typeof(Character), "IsBoss");
            foreach (CodeInstruction item in source)
            {
                // Every call whose operand is Character.IsBoss is redirected. The static call
                // matches NativeBoss, whose Character parameter takes the former instance
                // argument.
                if (!isBoss.Equals(item.operand))
                    continue;
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(ObberioBossPolicy), nameof(NativeBoss));
                sites++;
            }
            // Any count other than one throws, so the patch is refused instead of half-applied.
            if (sites != 1)
                throw new NotSupportedException("OBBERIO boss-veto contract changed.");
            return source;
        }

        private static bool NativeBoss(Character actor)
        {
            if (!actor.IsBoss())
                return false;
            ZNetView view = actor.GetComponent<ZNetView>();
            // A boss without a valid view stays vetoed natively; otherwise it is vetoed unless
            // authorized.
            return !view || !view.IsValid() ||
                !ObberioMobHandoff.AuthorizesBoss(view.GetZDO().m_uid);
        }
    }
}
