using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// VISUALISATION ONLY. Draws a crosshair at the cursor, and previews the brush radius
/// (circle for round brushes, square for rectangular ones) projected onto whatever model
/// surface is under the pointer.
///
/// Sizing comes from the same Brush panel controls the live paint pipeline reads
/// (DecalSettings.radius / DecalSettings.rectangular), so the preview tracks the size slider
/// exactly. It raycasts the SAME layer mask the painter uses (OrientationGizmo.PaintRaycastMask)
/// with an infinite distance, so the preview grows and shrinks with the real brush.
///
/// UI Toolkit, not Canvas. The component is given the panel's UIDocument by
/// AppController.SetupToolkitUI (-> Initialize). There is no Canvas path.
///
/// Cursor reading (PointerInput.Position) is the same two code paths as the paint raycast:
/// the Input System mouse when present, the legacy Input.mousePosition otherwise.
///
/// Geometry: a broken-gap crosshair with arms of length armLength beyond a centre gap of
/// radius gap, plus a circle of outline thickness `thickness` centred on the cursor and
/// clamped to [minCircleRadius, maxCircleRadius] px. The colour carries the "armed vs blocked"
/// signal, and the blocked reason is shown as a small text next to the crosshair.
/// </summary>
public class ReferenceOverlayCursorOverlay : MonoBehaviour
{
    // --- reference wiring ---
    public ReferenceImageController     controller;
    public Camera                       viewCamera;
    public DecalSettings                brushSettings;   // null = use the 0.25 fallback, same as PaintManager
    public PaintInputBlocker            paintInputBlocker;
    public AppManager                   appManager;      // orbitCamera supplies the magic-area probe
    public UIThemeController            theme;

    // --- geometry ---
    public float  armLength        = 8f;
    public float  thickness        = 1.5f;
    public float  gap              = 3f;     // radius of the empty circle at the centre
    public float  minCircleRadius  = 5f;     // accuracy floor + minimum dot-circle radius
    public float  maxCircleRadius  = 600f;   // panel px
    public Color  missColor        = new Color(1f, 0.75f, 0.10f, 1f);   // amber: armed, not on geometry
    public Color  blockedColor     = new Color(1f, 0.25f, 0.25f, 1f);
    public bool   showWhenBlocked  = true;
    public bool   showStatusLabel  = true;   // small "armed"/"NAV"/"GHOST"/"FACE"/"no hit" text
    public bool   showReticle      = true;   // master OFF from the Window menu (persisted in UserPreferences)

    // --- UI Toolkit (the only UI system) ---
    UIDocument    uiDocument;
    VisualElement root;
    VisualElement ring;
    VisualElement left, right, up, down;
    Label         status;
    bool          built;

    // Last good brush radius in panel px; kept while the cursor is off the model so the circle
    // does not flicker.
    private float lastRadiusPanel = 40f;

    /// <summary>
    /// Called by AppController with the panel's UIDocument once the toolkit lives in its own
    /// runtime panel (SetupToolkitUI).
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument      = doc;
        showReticle     = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>Window-menu callback. UI Toolkit has no inner .enabled - hide the tree when off.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    void Build()
    {
        // Build may run before the document has a root; built stays false so Update retries every
        // frame until it succeeds.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement panel = uiDocument.rootVisualElement;

        root = new VisualElement();
        // Every element ignores picking so the reticle never takes pointer events or shows up in
        // the Pick test in Update.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // Zero-size anchor with visible overflow: children are placed at negative offsets around
        // the cursor point and still draw.
        root.style.width    = 0f;
        root.style.height   = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display  = DisplayStyle.None;
        panel.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        left  = MakeBar();
        right = MakeBar();
        up    = MakeBar();
        down  = MakeBar();

        status = new Label();
        status.pickingMode = PickingMode.Ignore;
        status.style.position = Position.Absolute;
        status.style.fontSize = 10f;
        status.style.unityFontStyleAndWeight = FontStyle.Bold;
        root.Add(status);

        built = true;
        // Starts hidden; Place is the only thing that sets display back to Flex.
        Hide();
    }

    VisualElement MakeBar()
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update()
    {
        if (!built) { Build(); if (!built) return; }   // document may appear late

        if (!showReticle) { Hide(); return; }

        if (controller == null) { Hide(); return; }
        ReferenceImageWindow aw = controller.activeOverlayWindow;
        if (aw == null) { Hide(); return; }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) { Hide(); return; }

        // Same cursor source as the paint raycast: the Input System mouse when present, the
        // legacy Input.mousePosition otherwise. No input at all = no reticle.
        if (!PointerInput.HasDevice()) { Hide(); return; }

        // The cursor lives in the toolkit panel; the aim point is projected in the same panel
        // space, so both land next to wherever the toolkit is mounted.
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel toolPanel = uiDocument.rootVisualElement.panel;
        if (toolPanel == null) { Hide(); return; }

        Vector2 screenPos   = PointerInput.Position();
        Vector2 center      = ToPanel(screenPos);

        // Don't draw the aim circle when the pointer is over toolkit chrome (menu bar,
        // windows, tool drawers - which cover the model).
        VisualElement hit = toolPanel.Pick(center);
        // Any pick other than the active overlay window's own root counts as chrome covering the
        // model. A null pick means empty panel space, so the reticle stays.
        if (hit != null && hit != aw.root) { Hide(); return; }

