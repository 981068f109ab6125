using UnityEngine;

/// <summary>
/// Stamps the layout into the canvas: a 16 x 16 grid whose 14 x 14 interior
/// cells are coloured and labelled, edge bands naming each side, coordinate keys
/// in the four corners, grid lines and a centre reticle.
/// </summary>
public static class UVTestMapPainter
{
  public const int SideTop = 0;
  public const int SideBottom = 1;
  public const int SideLeft = 2;
  public const int SideRight = 3;

  public const int GlyphCircle = 0;
  public const int GlyphSquare = 1;
  public const int GlyphTriangle = 2;
  public const int GlyphCross = 3;

  /// <summary>
  /// Band segments in cell units: 1 to 4, 4 to 8, 8 to 12 and 12 to 15, spanning the interior
  /// between the corner cells.
  /// </summary>
  private static readonly int[] SegmentStart = { 1, 4, 8, 12 };
  private static readonly int[] SegmentEnd = { 4, 8, 12, 15 };

  // MARK: Top-level paint order

  /// <summary>
  /// Paint order: background, interior cells, edge bands, corner keys, grid lines,
  /// centre reticle.
  /// </summary>
  public static void PaintAll(
    UVTestMapCanvas c, UVTestMapMetrics m, bool wordmark)
  {
    // Corner cells and the outer border keep this Ink background wherever nothing is drawn.
    c.Fill(UVTestMapPalette.Ink);

    DrawInteriorCells(c, m);
    DrawDirectionRing(c, m);
    DrawCornerKeys(c, m);
    // The grid lands over the cells and bands.
    DrawGridLines(c, m);
    // Drawn last so the reticle sits over the teal centre lines.
    DrawCenterReticle(c, m, wordmark);
  }

  /// <summary>
  /// Each interior cell: its colour, corner spurs, a ring, edge ticks and the cell
  /// label, all in the ink that contrasts with the cell colour.
  /// </summary>
  public static void DrawInteriorCells(
    UVTestMapCanvas c, UVTestMapMetrics m)
  {
    int N = UVTestMapMetrics.Grid;
    // Skips the outer row and column, which belong to the bands and corner keys.
    for (int imageRow = 1; imageRow < N - 1; imageRow++)
    {
      for (int col = 1; col < N - 1; col++)
      {
        int x0 = col * m.cell;
        int y0 = imageRow * m.cell;
        Color32 cell = UVTestMapPalette.CellColor(col, imageRow, UVTestMapMetrics.Grid);
        Color32 ink = UVTestMapPalette.InkFor(cell);

        c.Rect(x0, y0, x0 + m.cell, y0 + m.cell, cell);
        DrawCornerSpurs(c, m, x0, y0, ink);

        c.Ring(
          x0 + m.cell * 0.5f,
          y0 + m.cell * 0.5f,
          m.circleRadius,
          m.wMinor,
          ink);

        DrawEdgeTicks(c, m, x0, y0, ink);
        c.TextCentered(
          x0 + m.cell / 2, y0 + m.cell / 2,
          UVTestMapMetrics.CellLabel(col, imageRow),
          m.labelScale, ink);
      }
    }
  }

  /// <summary>
  /// Four diagonal spurs from the cell corners to the ring at 45 degrees.
  /// </summary>
  private static void DrawCornerSpurs(
    UVTestMapCanvas c, UVTestMapMetrics m,
    int x0, int y0, Color32 ink)
  {
    float cx = x0 + m.cell * 0.5f, cy = y0 + m.cell * 0.5f;
    // Ring points at 45 degrees are the centre plus radius times the square root of one half on
    // each axis.
    float h = m.circleRadius * (float)System.Math.Sqrt(0.5);
    c.Segment(x0, y0, cx - h, cy - h, m.wMinor, ink);
    c.Segment(x0 + m.cell, y0, cx + h, cy - h, m.wMinor, ink);
    c.Segment(x0, y0 + m.cell, cx - h, cy + h, m.wMinor, ink);
    c.Segment(x0 + m.cell, y0 + m.cell, cx + h, cy + h, m.wMinor, ink);
  }

