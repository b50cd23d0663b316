/*
 * Latches the simulation time and tick of an attack decision, and reports its release once the
 * observed destination simulation has caught up with it.
 */
using System;

namespace TooManyLags
{
    internal sealed class MobBridgeAttackGate
    {
        private float simulation;
        private long decisionTick;
        private bool held;

        internal MobBridgeAttackGate(double now, float latency)
        {
            if (!MobBridgeTimeline.Finite(now) || !MobBridgeTimeline.Finite(latency) || latency <= 0f)
                throw new ArgumentOutOfRangeException("attack gate");
        }
        internal bool Held { get { return held; } }
        internal float Simulation { get { return simulation; } }

        /// <summary>
        /// Only the first finite, non-negative value is kept; later captures are ignored until
        /// Released clears the latch.
        /// </summary>
        internal void Capture(float value, long tick)
        {
            if (held || !MobBridgeTimeline.Finite(value) || value < 0f) return;
            simulation = value; decisionTick = tick; held = true;
        }

        /// <summary>
        /// Releases when the destination simulation is within 1E-05 of the captured value at or
        /// after the decision tick, or has reached its own non-negative attack time. A release
        /// clears held, so the next Capture latches again.
        /// </summary>
        internal bool Released(float destinationSimulation, double now,
            bool destinationObserved, float destinationAttackTime, long destinationTick)
        {
            if (!held || !destinationObserved || !MobBridgeTimeline.Finite(now)) return false;
            bool fallbackReached = MobBridgeTimeline.Finite(destinationSimulation) &&
                destinationSimulation + 1E-05f >= simulation &&
                destinationTick >= decisionTick;
            bool reached = fallbackReached || MobBridgeTimeline.Finite(destinationAttackTime) &&
                destinationAttackTime >= 0f && destinationSimulation + 1E-05f >= destinationAttackTime;
            if (!reached) return false;
            held = false;
            return true;
        }
    }
}
