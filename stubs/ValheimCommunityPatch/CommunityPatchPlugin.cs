// Stand-in for Valheim Community Patch (MidnightsFX.ValheimCommunityPatch), not the real mod: its four scene-scheduling
// performance fixes and its object-unload crash guard as Harmony prefixes on ZNetScene (owner id = the GUID), each fix
// with a config switch, and APIReceiver, the fix-control API other mods call.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimCommunityPatch
{
    [BepInPlugin(Id, "Valheim Community Patch", "1.0.0")]
    public class CommunityPatchPlugin : BaseUnityPlugin
    {
        internal const string Id = "MidnightsFX.ValheimCommunityPatch";

        private void Awake()
        {
            APIReceiver.Bind(Config);
            new Harmony(Id).PatchAll(typeof(CommunityPatchPlugin).Assembly);
        }

        private void OnDestroy() { new Harmony(Id).UnpatchAll(Id); }
    }

    // The fix-control API. States: 0 unknown fix, 1 active, 2 off in the config, 3 disabled at runtime by another mod.
    public static class APIReceiver
    {
        internal const int Active = 1, OffInConfig = 2, DisabledByMod = 3;
        private static readonly string[] Fixes = { "SceneIdleSkipPatch", "SpawnQueueCachePatch", "ZoneDiffRemovalPatch", "RemoveSweepPacingPatch", "RemoveObjectsNrePatch" };
        private static readonly Dictionary<string, int> states = new Dictionary<string, int>();
        private static ConfigEntry<bool> allowDisable;

        internal static void Bind(ConfigFile config)
        {
            states.Clear();
            foreach (string fix in Fixes)
                states[fix] = config.Bind("Fixes", fix, true, "Enable the " + fix + " fix.").Value ? Active : OffInConfig;
            allowDisable = config.Bind("Fix Control", "AllowOtherModsToDisableFixes", true,
                "Let other mods switch off CommunityPatch's performance fixes at runtime through the API. The crash guards stay on.");
        }

        internal static bool IsActive(string fix) { return GetFixState(fix) == Active; }

        public static int GetApiVersion() { return 1; }

        public static int GetFixState(string fix) { return fix != null && states.TryGetValue(fix, out int state) ? state : 0; }

        public static bool CanDisableFix(string fix)
        {
            return allowDisable != null && allowDisable.Value && GetFixState(fix) != 0 && fix != "RemoveObjectsNrePatch";
        }

        public static bool DisableFix(string fix, string reason)
        {
            if (!CanDisableFix(fix)) return false;
            if (states[fix] == Active) states[fix] = DisabledByMod;
            return true;
        }
    }
}