  /// <summary>
  /// Cell edge ticks: short minor marks at the midpoint of each edge.
  /// </summary>
  private static void DrawEdgeTicks(
    UVTestMapCanvas c, UVTestMapMetrics m,
    int x0, int y0, Color32 ink)
  {
    int cx = x0 + m.cell / 2, cy = y0 + m.cell / 2;
    c.VRule(cx, y0, y0 + m.tickLen, m.wMinor, ink);
    c.VRule(cx, y0 + m.cell - m.tickLen, y0 + m.cell, m.wMinor, ink);
    c.HRule(cy, x0, x0 + m.tickLen, m.wMinor, ink);
    c.HRule(cy, x0 + m.cell - m.tickLen, x0 + m.cell, m.wMinor, ink);
  }

  // MARK: Perimeter orientation ring

  /// <summary>
  /// The four edge bands: a coloured slab per side, then the side's word, its axis
  /// label and chevrons stamped along it.
  /// </summary>
  public static void DrawDirectionRing(UVTestMapCanvas c, UVTestMapMetrics m)
  {
    int last = UVTestMapMetrics.Grid - 1;
    // Bands stop short of the last cell so the corner cells stay free for the keys.
    int bandEnd = last * m.cell;

    c.Rect(m.cell, 0, bandEnd, m.cell, UVTestMapPalette.BandTop);
    c.Rect(m.cell, bandEnd, bandEnd, m.size, UVTestMapPalette.BandBottom);
    c.Rect(0, m.cell, m.cell, bandEnd, UVTestMapPalette.BandLeft);
    c.Rect(bandEnd, m.cell, m.size, bandEnd, UVTestMapPalette.BandRight);

    StampBand(c, m, SideTop, UVTestMapPalette.BandTop, "TOP", "V1", true);
    StampBand(c, m, SideBottom, UVTestMapPalette.BandBottom, "BOTTOM", "V0", false);
    StampBand(c, m, SideLeft, UVTestMapPalette.BandLeft, "LEFT", "U0", true);
    StampBand(c, m, SideRight, UVTestMapPalette.BandRight, "RIGHT", "U1", true);
  }

  /// <summary>
  /// For each band segment, stamp the word on one side of the band's centre line
  /// and the axis label on the other, flanked by two chevrons.
  /// </summary>
  private static void StampBand(
    UVTestMapCanvas c, UVTestMapMetrics m, int side, Color32 band, string word,
    string axis, bool wordOuter)
  {
    int scale = m.BandScale(word);
    Color32 ink = UVTestMapPalette.InkFor(band);
    // Second is half the glyph height plus one scale, e.g. scale 3 gives 21 / 2 + 3 = 13 pixels
    // from the centre line.
    int glyphH, second = (glyphH =
        UVTestMapCanvas.TextHeight(scale)) / 2 + scale;
    // A negative offset moves towards the band's outer edge, so wordOuter puts the word outside
    // and the axis label inside.
    int outerRadius = wordOuter ? -second : second;
    int innerRadius = -outerRadius;
    // Chevrons sit half the axis label width plus one glyph height from the segment centre,
    // keeping them clear of the label.
    int reserve = UVTestMapCanvas.TextWidth(axis, scale) / 2 + glyphH;
    for (int i = 0; i < SegmentStart.Length; i++)
    {
      int along = (SegmentStart[i] +
        SegmentEnd[i]) * m.cell / 2;
      PlaceBandText(c, m, side, word, along, outerRadius, scale, ink);
      PlaceBandText(
        c, m, side, axis, along, innerRadius, scale, ink);
      PlaceChevron(c, m, side, along - reserve, innerRadius, glyphH, ink);
      PlaceChevron(c, m, side, along + reserve, innerRadius, glyphH, ink);
    }
  }

  /// <summary>
  /// Band point: `along` runs the band, `perpOff` is the offset from the band's
  /// centre line. `rotate` is the text rotation for that side.
  /// </summary>
  private static void BandAnchor(
    UVTestMapMetrics m, int side, int along, int perpOff,
    out int x, out int y, out int rotate)
  {
    int centreline = m.cell / 2;
    switch (side)
    {
      case SideTop:
        x = along;
        y = centreline + perpOff;
        rotate = UVTestMapCanvas.RotNone;
        break;
      case SideBottom:
        x = along;
        // Offsets are mirrored for the bottom and right sides so a negative offset still points
        // outward.
        y = m.size - m.cell + centreline - perpOff;
        rotate = UVTestMapCanvas.RotNone;
        break;
      case SideLeft:
        x = centreline + perpOff;
        y = along;
        rotate = UVTestMapCanvas.RotUp;
        // Anything that is not top, bottom or left is treated as right.
        break;
      default:
        x = m.size - m.cell + centreline - perpOff;
        y = along;
        rotate = UVTestMapCanvas.RotDown;
        break;
    }
  }

