using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The options bar's brush-tip swatch for the Bump tool.
///
/// Bump paints a greyscale, so there is no project colour to offer and the
/// cell carries no eyedropper or reset. It IS clickable, and opens the
/// Brushes browser.
/// </summary>
public class BumpBrushCell
{
    // The flat colour, shown whenever there is no signed grey to display
    // (Normal mode).
    public Color flatGrey = new Color(0.72f, 0.72f, 0.72f, 1f);

    public StampManager stampManager;
    public StampsWindowController stampsWindow;

    private Button cell;
    /// <summary>
    /// Sentinels no real index or colour can match, so the first Refresh always restyles. The index
    /// sentinel is -2 because -1 already means there is no stamp manager.
    /// </summary>
    private int lastStampIdx = -2;
    private Color lastTint = new Color(-1, -1, -1, -1);

    public VisualElement Root { get { return cell; } }

    public VisualElement Build()
    {
        // Build is idempotent, so a second call hands back the same button rather than a second
        // one.
        if (cell != null) return cell;

        cell = new Button();
        cell.text = "";
        cell.tooltip = "Brush tip: the shape this bump stroke stamps. Click to open the Brushes browser. Always shown in grey - a bump stroke lays no colour.";
        var s = cell.style;
        s.width = 32; s.height = 32;
        s.marginLeft = 0; s.marginRight = 8; s.marginTop = 0; s.marginBottom = 0;
        s.paddingLeft = 0; s.paddingRight = 0; s.paddingTop = 0; s.paddingBottom = 0;
        var edge = new Color(1f, 1f, 1f, 0.22f);
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        s.borderTopColor = edge; s.borderBottomColor = edge; s.borderLeftColor = edge; s.borderRightColor = edge;
        s.borderTopLeftRadius = 6; s.borderTopRightRadius = 6;
        s.borderBottomLeftRadius = 6; s.borderBottomRightRadius = 6;
        s.overflow = Overflow.Hidden;
        s.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);

        // Open the Brushes browser.
        cell.clicked += () => { if (stampsWindow != null) stampsWindow.Toggle(); };
        return cell;
    }

    /// Shows the current stamp tinted with `tint`, or a plain swatch of
    /// `tint` when there is no stamp. Skips the restyle when nothing changed
    /// unless `force` is set.
    public void Refresh(Color tint, bool force)
    {
        if (cell == null) return;
        // Alpha is forced to 1 before the compare, so opacity changes alone never trigger a
        // restyle.
        tint.a = 1f; // the swatch is about colour, not tool opacity

        int idx = stampManager != null ? stampManager.currentStampIndex : -1;
        // The compare only looks at the stamp index and the tint, so swapping the texture behind
        // the same index needs force to show up.
        if (!force && idx == lastStampIdx && ColorsEqual(tint, lastTint)) return;
        lastStampIdx = idx; lastTint = tint;

        var current = CurrentStamp();
        if (current != null)
        {
            cell.style.backgroundImage = new StyleBackground(current);
            cell.style.unityBackgroundImageTintColor = tint;
            // Keeps the dark backing under the tinted stamp, since the no-stamp branch replaces it
            // with the tint.
            cell.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
        }
        else
        {
            cell.style.backgroundImage = StyleKeyword.None;
            // Resets the tint to white so a later stamp does not inherit the last grey before it
            // is re-tinted.
            cell.style.unityBackgroundImageTintColor = new StyleColor(Color.white);
            cell.style.backgroundColor = tint;
        }
    }

    Texture2D CurrentStamp()
    {
        if (stampManager == null) return null;
        int i = stampManager.currentStampIndex;
        // A negative or out-of-range index falls back to the plain swatch instead of throwing.
        if (i < 0 || i >= stampManager.stampTextures.Count) return null;
        return stampManager.stampTextures[i];
    }

    static bool ColorsEqual(Color a, Color b)
    {
        // Alpha is left out because Refresh has already fixed it at 1.
        return Mathf.Approximately(a.r, b.r)
            && Mathf.Approximately(a.g, b.g)
            && Mathf.Approximately(a.b, b.b);
    }
}
