using UnityEngine;
using UnityEngine.UIElements;

// Circular sanding reticle drawn in UI-Toolkit panel space (CSS border-radius gives the
// circle). The outer ring follows the brush radius on the model, an inner ring marks the
// bite radius, and four ticks mark the center.
public class SandCursorOverlay : MonoBehaviour
{
    // Reticle geometry, in panel pixels.
    public float armLength = 8f;       // length of each cardinal tick
    public float thickness = 1.5f;     // tick width and ring border width
    public float innerThickness = 1f;  // inner guide ring border width
    public float gap = 3f;             // distance from the center to each tick's inner end
    public float minCircleRadius = 5f; // floor for the outer ring so the reticle stays visible when zoomed far out
    public float maxCircleRadius = 600f; // cap on the outer ring; the inner ring is the outer radius times HalfBiteFraction()
    // Guide ring alpha. The bite-radius ring is drawn as a muted shade inside the outer ring;
    // its alpha is multiplied on top of the ring color's own.
    public float innerRingAlpha = 0.55f;

    public SandingToolController sandTool;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement ring;
    VisualElement innerRing;
    VisualElement left, right, up, down;
    bool built;
    float lastRadiusPanel = 40f;
    bool pressStartedOverUI;

    // Entry point for the runtime bootstrap. Safe to call more than once.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The saved preference overrides the Inspector value of showReticle.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on)
        {
            Hide();
        }
    }

    // `1 - 0.5^(1/proximity)`, with proximity floored at 0.05 and 2 used when no sanding tool
    // is assigned. Result is clamped to 0..1.
    public float HalfBiteFraction()
    {
        float proximity = sandTool != null ? Mathf.Max(0.05f, sandTool.proximity) : 2f;
        // With proximity 2 the fraction is 1 - 0.5^0.5 ≈ 0.293; with proximity 1 it is 0.5; at the
        // 0.05 floor it is about 1.
        return Mathf.Clamp01(1f - Mathf.Pow(0.5f, 1f / proximity));
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        var appRoot = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as a point at the cursor; every child is
        // placed at offsets around it.
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        appRoot.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        innerRing = new VisualElement();
        innerRing.pickingMode = PickingMode.Ignore;
        innerRing.style.position = Position.Absolute;
        root.Add(innerRing);

        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();

        built = true;
        // Keeps the reticle hidden until Update has a valid position and radius.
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
        if (!built)
        {
            Build();
            if (!built)
            {
                return;
            }
        }

        if (!showReticle)
        {
            Hide();
            return;
        }

        if (sandTool == null || !sandTool.sandingActive)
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

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);
        bool uiHit = panel.Pick(panelPos) != null;
        bool press = PointerInput.IsPressed();
        // Records where a press began, so a drag that starts on UI keeps the reticle hidden until
        // release, even once it moves over the model.
        if (PointerInput.WasPressedThisFrame())
        {
            pressStartedOverUI = uiHit;
        }

        if (!press)
        {
            pressStartedOverUI = false;
        }

        if (pressStartedOverUI)
        {
            Hide();
        }
        else if (!press && uiHit)
        {
            Hide();
        }
        else
        {
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        Color color = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1.00f, 1f);

        // When the raycast misses or no camera exists, the radius from the last hit is reused,
        // starting at 40 panel pixels.
        TryScreenRadius(screen, out float radiusPanel);
        Place(panelPos, radiusPanel, color);
        }
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null)
        {
            return;
        }

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The ring tracks the brush radius, clamped between minCircleRadius and maxCircleRadius.
        float circleRadius = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        PlaceRing(ring, circleRadius, thickness, c);

        // Inner ring at the bite radius; hidden when it would crowd the center ticks.
        float halfBite = HalfBiteFraction();
        float innerRadius = circleRadius * halfBite;
        if (innerRing != null)
        {
            // With a 3-pixel gap the inner ring needs a radius of at least 5 pixels; with a
            // 20-pixel outer ring and a fraction of 0.2, the 4-pixel ring is hidden.
            if (innerRadius >= gap + 2f)
            {
                Color innerColor = c;
                innerColor.a *= Mathf.Clamp01(innerRingAlpha);
                PlaceRing(innerRing, innerRadius, innerThickness, innerColor);
                innerRing.style.display = DisplayStyle.Flex;
            }
            else
            {
                innerRing.style.display = DisplayStyle.None;
            }
        }

        // Each tick starts `gap` away from the center and runs outward for armLength.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceRing(VisualElement e, float rad, float width, Color c)
    {
        if (e == null)
        {
            return;
        }

        float d = rad * 2f;
        var s = e.style;
        // Offsetting by the radius centers the box on the root point; a corner radius equal to
        // half the width turns the bordered box into a circle.
        s.left = -rad;
        s.top = -rad;
        s.width = d;
        s.height = d;
        s.borderTopLeftRadius = rad;
        s.borderTopRightRadius = rad;
        s.borderBottomLeftRadius = rad;
        s.borderBottomRightRadius = rad;
        s.borderTopWidth = width;
        s.borderBottomWidth = width;
        s.borderLeftWidth = width;
        s.borderRightWidth = width;
        s.borderTopColor = c;
        s.borderBottomColor = c;
        s.borderLeftColor = c;
        s.borderRightColor = c;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null)
        {
            return;
        }

        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        // Same bottom-left to top-down flip as the pointer position; it expects the panel to
        // exist, which Update checks first.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null)
        {
            return false;
        }

        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            return false;
        }

        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hit.point);
        // Projects a world offset of the brush radius along the camera's right axis, so the
        // on-screen size follows distance and zoom.
        Vector3 b = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * r);
        Vector2 pa = ToPanel(new Vector2(a.x, a.y));
        Vector2 pb = ToPanel(new Vector2(b.x, b.y));
        // Projected brush radius in panel pixels, floored at minCircleRadius.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(pa, pb));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
        }
    }
}
