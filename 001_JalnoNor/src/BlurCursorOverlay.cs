/*
 * Shows a ring-and-crosshair reticle at the pointer while the blur brush is active. Update runs a
 * chain of gates: the user preference, the brush's active flag, the tools-dormant flag, the
 * pointer device, the UI panel, and UI hover or press. Any failed gate hides the reticle for that
 * frame. When all gates pass, it measures the brush radius at the surface under the pointer,
 * converts it to panel units and positions the elements. Nothing appears until Initialize supplies
 * a UIDocument, because Build needs its root element.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Blur-brush reticle: a ring sized to the brush radius with four crosshair bars.
public class BlurCursorOverlay : MonoBehaviour
{
    public BlurBrushController blurBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    /// <summary>
    /// Assigned only by Initialize. While it is null, Build returns without building and Update
    /// keeps retrying.
    /// </summary>
    private UIDocument uiDocument;

    /// <summary>
    /// Arm length, thickness, gap and the circle bounds are panel units. The gap is the empty space
    /// between the pointer centre and the inner end of each bar.
    /// </summary>
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    /// <summary>
    /// Render the radius reticle on top of the cursor while the blur tool is
    /// active.
    /// </summary>
    public bool showReticle = true;

    private VisualElement root;
    private VisualElement ring;
    private VisualElement left;
    private VisualElement right;
    private VisualElement up;
    private VisualElement down;
    private bool built;
    /// <summary>
    /// Fallback radius kept from the last successful raycast, so the ring keeps its size while the
    /// pointer is over empty space.
    /// </summary>
    private float lastRadiusPanel = 40f;
    /// <summary>
    /// Set when a press starts over UI. It keeps the reticle hidden for the whole drag, even after
    /// the pointer leaves the UI.
    /// </summary>
    private bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    /// <summary>Reticle show/hide from the user preference; hides instantly.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement parent = uiDocument.rootVisualElement;

        // The root has zero size and visible overflow, and its children use negative offsets
        // around its origin. Setting root left/top to the pointer therefore centres the whole
        // reticle on it.
        root = new VisualElement();
        // Every reticle element ignores picking. Otherwise panel.Pick in Update would hit the
        // reticle itself and always report the pointer as over UI.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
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

        // Built is set before Hide so that the next Update takes the normal path; the root starts
        // hidden anyway.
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

        // Global off - skip raycast and reticle entirely.
        if (!showReticle)
        {
            Hide();
            return;
        }

        if (blurBrush == null || !blurBrush.blurActive)
        {
            Hide();
            return;
        }

        // Tools-dormant: blur UI displayed but not operating - no cursor ring.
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
        Vector2 center = ToPanel(screen);
        bool overUI = panel.Pick(center) != null;

        bool pressed = PointerInput.IsPressed();
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        // Once the button is released the "started over UI" latch must clear.
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI)
        {
            Hide();
            return;
        }

        // Hide while hovering over UI without pressing
        if (!pressed && overUI)
        {
            Hide();
            return;
        }

        // Color follows UI theme accent; radius from camera-projected brush world size (matches projection path)
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // The fixed colour is used only when no theme controller exists in the scene.
        Color col = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

        // The return value is ignored. On a raycast miss, radiusPanel holds lastRadiusPanel.
        TryScreenRadius(screen, out float radiusPanel);
        Place(center, radiusPanel, col);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Example: a measured radius of 2 clamps to 5, giving size 10. The ring's left/top of -5
        // puts its centre on the root origin.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float size = r * 2f;

        IStyle rs = ring.style;
        rs.left = -r;
        rs.top = -r;
        rs.width = size;
        rs.height = size;
        rs.borderTopLeftRadius = r;
        rs.borderTopRightRadius = r;
        rs.borderBottomLeftRadius = r;
        rs.borderBottomRightRadius = r;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        // With defaults (gap 3, arm 8, thickness 1.5), the left bar spans x -11 to -3 and y -0.75
        // to 0.75. The other bars mirror this.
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
        // Screen.height minus y turns bottom-up screen coordinates into top-down ones before
        // ScreenToPanel.
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Preset so callers get the previous radius whenever this returns false.
        panelRadius = lastRadiusPanel;

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // Uses Physics.Raycast directly, not paintEngine.PaintRaycast as the brush controller
        // does.
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        // Example: if the centre lands at screen (400,300) and the point offset by the world
        // radius along camera right lands at (450,300), then at panel scale 1 the radius is 50.
        float wr = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centerPx = viewCamera.WorldToScreenPoint(hit.point);
        Vector3 edgePx = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * wr);

        Vector2 c = ToPanel(new Vector2(centerPx.x, centerPx.y));
        Vector2 e = ToPanel(new Vector2(edgePx.x, edgePx.y));

        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(c, e));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        // Hide changes only display, so the styles from the last Place remain until the next
        // Place.
        if (root != null)
            root.style.display = DisplayStyle.None;
    }
}
