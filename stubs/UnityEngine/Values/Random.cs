// Stand-in for the Unity engine (UnityEngine.Random): seedable xorshift128 generator with a saveable state.
using System;

namespace UnityEngine
{
    /// <summary>Global pseudo-random numbers (seedable, state can be saved and restored).</summary>
    public static class Random
    {
        /// <summary>Full generator state.</summary>
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0;
            [SerializeField] internal uint s1;
            [SerializeField] internal uint s2;
            [SerializeField] internal uint s3;
        }

        /// <summary>
        /// Every call takes this lock, so any thread may use the generator in this stub, unlike
        /// Unity, where calling Random off the main thread throws.
        /// </summary>
        private static readonly object Gate = new object();
        private static State current = Seeded((int)(DateTime.UtcNow.Ticks & 0x7FFFFFFF));

        public static State state
        {
            get
            {
                lock (Gate)
                {
                    return current;
                }
            }
            set
            {
                lock (Gate)
                {
                    current = value;
                }
            }
        }

        /// <summary>Seeds the generator; the same seed gives the same sequence.</summary>
        public static void InitState(int seed)
        {
            lock (Gate)
            {
                current = Seeded(seed);
            }
        }

        private static State Seeded(int seed)
        {
            var s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0)
            {
                s.s3 = 1u;
            }
            return s;
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = current.s0 ^ (current.s0 << 11);
                current.s0 = current.s1;
                current.s1 = current.s2;
                current.s2 = current.s3;
                current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
                return current.s3;
            }
        }

        /// <summary>Uniform in [0, 1] inclusive.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / 8388607f;

        /// <summary>Uniform in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Uniform in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive > maxExclusive)
            {
                long spanDown = (long)minInclusive - maxExclusive;
                return (int)(minInclusive - (long)(NextUInt() % (ulong)spanDown));
            }
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
        }
    }
}
