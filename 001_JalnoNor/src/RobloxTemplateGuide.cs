/*
 * Paints a 585x559 guide image of the Shirt template into a transparent pixel buffer. For each
 * torso and arm face it fills a tinted rect, outlines it, dashes the R15 cut rows across the side
 * faces and stamps a block letter for the face. Geometry comes from RobloxTemplateMap with y
 * measured downward, and Set flips rows into Unity's bottom-up texture order. ScaleGuide resamples
 * the image to any size through RobloxTemplateResampler, and BuildGuideTexture chains the two for
 * a square paint texture. Validate separately checks the map's rects for both sheets.
 */
using UnityEngine;

/// <summary>
/// Draws the Roblox Shirt/Pants template as a paint guide: each part's faces tinted and outlined
/// at their <see cref="RobloxTemplateMap"/> rects, the R15 dash rows dashed across the strips, and
/// a side letter (F B L R U D) on every face.
/// </summary>
public class RobloxTemplateGuide : MonoBehaviour
{
    [Tooltip("Opacity of the tint filling each face.")]
    [Range(0f, 1f)] public float fillAlpha = 0.25f;
    [Tooltip("Colour of face outlines, dashes and letters.")]
    public Color32 lineColor = new Color32(0x10, 0x14, 0x20, 0xFF);
    /// <summary>
    /// Values below 1 are treated as 1; a glyph covers 3s x 5s pixels, 12x20 at the default 4.
    /// </summary>
    [Tooltip("Pixel size of one letter cell on the 585x559 template.")]
    public int letterScale = 4;

    /// <summary>
    /// Indexed by the integer value of RobloxTemplateMap.Part, so the order must follow that enum;
    /// the None slot is fully transparent.
    /// </summary>
    private static readonly Color32[] partTints = new Color32[]
    {
        new Color32(0, 0, 0, 0),
        new Color32(0xF0, 0xD0, 0xA0, 0xFF),
        new Color32(0x60, 0x90, 0xE0, 0xFF),
        new Color32(0x70, 0xC0, 0x70, 0xFF),
        new Color32(0xE0, 0x80, 0x60, 0xFF),
        new Color32(0xB0, 0x80, 0xD0, 0xFF),
        new Color32(0xE0, 0xC0, 0x50, 0xFF),
    };

    // 3x5 glyphs, top row first, for F B L R U D (Face order).
    private static readonly string[] glyphs = new string[]
    {
        "111100110100100", "110101110101110", "100100100100111",
        "110101110101101", "101101101101111", "110101101101110",
    };

    /// <summary>
    /// Only the Shirt parts are drawn, but the leg faces use the same rects as the arms in
    /// RobloxTemplateMap, so this layout also matches the Pants sheet.
    /// </summary>
    private static readonly RobloxTemplateMap.Part[] sheetParts = new RobloxTemplateMap.Part[]
    {
        RobloxTemplateMap.Part.Torso, RobloxTemplateMap.Part.LeftArm, RobloxTemplateMap.Part.RightArm,
    };

