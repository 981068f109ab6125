using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// MS-Paint-style cursor reticle for the Line tool: a hollow open center (so you can see what you are
/// painting over) ringed by four short crosshair arms that step back from the center by a visible gap,
/// sized to the brush. While you drag a stroke, the reticle doubles at both ends of the line, exactly
/// like Paint's line tool. A custom stamp shows a subtle outline of its shape so you see what each dot
/// will look like.
/// </summary>
public class LineCursorOverlay : MonoBehaviour
{
    public LineToolController lineTool;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;

    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public float outlineExtraRadius = 2f;

    private UIDocument uiDocument;
    private Reticle startReticle, endReticle;
    private bool built;
    private float lastRadiusPanel = 40f;
    // Latched on press-down over UI; true only while the current gesture started over UI.
    private bool currentPressStartedOverUI;

    /// <summary>
    /// Build may fail if the root is not ready yet; Update retries until it succeeds.
    /// </summary>
    public void Initialize(UIDocument doc) { uiDocument = doc; Build(); }

    private void Build()
    {
        // Guarding on built keeps the reticles from being added to the panel twice.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var panelRoot = uiDocument.rootVisualElement;

        startReticle = MakeReticle(panelRoot);
        endReticle = MakeReticle(panelRoot);

        built = true;
        HideAll();
    }

    // Outline ring, inner ring and four crosshair arms, all positioned around a zero-size root at the
    // cursor's position.
    private Reticle MakeReticle(VisualElement panelRoot)
    {
        var rt = new Reticle();

        rt.root = new VisualElement();
        rt.root.pickingMode = PickingMode.Ignore;
        rt.root.style.position = Position.Absolute;
        // A zero-size root with visible overflow lets child offsets be measured directly from the
        // cursor point.
        rt.root.style.width = 0f;
        rt.root.style.height = 0f;
        rt.root.style.overflow = Overflow.Visible;
        rt.root.style.display = DisplayStyle.None;
        panelRoot.Add(rt.root);

        rt.outer = new VisualElement();
        rt.outer.pickingMode = PickingMode.Ignore;
        rt.outer.style.position = Position.Absolute;
        // Hidden by default; Place shows it only when a custom stamp is active.
        rt.outer.style.display = DisplayStyle.None;
        rt.root.Add(rt.outer);

        rt.inner = new VisualElement();
        rt.inner.pickingMode = PickingMode.Ignore;
        rt.inner.style.position = Position.Absolute;
        rt.root.Add(rt.inner);

        rt.left = MakeBar(rt.root);
        rt.right = MakeBar(rt.root);
        rt.up = MakeBar(rt.root);
        rt.down = MakeBar(rt.root);

        return rt;
    }

    private VisualElement MakeBar(VisualElement parent)
    {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        parent.Add(e);
        return e;
    }

    private class Reticle
    {
        public VisualElement root, outer, inner;
        public VisualElement left, right, up, down;
    }

    // True when a custom stamp texture or pattern is selected.
    private bool HasCustomStamp()
    {
        return brushSettings != null && (brushSettings.texture != null || brushSettings.patternTexture != null);
    }

