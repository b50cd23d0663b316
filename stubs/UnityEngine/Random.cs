// Stand-in for UnityEngine.Random: a seeded xorshift128 generator whose state can be saved and restored (only what TooManyLags uses).
namespace UnityEngine
{
    public static class Random
    {
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State current = Seed(0);

        public static State state { get { return current; } set { current = value; } }

        public static void InitState(int seed) { current = Seed(seed); }

        private static State Seed(int seed)
        {
            State s;
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        private static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        // Uniform in [0, 1], both ends inclusive.
        public static float value { get { return (Next() & 0x7FFFFFu) / (float)0x7FFFFF; } }

        // Uniform in [min, max], both ends inclusive.
        public static float Range(float min, float max) { return min + (max - min) * value; }

        // Uniform in [min, max), max exclusive; returns min when they are equal.
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            if (max > min) return (int)(min + Next() % (uint)(max - min));
            return (int)(min - Next() % (uint)(min - max));
        }
    }
}
