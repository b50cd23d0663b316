// Stand-in for FiresGhettoNetworking: OwnershipHandoffPatches (on ownership gain, move the object to its authoritative position).
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    [HarmonyPatch(typeof(ZSyncTransform), "CustomFixedUpdate")]
    internal static class OwnershipHandoffPatches
    {
        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> wasOwner =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_wasOwner");

        // The previous owner's last synced position (the ZDO's) replaces the locally interpolated one;
        // a creature is held by its new owner for a moment and takes over the previous owner's target.
        [HarmonyPrefix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ZSyncTransform_CustomFixedUpdate_Prefix(ZSyncTransform __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            if (wasOwner(__instance) || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
            ZDO zdo = ___m_nview.GetZDO();
            Vector3 position = zdo.GetPosition();
            __instance.transform.position = position;
            if (___m_body)
            {
                ___m_body.position = position;
                ___m_body.linearVelocity = Vector3.zero;
            }
            MonsterAI ai = __instance.GetComponent<MonsterAI>();
            if (ai)
            {
                CreatureOwnership.Hold(zdo.m_uid);
                TargetSync.AdoptOnHandover(ai, zdo);
            }
            return true;
        }
    }
}
