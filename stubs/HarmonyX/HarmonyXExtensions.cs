// Stand-in for the one HarmonyX-only member the code calls (BepInEx ships HarmonyX; this build uses Lib.Harmony).
using HarmonyLib;

internal static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
