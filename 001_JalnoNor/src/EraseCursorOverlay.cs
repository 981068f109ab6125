using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Erase-brush reticle: a UI Toolkit overlay ring whose size is derived each frame from the brush radius at the
/// surface under the cursor, with a small four-tick cross (left/right/up/down, each separated from the center by a gap)
/// at its center. The ring is square-cornered when the brush settings are rectangular.
///
/// Shown only while the reticle is enabled, the brush is active in erase mode, tools are not dormant, a pointer device
/// exists, and the pointer is neither resting over UI nor in a press that began over UI.
///
/// The overlay is an absolute-positioned, non-pickable VisualElement added to the shared UIDocument's root, hidden
/// with display:none.
/// </summary>
public class EraseCursorOverlay : MonoBehaviour
{
    [Header("Reticle")]
    public float armLength = 8f;        // length of each tick
    public float thickness = 1.5f;      // ring border width and tick thickness
    public float gap = 3f;              // gap between the center and each tick's inner end
    public float minCircleRadius = 5f;
    /// <summary>
    /// Bounds in panel pixels applied in Place; the ray-derived radius is also floored at the
    /// minimum.
    /// </summary>
    public float maxCircleRadius = 600f;

    // Last successfully derived ring radius (panel pixels), reused on frames where the raycast misses.
    private float lastRadiusPanel = 40f;

    // Per-user toggle, persisted in UserPreferences and changed mid-session via SetReticleEnabled.
    public bool showReticle = true;

    [HideInInspector] public DecalBrushController decalBrush;    // source of truth for active brush + erase state
    [HideInInspector] public Camera viewCamera;                  // raycast source; falls back to Camera.main
    [HideInInspector] public DecalSettings brushSettings;        // radius and rectangular shape
    [HideInInspector] public PaintInputBlocker paintInputBlocker;
    [HideInInspector] public UIThemeController theme;            // accent color source

    private UIDocument uiDocument;
    private VisualElement root;      // absolute-positioned 0x0 overlay at the cursor (display:none when hidden)
    private VisualElement ring;      // the circle itself (border only, no fill)
    private VisualElement left, right, up, down; // the four ticks of the center cross

    // True while the current press began over a UI panel.
    private bool pressStartedOverUI = false;

    private bool built = false;

    /// <summary>
    /// Called once after the shared UIDocument is resolved. Build() only needs the UIDocument.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>
    /// Mid-session toggle. Turning it off hides the ring immediately rather than waiting for the next Update() tick.
    /// </summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        // Retried from Update until the document and its root exist; built stops a second overlay
        // being added.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement docRoot = uiDocument.rootVisualElement;

        // Sized 0x0 at the cursor position - children are absolute-positioned relative to it.
        root = new VisualElement { pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        // Starts hidden; only Place sets it visible.
        root.style.display = DisplayStyle.None;
        docRoot.Add(root);

        ring = new VisualElement { pickingMode = PickingMode.Ignore };
        ring.style.position = Position.Absolute;
        root.Add(ring);

        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();

        built = true;

        Hide();
    }

    private VisualElement MakeBar()
    {
        var bar = new VisualElement { pickingMode = PickingMode.Ignore };
        bar.style.position = Position.Absolute;
        root.Add(bar);
        return bar;
    }

    private void Update()
    {
        // A Build that still fails leaves the reticle absent for this frame.
        if (!built) { Build(); if (!built) return; }

        if (!showReticle)
        {
            Hide();
            return;
        }
        if (decalBrush == null || !decalBrush.brushActive || !decalBrush.eraseMode)
        {
            Hide();
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide();
            return;
        }
        // No device = no pointer anywhere = nothing to follow.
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

        Vector2 screenPos = PointerInput.Position();
        Vector2 panelPos = ToPanel(screenPos);
        // Any pickable element under the pointer counts as UI, including the document's own
        // elements.
        bool overUI = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();

        // Read once on the press frame, so moving onto or off UI mid-press does not change the
        // decision.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI)
        {
            Hide();
            return;
        }
        // Before any press, a cursor sitting over a panel should not raise the reticle either.
        if (!pressed & overUI)
        {
            Hide();
            return;
        }

        // Looked up lazily, including inactive objects, and kept once found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // On a miss, the last successfully derived radius is reused.
        if (!TryScreenRadius(screenPos, out float screenRadiusPanel)) screenRadiusPanel = lastRadiusPanel;

        Place(panelPos, screenRadiusPanel, accent);
    }

    /// <summary>
    /// Positions the ring and the center cross around <paramref name="centerPanel"/> (panel-space pixels).
    /// <paramref name="radius"/> is the ring's radius, clamped to [minCircleRadius, maxCircleRadius].
    /// </summary>
    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // With minimum 5 and maximum 600, a derived radius of 900 draws a ring 1200 wide.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float diameter = r * 2f;

        // Square corners for a rectangular brush, full circle otherwise.
        float cornerRadius = (brushSettings != null && brushSettings.rectangular) ? 0f : r;

        IStyle rs = ring.style;
        // The ring is offset by -r so its center sits on the 0x0 root placed at the cursor.
        rs.left = -r;
        rs.top = -r;
        rs.width = diameter;
        rs.height = diameter;
        rs.borderTopLeftRadius = cornerRadius;
        rs.borderTopRightRadius = cornerRadius;
        rs.borderBottomLeftRadius = cornerRadius;
        rs.borderBottomRightRadius = cornerRadius;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        // Each tick starts `gap` away from the center along its own axis and extends armLength outward.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    private static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    // Screen.height - y then RuntimePanelUtils.ScreenToPanel, so the reticle lines up with the actual mouse position.
    private Vector2 ToPanel(Vector2 screen)
    {
        // Screen-space y grows upward and panel y grows downward, so y is flipped before the
        // conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Ring radius in panel pixels, derived from where the camera ray under the cursor hits the paintable surface:
    /// the panel distance between the hit point and the hit point offset by the brush radius along the camera's right.
    /// </summary>
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Assigned first so the out value holds the last radius on every early return.
        panelRadius = lastRadiusPanel;

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        // Limited to the paint raycast mask so only paintable surfaces set the size.
        bool hit = Physics.Raycast(viewCamera.ScreenPointToRay((Vector3)screenPos), out RaycastHit h, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hit) return false;

        // The default is 0.25 world units when no brush settings are assigned.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;

        Vector3 center = viewCamera.WorldToScreenPoint(h.point);
        // Offsetting along the camera's right keeps the measured edge perpendicular to the view,
        // so the size follows perspective distance. A surface twice as far gives about half the
        // radius.
        Vector3 edge = viewCamera.WorldToScreenPoint(h.point + viewCamera.transform.right * worldRadius);
        Vector2 pCenter = ToPanel(new Vector2(center.x, center.y));
        Vector2 pEdge = ToPanel(new Vector2(edge.x, edge.y));

        // Clamped only at the minimum here; Place applies the maximum.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(pCenter, pEdge));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
        // Intentionally does NOT touch lastRadiusPanel - the next frame still has a sane size to reuse.
    }
}
