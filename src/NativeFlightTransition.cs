/*
 * Decides, once per tick, whether a randomly flying creature switches between air and ground. A
 * timer builds up while random flight is on. Once the current phase's duration has passed (and,
 * for landing, the altitude is below the limit), the timer resets and the roll against the phase's
 * chance decides the switch.
 */
namespace TooManyLags
{
    internal static class NativeFlightTransition
    {
        internal static void Advance(
            bool randomFly, float delta, bool busy, bool flying, float altitude,
            float maxLandAltitude, float airDuration, float groundDuration,
            float chanceToLand, float chanceToTakeoff, float roll,
            ref float timer, ref bool nextFlying)
        {
            nextFlying = flying;
            if (!randomFly)
            {
                return;
            }
            timer += delta;
            // The timer still grows while busy, so a switch can happen on the first tick after
            // busy clears.
            if (busy)
            {
                return;
            }
            if (flying)
            {
                // Landing needs both conditions: airDuration exceeded and altitude below
                // maxLandAltitude.
                if (timer <= airDuration || altitude >= maxLandAltitude)
                {
                    return;
                }
                timer = 0f;
                // A switch needs roll <= chance. With chanceToLand 0.3, a roll of 0.25 lands,
                // while a roll of 0.4 waits another full airDuration.
                if (roll > chanceToLand)
                {
                    return;
                }
                nextFlying = false;
                return;
            }
            if (timer <= groundDuration)
            {
                return;
            }
            timer = 0f;
            if (roll > chanceToTakeoff)
            {
                return;
            }
            nextFlying = true;
        }
    }
}
