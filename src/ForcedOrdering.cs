/*
 * Reports how many ZDOs ZDOMan.AddForceSendZdos appended, by saving the list count in a prefix and
 * subtracting it in the postfix, and supplies an in-place stable sort of a list's leading entries
 * by priority 0 to 3.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    [HarmonyPatch(typeof(ZDOMan), "AddForceSendZdos")]
    internal static class HandoffSendPatch
    {
        /// <summary>
        /// Running last among prefixes and first among postfixes keeps other patches' changes to
        /// the list out of the counted difference.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Before(List<ZDO> __1, out int __state) => __state = __1.Count;
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void After(ZDOMan __instance, List<ZDO> __1, int __state, bool __runOriginal)
        { if (__runOriginal && Plugin.Controller != null) Plugin.Controller.PrioritizeForced(__instance, __1, __1.Count - __state); }
    }

    internal sealed class HandoffSendPriority<T>
    {
        private readonly List<int> positions = new List<int>();
        private readonly List<T>[] lanes = new List<T>[] { new List<T>(), new List<T>(), new List<T>(), new List<T>() };
        private bool busy;
        /// <summary>
        /// Example: priorities 2, 0, -1, 1 for a, b, c, d give b, d, c, a, since c keeps its slot.
        /// </summary>
        internal void Apply(List<T> items, int inserted, Func<T,int> priority)
        {
            // Under two entries nothing can be out of order, and busy stops a reentrant call from
            // mixing the shared buffers.
            if (busy || inserted < 2 || inserted > items.Count) return;
            busy = true;
            try
            {
                int previous = -1; bool sorted = true;
                for (int i = 0; i < inserted; ++i)
                {
                    int p = priority(items[i]);
                    if (p < 0 || p > 3) continue;
                    if (p < previous) sorted = false;
                    previous = p; positions.Add(i); lanes[p].Add(items[i]);
                }
                if (sorted) return;
                int cursor = 0;
                foreach (var lane in lanes)
                    foreach (var item in lane)
                        items[positions[cursor++]] = item;
            }
            finally
            {
                positions.Clear();
                foreach (var lane in lanes) lane.Clear();
                busy = false;
            }
        }
    }
}
