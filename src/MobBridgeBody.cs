/*
 * Wraps a MobBridgeNativeActor recording of a mob acting against one target, and mirrors its body
 * pose, velocity and movement flags after each step. TargetInput sets the lead and rotation that
 * every Move passes on to the recording, and ObserveInputs has the recording observe the target
 * again. After Dispose both become no-ops and Move returns false.
 */
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeBody : System.IDisposable
    {
        private readonly MobBridgeNativeActor recording;
        private readonly Character target;
        private Vector3 targetLead;
        private Quaternion targetRotation;
        private bool disposed;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal readonly int PhysicsLayer;
        internal Quaternion Rotation;
        internal bool Swimming { get; private set; }
        internal float DesiredSpeed { get; private set; }
        internal bool CanMove { get; private set; }
        internal string ContactName { get { return recording.ContactName; } }
        internal MobBridgeAnimation Animation { get { return recording.Animation; } }
        internal bool Flying { get { return recording.Flying; } }
        internal bool Staggering { get { return recording.Staggering; } }

        /// <summary>
        /// The actor must be a Humanoid because of the cast. If the first observation of the target
        /// throws, the recording is disposed before the exception propagates.
        /// </summary>
        internal MobBridgeBody(Character actor, Character target, Vector3 origin,
            Quaternion rotation, Vector3 velocity, float seconds,
            MobStatusState.Shadow status, MobBridgeCost cost)
        {
            this.target = target; targetRotation = target.transform.rotation;
            Position = origin; Rotation = rotation; Velocity = velocity;
            recording = new MobBridgeNativeActor((Humanoid)actor, origin, rotation, velocity,
                seconds, status, cost);
            PhysicsLayer = recording.Body.gameObject.layer;
            try { recording.Observe(target); }
            catch { recording.Dispose(); throw; }
            Swimming = actor.IsSwimming(); CanMove = actor.CanMove();
        }

        internal void TargetInput(Vector3 lead, Quaternion rotation)
        {
            targetLead = lead; targetRotation = rotation;
        }

        internal void ObserveInputs()
        {
            if (!disposed) recording.Observe(target);
        }

        /// <summary>
        /// Steps the recording, copies its body state into the public members, and returns false
        /// when any component of the resulting position or velocity fails MobBridgeTimeline.Finite.
        /// </summary>
        internal bool Move(NativeMobPreviewAudit.SteeringFrame command, float time,
            float dt, bool controller)
        {
            if (disposed) return false;
            recording.Step(command, time, dt, controller, target, targetLead, targetRotation);
            Position = recording.Body.position; Rotation = recording.Body.rotation;
            Velocity = recording.Body.linearVelocity; Swimming = recording.Swimming;
            CanMove = recording.CanMove; DesiredSpeed = recording.ControlVelocity.magnitude;
            return Finite(Position) && Finite(Velocity);
        }
        private static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) &&
                MobBridgeTimeline.Finite(value.z);
        }

        /// <summary>
        /// Safe to call repeatedly; the flag is set before the recording is disposed, so later
        /// calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            recording.Dispose();
        }
    }
}
