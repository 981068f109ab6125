using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the on-canvas hover-info panel: a small always-live readout of what is under the cursor. It has no tool state of its
/// own, only its on/off flag; while on, all painting and selection are refused (PaintInputBlocker.hoverInfoActive) so it can
/// never paint or recolour a model.
///
/// It is built as a child of the runtime UIDocument's root, so it sits above the rest of the document's UI and can float
/// anywhere. The panel is shown at the cursor and is clamped to the document's safe area so it never runs off screen.
///
/// A click on the model pins the panel to that point and selects the mesh there; a click on empty space releases it.
/// </summary>
public class HoverInfoOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public HoverInfoProbe probe;
    public PaintInputBlocker paintInputBlocker;           // while active, nothing under it may paint
    public OrbitCamera orbitCamera;                       // clicks made while navigating do not pin
    public StatusBarController statusBar;                 // optional confirmation line while pinned
    public SubmeshSelectionController submeshSelection;   // click-pins select the pinned mesh
    public ModeController modeController;                 // and switch a visible sidebar to the Meshes list

    public bool show;
    public bool pinned;
    public Vector3 pinnedWorld;
    public int pinnedIndex = -1;              // engine submesh index of the element the panel is pinned to
    [Tooltip("Minimum gap kept between the panel and the edge of the safe area.")]
    public float safeAreaPadding = 4f;

    // Cached overlay elements.
    private VisualElement root;
    private VisualElement body;
    private VisualElement pinMark;
    private VisualElement safeAreaElement;
    private bool built;

    [Tooltip("Pointer offset from the cursor, in panel pixels, so the panel never sits under it.")]
    public float cursorOffsetX = 22f;
    public float cursorOffsetY = 12f;

    private Vector2 lastProbedScreen = new Vector2(float.NaN, float.NaN);
    private bool haveProbed;
    private float sinceRefresh;
    [Tooltip("Pixels of cursor movement before a new probe.")]
    public float moveEpsilon = 0.75f;
    [Tooltip("Re-probe at least this often while the cursor is still.")]
    public float idleRefreshSeconds = 0.25f;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        show = false;
        Build();
        // The blocker flag follows show (false here), so a newly set up overlay does not block
        // painting.
        ApplyInputSuppression();
        Hide();
    }

    private void OnDisable()
    {
        if (paintInputBlocker != null)
        {
            paintInputBlocker.hoverInfoActive = false;
        }
    }

    public void SetEnabled(bool on)
    {
        show = on;
        if (!on)
        {
            Unpin();
            Hide();
        }
        // Forces a fresh probe the next time the panel shows, so it never reuses a report left
        // from before it was turned off.
        haveProbed = false;
        ApplyInputSuppression();
    }

    private void ApplyInputSuppression()
    {
        if (paintInputBlocker != null)
        {
            paintInputBlocker.hoverInfoActive = show;
        }
    }

    /// <summary>Releases the pin. Clicking empty space releases too.</summary>
    public void Unpin()
    {
        pinned = false;
        pinnedIndex = -1;
    }

    private void Build()
    {
        // Build is called from both Initialize and Update. The guard stops a second anchor from
        // being added to the document root.
        if (built)
        {
            return;
        }
        // Leaves built false, so Update tries again on a later frame once the document has a root.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        // A zero-size, fully visible anchor. Every real piece is positioned absolutely inside it with explicit coordinates, so
        // nothing about flexbox alignment or wrapping can push it off screen. Both pieces ignore pointer picking, so the panel
        // never blocks a click that is meant to reach the canvas.
        root = new VisualElement();
        root.name = "hover-info-overlay";
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0f;
        root.style.height = 0f;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;

        // The pin mark, a small X on the point the panel is pinned to. Shown only while pinned.
        pinMark = new VisualElement();
        pinMark.AddToClassList("hover-info-pin");
        pinMark.pickingMode = PickingMode.Ignore;
        pinMark.style.position = Position.Absolute;
        pinMark.style.display = DisplayStyle.None;
        root.Add(pinMark);

        body = new VisualElement();
        body.name = "hover-info-body";
        body.AddToClassList("hover-info-body");
        body.pickingMode = PickingMode.Ignore;
        body.style.position = Position.Absolute;
        root.Add(body);

        // Parented to the document root, not the viewport pane, so the panel can sit over the whole window.
        uiDocument.rootVisualElement.Add(root);
        built = true;
    }

    private void Update()
    {
        // Hide runs every frame while off, so the panel cannot stay visible after show is cleared
        // from outside SetEnabled.
        if (!show)
        {
            Hide();
            return;
        }
        if (!built)
        {
            Build();
            if (!built)
            {
                return;
            }
        }

        IPanel panel = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.panel : null;
        if (panel == null)
        {
            Hide();
            return;
        }
        // Without a pointer (gamepad-only) the cursor sits wherever it was last left, which would just chase the previous spot.
        // Simply hide.
        if (!PointerInput.HasDevice())
        {
            Hide();
            return;
        }
        // Stay hidden while the blocker reports the other tools dormant.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptHoverInfo)
        {
            Hide();
            return;
        }

        Vector2 screen = PointerInput.Position();
        Vector2 cursor = ToPanel(screen);
        // Picking ignores the overlay itself, because every overlay element uses
        // PickingMode.Ignore, so overUI is true only over the document's other UI.
        bool overUI = panel.Pick(cursor) != null;

        // Click-to-pin. Mirrors SubmeshSelectionController's suppression (navigation), and ignores clicks on the UI.
        HandleClick(screen, overUI);

        if (probe == null)
        {
            Hide();
            return;
        }

        if (pinned)
        {
            UpdatePinned();
        }
        else
        {
            UpdateHover(screen, cursor, overUI);
        }
    }

    // ------------------------------------------------------------------ click-to-pin

    private void HandleClick(Vector2 screen, bool overUI)
    {
        if (!PointerInput.WasPressedThisFrame())
        {
            return;
        }
        if (overUI)
        {
            return;   // a click on the document's UI
        }
        if (orbitCamera != null)
        {
            if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
            {
                return;   // that click was navigation, matching SubmeshSelectionController
            }
        }

        if (probe == null)
        {
            return;
        }
        // Probe can succeed with no hit, so both checks are needed. A click that finds no surface
        // falls through to release an existing pin and does nothing otherwise.
        if (probe.Probe(screen) && probe.lastHadHit)
        {
            pinned = true;
            pinnedWorld = probe.lastHit.point;
            pinnedIndex = probe.lastIndex;
            // Setting the timer to the refresh interval makes UpdatePinned re-probe and rebuild on
            // this same frame, so the panel switches to its pinned layout at once.
            sinceRefresh = idleRefreshSeconds;

            // Select the pinned mesh and, if the sidebar is open, switch it to the Meshes list.
            SelectPinnedMesh();

            if (statusBar != null)
            {
                statusBar.SetStatus("Hover info PINNED to " + probe.paintEngine.GetSubmeshDisplayName(pinnedIndex) + " - it stays live while you change settings. Click empty space to release.");
            }
        }
        else if (pinned)
        {
            Unpin();
            if (statusBar != null)
            {
                statusBar.SetStatus("Hover info released.");
            }
        }
    }

    /// <summary>
    /// Selects the pinned mesh in the submesh picker and, when the sidebar is visible, points it at the Meshes list.
    /// </summary>
    private void SelectPinnedMesh()
    {
        // A pin with no valid engine index selects nothing and leaves the sidebar as it was.
        if (pinnedIndex < 0)
        {
            return;
        }
        if (submeshSelection != null)
        {
            submeshSelection.Select(pinnedIndex);
        }
        if (modeController != null && modeController.sidebarVisible)
        {
            modeController.SetMode(ModeController.UIMode.Meshes);
        }
    }

    // ------------------------------------------------------------------ per-frame

    private void UpdateHover(Vector2 screen, Vector2 cursor, bool overUI)
    {
        if (overUI)
        {
            // Over the document's UI it is just in the way.
            Hide();
            return;
        }

        sinceRefresh += Time.unscaledDeltaTime;
        // haveProbed is checked first because lastProbedScreen starts as NaN, and any comparison
        // with NaN is false, so the first frame would never count as moved.
        bool moved = !haveProbed
            || Mathf.Abs(screen.x - lastProbedScreen.x) > moveEpsilon
            || Mathf.Abs(screen.y - lastProbedScreen.y) > moveEpsilon;
        // Re-probe only when the cursor moved or the idle refresh is due; otherwise keep the last answer.
        if (!haveProbed || moved || sinceRefresh >= idleRefreshSeconds)
        {
            bool ok = probe.Probe(screen);
            lastProbedScreen = screen;
            haveProbed = true;
            sinceRefresh = 0f;
            if (!ok)
            {
                Hide();
                return;
            }
            Rebuild(probe.report, false);
        }
        else if (!probe.report.hasHit)
        {
            Hide();
            return;
        }

        if (pinMark != null)
        {
            pinMark.style.display = DisplayStyle.None;
        }
        Place(cursor, false);
    }

    private void UpdatePinned()
    {
        Camera cam = probe.viewCamera;
        if (cam == null)
        {
            Hide();
            return;
        }

        // The saved world point stays fixed; only the screen position tracks it as the camera moves.
        Vector3 sp = cam.WorldToScreenPoint(pinnedWorld);
        // A point at or behind the camera plane gives z <= 0 and its x/y would be mirrored, so the
        // panel hides rather than placing it at a wrong spot.
        if (sp.z <= 0f)
        {
            Hide();
            return;
        }

        sinceRefresh += Time.unscaledDeltaTime;
        if (sinceRefresh >= idleRefreshSeconds)
        {
            sinceRefresh = 0f;
            // Re-probe at the projected position so the readout stays live on a still camera.
            if (!probe.Probe(new Vector2(sp.x, sp.y)))
            {
                Hide();
                return;
            }
            Rebuild(probe.report, true);
        }
        else if (!probe.report.hasHit)
        {
            Hide();
            return;
        }

        Vector2 p = ToPanel(new Vector2(sp.x, sp.y));
        if (pinMark != null)
        {
            pinMark.style.display = DisplayStyle.Flex;
        }
        Place(p, true);
    }

    /// <summary>Screen pixels to document panel pixels. Y is flipped: PointerInput is bottom-left origin, the panel top-left.</summary>
    private Vector2 ToPanel(Vector2 screen)
    {
        // Screen.height - y turns the bottom-left origin into top-left before ScreenToPanel
        // applies the panel's scale.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    private void Rebuild(HoverInfoReport r, bool isPinned)
    {
        // The body is rebuilt from scratch on every probe. Its cost depends on how often probing
        // happens, which is kept low by moveEpsilon and idleRefreshSeconds.
        body.Clear();

        if (isPinned)
        {
            Label note = new Label("PINNED - click empty space to release");
            note.AddToClassList("hover-info-pinned-note");
            note.pickingMode = PickingMode.Ignore;
            body.Add(note);
        }

        for (int i = 0; i < r.rows.Count; i++)
        {
            HoverInfoReport.Row row = r.rows[i];
            if (string.IsNullOrEmpty(row.label))
            {
                if (string.IsNullOrEmpty(row.value))
                {
                    VisualElement gap = new VisualElement();
                    gap.AddToClassList("hover-info-gap");
                    gap.pickingMode = PickingMode.Ignore;
                    body.Add(gap);
                }
                else
                {
                    // A heading line: text with no label beside it, drawn distinct.
                    Label head = new Label(row.value);
                    head.AddToClassList("hover-info-heading");
                    head.pickingMode = PickingMode.Ignore;
                    body.Add(head);
                }
            }
            else
            {
                VisualElement rowElement = new VisualElement();
                rowElement.AddToClassList("hover-info-row");
                rowElement.pickingMode = PickingMode.Ignore;

                Label key = new Label(row.label);
                key.AddToClassList("hover-info-key");
                key.pickingMode = PickingMode.Ignore;

                Label value = new Label(row.value);
                value.AddToClassList("hover-info-value");
                if (row.warn)
                {
                    value.AddToClassList("hover-info-warn");
                }
                value.pickingMode = PickingMode.Ignore;

                rowElement.Add(key);
                rowElement.Add(value);
                body.Add(rowElement);
            }
        }
    }

    /// <summary>
    /// Positions the panel at the anchor (cursor for a hover, the pin's projected position for a pinned panel), flipped away
    /// from the edge it would overflow, then clamped to the safe area.
    /// </summary>
    private void Place(Vector2 anchor, bool isPinned)
    {
        // The pinned note, when present, is always the first row.
        if (isPinned)
        {
            // Place can run on a frame with no re-probe, right after a pin, while the body still
            // holds hover rows. Rebuilding here makes sure the pinned note is shown from the first
            // pinned frame.
            if (body.childCount == 0 || !body[0].ClassListContains("hover-info-pinned-note"))
            {
                Rebuild(probe.report, true);
            }
        }

        root.style.left = anchor.x;
        root.style.top = anchor.y;
        root.style.display = DisplayStyle.Flex;

        // Size is only resolved once the frame has laid it out; until then assume zero and let the next frame correct it.
        float w = body.resolvedStyle.width;
        float h = body.resolvedStyle.height;
        // resolvedStyle is NaN before the first layout. With zero size the clamp still uses the
        // anchor, and the next frame corrects it.
        if (float.IsNaN(w)) w = 0f;
        if (float.IsNaN(h)) h = 0f;

        Rect safe = SafeArea();

        // Prefer right-and-below the anchor. Flip to the opposite side on overflow, then clamp so it can never be partially
        // cut off.
        float ox = cursorOffsetX;
        if (anchor.x + ox + w > safe.xMax)
        {
            ox = -(w + cursorOffsetX);
        }
        // Clamp after the flip: a flipped panel wider than the gap left of the anchor would start
        // before safe.xMin, so ClampSpan pulls it back in. Example: anchor.x 50, w 200, offset 22,
        // safe 4..300 gives 50+22+200 > 300, so ox = -222, start -172, clamped to 4, ox = -46.
        ox = ClampSpan(anchor.x + ox, w, safe.xMin, safe.xMax) - anchor.x;

        // Vertically there is no flip, only the clamp, so near the bottom edge the panel slides up
        // over the anchor instead of jumping above it.
        float oy = cursorOffsetY;
        oy = ClampSpan(anchor.y + oy, h, safe.yMin, safe.yMax) - anchor.y;

        body.style.left = ox;
        body.style.top = oy;
    }

    /// <summary>
    /// The document's safe area, in document pixels, inset by a few pixels: the viewport overlay's bounds when found, else the
    /// whole document. Never NaN.
    /// </summary>
    private Rect SafeArea()
    {
        VisualElement rootElement = uiDocument.rootVisualElement;
        // The cached element is looked up again once it has left its panel, for example after the
        // document's UI is rebuilt.
        if (safeAreaElement == null || safeAreaElement.panel == null)
        {
            safeAreaElement = rootElement.Q<VisualElement>("viewport-overlay");
        }

        Rect r = (safeAreaElement != null ? safeAreaElement : rootElement).worldBound;
        // A size of 1 px or less, or NaN, means the element has not been laid out. It falls back
        // to the whole document instead of clamping into a degenerate rect.
        if (float.IsNaN(r.width) || float.IsNaN(r.height) || r.width <= 1f || r.height <= 1f)
        {
            r = rootElement.worldBound;
            if (float.IsNaN(r.width) || r.width <= 1f)
            {
                // No layout yet this frame (a pinned panel can be projected before the first UI layout). An unclamped panel for
                // one frame is harmless; a NaN clamp would place it at (NaN,NaN), which must never happen.
                return new Rect(0f, 0f, 10000f, 10000f);
            }
        }

        float pad = safeAreaPadding;
        // Padding is applied only when the area is more than twice the padding in both directions,
        // so the rect never gets a negative size.
        if (r.width > pad * 2f && r.height > pad * 2f)
        {
            r = new Rect(r.xMin + pad, r.yMin + pad, r.width - pad * 2f, r.height - pad * 2f);
        }
        return r;
    }

    /// <summary>Shifts a span of length <paramref name="len"/> so it lies within [min,max]; when it cannot fit, pins it to min.</summary>
    private static float ClampSpan(float start, float len, float min, float max)
    {
        // The max test comes before the min test, so a span longer than max - min ends up at min,
        // leaving its start visible.
        if (start + len > max) start = max - len;
        if (start < min) start = min;
        return start;
    }

    public void Hide()
    {
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
        }
    }
}