    /// <summary>The guide at the template's own 585x559 size.</summary>
    public Texture2D BuildTemplateTexture()
    {
        int w = RobloxTemplateMap.TemplateWidth, h = RobloxTemplateMap.TemplateHeight;
        // Starts fully transparent; every write replaces a pixel instead of blending, so the
        // outline, dashes and letter drawn later sit on top of the fill.
        Color32[] px = new Color32[w * h];
        foreach (RobloxTemplateMap.Part part in sheetParts)
        {
            Color32 tint = partTints[(int)part];
            // The default 0.25 gives 63.75, rounded to alpha 64.
            tint.a = (byte)Mathf.RoundToInt(fillAlpha * 255f);
            int[] dashes = RobloxTemplateMap.DashRowsForPart(part);
            foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
            {
                RectInt r = RobloxTemplateMap.FaceRect(part, face);
                Fill(px, w, h, r, tint);
                Outline(px, w, h, r);
                bool side = face != RobloxTemplateMap.Face.Up && face != RobloxTemplateMap.Face.Down;
                if (side)
                {
                    foreach (int row in dashes)
                    {
                        // Only rows strictly inside the rect are dashed, so a cut never lands on
                        // the outline; torso sides get row 176, limb sides rows 411 and 467.
                        if (row <= r.y || row >= r.y + r.height) continue;
                        // Dashes run 4 px on and 4 px off, measured from the face's left edge, so
                        // a 128 px wide face gets 16 dashes.
                        for (int x = r.x; x < r.x + r.width; x++)
                            if ((x - r.x) % 8 < 4) Set(px, w, h, x, row, lineColor);
                    }
                }
                int s = Mathf.Max(1, letterScale);
                // Caps keep the letter centred; side faces take a vertical shift from
                // RobloxGuideLetterPlacer, which is given the letter's height.
                int offset = side ? RobloxGuideLetterPlacer.LetterOffset(part, face, r, 5 * s) : 0;
                // Centres the glyph: for the torso Up cap (231, 8, 128, 64) with s = 4, left = 231
                // + 64 - 6 = 289 and top = 8 + 32 - 10 = 30, so the 12x20 block sits around (295,
                // 40).
                DrawLetter(px, w, h, RobloxTemplateMap.FaceIndex(face), r.x + r.width / 2 - 3 * s / 2,
                           r.y + r.height / 2 + offset - 5 * s / 2, s);
            }
        }
        // No mipmaps are made, and Apply(false) uploads the pixels without building any.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>The guide stretched over a square paint texture of the given size.</summary>
    public Texture2D BuildGuideTexture(int size)
    {
        return ScaleGuide(BuildTemplateTexture(), size, size, true);
    }

    /// <summary>
    /// The template-sized guide resampled to width x height (the template's UV space covers the
    /// whole texture); the source is destroyed when <paramref name="destroySource"/> is set.
    /// </summary>
    public static Texture2D ScaleGuide(Texture2D template, int width, int height, bool destroySource)
    {
        // A missing texture or a non-positive size returns null before anything else, leaving the
        // source undestroyed.
        if (template == null || width <= 0 || height <= 0) return null;
        Color32[] dst = new Color32[width * height];
        // One sample point-samples, so the 1 px outlines and dashes stay hard; the whole template
        // fills the whole target, so the aspect ratio is not kept.
        RobloxTemplateResampler.CopyRect(template.GetPixels32(), template.width, template.height,
            new RectInt(0, 0, template.width, template.height), dst, width, height, new RectInt(0, 0, width, height), 1);
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.SetPixels32(dst);
        tex.Apply(false);
        // Only runs after GetPixels32 has already read the source.
        if (destroySource) Destroy(template);
        return tex;
    }

    /// <summary>
    /// Checks the map: every sheet face has area and lies on the 585x559 canvas, no two faces on
    /// one sheet overlap, and each part's side faces share one height. Logs a warning per problem.
    /// </summary>
    public bool Validate()
    {
        bool ok = true;
        foreach (RobloxTemplateMap.Garment garment in new[] { RobloxTemplateMap.Garment.Shirt, RobloxTemplateMap.Garment.Pants })
        {
            RobloxTemplateMap.Part[] onSheet = RobloxTemplateMap.PartsForGarment(garment);
            for (int p = 0; p < onSheet.Length; p++)
            {
                // The front face's height is the reference that every side face must match.
                int sideHeight = RobloxTemplateMap.FaceRect(onSheet[p], RobloxTemplateMap.Face.Front).height;
                foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
                {
                    RectInt r = RobloxTemplateMap.FaceRect(onSheet[p], face);
                    // xMax and yMax are x + width and y + height, so a rect may end exactly on the
                    // canvas edge.
                    if (r.width <= 0 || r.height <= 0 || r.x < 0 || r.y < 0
                        || r.xMax > RobloxTemplateMap.TemplateWidth || r.yMax > RobloxTemplateMap.TemplateHeight)
                    {
                        Debug.LogWarning("[RobloxTemplateGuide] " + onSheet[p] + " " + face + " rect " + r + " is off the template.");
                        ok = false;
                    }
                    bool side = face != RobloxTemplateMap.Face.Up && face != RobloxTemplateMap.Face.Down;
                    if (side && r.height != sideHeight)
                    {
                        Debug.LogWarning("[RobloxTemplateGuide] " + onSheet[p] + " " + face + " is " + r.height + " px tall, the front " + sideHeight + ".");
                        ok = false;
                    }
                    // Starting q at p and, within the same part, skipping faces whose index is not
                    // above the current one checks each pair once and never a face against itself;
                    // Torso appears on both sheets, so its faces are checked twice.
                    for (int q = p; q < onSheet.Length; q++)
                    {
                        foreach (RobloxTemplateMap.Face other in RobloxTemplateMap.AllFaces)
                        {
                            if (q == p && RobloxTemplateMap.FaceIndex(other) <= RobloxTemplateMap.FaceIndex(face)) continue;
                            if (!r.Overlaps(RobloxTemplateMap.FaceRect(onSheet[q], other))) continue;
                            Debug.LogWarning("[RobloxTemplateGuide] " + garment + ": " + onSheet[p] + " " + face + " overlaps " + onSheet[q] + " " + other + ".");
                            ok = false;
                        }
                    }
                }
            }
        }
        return ok;
    }

    private void Outline(Color32[] px, int w, int h, RectInt r)
    {
        // The border lies inside the rect, its last row and column at r.y + r.height - 1 and r.x +
        // r.width - 1.
        for (int x = r.x; x < r.x + r.width; x++)
        {
            Set(px, w, h, x, r.y, lineColor);
            Set(px, w, h, x, r.y + r.height - 1, lineColor);
        }
        for (int y = r.y; y < r.y + r.height; y++)
        {
            Set(px, w, h, r.x, y, lineColor);
            Set(px, w, h, r.x + r.width - 1, y, lineColor);
        }
    }

    private void DrawLetter(Color32[] px, int w, int h, int glyph, int left, int top, int scale)
    {
        // glyph is a FaceIndex value, so glyphs must stay in Face order; bit i sits in column i %
        // 3 and row i / 3, and each set bit becomes a scale x scale block.
        string bits = glyphs[glyph];
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i] != '1') continue;
            int gx = left + (i % 3) * scale, gy = top + (i / 3) * scale;
            for (int y = 0; y < scale; y++)
                for (int x = 0; x < scale; x++)
                    Set(px, w, h, gx + x, gy + y, lineColor);
        }
    }

    private static void Fill(Color32[] px, int w, int h, RectInt r, Color32 c)
    {
        for (int y = r.y; y < r.y + r.height; y++)
            for (int x = r.x; x < r.x + r.width; x++)
                Set(px, w, h, x, y, c);
    }

    // (x, row) in template coordinates, +y down.
    private static void Set(Color32[] px, int w, int h, int x, int row, Color32 c)
    {
        // SetPixels32 rows run bottom-up, so template row 0 becomes the last texture row; points
        // off the canvas are dropped, letting edge letters clip instead of throwing.
        int y = h - 1 - row;
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        px[y * w + x] = c;
    }
}
