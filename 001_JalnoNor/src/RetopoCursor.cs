/*
 * Draws two cursor shapes in code and caches them: a crosshair and a ring whose size follows a
 * pixel radius. Each shape is first traced as a boolean mask of size×size pixels. Bake then turns
 * the mask into a point-filtered RGBA texture, with opaque white on the mask and a translucent
 * dark outline on every pixel that touches it. The crosshair is built once. The ring is rebuilt
 * only when its rounded, clamped radius changes, and the new texture replaces the cached one.
 * Hotspot returns a texture's centre.
 */
using UnityEngine;

public static class RetopoCursor
{
    private static Texture2D crosshairTex;
    private static Texture2D ringTex;
    /// <summary>
    /// -1 means no ring has been built yet. Ring clamps the radius to at least 6, so -1 can never
    /// match a real request.
    /// </summary>
    private static int ringBuiltForRadius = -1;

    public static Vector2 Hotspot(Texture2D tex)
    {
        if (tex == null) return Vector2.zero;
        // For the 32-pixel crosshair this gives (16, 16). A radius-10 ring, which is 28 pixels
        // wide, gives (14, 14).
        return new Vector2(tex.width * 0.5f, tex.height * 0.5f);
    }

    public static Texture2D Crosshair()
    {
        if (crosshairTex != null) return crosshairTex;

        const int size = 32;
        // With size 32, c is 15.5, so the centre falls between the two middle pixels and the arms
        // come out symmetric.
        float c = (size - 1) * 0.5f;
        const float gap = 3.5f;
        const float len = 14f;
        const float half = 1f;

        bool[] on = new bool[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c;
                float dy = y - c;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                bool hit = false;
                // |dx| <= 1 selects only x = 15 and 16 (dx = ±0.5), so each arm is two pixels
                // wide. The 3.5 to 14 distance band leaves the middle of the cross empty.
                if (Mathf.Abs(dx) <= half && dist >= gap && dist <= len) hit = true;
                else if (Mathf.Abs(dy) <= half && dist >= gap && dist <= len) hit = true;
                on[y * size + x] = hit;
            }
        }
        crosshairTex = Bake(on, size);
        return crosshairTex;
    }

    public static Texture2D Ring(float radiusPixels)
    {
        // For example, 3.2 becomes 6 and 100 becomes 60, which keeps the texture between 20 and
        // 128 pixels wide.
        int radius = Mathf.Clamp(Mathf.RoundToInt(radiusPixels), 6, 60);
        if (ringTex != null && ringBuiltForRadius == radius) return ringTex;

        // The extra 8 pixels leave a 4-pixel margin on each side for the stroke and the outline. A
        // radius of 10 gives size 28.
        int size = radius * 2 + 8;
        float c = (size - 1) * 0.5f;
        const float stroke = 1f;
        const float dot = 1.6f;

        bool[] on = new bool[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c;
                float dy = y - c;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // The band |d - radius| <= 1 draws a ring about three pixels thick. The d <= 1.6
                // test adds a small dot at the centre.
                bool hit = Mathf.Abs(d - radius) <= stroke || d <= dot;
                on[y * size + x] = hit;
            }
        }
        ringTex = Bake(on, size);
        ringBuiltForRadius = radius;
        return ringTex;
    }

    private static Texture2D Bake(bool[] on, int size)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;

        Color32[] px = new Color32[size * size];
        Color32 clear = new Color32(0, 0, 0, 0);
        Color32 shade = new Color32(0, 0, 0, 170);
        Color32 bright = new Color32(255, 255, 255, 255);

        for (int i = 0; i < px.Length; i++) px[i] = clear;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (on[y * size + x]) continue;
                // This pixel is off the mask but touches a mask pixel, including diagonally, so it
                // becomes the black outline at alpha 170.
                if (NearSet(on, size, x, y)) px[y * size + x] = shade;
            }
        }
        // Mask pixels are written last as opaque white, so they overwrite any outline value.
        for (int i = 0; i < px.Length; i++)
        {
            if (on[i]) px[i] = bright;
        }

        t.SetPixels32(px);
        // This uploads the pixels without generating mipmaps and leaves the texture readable on
        // the CPU.
        t.Apply(false, false);
        return t;
    }

    /// <summary>
    /// Scans the 3×3 block around (x, y), clipped at the texture edges. The centre pixel is
    /// included, but Bake only asks about pixels that are off the mask.
    /// </summary>
    private static bool NearSet(bool[] on, int size, int x, int y)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            int yy = y + dy;
            if (yy < 0 || yy >= size) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int xx = x + dx;
                if (xx < 0 || xx >= size) continue;
                if (on[yy * size + xx]) return true;
            }
        }
        return false;
    }
}
