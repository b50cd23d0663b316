/*
 * Connects an optional PUP component to server handoff readiness and, on a dedicated server, runs
 * its collision preparation early for owned mobs near players. Start publishes Ready to
 * ObberioCombatOwnership and AuthorityController, wraps the component in NativePup, binds
 * ZoneBodyGuard members and patches PrepareMobCollision with BeforeMob; Stop undoes all of it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobCollisionReadiness
    {
        private static NativePup native; private static Type guardType; private static Func<Component,bool> held; private static Action<Component> prepare; private static Harmony hooks; private static bool present;
        private static int frame = -1; private static long spent;
        internal static void Start(MonoBehaviour pup, bool prioritize = true)
        {
            present=pup;
            ObberioCombatOwnership.ServerCollisionReady=Ready;
            AuthorityController.MobServerReady=Ready;
            // Without a component Ready stays installed and answers true for every point.
            if (!present) return;
            try
            {
                native=new NativePup(pup);
                if (!prioritize) return;
                guardType=pup.GetType().GetNestedType("ZoneBodyGuard",BindingFlags.Public|BindingFlags.NonPublic);
                MethodInfo m=guardType==null?null:AccessTools.Method(guardType,"PrepareDedicatedCollision");
                FieldInfo field=guardType==null?null:AccessTools.Field(guardType,"held");
                // A missing or changed method or field throws before anything is patched, so the
                // catch only reports.
                if (m==null||m.ReturnType!=typeof(void)||m.GetParameters().Length!=0||field==null||field.FieldType!=typeof(bool)) throw new NotSupportedException("PUP dedicated collision preparation unavailable.");
                held=FieldReader.Create<Component,bool>(field);
                DynamicMethod dynamic=new DynamicMethod("TooManyLagsPrepareNativeMobCollision",typeof(void),new Type[]{typeof(Component)},typeof(MobCollisionReadiness).Module,true);
                // The emitted method casts its Component argument to the guard type and calls
                // PrepareDedicatedCollision, so each call goes through a typed delegate.
                ILGenerator il=dynamic.GetILGenerator(); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass,guardType); il.Emit(OpCodes.Call,m); il.Emit(OpCodes.Ret);
                prepare=(Action<Component>)dynamic.CreateDelegate(typeof(Action<Component>));
                hooks=new Harmony("quillmoss.toomanylags.fgnaddon.mobcollision");
                hooks.Patch(AccessTools.Method(pup.GetType(),"PrepareMobCollision"),new HarmonyMethod(typeof(MobCollisionReadiness),"BeforeMob"));
            }
            catch(Exception error){ if(hooks!=null)hooks.UnpatchSelf(); hooks=null; Plugin.Report((native==null?"PUP mob readiness unavailable; server handoffs wait for a supported collision contract. ":"PUP priority preparation unavailable; native guards and local handoff readiness remain active. ")+error.GetBaseException().Message); }
        }
        internal static bool Ready(Vector3 point) { return !present || (native!=null&&native.ReadyPoint(point,16f)); }
        private static void BeforeMob(Character __0)
        {
            // Returning void, the prefix never skips the original; it acts only for owned
            // non-player characters whose guard is held.
            if(!__0||__0 is Player||!ZNet.instance||!ZNet.instance.IsDedicated()||native==null||!native.Active||prepare==null)return;
            ZNetView view=__0.GetComponent<ZNetView>(); if(!view||!view.IsValid()||!view.IsOwner())return;
            Component guard=__0.GetComponent(guardType); if(!guard||!held(guard))return;
            // Preparation time is capped per frame: Stopwatch.Frequency/500 ticks is 2 ms, and the
            // total resets when the frame count changes.
            int currentFrame=Time.frameCount; if(frame!=currentFrame){frame=currentFrame;spent=0;} if(spent>=Stopwatch.Frequency/500)return;
            Vector3 point=view.GetZDO().GetPosition(); bool autonomous=false;
            // Only mobs within 40 units of a ready peer's reference position are prepared,
            // compared as squared distance 1600.
            foreach(ZNetPeer peer in ZNet.instance.GetPeers()) if(peer!=null&&peer.IsReady()&&(peer.GetRefPos()-point).sqrMagnitude<=40f*40f){autonomous=true;break;}
            if(!autonomous)return;
            long start=Stopwatch.GetTimestamp();
            // A failing preparation is only logged, and its time still counts toward the frame's
            // budget.
            try { prepare(guard); }
            catch(Exception error){ Plugin.Warn("Local PUP mob preparation deferred: "+error.GetBaseException().Message); }
            finally { spent+=Stopwatch.GetTimestamp()-start; }
        }
        internal static void Stop() { if(hooks!=null)hooks.UnpatchSelf(); hooks=null; native=null; present=false; ObberioCombatOwnership.ServerCollisionReady=null; AuthorityController.MobServerReady=null; prepare=null; held=null; guardType=null; }
    }
}
