using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Browser-style eyedropper cursor: two preview rectangles - new (sampled) color above
/// the pointer and current paint color below it, each joined to the pointer by a thin
/// line - so they never block what the user is sampling, plus a small crosshair at the
/// pointer. Shown only while the eyedropper tool is active AND we're in
/// paint mode, and hidden whenever the cursor sits over a UIToolkit panel so the
/// preview doesn't draw on top of the tool panels at the screen edges.
/// </summary>
public class EyedropperCursorOverlay : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public EyedropperController eyedropper;
    public PaintEngine paintEngine;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;

    [Header("Layout (screen pixels, top-left reference)")]
    [Tooltip("Width of each preview square in pixels.")]
    public float boxWidth = 46f;
    [Tooltip("Height of each preview square in pixels.")]
    public float boxHeight = 26f;
    [Tooltip("Gap in pixels between the cursor hotspot and the nearer edge of each preview square.")]
    public float centerGap = 6f;
    [Tooltip("Thickness in pixels of the vertical line joining the two squares.")]
    public float lineThickness = 2f;
    [Tooltip("Outline width in pixels around each preview square.")]
    public float borderThickness = 1.5f;
    [Tooltip("Outline color drawn around each preview square.")]
    public Color borderColor = new Color(0.5f, 0.5f, 0.5f, 0.9f);

    [Header("Pointer crosshair (theme-coloured, the actual pick target)")]
    [Tooltip("Length in pixels of each crosshair arm.")]
    public float armLength = 6f;
    [Tooltip("Thickness in pixels of each crosshair arm.")]
    public float armThickness = 1f;
    [Tooltip("Gap in pixels between the cursor hotspot and the inner end of each arm.")]
    public float armGap = 2f;
    [Tooltip("Outline thickness in pixels of the average-mode circle ring.")]
    public float circleThickness = 1f;

    [Tooltip("Gap in pixels between the cursor hotspot and the nearer edge of each preview square.")]
    public float boxGap = 20f;

    private UIDocument uiDocument;
    private VisualElement newBox;
    private VisualElement oldBox;
    private VisualElement newLine;
    private VisualElement oldLine;
    private VisualElement chLeft;
    private VisualElement chRight;
    private VisualElement chUp;
    private VisualElement chDown;
    private VisualElement avgRing;
    private bool built;

    /// Theme controller, looked up lazily when not assigned, so the overlay can read
    /// the live accent colour.
    public UIThemeController theme;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    private void Build()
    {
        // The document's root may not exist yet. built stays false and Update keeps retrying until
        // it does.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;

        // Lines drawn first so the boxes sit on top of them, hiding the join.
        newLine = MakeElement(root);
        oldLine = MakeElement(root);
        newBox = MakeBox(root);
        oldBox = MakeBox(root);

        // Average-mode circle (hollow outline) and the pointer crosshair (four arms,
        // accent-tinted), drawn after the boxes; the crosshair sits on top.
        avgRing = MakeElement(root);
        chLeft  = MakeElement(root);
        chRight = MakeElement(root);
        chUp    = MakeElement(root);
        chDown  = MakeElement(root);

        built = true;
        // Everything starts hidden; only Update shows it.
        SetVisible(false);
    }

    private VisualElement MakeElement(VisualElement root)
    {
        VisualElement e = new VisualElement();
        // Ignored by picking. Otherwise panel.Pick in Update would hit the overlay's own elements
        // under the pointer and hide the cursor every frame.
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        e.style.display = DisplayStyle.None;
        root.Add(e);
        return e;
    }

    private VisualElement MakeBox(VisualElement root)
    {
        VisualElement e = MakeElement(root);
        // Outline all four sides.
        IStyle s = e.style;
        s.borderTopWidth = borderThickness;
        s.borderBottomWidth = borderThickness;
        s.borderLeftWidth = borderThickness;
        s.borderRightWidth = borderThickness;
        s.borderTopColor = borderColor;
        s.borderBottomColor = borderColor;
        s.borderLeftColor = borderColor;
        s.borderRightColor = borderColor;
        return e;
    }

    private void Update()
    {
        // Keeps retrying Build until the document is ready, and draws nothing until it succeeds.
        if (!built) { Build(); if (!built) return; }
        // Each failed condition hides the whole cursor, including the average ring, rather than
        // leaving it at its last position.
        if (toolsPanel == null || !toolsPanel.EyedropperActive) { SetVisible(false); return; }
        if (paintEngine == null || !paintEngine.isPainting) { SetVisible(false); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { SetVisible(false); return; }
        if (orbitCamera != null && orbitCamera.blockInput) { SetVisible(false); return; }
        // No pointer device, no cursor to float a preview near.
        if (!PointerInput.HasDevice()) { SetVisible(false); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { SetVisible(false); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { SetVisible(false); return; }
        Vector2 mouse = PointerInput.Position();
        // The pointer position has its origin at the bottom-left and panels use the top-left, so y
        // is flipped first. With Screen.height 1080, pointer y 1000 becomes 80 before panel
        // scaling.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(mouse.x, Screen.height - mouse.y));

        // Hide the preview whenever the cursor is over a UIToolkit panel (left toolbar,
        // bottom toolbar, right panels, status bar).
        if (panel.Pick(panelPos) != null) { SetVisible(false); return; }

        // Sampling can fail, for example off the model. The cursor is then hidden rather than
        // showing a stale colour.
        if (eyedropper == null || !eyedropper.SampleColorAt(mouse, out Color sampled))
        {
            SetVisible(false);
            return;
        }

        Color oldColor = paintEngine.brushColor;
        // Alpha is forced to 1 so the current-colour box is drawn opaque and compares directly
        // with the sample.
        oldColor.a = 1f;

        // Both boxes sit boxGap clear of the pointer vertically. With boxGap 20 and boxHeight 26,
        // the new box spans y-46 to y-20 and the old box spans y+20 to y+46, centred on x.
        PlaceBox(newBox, panelPos.x - boxWidth * 0.5f, panelPos.y - boxGap - boxHeight, sampled);
        PlaceBox(oldBox, panelPos.x - boxWidth * 0.5f, panelPos.y + boxGap, oldColor);

        // Line segments fill the empty gap between each box and the pointer,
        // stopping centerGap short of it.
        float boxHalfOffset = boxGap; // distance from pointer to a box edge along Y
        // With boxGap 20 and centerGap 6, each line is 14 px: the upper one runs y-20 to y-6, the
        // lower one y+6 to y+20. Max keeps the length at 0 when centerGap exceeds boxGap, and
        // PlaceLine then hides the line.
        float gap = Mathf.Max(0f, boxHalfOffset - centerGap);
        PlaceLine(newLine, panelPos.x - lineThickness * 0.5f, panelPos.y - boxHalfOffset, gap, sampled);
        PlaceLine(oldLine, panelPos.x - lineThickness * 0.5f, panelPos.y + centerGap, gap, oldColor);

        // Theme-coloured pointer crosshair (the precise pick target, sitting at
        // the true mouse position).
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color acc = theme != null ? theme.GetAccent() : Color.white;
        // Arms start armGap from the pointer and are centred on its axis. With armGap 2 and
        // armLength 6, the left arm covers x-8 to x-2.
        PlaceBar(chLeft,  panelPos.x - armGap - armLength, panelPos.y - armThickness * 0.5f, armLength, armThickness, acc);
        PlaceBar(chRight, panelPos.x + armGap, panelPos.y - armThickness * 0.5f, armLength, armThickness, acc);
        PlaceBar(chUp,    panelPos.x - armThickness * 0.5f, panelPos.y - armGap - armLength, armThickness, armLength, acc);
        PlaceBar(chDown,  panelPos.x - armThickness * 0.5f, panelPos.y + armGap, armThickness, armLength, acc);

        // Average-mode circle - centred on the pointer, radius from the eyedropper's
        // current averaging radius in pixels, hollow outline only.
        if (eyedropper != null && eyedropper.AverageActive())
        {
            PlaceRing(panelPos, eyedropper.CurrentAverageRadiusPx(), acc);
        }
        else if (avgRing != null) avgRing.style.display = DisplayStyle.None;

        SetVisible(true);
    }

    private void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
        e.style.display = DisplayStyle.Flex;
    }

    /// Hollow outline circle: a square element with border radius = half its width,
    /// the border painted in the given colour and the middle left transparent.
    /// Position is the centre.
    private void PlaceRing(Vector2 center, float radius, Color c)
    {
        if (avgRing == null) return;
        // Left and top are offset by the radius so the element's centre lands on the pointer.
        // Radius 10 gives a 20 px square starting at x-10, y-10.
        float diameter = radius * 2f;
        IStyle s = avgRing.style;
        s.left = center.x - radius;
        s.top = center.y - radius;
        s.width = diameter;
        s.height = diameter;
        // A corner radius of half the side turns the square into a circle.
        s.borderTopLeftRadius = radius;
        s.borderTopRightRadius = radius;
        s.borderBottomLeftRadius = radius;
        s.borderBottomRightRadius = radius;
        s.borderTopWidth = circleThickness;
        s.borderBottomWidth = circleThickness;
        s.borderLeftWidth = circleThickness;
        s.borderRightWidth = circleThickness;
        s.borderTopColor = c;
        s.borderBottomColor = c;
        s.borderLeftColor = c;
        s.borderRightColor = c;
        // Transparent fill so only the ring reads.
        s.backgroundColor = new Color(0, 0, 0, 0);
        s.display = DisplayStyle.Flex;
    }

    private void PlaceBox(VisualElement e, float x, float y, Color fill)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = boxWidth;
        e.style.height = boxHeight;
        e.style.backgroundColor = fill;
        e.style.display = DisplayStyle.Flex;
    }

    private void PlaceLine(VisualElement e, float x, float y, float len, Color c)
    {
        if (e == null) return;
        // A zero or negative length hides the line instead of giving it a negative height.
        if (len <= 0f) { e.style.display = DisplayStyle.None; return; }
        e.style.left = x;
        e.style.top = y;
        e.style.width = lineThickness;
        e.style.height = len;
        e.style.backgroundColor = c;
        e.style.display = DisplayStyle.Flex;
    }

    private void SetVisible(bool visible)
    {
        DisplayStyle d = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (newBox != null) newBox.style.display = d;
        if (oldBox != null) oldBox.style.display = d;
        if (newLine != null) newLine.style.display = d;
        if (oldLine != null) oldLine.style.display = d;
        if (chLeft != null) chLeft.style.display = d;
        if (chRight != null) chRight.style.display = d;
        if (chUp != null) chUp.style.display = d;
        if (chDown != null) chDown.style.display = d;
        // avgRing is shown only by PlaceRing in average mode; here it is only
        // hidden, along with the rest of the cursor.
        if (!visible && avgRing != null) avgRing.style.display = DisplayStyle.None;
    }
}
