/*
 * Draws a UI Toolkit cursor for the sharpen brush: a ring sized to the brush's projected radius
 * plus four short crosshair bars. They sit inside a non-pickable, absolutely positioned container
 * added to the document root. Initialize supplies the UIDocument, and Update retries Build until
 * the root exists. Each frame, Update hides the cursor unless the reticle is enabled, the sharpen
 * brush is active, tools are not dormant, and the pointer is not over UI; otherwise it places the
 * cursor at the pointer. The radius comes from a physics raycast converted to panel units, and the
 * last good radius is reused on a miss.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SharpenCursorOverlay : MonoBehaviour
{
    public SharpenBrushController sharpenBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// armLength, thickness and gap are panel units measured from the cursor centre.
    /// </summary>
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement left, right, up, down;
    private bool built;
    /// <summary>
    /// Returned by TryScreenRadius when its raycast misses, so the ring keeps its last size.
    /// </summary>
    private float lastRadiusPanel = 40f;
    /// <summary>
    /// Latched when a press begins over UI, keeping the reticle hidden until release even after the
    /// pointer moves onto the canvas.
    /// </summary>
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The saved reticle preference defaults to shown.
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
        VisualElement r = uiDocument.rootVisualElement;

        // The root has zero size with visible overflow, so children placed at negative offsets
        // around its top-left corner, the cursor point, still draw. It stays hidden until Place
        // shows it.
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        r.Add(root);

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
        VisualElement vb = new VisualElement();
        vb.pickingMode = PickingMode.Ignore;
        vb.style.position = Position.Absolute;
        // Needs root to exist. Bars are added after the ring, so they draw on top of it.
        root.Add(vb);
        return vb;
    }

    private void Update()
    {
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }

        if (sharpenBrush == null || !sharpenBrush.sharpenActive)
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
            Hide(); return;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            Hide(); return;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);
        bool overUI = panel.Pick(panelPos) != null;
        bool down = PointerInput.IsPressed();

        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        // Cleared whenever the button is up, so the latch covers only the current press.
        if (!down) pressStartedOverUI = false;

        if (pressStartedOverUI)
        {
            Hide();
            return;
        }

        // Hovering UI with no button down hides the reticle. A drag that started on the canvas
        // stays visible over UI.
        if (!down && overUI)
        {
            Hide();
            return;
        }

        if (theme == null)
            theme = Object.FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        float screenRadius;
        // The return value is ignored; on a miss the out value is the previous radius.
        TryScreenRadius(screen, out screenRadius);

        Place(panelPos, screenRadius, c);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Clamps the radius to the min/max range. The ring box is then offset by -r and given
        // corner radii r, which centres a circle on the root; r = 40 gives an 80×80 box at (-40,
        // -40).
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float ringD = r * 2f;
        var ringStyle = ring.style;
        ringStyle.left = -r;
        ringStyle.top = -r;
        ringStyle.width = ringD;
        ringStyle.height = ringD;
        ringStyle.borderTopLeftRadius = r;
        ringStyle.borderTopRightRadius = r;
        ringStyle.borderBottomLeftRadius = r;
        ringStyle.borderBottomRightRadius = r;
        ringStyle.borderTopWidth = thickness;
        ringStyle.borderBottomWidth = thickness;
        ringStyle.borderLeftWidth = thickness;
        ringStyle.borderRightWidth = thickness;
        ringStyle.borderTopColor = c;
        ringStyle.borderBottomColor = c;
        ringStyle.borderLeftColor = c;
        ringStyle.borderRightColor = c;

        // Each bar lies between gap and gap + armLength from the centre and is centred across its
        // width. With the defaults, the left bar spans x -11 to -3 and y -0.75 to 0.75.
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
        // Flips y from the screen's bottom-left origin to the panel's top-left origin before
        // conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Uses the controller's world-radius projection, but converts both endpoints to panel space so
    /// panel scaling applies. It uses a plain physics raycast, and its floor is minCircleRadius.
    /// </summary>
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
        Vector3 n = hit.point + viewCamera.transform.right * worldR;
        Vector3 nSc = viewCamera.WorldToScreenPoint(n);

        Vector2 centerPanel = ToPanel(new Vector2(center.x, center.y));
        Vector2 nPanel = ToPanel(new Vector2(nSc.x, nSc.y));
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, nPanel));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
