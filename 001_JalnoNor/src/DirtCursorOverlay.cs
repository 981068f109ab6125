using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Reticle for the Dirt tool. A crosshair with a circle: lines build a crosshair, a
/// circular border makes the circle. The circle follows the stamp's world size: grow the
/// stamp and it grows with it, shrink the stamp and it shrinks with it. The radius comes
/// from casting a ray at the cursor and projecting the stamp's world radius along the
/// camera's right axis. An empty ray keeps the last size.
///
/// UI Toolkit in the game document: this paints through the UIDocument like every other
/// overlay in the app.
///
/// Only while the Dirt tool is active, never over the app's panels, always centered on
/// the mouse, accent color from the theme.
/// </summary>
public class DirtCursorOverlay : MonoBehaviour
{
    [Header("Refs")]
    public DirtToolController dirtTool;
    public Camera viewCamera;

    [Header("Stamp (same object as the decal cursor's)")]
    public DecalSettings brushSettings;

    [Header("Laser Style")]
    /// <summary>Length of each crosshair arm, in panel pixels.</summary>
    public float armLength = 8f;
    /// <summary>Thickness of the arms and the circle ring, in panel pixels.</summary>
    public float thickness = 1.5f;
    /// <summary>Pixel gap between the crosshair's center and the inner end of each arm.</summary>
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    /// <summary>Runtime toggle: whether the crosshair shows. Off, the reticle stays hidden even with the Dirt
    /// tool up. Loaded from the user preferences.</summary>
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement left, right, up, down;
    private bool built;
    /// <summary>
    /// Used until the first ray hits the model, and kept whenever a later ray misses, so the circle
    /// never collapses on empty space.
    /// </summary>
    private float lastRadiusPanel = 40f;
    /// <summary>The left mouse press BEGAN over the app's UI, so this whole drag is a panel interaction and the
    /// paint cursor must not appear at all. Cleared on release. A drag that starts in the model and slides over a
    /// panel keeps its reticle: this just latches the button state at the moment it goes down.</summary>
    private bool pressStartedOverUI;

    /// <summary>While its tools are dormant, the reticle stays hidden.</summary>
    public PaintInputBlocker paintInputBlocker;

    public UIThemeController theme;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>Turn the reticle on or off. Off, it stays hidden through the Update gate.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        // Safe to call every frame; it does nothing until the document has a root, and then builds
        // once.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;

        // 0x0 root with overflow visible so the ring and bars (placed with negative
        // left/top) are not clipped.
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        // Starts hidden so nothing flashes at the panel origin before the first Place.
        root.style.display = DisplayStyle.None;
        host.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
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
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        // Retries the build each frame in case the document root appeared after Initialize.
        if (!built) { Build(); if (!built) return; }

        if (!showReticle) { Hide(); return; }

        // Only while the Dirt tool is active and the paint tools are not dormant.
        if (dirtTool == null || !dirtTool.dirtActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }

        // No pointer device: nothing on this screen to draw a reticle for.
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        // Never show over the app's panels (Pick needs panel coords).
        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);
        // Any pickable element under the cursor counts as app UI; the reticle's own elements
        // ignore picks so they never hit themselves.
        bool overUi = panel.Pick(panelPos) != null;

        // Read the press edge first and latch the drag: the crosshair goes dormant the instant a left drag
        // begins over the app's UI and stays dormant until that button comes up. A drag that started in the
        // model and slides over a panel keeps its reticle: only a press that began over the UI hides it.
        bool primary = PointerInput.IsPressed();
        // The press edge is read before the release check so a press and release in the same frame
        // still leaves the latch clear.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUi;
        if (!primary) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }

        // With no button down, hovering the app's UI hides the reticle.
        if (!primary && overUi) { Hide(); return; }

        // Looked up lazily and cached; the fallback accent applies only while no theme exists.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1.00f, 1f);

        // Crosshair center stays fixed at the cursor always.
        float radius;
        // The return value is ignored because a miss leaves the previous radius in the out value.
        TryScreenRadius(screen, out radius);
        Place(panelPos, radius, accent);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;

        // Root sits at the cursor so children can use small negative offsets.
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Clamped to the style limits, e.g. a 900 px footprint draws as 600 px and a 2 px one as 5
        // px.
        float radiusClamped = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = radiusClamped * 2f;

        var rs = ring.style;
        rs.left = -radiusClamped;
        rs.top = -radiusClamped;
        rs.width = d;
        rs.height = d;
        rs.borderTopLeftRadius = radiusClamped;
        rs.borderTopRightRadius = radiusClamped;
        rs.borderBottomLeftRadius = radiusClamped;
        rs.borderBottomRightRadius = radiusClamped;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        // Each arm starts gap pixels from the center and runs armLength pixels outward.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right,  gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,   -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f,  gap, thickness, armLength, c);

        // Undo any display:none that Hide left on the root.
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
        // Pick coords are origin-top-left; screen coords are bottom-left.
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        // Same mask the paint rays use, so gizmo tiles are not hit.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // Hits past the mask, or no hit at all, leave the last radius in place.
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;

        // Without settings a radius of 0.25 world units is assumed.
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;

        Vector3 s = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along camera right keeps the measured span parallel to the screen, so the
        // circle shows the brush's width at the hit depth, not foreshortened by surface slope.
        Vector3 sr = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
        Vector2 p = ToPanel(new Vector2(s.x, s.y));
        Vector2 pr = ToPanel(new Vector2(sr.x, sr.y));
        // Distance between the two projected points is the on-screen radius in panel pixels,
        // floored at the minimum circle size.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(p, pr));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
