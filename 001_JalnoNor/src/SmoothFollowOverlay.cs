using UnityEngine;
using UnityEngine.UIElements;

/// Draws the SmoothFollow leash over the canvas as UI:
/// a thin line from the ink point to the brush position plus a small dot
/// at the brush, updated every frame in the UI panel space.
///
/// Both the line (a rotated bar) and the dot are absolutely positioned
/// elements that ignore picking, so the leash never blocks the UI.
public class SmoothFollowOverlay : MonoBehaviour
{
    public SmoothFollowBrush followBrush;
    public DecalBrushController decalBrush;   // leash is shown only while this brush is live
    public PaintInputBlocker paintInputBlocker; // hide the leash while tools are suspended
    public UIThemeController theme;           // accent colour source

    public float lineThickness = 1f;          // panel px — a hairline leash
    public float dotRadius = 3.5f;            // panel px — at the brush point
    public float lineAlpha = 0.45f;
    public float dotAlpha = 0.9f;
    public float minVisibleLag = 3f;          // px; hide when brush is on-point

    UIDocument uiDocument;
    VisualElement root;
    VisualElement line;
    VisualElement dot;
    bool built;

    /// Called by PaintUIBuilder once the document exists.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    void Build()
    {
        // Build may run before the document has a root; Update retries each frame until it
        // succeeds, and the built flag keeps the elements from being added twice.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement panel = uiDocument.rootVisualElement;

        // The zero-size root only anchors absolute children at the panel origin; Overflow.Visible
        // lets the line and dot draw outside its empty box.
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.left = 0;
        root.style.top = 0;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        panel.Add(root);

        line = new VisualElement();
        line.pickingMode = PickingMode.Ignore;
        line.style.position = Position.Absolute;
        line.style.display = DisplayStyle.None;
        root.Add(line);

        dot = new VisualElement();
        dot.pickingMode = PickingMode.Ignore;
        dot.style.position = Position.Absolute;
        dot.style.display = DisplayStyle.None;
        root.Add(dot);

        built = true;
        // The elements start hidden so nothing flashes at the origin before the first valid
        // position arrives.
        Hide();
    }

    void Update()
    {
        if (!built)
        {
            Build();
            if (!built) return;
        }

        // Each guard hides rather than leaving the last frame's geometry visible, so a stale leash
        // never lingers after a state change.
        if (followBrush == null || !followBrush.showLeash || !followBrush.IsActive())
        {
            Hide();
            return;
        }

        if (decalBrush == null || !decalBrush.brushActive || decalBrush.eraseMode)
        {
            Hide();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide();
            return;
        }

        if (!PointerInput.HasDevice())
        {
            Hide();
            return;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            Hide();
            return;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            Hide();
            return;
        }

        // Ink and brush positions are screen pixels with a bottom-left origin; ToPanel flips Y
        // before converting to panel space.
        Vector2 inkPanel = ToPanel(followBrush.rawScreen);

        // Hovering over UI without pressing hides the leash; while pressed
        // (e.g. dragging a slider) it stays.
        if (!PointerInput.IsPressed() && panel.Pick(inkPanel) != null)
        {
            Hide();
            return;
        }

        // Below minVisibleLag the brush sits nearly on the cursor, so the leash would only be a
        // dot under the pointer.
        float lag = followBrush.CurrentLag();
        if (lag < minVisibleLag)
        {
            Hide();
            return;
        }

        Vector2 brushPanel = ToPanel(followBrush.brushScreen);

        if (theme == null)
        {
            // Looked up lazily and cached; if none exists the fixed cyan fallback below is used
            // every frame.
            theme = FindObjectOfType<UIThemeController>(true);
        }
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        PlaceLine(inkPanel, brushPanel, accent);
        PlaceDot(brushPanel, accent);
    }

    void PlaceLine(Vector2 a, Vector2 b, Color accent)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        // Under one panel pixel the angle from Atan2 is unstable, so the line is hidden instead.
        if (len < 1f)
        {
            line.style.display = DisplayStyle.None;
            return;
        }

        // The bar is laid out horizontally, centred on the midpoint, then rotated about its
        // centre. Example: a=(0,0), b=(30,40) gives len 50, centre (15,20), left -10, angle about
        // 53 degrees.
        float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        Vector2 center = (a + b) * 0.5f;

        IStyle s = line.style;
        s.width = len;
        s.height = lineThickness;
        s.left = center.x - len * 0.5f;
        s.top = center.y - lineThickness * 0.5f;
        s.backgroundColor = new Color(accent.r, accent.g, accent.b, lineAlpha);
        line.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        s.display = DisplayStyle.Flex;
    }

    void PlaceDot(Vector2 center, Color accent)
    {
        // Radius is clamped to at least 1 so the dot never collapses to zero size.
        float r = Mathf.Max(1f, dotRadius);
        IStyle s = dot.style;
        s.left = center.x - r;
        s.top = center.y - r;
        s.width = r * 2f;
        s.height = r * 2f;
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
        s.backgroundColor = new Color(accent.r, accent.g, accent.b, dotAlpha);
        s.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        // Null checks let Hide be called before Build has created the elements.
        if (line != null) line.style.display = DisplayStyle.None;
        if (dot != null) dot.style.display = DisplayStyle.None;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }
}
