/*
 * Exposes the native-AI preview entry point in a disabled form: it declines to run and hands out
 * the list of guards it names as required. A step result carries a status, run flags, signals, a
 * steering frame and an error, and a small policy helper stops movement on a frame. One reflection
 * check reports whether the installed MonsterAI has the expected UpdateAI signature.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace NativeMobPreviewAudit
{
    public struct StepResult
    {
        public StepStatus Status;
        public bool NativeRan;
        public bool CallbackRan;
        public PreviewSignal Signals;
        public SteeringFrame Frame;
        public Exception Error;
        /// <summary>
        /// True only for the Produced status.
        /// </summary>
        public bool Produced { get { return Status == StepStatus.Produced; } }
    }

    internal static class NativeSteeringPolicy
    {
        /// <summary>
        /// Only move direction and run are cleared, and every other frame field keeps its value.
        /// </summary>
        internal static void HoldAttack(ref SteeringFrame frame)
        {
            frame.MoveDirection = UnityEngine.Vector3.zero;
            frame.Run = false;
        }
    }

    // Public entry intentionally reports the missing native guards instead of
    // silently starting, partially enforcing, or falling back to the native AI.
    public static class NativeSteeringSandbox
    {
        public static bool CanExecuteNativeAI { get { return false; } }
        /// <summary>
        /// Ignores both arguments and never touches the actor; every call reports
        /// MissingNativeGuards with no frame or error.
        /// </summary>
        public static StepResult TryStep(MonsterAI actor, double nativeRealtime)
        {
            return new StepResult { Status = StepStatus.MissingNativeGuards };
        }
        public static bool InstalledAiSignatureExists()
        {
            // The method must take one float and return bool; if it is missing or the return type
            // differs, the result is false.
            MethodInfo method = AccessTools.Method(typeof(MonsterAI), "UpdateAI",
                new Type[] { typeof(float) });
            return method != null && method.ReturnType == typeof(bool);
        }
        public static string[] RequiredGuards()
        {
            // A new array is built on each call, so a caller may change it without affecting later
            // results.
            return new[] {
                "Unity-main-thread admission; awake nonboss untamed ordinary MonsterAI; no unfinished attack, saddle or unsupported subclass",
                "Exact-view ZNetView.IsOwner scope; never ZDO.IsOwner; reject real owner/revision change before publishing",
                "BaseAI.UpdateRegeneration and UpdateTakeoffLanding",
                "Character.Jump, ForceJump, TakeOff, Land and all reachable physical/gameplay mutations",
                "MonsterAI.UpdateSleep, UpdateConsumeItem and DoAttack (report attack request)",
                "BaseAI.SetAlerted plus MonsterAI override (retain shadow alert semantics without effects/messages/global-key writes)",
                "BaseAI.SetTargetInfo and SetHuntPlayer (retain shadow semantics without ZDO writes)",
                "BaseAI.MoveAwayAndDespawn (report unsupported despawn request)",
                "MonsterAI.SelectBestAttack (no EquipBestWeapon mutation; report unsupported selection instead of fake steering)",
                "BaseAI.ChargeStart/ChargeStop (retain shadow charge semantics without animation writes)",
                "Every ZSyncAnimation mutating setter/trigger and Player.OnTargeted",
                "Every ZNetView.InvokeRPC and ZRpc.Invoke overload",
                "Every ZDO.Set/SetOwner mutation overload, including calls on foreign ZDOs",
                "TooManyLags.ObberioTargetBoundary.AfterAi/Changed and ObberioTargetEvents.Schedule/Flush/Changed dispatch paths",
                "OBBERIO 1.5.72 MonsterAI/TargetSync target dispatch and patched target stores; preserve native shadow assignment only",
                "Full reachable-call mutation/collection audit, static scratch/cache policy, and compatible third-party Harmony prefix/postfix/finalizer ordering",
                "Complete BaseAI/MonsterAI mutable-field manifest, Character controls and UnityEngine.Random.state capture/restore",
                "Original native AI scheduling suspended for this actor; one native 0.05s pass maximum; bounded actor count/lifetime; no catch-up"
            };
        }
    }
}
