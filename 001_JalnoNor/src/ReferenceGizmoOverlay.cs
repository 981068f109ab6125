using UnityEngine;
using UnityEngine.UIElements;

////////////////////////////////////////////////////////////
// Reference gizmo - screen-space overlay.
//
// A single full-screen vector element that repaints from ReferenceGizmoController's
// grab frame whenever the controller is notified. Nothing here polls: the element is
// display-toggled rather than rebuilt, so opening the gizmo costs one MarkDirtyRepaint.
////////////////////////////////////////////////////////////
public class ReferenceGizmoOverlay : MonoBehaviour
{
    public ReferenceGizmoController gizmo;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement surface;
    /// <summary>
    /// Guards against adding a second surface when Build runs again.
    /// </summary>
    private bool built;

    // -------------------------------------------------------------------
    // Tuning. These are screen pixels, so they do not shrink with the object - a handle
    // that got thinner the further away the reference was would be easy to lose exactly
    // when precision matters.
    // -------------------------------------------------------------------
    public float shaftWidth = 2.6f;
    public float headLength = 13f;
    public float headWidth = 9f;
    public float ringWidth = 2.4f;
    public float sizeBoxHalf = 5.5f;
    public float originDotRadius = 3.2f;

    // Back half-ring is drawn, but dimmer rather than hidden, so an orientation that puts
    // most of a ring behind the object still shows the whole circle to drag.
    public float backHalfDim = 0.34f;

