/*
 * Draws the spray tool's cursor with UI Toolkit: an outer filled ring for the spray spread, an
 * inner ring for one grain, and four crosshair bars. The elements are built once under the
 * document root with picking ignored, so they never count as UI under the pointer. Each Update
 * decides visibility from the tool state, the pointer and the UI, converts screen-space radii into
 * panel space, and fades the theme accent by the spray settings' distance factor for the last
 * surface hit.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SprayCursorOverlay : MonoBehaviour
{
    public SprayCanController sprayTool;
    public SpraySettings settings;
    public DecalSettings brushSettings;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public bool showCursor = true;

    /// <summary>
    /// Sizes in panel units; minRadius and maxRadius clamp both rings.
    /// </summary>
    public float armLength = 7f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minRadius = 2f;
    public float maxRadius = 1400f;
    public float spreadFillAlpha = 0.08f;
    public float spreadBorderAlpha = 0.85f;
    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement outerRing;
    private VisualElement innerRing;
    private VisualElement left;
    private VisualElement right;
    private VisualElement up;
    private VisualElement down;
    private bool built;
    /// <summary>
    /// Grain radius reused when the raycast misses.
    /// </summary>
    private float lastGrainPanel = 8f;
    private bool pressStartedOverUI;
    /// <summary>
    /// Alpha multiplier applied when the distance factor is 0; a factor of 1 gives full alpha.
    /// </summary>
    public float minDistanceAlpha = 0.18f;
    private bool hasHitDistance;
    private float lastHitDistance;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    /// <summary>
    /// Returns early until the document root exists, and Update retries every frame. The root has
    /// zero size with visible overflow, so children sit around the pointer through negative
    /// offsets.
    /// </summary>
    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        host.Add(root);

        outerRing = new VisualElement();
        outerRing.pickingMode = PickingMode.Ignore;
        outerRing.style.position = Position.Absolute;
        root.Add(outerRing);

        innerRing = new VisualElement();
        innerRing.pickingMode = PickingMode.Ignore;
        innerRing.style.position = Position.Absolute;
        root.Add(innerRing);

        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();

        built = true;
        Hide();
    }

    private VisualElement MakeBar()
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    private void Update()
    {
        if (!built)
        {
            Build();
            if (!built) return;
        }

        if (!showCursor) { Hide(); return; }
        if (sprayTool == null || !sprayTool.IsActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }

        if (settings == null && sprayTool != null)
        {
            settings = sprayTool.settings;
        }
        if (settings == null) { Hide(); return; }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screenMouse = PointerInput.Position();
        Vector2 mousePanel = ToPanel(screenMouse);
        bool overUI = panel.Pick(mousePanel) != null;
        bool press = PointerInput.IsPressed();

        // A press that begins over the UI hides the cursor until release, and hovering the UI
        // without a press hides it too.
        if (PointerInput.WasPressedThisFrame())
        {
            pressStartedOverUI = overUI;
        }
        if (!press)
        {
            pressStartedOverUI = false;
        }
        if (pressStartedOverUI) { Hide(); return; }
        if (!press && overUI) { Hide(); return; }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // The spread radius is measured by converting a point RadiusPixels to the right into panel
        // space, so panel scaling is included.
        Vector2 edgeScreen = screenMouse + new Vector2(settings.RadiusPixels(), 0f);
        Vector2 edgePanel = ToPanel(edgeScreen);
        float spreadPanel = Mathf.Clamp(Vector2.Distance(mousePanel, edgePanel), minRadius, maxRadius);

        float grainPanel;
        // On a miss the previous grain radius is kept and hasHitDistance is false, giving full
        // alpha.
        TryGrainRadius(screenMouse, out grainPanel);
        grainPanel = Mathf.Clamp(grainPanel, minRadius, maxRadius);

        float distFactor = hasHitDistance && settings != null ? settings.DistanceFactor(lastHitDistance) : 1f;
        // Example: minDistanceAlpha 0.18 and a factor of 0.5 give an alpha of 0.59.
        float baseAlpha = Mathf.Lerp(minDistanceAlpha, 1f, distFactor);
        Color drawAccent = new Color(accent.r, accent.g, accent.b, accent.a * baseAlpha);
        Place(mousePanel, spreadPanel, grainPanel, drawAccent);
    }

    /// <summary>
    /// Moves the zero-size root to the pointer; each bar starts gap away from the centre, runs
    /// armLength outward, and is centred on its axis by half the thickness.
    /// </summary>
    private void Place(Vector2 centerPanel, float spreadRadius, float grainRadius, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Border and fill alphas of the outer ring are its own settings times the distance-faded
        // alpha; the inner ring has a transparent fill.
        Color spreadBorder = new Color(c.r, c.g, c.b, spreadBorderAlpha * c.a);
        Color spreadFill = new Color(c.r, c.g, c.b, spreadFillAlpha * c.a);
        StyleRing(outerRing, spreadRadius, spreadBorder, spreadFill);
        StyleRing(innerRing, grainRadius, c, new Color(0f, 0f, 0f, 0f));

        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right,  gap,             -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,     -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down,   -thickness * 0.5f,  gap,             thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// A square of side 2 x radius with every corner radius equal to radius renders as a circle
    /// centred on the root.
    /// </summary>
    private void StyleRing(VisualElement ring, float radius, Color border, Color fill)
    {
        if (ring == null) return;
        float d = radius * 2f;
        var s = ring.style;
        s.left = -radius;
        s.top = -radius;
        s.width = d;
        s.height = d;
        s.borderTopLeftRadius = radius;
        s.borderTopRightRadius = radius;
        s.borderBottomLeftRadius = radius;
        s.borderBottomRightRadius = radius;
        s.borderTopWidth = thickness;
        s.borderBottomWidth = thickness;
        s.borderLeftWidth = thickness;
        s.borderRightWidth = thickness;
        s.borderTopColor = border;
        s.borderBottomColor = border;
        s.borderLeftColor = border;
        s.borderRightColor = border;
        s.backgroundColor = fill;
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

    /// <summary>
    /// Flips y because panel coordinates grow downward.
    /// </summary>
    private Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>
    /// Uses a plain physics raycast with the paint mask, and brushSettings.radius (or 0.25) times
    /// the grain scale (or 0.32) as the world grain radius. A hit records its distance for fading
    /// and stores the panel radius; with no camera or a miss it returns false with the previous
    /// radius.
    /// </summary>
    private bool TryGrainRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastGrainPanel;
        hasHitDistance = false;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            return false;
        }
        lastHitDistance = Vector3.Distance(viewCamera.transform.position, hit.point);
        hasHitDistance = true;

        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        float grainScale = settings != null ? settings.GrainSizeScale() : 0.32f;
        float grainWorld = worldRadius * grainScale;

        Vector3 centerScreen = viewCamera.WorldToScreenPoint(hit.point);
        Vector3 rimScreen = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * grainWorld);
        Vector2 a = ToPanel(new Vector2(centerScreen.x, centerScreen.y));
        Vector2 b = ToPanel(new Vector2(rimScreen.x, rimScreen.y));
        panelRadius = Mathf.Max(minRadius, Vector2.Distance(a, b));
        lastGrainPanel = panelRadius;
        return true;
    }

    /// <summary>
    /// Only hides the elements, so later frames can show them again without rebuilding.
    /// </summary>
    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