        // WHY the pointer is not actually painting right now (if anything):
        //   GHOST - the texture-ghost layout tool has the mouse
        //   FACE  - the face tool has the mouse
        //   NAV   - the orbit camera owns the pointer
        string  blockReason = null;
        // The order sets precedence: ghost tool beats face tool, which beats navigation, and only
        // the first reason is shown.
        if (paintInputBlocker != null && paintInputBlocker.ghostToolActive) blockReason = "GHOST";
        else if (paintInputBlocker != null && paintInputBlocker.faceToolActive) blockReason = "FACE";
        else
        {
            OrbitCamera orbit = appManager != null ? appManager.orbitCamera : null;
            // The magic-area test takes raw screen coordinates, not panel coordinates.
            if (orbit != null && (orbit.paintSuppressedByNav || orbit.IsInMagicArea(screenPos)))
                blockReason = "NAV";
        }
        bool blocked = blockReason != null;

        if (blocked && !showWhenBlocked) { Hide(); return; }

        // Figure out whether the aim point is on the model, and how wide the brush is. If we
        // were not on the model at all, keep the previous radius instead of jumping.
        bool overGeometry = TryScreenRadius(screenPos, out float radius);

        // Pick colour + label. While blocked the crosshair shows the blocked colour and the
        // reason tag; while armed it is amber off-surface, theme accent on-surface.
        Color   c;
        string  label;
        if (blocked)
        {
            c = blockedColor;
            label = "blocked: " + blockReason;
        }
        else if (!overGeometry)
        {
            c = missColor;
            label = "armed - no hit";
        }
        else
        {
            // Looked up lazily and cached, including inactive objects; if none exists the fixed
            // cyan below is used.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
            label = "armed";
        }

        Place(center, radius, c, label);
    }

    // Anchors the reticle root at the cursor (root is a zero-size absolute anchor point) and
    // lays the line bars and the dot-circle out around it, all in toolkit panel px.
    void Place(Vector2 centerPanel, float radius, Color c, string label)
    {
        if (root == null) return;

        // Anchor
        root.style.left = centerPanel.x;
        root.style.top  = centerPanel.y;

        // The aim-dot circle: round for round brushes, SQUARE for rectangular ones
        // (DecalSettings.rectangular strokes are axis-aligned rectangles).
        float r       = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d       = r * 2f;
        bool  squareR = brushSettings != null && brushSettings.rectangular;

        IStyle rs = ring.style;
        rs.left   = -r;
        rs.top    = -r;
        rs.width  = d;
        rs.height = d;
        rs.borderTopLeftRadius     = squareR ? 0f : r;
        rs.borderTopRightRadius    = squareR ? 0f : r;
        rs.borderBottomLeftRadius  = squareR ? 0f : r;
        rs.borderBottomRightRadius = squareR ? 0f : r;
        rs.borderTopWidth    = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth   = thickness;
        rs.borderRightWidth  = thickness;
        rs.borderTopColor    = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor   = c;
        rs.borderRightColor  = c;

        // The four crosshair arms: two horizontal bars (left of and right of the centre gap)
        // and two vertical bars (above and below it).
        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        // Each arm starts at the gap edge. With gap 3 and armLength 8 the right arm spans x 3..11,
        // and the left spans -11..-3.
        PlaceBar(right, gap,             -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,    -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down,  -thickness * 0.5f, gap,              thickness, armLength, c);

        // Small mode/reason tag next to the crosshair (VISUALISATION ONLY), or hidden.
        if (status != null)
        {
            if (showStatusLabel)
            {
                status.text = label;
                status.style.color  = c;
                // The label sits 6 px outside the circle edge, so it moves outward as the brush
                // grows.
                status.style.left   = r + 6f;
                status.style.top    = -6f;
                status.style.display = DisplayStyle.Flex;
            }
            else
            {
                status.style.display = DisplayStyle.None;
            }
        }

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left   = x;
        e.style.top    = y;
        e.style.width  = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Set before any early return so every false path hands back the previous radius.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        // Same ray + same mask as the paint raycasts, unlimited distance, so the preview
        // matches the actual brush footprint.
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit,
                             float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            return false;   // aiming at nothing: keep the last radius
        }

        float r = brushSettings != null ? brushSettings.radius : 0.25f;   // PaintManager fallback

        // Project the brush world-radius onto the hit surface to get its screen-space size.
        Vector3 centerScreen = viewCamera.WorldToScreenPoint(hit.point);
        // The offset is along the camera's right axis, so the radius is measured parallel to the
        // screen regardless of surface slant. Example: r 0.25 world units, and 0.25 landing 40 px
        // from centre gives a 40 px radius.
        Vector3 edgeScreen   = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * r);

        Vector2 sCenter = ToPanel(new Vector2(centerScreen.x, centerScreen.y));
        Vector2 sEdge   = ToPanel(new Vector2(edgeScreen.x, edgeScreen.y));
        // Only a real hit updates the remembered radius, and the result never drops below
        // minCircleRadius.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(sCenter, sEdge));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
