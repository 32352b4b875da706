// Stand-in for the Unity engine: UnityEngine.Random (xorshift128 generator).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0, s1, s2, s3;
        private static readonly object Gate = new object();

        static Random() { Seed(Environment.TickCount); }

        private static void Seed(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            lock (Gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1; s1 = s2; s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // Inclusive of both ends, as Unity's float Range is.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = (Next() & 0x7FFFFFu) / 8388607f;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }
    }
}
