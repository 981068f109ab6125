using UnityEngine;

/// <summary>The values a finish file carries: style, four colours, pattern scale, shine and the wear range.</summary>
public class CS2FinishDefinition
{
    public int styleNumber = 7;
    public Color32[] colors = new Color32[4];
    public float patternScale = 1f;
    public int phongExponent = 32;
    public float wearMin;
    public float wearMax = 1f;

    /// <summary>The game's named wear bands and where each ends.</summary>
    private static readonly string[] bandNames = { "Factory New", "Minimal Wear", "Field-Tested", "Well-Worn", "Battle-Scarred" };
    private static readonly float[] bandEnds = { 0.07f, 0.15f, 0.38f, 0.45f, 1f };

    public CS2FinishDefinition()
    {
        ApplyStyleDefaults(styleNumber);
    }

    /// <summary>Switches to a style and resets the colours, scale and shine to its defaults (wear 0..1).</summary>
    public void ApplyStyleDefaults(int style)
    {
        styleNumber = style;
        CS2FinishStyle.Descriptor d = CS2FinishStyle.ByNumber(style);
        colors = new Color32[]
        {
            new Color32(0x3A, 0x3D, 0x40, 0xFF),
            new Color32(0xB3, 0x4A, 0x2F, 0xFF),
            new Color32(0x2F, 0x6E, 0xB3, 0xFF),
            new Color32(0xD9, 0xC2, 0x6A, 0xFF),
        };
        patternScale = d != null ? d.defaultScale : 1f;
        phongExponent = d != null ? d.defaultPhong : 32;
        wearMin = 0f;
        wearMax = 1f;
    }

    /// <summary>The wear bands the range touches, e.g. "Factory New to Field-Tested".</summary>
    public string WearBandSummary()
    {
        float lo = Mathf.Min(wearMin, wearMax), hi = Mathf.Max(wearMin, wearMax);
        int first = Band(lo), last = Band(hi);
        // A range ending exactly on a band's start does not reach into that band.
        if (last > first && hi <= bandEnds[last - 1]) last--;
        return first == last ? bandNames[first] + " only" : bandNames[first] + " to " + bandNames[last];
    }

    private static int Band(float wear)
    {
        for (int i = 0; i < bandEnds.Length; i++) if (wear < bandEnds[i]) return i;
        return bandEnds.Length - 1;
    }
}
