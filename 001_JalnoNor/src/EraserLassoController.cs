using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Freehand lasso eraser. The loop is captured in screen space while the primary button
/// is held and drawn through a Painter2D generateVisualContent overlay. While drawing, the
/// region erase inside the loop is previewed; on release it is committed through
/// LayerManager.CommitRegionErase. Escape, a busy camera or losing the tool cancels it.
///
/// While ARMED (lassoMode on and the eraser tool current) it claims the shared paint-tool
/// gate (paintInputBlocker.eraserLassoActive) and suppresses plain left-button orbiting.
/// </summary>
public class EraserLassoController : MonoBehaviour
{
    public AppManager appManager;
    public ToolsPanel toolsPanel;
    public LayerManager layerManager;
    public DecalSettings settings;
    public BrushAngleCutoff brushAngle;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;              // supplies the loop's accent colour
    public UIDocument uiDocument;                // overlay host
    public bool lassoMode;

    public float minPointSpacing = 4f;           // screen px between sampled points
    public Color loopColor = new Color(0.2f, 0.85f, 0.95f, 1f);   // lasso geometry (overlay only)
    public float loopWidth = 1.5f;               // Painter2D draw-space px
    // featherPx is passed through to the region erase; paintThrough is passed inverted.
    public float featherPx = 0f;
    public bool paintThrough;

    readonly List<Vector2> capture = new List<Vector2>();    // current loop, screen space
    readonly List<Vector2> poly = new List<Vector2>();       // downsampled loop, screen px
    bool drawing;
    bool ownsBlockerFlag;
    bool builtUI;
    VisualElement overlay;        // lasso overlay (loop only — no dim/cutout, no handles)

    public bool LassoArmed => lassoMode && toolsPanel != null && toolsPanel.CurrentTool == "eraser";

