/*
 * Supplies a 64-pixel webcam icon. It returns the texture at Resources path Icons/webcam when one
 * loads; otherwise it draws a white-on-transparent icon in code once and caches it for later
 * calls.
 */
using UnityEngine;

public static class WebcamDockIcon
{
    public const int Size = 64;

    static Texture2D cached;

    public static Texture2D Get()
    {
        // Resources is checked on every call, so a loaded texture always wins over the cached
        // drawing.
        var sprite = Resources.Load<Texture2D>("Icons/webcam");
        if (sprite != null) return sprite;

        if (cached != null) return cached;
        cached = Draw();
        return cached;
    }

    static Texture2D Draw()
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.name = "WebcamDockIcon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        var px = new Color[Size * Size];
        // White with zero alpha, so bilinear filtering at shape edges blends toward white, not
        // black.
        var clear = new Color(1, 1, 1, 0);
        for (int i = 0; i < px.Length; i++) px[i] = clear;

        float cx = 32f, cy = 37f;
        float outer = 19f;
        float inner = 14f;
        float lens = 7f;

        // A pixel's alpha is the highest coverage among the shapes, which gives their union. y is
        // the texture row index used by SetPixels.
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                float fx = x + 0.5f;
                float fy = y + 0.5f;

                float a = 0f;
                float d = Vector2.Distance(new Vector2(fx, fy), new Vector2(cx, cy));
                a = Mathf.Max(a, Band(d, inner, outer));
                a = Mathf.Max(a, Disc(d, lens));

                // The 6-pixel-wide bar runs from y 8 to 19 and just overlaps the ring's lowest
                // edge at 37 - 19 = 18. The second bar is 30 wide and spans y 4 to 9.
                a = Mathf.Max(a, Rect(fx, fy, cx - 3, cx + 3, 8, cy - outer + 1));
                a = Mathf.Max(a, Rect(fx, fy, cx - 15, cx + 15, 4, 9));

                if (a > 0f)
                    px[y * Size + x] = new Color(1f, 1f, 1f, a);
            }
        }

        tex.SetPixels(px);
        tex.Apply(updateMipmaps: false);
        return tex;
    }

    /// <summary>
    /// Coverage ramps linearly over one pixel centered on each radius: with outer 19, d = 19 gives
    /// 0.5 and d = 19.5 gives 0.
    /// </summary>
    static float Band(float d, float inner, float outer)
    {
        float ao = Mathf.Clamp01(outer + 0.5f - d);
        float ai = Mathf.Clamp01(d - (inner - 0.5f));
        return Mathf.Min(ao, ai);
    }

    static float Disc(float d, float r)
    {
        return Mathf.Clamp01(r + 0.5f - d);
    }

    /// <summary>
    /// Each of the four sides has the same one-pixel ramp, and the lower of the x and y coverages
    /// wins, so corners fade on both axes.
    /// </summary>
    static float Rect(float fx, float fy, float x0, float x1, float y0, float y1)
    {
        float ax = Mathf.Min(Mathf.Clamp01(fx - x0 + 0.5f), Mathf.Clamp01(x1 - fx + 0.5f));
        float ay = Mathf.Min(Mathf.Clamp01(fy - y0 + 0.5f), Mathf.Clamp01(y1 - fy + 0.5f));
        return Mathf.Min(ax, ay);
    }
}
