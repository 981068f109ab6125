using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays the label strip out at its true printed size on paper pages at the chosen DPI: on one page
/// (turned to landscape when that fits better) or, when it is longer than a page, tiled across
/// several pages that overlap by a glue margin. Each page is white with the strip's cut outline.
/// </summary>
public class HeadJarSheetBuilder : MonoBehaviour
{
    [Tooltip("Print resolution of the pages.")]
    public int dpi = 300;
    [Tooltip("Unprinted margin round every page edge, in millimetres.")]
    public float marginMm = 6.35f;
    [Tooltip("How much neighbouring tiles overlap, in millimetres.")]
    public float overlapMm = 10f;

    /// <summary>A laid-out sheet: its pages (owned by the sheet) and a one-line description.</summary>
    public class Sheet
    {
        public List<Texture2D> pages = new List<Texture2D>();
        public string summary = "";
        /// <summary>True when the strip spans more than one page.</summary>
        public bool tiled;
    }

    // Paper sizes by name, portrait, in millimetres.
    private static readonly string[] paperNames = { "Letter", "A4", "Legal", "A3", "Tabloid", "A5" };
    private static readonly Vector2[] paperSizes =
    {
        new Vector2(215.9f, 279.4f), new Vector2(210f, 297f), new Vector2(215.9f, 355.6f),
        new Vector2(297f, 420f), new Vector2(279.4f, 431.8f), new Vector2(148f, 210f),
    };

    /// <summary>Portrait size in millimetres of a paper by name (Letter when the name is unknown).</summary>
    public static Vector2 PaperSizeMm(string name)
    {
        for (int i = 0; i < paperNames.Length; i++)
            if (name != null && name.StartsWith(paperNames[i], System.StringComparison.OrdinalIgnoreCase)) return paperSizes[i];
        return paperSizes[0];
    }

    public Sheet Build(Texture2D strip, HeadJarSpec jar, PaperSpec paper)
    {
        if (strip == null || jar == null) return null;
        int res = Mathf.Clamp(dpi, 72, 1200);
        float pxPerMm = res / 25.4f;
        Vector2 size = PaperSizeMm(paper != null ? paper.name : null);
        float stripW = jar.ArcLengthMm, stripH = jar.usableHeightMm;

        // Landscape when the strip is wider than the portrait printable width.
        bool landscape = stripW > size.x - 2f * marginMm && size.y > size.x;
        float pageW = landscape ? size.y : size.x, pageH = landscape ? size.x : size.y;
        float printW = pageW - 2f * marginMm, printH = pageH - 2f * marginMm;
        int tiles = stripW <= printW ? 1 : Mathf.CeilToInt((stripW - overlapMm) / (printW - overlapMm));
        float drawH = Mathf.Min(stripH, printH);

        Sheet sheet = new Sheet { tiled = tiles > 1 };
        Color32[] src = strip.GetPixels32();
        int pw = Mathf.RoundToInt(pageW * pxPerMm), ph = Mathf.RoundToInt(pageH * pxPerMm);
        int ox = Mathf.RoundToInt(marginMm * pxPerMm);
        int stripPxW = Mathf.RoundToInt(stripW * pxPerMm), stripPxH = Mathf.RoundToInt(drawH * pxPerMm);
        int oy = ph - Mathf.RoundToInt(marginMm * pxPerMm) - stripPxH;
        int stepPx = Mathf.RoundToInt((printW - overlapMm) * pxPerMm);
        int printPxW = Mathf.RoundToInt(printW * pxPerMm);
        Color32 line = new Color32(160, 160, 160, 255);

        for (int t = 0; t < tiles; t++)
        {
            Color32[] page = new Color32[pw * ph];
            for (int i = 0; i < page.Length; i++) page[i] = new Color32(255, 255, 255, 255);
            int start = t * stepPx;
            int span = Mathf.Min(printPxW, stripPxW - start);
            for (int y = 0; y < stripPxH; y++)
            {
                int sy = Mathf.Min(strip.height - 1, y * strip.height / Mathf.Max(1, Mathf.RoundToInt(stripH * pxPerMm)));
                for (int x = 0; x < span; x++)
                {
                    int sx = Mathf.Min(strip.width - 1, (start + x) * strip.width / stripPxW);
                    Color32 c = src[sy * strip.width + sx];
                    float a = c.a / 255f;
                    page[(oy + y) * pw + ox + x] = new Color32((byte)(255 + (c.r - 255) * a), (byte)(255 + (c.g - 255) * a), (byte)(255 + (c.b - 255) * a), 255);
                }
            }
            for (int x = -1; x <= span; x++)
            {
                Set(page, pw, ph, ox + x, oy - 1, line);
                Set(page, pw, ph, ox + x, oy + stripPxH, line);
            }
            for (int y = -1; y <= stripPxH; y++)
            {
                Set(page, pw, ph, ox - 1, oy + y, line);
                Set(page, pw, ph, ox + span, oy + y, line);
            }
            Texture2D tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false);
            tex.name = "HeadJarPage" + (t + 1);
            tex.SetPixels32(page);
            tex.Apply();
            sheet.pages.Add(tex);
        }

        string paperName = paper != null ? paper.name : "Letter";
        sheet.summary = "Strip " + stripW.ToString("0") + " x " + stripH.ToString("0") + " mm on " + tiles + " " + paperName
            + (tiles == 1 ? " page" : " pages") + (landscape ? " (landscape)" : "") + " at " + res + " dpi"
            + (drawH < stripH ? ", trimmed to " + drawH.ToString("0") + " mm tall to fit the page" : "") + ".";
        return sheet;
    }

    private static void Set(Color32[] px, int w, int h, int x, int y, Color32 c)
    {
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        px[y * w + x] = c;
    }
}
