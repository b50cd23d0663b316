using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class TamedMobHandoff
    {
        /// <summary>
        /// The ZDO whose native transfer call is running right now; AfterVeto lifts its veto only
        /// for this ZDO.
        /// </summary>
        private static ZDO committing;
        internal static Action<ZDO, long> FlightTransfer;

        /// <summary>
        /// Finds Veto(ZDO, long) on the named type; GetType with true throws if the type is
        /// missing. It also throws if the method is absent or does not return string, so nothing is
        /// patched unless the signature matches.
        /// </summary>
        internal static void Install(Harmony harmony, Assembly obberio)
        {
            MethodInfo target = AccessTools.Method(obberio.GetType("FiresGhettoNetworkMod.CreatureOwnership", true),
                "Veto", new[] { typeof(ZDO), typeof(long) });
            if (target == null || target.ReturnType != typeof(string))
                throw new NotSupportedException("OBBERIO animal handoff veto unavailable.");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(TamedMobHandoff), nameof(AfterVeto)));
        }

        /// <summary>
        /// The view must be persistent, not distant, active and unparented. The ZDO must be valid,
        /// tamed and have no user, and the creature must not be busy or be a player.
        /// </summary>
        internal static bool Ready(ZNetView view)
        {
            if (view == null || !view.IsValid() || !view.m_persistent || view.m_distant ||
                !view.gameObject.activeInHierarchy || view.transform.parent != null) return false;
            ZDO z = view.GetZDO();
            Character c = view.GetComponent<Character>();
            if (z == null || !z.IsValid() || !z.Persistent || !z.GetBool(ZDOVars.s_tamed, false) ||
                c == null || c is Player || FriendlyCreatures.IsFriendly(c) || c.IsDead() ||
                !c.isActiveAndEnabled || c.IsAttached() || c.IsRiding() || c.InAttack() || c.IsStaggering() ||
                z.GetLong(ZDOVars.s_user, 0L) != 0L) return false;
            Humanoid h = c as Humanoid;
            Attack a = h != null ? attack(h) : null;
            // Only a Humanoid can block here, when its current attack has not finished; other
            // characters skip this check.
            if (a != null && !a.IsDone()) return false;
            Tameable tame = view.GetComponent<Tameable>();
            // A creature without Tameable passes. A commandable one passes only while its follow
            // string is empty.
            return tame == null || (!ObjectCatalog.IsSummoned(tame) && !tame.HaveRider() &&
                (!tame.m_commandable || string.IsNullOrEmpty(z.GetString(ZDOVars.s_follow, ""))));
        }

        internal static void Commit(Action<ZRpc, ZDOID, long> native, ZRpc rpc, ZDOID id, long target)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            ZNetView view = z != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(z) : null;
            // Does nothing unless this peer owns the ZDO and its instance is Ready.
            if (z == null || !z.IsOwner() || !Ready(view)) return;
            Flush(view);
            ZDO previous = committing;
            committing = z;
            // The finally block restores the previous value even if the native call throws, so
            // nested commits unwind correctly.
            try { native(rpc, id, target); } finally { committing = previous; }
        }

        internal static void Flush(ZNetView view)
        {
            ZSyncTransform t = view ? view.GetComponent<ZSyncTransform>() : null;
            // Syncs the transform now, only when this peer owns the view.
            if (t && view.IsOwner()) t.SyncNow();
        }

        private static void AfterVeto(ZDO __0, ref string __result)
        {
            // Only a "tamed" result is cleared, and only for the ZDO in committing; other results
            // and ZDOs are left as they are.
            if (__result != "tamed" || !object.ReferenceEquals(committing, __0) || __0 == null ||
                !__0.IsOwner()) return;
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(__0) : null;
            if (Ready(view)) __result = null;
        }

        /// <summary>
        /// Reads the private m_currentAttack field that Ready uses to check for an unfinished
        /// attack.
        /// </summary>
        private static readonly System.Func<Humanoid, Attack> attack = FieldReader.Create<Humanoid, Attack>(
            AccessTools.Field(typeof(Humanoid), "m_currentAttack"));
    }
}
