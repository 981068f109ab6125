// Deterministic PRNG shared by recipes.
// Identical seed => identical sequence, so output is reproducible.
public class PaletteRng
{
    private uint t;
    public PaletteRng(int seed) { t = (uint)seed; }

    // mulberry32
    public float Next()
    {
        // State advances by a fixed odd constant every call, so the sequence depends only on the
        // seed.
        t += 0x6D2B79F5u;
        uint z = t;
        z = Mul(z ^ (z >> 15), 1u | z);
        z = z ^ (z + Mul(z ^ (z >> 7), 61u | z));
        // Dividing by 2^32 gives values in [0,1); float rounding can still produce exactly 1 for
        // the largest inputs.
        return ((z ^ (z >> 14)) & uint.MaxValue) / 4294967296f;
    }

    private static uint Mul(uint a, uint b)
    {
        // unchecked multiply without overflow exceptions
        unchecked { return a * b; }
    }

    public static int HashId(string s)
    {
        int h = 0;
        if (s != null)
            for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
        // Result lies in 0..99999; Abs of int.MinValue throws, so a hash landing exactly there
        // would fail.
        return UnityEngine.Mathf.Abs(h) % 100000;
    }
}
