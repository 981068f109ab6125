using UnityEngine;

/// <summary>
/// Every paint width and label scale as a function of the atlas size, all in
/// whole pixels. Stroke widths are multiples of `unit` == size / 512 (at least 1),
/// so they scale linearly with the atlas.
/// </summary>
public class UVTestMapMetrics
{
  public const int Grid = 16;
  public const int LineReference = 512;
  public const string ColumnLetters = "ABCDEFGHIJKLMNOP";

  public int size;
  public int cell;
  public int unit;

  public int wMinor;

  public int wMid;
  public int wMajor;
  public int circleRadius;
  public int tickLen;
  public int labelScale;
  public int cornerScale;
  public int reticleRadius;

  /// <summary>
  /// A size is usable when it is at least 256 and the cell grid divides it exactly.
  /// </summary>
  public static bool IsUsableSize(int size)
  {
    // Every power of two from 256 up is divisible by 16, so normalized sizes always pass.
    return size >= 256 && size % Grid == 0;
  }

  public static UVTestMapMetrics For(int size)
  {
    var m = new UVTestMapMetrics();
    m.size = size;
    m.cell = size / Grid;
    // Example: 1024 gives unit 2, so minor, mid and major lines are 2, 4 and 6 pixels; anything
    // below 1024 gives unit 1.
    m.unit = Mathf.Max(1, size / LineReference);
    m.wMinor = m.unit;
    m.wMid = m.unit * 2;
    m.wMajor = m.unit * 3;
    m.circleRadius = Mathf.RoundToInt(m.cell * 0.36f);
    m.tickLen = Mathf.Max(2, Mathf.RoundToInt(m.cell * 0.09f));
    // Example: size 1024 gives cell 64 and label scale 2.
    m.labelScale = Mathf.Max(1, m.cell / 32);
    m.cornerScale = Mathf.Max(1, m.cell / 32);
    m.reticleRadius = Mathf.RoundToInt(m.cell * 0.45f);
    return m;
  }

  /// <summary>
  /// The scale of a band word: the smaller of a bound from the cell size and a
  /// width bound that keeps the word inside 86% of three cells, never below 1.
  /// </summary>
  public int BandScale(string word)
  {
    int projectedBand = 3 * cell;
    // Example: cell 64 gives (int)51.2 / 17 = 3.
    int starBound = Mathf.Max(1, (int)(cell * 0.8f) / 17);
    int widthBound = Mathf.Max(1,
      (int)(projectedBand * 0.86f) / Mathf.Max(1, PixelFont5x7.MeasureColumns(word)));
    return Mathf.Max(1, Mathf.Min(starBound, widthBound));
  }

  /// <summary>
  /// Cell label: the column letter (A..P, west to east) followed by Grid - imageRow,
  /// so numbers count down from the top of the image.
  /// </summary>
  public static string CellLabel(int col, int imageRow)
  {
    return
      ColumnLetters[col].ToString() + (Grid - imageRow);
  }
}
