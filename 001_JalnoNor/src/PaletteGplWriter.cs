using System.IO;
using System.Text;
using UnityEngine;

// GIMP palette format (.gpl) writer: a header, then one
// "R G B<TAB>#RRGGBB" line per swatch, 0-255 integers.
// Runtime-callable (no UnityEditor dependency).
public static class PaletteGplWriter
{
    // Swatches are written in list order. GPL has no alpha field, so alpha is
    // dropped.
    public static bool Write(string path, string paletteName, System.Collections.Generic.List<Color> palette)
    {
        LastError = "";
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GIMP Palette\n");
            sb.Append("Name: ").Append(paletteName).Append('\n');
            // Columns equals the swatch count, so GIMP shows them in a single row.
            sb.Append("Columns: ").Append(palette.Count).Append('\n');
            sb.Append("#\n");
            for (int i = 0; i < palette.Count; i++)
            {
                // Channels are clamped to 0..1 before scaling so HDR or negative values still give
                // valid 0-255 integers.
                int r = Mathf.RoundToInt(Mathf.Clamp01(palette[i].r) * 255f);
                int g = Mathf.RoundToInt(Mathf.Clamp01(palette[i].g) * 255f);
                int b = Mathf.RoundToInt(Mathf.Clamp01(palette[i].b) * 255f);
                // Numbers are padded to width 3 to line up columns like GIMP's own files.
                sb.Append(r.ToString().PadLeft(3)).Append(' ')
                  .Append(g.ToString().PadLeft(3)).Append(' ')
                  .Append(b.ToString().PadLeft(3)).Append('\t');
                sb.Append(PaletteColorMath.ToHex(palette[i])).Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure, including a null palette or a bad path, is reported through LastError
            // and false rather than thrown.
            LastError = e.Message;
            return false;
        }
    }

    // Slugifies a palette name into a filesystem-safe default file stem.
    // Lowercase a-z0-9 with runs of anything else collapsed to a single '-',
    // trimmed at both ends; falls back to "palette" for a name with no usable
    // characters.
    public static string DefaultFileName(string paletteName)
    {
        StringBuilder sb = new StringBuilder();
        // Starting as if after a dash drops leading separators.
        bool lastDash = true;
        // Non-ASCII letters are not in a-z and become separators; a null name throws here.
        string src = paletteName.ToLowerInvariant();
        for (int i = 0; i < src.Length; i++)
        {
            char c = src[i];
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                sb.Append(c);
                lastDash = false;
            }
            else if (!lastDash)
            {
                sb.Append('-');
                lastDash = true;
            }
        }
        string slug = sb.ToString().TrimEnd('-');
        return string.IsNullOrEmpty(slug) ? "palette" : slug;
    }

    public static string LastError = "";
}