    private void Update()
    {
        if (!built)
        {
            Build();
            if (!built) return;
        }

        if (lineTool == null || !lineTool.IsActive)
        {
            HideAll();
            return;
        }

        // Tools dormant (e.g. a menu is open): no reticle.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            HideAll();
            return;
        }
        if (!PointerInput.HasDevice()) { HideAll(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { HideAll(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { HideAll(); return; }

        Vector2 mouseScreen = PointerInput.Position();
        Vector2 mousePanel = ToPanel(mouseScreen);
        // Any element under the pointer, including the invisible reticle parts, would count as UI
        // if they could be picked; every reticle element sets PickingMode.Ignore so only real UI
        // registers here.
        bool overUI = panel.Pick(mousePanel) != null;
        bool pressed = PointerInput.IsPressed();
        bool newClick = PointerInput.WasPressedThisFrame();

        if (newClick)
        {
            // The UI latch is taken only on the press frame, so dragging from the canvas onto a
            // panel keeps the reticle, and pressing on a panel and dragging out keeps it hidden.
            currentPressStartedOverUI = overUI;
        }

        // Clearing on release means the next gesture starts unlatched even if the press frame was
        // missed.
        if (!pressed)
        {
            currentPressStartedOverUI = false;
        }

        // Click started in UI (Undo, a panel, ...): no brush reticle for that gesture at all.
        bool suppress = currentPressStartedOverUI;

        if (suppress) { HideAll(); return; }
        // A hovering pointer over UI hides the reticle, but a held press that began on the canvas
        // still shows it over UI.
        if (!pressed && overUI) { HideAll(); return; }

        bool hasStamp = HasCustomStamp();

        Color inner;
        if (hasStamp)
        {
            // Don't let the active stamp's own color read as a (wrong) reticle color; keep it black/white.
            inner = Color.white;
        }
        else
        {
            Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
            inner = new Color(c.r, c.g, c.b, 1f);
        }
        Color outline = Color.black;

        if (lineTool.LineDragging)
        {
            Vector2 a = lineTool.LineStartScreen;
            Vector2 b = lineTool.LineEndScreen;
            // The return value is ignored on purpose: on a miss the out value is the last good
            // radius, so the reticle keeps its size over empty space.
            TryScreenRadius(a, out float ra);
            TryScreenRadius(b, out float rb);
            Place(startReticle, ToPanel(a), ra, inner, outline, hasStamp);
            Place(endReticle, ToPanel(b), rb, inner, outline, hasStamp);
        }
        else
        {
            TryScreenRadius(mouseScreen, out float r);
            Place(startReticle, mousePanel, r, inner, outline, hasStamp);
            // Only one reticle is needed outside a drag; the start reticle follows the pointer.
            ShowReticle(endReticle, false);
        }
    }

    private void Place(Reticle r, Vector2 centerPanel, float radius, Color inner, Color outline, bool hasStamp)
    {
        if (r == null) return;
        r.root.style.left = centerPanel.x;
        r.root.style.top = centerPanel.y;

        // The outline ring adds outlineExtraRadius on top of this clamped value, so with the
        // defaults it spans 7 to 602 panel units.
        float rad = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        // Rectangular brushes get a square outline (corner radius zero).
        bool square = brushSettings != null && brushSettings.rectangular;

        if (hasStamp)
        {
            StyleRing(r.outer, rad + outlineExtraRadius, outline, square);
            r.outer.style.display = DisplayStyle.Flex;
        }
        else
        {
            r.outer.style.display = DisplayStyle.None;
        }

        StyleRing(r.inner, rad, inner, square);

        // arms step back from a small gap, so the center stays open
        PlaceBar(r.left, -gap - armLength, -thickness * 0.5f, armLength, thickness, inner);
        PlaceBar(r.right, gap, -thickness * 0.5f, armLength, thickness, inner);
        PlaceBar(r.up, -thickness * 0.5f, -gap - armLength, thickness, armLength, inner);
        PlaceBar(r.down, -thickness * 0.5f, gap, thickness, armLength, inner);

        ShowReticle(r, true);
    }

    // Border-only ring centered on the root: a circle, or a square when radius zero is requested.
    private void StyleRing(VisualElement ring, float rad, Color c, bool square)
    {
        // Offsetting by -rad centers the box on the zero-size root; rad 40 gives an 80x80 box at
        // (-40, -40).
        float size = rad * 2f;
        float radius = square ? 0f : rad;
        var e = ring.style;
        e.left = -rad;
        e.top = -rad;
        e.width = size;
        e.height = size;
        e.borderTopLeftRadius = radius;
        e.borderTopRightRadius = radius;
        e.borderBottomLeftRadius = radius;
        e.borderBottomRightRadius = radius;
        e.borderTopWidth = thickness;
        e.borderBottomWidth = thickness;
        e.borderLeftWidth = thickness;
        e.borderRightWidth = thickness;
        e.borderTopColor = c;
        e.borderBottomColor = c;
        e.borderLeftColor = c;
        e.borderRightColor = c;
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
        // Screen coordinates have y up while the panel has y down, so y is flipped before
        // conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    // Maps the brush's world radius to a panel-space circle radius by projecting a world point one
    // radius toward this camera's right: the panel distance from the hit point to that projected
    // point is the brush's on-surface radius at the cursor. Keeps the last radius when nothing is hit.
    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // Set first so every early return still hands back a usable radius.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos),
                out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        // The 0.25 fallback only applies when no brush settings are assigned.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;

        Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right vector keeps the offset parallel to the screen, so
        // the measured distance is not shortened by the surface's tilt.
        Vector3 edge = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);

        Vector2 centerPanel = ToPanel(new Vector2(center.x, center.y));
        Vector2 edgePanel = ToPanel(new Vector2(edge.x, edge.y));

        float projected = Vector2.Distance(centerPanel, edgePanel);

        // The minimum here matches the clamp in Place; the maximum is applied only there.
        float rad = Mathf.Max(minCircleRadius, projected);
        panelRadius = rad;
        // Saved only on a hit so that misses reuse the last surface radius.
        lastRadiusPanel = rad;
        return true;
    }

    private void ShowReticle(Reticle r, bool on)
    {
        if (r == null) return;
        r.root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void HideAll()
    {
        ShowReticle(startReticle, false);
        ShowReticle(endReticle, false);
    }
}
