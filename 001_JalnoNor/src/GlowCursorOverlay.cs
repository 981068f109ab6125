/*
 * Draws the glow brush reticle as a UI Toolkit overlay that follows the pointer: an accent-colored
 * ring sized to the brush radius at the hit depth, plus four tick bars around the center. Build
 * adds a zero-size root holding the ring and bars to the document root. Update then runs each
 * frame: it checks the visibility conditions, converts the pointer to panel coordinates, measures
 * the radius with a raycast and hands everything to Place. Nothing is built until Initialize
 * supplies a UIDocument.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Glow Brush reticle.
///
/// A CIRCLE cursor in the theme accent color with a tick-style cross at its
/// center: four ticks pointing at the circle center with a small gap, so the
/// actual paint point stays visible.
///
/// Diameter follows the brush radius projected through the hit point; the
/// reticle is hidden over UI, while tools are dormant, and when the glow
/// brush is inactive.
/// </summary>
public class GlowCursorOverlay : MonoBehaviour
{
    public GlowBrushController glowBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    // Ring radius == projected brush radius, clamped to min/max. The ticks use
    // armLength, thickness and gap.
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;

    private VisualElement ring;          // the round tool ring
    private VisualElement left, right, up, down;
    /// <summary>
    /// Fallback radius used when the raycast misses, so the ring keeps its last measured size off
    /// the mesh instead of jumping to a default.
    /// </summary>
    private float lastRadiusPanel = 40f;
    private bool built;
    /// <summary>
    /// Set on the frame of a press and cleared on release, so a drag that began over UI keeps the
    /// reticle hidden even after it leaves the UI.
    /// </summary>
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement rootDoc = uiDocument.rootVisualElement;

        root = new VisualElement();
        // Ignored by picking so the panel.Pick test in Update never finds the reticle itself and
        // hides it as if it were UI.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        // The root has no size, and children sit at negative offsets around its origin, so
        // overflow must stay visible for them to render.
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        rootDoc.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();

        built = true;
        // Starts hidden until the first Update has positioned and colored it.
        Hide();
    }

    private VisualElement MakeBar()
    {
        var bar = new VisualElement();
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        root.Add(bar);
        return bar;
    }

    void Update()
    {
        // Build returns early without a document root, so it is retried each frame until
        // Initialize has run and the root exists.
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }
        if (glowBrush == null || !glowBrush.glowActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);

        bool overUI = panel.Pick(panelPos) != null;
        bool isDown = PointerInput.IsPressed();

        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!isDown) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }
        // Hovering UI hides the reticle, but a press that began on the scene stays visible while
        // dragged over UI.
        if (!isDown && overUI) { Hide(); return; }

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // The return value is ignored: on a miss radiusPanel holds the previous radius.
        TryScreenRadius(screen, out float radiusPanel);

        Place(panelPos, radiusPanel, c);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Round tool ring centered on the cursor; ring radius == brush radius
        // (clamped), drawn as a fully rounded border.
        float outer = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = outer * 2f;
        IStyle ris = ring.style;
        ris.left = -outer;
        ris.top = -outer;
        ris.width = d;
        ris.height = d;
        ris.borderTopLeftRadius = outer;
        ris.borderTopRightRadius = outer;
        ris.borderBottomLeftRadius = outer;
        ris.borderBottomRightRadius = outer;
        ris.borderTopWidth = thickness;
        ris.borderBottomWidth = thickness;
        ris.borderLeftWidth = thickness;
        ris.borderRightWidth = thickness;
        ris.borderTopColor = c;
        ris.borderBottomColor = c;
        ris.borderLeftColor = c;
        ris.borderRightColor = c;
        // All offsets are relative to the root origin at the cursor; with defaults the left tick
        // spans x from -11 to -3 and is centered vertically by the half-thickness shift, leaving a
        // 3 px gap at the center.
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

    private Vector2 ToPanel(Vector2 screen)
    {
        // Screen y grows upward from the bottom while panel y grows downward, so y is flipped
        // first; on a 1080 px screen, screen y 100 becomes 980.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>World brush radius projected through the hit point onto the screen, in panel px.</summary>
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;

        float worldR = (brushSettings != null) ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hit.point);
        // The world radius is measured along the camera's right axis at the hit depth, and both
        // endpoints go through ToPanel, so the result is in panel pixels and reflects any panel
        // scaling.
        Vector3 r = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldR);
        Vector2 a = ToPanel(new Vector2(c.x, c.y));
        Vector2 b = ToPanel(new Vector2(r.x, r.y));
        // Floors the radius at minCircleRadius; the upper bound is applied only in Place.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(a, b));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
