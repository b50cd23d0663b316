// Stand-in for FiresGhettoNetworking: TargetSync (a creature's new owner adopts the previous owner's target).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    internal static class TargetSync
    {
        private static readonly KeyValuePair<int, int> s_targetKey = ZDO.GetHashZDOID("obberio_handover_target");

        // Old owner, just before handing over: store the creature's current target on its ZDO.
        internal static void Export(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
            if (ai && ai.m_targetCreature) zdo.Set(s_targetKey, ai.m_targetCreature.GetZDOID());
        }

        // New owner, on gaining the creature: take over the stored target when it is loaded here; it is used once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AdoptOnHandover(MonsterAI ai, ZDO zdo)
        {
            ZDOID target = zdo.GetZDOID(s_targetKey);
            if (!target.IsNone()) zdo.Set(s_targetKey, ZDOID.None);
            GameObject go = target.IsNone() || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(target);
            Character character = go ? go.GetComponent<Character>() : null;
            if (character) ai.m_targetCreature = character;
        }
    }
}
