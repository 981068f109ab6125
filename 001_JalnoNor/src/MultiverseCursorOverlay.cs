using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Brush reticle drawn by UI Toolkit in panel pixels: a ring sized to the brush's world radius at the
/// surface under the cursor, plus four short arms around the exact cursor point.
/// </summary>
public class MultiverseCursorOverlay : MonoBehaviour
{
    // Lengths in panel pixels.
    public float armLength = 8f;       // how far each line extends from the gap
    public float thickness = 1.5f;     // line weight in pixels
    public float gap = 3f;             // blank pixels around the exact cursor point

    // Radius clamps keep it a small visible dot when zoomed in and not a wall of cursor when zoomed out.
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    UIDocument uiDocument;
    public MultiverseBrushController multiverseBrush;
    public Camera viewCamera;               // defaults to Camera.main
    public DecalSettings brushSettings;     // for the brush world-radius at the cursor

    public bool showReticle = true;         // the 'Brush Reticle' preference
    public PaintInputBlocker paintInputBlocker;   // while tools are dormant no reticle is shown
    public UIThemeController theme;          // the overlay takes its colour from the theme's accent
    float lastRadiusPanel = 40f;            // retained across frames so misses under the cursor don't collapse the circle

    VisualElement root;
    VisualElement ring;
    VisualElement left;
    VisualElement right;
    VisualElement up;
    VisualElement down;
    bool built;
    bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        // Hiding takes effect at once; Update keeps it hidden while showReticle is false.
        if (!on) Hide();
        // The Update loop re-shows it next frame while the brush is active.
    }

    void Build()
    {
        // Build can run before the document has a root; Update retries every frame until it
        // succeeds.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement doc = uiDocument.rootVisualElement;

        root = new VisualElement();
        // Every overlay element ignores picking; Update relies on this so that Pick returns only
        // real UI controls.
        root.pickingMode = PickingMode.Ignore;      // never intercepts a click meant for the model
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;      // bars and the circle extend past the zero-size anchor
        root.style.display = DisplayStyle.None;      // stays hidden until the brush moves
        doc.Add(root);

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
        VisualElement e = new VisualElement();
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
            if (!built) return;
        }

        if (!showReticle) { Hide(); return; }
        if (multiverseBrush == null || !multiverseBrush.multiverseActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }   // a tool switch cancelled the pen; don't park a reticle at the last position
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 mouse = PointerInput.Position();
        Vector2 panelPos = ToPanel(mouse);

        // The overlay ignores picking, so any element picked here is a UI control under the cursor.
        bool overUI = panel.Pick(panelPos) != null;
        bool pressed = PointerInput.IsPressed();

        // A press that STARTED over the UI keeps its reticle hidden for the whole drag.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        // Releasing clears the flag, so the next press is judged fresh.
        if (!pressed) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }

        // Hovering over the UI without a press shows no reticle.
        if (!pressed && overUI) { Hide(); return; }

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);   // fallback = the default cyan, used before the theme loader has run

        float radiusPanel;
        TryScreenRadius(mouse, out radiusPanel);   // off the model the last known radius is kept

        // Place runs even when the raycast misses, so the reticle follows the cursor over empty
        // space using the last size.
        Place(panelPos, radiusPanel, accent);
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The clamp applies on every draw, so a remembered radius that is huge or tiny still
        // renders within the limits; a radius of 5000 still draws a 600-pixel ring.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        ring.style.left = -r;
        ring.style.top = -r;
        ring.style.width = d;
        ring.style.height = d;
        ring.style.borderTopLeftRadius = r;
        ring.style.borderTopRightRadius = r;
        ring.style.borderBottomLeftRadius = r;
        ring.style.borderBottomRightRadius = r;
        ring.style.borderTopWidth = thickness;
        ring.style.borderBottomWidth = thickness;
        ring.style.borderLeftWidth = thickness;
        ring.style.borderRightWidth = thickness;
        ring.style.borderTopColor = c;
        ring.style.borderBottomColor = c;
        ring.style.borderLeftColor = c;
        ring.style.borderRightColor = c;

        // Arm layout: with gap 3 and armLength 8, the left arm spans -11 to -3 pixels, and half
        // the thickness is subtracted so the arm is centred on the cursor line.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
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

    // Screen coordinates have y up; the panel has y down.
    Vector2 ToPanel(Vector2 screen)
    {
        // The flip uses Screen.height and not the panel height; ScreenToPanel then applies the
        // panel's own scaling.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // The remembered radius is handed back before any early return, so a miss or a missing
        // camera keeps the ring at its last size instead of returning zero.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        PaintEngine pe = multiverseBrush != null ? multiverseBrush.paintEngine : null;
        // The paint engine's raycast is preferred so the ring sizes against the same surface a
        // stroke would hit; plain physics is used only when no engine is set.
        bool hitSomething = pe != null ? pe.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit) : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;

        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 ptA = viewCamera.WorldToScreenPoint(hit.point);
        // The radius is measured along the camera's right vector, so the ring matches the brush's
        // on-screen width at that depth whatever the surface slope.
        Vector3 ptB = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
        Vector2 a = ToPanel(new Vector2(ptA.x, ptA.y));
        Vector2 b = ToPanel(new Vector2(ptB.x, ptB.y));
        // The minimum is also applied before storing, so lastRadiusPanel never goes below
        // minCircleRadius.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(a, b));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
