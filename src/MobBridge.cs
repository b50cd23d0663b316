/*
 * Blends a locally displayed character pose into the real replicated pose without visible jumps.
 * MobBridgeTimeline runs a slowed playback clock that eases toward the end of buffered recording
 * and input rather than overrunning it. MobBridgeTargetTimeline predicts a followed target's
 * position and velocity from smoothed observed velocity and movement intent. MobBridgeTakeover
 * moves the displayed position and rotation onto the real root over a settle window, first by a
 * linear blend or a Hermite correction and later by a correction rebased once ownership changes.
 * Position updates must arrive with non-decreasing times, and steps that would move backward along
 * the tracked movement direction are clipped unless a direction flip is detected.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    /// <summary>
    /// Holds one takeover: the displayed pose starts at a fake pose and converges on the real root
    /// over duration seconds. Once RebaseOwnership has run, the ownership correction decides
    /// timing, position and rotation; before that, motion does so if it was built, and otherwise a
    /// smoothstep blend does.
    /// </summary>
    internal sealed class MobBridgeTakeover
    {
        /// <summary>
        /// Upper bound applied by SettleForPlaybackCapped. A minimum passed by the caller can still
        /// exceed it.
        /// </summary>
        private const float MaximumSettleSeconds = 0.5f;
        private readonly double started;
        private readonly float duration;
        private readonly Vector3 fakePosition;
        private readonly Vector3 fakeVelocity;
        private readonly Quaternion rotationOffset;
        /// <summary>
        /// Time of the most recent accepted AdvancePosition sample. Progress and DisplayedVelocity
        /// measure against it, and RebaseOwnership rejects times earlier than it.
        /// </summary>
        private double last;
        private Vector3 lastRealPosition;
        private Vector3 lastDisplayedPosition;
        /// <summary>
        /// Unit vector of recent motion, or zero when none is known. Displayed steps that point
        /// against it are clipped.
        /// </summary>
        private Vector3 movementDirection;
        /// <summary>
        /// Together with previousSample, this is the older of the two samples used to
        /// finite-difference DisplayedVelocity.
        /// </summary>
        private Vector3 previousDisplayedPosition;
        private double previousSample;
        /// <summary>
        /// Null until RebaseOwnership runs. After that it takes precedence over every other path in
        /// this class.
        /// </summary>
        private OwnershipCorrection ownership;
        /// <summary>
        /// Built only when the constructor receives an explicit displayed velocity. It then drives
        /// positions through the Hermite correction instead of the linear blend.
        /// </summary>
        private readonly OwnershipCorrection motion;

        internal MobBridgeTakeover(double now, float seconds, Vector3 fakePosition, Quaternion fakeRotation, Vector3 realPosition, Quaternion realRotation, Vector3 realVelocity = default(Vector3), Vector3? displayedVelocity = null)
        {
            // A zero-length window is accepted. Progress then reports 1 right after start, so the
            // blend finishes at once.
            if (!MobBridgeTimeline.Finite(now) || !MobBridgeTimeline.Finite(seconds) || seconds < 0f)
                throw new ArgumentException("Invalid takeover window.");
            if (!Finite(fakePosition) || !Finite(fakeRotation) || !Finite(realPosition) || !Finite(realRotation))
                throw new ArgumentException("Invalid takeover pose.");
            started = last = now;
            duration = seconds;
            this.fakePosition = fakePosition;
            // With no explicit displayed velocity, the fake pose drifts at half the real velocity.
            // For example, a real velocity of (4,0,0) gives (2,0,0).
            fakeVelocity = displayedVelocity ?? realVelocity * 0.5f;
            if (!Finite(fakeVelocity))
                throw new ArgumentException("Invalid displayed velocity.");
            // Stores the fake rotation relative to the real one. Rotation reapplies a shrinking
            // fraction of this offset on top of the current real rotation.
            rotationOffset = Quaternion.Inverse(realRotation) * fakeRotation;
            lastRealPosition = realPosition;
            lastDisplayedPosition = fakePosition;
            previousDisplayedPosition = fakePosition;
            previousSample = now;
            // Very small or non-finite real velocities leave movementDirection at zero, which
            // disables clipping until a direction is observed.
            if (Finite(realVelocity) && realVelocity.sqrMagnitude > 0.000001f)
                movementDirection = realVelocity.normalized;
            if (displayedVelocity.HasValue)
                motion = new OwnershipCorrection(now, now, seconds, fakePosition, fakeVelocity, fakeRotation, realRotation, movementDirection.sqrMagnitude > 0.000001f ? movementDirection : fakeVelocity.normalized, realPosition, realVelocity);
        }

        internal static float SettleForLatency(float latency)
        {
            // Half the latency, floored at 1 ms. For example, 0.2 s of latency gives a 0.1 s
            // settle.
            return Math.Max(0.001f, latency * 0.5f);
        }

        internal static float SettleForPlayback(float playbackSeconds, float distance, float yawAngle,
            float movementSpeed, float turnSpeed)
        {
            // Passes infinite available time, so the result is limited only by latency, distance
            // and yaw.
            return SettleForPose(playbackSeconds, distance, yawAngle, movementSpeed, turnSpeed,
                double.PositiveInfinity);
        }

        internal static float SettleForPlaybackCapped(float playbackSeconds, float distance, float yawAngle,
            float movementSpeed, float turnSpeed, float ownerReadySeconds = 0f, float minimumSeconds = 0f)
        {
            // With 0.3 s of playback: latencyLimit is 0.15 and the cap is min(0.5, 0.3) = 0.3. A
            // pose settle of 1.125 is then capped to 0.3, and a minimumSeconds of 0.4 lifts the
            // result to 0.4.
            float latencyLimit = SettleForLatency(playbackSeconds);
            float configuredLimit = Math.Min(MaximumSettleSeconds, latencyLimit * 2f);
            float settle = Math.Max(latencyLimit, SettleForPlayback(playbackSeconds, distance, yawAngle,
                movementSpeed, turnSpeed));
            // Owner readiness can only lengthen the settle, and the cap on the next line still
            // bounds it.
            if (MobBridgeTimeline.Finite(ownerReadySeconds) && ownerReadySeconds > 0f)
                settle = Math.Max(settle, ownerReadySeconds);
            settle = Math.Min(configuredLimit, settle);
            // A valid minimum is applied after the cap, so it can push the result above
            // MaximumSettleSeconds.
            return float.IsNaN(minimumSeconds) || float.IsInfinity(minimumSeconds) || minimumSeconds < 0f
                ? settle : Math.Max(settle, minimumSeconds);
        }

        internal static float SettleForPose(float latency, float distance, float yawAngle,
            float movementSpeed, float turnSpeed, double availableTime)
        {
            float basis = SettleForLatency(latency);

            // Speeds are floored at 0.1 units/s and 30 degrees/s, so slow or missing speeds give
            // long settles rather than dividing by zero.
            float movement = MobBridgeTimeline.Finite(movementSpeed)
                ? Math.Max(0.1f, movementSpeed) : 0.1f;
            float turning = MobBridgeTimeline.Finite(turnSpeed)
                ? Math.Max(30f, turnSpeed) : 30f;
            // Allows 1.5 times the time needed to cover the gap. For example, a distance of 2 at
            // speed 4 gives 0.75 s, and a yaw of 90 at 120 degrees/s gives 1.125 s; the largest
            // term wins.
            if (MobBridgeTimeline.Finite(distance))
                basis = Math.Max(basis, 1.5f * Math.Abs(distance) / movement);
            if (MobBridgeTimeline.Finite(yawAngle))
                basis = Math.Max(basis, 1.5f * Math.Abs(yawAngle) / turning);
            return basis;
        }

        internal bool Active(double now)
        {
            if (ownership != null) return ownership.Active(now);
            // The window is half-open, [started, started + duration), so a zero duration is never
            // active.
            return MobBridgeTimeline.Finite(now) && now >= started && now < started + duration;
        }

        internal bool Finished(double now)
        {
            if (ownership != null)
                return ownership.Finished(now);
            // A non-finite time counts as finished. A 1 µs tolerance absorbs floating error at the
            // window end.
            return !MobBridgeTimeline.Finite(now) || now >= started + duration - 0.000001d;
        }

        internal bool Settled(double now, Vector3 realRoot)
        {
            // Settled also requires the displayed position to sit within 1e-6 units of the real
            // root (squared distance 1e-12).
            return Finished(now) && (realRoot - lastDisplayedPosition).sqrMagnitude <= 0.000000000001f;
        }

        internal Vector3 Position { get { return lastDisplayedPosition; } }

        /// <summary>
        /// Overrides the displayed position, for example after collision resolution, and copies it
        /// into whichever correction is running. The velocity pushed there is finite-differenced
        /// from this new position, so lastDisplayedPosition has to be assigned first.
        /// </summary>
        internal void ConstrainPosition(Vector3 position)
        {
            lastDisplayedPosition = position;
            if (ownership != null) {
                ownership.Position = position;
                ownership.Velocity = DisplayedVelocity;
            }
            else if (motion != null) {
                motion.Position = position;
                motion.Velocity = DisplayedVelocity;
            }
        }

        internal float Remaining(double now)
        {
            if (ownership != null) return ownership.Remaining(now);
            return (float)Math.Max(0d, started + duration - now);
        }

        internal float OwnershipWeight(double now)
        {
            // Returns 1 before any rebase, because the takeover itself already represents full
            // ownership.
            return ownership == null ? 1f : ownership.Progress(now);
        }

        internal Vector3 DisplayedVelocity
        {
            get
            {
                // Velocity comes from the two most recent samples. When they share a timestamp,
                // such as right after construction, it falls back to the stored fake or correction
                // velocity.
                double elapsed = last - previousSample;
                if (elapsed <= 0.000001d) return ownership == null ? fakeVelocity : ownership.Velocity;
                return (lastDisplayedPosition - previousDisplayedPosition) / (float)elapsed;
            }
        }

        internal void RebaseOwnership(double now, float seconds, Quaternion displayedRotation,
            Vector3 realPosition, Quaternion realRotation, Vector3 realVelocity)
        {
            // The direction and velocity are read before validation, because the new correction
            // must continue from the current displayed motion.
            Vector3 direction = ownership == null ? movementDirection : ownership.Direction;
            Vector3 velocity = DisplayedVelocity;
            if (!Finite(realPosition) || !Finite(realRotation) || !Finite(realVelocity) || !Finite(displayedRotation)
                || !MobBridgeTimeline.Finite(now) || now < last || !MobBridgeTimeline.Finite(seconds) || seconds < 0f)
                throw new ArgumentException("Invalid ownership correction.");
            // A flip is flagged when the old direction and the new real velocity point into
            // opposite half-spaces. The next correction step then extrapolates instead of clipping
            // the reversal away.
            bool reverse = direction.sqrMagnitude > 0.000001f && realVelocity.sqrMagnitude > 0.000001f
                && Vector3.Dot(direction, realVelocity) < 0f;
            // The real velocity wins when it is meaningful. Otherwise the previous direction is
            // kept, and as a last resort the displayed velocity's direction is used.
            if (realVelocity.sqrMagnitude > 0.000001f) direction = realVelocity.normalized;
            else if (direction.sqrMagnitude <= 0.000001f) direction = velocity.normalized;
            // The correction starts at now but takes last as its sample time, so its first
            // AdvancePosition integrates from the last displayed sample with no gap.
            ownership = new OwnershipCorrection(now, last, seconds, lastDisplayedPosition, velocity,
                displayedRotation, realRotation, direction, realPosition, realVelocity, reverse);
        }

        internal void AdvancePosition(Vector3 realRoot, double now, Vector3? authoritativeVelocity = null)
        {
            // Out-of-order or non-finite samples are dropped silently, which keeps last monotonic.
            if (!Finite(realRoot) || !MobBridgeTimeline.Finite(now) || now < last) return;
            // The previous sample shifts only when time strictly advances, so repeated calls at
            // the same time do not zero the velocity baseline.
            if (now > last) { previousSample = last; previousDisplayedPosition = lastDisplayedPosition; }
            last = now;
            if (ownership != null)
            {
                ownership.AdvancePosition(realRoot, now, authoritativeVelocity);
                lastDisplayedPosition = ownership.Position;
                lastRealPosition = realRoot;
                return;
            }
            if (motion != null)
            {
                motion.AdvancePosition(realRoot, now, authoritativeVelocity);
                lastDisplayedPosition = motion.Position;
                lastRealPosition = realRoot;
                return;
            }
            float progress = Progress(now);
            // The fake pose keeps drifting linearly from its start. Smoothstep progress then
            // cross-fades it into the real root; at progress 0.5 the result is the midpoint of the
            // two.
            Vector3 fake = fakePosition + fakeVelocity * (float)Math.Max(0d, now - started);
            Vector3 blended = fake * (1f - progress) + realRoot * progress;
            Vector3 forward = realRoot - lastRealPosition;
            // An authoritative velocity replaces root-difference direction tracking even when it
            // is tiny. In that case the old direction is kept.
            if (authoritativeVelocity.HasValue)
            {
                Vector3 value = authoritativeVelocity.Value;
                if (Finite(value) && value.sqrMagnitude > 0.000001f) movementDirection = value.normalized;
            }
            else if (forward.sqrMagnitude > 0.000001f) movementDirection = forward.normalized;
            if (movementDirection.sqrMagnitude > 0.000001f)
            {
                Vector3 unit = movementDirection;
                Vector3 delta = blended - lastDisplayedPosition;
                float along = delta.x * unit.x + delta.y * unit.y + delta.z * unit.z;
                // Removes only the component of this step that points backward along the movement
                // direction. Sideways motion is preserved.
                if (along < 0f) blended -= unit * along;
            }
            lastRealPosition = realRoot;
            lastDisplayedPosition = blended;
        }

        internal Quaternion Rotation(Quaternion realRoot, double now)
        {
            if (ownership != null) return ownership.Rotation(realRoot, now);
            float progress = Progress(now);
            // At progress 0 the full fake offset is applied and at progress 1 none is, so the
            // result becomes exactly the real rotation.
            Quaternion offset = Quaternion.Slerp(Quaternion.identity, rotationOffset, 1f - progress);
            return realRoot * offset;
        }

        internal float AnimationWeight(double now)
        {
            return Progress(now);
        }

        internal float AnimationTime(float simulation, double now)
        {
            // Animation advances at half rate at start and ramps linearly to full rate by the end
            // of the window. With a duration of 1 and an elapsed time of 2, it adds 0.5 + 0.25 + 1
            // = 1.75 to simulation.
            float elapsed = (float)Math.Max(0d, now - started);
            // With no window, animation time simply runs at real rate.
            if (duration <= 0f) return simulation + elapsed;
            float consumed = Math.Min(elapsed, duration);
            return simulation + 0.5f * consumed + 0.5f * consumed * consumed / (2f * duration)
                + Math.Max(0f, elapsed - duration);
        }

        private float Progress(double now)
        {
            if (!MobBridgeTimeline.Finite(now) || now <= started) return 0f;
            // Clamping to last keeps progress from moving backward when an older time is queried.
            now = Math.Max(last, now);
            if (duration <= 0f || now >= started + duration - 0.000001d) return 1f;
            float raw = (float)((now - started) / duration);
            // Smoothstep: raw 0.25 gives 0.15625, and raw 0.5 gives 0.5.
            return raw * raw * (3f - 2f * raw);
        }

        private static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z);
        }

        private static bool Finite(Quaternion value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y)
                && MobBridgeTimeline.Finite(value.z) && MobBridgeTimeline.Finite(value.w);
        }

        /// <summary>
        /// A cubic Hermite path from the displayed state to the real root. The offset from the root
        /// starts at correction with slope relativeVelocity and ends at zero with zero slope, so
        /// the displayed motion joins the real motion smoothly.
        /// </summary>
        private sealed class OwnershipCorrection
        {
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal Vector3 Direction;
            private readonly double started;
            private double last;
            private readonly float duration;
            private readonly Quaternion rotationOffset;
            private readonly Vector3 correction;
            private readonly Vector3 relativeVelocity;
            /// <summary>
            /// Set when the correction was created during a direction flip. It is consumed on the
            /// next position step, so at most one step is affected.
            /// </summary>
            private bool allowReverse;

            internal OwnershipCorrection(double now, double sampleTime, float seconds, Vector3 position,
                Vector3 velocity, Quaternion displayedRotation, Quaternion realRotation, Vector3 direction,
                Vector3 root, Vector3 realVelocity, bool reverse = false)
            {
                started = now;
                last = sampleTime;
                duration = seconds;
                Position = position;
                Velocity = velocity;
                Direction = direction;
                // The correction and relative velocity are stored as offsets from the real motion.
                // Each step adds them back onto the current root, so later root movement is
                // followed exactly.
                correction = position - root;
                relativeVelocity = velocity - realVelocity;
                allowReverse = reverse;
                rotationOffset = Quaternion.Inverse(realRotation) * displayedRotation;
            }

            internal float Remaining(double now)
            {
                return (float)Math.Max(0d, started + duration - now);
            }

            internal float Progress(double now)
            {
                // Before start the progress clamps to 0 and after the end to 1. A zero duration
                // counts as complete.
                float raw = duration <= 0f ? 1f : Math.Max(0f, Math.Min(1f, (float)(now - started) / duration));
                return raw * raw * (3f - 2f * raw);
            }

            internal bool Finished(double now)
            {
                return now >= started + duration - 0.000001d;
            }

            internal bool Active(double now)
            {
                return now >= started && !Finished(now);
            }

            internal Quaternion Rotation(Quaternion root, double now)
            {
                float progress = Progress(now);
                return root * Quaternion.Slerp(Quaternion.identity, rotationOffset, 1f - progress);
            }

            internal void AdvancePosition(Vector3 root, double now, Vector3? native)
            {
                // Requires strictly advancing time, so equal or older samples leave the state
                // untouched.
                if (now <= last) return;
                float elapsed = (float)(now - last);
                // A missing or non-finite native velocity is treated as zero. Only the Hermite
                // offset velocity then remains.
                Vector3 nativeVelocity = native.HasValue && Finite(native.Value) ? native.Value : Vector3.zero;
                bool reverse = allowReverse;
                allowReverse = false;
                if (nativeVelocity.sqrMagnitude > 0.000001f)
                {
                    Vector3 unit = nativeVelocity.normalized;
                    // A flip is also detected here when the native velocity turns against the
                    // stored direction, even by a small margin beyond -1e-6.
                    reverse = reverse || (Direction.sqrMagnitude > 0.000001f && Vector3.Dot(Direction, unit) < -0.000001f);
                    Direction = unit;
                }
                if (reverse)
                {
                    // On a flip, the step follows the current velocity for one step instead of the
                    // curve. This lets the reversal show rather than being clipped.
                    Position += Velocity * elapsed;
                    last = now;
                    allowReverse = false;
                    return;
                }

                float raw = duration <= 0f ? 1f : Math.Max(0f, Math.Min(1f, (float)(now - started) / duration));
                float raw2 = raw * raw;
                float raw3 = raw2 * raw;
                // These are the Hermite basis functions h00 = 2t³-3t²+1 and h10 = t³-2t²+t, with
                // h10 scaled by duration. At t = 0.5 they give half the correction plus duration/8
                // times the relative velocity.
                Vector3 floating = correction * (2f * raw3 - 3f * raw2 + 1f)
                    + relativeVelocity * (duration * (raw3 - 2f * raw2 + raw));
                // These are the time derivatives of the basis functions: (6t²-6t)/duration for the
                // correction and 3t²-4t+1 for the relative velocity. The duration is floored to
                // avoid division by zero.
                Vector3 floatingVelocity = correction * ((6f * raw2 - 6f * raw) / Math.Max(duration, 0.000001f))
                    + relativeVelocity * (3f * raw2 - 4f * raw + 1f);
                Vector3 nextPosition = root + floating;
                Vector3 nextVelocity = nativeVelocity + floatingVelocity;
                if (Direction.sqrMagnitude > 0.000001f && !reverse)
                {
                    Vector3 delta = nextPosition - Position;
                    float along = delta.x * Direction.x + delta.y * Direction.y + delta.z * Direction.z;
                    if (along < 0f)
                    {
                        nextPosition -= Direction * along;
                        float directional = nextVelocity.x * Direction.x + nextVelocity.y * Direction.y + nextVelocity.z * Direction.z;
                        // When the position is clipped, only the backward part of the velocity is
                        // removed as well, so later finite differences match the clipped path.
                        if (directional < 0f) nextVelocity -= Direction * directional;
                    }
                }
                Position = nextPosition;
                Velocity = nextVelocity;
                last = now;
            }
        }
    }

    /// <summary>
    /// Predicts a followed target. Observe smooths the target's reported velocity and movement
    /// intent, and Prepare turns them into a position lead relative to the current transform plus a
    /// predicted velocity.
    /// </summary>
    internal sealed class MobBridgeTargetTimeline
    {
        /// <summary>
        /// Exponential time constants in seconds. Velocity responds within about 0.08 s, while
        /// intent and prediction relax over 0.12 s.
        /// </summary>
        private const float VelocityResponse = 0.08f;
        private const float IntentResponse = 0.12f;
        private readonly Character target;
        private float latency;
        /// <summary>
        /// The latest measured route delay. Observe eases latency toward it with the velocity time
        /// constant.
        /// </summary>
        private float route;
        private float ownerGameRate;
        private float sourceGameRate;
        private readonly double started;
        private readonly bool localTarget;
        private Vector3 velocity;
        private Vector3 intentVelocity;
        private Vector3 localPosition;
        private Vector3 localVelocity;
        private Vector3 observedPosition;
        private Quaternion observedRotation;
        /// <summary>
        /// The simulation time up to which the local prediction has been integrated. It only moves
        /// forward.
        /// </summary>
        private float localSimulation;
        private double lastObserved;

        internal MobBridgeTargetTimeline(Character target, double now, float latencySeconds, float ownerGameRate = 1f, float sourceGameRate = 1f)
        {
            if (target == null) throw new ArgumentNullException("target");
            this.target = target;
            started = lastObserved = now;
            latency = route = Math.Max(0.001f, latencySeconds);
            ObserveRates(ownerGameRate, sourceGameRate);
            // The local player is predicted by its own integrated state rather than by
            // latency-compensated observations.
            localTarget = object.ReferenceEquals(target, Player.m_localPlayer);
            velocity = target.GetVelocity();
            if (!Finite(velocity)) velocity = Vector3.zero;
            intentVelocity = localVelocity = velocity;
            localPosition = target.transform.position;
            observedPosition = localPosition;
            observedRotation = target.transform.rotation;
        }

        internal void ObserveRates(float ownerRate, float sourceRate)
        {
            // Non-finite rates fall back to 1, and valid ones are floored at 0.001. This keeps the
            // owner/source rate ratio in Prepare finite.
            ownerGameRate = MobBridgeTimeline.Finite(ownerRate) ? Math.Max(0.001f, ownerRate) : 1f;
            sourceGameRate = MobBridgeTimeline.Finite(sourceRate) ? Math.Max(0.001f, sourceRate) : 1f;
        }

        internal void ObserveRoute(float seconds)
        {
            if (MobBridgeTimeline.Finite(seconds) && seconds > 0f)
                route = seconds;
        }

        internal void Observe(double now)
        {
            // Older times are ignored, and gaps are floored at 1 ms so the smoothing weights are
            // never zero.
            if (now < lastObserved) return;
            float observedGap = (float)Math.Max(0.001, now - lastObserved);
            lastObserved = now;
            observedPosition = target.transform.position;
            observedRotation = target.transform.rotation;
            latency += (route - latency) * (1f - (float)Math.Exp(-observedGap / VelocityResponse));
            Vector3 observed = target.GetVelocity();
            if (!Finite(observed)) observed = Vector3.zero;
            // The weight is the exact exponential blend for the elapsed gap. For example, a 0.08 s
            // gap gives 1 - e^-1 ≈ 0.632.
            float weight = 1f - (float)Math.Exp(-observedGap / VelocityResponse);
            velocity += (observed - velocity) * weight;
            Vector3 observedIntent = observed;
            Vector3 intended = target.GetMoveDir();
            Vector3 flatIntended = new Vector3(intended.x, 0f, intended.z);
            // Intent takes its heading from the horizontal move direction and its horizontal speed
            // from the observed velocity, and keeps the observed vertical velocity. When the move
            // direction is nearly zero, it falls back to the raw observed velocity.
            if (Finite(intended) && flatIntended.sqrMagnitude > 0.0001f)
            {
                Vector3 flatObserved = new Vector3(observed.x, 0f, observed.z);
                observedIntent = flatIntended.normalized * flatObserved.magnitude;
                observedIntent.y = observed.y;
            }
            float intentWeight = 1f - (float)Math.Exp(-observedGap / IntentResponse);
            intentVelocity += (observedIntent - intentVelocity) * intentWeight;
        }

        internal void Prepare(float simulationTime, out Vector3 lead, out Vector3 predictedVelocity,
            out Quaternion rotation)
        {
            lead = Vector3.zero;
            predictedVelocity = velocity;
            rotation = observedRotation;
            if (localTarget)
            {
                // The simulation gap is converted from source game rate to owner game rate. For
                // example, with a source rate of 1 and an owner rate of 2, a 0.2 s gap integrates
                // 0.1 s.
                float localGap = Math.Max(0f, simulationTime - localSimulation) * sourceGameRate / ownerGameRate;
                float intentDecay = (float)Math.Exp(-localGap / IntentResponse);
                // This is the exact integral of a velocity that relaxes exponentially from v0
                // toward the intent: v0·τ(1-e) + intent·(gap - τ(1-e)), with τ = 0.12 and e =
                // exp(-gap/τ).
                localPosition += localVelocity * IntentResponse * (1f - intentDecay)
                    + intentVelocity * (localGap - IntentResponse * (1f - intentDecay));
                localVelocity = intentVelocity + (localVelocity - intentVelocity) * intentDecay;
                localSimulation = Math.Max(localSimulation, simulationTime);
                // The lead is expressed relative to the current transform, so the caller adds it
                // to the live position.
                lead = localPosition - target.transform.position;
                predictedVelocity = localVelocity;
                return;
            }

            // The prediction horizon is the smoothed latency minus the time already spent
            // observing, scaled by the owner rate, plus the requested simulation time. It is
            // clamped at zero.
            float simulationGap = Math.Max(0f, ownerGameRate * (latency - (float)(lastObserved - started))
                + simulationTime);
            float decay = (float)Math.Exp(-simulationGap / IntentResponse);
            // Extrapolation starts from the position snapshot of the last Observe call, not the
            // live transform, and uses the same relaxation integral as the local path.
            lead = observedPosition - target.transform.position
                + velocity * IntentResponse * (1f - decay)
                + intentVelocity * (simulationGap - IntentResponse * (1f - decay));
            predictedVelocity = intentVelocity + (velocity - intentVelocity) * decay;
        }

        private static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z);
        }
    }

    /// <summary>
    /// A playback clock for the fake phase. fakeTime advances at a clamped rate that eases toward a
    /// scheduled rate and slows smoothly before the recorded or input buffer end. Real-time
    /// tracking then reports how far the real stream has caught up.
    /// </summary>
    internal sealed class MobBridgeTimeline
    {
        internal const float FakeRate = 0.5f;
        private readonly double started;
        private readonly float latency;
        /// <summary>
        /// Expected delays in seconds. ExpectFirst only accepts values of at least latency, and
        /// ExpectMatch only accepts values of at least expectedFirst.
        /// </summary>
        private float expectedFirst;
        private float expectedMatch;
        private float deliveryDelay;
        private float includedDelay;
        private float receiverFrame;
        private double lastNow;
        private float fakeTime;
        private float playbackRate;
        private float scheduledRate;
        private float initialGap;
        /// <summary>
        /// The time constant for easing playbackRate toward scheduledRate. At zero, the rate
        /// changes in a single step.
        /// </summary>
        private float rateResponse;
        /// <summary>
        /// How long the buffered end must last before more data is expected. Zero disables buffer
        /// protection.
        /// </summary>
        private float bufferWait;
        private float inputWait;
        private bool bufferObserved;
        private float bufferStep;
        /// <summary>
        /// The furthest simulation time confirmed as received. Steps that stay within it need no
        /// protection.
        /// </summary>
        private float receivedFrontier;
        private bool bufferScheduled;
        private bool fallbackStart;
        /// <summary>
        /// In frame-driven mode only AdvanceFrame advances fakeTime, and FakeTime just reads it.
        /// </summary>
        private readonly bool frameDriven;
        private bool frameStarted;
        /// <summary>
        /// Positive infinity means the real stream has not started. Infinite recording and input
        /// ends mean there is no limit yet.
        /// </summary>
        private double realStarted = double.PositiveInfinity;
        private float recordingEnd = float.PositiveInfinity;
        private float bufferRate = float.PositiveInfinity;
        private float inputEnd = float.PositiveInfinity;

        internal MobBridgeTimeline(double now, float latencySeconds, float initialRealRate = 1f, bool frameDriven = false)
        {
            if (!Finite(now)) throw new ArgumentException("Invalid bridge start.");
            if (!Finite(latencySeconds)) throw new ArgumentException("Invalid bridge latency.");
            this.frameDriven = frameDriven;
            started = now;
            lastNow = now;
            latency = Math.Max(0.001f, latencySeconds);
            expectedFirst = latency;
            // The playback rate starts already at the scheduled value, so there is no initial
            // ease.
            playbackRate = scheduledRate = Rate(initialRealRate);
        }

        internal float Latency { get { return latency; } }

        internal void ExpectFirst(float seconds)
        {
            if (Finite(seconds) && seconds >= latency)
                expectedFirst = seconds;
        }

        internal void ExpectMatch(float seconds, float included = 0f)
        {
            if (Finite(seconds) && seconds >= expectedFirst && Finite(included) && included >= 0f)
            {
                expectedMatch = seconds;
                includedDelay = included;
            }
        }

        internal void ExpectFrames(float seconds)
        {
            if (Finite(seconds) && seconds > 0f)
                receiverFrame = seconds;
        }

        internal float ObserveDelivery(float elapsed, float sample)
        {
            if (!Finite(elapsed) || !Finite(sample) || elapsed < 0f || sample < 0f)
                return deliveryDelay;
            // The expected arrival is latency plus sample time, rounded up to whole receiver
            // frames. For example, latency 0.1 and sample 0.05 with 0.02 s frames gives ceil(7.5)
            // = 8 frames, or 0.16 s; an elapsed time of 0.2 then gives a delay of 0.04.
            double cadence = (double)latency + sample;
            if (receiverFrame > 0f)
                cadence = Math.Ceiling(cadence / receiverFrame - 0.000001d) * receiverFrame;
            deliveryDelay = (float)Math.Max(0d, elapsed - cadence);
            return deliveryDelay;
        }

        internal float PlaybackRate { get { return playbackRate; } }
        internal bool BufferLimited { get { return bufferRate < scheduledRate; } }
        internal bool RealStarted { get { return Finite(realStarted); } }

        internal float RealStartOffset(double now)
        {
            if (RealStarted) return Math.Max(0f, (float)(realStarted - started));
            // Until a real start is observed, the offset is latency. After a 0.25 s grace period
            // it becomes latency plus 0.25.
            if (Finite(now) && now >= started + latency + 0.25d) return latency + 0.25f;
            return latency;
        }

        internal void AdvanceFrame(double now, float nativeFrameDelta)
        {
            if (!frameDriven || !Finite(now) || !Finite(nativeFrameDelta) || now < lastNow) return;
            float delta = Math.Max(0f, nativeFrameDelta);
            // The first frame's delta is capped by the time since construction, so a long first
            // frame cannot overshoot the start.
            if (!frameStarted) delta = Math.Min(delta, (float)(now - started));
            frameStarted = true;
            lastNow = now;
            Integrate(delta);
        }

        internal float FakeTime(double now)
        {
            // Calling FakeTime in time-driven mode advances the clock, so every caller that reads
            // it, including RealWeight and Complete, moves time forward.
            if (frameDriven || !Finite(now) || now < lastNow) return fakeTime;
            float dt = (float)Math.Max(0d, now - lastNow);
            lastNow = now;
            Integrate(dt);
            return fakeTime;
        }

        private void Integrate(float dt)
        {
            if (dt <= 0f) return;
            float currentRate = playbackRate;
            float rateGap = playbackRate - scheduledRate;
            float normalStep;
            if (rateResponse <= 0f || rateGap == 0f)
                normalStep = dt * playbackRate;
            else
            {
                // This is the exact integral of a rate that decays exponentially toward
                // scheduledRate over dt. For example, with scheduled 0.5, a gap of 0.2, response
                // 0.1 and dt 0.1, the step is 0.05 + 0.02·0.632 ≈ 0.0626.
                double decay = Math.Exp(-(double)dt / rateResponse);
                normalStep = (float)((double)scheduledRate * dt + rateGap * rateResponse * (1d - decay));
                playbackRate = (float)(scheduledRate + rateGap * decay);
            }
            double available = Math.Max(0d, (double)recordingEnd - fakeTime);
            // With an observed buffer, protection starts when this step plus the distance covered
            // during bufferWait would pass the end. Otherwise it starts when the current rate
            // would reach the end within bufferWait.
            bool protect = bufferObserved
                ? normalStep + (double)currentRate * bufferWait > available * 1.000001 + 0.000000000001d
                : currentRate >= available / bufferWait;
            if (bufferObserved && receivedFrontier + 0.000001f >= fakeTime + normalStep)
                protect = false;
            if (bufferWait > 0f && available > 0d)
            {
                if (protect)
                {
                    double protectionWindow = bufferWait + (bufferObserved ? dt : 0f);
                    // This critically damped approach keeps the current rate at its start. The
                    // remaining distance follows (A + e·t)·e^(-k·t), with k at least 2/window.
                    double velocity = Math.Max(2d / protectionWindow, currentRate / available);
                    double excess = Math.Max(0d, velocity * available - currentRate);
                    double cycle = Math.Exp(-velocity * dt);
                    float protectedStep = (float)Math.Max(0d, available - (available + excess * dt) * cycle);
                    float protectedRate = (float)((currentRate + velocity * excess * dt) * cycle);
                    // Scheduled buffers instead use constant deceleration that reaches the end
                    // exactly after the window. The 2A ≥ rW test keeps the rate at the window end
                    // non-negative: 2A/W - r ≥ 0.
                    if (bufferScheduled && protectionWindow >= dt && 2d * available >= currentRate * protectionWindow)
                    {
                        double acceleration = Math.Min(0d, 2d * (available - currentRate * protectionWindow)
                            / (protectionWindow * protectionWindow));
                        protectedStep = (float)Math.Max(0d, currentRate * dt + 0.5d * acceleration * dt * dt);
                        protectedRate = (float)Math.Max(0d, currentRate + acceleration * dt);
                    }
                    // Protection can only slow the clock, never speed it up.
                    if (protectedStep < normalStep)
                    {
                        normalStep = protectedStep;
                        playbackRate = protectedRate;
                    }
                }
            }
            if (inputWait > 0f && inputEnd > fakeTime)
            {
                double inputAvailable = (double)inputEnd - fakeTime;
                // The input buffer gets the same damped approach whenever the current rate would
                // reach inputEnd within inputWait.
                if (currentRate >= inputAvailable / inputWait)
                {
                    double velocity = Math.Max(2d / inputWait, currentRate / inputAvailable);
                    double excess = Math.Max(0d, velocity * inputAvailable - currentRate);
                    double cycle = Math.Exp(-velocity * dt);
                    float protectedStep = (float)Math.Max(0d, inputAvailable - (inputAvailable + excess * dt) * cycle);
                    if (protectedStep < normalStep)
                    {
                        normalStep = protectedStep;
                        playbackRate = (float)((currentRate + velocity * excess * dt) * cycle);
                    }
                }
            }
            float limit = Math.Min(recordingEnd, inputEnd);
            if (fakeTime + normalStep >= limit)
            {
                bool wasBelow = fakeTime < limit;
                fakeTime = limit;
                // The rate drops to zero at the limit, except when the clock first reaches an
                // observed recording end that has already been fully received.
                if (!wasBelow || !bufferObserved || receivedFrontier + 0.000001f < limit) playbackRate = 0f;
            }
            else
            {
                fakeTime += normalStep;
            }
        }

        internal void ManageInputBuffer(float end, float age, float interval, bool closed)
        {
            if (!Finite(end) || end < fakeTime || !Finite(age) || age < 0f
                || !Finite(interval) || interval <= 0f) return;
            inputEnd = end;
            // An open input buffer waits for the rest of the current interval, or a full interval
            // when the sample is overdue. A closed buffer waits for nothing and also caps the
            // recording end.
            inputWait = closed ? 0f : age < interval ? interval - age : interval;
            if (closed) recordingEnd = Math.Min(recordingEnd, end);
        }

        internal void ManageBuffer(float end, float destination, float sampleAge, float ownerRate,
            float sampleInterval, bool observed, float physicalStep = 0f, float frameDelta = 0f)
        {
            if (!Finite(end) || end <= 0f || !Finite(destination) || destination < 0f
                || !Finite(sampleAge) || sampleAge < 0f || !Finite(ownerRate) || ownerRate <= 0f
                || !Finite(sampleInterval) || sampleInterval <= 0f) return;
            // Once the recording end is set, updates with a different end are ignored, and ends
            // behind the clock are ignored too.
            if (end < fakeTime || (Finite(recordingEnd) && end != recordingEnd)) return;
            recordingEnd = end;
            receivedFrontier = observed ? destination : 0f;
            bufferStep = Finite(physicalStep) && physicalStep > 0f ? physicalStep : 0f;
            float realElapsed = (float)Math.Max(0d, lastNow - started);
            bufferScheduled = bufferStep > 0f && (observed || realElapsed < expectedFirst);
            float available = Math.Max(0f, recordingEnd - fakeTime);
            // The end is rounded up to whole physical steps. For example, an end of 1.03 with 0.02
            // steps becomes 1.04.
            float frontier = bufferStep > 0f
                ? (float)(Math.Ceiling((double)end / bufferStep - 0.000001d) * bufferStep) : end;
            // The owner's position is estimated as destination plus its rate times the sample age,
            // capped at one interval and at the frontier.
            float localProgress = observed
                ? Math.Min(frontier, destination + ownerRate * Math.Min(sampleAge, sampleInterval))
                : 0f;
            float wait = Math.Max(0f, (frontier - localProgress) / ownerRate);
            // An unobserved stepped buffer also waits for the rest of the latency that has not yet
            // passed.
            if (!observed && bufferStep > 0f) wait += Math.Max(0f, latency - realElapsed);
            if (observed && destination < end) {
                float localGap = sampleAge < sampleInterval ? sampleInterval - sampleAge : sampleInterval;
                wait = Math.Max(wait, localGap);
            }
            float receivedElapsed = realElapsed + (Finite(frameDelta) ? Math.Max(0f, frameDelta) : 0f);
            // A positive expected-match lag, including delivery delay beyond what was already
            // included, replaces the computed wait. In frame-driven mode the current frame's delta
            // is subtracted from it.
            float receivelag = expectedMatch + Math.Max(0f, deliveryDelay - includedDelay) - receivedElapsed;
            if (expectedMatch > 0f && receivelag > 0f) {
                wait = Math.Max(0f, receivelag - (frameDriven && Finite(frameDelta) ? Math.Max(0f, frameDelta) : 0f));
                bufferScheduled = bufferStep > 0f;
            }
            bufferRate = wait > 0f ? available / wait : float.PositiveInfinity;
            bufferWait = wait;
            bufferObserved = observed;
            // The sample interval becomes the rate response only when no response has been set
            // yet.
            if (rateResponse <= 0f) rateResponse = sampleInterval;
        }

        internal float RealTime(double now)
        {
            if (!RealStarted || !Finite(now) || now < realStarted) return 0f;
            return (float)(now - realStarted);
        }

        internal float RealWeight(double now)
        {
            if (!RealStarted || !Finite(now) || now <= realStarted) return 0f;
            float fake = FakeTime(now);
            float real = RealTime(now);
            // Full weight applies as soon as the real stream catches up with fake time. Before
            // that, weight is a smoothstep of the closed fraction of the initial gap; with a gap
            // of 0.4, fake 0.5 and real 0.3, the fraction and the weight are both 0.5.
            if (initialGap <= 0.000001f || fake <= real) return 1f;
            float raw = (float)Math.Max(0d, Math.Min(1d, 1d - (fake - real) / initialGap));
            return raw * raw * (3f - 2f * raw);
        }

        internal bool Complete(double now)
        {
            return RealStarted && Finite(now) && RealTime(now) + 0.000001f >= FakeTime(now);
        }

        internal bool CompleteAtDestination(double now, float destinationSimulation)
        {
            return RealStarted && Finite(now) && Finite(destinationSimulation)
                && destinationSimulation + 0.000001f >= FakeTime(now);
        }

        internal void MatchHorizon(double now, float destinationSimulation, float sampleAge)
        {
            if (Finite(now) && Finite(destinationSimulation)) Finite(sampleAge);
        }

        internal void ObserveReal(double now, bool fallback = false)
        {
            if (!Finite(now)) return;
            if (!RealStarted || (fallbackStart && !fallback && now >= realStarted))
            {
                // Refinement after a fail-open liveness fallback may move this
                // origin exactly once. Once a measured or watchdog-owned start
                // is established, its real-time/sim-time relationship is fixed.
                realStarted = Math.Max(started, now);
                // The gap is the fake time reached when real playback began. It is floored so
                // RealWeight never divides by zero.
                initialGap = Math.Max(0.000001f, FakeTime(realStarted));
                fallbackStart = fallback;
            }
        }

        internal void ObserveRealRate(float ratio, float sampleInterval)
        {
            if (!Finite(ratio) || !Finite(sampleInterval) || sampleInterval <= 0f) return;
            scheduledRate = Rate(ratio);
            rateResponse = sampleInterval;
        }

        private static float Rate(float ratio)
        {
            if (!Finite(ratio)) ratio = 1f;
            // Half the real-rate ratio, with the ratio clamped to 0.1–1.5 and the result to
            // 0.05–0.75. A ratio of 1 gives 0.5, a ratio of 2 gives 0.75, and a non-finite ratio
            // counts as 1.
            return Math.Max(0.05f, Math.Min(0.75f, FakeRate * Math.Max(0.1f, Math.Min(1.5f, ratio))));
        }

        internal static bool Finite(double value)
        {
            // NaN and both infinities count as non-finite. The float overload below applies the
            // same rule.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
