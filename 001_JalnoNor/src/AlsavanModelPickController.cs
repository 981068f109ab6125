using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Second half of the Alsavan resize: click the SAME two spots on the 3D model
/// that were marked as the target in the photo. The scale factor is their real
/// length divided by their length here, so the model gets sized BY THE PHOTO.
///
/// While armed, PaintInputBlocker.alsavanPickActive is raised so the clicks are
/// used as measurement picks rather than paint strokes.
///
/// The two picked points are also drawn on the model: a UI-toolkit layer over the
/// viewport shows amber dots with the segment between them, projected every frame
/// so they stay on the same spots while orbiting. They show while the Alsavan tool
/// is open with model points set.
/// </summary>
public class AlsavanModelPickController : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public SubmeshVisibilityController submeshVisibility;
    public PaintInputBlocker inputBlocker;
    public StatusBarController statusBar;
    public AlsavanMeasurement measurement;
    public ToolsPanel toolsPanel;

    /// <summary>Side length of the cross-hair cursor in pixels.</summary>
    public int cursorPixels = 48;
    private Texture2D cursorTex;
    private Vector2 cursorHotspot;

    public bool pickActive;

    /// <summary>0 = next pick sets model point A, 1 = model point B.</summary>
    public int pickIndex;

    // --- model pick dot overlay ---
    private VisualElement markerLayer;
    private bool markersShown;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        BuildCursorTexture();
        BuildMarkerLayer();
    }

    public void ToggleArmed()
    {
        if (pickActive) Disarm(); else Arm();
    }

    /// <summary>Continues with point B when only point A is set; otherwise drops
    /// any old model points first so the next two clicks define the ruler.</summary>
    public void Arm()
    {
        pickActive = true;
        // When point A was picked on an earlier arm and B is still missing, arming resumes at B;
        // in every other case the next click restarts at A.
        pickIndex = (measurement != null && measurement.hasModelA && !measurement.hasModelB) ? 1 : 0;
        // Clearing before the first click means a stale B can never pair with a fresh A.
        if (pickIndex == 0 && measurement != null) measurement.ClearModelPoints();
        if (inputBlocker != null) inputBlocker.alsavanPickActive = true;
        ApplyCursor(true);
        Status();
    }

    public void Disarm()
    {
        pickActive = false;
        if (inputBlocker != null) inputBlocker.alsavanPickActive = false;
        ApplyCursor(false);
    }

    void Update()
    {
        // runs always, picking or not: shows or hides the dot overlay and
        // repaints it while it is visible.
        RefreshMarkers();

        // The overlay refresh above must run before this early return, otherwise dots would freeze
        // or stay visible after disarming.
        if (!pickActive) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        // Picking only reacts to a fresh press, so holding the button or dragging never records a
        // second point.
        if (!PointerInput.HasDevice()) return;

        if (!PointerInput.WasPressedThisFrame()) return;
        Vector2 mousePos = PointerInput.Position();
        // Presses that start an orbit, a recenter or a navigation gesture, or land on UI, are
        // ignored without disarming, so the user can still move the view while armed.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav
            || orbitCamera.IsInMagicArea(mousePos) || IsPointerOverUI(mousePos)) return;

        Ray ray = viewCamera.ScreenPointToRay(mousePos);
        // Using the paint raycast mask means a pick hits exactly what a paint stroke would hit.
        int finalMask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        // RaycastVisible is preferred so hidden submeshes cannot be picked through.
        bool hitSomething = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, finalMask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, finalMask);
        if (!hitSomething)
        {
            Disarm();   // missed the model: cancel rather than trap the user in pick mode
            if (statusBar != null) statusBar.SetStatus("Alsavan: pick cancelled.");
            return;
        }

        RecordPick(hit);
    }

    /// <summary>
    /// Converts the hit point into the local space of the measured model's root
    /// (via the hit collider's transform) and hands it to the measurement together
    /// with the world-space hit point.
    /// </summary>
    private void RecordPick(RaycastHit hit)
    {
        if (measurement == null) { Disarm(); return; }
        GameObject model = measurement.CurrentRoot();
        Transform from = hit.collider != null ? hit.collider.transform : null;
        Vector3 hitLocal;
        if (model != null && from != null)
        {
            // The point goes into the hit collider's local space and then, through the world
            // matrix, into the model root's space, so the stored point follows the root when the
            // model is moved.
            Vector3 cur = from.InverseTransformPoint(hit.point);
            hitLocal = (model.transform.worldToLocalMatrix * from.localToWorldMatrix).MultiplyPoint3x4(cur);
        }
        else
        {
            // Without a model root or collider, the world point itself is stored as the local
            // point.
            hitLocal = hit.point;
        }

        measurement.SetModelPoint(pickIndex, hitLocal, hit.point);
        // After A the controller stays armed for B; after B it disarms, so exactly two clicks
        // define the span.
        if (pickIndex == 0)
        {
            pickIndex = 1;
            Status();
        }
        else
        {
            Disarm();
            if (statusBar != null)
            {
                float span = measurement.ModelSpan();
                statusBar.SetStatus("Alsavan: model span picked (" + span.ToString("0.####")
                    + " units).");
            }
        }
    }

    private void Status()
    {
        if (statusBar == null) return;
        statusBar.SetStatus(pickIndex == 0
            ? "Alsavan: click the FIRST point on the model - the same spot you marked first in the photo."
            : "Alsavan: click the SECOND point on the model.");
    }

    // ------------------------------------------------- model pick dot overlay

    /// <summary>A pick-through UI element stretched over viewport-overlay that
    /// paints the two picked points as amber dots plus the segment between them,
    /// refreshed every frame so the dots track the model through orbiting.</summary>
    private void BuildMarkerLayer()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement overlay = uiDocument.rootVisualElement.Q("viewport-overlay");
        if (overlay == null) return;
        markerLayer = new VisualElement();
        markerLayer.name = "alsavan-model-markers";
        markerLayer.pickingMode = PickingMode.Ignore;   // never eats the model picks
        markerLayer.style.position = Position.Absolute;
        markerLayer.style.left = 0f; markerLayer.style.top = 0f;
        markerLayer.style.right = 0f; markerLayer.style.bottom = 0f;
        markerLayer.generateVisualContent += DrawMarkers;
        markerLayer.style.display = DisplayStyle.None;
        overlay.Add(markerLayer);
    }

    private void RefreshMarkers()
    {
        if (markerLayer == null) return;
        // Dots show only when the Alsavan tool is active and at least one model point exists.
        bool wanted = toolsPanel != null && toolsPanel.CurrentTool == "alsavan"
                      && measurement != null && (measurement.hasModelA || measurement.hasModelB)
                      // hidden while the PhotoMesh shortcut supplies the model points
                      && !measurement.PhotoMeshShortcutActive();
        // The display style is written only when visibility changes; the repaint below runs every
        // visible frame because orbiting moves the projected points.
        if (wanted != markersShown)
        {
            markersShown = wanted;
            markerLayer.style.display = wanted ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (wanted) markerLayer.MarkDirtyRepaint();
    }

    private void DrawMarkers(MeshGenerationContext ctx)
    {
        if (measurement == null || viewCamera == null || markerLayer == null) return;
        Painter2D p = ctx.painter2D;
        Vector2 a = Vector2.zero, b = Vector2.zero;
        bool ok = measurement.hasModelA && WorldToLayer(measurement.modelWorldA, out a);
        bool ok2 = measurement.hasModelB && WorldToLayer(measurement.modelWorldB, out b);
        // With one point set, only that dot is drawn and no segment.
        if (!ok && !ok2) return;

        Color amber = new Color(1f, 0.81f, 0.42f, 0.9f);
        if (ok && ok2)
        {
            // the span the scale factor is computed from
            p.strokeColor = amber;
            p.lineWidth = 2f;
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }
        if (ok) DrawDot(p, a, amber);
        if (ok2) DrawDot(p, b, amber);
    }

    private void DrawDot(Painter2D p, Vector2 at, Color color)
    {
        // The 6 px dark disc under the 4 px amber disc leaves a 2 px outline.
        p.fillColor = new Color(0f, 0f, 0f, 0.65f);     // dark ring so it reads over any model
        p.BeginPath();
        p.Arc(at, 6f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.Fill();
        p.fillColor = color;
        p.BeginPath();
        p.Arc(at, 4f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
        p.Fill();
    }

    private bool WorldToLayer(Vector3 world, out Vector2 local)
    {
        local = Vector2.zero;
        Vector3 sp = viewCamera.WorldToScreenPoint(world);
        // Points behind the camera are skipped, since their projection would land mirrored on
        // screen.
        if (sp.z <= 0f) return false;                   // behind the camera
        IPanel panel = markerLayer.panel;
        if (panel == null) return false;
        // Screen space has its origin at the bottom left while the panel has it at the top left,
        // so y is flipped before ScreenToPanel.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(sp.x, Screen.height - sp.y));
        local = markerLayer.WorldToLocal(panelPos);
        return true;
    }

    private void ApplyCursor(bool on)
    {
        if (on && cursorTex != null)
            UnityEngine.Cursor.SetCursor(cursorTex, cursorHotspot, CursorMode.ForceSoftware);
        else
            UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    /// <summary>Cross-hair cursor: a ring, a centre dot and four ticks, white with
    /// a dark outline.</summary>
    private void BuildCursorTexture()
    {
        // Size is clamped to at least 16 px so the ring, ticks and outline stay readable.
        int size = Mathf.Max(16, cursorPixels);
        cursorTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        cursorTex.filterMode = FilterMode.Bilinear;
        cursorHotspot = new Vector2(size * 0.5f, size * 0.5f);

        // The centre sits between pixels, so with size 48 it is 23.5 and the ring is symmetric.
        float center = (size - 1) * 0.5f;
        float rCircle = size * 0.30f;
        float strokeHalf = Mathf.Max(1f, size * 0.028f);
        float dotR = size * 0.06f;
        // Ticks start 0.05 of the size outside the ring and end at 0.46 of it; with size 48 that
        // is radius 16.8 to 22.08.
        float ringInner = rCircle + size * 0.05f;
        float ringOuter = size * 0.46f;
        float lineWidthHalf = Mathf.Max(1f, size * 0.028f);

        bool[] isWhite = new bool[size * size];
        var px = new Color32[size * size];
        Color32 clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool inFill = false;
                if (Mathf.Abs(r - rCircle) <= strokeHalf) inFill = true;
                else if (r <= dotR) inFill = true;
                else if (Mathf.Abs(dx) <= lineWidthHalf && r >= ringInner && r <= ringOuter) inFill = true;
                else if (Mathf.Abs(dy) <= lineWidthHalf && r >= ringInner && r <= ringOuter) inFill = true;
                isWhite[y * size + x] = inFill;
                px[y * size + x] = clear;
            }
        }

        Color32 black = new Color32(0, 0, 0, 170);
        Color32 white = new Color32(255, 255, 255, 255);
        // The outline pass reads isWhite for all neighbours before the white pass writes, so every
        // black pixel touches white within one pixel.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!isWhite[y * size + x] && NearWhite(isWhite, size, x, y))
                    px[y * size + x] = black;
        for (int i = 0; i < px.Length; i++)
            if (isWhite[i]) px[i] = white;

        cursorTex.SetPixels32(px);
        // Apply without mipmaps keeps the texture readable on the CPU, which SetCursor needs.
        cursorTex.Apply(false, false);
    }

    private static bool NearWhite(bool[] white, int size, int x, int y)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            int ny = y + dy;
            if (ny < 0 || ny >= size) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int nx = x + dx;
                if (nx < 0 || nx >= size) continue;
                if (white[ny * size + nx]) return true;
            }
        }
        return false;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element the panel picks counts as UI, including the overlay host, but not the marker
        // layer because it ignores picking.
        return panel.Pick(panelPos) != null;
    }

    void OnDestroy()
    {
        // PaintInputBlocker.alsavanPickActive lives beyond this component; clear it
        // so a destroyed controller can't leave the canvas permanently unpaintable.
        if (inputBlocker != null && pickActive) inputBlocker.alsavanPickActive = false;
    }
}
