using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// On-screen aiming reticle for the DODGE &amp; BURN tool: a hairline RING around the brush's
/// footprint, with four hairline ARMS outside it forming a '+'.
///
/// THe RING is one absolutely-positioned VisualElement with every border radius set to half its
/// size, which renders as a circular outline. The ARMS are plain boxes without a radius.
///
/// The ring's radius is measured by raycasting the pointer against
/// <see cref="OrientationGizmo.PaintRaycastMask"/> and projecting the brush radius
/// (<see cref="DecalSettings.radius"/>) to the screen. When the raycast misses, the last
/// measured radius is reused. The arm gap is a fixed pixel distance.
///
/// Shown only while the tool is active, the reticle option is on, tools are not dormant, a
/// pointer device exists, and the pointer is not over UI.
///
/// This script creates and modifies only its own element tree, appended last to the document
/// root.
/// </summary>
public class DodgeBurnCursorOverlay : MonoBehaviour
{
    // ---- DESIGN CONSTANTS (PIXELS) ----
    /// <summary>Length of each of the four arms, in pixels.</summary>
    public float armLength = 8f;
    /// <summary>Stroke width of ring and arms, in pixels.</summary>
    public float thickness = 1.5f;
    /// <summary>Gap between the reticle centre offset and the inner end of each arm, in pixels.</summary>
    public float gap = 3f;
    /// <summary>Floor for a measured ring radius, in pixels.</summary>
    public float minCircleRadius = 5f;
    /// <summary>Ceiling for a measured ring radius, in pixels.</summary>
    public float maxCircleRadius = 600f;

    /// <summary>@brief Draw the aiming reticle. Flip it at run time through
    /// <see cref="SetReticleEnabled"/>.</summary>
    public bool showReticle = true;

    public DodgeBurnBrushController dodgeBurnBrush;
    /// <summary>Camera that raycasts for a model hit. Autofilled to Camera.main if unset.</summary>
    public Camera viewCamera;
    /// <summary>Live size the ring MEASURES into. Same DecalSettings.radius the painting raycast uses.</summary>
    public DecalSettings brushSettings;
    /// <summary>Hides the reticle while tools are dormant. Absent is treated as clear.</summary>
    public PaintInputBlocker paintInputBlocker;
    /// <summary>Supplies the accent colour for the ring and the arms.</summary>
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement root;          // absolutely-positioned, 0x0, pickingMode Ignore
    VisualElement ring;          // the circle - the ONLY border-radius user
    VisualElement left, right, up, down;   // the four arms - plain boxes, no radius
    bool built, pressStartedOverUI;

