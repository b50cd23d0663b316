/*
 * Pure math that turns a latency estimate and observed motion into bounded visual corrections:
 * clamped time windows and recovery durations, exponential prediction and displacement curves, a
 * horizontal velocity lead, and yaw, position and height offsets. The offset helpers share one
 * pattern, in which ConsumeTurn and Consume remove the part of an offset that native motion
 * already covered. The Reconcile variants first discount expected per-frame motion plus a small
 * tolerance. No state is kept.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobVisualCurve
    {
        /// <summary>
        /// Clamps to [0.04, 0.5] seconds, and NaN or infinite input falls to the 0.04 floor, so 0.2
        /// stays 0.2 and 1.0 becomes 0.5.
        /// </summary>
        internal static float Window(float rtt)
        {
            return Math.Max(0.04f, Math.Min(0.5f, Finite(rtt) ? rtt : 0f));
        }

        /// <summary>
        /// Linear in the clamped window, giving 0.096 to 0.74 seconds; seconds 0.2 gives 0.04 +
        /// 0.28 = 0.32.
        /// </summary>
        internal static float Recovery(float seconds)
        {
            return 0.04f + 1.4f * Window(seconds);
        }

        /// <summary>
        /// Stretches recovery to the time needed to cover the lead at the given speed, with factor
        /// 6, between the plain minimum and Recovery(0.5) = 0.74.
        /// </summary>
        internal static float Recovery(float seconds, float lead, float speed)
        {
            float minimum = Recovery(seconds);
            // The negated comparison also sends a NaN speed to the minimum.
            if (!(speed > 0.1f)) { return minimum; }
            // With seconds 0.1 the minimum is 0.18; lead 0.5 at speed 5 gives 0.6, while lead 1 at
            // speed 5 gives 1.2, which is capped to 0.74.
            return Math.Min(Recovery(0.5f), Math.Max(minimum, 6.0f * Math.Max(0f, lead) / speed));
        }

        internal static float PredictionTime(float elapsed, float window)
        {
            // Rises from 0 toward half the window, reaching about 0.316 times the window when
            // elapsed equals the window. Window must be positive, and values from Window are at
            // least 0.04.
            return 0.5f * window * (1f - (float)Math.Exp(-Math.Max(0f, elapsed) / window));
        }

        internal static Vector3 Displacement(Vector3 velocity, Vector3 intent, float seconds)
        {
            float time = Math.Max(0f, seconds);
            // Integrates a velocity that decays from velocity toward intent at rate 12 per second,
            // so time 0 gives zero and long times approach intent*time + (velocity - intent)/12.
            float progress = (1f - (float)Math.Exp(-12f * time)) / 12f;
            return intent * time + (velocity - intent) * progress;
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        internal static bool Finite(Quaternion value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w);
        }

        internal static float FutureWeight(float elapsed, float duration)
        {
            // Smoothstep over a duration floored at 0.04, so half the duration gives 0.5.
            float progress = Math.Max(0f, Math.Min(1f, elapsed / Math.Max(0.04f, duration)));
            return progress * progress * (3f - 2f * progress);
        }

        internal static Vector3 ProgressiveTargetLead(Vector3 velocity, float horizon, float weight)
        {
            // Non-finite velocities and speeds above 20, where the squared value exceeds 400, give
            // no lead at all.
            if (!Finite(velocity) || velocity.sqrMagnitude > 400f) { return default(Vector3); }
            velocity.y = 0f;
            // Horizon is clamped to [0, 0.5] and weight to [0, 1]; velocity (3,1,4) with horizon
            // 0.5 and weight 1 gives (1.5,0,2).
            return velocity * Math.Max(0f, Math.Min(0.5f, horizon)) *
                Math.Max(0f, Math.Min(1f, weight));
        }

        internal static float Yaw(Quaternion from, Quaternion to)
        {
            Vector3 a = from * new Vector3(0f, 0f, 1f);
            Vector3 b = to * new Vector3(0f, 0f, 1f);
            // Signed yaw in degrees in (-180, 180] between the XZ forward directions, where the
            // constant is 180/π; turning from +Z to +X gives +90.
            return (float)(Math.Atan2(a.z * b.x - a.x * b.z, a.x * b.x + a.z * b.z) *
                57.29577951308232);
        }

        internal static float ConsumeTurn(float offset, float nativeStep)
        {
            // Shrinks a same-signed offset by the step, without crossing zero. Offset 8 with step
            // 3 gives 5, with step -3 gives 8, and with step 10 gives 0.
            return !(offset * nativeStep > 0f) ? offset :
                Math.Sign(offset) * Math.Max(0f, Math.Abs(offset) - Math.Abs(nativeStep));
        }

        internal static float TurnLead(Quaternion origin, Quaternion root,
            Quaternion aim, float distance)
        {
            float target = Yaw(origin, aim);
            // Caps the aim yaw at min(10, distance) degrees, so a target of 30 at distance 4
            // becomes 4, and a root already turned 1 degree leaves 3.
            float limited = Math.Sign(target) * Math.Min(Math.Abs(target),
                Math.Min(10f, Math.Max(0f, distance)));
            return ConsumeTurn(limited, Yaw(origin, root));
        }

        internal static float ReconcileTurn(float offset, float nativeStep,
            float speed, float dt)
        {
            // Native step minus expected speed*dt minus a 0.5-degree tolerance; step 5, speed 90
            // and dt 0.02 leave 2.7.
            float step = Math.Max(0f, Math.Abs(nativeStep) -
                Math.Max(0f, speed) * Math.Max(0f, dt) - 0.5f);
            return ConsumeTurn(offset, Math.Sign(nativeStep) * step);
        }

        internal static Quaternion TurnOffset(float degrees)
        {
            return Quaternion.AngleAxis(degrees, new Vector3(0f, 1f, 0f));
        }

        internal static float BoundTurn(float offset, Quaternion root, Quaternion aim)
        {
            float remaining = Yaw(root, aim);
            // An offset that points against the remaining yaw, or meets a zero remaining yaw, is
            // dropped entirely.
            if (!(offset * remaining > 0f)) { return 0f; }
            return Math.Sign(offset) * Math.Min(Math.Abs(offset), Math.Abs(remaining));
        }

        // Integrates inertia plus bounded rollout, then switches seamlessly.
        internal static float FlightTurn(float speed, float factor, float desired, float seconds)
        {
            float time = Math.Max(0f, seconds);
            float current = Math.Max(0f, Math.Min(1f, factor));
            desired = Math.Max(0f, Math.Min(1f, desired));
            // The factor moves toward desired at one unit per second, so ramp is the time spent
            // changing before it holds at desired.
            float ramp = Math.Min(time, Math.Abs(desired - current));
            // Speed 10, factor 0.2, desired 1 and 2 seconds give ramp 0.8 and 10 * (0.16 + 0.32 +
            // 1.2) = 16.8.
            return Math.Max(0f, speed) * (current * ramp + 0.5f *
                Math.Sign(desired - current) * ramp * ramp + desired * (time - ramp));
        }

        internal static Vector3 Lead(Vector3 prediction, Vector3 nativeProgress)
        {
            // The capped remainder never exceeds 0.25 in length.
            return Vector3.ClampMagnitude(Consume(prediction, nativeProgress), 0.25f);
        }

        // The part of the offset not yet covered by native recovery motion.
        internal static Vector3 Consume(Vector3 offset, Vector3 nativeProgress)
        {
            float sqrLength = offset.sqrMagnitude;
            // Near-zero offsets return zero rather than divide by a tiny squared length.
            if (sqrLength < 0.0000000001f) { return default(Vector3); }
            float progress = Vector3.Dot(nativeProgress, offset) / sqrLength;
            // Progress is the covered fraction of the offset, with backward motion counted as 0;
            // offset (1,0,0) with native (0.3,0.5,0) leaves (0.7,0,0).
            return offset * Math.Max(0f, 1f - Math.Max(0f, progress));
        }

        internal static Vector3 Reconcile(Vector3 offset, Vector3 step, float speed, float dt)
        {
            float distance = step.magnitude;
            if (distance < 0.00001f) { return offset; }
            // Step length 0.2, speed 4 and dt 0.02 leave an allowed length of 0.2 - 0.08 - 0.03 =
            // 0.09 along the same direction.
            float allowed = Math.Max(0f, distance - Math.Max(0f, speed) * Math.Max(0f, dt) - 0.03f);
            return Consume(offset, step * (allowed / distance));
        }

        internal static float Fade(float elapsed, float seconds)
        {
            // Expects positive seconds; the result falls from 1 to 0 along an inverted smoothstep.
            float t = Math.Max(0f, Math.Min(1f, elapsed / seconds));
            return 1f - t * t * (3f - 2f * t);
        }

        internal static float HeightCorrection(float offset, float step, float speed, float dt)
        {
            if (offset * step > 0f)
            {
                offset = Math.Sign(offset) *
                    Math.Max(0f, Math.Abs(offset) - Math.Abs(step));
            }
            // Offset 0.2, step 0.1, speed 1 and dt 0.02 first give 0.1, then consumed = 0.1 - 0.07
            // = 0.03, so next is 0.07.
            float consumed = Math.Max(0f,
                Math.Abs(step) - (speed * (Math.Max(0f, dt) + 0.02f) + 0.03f));
            float next = offset - Math.Sign(step) * consumed;
            // The result is clamped to ±0.25.
            return Math.Max(-0.25f, Math.Min(0.25f, next));
        }
    }
}
