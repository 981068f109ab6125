using UnityEngine;

// ==========================================================================
//  ArtCriticValueRamp
// ==========================================================================
//  The fixed 10-band false-colour ramp, as data. Each band covers a tenth
//  of the value range, darkest to brightest.
// ==========================================================================
public static class ArtCriticValueRamp
{
    public const int BandCount = 10;

    /// <summary>
    /// Must hold exactly BandCount entries; the ramp texture writes one pixel per band.
    /// </summary>
    static readonly Color[] bands = new Color[]
    {
        new Color(0.020f, 0.020f, 0.055f), //  0
        new Color(0.145f, 0.110f, 0.420f), //  1
        new Color(0.106f, 0.310f, 0.690f), //  2
        new Color(0.078f, 0.560f, 0.639f), //  3
        new Color(0.145f, 0.647f, 0.310f), //  4
        new Color(0.545f, 0.729f, 0.145f), //  5
        new Color(0.945f, 0.816f, 0.129f), //  6
        new Color(0.960f, 0.545f, 0.106f), //  7
        new Color(0.898f, 0.235f, 0.212f), //  8
        new Color(0.980f, 0.980f, 0.980f)  //  9
    };

    static readonly string[] names =
    {
        "Darkest", "Deep shadow", "Shadow", "Dark mid", "Lower mid",
        "Upper mid", "Light mid", "Light", "Highlight", "Brightest"
    };

    /// <summary>Color for a band, clamped into range.</summary>
    public static Color Band(int i)
    {
        if (i < 0) i = 0;
        if (i >= BandCount) i = BandCount - 1;
        return bands[i];
    }

    /// <summary>
    /// Fixed 10-band index for a 0..1 value: floor(v*10), with v=1.0 in the
    /// top band.
    /// </summary>
    public static int BandOf(float value01)
    {
        int b = Mathf.FloorToInt(Mathf.Clamp01(value01) * BandCount);
        // Clamp01 lets 1.0 reach index 10, which this maps into band 9.
        return b >= BandCount ? BandCount - 1 : b;
    }

    /// <summary>Name for a band, clamped into range.</summary>
    public static string BandName(int i)
    {
        if (i < 0) i = 0;
        if (i >= BandCount) i = BandCount - 1;
        return names[i];
    }

    /// <summary>
    /// The value range a band covers, as words.
    /// </summary>
    public static string BandRange(int i)
    {
        if (i < 0) i = 0;
        if (i >= BandCount) i = BandCount - 1;

        // This multiplies by BandCount only because ten bands over 0..100 happen to be 10 points
        // each. Example: band 3 gives "30 to 40".
        int lo = i * BandCount;
        int hi = lo + BandCount;
        return lo.ToString() + " to " + hi.ToString();
    }

    /// <summary>The BandCount x 1 pixels the value map shader reads, one per band.</summary>
    public static Texture2D BuildRampTexture()
    {
        Texture2D tex = new Texture2D(BandCount, 1, TextureFormat.RGBA32, false, false);
        tex.name = "ArtCriticValueRamp";
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Point filtering keeps the bands hard-edged, where the heat ramp blends between its
        // stops.
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int i = 0; i < BandCount; i++)
            tex.SetPixel(i, 0, bands[i]);
        tex.Apply(false);
        return tex;
    }
}
