using UnityEngine;

/// Keeps the printed side-letter of a template face off the part's dashed seam rows.
///
/// The letter sits at the centre of its face. When a seam row of the part runs through the letter's band, the letter
/// moves to the middle of the clear stretch between the seam rows around the centre.
public static class RobloxGuideLetterPlacer
{
    /// A seam row within this many pixels of the glyph's band counts as crossing it.
    public const int SeamClearance = 3;

    /// The y-offset that moves the letter's glyph band onto a clear stretch between the seam rows, or 0 when the
    /// centre is already clear or there is no room to move it.
    ///
    /// Only the glyph's full height is considered, which is the conservative account.
    ///
    /// On a part too short for a clear stretch the letter stays centred and simply overlaps a seam.
    public static int LetterOffset(RobloxTemplateMap.Part part, RobloxTemplateMap.Face face,
                                   RectInt faceRect, int glyphHeight)
    {
        if (faceRect.height <= 0 || glyphHeight <= 0) return 0;

        int[] seams = RobloxTemplateMap.DashRowsForPart(part);
        if (seams == null || seams.Length == 0) return 0;

        int top    = faceRect.y;
        int bottom = faceRect.y + faceRect.height;
        int center = faceRect.y + faceRect.height / 2;
        int half   = glyphHeight / 2;

        // The glyph band is center ± half. A clear centre needs no move.
        if (!CrossesGlyph(seams, top, bottom, center - half, center + half)) return 0;

        // The seam rows strictly inside the face, flanking the centre.
        int lower = top;       // largest seam row below the centre
        int upper = bottom;    // smallest seam row above the centre
        for (int i = 0; i < seams.Length; i++)
        {
            int r = seams[i];
            if (r <= top || r >= bottom) continue;     // outside this face
            if (r <= center)
            {
                if (r > lower) lower = r;
            }
            else if (r < upper)
            {
                upper = r;
            }
        }

        // Centre the glyph between the two rows, or between a face edge and its one row. Need room for the glyph
        // plus a few pixels of breathing room either side, or this would push the letter into the other seam instead.
        if (upper - lower < glyphHeight + 6) return 0;    // no room between the two seam rows

        // For example, a face spanning 0 to 100 with one seam at 40: lower is 40, upper is 100, so
        // the offset is 70 - 50 = 20.
        return lower + (upper - lower) / 2 - center;
    }

    static bool CrossesGlyph(int[] rows, int top, int bottom, int glyphTop, int glyphBottom)
    {
        for (int i = 0; i < rows.Length; i++)
        {
            int r = rows[i];
            if (r <= top || r >= bottom) continue;
            // A row counts as crossing if it lies within SeamClearance pixels of either side of
            // the band.
            if (r + SeamClearance >= glyphTop && r - SeamClearance <= glyphBottom) return true;
        }
        return false;
    }
}
