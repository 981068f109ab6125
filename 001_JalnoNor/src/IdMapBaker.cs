using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes an ID map: every texel of a sub-mesh gets that sub-mesh's flat colour, so each material slot can
/// be picked or masked by colour later. Colours step around the hue wheel by the golden ratio, so
/// neighbouring slots differ clearly.
/// </summary>
public class IdMapBaker : MeshMapBaker
{
    [Tooltip("Saturation of the ID colours.")]
    public float saturation = 0.8f;

    [Tooltip("Brightness of the ID colours.")]
    public float brightness = 0.95f;

    public override string MapName => "ID";

    /// <summary>The colour of the sub-mesh at positional index <paramref name="positional"/>.</summary>
    public Color IdColor(int positional)
    {
        float hue = Mathf.Repeat(positional * 0.61803398875f, 1f);
        Color c = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(brightness));
        c.a = 1f;
        return c;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result)
    {
        bool[] mapped = rasterizer.texelMapped;
        Color id = IdColor(target.positional);
        int n = 0;
        for (int i = 0; i < res * res; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            pixels[i] = id;
            written[i] = true;
            n++;
        }
        onProgress(1f, "writing IDs");
        result(n > 0);
        yield break;
    }
}
