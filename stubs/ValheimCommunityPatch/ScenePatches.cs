// Stand-in for Valheim Community Patch: the scene prefixes. Each does its work only while its fix is active (APIReceiver).
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    // Skips every other scene pass while the reference point stands still.
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    public static class SceneIdleSkipPatch
    {
        private static Vector3 last;
        private static bool skipped;

        [HarmonyPrefix]
        public static bool CreateDestroyObjectsPrefix(ZNetScene __instance)
        {
            if (!APIReceiver.IsActive(nameof(SceneIdleSkipPatch)) || !ZNet.instance) return true;
            Vector3 point = ZNet.instance.GetReferencePosition();
            bool idle = point == last && !skipped;
            last = point;
            skipped = idle;
            return !idle;
        }
    }

    // Skips sorting the spawn queue when it holds nothing left to create.
    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    public static class SpawnQueueCachePatch
    {
        [HarmonyPrefix]
        public static bool CreateObjectsSortedPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created, bool __runOriginal)
        {
            if (!__runOriginal || !APIReceiver.IsActive(nameof(SpawnQueueCachePatch))) return __runOriginal;
            foreach (ZDO zdo in currentNearObjects) if (!zdo.Created && zdo.IsValid()) return true;
            return false;
        }
    }

    // Runs the removal pass only when the set of objects around the reference point changed.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class ZoneDiffRemovalPatch
    {
        private static readonly HashSet<ZDO> last = new HashSet<ZDO>();

        [HarmonyPrefix]
        public static bool RemoveObjectsPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            if (!__runOriginal || !APIReceiver.IsActive(nameof(ZoneDiffRemovalPatch))) return __runOriginal;
            var now = new HashSet<ZDO>(currentNearObjects);
            now.UnionWith(currentDistantObjects);
            if (now.SetEquals(last)) return false;
            last.Clear();
            last.UnionWith(now);
            return true;
        }
    }

    // Runs the removal sweep on every fourth frame only.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class RemoveSweepPacingPatch
    {
        [HarmonyPrefix]
        public static bool RemoveObjectsPrefix()
        {
            return !APIReceiver.IsActive(nameof(RemoveSweepPacingPatch)) || Time.frameCount % 4 == 0;
        }
    }
}

namespace ValheimCommunityPatch.Patches.Correctness
{
    // Object-unload crash guard: drops null entries before the removal pass reads them.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class RemoveObjectsNrePatch
    {
        [HarmonyPrefix]
        public static bool RemoveObjectsPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            if (APIReceiver.IsActive(nameof(RemoveObjectsNrePatch)))
            {
                currentNearObjects.RemoveAll(zdo => zdo == null);
                currentDistantObjects.RemoveAll(zdo => zdo == null);
            }
            return __runOriginal;
        }
    }
}