  private static void PlaceBandText(
    UVTestMapCanvas c, UVTestMapMetrics m, int side, string text,
    int along, int perpOff, int scale, Color32 ink)
  {
    int x, y, rotate;
    BandAnchor(m, side, along, perpOff, out x, out y, out rotate);
    int width = UVTestMapCanvas.TextWidth(text, scale);
    int height = UVTestMapCanvas.TextHeight(scale);
    if (rotate == UVTestMapCanvas.RotDown)
    {
      c.Text(x - height / 2, y - width / 2, text, scale, ink,
        UVTestMapCanvas.RotDown);
    }
    else if (rotate == UVTestMapCanvas.RotUp)
    {
      // Upward text starts at its bottom end, so the anchor goes to y plus half the width.
      c.Text(x - height / 2, y + width / 2, text, scale, ink,
        UVTestMapCanvas.RotUp);
    }
    else
    {
      c.Text(x - width / 2, y - height / 2, text, scale, ink,
        UVTestMapCanvas.RotNone);
    }
  }

  private static void PlaceChevron(
    UVTestMapCanvas c, UVTestMapMetrics m, int side, int along, int perpOff,
    int chevSize, Color32 ink)
  {
    int x, y, rotate;
    BandAnchor(m, side, along, perpOff, out x, out y, out rotate);
    DrawChevron(c, x, y, chevSize, m.wMinor, ink, side);
  }

  /// <summary>
  /// A chevron of two segments centred on (cx, cy), pointing towards the side's
  /// outer edge.
  /// </summary>
  private static void DrawChevron(
    UVTestMapCanvas c, int cx, int cy, int size, int width, Color32 ink, int side)
  {
    float h = size * 0.5f;
    switch (side)
    {
      case SideTop:
        c.Segment(cx - h, cy + h, cx, cy - h, width, ink);
        c.Segment(cx, cy - h, cx + h, cy + h, width, ink);
        break;
      case SideBottom:
        c.Segment(cx - h, cy - h, cx, cy + h, width, ink);
        c.Segment(cx, cy + h, cx + h, cy - h, width, ink);
        break;
      case SideLeft:
        c.Segment(cx + h, cy - h, cx - h, cy, width, ink);
        c.Segment(cx - h, cy, cx + h, cy + h, width, ink);
        break;
      default:
        c.Segment(cx - h, cy - h, cx + h, cy, width, ink);
        c.Segment(cx + h, cy, cx - h, cy + h, width, ink);
        break;
    }
  }

  // MARK: Corner event keys

  /// <summary>
  /// One key per corner cell, each with its own glyph, colour and UV coordinate:
  /// bottom-left "0,0", bottom-right "1,0", top-left "0,1", top-right "1,1".
  /// </summary>
  public static void DrawCornerKeys(
    UVTestMapCanvas c, UVTestMapMetrics m)
  {
    int maxRow = UVTestMapMetrics.Grid - 1;
    DrawCornerKey(
      c, m, 0, maxRow, GlyphCircle, UVTestMapPalette.Teal, "0,0");
    DrawCornerKey(
      c, m, maxRow, maxRow, GlyphSquare, UVTestMapPalette.Cyan, "1,0");
    DrawCornerKey(
      c, m, 0, 0, GlyphTriangle, UVTestMapPalette.Violet, "0,1");
    DrawCornerKey(
      c, m, maxRow, 0, GlyphCross, UVTestMapPalette.Magenta, "1,1");
  }

