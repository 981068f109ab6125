/*
 * Draws a brush reticle in UI Toolkit that follows the pointer while the face view tool is active.
 * The reticle has an outer ring sized to the brush's on-screen radius, an optional fainter inner
 * ring marking the unfeathered core, and four crosshair bars. Initialize stores the document and
 * builds the element tree once. Each frame, Update checks every reason to hide before placing it:
 * reticle off, tool inactive, tools dormant, no pointer, no panel, or the pointer over UI. The
 * radius comes from raycasting the scene and projecting the brush's world radius into panel space,
 * and the inner ring's size follows the controller's feather.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class FaceViewCursorOverlay : MonoBehaviour
{
    public FaceViewNormalController faceViewTool;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    public float armLength = 8f;
    public float thickness = 1.5f;
    public float innerThickness = 1f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public float innerRingAlpha = 0.55f;
    public bool showReticle = true;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement innerRing;
    private VisualElement left, right, up, down;
    private bool built;
    /// <summary>
    /// Set on the press frame and cleared whenever the button is up, so a drag that began on a UI
    /// panel keeps the reticle hidden until release, even after it leaves the panel.
    /// </summary>
    private bool pressStartedOverUI;
    /// <summary>
    /// Panel-space radius from the last successful raycast, starting at 40; it is reused when the
    /// ray misses or there is no camera, so the ring keeps its size over empty space.
    /// </summary>
    private float lastRadiusPanel = 40f;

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

    public float CoreFraction()
    {
        // The fraction of the radius left unfeathered: feather 0.45, which is also the fallback
        // without a tool, gives 0.55.
        float f = faceViewTool != null ? Mathf.Clamp01(faceViewTool.feather) : 0.45f;
        return Mathf.Clamp01(1f - f);
    }

    private void Build()
    {
        // Returns without setting built until the document has a root, so Update retries the build
        // every frame.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as a pivot placed at the cursor; every child
        // is offset negatively to centre on it.
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        host.Add(root);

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
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }
        if (faceViewTool == null || !faceViewTool.faceViewActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 sp = PointerInput.Position();
        Vector2 cp = ToPanel(sp);
        // Pick returns an element when the panel point lies over pickable UI; the reticle's own
        // elements ignore picking, so they never count.
        bool overUI = panel.Pick(cp) != null;
        bool held = PointerInput.IsPressed();

        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        if (!held)
            pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // While the button is held from a press that began over the viewport, the reticle stays
        // visible even when it crosses UI.
        if (!held && overUI) { Hide(); return; }

        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        float r;
        // The result is ignored because on failure r already holds lastRadiusPanel.
        TryScreenRadius(sp, out r);
        Place(cp, r, c);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The clamp keeps the ring between 5 and 600 by default, so a radius of 2 is drawn as 5.
        float rad = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        PlaceRing(ring, rad, thickness, c);

        float core = rad * CoreFraction();
        // The inner ring appears only if it clears the crosshair gap and sits visibly inside the
        // outer ring. For example, rad 40 with core fraction 0.55 gives core 22, which is shown;
        // rad 6 gives 3.3, below gap + 2 = 5, so it is hidden.
        bool hasCore = core >= gap + 2f && core <= rad - 2f;
        if (innerRing != null)
        {
            if (hasCore)
            {
                Color ci = c;
                ci.a *= Mathf.Clamp01(innerRingAlpha);
                PlaceRing(innerRing, core, innerThickness, ci);
                innerRing.style.display = DisplayStyle.Flex;
            }
            else
            {
                innerRing.style.display = DisplayStyle.None;
            }
        }

        // Each arm starts gap pixels from the centre, extends armLength, and is centred on its
        // axis by half the thickness; with the defaults, the left bar spans x from -11 to -3.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    private static void PlaceRing(VisualElement e, float rad, float width, Color c)
    {
        if (e == null) return;
        // A square of side 2·rad, centred on the pivot, with every corner radius equal to rad
        // becomes a circle drawn only by its border.
        float d = rad * 2f;
        var s = e.style;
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
        // The screen y is flipped because pointer coordinates start at the bottom-left while the
        // panel starts at the top-left.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // The output is preset to the last radius so that a false return still leaves a usable
        // size.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 p = hit.point;
        Vector3 a = viewCamera.WorldToScreenPoint(p);
        // A point worldR along the camera's right axis is projected next to the hit point; their
        // distance after conversion to panel space is the radius, so panel scaling is included.
        Vector3 b = viewCamera.WorldToScreenPoint(p + viewCamera.transform.right * worldR);
        Vector2 pa = ToPanel(new Vector2(a.x, a.y));
        Vector2 pb = ToPanel(new Vector2(b.x, b.y));
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(pa, pb));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
