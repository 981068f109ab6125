/*
 * Draws a hollow square reticle with thicker corner fins that follows the pointer while Quick
 * Texture is armed. Each frame, Update runs a chain of checks, and any failed check hides the
 * reticle: capture hiding, the preference toggle, the tool state, the input blocker, the pointer
 * device, the panel, and presses or hovers over UI. When it passes, TryCaptureSquare gives a
 * screen-space square that is converted to panel pixels to set the reticle's size. The reticle
 * uses the theme accent color, or refuseColor when the capture is refused. The elements are built
 * once, either from Initialize or lazily from Update, and Place then restyles them every frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Paint stroke cursor while Quick Texture is armed: hollow reticle in the brush's UI theme color.</summary>
public class QuickTextureCursorOverlay : MonoBehaviour
{
    public QuickTextureController quickTexture;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public float thickness = 1.5f;
    /// <summary>
    /// Corner fins are capped at 35% of the side in Place, so on small squares they are shorter
    /// than cornerLength.
    /// </summary>
    public float cornerLength = 14f;
    public float cornerThickness = 3f;
    /// <summary>
    /// Widths at or below minSidePanel are never remembered, and the final side is clamped into
    /// [minSidePanel, maxSidePanel].
    /// </summary>
    public float minSidePanel = 8f;
    public float maxSidePanel = 2000f;
    public Color refuseColor = new Color(1f, 0.78f, 0.35f, 1f);
    public bool showReticle = true;

    float lastSidePanel = 120f;   // last good square width in panel px; shown while the cursor is off the model

    UIDocument uiDocument;
    VisualElement root;
    VisualElement frame;
    VisualElement c0, c1, c2, c3;    // horizontal fins
    VisualElement c0b, c1b, c2b, c3b; // vertical fins
    bool built;

    // Hidden while the screenshot is taking so the capture never records the cursor.
    bool captureHidden;
    /// <summary>
    /// Set only on the frame a press begins and cleared on release, so a drag that starts on UI
    /// stays hidden even after it moves over the model.
    /// </summary>
    bool pressStartedOverUI;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Loads the saved reticle preference before building, so the first Update already respects
        // it.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden) Hide();
    }

    void Build()
    {
        // Returns without marking built when the document or its root is missing; Update keeps
        // retrying until this succeeds.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;

        // rootVisualElement, not WindowRoot: an overlay parented under the window shares its
        // stacking context, and a panel opened before it would paint over the cursor.
        var host = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.name = "quicktexture-cursor";
        // Ignore picking on every element keeps the reticle out of panel.Pick, so it never counts
        // as "over UI" or blocks clicks.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // A zero-size root with visible overflow acts as a point at the pointer position; children
        // use negative offsets to center around it.
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        host.Add(root);

        frame = new VisualElement();
        frame.pickingMode = PickingMode.Ignore;
        frame.style.position = Position.Absolute;
        frame.style.borderTopLeftRadius = 0;
        frame.style.borderTopRightRadius = 0;
        frame.style.borderBottomLeftRadius = 0;
        frame.style.borderBottomRightRadius = 0;
        root.Add(frame);

        // Eight bars make two fins per corner, one horizontal and one vertical; each is added to
        // root by MakeBar.
        c0 = MakeBar();
        c0b = MakeBar();
        c1 = MakeBar();
        c1b = MakeBar();
        c2 = MakeBar();
        c2b = MakeBar();
        c3 = MakeBar();
        c3b = MakeBar();

        built = true;
        // Starts hidden until Update has a valid position to place it.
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
            if (!built) return;
        }

        if (captureHidden) { Hide(); return; }
        if (!showReticle) { Hide(); return; }
        // quickTexture must be non-null past this point, because TryCaptureSquare below is called
        // on it without another check.
        if (quickTexture == null || !quickTexture.quickTextureActive) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptQuickTexture) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);
        // Any pickable element under the pointer counts as UI.
        bool overUI = panel.Pick(panelPos) != null;
        bool down = PointerInput.IsPressed();
        // WasPressedThisFrame is checked before the release reset, so a press and a release in the
        // same frame end with the flag cleared.
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = overUI;
        // Released: forget where the press began.
        if (!down) pressStartedOverUI = false;

        // A press that began on UI shows nothing.
        if (pressStartedOverUI) { Hide(); return; }

        // Hovering over UI without a press: nothing to preview.
        if (!down && overUI) { Hide(); return; }

        // The square's width is used even when ok is false; ok only chooses the color.
        bool ok = quickTexture.TryCaptureSquare(screen, out Rect sq, out _);

        // On the model the square's own width is used (and remembered when it is large enough);
        // off the model the last remembered width is shown.
        float side;
        // A width at or below half a pixel is treated as off the model. Only the x extent is
        // measured, so the reticle is always square.
        if (sq.width > 0.5f)
        {
            Vector2 a = ToPanel(new Vector2(sq.xMin, sq.yMin));
            float w = Mathf.Abs(ToPanel(new Vector2(sq.xMax, sq.yMax)).x - a.x);
            // Example: a 120 px square stores 120; a 6 px square is drawn at the clamped 8 px but
            // leaves lastSidePanel unchanged.
            if (w > minSidePanel) lastSidePanel = w;
            side = w;
        }
        else
        {
            side = lastSidePanel;
        }

        // Looked up only while missing; the search includes inactive objects.
        if (theme == null)
            theme = Object.FindObjectOfType<UIThemeController>(true);

        // A fixed cyan is the fallback when no theme controller exists.
        var c = ok
            ? (theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f))
            : refuseColor;

        Place(ToPanel(screen), Mathf.Clamp(side, minSidePanel, maxSidePanel), c);
    }

    void Place(Vector2 centerPanel, float side, Color c)
    {
        if (root == null) return;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        float s = side, th = thickness, lg = cornerLength, cth = cornerThickness;
        // Every offset is relative to the root point, so subtracting h centers the square on the
        // pointer.
        float h = s * 0.5f;

        frame.style.left = -h;
        frame.style.top = -h;
        frame.style.width = s;
        frame.style.height = s;
        frame.style.borderTopWidth = th;
        frame.style.borderBottomWidth = th;
        frame.style.borderLeftWidth = th;
        frame.style.borderRightWidth = th;
        frame.style.borderTopColor = c;
        frame.style.borderBottomColor = c;
        frame.style.borderLeftColor = c;
        frame.style.borderRightColor = c;

        // Worked example: s=120, cornerLength 14, so g=min(14,42)=14 and b=3. c1 starts at
        // x=(120-14)-60=46 and ends flush with the right edge at 60.
        float g = Mathf.Min(lg, s * 0.35f);
        float b = cth;

        PlaceBar(c0, -h, -h, g, b, c);
        PlaceBar(c0b, -h, -h, b, g, c);
        PlaceBar(c1, (s - g) - h, -h, g, b, c);
        PlaceBar(c1b, (s - b) - h, -h, b, g, c);
        PlaceBar(c2, -h, (s - b) - h, g, b, c);
        PlaceBar(c2b, -h, (s - g) - h, b, g, c);
        PlaceBar(c3, (s - g) - h, (s - b) - h, g, b, c);
        PlaceBar(c3b, (s - b) - h, (s - g) - h, b, g, c);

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
        // Flips y, because screen coordinates start at the bottom-left and panel coordinates start
        // at the top-left.
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    void Hide()
    {
        // Hide is safe before Build has run, because root may still be null.
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
