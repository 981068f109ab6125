using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// WYSIWYG reticle for the NanoBanana brush: shows the square the brush would capture under the
/// cursor, using the brush's own TryCaptureSquare, and the open shot's square while one exists.
/// </summary>
public class NanoBananaCursorOverlay : MonoBehaviour
{
    public NanoBananaBrushController nanoBrush;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement frame;
    private VisualElement c0, c1, c2, c3;
    private VisualElement c0b, c1b, c2b, c3b;   // two bars per corner = an L
    private bool built;

    public Color refuseColor = new Color(1.0f, 0.72f, 0.20f, 1f);   // amber: nothing to capture here
    public Color busyColor = new Color(0.45f, 0.90f, 0.45f, 1f);
    public float thickness = 1f;
    public float cornerThickness = 2f;
    public float cornerLength = 12f;

    public float minSidePanel = 8f;
    public float maxSidePanel = 4000f;

    /// <summary>Whether the reticle is shown at all.</summary>
    public bool showReticle = true;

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

    /// <summary>True for the instant a real screenshot is being taken, so the reticle does not
    /// end up in the picture.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden) Hide();
    }

    float lastSidePanel = 120f;
    bool captureHidden;

    // Set when a press began over the UI. A drag that starts over the UI and passes over the
    // model must not show the square on it.
    bool pressStartedOverUI;

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.name = "nanobanana-cursor";
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;   // sides + corners outside
        root.style.display = DisplayStyle.None;
        host.Add(root);

        frame = new VisualElement();
        frame.pickingMode = PickingMode.Ignore;
        frame.style.position = Position.Absolute;
        IStyle f = frame.style;
        f.borderTopLeftRadius = 0f; f.borderTopRightRadius = 0f;
        f.borderBottomLeftRadius = 0f; f.borderBottomRightRadius = 0f;
        root.Add(frame);

        c0 = MakeBar(); c0b = MakeBar();
        c1 = MakeBar(); c1b = MakeBar();
        c2 = MakeBar(); c2b = MakeBar();
        c3 = MakeBar(); c3b = MakeBar();

        built = true;
        Hide();
    }

    VisualElement MakeBar()
    {
        VisualElement ve = new VisualElement();
        ve.pickingMode = PickingMode.Ignore;
        ve.style.position = Position.Absolute;
        root.Add(ve);
        return ve;
    }

    void Update()
    {
        if (!built) { Build(); if (!built) return; }

        if (captureHidden) { Hide(); return; }
        if (!showReticle) { Hide(); return; }
        if (nanoBrush == null || !nanoBrush.nanoBrushActive) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        // Re-found when missing, not cached dead forever.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // While a shot is open the square marks the shot's own region, pulsing while busy.
        if (nanoBrush.shot != null)
        {
            Rect rr = nanoBrush.shot.region;
            // A shot region under one pixel wide has nothing to mark.
            if (rr.width < 1f) { Hide(); return; }

            // Capture Y is bottom-up, panel Y top-down - the same flip the other overlays use.
            Vector2 lt = ToPanel(new Vector2(rr.xMin, rr.yMin));
            Vector2 rb = ToPanel(new Vector2(rr.xMax, rr.yMax));
            Vector2 centreP = (lt + rb) * 0.5f;
            // The shot region is a square, so the panel width alone gives the side.
            float sideP = Mathf.Abs(rb.x - lt.x);

            Color c = busyColor;
            // Alpha pulses between 0.55 and 1.0 once per second while a request or paint is
            // running.
            if (nanoBrush.busy) c.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI));
            Place(centreP, Mathf.Clamp(sideP, minSidePanel, maxSidePanel), c);
            return;
        }

        // Checked after the shot branch so an open shot's square stays visible even when other
        // tools are dormant.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptNanoBrush)
        {
            Hide();
            return;
        }
        if (!PointerInput.HasDevice()) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 pos = ToPanel(screen);

        bool overUI = panel.Pick(pos) != null;

        // A press that began over the UI hides the square until it is released.
        bool pressed = PointerInput.IsPressed();
        // The over-UI state is sampled only on the first frame of a press and held until release,
        // so a drag that leaves the UI stays hidden.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = overUI;
        if (!pressed) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }
        // Hovering over the UI with no button down hides the square too.
        if (!pressed && overUI) { Hide(); return; }

        // Same square as NanoBananaBrushController.TryCaptureSquare, so the reticle can never
        // disagree with the thing it stands in for.
        Rect region; string refusal;
        bool canCapture = nanoBrush.TryCaptureSquare(screen, out region, out refusal);
        // No key = nothing can be sent, so the square must not glow as though it could.
        if (canCapture && !NanoBananaKeyStore.HasApiKey()) canCapture = false;

        float side;
        // When the region is empty the last good side is reused so the square does not collapse as
        // the cursor leaves the model.
        if (region.width > 0.5f)
        {
            Vector2 ltP = ToPanel(new Vector2(region.xMin, region.yMin));
            Vector2 rbP = ToPanel(new Vector2(region.xMax, region.yMax));
            float sideP = Mathf.Abs(rbP.x - ltP.x);
            // Only sides above the minimum are remembered, so a tiny region never becomes the
            // fallback size.
            if (sideP > minSidePanel) lastSidePanel = sideP;
            side = sideP;
        }
        else
        {
            side = lastSidePanel;
        }

        // Centred on the cursor, not the region centre, so the reticle follows the pointer even
        // when refused.
        Place(pos, Mathf.Clamp(side, minSidePanel, maxSidePanel), canCapture ? accent : refuseColor);
    }

    void Place(Vector2 centerPanel, float side, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        float h = side * 0.5f;
        IStyle f = frame.style;
        f.left = -h; f.top = -h;
        f.width = side; f.height = side;
        f.borderTopWidth = thickness; f.borderBottomWidth = thickness;
        f.borderLeftWidth = thickness; f.borderRightWidth = thickness;
        f.borderTopColor = c; f.borderBottomColor = c; f.borderLeftColor = c; f.borderRightColor = c;

        // Corner arms are capped at 35% of the side so the two arms on one edge never meet; at
        // side 20 they are 7 instead of 12.
        float cl = Mathf.Min(cornerLength, side * 0.35f);
        float ct = cornerThickness;
        // Each corner is an L of a horizontal and a vertical bar laid on the frame's edges, with
        // -h..h measured from the centre.
        PlaceBar(c0, -h, -h, cl, ct, c);  PlaceBar(c0b, -h, -h, ct, cl, c);
        PlaceBar(c1, h - cl, -h, cl, ct, c);  PlaceBar(c1b, h - ct, -h, ct, cl, c);
        PlaceBar(c2, -h, h - ct, cl, ct, c);  PlaceBar(c2b, -h, h - cl, ct, cl, c);
        PlaceBar(c3, h - cl, h - ct, cl, ct, c);  PlaceBar(c3b, h - ct, h - cl, ct, cl, c);

        // Shown only after every element is placed so no frame draws with stale sizes.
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

    Vector2 ToPanel(Vector2 screen)
    {
        // PointerInput.Position() has its origin at the bottom-left: flip Y.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