    public bool Drawing => drawing;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null) viewCamera = Camera.main;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    void OnDisable()
    {
        AbortStroke();
        SetBlockerFlag(false);
    }

    void Update()
    {
        if (!builtUI) { TryBuildUI(); if (!builtUI) return; }

        bool armed = LassoArmed;
        SetBlockerFlag(armed);
        // Orbit suppression is only touched while this controller holds the gate, so with no
        // blocker present the orbit camera's setting is left alone.
        if (orbitCamera != null && ownsBlockerFlag)
            orbitCamera.suppressPlainLeftRotate = armed;
        if (!armed) { AbortStroke(); return; }

        // Paint tools are off while dormant.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { AbortStroke(); return; }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) { AbortStroke(); return; }
        if (layerManager == null) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        // Escape cancels an in-progress loop without committing.
        var kb = Keyboard.current;
        if (drawing && kb != null && kb.escapeKey.wasPressedThisFrame) { AbortStroke(); return; }

        Vector2 pos = PointerInput.Position();
        bool primaryHeld = PointerInput.IsPressed();
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating ||
                                                  orbitCamera.isRecentering ||
                                                  orbitCamera.paintSuppressedByNav);

        // A fresh press always goes through BeginStroke, even mid-stroke, so the guards there
        // decide whether a new loop starts.
        if (PointerInput.WasPressedThisFrame())
        {
            BeginStroke(pos, cameraBusy);
        }
        else if (drawing && primaryHeld)
        {
            // A camera move mid-drag discards the loop, since the screen-space polygon no longer
            // matches the view it was drawn over.
            if (cameraBusy) { AbortStroke(); return; }
            ContinueStroke(pos);
        }
        else if (drawing && !primaryHeld)
        {
            EndStroke(pos);
        }
    }

    // ---- stroke lifecycle ----------------------------------------------------------------

    void BeginStroke(Vector2 pos, bool cameraBusy)
    {
        // Guards are checked before BeginRegionErase, so a rejected press never opens a region
        // erase that would need cancelling.
        if (cameraBusy) return;                  // nav owns this press
        if (IsPointerOverUI(pos)) return;        // starting on a panel does not start a loop
        if (NavModifierHeld()) return;           // Alt/Cmd chords always orbit/pan, even if armed
        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos)) return;  // auto-rotate band

        capture.Clear();
        capture.Add(pos);
        drawing = true;
        layerManager.BeginRegionErase();
        RequestRepaint();
    }

    void ContinueStroke(Vector2 pos)
    {
        // A new sample needs at least minPointSpacing screen pixels of travel; a stationary
        // pointer adds nothing, so the preview reruns on the same polygon.
        if (capture.Count == 0 || Vector2.Distance(capture[capture.Count - 1], pos) >= minPointSpacing)
            capture.Add(pos);
        if (BuildPoly()) ApplyErase(commit: false);
        RequestRepaint();
    }

    void EndStroke(Vector2 pos)
    {
        // Uses a much finer threshold than minPointSpacing so the release point is still recorded
        // unless it lands within half a pixel of the last sample.
        if (capture.Count == 0 || Vector2.Distance(capture[capture.Count - 1], pos) >= 0.5f)
            capture.Add(pos);
        // Every begun region erase ends in exactly one commit or cancel, so none stays open after
        // release.
        if (BuildPoly()) ApplyErase(commit: true);
        else layerManager.CancelRegionErase();   // degenerate loop — nothing recorded
        drawing = false;
        capture.Clear();
        poly.Clear();
        RequestRepaint();
    }

    /// Cancel an in-progress stroke without committing (Escape / losing the tool mid-drag).
    public void AbortStroke()
    {
        // Runs every frame while disarmed, so it also cancels a region erase left in progress when
        // no stroke is active.
        if (!drawing)
        {
            // Drop any region erase still left in progress while not drawing.
            if (layerManager != null && layerManager.RegionEraseInProgress)
                layerManager.CancelRegionErase();
            return;
        }
        drawing = false;
        capture.Clear();
        poly.Clear();
        if (layerManager != null) layerManager.CancelRegionErase();
        RequestRepaint();
    }

    // ---- polygon + erase ------------------------------------------------------------------

    bool BuildPoly()
    {
        poly.Clear();
        // Fewer than three points cannot enclose an area; returning false makes EndStroke cancel
        // instead of commit.
        if (capture.Count < 3) return false;
        DownsampleInto(capture, poly, 256);
        return poly.Count >= 3;
    }

    void ApplyErase(bool commit)
    {
        // The matrices are taken at apply time, so preview and commit use the camera as it is in
        // that frame.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Vector3 viewDir = viewCamera.transform.forward;
        // Without a BrushAngleCutoff the cutoff cosine is 0, which corresponds to a 90° limit.
        float maxAngleCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        float eraseOpacity = settings != null ? Mathf.Clamp01(settings.opacity) : 1f;
        // The region erase takes the opposite sense of paintThrough, so the flag is inverted here.
        bool notPaintThrough = !paintThrough;
        if (commit)
        {
            layerManager.CommitRegionErase(poly, vp, viewCamera.pixelRect, viewDir, maxAngleCos,
                                           -viewDir, eraseOpacity, featherPx,
                                           false, notPaintThrough,
                                           UserPreferences.GetAutoSeamFix(true));
        }
        else
        {
            layerManager.PreviewRegionErase(poly, vp, viewCamera.pixelRect, viewDir, maxAngleCos,
                                            -viewDir, eraseOpacity, featherPx,
                                            false, notPaintThrough);
        }
    }

    // ---- UI blocker lockout ----------------------------------------------------------------

    /// Claims/releases the SHARED paint-tool gate. Only ever releases a claim it made.
    void SetBlockerFlag(bool on)
    {
        if (paintInputBlocker == null) return;
        // Writes the shared flag only when this controller's claim changes, so a flag set by
        // another owner is never cleared by a controller that never claimed it.
        if (ownsBlockerFlag == on) return;
        paintInputBlocker.eraserLassoActive = on;
        // Releasing the claim also restores plain left-button orbiting, since Update only writes
        // that setting while it holds the claim.
        if (!on && orbitCamera != null) orbitCamera.suppressPlainLeftRotate = false;
        ownsBlockerFlag = on;
    }

    // ---- visual --------------------------------------------------------------------------

    void TryBuildUI()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;
        var root = uiDocument.rootVisualElement;
        // Panel-space conversion and picking need an attached panel, so building waits until the
        // panel exists and retries on a later frame.
        if (root == null || root.panel == null) return;   // panel not ready yet
        if (paintInputBlocker == null)
            paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true);
        // Called every frame before the UI is built, so missing references are looked up here; a
        // failed lookup leaves the field null and the guarded paths below skip it.
        if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Full-screen overlay added to the document root. No dim, no selection cutout,
        // no handles — just the loop.
        overlay = new VisualElement();
        overlay.name = "eraser-lasso-overlay";
        // Ignoring picks keeps the full-screen overlay from counting as UI in IsPointerOverUI and
        // from swallowing pointer events.
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;  overlay.style.top = 0f;
        overlay.style.right = 0f; overlay.style.bottom = 0f;
        overlay.generateVisualContent += OnGenerateVisualContent;
        root.Add(overlay);
        builtUI = true;
    }

    /// Draws the captured loop as a closed solid stroke in the theme accent colour.
    void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        if (!drawing || capture.Count < 2) return;
        var p = ctx.painter2D;
        // The theme accent takes precedence; loopColor is only used when no UIThemeController is
        // found.
        Color c = theme != null ? theme.GetAccent() : loopColor;
        p.strokeColor = c;
        p.lineWidth = loopWidth;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
        p.BeginPath();
        p.MoveTo(ScreenToPanel(capture[0]));
        for (int i = 1; i < capture.Count; i++) p.LineTo(ScreenToPanel(capture[i]));
        p.ClosePath();
        p.Stroke();
    }

    void RequestRepaint()
    {
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    // ---- helpers ---------------------------------------------------------------------------

    static void DownsampleInto(List<Vector2> src, List<Vector2> dst, int max)
    {
        // Short loops are copied unchanged, so the polygon handed to the erase has at most 256
        // vertices however long the drag lasts.
        if (src.Count <= max) { dst.AddRange(src); return; }
        for (int i = 0; i < max; i++)
        {
            // Spreads max samples evenly over the whole loop and always keeps the first and last
            // points; for example 1000 points sampled to 256 take roughly every fourth point, with
            // index 255 mapping to 999.
            int j = Mathf.Min(src.Count - 1,
                Mathf.RoundToInt(i * (float)(src.Count - 1) / (max - 1)));
            dst.Add(src[j]);
        }
    }

    bool NavModifierHeld()
    {
        var kb = Keyboard.current;
        if (kb == null) return false;
        return kb.leftAltKey.isPressed || kb.rightAltKey.isPressed ||
               kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        return panel.Pick(ScreenToPanel(screenPos)) != null;
    }

    Vector2 ScreenToPanel(Vector2 screenPos)
    {
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
    }
}
