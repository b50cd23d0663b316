// Stand-in for FiresGhettoNetworking: ValheimCommunityPatchCompat (the Server-Side Simulation safety block against CommunityPatch's scene scheduler).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace FiresGhettoNetworkMod
{
    internal static class ValheimCommunityPatchCompat
    {
        private const string CommunityPatch = "MidnightsFX.ValheimCommunityPatch";

        // True when CommunityPatch prefixes ZNetScene's object scheduling (then Server-Side Simulation stays off).
        internal static bool SchedulesSceneObjects { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Detect()
        {
            bool found = false;
            foreach (MethodBase target in new MethodBase[] {
                AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateDestroyObjects", Type.EmptyTypes),
                AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObjectsSorted"),
                AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects", new[] { typeof(List<ZDO>), typeof(List<ZDO>) }) })
                if (target != null && HasPrefixFrom(target, null)) found = true;
            SchedulesSceneObjects = found;
        }

        // Whether CommunityPatch has a prefix on target, from the patch class named patchTypeName (any class when null).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasPrefixFrom(MethodBase target, string patchTypeName)
        {
            Patches info = Harmony.GetPatchInfo(target);
            if (info == null) return false;
            foreach (Patch patch in info.Prefixes)
                if (patch.owner == CommunityPatch && (patchTypeName == null || patch.PatchMethod.DeclaringType.Name == patchTypeName))
                    return true;
            return false;
        }
    }
}