    // Degenerate arrows are dimmed rather than hidden.
    public float degenerateDim = 0.22f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Build();
    }

    private void Build()
    {
        // Build can fail before the document has a root, so Repaint retries it later.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        surface = new VisualElement();
        surface.name = "reference-gizmo-surface";
        // The surface fills the screen, so catching the pointer would block the viewport; hit
        // testing on handles has to happen elsewhere.
        surface.pickingMode = PickingMode.Ignore; // <-- every event goes to the LIVE VIEWPORT instead
        surface.style.position = Position.Absolute;
        surface.style.left = 0f;
        surface.style.top = 0f;
        surface.style.right = 0f;
        surface.style.bottom = 0f;
        // Hidden until Repaint finds an armed gizmo with a valid frame.
        surface.style.display = DisplayStyle.None;

        surface.generateVisualContent += OnGenerate;
        uiDocument.rootVisualElement.Add(surface);
        built = true;
    }

    /// <summary>Called by the controller whenever the cached pose or hover changes.</summary>
    public void Repaint()
    {
        if (!built)
        {
            Build();
            if (!built) return;
        }

        bool show = gizmo != null && gizmo.armed && gizmo.frame != null && gizmo.frame.valid;
        // Toggling display instead of removing the element keeps it attached, so showing again
        // needs no rebuild.
        surface.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show) surface.MarkDirtyRepaint();
    }

    ////////////////////////////////////////////////////////////
    // Painting
    ////////////////////////////////////////////////////////////
    private void OnGenerate(MeshGenerationContext ctx)
    {
        // Checked again at draw time because the gizmo can be disarmed between MarkDirtyRepaint
        // and generation.
        if (gizmo == null || !gizmo.armed) return;
        ReferenceGizmoGeometry.Frame f = gizmo.frame;
        if (f == null || !f.valid) return;

        Painter2D p = ctx.painter2D;
        // Fallback colour for when no theme controller was found.
        Color highlight = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        if (gizmo.mode == ReferenceGizmoGeometry.Mode.Move) DrawArrows(p, f, highlight);
        else if (gizmo.mode == ReferenceGizmoGeometry.Mode.Turn) DrawRings(p, f, highlight);
        else DrawSizeBox(p, f, highlight);

        DrawOriginDot(p, f);
    }

    private void DrawArrows(Painter2D p, ReferenceGizmoGeometry.Frame f, Color highlight)
    {
        // Axis indices 0 to 2 are also cast to HandleId in ColorFor, so that enum must keep the
        // arrow and ring handles at those values.
        for (int a = 0; a < 3; a++)
        {
            Color col = ColorFor(a, highlight);
            // Dimming only touches alpha, and a hovered degenerate arrow stays dimmed.
            if (f.arrowDegenerate[a]) col.a *= degenerateDim;

            Vector2 o = f.originPanel;
            Vector2 tip = f.arrowTip[a];

            Vector2 along = tip - o;
            // A tip almost on the origin has no direction to normalise, so that arrow is skipped.
            if (along.sqrMagnitude < 1e-4f) continue;
            along.Normalize();

            // Shaft to just behind the head, so the head's edges read cleanly.
            Vector2 shaftEnd = tip - along * headLength;
            StrokeLine(p, o, shaftEnd, col, shaftWidth);

            Vector2 perp = new Vector2(-along.y, along.x);
            p.fillColor = col;
            p.BeginPath();
            p.MoveTo(tip);
            p.LineTo(shaftEnd + perp * (headWidth * 0.5f));
            p.LineTo(shaftEnd - perp * (headWidth * 0.5f));
            p.ClosePath();
            p.Fill();
        }
    }

    private void DrawRings(Painter2D p, ReferenceGizmoGeometry.Frame f, Color highlight)
    {
        for (int a = 0; a < 3; a++)
        {
            Vector2[] pts = f.ringPoints[a];
            bool[] behind = f.ringPointBehind[a];
            if (pts == null || behind == null) continue;

            Color col = ColorFor(a, highlight);
            int n = pts.Length;

            for (int i = 0; i < n; i++)
            {
                // The modulo closes the ring by joining the last point back to the first.
                int j = (i + 1) % n;

                Color seg = col;
                // A segment is dimmed only when both ends are behind, so segments crossing the
                // edge stay at full strength.
                if (behind[i] && behind[j]) seg.a *= backHalfDim;

                StrokeLine(p, pts[i], pts[j], seg, ringWidth);
            }
        }
    }

    private void DrawSizeBox(Painter2D p, ReferenceGizmoGeometry.Frame f, Color highlight)
    {
        Color col = (gizmo.hovered == ReferenceGizmoGeometry.HandleId.Uniform ||
                     gizmo.grabbed == ReferenceGizmoGeometry.HandleId.Uniform)
                  ? highlight
                  : new Color(0.86f, 0.86f, 0.88f, 1f);

        // Line back to the origin so the box reads as belonging to this object and not
        // to the window frame.
        StrokeLine(p, f.originPanel, f.sizeBoxPanel, new Color(col.r, col.g, col.b, 0.45f), 1.6f);

        Vector2 c = f.sizeBoxPanel;
        float h = sizeBoxHalf;

        p.fillColor = col;
        p.BeginPath();
        p.MoveTo(new Vector2(c.x - h, c.y - h));
        p.LineTo(new Vector2(c.x + h, c.y - h));
        p.LineTo(new Vector2(c.x + h, c.y + h));
        p.LineTo(new Vector2(c.x - h, c.y + h));
        p.ClosePath();
        p.Fill();
    }

    private void DrawOriginDot(Painter2D p, ReferenceGizmoGeometry.Frame f)
    {
        p.fillColor = new Color(0.92f, 0.92f, 0.94f, 0.85f);
        p.BeginPath();
        // The arc is closed and filled, giving a solid disc rather than an outline.
        p.Arc(f.originPanel, originDotRadius, Angle.Degrees(0f), Angle.Degrees(360f));
        p.ClosePath();
        p.Fill();
    }

    ////////////////////////////////////////////////////////////
    // Colour follows the handle, not the axis, so the highlight is unmistakable on
    // whichever of the three is currently grabbed.

    // Red is pitch, green is yaw, blue is roll. The highlight only wins while a handle
    // is grabbed or hovered, so the resting colours keep carrying their meaning.
    private Color ColorFor(int axisIndex, Color highlight)
    {
        var id = (ReferenceGizmoGeometry.HandleId)axisIndex;
        // While something is grabbed, hover on another handle is ignored, so only the grabbed one
        // lights up.
        if (gizmo.grabbed == id || (gizmo.grabbed == ReferenceGizmoGeometry.HandleId.None && gizmo.hovered == id))
            return highlight;

        return ReferenceGizmoGeometry.AxisColor(axisIndex);
    }

    private static void StrokeLine(Painter2D p, Vector2 a, Vector2 b, Color c, float width)
    {
        // Each segment is filled as a thin quad.
        Vector2 d = b - a;
        // Zero-length segments are dropped because the direction cannot be normalised.
        if (d.sqrMagnitude < 1e-6f) return;
        d.Normalize();

        // Half the width on each side, e.g. width 2.4 gives a quad 1.2 pixels either side of the
        // line.
        Vector2 off = new Vector2(-d.y, d.x) * (width * 0.5f);

        p.fillColor = c;
        p.BeginPath();
        p.MoveTo(a + off);
        p.LineTo(b + off);
        p.LineTo(b - off);
        p.LineTo(a - off);
        p.ClosePath();
        p.Fill();
    }
}
