using UnityEngine;
using JalnoNor.AssetForge;

/// <summary>
/// Generates the 2D guide image for grass cards.  The guide is a transparent
/// PNG with a faint blade silhouette and a ground line, intended as a dim
/// sketch reference behind the paint canvas rather than as painted content.
/// </summary>
public class GrassCardGuide : MonoBehaviour
{
    public int silhouetteBlades = 9;
    public Color32 guideColor = new Color32(40, 130, 40, 70);
    public Color32 groundColor = new Color32(90, 60, 30, 110);

    /// <summary>
    /// Silhouette icon at size x size pixels.
    /// </summary>
    public Texture2D BuildGuideTexture(int size)
    {
        int s = Mathf.Max(16, size);
        Color32[] px = new Color32[s * s];

        // The ground line is two pixels thick, about 6% up from the bottom; example: s = 256 gives
        // rows 15 and 16.
        int groundY = Mathf.RoundToInt(s * 0.06f);
        GuideDraw.HLine(px, s, s, groundY, 0, s - 1, groundColor);
        GuideDraw.HLine(px, s, s, groundY + 1, 0, s - 1, groundColor);

        int blades = Mathf.Max(1, silhouetteBlades);
        // Example: s = 256 gives s / 90 = 2, so the thickness stays at its minimum of 2.
        int thickness = Mathf.Max(2, s / 90);

        for (int i = 0; i < blades; i++)
        {
            // The blades are evenly spaced at cell centres across the width.
            int cx = Mathf.RoundToInt((i + 0.5f) / blades * (s - 1));
            // Frac keeps r in [0, 1), so heights span 55 to 90% of the image and lean spans ±6%.
            float r = Frac(Mathf.Sin((i + 1) * 91.17f) * 6151.3f);
            int height = Mathf.RoundToInt(s * Mathf.Lerp(0.55f, 0.9f, r));
            int lean = Mathf.RoundToInt((r - 0.5f) * s * 0.12f);
            GuideDraw.BladeSilhouette(px, s, s, cx, groundY, height, thickness, lean,guideColor);
        }

        Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        tex.name = "GrassGuide";
        return tex;
    }

    private static float Frac(float v)
    {
        return v - Mathf.Floor(v);
    }
}
