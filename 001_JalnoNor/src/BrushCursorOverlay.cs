/*
 * Draws a UI Toolkit brush reticle that follows the pointer while the decal brush is active. Each
 * frame, Update runs a chain of visibility checks and then raycasts the pointer into the scene
 * through TryReadSurface. It hands the resulting panel-space center and radius to Place, which
 * positions and styles the element tree that Build creates once. TryReadSurface also stores the
 * surface tilt (squash, angle and normal length) in fields that Place reads, so it must run first.
 * Hide only switches the root's display off, and the same elements are reused.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.EventSystems;
using XDPaint.Tools.Brush;
using XDPaint;

public class BrushCursorOverlay : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool flatToSurface = true;
    /// <summary>
    /// Lower bound for the disc's vertical scale, so a surface seen almost edge-on still shows a
    /// thin ellipse rather than a line.
    /// </summary>
    public float minSquash = 0.12f;
    public float normalLinePixels = 24f;
    public float normalLineMinPixels = 2f;
    public float normalLineThickness = 1.5f;
    public float rollTickPixels = 7f;
    public float rollTickThickness = 2f;
    /// <summary>
    /// Sine of the tilt below which the disc angle is not updated; 0.17 is roughly the sine of 10
    /// degrees.
    /// </summary>
    public float tiltAngleMinSin = 0.17f;
    public Color normalLineColor = new Color(0.25f, 0.45f, 1f, 1f);

    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root, disc, rollFrame, ring, rollTick, left, right, up, down, normalRoot, normalBar;
    bool built;
    /// <summary>
    /// lastRadiusPanel starts at 40 and is reused whenever the raycast misses, so the ring keeps
    /// its last size off the surface.
    /// </summary>
    float lastRadiusPanel = 40f, lastAngleDeg, lastNormalPixels;
    bool hasSurface;
    Vector2 lastHitPanel;
    /// <summary>
    /// Latched at the start of a press, so a drag that begins on UI keeps the reticle hidden until
    /// release, even after it leaves the UI.
    /// </summary>
    bool pressStartedOverUI;
    float lastSquash = 1f;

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

    void Build()
    {
        // Safe to call repeatedly; if the document has no root yet this returns without setting
        // built, and Update retries on the next frame.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement attachTo = uiDocument.rootVisualElement;

        // A zero-size absolute root with visible overflow acts as a pivot: moving its left/top
        // moves every child, whose coordinates are all relative to the cursor center.
        root = new VisualElement();
        // Ignoring picking matters because Update uses panel.Pick to detect UI under the pointer;
        // a pickable reticle would count as UI and hide itself.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        attachTo.Add(root);

        // The disc carries the tilt rotation and squash, so the ring and arms flatten together
        // onto the surface.
        disc = new VisualElement();
        disc.pickingMode = PickingMode.Ignore;
        disc.style.position = Position.Absolute;
        disc.style.left = 0;
        disc.style.top = 0;
        disc.style.width = 0;
        disc.style.height = 0;
        disc.style.overflow = Overflow.Visible;
        root.Add(disc);

        // Nested inside disc, so the brush roll turns the ring and tick within the flattened plane
        // while the arms stay unrolled.
        rollFrame = new VisualElement();
        rollFrame.pickingMode = PickingMode.Ignore;
        rollFrame.style.position = Position.Absolute;
        rollFrame.style.left = 0;
        rollFrame.style.top = 0;
        rollFrame.style.width = 0;
        rollFrame.style.height = 0;
        rollFrame.style.overflow = Overflow.Visible;
        disc.Add(rollFrame);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        rollFrame.Add(ring);

        rollTick = MakeBar(rollFrame);

        left = MakeBar(disc);
        right = MakeBar(disc);
        up = MakeBar(disc);
        down = MakeBar(disc);

        // Attached to root rather than disc, so the normal line is rotated by the tilt angle but
        // never squashed.
        normalRoot = new VisualElement();
        normalRoot.pickingMode = PickingMode.Ignore;
        normalRoot.style.position = Position.Absolute;
        normalRoot.style.left = 0;
        normalRoot.style.top = 0;
        normalRoot.style.width = 0;
        normalRoot.style.height = 0;
        normalRoot.style.overflow = Overflow.Visible;
        root.Add(normalRoot);
        normalBar = MakeBar(normalRoot);

        built = true;
        Hide();
    }

    VisualElement MakeBar(VisualElement parent)
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        parent.Add(e);
        return e;
    }

    void Update()
    {
        if (!built)
        {
            Build();
            if (!built) return;
        }

        // Any failed condition hides the reticle for this frame; the checks run before any pointer
        // or raycast work.
        if (!showReticle) { Hide(); return; }
        if (decalBrush == null || !decalBrush.brushActive || decalBrush.eraseMode) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 posPanel = ToPanel(screen);

        bool overUI = panel.Pick(posPanel) != null;
        bool pressed = PointerInput.IsPressed();

        // Records whether the press began over UI; releasing clears the latch.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // Hovering over UI hides the reticle, but a press that began off UI keeps it visible while
        // the drag crosses UI.
        if (!pressed && overUI) { Hide(); return; }
        if (!pressed && PointerInput.SuppressStylusHoverCursor()) { Hide(); return; }

        // The theme is looked up lazily, including inactive objects; without one a fixed accent
        // color is used.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // On a miss, radiusPanel holds the last radius and the center falls back to the pointer
        // position.
        bool gotSurface = TryReadSurface(screen, out float radiusPanel);
        hasSurface = gotSurface;
        Vector2 center = gotSurface ? lastHitPanel : posPanel;

        Place(center, radiusPanel, c);
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Flattening happens only when it is enabled, a surface was hit this frame, and the brush
        // sticks to the surface.
        bool wrap = flatToSurface && hasSurface && StickToSurfaceIsWrap();
        // Squash is the cosine from TryReadSurface: a surface facing the camera gives 1, and an
        // edge-on value such as 0.05 is clamped up to 0.12.
        float squash = wrap ? Mathf.Clamp(lastSquash, minSquash, 1f) : 1f;
        float discAngle = wrap ? lastAngleDeg : 0f;
        disc.style.rotate = new Rotate(new Angle(discAngle, AngleUnit.Degree));
        disc.style.scale = new Scale(new Vector2(1f, squash));

        float rb = brushSettings != null ? brushSettings.angle : 0f;
        rollFrame.style.rotate = new Rotate(new Angle(rb, AngleUnit.Degree));

        normalRoot.style.rotate = new Rotate(new Angle(discAngle, AngleUnit.Degree));
        if (wrap)
        {
            float pixels = Mathf.Max(normalLineMinPixels, lastNormalPixels);
            // The bar starts at the origin and extends along +y; rotating normalRoot by atan2(-x,
            // y) turns it onto the projected normal, e.g. a normal pointing right gives -90
            // degrees and the bar points right.
            PlaceBar(normalBar, -normalLineThickness * 0.5f, 0f, normalLineThickness, pixels, normalLineColor);
            normalBar.style.display = DisplayStyle.Flex;
        }
        else
        {
            normalBar.style.display = DisplayStyle.None;
        }

        // Keeps the ring between the min and max radius, e.g. a 700-unit projection draws at 600.
        float ringRadius = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float ringDiameter = ringRadius * 2f;
        // A rectangular brush gets square corners; the zero corner radius also suppresses the roll
        // tick below.
        float ringRadiusPx = (brushSettings != null && brushSettings.rectangular) ? 0f : ringRadius;
        ring.style.left = -ringRadius;
        ring.style.top = -ringRadius;
        ring.style.width = ringDiameter;
        ring.style.height = ringDiameter;
        ring.style.borderTopLeftRadius = ringRadiusPx;
        ring.style.borderTopRightRadius = ringRadiusPx;
        ring.style.borderBottomLeftRadius = ringRadiusPx;
        ring.style.borderBottomRightRadius = ringRadiusPx;
        ring.style.borderTopWidth = thickness;
        ring.style.borderBottomWidth = thickness;
        ring.style.borderLeftWidth = thickness;
        ring.style.borderRightWidth = thickness;
        ring.style.borderTopColor = c;
        ring.style.borderBottomColor = c;
        ring.style.borderLeftColor = c;
        ring.style.borderRightColor = c;

        // DeltaAngle treats 360 as 0, so the tick shows only for a round brush rolled more than
        // half a degree.
        bool showTick = ringRadiusPx > 0f && Mathf.Abs(Mathf.DeltaAngle(0f, rb)) > 0.5f;
        if (showTick)
        {
            // The tick sits just above the ring's top edge and turns with rollFrame, marking the
            // roll direction.
            PlaceBar(rollTick, -rollTickThickness * 0.5f, -ringRadius - rollTickPixels, rollTickThickness, rollTickPixels, c);
            rollTick.style.display = DisplayStyle.Flex;
        }
        else
        {
            rollTick.style.display = DisplayStyle.None;
        }

        // The crosshair arms leave a gap around the center; they sit on disc, so they tilt and
        // squash but do not roll.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    public bool StickToSurfaceIsWrap()
    {
        return decalBrush != null && decalBrush.stickToSurface;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        // Pointer coordinates have a bottom-left origin, so y is flipped before converting into
        // the panel's top-down space.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    bool TryReadSurface(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        // Falls back to the main camera and keeps it for later frames.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;

        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
        // The on-screen radius is measured by projecting a point offset along the camera's right
        // axis by the world radius; its panel distance from the center becomes the radius.
        Vector3 offsetW = hit.point + viewCamera.transform.right * worldRadius;
        Vector3 offsetS = viewCamera.WorldToScreenPoint(offsetW);
        Vector2 cp = ToPanel(new Vector2(center.x, center.y));
        float sx = Vector2.Distance(cp, ToPanel(new Vector2(offsetS.x, offsetS.y)));

        panelRadius = Mathf.Max(minCircleRadius, sx);
        lastRadiusPanel = panelRadius;
        lastHitPanel = cp;

        Vector3 n = hit.normal.normalized;
        Vector3 viewDir = (hit.point - viewCamera.transform.position).normalized;
        // camDot is the cosine between the surface normal and the view ray, taken as an absolute
        // value so back faces behave the same: 1 head-on, 0 edge-on.
        float camDot = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(n, viewDir)));
        float perpComponent = Mathf.Sqrt(Mathf.Max(0f, 1f - camDot * camDot));

        lastSquash = camDot;
        // The normal line grows with the sine of the tilt, e.g. camDot 0.6 gives sine 0.8 and 24 ×
        // 0.8 = 19.2 pixels.
        lastNormalPixels = normalLinePixels * perpComponent;

        Vector3 nTipWorld = hit.point + n * worldRadius;
        Vector3 nTipScreen = viewCamera.WorldToScreenPoint(nTipWorld);
        Vector2 nTipPanel = ToPanel(new Vector2(nTipScreen.x, nTipScreen.y));
        Vector2 nScreen = nTipPanel - cp;
        // Near head-on the projected normal is short and its direction unstable, so the previous
        // angle is held until the tilt passes the threshold.
        if (perpComponent >= tiltAngleMinSin && nScreen.sqrMagnitude > 1e-6f)
        {
            nScreen.Normalize();
            lastAngleDeg = Mathf.Atan2(-nScreen.x, nScreen.y) * Mathf.Rad2Deg;
        }
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