  private static void DrawCornerKey(
    UVTestMapCanvas c, UVTestMapMetrics m, int col, int imageRow, int glyph,
    Color32 color, string coord)
  {
    int x0 = col * m.cell, y0 = imageRow * m.cell;
    // Repaints the corner cell to Ink over anything drawn there before.
    c.Rect(x0, y0, x0 + m.cell, y0 + m.cell, UVTestMapPalette.Ink);

    int cx = x0 + m.cell / 2;
    // The glyph sits at 38% of the cell height and the coordinate text at 74%, stacked without
    // overlapping.
    int cy = y0 + (int)(m.cell * 0.38f);
    float h = m.cell * 0.4f * 0.5f;
    switch (glyph)
    {
      case GlyphCircle:
        c.Ring(cx, cy, h, m.wMinor, color);
        break;
      case GlyphSquare:
        // Integer truncation of the half size keeps the square's edges on whole pixels.
        int left = cx - (int)h, top = cy - (int)h;
        int right = cx + (int)h, bottom = cy + (int)h;
        c.Rect(left, top, right, top + m.wMinor, color);
        c.Rect(left, bottom - m.wMinor, right, bottom, color);
        c.Rect(left, top, left + m.wMinor, bottom, color);
        c.Rect(right - m.wMinor, top, right, bottom, color);
        break;
      case GlyphTriangle:
        c.Segment(cx, cy - h, cx + h, cy + h, m.wMinor, color);
        c.Segment(cx + h, cy + h, cx - h, cy + h, m.wMinor, color);
        c.Segment(cx - h, cy + h, cx, cy - h, m.wMinor, color);
        break;
      default:
        // Cross: the two diagonals of the glyph box.
        c.Segment(cx - h, cy - h, cx + h, cy + h, m.wMinor, color);
        c.Segment(cx - h, cy + h, cx + h, cy - h, m.wMinor, color);
        break;
    }
    c.TextCentered(
      cx, y0 + (int)(m.cell * 0.74f), coord, m.cornerScale, color);
  }

  // MARK: Grid lines

  /// <summary>
  /// Lines above the cell colours: a thick teal line at the centre, mid-width
  /// paper lines at every quarter, thin ink lines elsewhere, and an ink border.
  /// </summary>
  public static void DrawGridLines(
    UVTestMapCanvas c, UVTestMapMetrics m)
  {
    int N = UVTestMapMetrics.Grid;
    for (int row = 1; row < N; row++)
    {
      int p = row * m.cell;
      int width;
      Color32 color;
      // With 16 cells, boundary 8 is the centre and 4 and 12 are the quarter lines.
      if (row == N / 2)
      {
        width = m.wMajor;
        color = UVTestMapPalette.Teal;
      }
      else if (row % (N / 4) == 0)
      {
        width = m.wMid;
        color = UVTestMapPalette.Paper;
      }

      else
      {
        width = m.wMinor;
        color = UVTestMapPalette.Ink;
      }
      c.VRule(p, 0, m.size, width, color);
      c.HRule(p, 0, m.size, width, color);
    }
    // The border is drawn after the rules because the rules at 0 and at size are never drawn.
    int line = m.wMajor;
    c.Rect(0, 0, m.size, line, UVTestMapPalette.Ink);
    c.Rect(0, m.size - line, m.size, m.size, UVTestMapPalette.Ink);
    c.Rect(0, 0, line, m.size, UVTestMapPalette.Ink);
    c.Rect(m.size - line, 0, m.size, m.size, UVTestMapPalette.Ink);
  }

  // MARK: Center reticle

  /// <summary>
  /// Ink ring under a teal ring at the map centre, and optionally a wordmark naming
  /// the map size, placed on the first cell boundary below the reticle.
  /// </summary>
  public static void DrawCenterReticle(
    UVTestMapCanvas c, UVTestMapMetrics m, bool wordmark)
  {
    int mid = m.size / 2;
    // The ink ring is wider than the teal ring and starts one minor width further out, leaving an
    // ink outline of one minor width on each side.
    c.Ring(mid, mid, m.reticleRadius, m.wMid + m.wMinor * 2,
      UVTestMapPalette.Ink);
    c.Ring(mid, mid, m.reticleRadius - m.wMinor, m.wMid, UVTestMapPalette.Teal);
    if (!wordmark) return;
    int digitScale = System.Math.Max(1, m.labelScale * 3 / 4);
    string name = "JalnoNor UV " + m.size;
    int width = UVTestMapCanvas.TextWidth(name, digitScale);
    int height = UVTestMapCanvas.TextHeight(digitScale);
    // Ink margin around the word, two digit scales on every side.
    int ring = digitScale * 2;
    // Lowest centre offset that clears the reticle, a sixteenth of a cell, half the text and its
    // margin; the word goes on the first cell boundary at or past it.
    int low = m.reticleRadius + m.cell / 16 + height / 2 + ring;
    int boundary = 1;
    while (boundary * m.cell < low) boundary++;
    int ty = mid + (boundary * m.cell - height / 2);
    c.Rect(mid - width / 2 - ring, ty - ring,
      mid + width / 2 + ring + 1, ty + height + ring,
      UVTestMapPalette.Ink);
    c.Text(mid - width / 2, ty, name, digitScale,
      UVTestMapPalette.Teal, UVTestMapCanvas.RotNone);
  }
}
