/*
 * Shared contracts for a native mob preview. They are an interface whose members capture, install
 * and restore real and shadow state, a flag set of signals raised while previewing, one frame of
 * steering output with its native time, and the status codes a preview step can end with.
 */
using System;
using UnityEngine;

namespace NativeMobPreviewAudit
{
    internal interface IShadowSlot
    {
        void CaptureReal();
        void InstallShadow();
        void CaptureShadow();
        void RestoreReal();
    }

    /// <summary>
    /// Each signal is its own bit, so several can be combined in one value; None is zero.
    /// </summary>
    [Flags]
    public enum PreviewSignal
    {
        None = 0,
        AttackRequested = 1 << 0,
        UnsupportedActionRequested = 1 << 1,
        NetworkWriteAttempted = 1 << 2,
        ExternalNotificationSuppressed = 1 << 3
    }

    public struct SteeringFrame
    {
        public Vector3 MoveDirection;
        public bool Run;
        public bool Walk;
        public bool Flying;
        public Vector3 LookDirection;
        public Quaternion LookYaw;
        public double NativeTime;
    }

    public enum StepStatus
    {
        Produced,
        NotDue,
        Expired,
        Stopped,
        InvalidTime,
        WrongThread,
        NestedScope,
        OwnerChanged,
        ActionRequested,
        ExceptionThrown,
        MissingNativeGuards
    }
}
