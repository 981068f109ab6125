using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Cursor reticle for the smudge brush: a ring sized to the brush footprint plus four
/// gap-separated arms, in the theme accent. The ring's size comes from the brush radius at
/// the surface under the pointer, projected into panel space.
///
/// Added to the viewport overlay root directly. The document's top-left is the viewport's
/// top-left, so the reticle is positioned in document space. Shows only while the smudge
/// brush is active and the pointer is over empty viewport.
/// </summary>
public class SmudgeCursorOverlay : MonoBehaviour
{
    // ---- reticle arm defaults ----
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;

    // The ring is sized in world space and projected back, so its panel-pixel radius
    // can fall below a usable size (very tiny brush) or exceed the viewport (very close orbit).
    // These hold the cursor at a visible, on-screen size while the arms keep their fixed look.
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    public bool showReticle = true;

    public SmudgeBrushController smudgeBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement root, ring, left, right, up, down;
    bool built;
    bool pressStartedOverUI;

    // Last good ring radius (panel px). A hover frame the raycast misses holds this
    // instead of hiding, so the cursor doesn't flicker off while the brush size stays put.
    float lastRadiusPanel = 40f;

    /// <summary>Called by the framework once the viewport overlay document is live. Builds the
    /// reticle elements into that document.</summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>Show or hide the cursor reticle (the "Brush cursor" pref). Hiding tears
    /// the reticle down at once; the next frame brings it back.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    void Build()
    {
        // The panel may not exist on the first call, so this is idempotent and re-run
        // from Update until it sticks. `built` only flips true once.
        if (built) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var app = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // Zero-size anchor at the cursor; children position relative to this point.
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        app.Add(root);   // viewport overlay root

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
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }

        // Only while actually smudging.
        if (smudgeBrush == null || !smudgeBrush.smudgeActive) { Hide(); return; }

        // A modal owns the viewport — don't draw a stale smudge cursor over it.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }

        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        // The reticle shows whenever smudge is active and the pointer is over empty
        // viewport; it hides while the pointer hovers UI.
        //
        // The cursor is suppressed when a press *started* over UI: dragging a slider then
        // sweeping over the viewport must not draw a misleading reticle. A press that starts
        // over empty viewport keeps the cursor, even when dragged on top of UI.
        Vector2 screenPos = PointerInput.Position();
        // Pointer position is in screen space (bottom-left origin); it is converted once here and
        // reused for both the UI pick and the reticle placement.
        Vector2 panelPos = ToPanel(screenPos);
        bool overUI = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();

        // Latch the press origin only on the frame of the press, so a drag that later crosses UI
        // or viewport keeps the verdict it started with.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        // Clearing on release means the next hover is judged fresh; without it one press over UI
        // would hide the reticle until the next press.
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // While pressed, hovering UI is allowed because a press that reaches here began over the
        // viewport.
        if (!pressed && overUI) { Hide(); return; }   // hovering UI: hide

        // Resolved lazily and cached; the lookup includes inactive objects so a disabled theme
        // controller is still found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent()
                                     : new Color(0.10f, 0.90f, 1f, 1f);

        float radiusPanel;
        // The bool result is ignored on purpose: on a miss panelRadius comes back as
        // lastRadiusPanel, so the ring keeps its size instead of hiding.
        TryScreenRadius(screenPos, out radiusPanel);   // keeps last size on a missed raycast
        Place(panelPos, radiusPanel, accent);
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top  = centerPanel.y;

        // Ring radius in panel px, held to an on-screen band. At a close orbit an
        // unclamped ring overflows the viewport; at a distant orbit a tiny brush collapses it
        // below a usable size. Clamping keeps the cursor visible and on-screen — the arms keep
        // their fixed size, so they still read as a cursor.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;

        var re = ring.style;
        // Offsetting by -r centres the ring on the zero-size root, which sits at the pointer.
        re.left = -r;
        re.top  = -r;
        re.width  = d;
        re.height = d;
        // A corner radius equal to half the width turns the square box into a circle.
        re.borderTopLeftRadius = r;
        re.borderTopRightRadius = r;
        re.borderBottomLeftRadius = r;
        re.borderBottomRightRadius = r;
        re.borderTopWidth = re.borderBottomWidth = re.borderLeftWidth = re.borderRightWidth = thickness;
        re.borderTopColor = re.borderBottomColor = re.borderLeftColor = re.borderRightColor = c;

        // The four arms.
        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right,  gap,            -thickness * 0.5f, armLength, thickness, c);
        // Vertical arms mirror the horizontal ones with width and height swapped.
        PlaceBar(up,    -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down,  -thickness * 0.5f,  gap,            thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x; e.style.top = y;
        e.style.width = w; e.style.height = h;
        e.style.backgroundColor = c;
    }

    /// <summary>Screen (bottom-left origin, pixels) → panel/document space (top-left origin),
    /// so positioning matches the absolute child's own top-left coordinate system.</summary>
    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Panel-px radius of the ring: raycasts the paintable surface under the pointer, then
    /// projects the brush radius along the camera's right axis at the hit point into panel
    /// space. Keeps the last good radius when the raycast misses.
    /// </summary>
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out hit,
                Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centerScreen = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right axis keeps the edge point in a plane facing the
        // camera, so the on-screen distance tracks the brush radius whatever the surface angle.
        Vector3 edgeScreen = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
        Vector2 centerPanel = ToPanel(new Vector2(centerScreen.x, centerScreen.y));
        Vector2 edgePanel = ToPanel(new Vector2(edgeScreen.x, edgeScreen.y));

        // Only the lower bound is applied here; Place clamps the upper bound, so the remembered
        // radius can exceed maxCircleRadius.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, edgePanel));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
