/*
 * Decides when a clock update is worth sending and remembers what was last sent. Because this is a
 * struct, each copy keeps its own state.
 */
namespace TooManyLags
{
    internal struct MobBridgeClockCadence
    {
        internal const double Interval = 0.05;
        private bool sent;
        private double last;
        private double periodic;
        private float lastAttack;
        private float lastSimulation;
        private long lastTick;
        private bool positive;
        private bool horizonSent;

        /// <summary>
        /// Due on the first call; once per 0.05 s interval when simulation or tick has advanced;
        /// when the attack time increases; when simulation first turns positive; or once simulation
        /// advances to within one interval of a horizon not yet sent.
        /// </summary>
        internal bool Due(double now, float attackTime, float simulation,
            float horizon = 0f, long tick = 0L)
        {
            if (!MobBridgeTimeline.Finite(now)) return false;
            return !sent ||
                (now - periodic >= Interval - 0.0000001 &&
                 (simulation > lastSimulation || tick > lastTick)) ||
                (lastAttack != attackTime && attackTime > lastAttack) ||
                (!positive && simulation > 0f) ||
                (!horizonSent && horizon > 0f && simulation > lastSimulation &&
                 horizon - simulation < MobBridgeClockCadence.Interval);
        }

        internal void Sent(double now, float attackTime, float simulation,
            float horizon = 0f, long tick = 0L)
        {
            if (!MobBridgeTimeline.Finite(now) || (sent && now < last)) return;
            // The periodic mark moves only after a full interval, so extra sends do not push back
            // the next periodic one; with sends at 1.00 and 1.02, the next periodic send is due at
            // 1.05.
            if (!sent || now - periodic >= Interval - 0.0000001) periodic = now;
            sent = true;
            last = now; lastAttack = attackTime;
            positive = positive || simulation > 0f;
            horizonSent = horizonSent || (horizon > 0f && simulation >= horizon);
            lastSimulation = simulation; lastTick = tick;
        }

        internal static float InitialInterval(float aiRate)
        {
            return (float)Interval;
        }

        internal static float ObserveInterval(float previous, float measured)
        {
            return MobBridgeTimeline.Finite(measured) &&
                measured >= (float)Interval ? measured : previous;
        }

    }
}
