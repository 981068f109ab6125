using System.Text;
using UnityEngine;

/// <summary>
/// Roblox R15 guide: the Roblox clothing template from RobloxTemplateGuide, annotated with seam marks
/// where the R15 segments of the torso and arm groups meet (RobloxR15Map.SegmentPixelsForGroup).
/// </summary>
public class RobloxR15Guide : MonoBehaviour
{
    public RobloxTemplateGuide templateGuide;

    [Header("Clothing template seam marks")]
    public bool drawSeams = true;
    public int seamThickness = 2;
    public Color32 seamColor = new Color32(0x10, 0x14, 0x20, 0xFF);
    public bool seamHighlight = true;
    public Color32 seamHighlightColor = new Color32(0xFF, 0xFF, 0xFF, 0xAA);

    public string lastValidationError = "";

    /// <summary>The annotated Roblox clothing template (the bare template when drawSeams is off).</summary>
    public Texture2D BuildTemplateTexture()
    {
        if (templateGuide == null) return null;
        Texture2D tex = templateGuide.BuildTemplateTexture();
        // Returns the template as is when drawSeams is off or building failed, so callers must
        // handle null.
        if (tex == null || !drawSeams) return tex;

        int w = tex.width, h = tex.height;
        Color32[] px = tex.GetPixels32();
        DrawSeamsForGroup(px, w, h, RobloxTemplateMap.Part.Torso);
        DrawSeamsForGroup(px, w, h, RobloxTemplateMap.Part.RightArm);
        DrawSeamsForGroup(px, w, h, RobloxTemplateMap.Part.LeftArm);
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>The GUIDE layer at a square overlay size.</summary>
    public Texture2D BuildGuideTexture(int size) { return BuildGuideTexture(size, size); }

    /// <summary>The GUIDE layer for a non-square overlay.</summary>
    public Texture2D BuildGuideTexture(int width, int height)
    {
        Texture2D template = BuildTemplateTexture();
        return RobloxTemplateGuide.ScaleGuide(template, width, height, true);
    }

    /// <summary>
    /// Seam lines across every side face of a group, at each boundary between its segments.
    /// </summary>
    private void DrawSeamsForGroup(Color32[] px, int w, int h, RobloxTemplateMap.Part group)
    {
        int[] segPixels = RobloxR15Map.SegmentPixelsForGroup(group);
        // One segment or fewer means no interior boundary, so there is nothing to draw.
        if (segPixels == null || segPixels.Length < 2) return;

        foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.SideFaces)
        {
            RectInt r = RobloxTemplateMap.FaceRect(group, face);
            if (r.width <= 0 || r.height <= 0) continue;

            // Walk the segment boundaries from the face's first template row.
            int row = r.y;
            for (int i = 0; i < segPixels.Length - 1; i++)
            {
                row += segPixels[i];
                DrawSeamRow(px, w, h, r, row);
            }
        }
    }

    // row: the boundary row IN TEMPLATE COORDINATES (+y down); the highlight draws one pixel outside the band.
    private void DrawSeamRow(Color32[] px, int w, int h, RectInt rect, int row)
    {
        int thick = Mathf.Max(1, seamThickness);
        // The band is centred on the row: thickness 2 covers row-1 and row, thickness 3 covers
        // row-1 to row+1.
        int dashTop = row - thick / 2;                        // inclusive template-row band
        for (int i = 0; i < thick; i++)
        {
            int templateRow = dashTop + i;
            // Template rows run top-down while texture rows run bottom-up, so row 0 maps to h-1.
            int texY = h - 1 - templateRow;
            for (int x = rect.x; x < rect.x + rect.width; x++)
                SetPixel(px, w, h, x, texY, seamColor);
        }
        if (!seamHighlight) return;

        // The highlight lines sit just outside the dark band on both sides, giving a light outline
        // around it.
        int aboveRow = h - 1 - (dashTop - 1);                 // one pixel ABOVE the dash in template coords
        int belowRow = h - 1 - (dashTop + thick);             // one pixel BELOW
        for (int x = rect.x; x < rect.x + rect.width; x++)
        {
            BlendPixel(px, w, h, x, aboveRow, seamHighlightColor);
            BlendPixel(px, w, h, x, belowRow, seamHighlightColor);
        }
    }

    /// <summary>
    /// Consistency check: the base template guide, the R15 part map, and that every segment seam of the
    /// torso and arm groups lies on a measured dash row of the template.
    /// </summary>
    public bool Validate()
    {
        StringBuilder errors = new StringBuilder();

        if (templateGuide != null && !templateGuide.Validate())
            errors.AppendLine("The base clothing template guide failed validation (see above).");

        if (!RobloxR15Map.Validate())
            errors.AppendLine("The R15 part map failed validation (see above).");

        // Every segment seam must match one of the template's dash rows for its group.
        foreach (RobloxTemplateMap.Part group in new[] { RobloxTemplateMap.Part.Torso,
                                                          RobloxTemplateMap.Part.RightArm,
                                                          RobloxTemplateMap.Part.LeftArm })
        {
            int[] segPixels = RobloxR15Map.SegmentPixelsForGroup(group);
            int[] rows = RobloxTemplateMap.DashRowsForPart(group);
            RectInt front = RobloxTemplateMap.FaceRect(group, RobloxTemplateMap.Face.Front);

            // Walk the interior boundaries top-down to get TEMPLATE rows.
            int acc = front.y;
            for (int i = 0; i < segPixels.Length - 1; i++)
            {
                acc += segPixels[i];
                bool found = false;
                foreach (int r in rows) if (r == acc) { found = true; break; }
                if (!found)
                    errors.AppendLine(RobloxTemplateMap.PartName(group) + " seam at template row " + acc +
                                      " does not match any measured dash row - the rig and the guide would " +
                                      "disagree about where this part splits.");
            }
        }

        lastValidationError = errors.ToString();
        // The message is kept in lastValidationError as well as logged, so a caller can show it
        // after Validate returns false.
        if (lastValidationError.Length > 0) Debug.LogError("RobloxR15Guide.Validate FAILED:\n" + lastValidationError);
        return lastValidationError.Length == 0;
    }

    private static void SetPixel(Color32[] px, int w, int h, int x, int y, Color32 c)
    {
        // Out-of-range coordinates are dropped, so seams near an edge are clipped instead of
        // wrapping into another row.
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        px[y * w + x] = c;
    }

    // Blends c OVER whatever is already in the buffer; fully transparent pixels are left untouched.
    private static void BlendPixel(Color32[] px, int w, int h, int x, int y, Color32 c)
    {
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        int i = y * w + x;
        Color32 bg = px[i];
        // Transparent pixels are skipped so highlights appear only where the template has content.
        if (bg.a == 0) return;
        float a = c.a / 255f;
        px[i] = new Color32(
            (byte)Mathf.RoundToInt(c.r * a + bg.r * (1f - a)),
            (byte)Mathf.RoundToInt(c.g * a + bg.g * (1f - a)),
            (byte)Mathf.RoundToInt(c.b * a + bg.b * (1f - a)),
            bg.a);
    }
}
