using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Cursor overlay while Mirror is on: a ring sized to the brush radius on screen
/// plus four short bars around the pointer. Hidden over UI (unless a press is in
/// progress), while a press that started over UI is held, or while tools are dormant.
/// </summary>
public class MirrorCursorOverlay : MonoBehaviour
{
    /// <summary>
    /// Each reference below may be left unset; Update hides the overlay when the brush is missing
    /// or not mirrored, and the radius falls back when the camera or settings are missing.
    /// </summary>
    public MirrorBrushController mirrorBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Bar length, bar width, and the clear space between the pointer and each bar, all in panel
    /// units.
    /// </summary>
    public float armLength = 8;
    public float thickness = 1.5f;
    public float gap = 3;
    /// <summary>
    /// Bounds for the ring radius in panel units; a computed radius outside them is clamped in
    /// Place.
    /// </summary>
    public float minCircleRadius = 5;
    public float maxCircleRadius = 600;
    public bool showReticle = true;

    /// Last computed screen radius; reused while the ray misses the paint mask.
    private float lastRadiusPanel = 40;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement left;
    private VisualElement right;
    private VisualElement up;
    private VisualElement down;
    private bool built;
    /// <summary>
    /// Set on the frame a press begins and cleared once the pointer is released, so dragging a
    /// slider never shows the cursor over the model.
    /// </summary>
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// Reticle off hides the overlay.
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        // Safe to call repeatedly: it returns early once built, and also while the document has no
        // root yet, so Update can retry.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        VisualElement parent = uiDocument.rootVisualElement;

        root = new VisualElement();
        // Every element ignores picking, so the overlay never catches the pointer and never makes
        // panel.Pick report the cursor as over UI.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as a pivot at the pointer; children are
        // offset from it by negative left and top values.
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        parent.Add(root);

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

    private void Update()
    {
        if (!built)
        {
            // Re-run Build when the panel was not ready on Initialize.
            Build();
            if (!built)
                return;
        }
        if (!showReticle)
        {
            Hide();
            return;
        }
        if (mirrorBrush == null || !mirrorBrush.mirrorActive)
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

        // The pointer is converted to panel space once; both the Pick test and the placement use
        // the same point.
        Vector2 pointerScreen = PointerInput.Position();
        Vector2 p = ToPanel(pointerScreen);
        bool overUI = panel.Pick(p) != null;
        bool down = PointerInput.IsPressed();
        // The order matters: the press origin must be recorded before the release check clears it,
        // or a single-frame click would leave it stale.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!down) pressStartedOverUI = false;
        if (pressStartedOverUI)
        {
            Hide();
            return;
        }
        // A press that began over the model keeps the cursor visible even when the pointer drags
        // across UI; only an unpressed pointer over UI hides it.
        if (!down && overUI)
        {
            Hide();
            return;
        }

        if (theme == null)
        {
            // The theme is looked up once, including inactive objects; until a theme exists, a
            // fixed cyan is used.
            theme = FindObjectOfType<UIThemeController>(true);
        }
        Color tint = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // Size the circle before placing, so ring and bars update in the same frame.
        float radiusPanel;
        // The return value is ignored on purpose: when the ray misses, the out value is the last
        // radius, so the ring keeps its size off the model.
        TryScreenRadius(pointerScreen, out radiusPanel);
        Place(p, radiusPanel, tint);
    }

    /// Ring of the clamped radius plus four bars: a horizontal pair and a vertical pair.
    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Example: with the defaults, a computed radius of 2 draws at 5 and a radius of 900 draws
        // at 600; the ring's box is then 10 or 1200 wide.
        float useR = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float ringSize = useR * 2f;
        IStyle rs = ring.style;
        rs.left = -useR;
        rs.top = -useR;
        rs.width = ringSize;
        rs.height = ringSize;
        rs.borderTopLeftRadius = useR;
        rs.borderTopRightRadius = useR;
        rs.borderBottomLeftRadius = useR;
        rs.borderBottomRightRadius = useR;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        // Example: with gap 3 and arm 8, the left bar spans x from -11 to -3, and it is centred on
        // y by shifting it up half the thickness.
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
        // Screen space is bottom-left; flip Y before converting to panel space.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// Screen radius of the brush: raycast to the paint surface, offset the hit point
    /// one world brush radius along camera right, and measure the projected distance.
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Set first so that every early return still yields a usable radius.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null)
            return false;
        // The ray has no length limit; only the layers in the paint mask are hit.
        const float far = float.PositiveInfinity;
        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay((Vector3)screenPos), out hit,
            far, OrientationGizmo.PaintRaycastMask()))
            return false;
        // When no settings are assigned, a world radius of 0.25 is assumed.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 hs = viewCamera.WorldToScreenPoint(hit.point);
        // The brush is measured along camera right, so the radius is roughly the same for any view
        // direction. A brush that is zero or tiny gives a projected distance near 0, which the Max
        // below raises to the minimum.
        Vector3 re = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
        Vector2 panelParent = ToPanel(new Vector2(hs.x, hs.y));
        Vector2 panelEdge = ToPanel(new Vector2(re.x, re.y));
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(panelParent, panelEdge));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null)
            root.style.display = DisplayStyle.None;
    }
}
