/*
 * Take returns one event per call and advances either the decision time by the AI interval or the
 * body time by one fixed step.
 */
using System;

namespace TooManyLags
{
    /// <summary>
    /// Orders AI decisions and physics steps in receiver game time.
    /// </summary>
    internal sealed class MobBridgeCaptureClock
    {
        private readonly double fixedStep;
        private readonly double recordingEnd;
        private double bodyTime;
        private double decisionTime;

        internal MobBridgeCaptureClock(float nativeFixedStep, float recordingEnd = 0f)
        {
            if (!MobBridgeTimeline.Finite(nativeFixedStep) || nativeFixedStep <= 0f)
                throw new ArgumentException("Invalid native physics cadence.");
            fixedStep = nativeFixedStep;
            if (!MobBridgeTimeline.Finite(recordingEnd) || recordingEnd < 0f)
                throw new ArgumentException("Invalid recording endpoint.");
            this.recordingEnd = recordingEnd;
        }

        /// <summary>
        /// A decision wins only when it is strictly earlier than the next body step, so ties go to
        /// physics. Before recordingEnd a body step is cut to end exactly there, with controller
        /// false for a shortened step; for example step 0.02, bodyTime 0.04 and end 0.05 give time
        /// 0.05 and dt 0.01. Events past the horizon return false, except when final, where one
        /// partial body step ends exactly at the horizon.
        /// </summary>
        internal bool Take(float horizon, bool final, float aiInterval,
            out float time, out float dt, out bool decision, out bool controller)
        {
            double nextBody = bodyTime + fixedStep;
            decision = decisionTime < nextBody - 1e-07;
            double next = decision ? decisionTime : nextBody;
            controller = !decision;
            dt = 0f;
            if (!decision && recordingEnd > 0d && bodyTime < recordingEnd - 1e-07 &&
                bodyTime <= horizon + 1e-07)
            {
                double stepEnd = Math.Min(nextBody, recordingEnd);
                controller = stepEnd == nextBody;
                time = (float)stepEnd;
                dt = (float)(stepEnd - bodyTime);
                bodyTime = stepEnd;
                return true;
            }
            if (next > horizon + 1e-07)
            {
                if (!final || horizon <= bodyTime + 1e-07) { time = 0f; return false; }
                next = horizon; decision = controller = false;
            }
            time = (float)next;
            if (decision) decisionTime += aiInterval;
            else { dt = (float)(next - bodyTime); bodyTime = next; }
            return true;
        }
    }
}
