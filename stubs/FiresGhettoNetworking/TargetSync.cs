// Stand-in for FiresGhettoNetworking: TargetSync (a creature's new owner adopts the previous owner's target).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    internal static class TargetSync
    {
        // The target the owner's AI keeps in the creature's ZDO (BaseAI.SetTargetInfo).
        private static readonly KeyValuePair<int, int> s_targetKey = ZDO.GetHashZDOID("target");

        // New owner, on gaining the creature: take over the previous owner's target when it is loaded here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AdoptOnHandover(MonsterAI ai, ZDO zdo)
        {
            ZDOID target = zdo.GetZDOID(s_targetKey);
            GameObject go = target.IsNone() || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(target);
            Character character = go ? go.GetComponent<Character>() : null;
            if (character) ai.m_targetCreature = character;
        }
    }
}
