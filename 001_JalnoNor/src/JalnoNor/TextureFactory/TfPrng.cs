using System;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Deterministic PRNG (mulberry32). The same seed always reproduces the
    /// same sequence, which System.Random does not guarantee, so the generator
    /// is implemented by hand in 32-bit integer arithmetic.
    /// </summary>
    public class TfRng
    {
        public int state;
        public TfRng(uint seed)
        {
            int s = unchecked((int)seed);
            // Seed 0 is mapped to 1, so seeds 0 and 1 give the same sequence.
            if (s == 0) s = 1;
            state = s;
        }

        // Next() -> double in [0, 1).
        public double Next()
        {
            unchecked
            {
                state = state + 0x6D2B79F5;
                int t = state;
                t = Imul(t ^ (int)(((uint)t) >> 15), t | 1);
                t = t ^ (t + Imul(t ^ (int)(((uint)t) >> 7), t | 61));
                // Dividing the unsigned 32-bit result by 2^32 keeps it in [0, 1).
                return (uint)(t ^ (int)(((uint)t) >> 14)) / 4294967296.0;
            }
        }

        private static int Imul(int a, int b)
        {
            unchecked { return a * b; } // wrapping 32-bit multiply
        }
    }

    public static class TfPrng
    {
        public static TfRng MakeRng(uint seed)
        {
            return new TfRng(seed);
        }

        // Any string -> uint32 (FNV-1a, 32-bit).
        public static uint HashSeed(string str)
        {
            unchecked
            {
                uint s = 0x811C9DC5u;
                if (str != null)
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        // Hashes UTF-16 code units, not UTF-8 bytes.
                        s = s ^ str[i];
                        s = s * 0x01000193u;
                    }
                }
                return s;
            }
        }

        // Standard normal sample, by Box-Muller transform.
        // Two uniforms give the pair; we return the first.
        public static double Normal(TfRng rng)
        {
            double u = 0.0, v = 0.0;
            while (u == 0.0) u = rng.Next();
            while (v == 0.0) v = rng.Next();
            return Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * v);
        }
    }
}
