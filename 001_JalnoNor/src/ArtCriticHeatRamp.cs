using UnityEngine;

// ==========================================================================
//  ArtCriticHeatRamp
// ==========================================================================
//  The CONTRAST map's ramp, as data. Separate from ArtCriticValueRamp
//  because the two answer different questions:
//
//      Value ramp   categorical - "WHICH value is this?"      10 bands
//      Heat ramp    scalar      - "HOW MUCH contrast is here?" continuous
// ==========================================================================
public static class ArtCriticHeatRamp
{
    public const int Width = 64;

    static readonly Color[] stops = new Color[]
    {
        new Color(0.043f, 0.055f, 0.161f), //  0  #0B0E29
        new Color(0.098f, 0.271f, 0.588f), //  1  #194596
        new Color(0.125f, 0.612f, 0.522f), //  2  #209C85
        new Color(0.804f, 0.769f, 0.180f), //  3  #CDC42E
        new Color(0.878f, 0.310f, 0.157f), //  4  #E04F28
        new Color(1.000f, 0.949f, 0.898f)  //  5  #FFF2E5
    };

    /// <summary>Color for a 0..1 position on the ramp. Straight lerp between stops.</summary>
    public static Color At(float amount01)
    {
        // Five segments between six stops. Example: 0.5 gives pos 2.5, halfway between stops 2 and
        // 3.
        float pos = Mathf.Clamp01(amount01) * (stops.Length - 1);
        int i = Mathf.FloorToInt(pos);
        // Only reached at exactly 1.0, where i+1 would run past the array.
        if (i >= stops.Length - 1) return stops[stops.Length - 1];
        return Color.Lerp(stops[i], stops[i + 1], pos - i);
    }

    /// <summary>
    /// The Width x 1 pixels the HEAT map shader lerps along.
    /// </summary>
    public static Texture2D BuildHeatTexture()
    {
        Texture2D tex = new Texture2D(Width, 1, TextureFormat.RGBA32, false, false);
        tex.name = "ArtCriticHeatRamp";
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Bilinear filtering lets the shader sample between the 64 pixels, keeping the ramp
        // continuous. Clamp stops the ends from bleeding into each other.
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int i = 0; i < Width; i++)
            tex.SetPixel(i, 0, At(i / (float)(Width - 1)));
        tex.Apply(false);
        return tex;
    }
}
