using UnityEngine;

/// <summary>
/// The map palette: background Ink, label Paper, key colours and one colour per
/// edge band. Text on a coloured surface takes Ink or Paper, whichever the
/// surface's luminance needs.
/// </summary>
public static class UVTestMapPalette
{
  public const float HueOffset = 0.5f;

  // MARK: Story tokens

  public static readonly Color32 Ink = new Color32(0x0B, 0x0F, 0x14, 0xFF);
  public static readonly Color32 Paper = new Color32(0xF0, 0xFF, 0xFC, 0xFF);

  public static readonly Color32 Teal = new Color32(0x2E, 0xE6, 0xC9, 0xFF);
  public static readonly Color32 Cyan = new Color32(0x4F, 0xC3, 0xFF, 0xFF);

  public static readonly Color32 Violet = new Color32(0x8B, 0x6B, 0xFF, 0xFF);
  public static readonly Color32 Magenta = new Color32(0xFF, 0x5F, 0xD2, 0xFF);

  /// <summary>
  /// Edge band colours, one per side.
  /// </summary>
  public static readonly Color32 BandTop = new Color32(0xFF, 0x3B, 0x30, 0xFF);
  public static readonly Color32 BandBottom = new Color32(0x2E, 0x7B, 0xFF, 0xFF);
  public static readonly Color32 BandLeft = new Color32(0xFF, 0xD4, 0x00, 0xFF);
  public static readonly Color32 BandRight = new Color32(0x26, 0xD9, 0x62, 0xFF);

  // MARK: Interior cell anchors

  /// <summary>
  /// The cell colour run: hue walks evenly along the columns, offset by half a
  /// turn; the rows pick a saturation tier and a value step. Cells where
  /// col + row is odd are desaturated and slightly brightened, giving a checker.
  /// </summary>
  static readonly float[] SatTiers = { 0.95f, 0.88f, 0.80f, 0.72f };

  static readonly float[] ValSteps = { 1.0f, 0.92f, 0.85f, 0.78f };

  public static Color32 CellColor(int col, int imageRow, int grid)
  {
    // Only the 14 interior cells per axis take hues, so hues divide into 14 equal steps.
    int n = grid - 2; // interior cells per axis
    int hueIndex = col - 1, bandIndex = imageRow - 1;
    float h = Mathf.Repeat(hueIndex / (float)n + 0.5f, 1f);
    // Rows pick a saturation tier every four rows and a value step within each group; the clamp
    // keeps the last tier for rows 13 and 14.
    int tier = Mathf.Clamp(bandIndex / 4, 0, SatTiers.Length - 1);
    int step = Mathf.Clamp(bandIndex % 4, 0, ValSteps.Length - 1);
    float s = SatTiers[tier], vRaw = ValSteps[step];
    // Checker: odd cells drop to 0.42 of the saturation and gain 6% value.
    if (((col + imageRow) % 2) == 1)
    {
      s *= 0.42f;
      vRaw = Mathf.Min(1f, vRaw * 1.06f);
    }
    // HSVToRGB takes hue in 0..1, which Repeat above guarantees.
    return ToColor32(Color.HSVToRGB(h, s, vRaw));
  }

  // MARK: Ink channels

  /// <summary>
  /// Rec. 709 luminance; labels take Ink above 0.55 and Paper otherwise.
  /// </summary>
  public static float Luminance(Color32 c)
  {
    // Weights for linear Rec. 709, applied here directly to the stored byte values.
    return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
  }

  public static Color32 InkFor(Color32 cell)
  {
    return Luminance(cell) > 0.55f ? Ink : Paper;
  }

  public static Color32 ToColor32(Color c)
  {
    return new Color32(
      (byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
      (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
      (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255),
      255);
  }
}