    /// <summary>Hands over the UI document and reads the user's stored reticle preference as the
    /// starting state.</summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The stored preference wins over the inspector value of showReticle, because it is read
        // after the field initializer.
        showReticle = UserPreferences.GetBrushReticle(true);
        // Build may return without building if the document has no visual tree yet; Update calls
        // Build again every frame until it succeeds.
        Build();
    }

    /// <summary>@brief Turn the reticle on or off at run time. Turning it off hides at once rather
    /// than waiting for the next Update.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    /// <summary>Creates the reticle tree. Idempotent via <see cref="built"/>, and a no-op until the
    /// document and its visual tree exist - Update retries.</summary>
    void Build()
    {
        // Every guard returns before anything is created, so a failed attempt leaves no partial
        // tree behind and a later attempt starts clean.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement v = uiDocument.rootVisualElement;

        // A 0x0 overflow:Visible box with Picking.Ignore whose children are absolute at panel-pixel
        // coordinates. Appended LAST, so it paints above the rest of the hierarchy.
        root = new VisualElement();
        // Ignore keeps the reticle out of panel.Pick in Update, so the cursor never counts as UI
        // under its own pointer.
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        // With a 0x0 box, the ring and arms sit at negative offsets outside its bounds, so
        // overflow must stay Visible or they would be clipped.
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;   // drop from layout until we have a measurement
        v.Add(root);

        // THE RING: a plain absolutely-positioned box; its radii and border are set in Place.
        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        // THE ARMS: plain boxes.
        left = MakeBar();
        right = MakeBar();
        up = MakeBar();
        down = MakeBar();

        // Set only after all four arms exist, so Place never runs against a half-built tree.
        built = true;
        Hide();   // nothing until a radius has been measured
    }

    /// <summary>One reticle arm: a plain absolutely-positioned box in the reticle's own layer.</summary>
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
        if (!built) Build();
        if (!built) return;

        // Reticle option off: draw nothing, leave the measurement alone.
        if (!showReticle) { Hide(); return; }

        // The checks run cheapest first, and every exit calls Hide without touching
        // lastRadiusPanel, so the ring reappears at its previous size.
        if (dodgeBurnBrush == null || !dodgeBurnBrush.dodgeBurnActive)
        { Hide(); return; }                                  // not this tool -> no ring
        // Dormant tools: hide even while aiming at the mesh.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        { Hide(); return; }
        if (!PointerInput.HasDevice())
        { Hide(); return; }                                  // no pointer -> clear, leave the last measurement

        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 scr = PointerInput.Position();   // screen pixels
        // The pick test and the placement both use this panel-space point; the raw screen point is
        // kept only for the raycast.
        Vector2 panelPos = ToPanel(scr);

        // Picking is the UI reject test. A press that STARTED over a control stays blocked for
        // its whole drag.
        bool over = panel.Pick(panelPos) != null;
        bool down = PointerInput.IsPressed();
        // The press origin is latched only on the first frame of the press, so dragging off a
        // control onto the model keeps it hidden.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = over;
        // Releasing clears the latch, so the next press is judged fresh.
        if (!down) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }

        // Over UI with no button held: clear. With a button held the reticle keeps drawing.
        if (!down && over) { Hide(); return; }

        // The lookup repeats each frame while no theme exists; the colour falls back to the fixed
        // cyan until one is found.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        float radiusPx;
        // The return value is ignored on purpose: on a miss radiusPx already holds
        // lastRadiusPanel, so the ring keeps its size.
        TryScreenRadius(scr, out radiusPx);
        Place(panelPos, radiusPx, c);
    }

    /// <summary>Positions the ring on its clamped radius and lays the four arms around the
    /// centre as a '+'.</summary>
    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The clamp also applies to the 40 px fallback and to remembered radii, so the ring stays
        // within 5 to 600 px whatever is measured.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = 2f * r;
        IStyle rs = ring.style;
        rs.left = -r;        // centre the diameter on the root origin
        rs.top = -r;
        rs.width = d;
        rs.height = d;
        // A radius of half the side on all four corners turns the square into a circle; for
        // example r = 20 gives a 40x40 box with 20 px corners.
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

        // THE ARMS: each one is `armLength` long and starts `gap` from the centre along its axis.
        float stroke = thickness;
        // The horizontal arms are centred on the axis by offsetting half the stroke; with gap 3
        // and armLength 8 the left arm covers x from -11 to -3.
        PlaceBar(left, -gap - armLength, -stroke * 0.5f, armLength, stroke, c);
        PlaceBar(right, gap, -stroke * 0.5f, armLength, stroke, c);
        PlaceBar(up, -stroke * 0.5f, -gap - armLength, stroke, armLength, c);
        PlaceBar(down, -stroke * 0.5f, gap, stroke, armLength, c);

        // The root is only shown here, after a full layout, so a stale layout is never shown for a
        // frame.
        root.style.display = DisplayStyle.Flex;
    }

    /// <summary>Places one arm: an absolutely-positioned box in the root's pixel space,
    /// filled with the arm colour.</summary>
    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        IStyle s = e.style;
        s.left = x;
        s.top = y;
        s.width = w;
        s.height = h;
        s.backgroundColor = c;
    }

    /// <summary>@brief Window pixels -> panel pixels, via the runtime panel's own ScreenToPanel.</summary>
    /// <remarks>
    /// Unity screen pixels are BOTTOM-left; the panel's space is TOP-left.
    /// </remarks>
    Vector2 ToPanel(Vector2 screen)
    {
        // The y flip has to happen before ScreenToPanel, which expects top-left origin pixels; for
        // example y = 100 on a 1080 px screen becomes 980.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    /// <summary>@brief Measures the reticle ring's screen-space radius at <paramref name="screenPos"/>,
    /// in panel pixels.</summary>
    /// <remarks>
    /// Raycasts the model under the pointer, then projects the hit point and a point one brush
    /// radius along the camera's RIGHT vector with Camera.WorldToScreenPoint, and takes their
    /// distance in panel space. Returns false when there is no camera or no hit; the output then
    /// holds the last good radius.
    /// </remarks>
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        // The output is seeded first, so both false returns still hand back a usable radius.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
            return false;

        // The brush value is treated as the world distance to the ring edge; 0.25 is used when no
        // settings object is assigned.
        float diameterWorld = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centerScr = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting along the camera's right vector keeps the edge point in a plane facing the
        // camera, so the projected distance does not shrink with the surface's tilt.
        Vector3 edgeScr = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * diameterWorld);
        Vector2 a = ToPanel(new Vector2(centerScr.x, centerScr.y));
        Vector2 b = ToPanel(new Vector2(edgeScr.x, edgeScr.y));

        // The floor here stops a zero-radius brush from storing a vanishing radius; Place clamps
        // again against both bounds.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(a, b));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }

    /// <summary>Last good panel-space radius, held across frames where the raycast misses. The
    /// initial value is the fallback before any hit.</summary>
    float lastRadiusPanel = 40f;
}
