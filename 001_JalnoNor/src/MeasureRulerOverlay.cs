/*
 * Draws a two-ended measuring rule over the 3D viewport with UI Toolkit and ties its ends to world
 * points on the model. An end is set either by raycasting a screen point against the mesh
 * (PlaceEndAtScreen) or by dropping it on a camera-facing plane (PlaceEndFreelyAtScreen). Each
 * placement stores a world point, the same point in current-model object space and a normal, then
 * raises OnRulerChanged and repaints. Every frame, Repaint projects the ends into draw-layer
 * coordinates (Project), moves the grip handles and labels, and asks the layer to redraw through
 * OnGenerateVisualContent. A change of model root clears both ends, and Update places them again
 * across the model while the rule is shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Ruler overlay whose two ends are dragged across the model to measure a known span.</summary>
public class MeasureRulerOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;
    public PaintInputBlocker inputBlocker;
    public StatusBarController statusBar;
    public MeasureState measureState;

    public bool Visible { get; private set; }
    public float lineWidth = 2f;
    public float handlePixels = 30f;
    public float shadowOffset = 2f;
    public Color ruleColor  = new Color(0.98f, 0.86f, 0.25f, 1f);
    public Color ruleShadow = new Color(0f, 0f, 0f, 0.85f);
    public bool snapToMesh;

    public bool hasA, hasB;
    public Vector3 worldA, worldB, exportA, exportB;   // exportA/B in current-model object space
    public Vector3 normalA = Vector3.up, normalB = Vector3.up;
    public float tangentFraction = 0.3f;    // detection direction length as a fraction of the span
    /// <summary>
    /// These limits clamp the on-screen length of the end bars in Project, whatever the projected
    /// tangent length is.
    /// </summary>
    public float minTangentPixels = 14f, maxTangentPixels = 90f;
    public event Action OnRulerChanged;

    VisualElement drawLayer;
    VisualElement handleAEl, handleBEl;
    Label labZero, labZeroShadow, labMm, labMmShadow, labUnits, labUnitsShadow;
    bool built;
    /// <summary>
    /// Set by any successful placement and cleared by ClearEnds; exposed through PlacedOnce().
    /// </summary>
    bool placedOnce;
    /// <summary>
    /// -1 means no drag; 0 or 1 is the end being dragged, which is used by the move and up
    /// handlers.
    /// </summary>
    int dragging = -1;
    /// <summary>
    /// Panel-local positions of the two ends and the end-bar tips. Project writes them, and the
    /// drawing and label code reads them.
    /// </summary>
    Vector2 panelA, panelB, tipATop, tipBTop, tipBBot;
    /// <summary>
    /// False when an end is missing or projects behind the camera. Drawing and handle placement are
    /// then skipped.
    /// </summary>
    bool panelValid;
    /// <summary>
    /// Compared with the importer's current model each frame to notice when the model is swapped.
    /// </summary>
    GameObject lastSeenRoot;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        // Camera lookup order: the orbit camera's own Camera, then Camera.main.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (measureState == null) measureState = FindObjectOfType<MeasureState>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        Build();
        SetVisible(false);
    }

    /// <summary>
    /// Showing the rule with an end missing tries to place both ends. Hiding it during a drag ends
    /// the drag, so the input blocker flag does not stay set.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (!built) Build();
        Visible = on;
        ApplyDisplay();
        if (on)
        {
            if (!hasA || !hasB) PlaceAcrossModel();
            Repaint();
        }
        else
        {
            if (dragging >= 0) EndDrag();
        }
    }

    public bool OnSurface() { return hasA && hasB; }
    /// <summary>
    /// The distance is measured in model object space, so it includes the model root's scale. With
    /// a root scale of 2, a world distance of 4 gives 2.
    /// </summary>
    public float SpanUnits() { return hasA && hasB ? Vector3.Distance(exportA, exportB) : 0f; }

    public void ClearEnds()
    {
        // Returns early when nothing is set, so no change event fires.
        if (!hasA && !hasB) return;
        hasA = hasB = false;
        placedOnce = false;
        Changed();
        Repaint();
    }

    // ---- placement -------------------------------------------------------

    public void PlaceAcrossModel()
    {
        Camera cam = ResolveCamera();
        if (cam == null) return;
        Bounds b;
        if (!ModelBounds(out b)) return;

        // horizontal on screen through the model centre
        Vector3 centre = cam.WorldToScreenPoint(b.center);
        if (centre.z <= 0) return;
        // The half span is the screen width covered by the bounds' extent magnitude along camera
        // right. Below 8 px it falls back to 15% of the screen width.
        float halfSpan = Mathf.Abs(cam.WorldToScreenPoint(b.center + cam.transform.right * b.extents.magnitude).x - centre.x);
        if (halfSpan <= 8f) halfSpan = Screen.width * 0.15f;
        bool aOn = false, bOn = false;
        // Tries pairs of points symmetric about the centre, moving inward by a tenth of halfSpan
        // each pass. Each end keeps its first hit. With halfSpan 200, the first pass tries ±110
        // px, then ±90 px, and so on.
        for (float f = 0.55f; f >= 0.05f && !(aOn && bOn); f -= 0.1f)
        {
            float dx = halfSpan * f;
            if (!aOn) aOn = PlaceEndAtScreen(0, new Vector2(centre.x - dx, centre.y));
            if (!bOn) bOn = PlaceEndAtScreen(1, new Vector2(centre.x + dx, centre.y));
        }
    }

    public bool PlaceEndAtScreen(int index, Vector2 screenPos)
    {
        // Snapped placement only works in the Painting state when an AppManager is assigned.
        if (appManager != null && appManager.currentState != AppManager.AppState.Painting) return false;
        Camera cam = ResolveCamera();
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        // Uses the visibility controller's raycast when one is assigned, otherwise a plain physics
        // raycast. Both use the paint mask and no distance limit.
        bool got = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!got) return false;

        // Export-space hit point
        Vector3 expPoint = ToExportSpace(hit);
        // A near-zero hit normal falls back to world up, so later normalisation stays defined.
        Vector3 nrm = hit.normal.sqrMagnitude > 1e-8f ? hit.normal.normalized : Vector3.up;
        if (index == 0)
        {
            worldA = hit.point; exportA = expPoint; normalA = nrm; hasA = true;
        }
        else
        {
            worldB = hit.point; exportB = expPoint; normalB = nrm; hasB = true;
        }
        placedOnce = true;
        Changed();
        Repaint();
        return true;
    }

    /// <summary>Free mode: drop the point on the camera-facing plane through the dragged end's
    /// current position, so the ruler can cross empty space.</summary>
    public bool PlaceEndFreelyAtScreen(int index, Vector2 screenPos)
    {
        Camera cam = ResolveCamera();
        if (cam == null) return false;
        Vector3 anchor = index == 0 ? worldA : worldB;
        // Free placement moves an existing end only. Using a plane through that end's position
        // keeps its depth from the camera while it slides.
        if (index == 0 && !hasA || index == 1 && !hasB) return false;
        Plane plane = new Plane(cam.transform.forward, anchor);
        Ray ray = cam.ScreenPointToRay(screenPos);
        float t;
        if (!plane.Raycast(ray, out t)) return false;
        Vector3 pt = ray.GetPoint(t);
        GameObject root = modelImporter != null ? modelImporter.currentModel : null;
        // Without a loaded model, the export point is the world point.
        Vector3 exp = root != null ? root.transform.InverseTransformPoint(pt) : pt;
        // The normal faces the camera, so SurfaceNormal treats free ends as lying in the screen
        // plane.
        Vector3 towardCam = -cam.transform.forward;
        if (index == 0) { worldA = pt; exportA = exp; normalA = towardCam; hasA = true; }
        else { worldB = pt; exportB = exp; normalB = towardCam; hasB = true; }
        placedOnce = true;
        Changed();
        Repaint();
        return true;
    }

    /// <summary>Raycast hit point converted into the current-model object space.</summary>
    Vector3 ToExportSpace(RaycastHit hit)
    {
        GameObject root = modelImporter != null ? modelImporter.currentModel : null;
        Transform rendTr = hit.collider != null ? hit.collider.transform : null;
        // Without a model root or a collider, the world hit point is returned unchanged.
        if (root == null || rendTr == null) return hit.point;
        Vector3 local = rendTr.InverseTransformPoint(hit.point);
        // The collider-local point is taken back to world space by the collider's matrix, then
        // into the model root's space.
        Matrix4x4 m = root.transform.worldToLocalMatrix * rendTr.localToWorldMatrix;
        return m.MultiplyPoint3x4(local);
    }

    /// <summary>
    /// Unions the world bounds of every collected entry that has a renderer. Returns false when no
    /// entry has one.
    /// </summary>
    public bool ModelBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        System.Collections.Generic.List<PaintDiagnosisTargets.Entry> all = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (all == null || all.Count == 0) return false;
        bool has = false;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] == null || all[i].renderer == null) continue;
            if (!has) { bounds = all[i].renderer.bounds; has = true; }
            else bounds.Encapsulate(all[i].renderer.bounds);
        }
        return has;
    }

    Camera ResolveCamera()
    {
        // Once found, the camera is cached in viewCamera.
        if (viewCamera != null) return viewCamera;
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>Averaged surface normal at the two ends (the projection plane of the stripe).</summary>
    public Vector3 SurfaceNormal()
    {
        Vector3 n = normalA + normalB;
        // Opposite normals cancel out. For example, up plus down sums to zero, so normalA (up) is
        // used instead.
        if (n.sqrMagnitude < 0.0001f) return normalA.sqrMagnitude > 1e-8f ? normalA.normalized : Vector3.up;
        return n.normalized;
    }

    /// <summary>Tangent direction for the detection cross-section: perpendicular to the
    /// ruler on the surface, so the sampled stripe is short and as straight as the ruler.</summary>
    public Vector3 TangentDirection()
    {
        Vector3 span = worldB - worldA;
        Vector3 cross = Vector3.Cross(SurfaceNormal(), span);
        // When the span is zero or parallel to the averaged normal, the cross product vanishes and
        // the camera's right axis is used.
        if (cross.sqrMagnitude < 1e-10f)
        {
            Camera cam = ResolveCamera();
            cross = cam != null ? cam.transform.right : Vector3.right;
        }
        return cross.normalized;
    }

    // ---- UIToolkit build -------------------------------------------------

    void Build()
    {
        if (built) return;

        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // Returns without setting built, so SetVisible and Initialize can retry once a document
        // exists.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // Host lookup order: "viewport-overlay", then "app", then the document root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        drawLayer = new VisualElement();
        drawLayer.name = "measure-ruler-draw";
        // The draw layer ignores picking so viewport clicks pass through. Only the handles catch
        // the pointer.
        drawLayer.pickingMode = PickingMode.Ignore;
        drawLayer.style.position = Position.Absolute;
        drawLayer.style.left = 0; drawLayer.style.top = 0; drawLayer.style.right = 0; drawLayer.style.bottom = 0;
        drawLayer.generateVisualContent += OnGenerateVisualContent;
        host.Add(drawLayer);

        // Each shadow label is added before its bright label, so the bright one draws on top.
        labZeroShadow = MakeLabel(ruleShadow, 12, false);
        labZero       = MakeLabel(ruleColor, 12, false);
        labMmShadow   = MakeLabel(ruleShadow, 14, true);
        labMm         = MakeLabel(ruleColor, 14, true);
        labUnitsShadow = MakeLabel(ruleShadow, 11, false);
        labUnits       = MakeLabel(new Color(0.98f, 0.86f, 0.25f, 0.75f), 11, false);

        handleAEl = MakeHandle("measure-ruler-grip-a", 0);
        handleBEl = MakeHandle("measure-ruler-grip-b", 1);
        // The handles are added after the draw layer, so they sit above it and receive the
        // pointer.
        host.Add(handleAEl); host.Add(handleBEl);
        built = true;
    }

    Label MakeLabel(Color color, int size, bool bold)
    {
        Label l = new Label("");
        l.pickingMode = PickingMode.Ignore;
        l.style.position = Position.Absolute;
        l.style.color = color;
        l.style.fontSize = size;
        l.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
        l.style.unityTextAlign = TextAnchor.MiddleCenter;
        // The fixed 150×18 box matches the size SetLabel uses to centre the text.
        l.style.width = 150; l.style.height = 18;
        l.style.whiteSpace = WhiteSpace.NoWrap;
        drawLayer.Add(l);
        return l;
    }

    VisualElement MakeHandle(string name, int index)
    {
        VisualElement h = new VisualElement
        {
            name = name,
            style = { position = Position.Absolute, width = handlePixels, height = handlePixels }
        };
        h.tooltip = index == 0
            ? "Rule, start. Drag it onto one edge of the known span. Turn on Snap to mesh when the end must follow the model surface."
            : "Rule, end. Drag it onto the far edge of the known span, then save.";
        // Only pointer-down needs the index. Move and up events read it from dragging.
        h.RegisterCallback<PointerDownEvent>(e => OnHandleDown(e, index));
        h.RegisterCallback<PointerMoveEvent>(OnHandleMove);
        h.RegisterCallback<PointerUpEvent>(OnHandleUp);
        return h;
    }

    void ApplyDisplay()
    {
        var disp = Visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (drawLayer != null) drawLayer.style.display = disp;
        // A handle shows only when the rule is visible and its own end exists.
        if (handleAEl != null) handleAEl.style.display = Visible && hasA ? disp : DisplayStyle.None;
        if (handleBEl != null) handleBEl.style.display = Visible && hasB ? disp : DisplayStyle.None;
    }

    void Update()
    {
        GameObject root = modelImporter != null ? modelImporter.currentModel : null;
        if (root != lastSeenRoot)
        {
            lastSeenRoot = root;
            ClearEnds();
        }
        if (Visible && root != null && (!hasA || !hasB))
            PlaceAcrossModel();
    }

    /// <summary>
    /// Repainting here, after all Update calls, keeps the overlay following camera motion made
    /// earlier in the frame.
    /// </summary>
    void LateUpdate()
    {
        if (!Visible || !built) return;
        Repaint();
    }

    void Repaint()
    {
        if (!built || !Visible) return;
        Project();
        PlaceHandlesAndLabels();
        if (drawLayer != null) drawLayer.MarkDirtyRepaint();
    }

    /// <summary>World-space ruler + detection tangent -> panel-local layout points.</summary>
    void Project()
    {
        panelValid = false;
        if (!hasA || !hasB) return;
        Vector2 pA, pB;
        if (!WorldToLayer(worldA, out pA)) return;
        if (!WorldToLayer(worldB, out pB)) return;

        Vector3 tangent = TangentDirection();
        // The bars start as tangentFraction of the world span. With a span of 10 units and 0.3,
        // the offset is 3 units along the tangent.
        float tangentLen = Vector3.Distance(worldA, worldB) * tangentFraction;
        if (tangentLen <= 0f) return;
        Vector2 tA, tB;
        if (!WorldToLayer(worldA + tangent * tangentLen, out tA)) return;
        if (!WorldToLayer(worldB + tangent * tangentLen, out tB)) return;

        Vector2 dirTang = tA - pA;
        float tangPx = dirTang.magnitude;
        Vector2 tTop = tA, tBot = tB;
        if (tangPx > 0.0001f)
        {
            // Both bars are scaled by the factor taken from end A. For example, a 200 px
            // projection is clamped to 90 px, so s = 0.45.
            float targetLen = Mathf.Clamp(tangPx, minTangentPixels, maxTangentPixels);
            float s = targetLen / tangPx;
            tTop = pA + dirTang * s; tBot = pB + (tBot - pB) * s;
        }
        panelA = pA; panelB = pB;
        Vector2 perp = tTop - pA;
        // Panel y grows downward. When the projected tangent points down, the tips are mirrored so
        // that the "Top" tips lie above the ends.
        bool up = perp.y > 0f;
        tipATop = up ? pA - perp : tTop;
        Vector2 perpB = tBot - pB;
        tipBTop = up ? pB - perpB : tBot;
        tipBBot = up ? tBot : pB - perpB;
        panelValid = true;
    }

    void PlaceHandlesAndLabels()
    {
        if (handleAEl == null || handleBEl == null) return;
        ApplyDisplay();
        if (!panelValid) return;
        // Handles are offset by half their size so they are centred on the ends.
        float h = handlePixels * 0.5f;
        handleAEl.style.left = panelA.x - h;
        handleAEl.style.top = panelA.y - h;
        handleBEl.style.left = panelB.x - h;
        handleBEl.style.top = panelB.y - h;

        float spanUnits = SpanUnits();
        // Without a MeasureState, millimetres fall back to units × 1000.
        float mm = measureState != null ? measureState.DisplaySpanMm(spanUnits) : spanUnits * 1000f;
        // "0" sits above A's top tip, the millimetre reading above B's top tip, and the raw units
        // below B's bottom tip.
        SetLabel(labZero, labZeroShadow, "0", tipATop + new Vector2(0f, -12f));
        SetLabel(labMm, labMmShadow, mm > 0f ? MeasureState.FormatMm(mm) : "0 mm", tipBTop + new Vector2(0f, -12f));
        SetLabel(labUnits, labUnitsShadow, spanUnits > 0f ? spanUnits.ToString("0.####") + " u" : "", tipBBot + new Vector2(0f, 12f));
    }

    void SetLabel(Label bright, Label shadow, string text, Vector2 centre)
    {
        if (bright == null || shadow == null) return;
        // Text is written only when it changes, and both labels always get the same string.
        if (bright.text != text)
        {
            bright.text = text; shadow.text = text;
        }
        float w = 150f, hh = 18f;
        float left = centre.x - w * 0.5f, top = centre.y - hh * 0.5f;
        bright.style.left = left; bright.style.top = top;
        shadow.style.left = left + shadowOffset; shadow.style.top = top + shadowOffset;
    }

    bool WorldToLayer(Vector3 world, out Vector2 local)
    {
        local = Vector2.zero;
        Camera cam = ResolveCamera();
        if (cam == null || drawLayer == null) return false;
        Vector3 sp = cam.WorldToScreenPoint(world);
        // Points at or behind the camera plane are rejected.
        if (sp.z <= 0) return false;
        IPanel panel = drawLayer.panel;
        if (panel == null) return false;
        // Screen y is flipped because screen coordinates start at the bottom-left while the panel
        // starts at the top-left.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(sp.x, Screen.height - sp.y));
        local = drawLayer.WorldToLocal(panelPos);
        return true;
    }

    void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        if (!Visible || !panelValid) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Butt;
        p.lineJoin = LineJoin.Miter;

        Vector2 so = new Vector2(shadowOffset, shadowOffset);
        // The shadow is drawn first, offset by shadowOffset, then the coloured rule on top of it.
        DrawRule(p, so, ruleShadow);
        DrawRule(p, Vector2.zero, ruleColor);
    }

    void DrawRule(Painter2D p, Vector2 offset, Color color)
    {
        Vector2 endA = panelA + offset, endB = panelB + offset;
        Vector2 tipAT = tipATop + offset, tipBT = tipBTop + offset, tipBB = tipBBot + offset;
        // A's bar mirrors its top tip through endA. B's bar uses both tips computed in Project.
        Vector2 tipAB = endA - (tipAT - endA);

        p.strokeColor = color;
        p.lineWidth = lineWidth;
        p.BeginPath();
        p.MoveTo(endA); p.LineTo(endB);
        p.Stroke();

        p.lineWidth = lineWidth + 1f;
        p.BeginPath();
        p.MoveTo(tipAT); p.LineTo(tipAB);
        p.MoveTo(tipBT); p.LineTo(tipBB);
        p.Stroke();

        // three interior tick marks
        Vector2 tickSpan = (tipAT - endA) * 0.35f;
        p.lineWidth = Mathf.Max(1f, lineWidth - 0.5f);
        p.BeginPath();
        for (int i = 1; i <= 3; i++)
        {
            Vector2 c = Vector2.Lerp(endA, endB, i * 0.25f);
            p.MoveTo(c - tickSpan); p.LineTo(c + tickSpan);
        }
        p.Stroke();

        p.fillColor = color;
        p.BeginPath();
        p.Arc(endA, 4f, 0f, 360f);
        p.Fill();
        p.BeginPath();
        p.Arc(endB, 4f, 0f, 360f);
        p.Fill();
    }

    // ---- handles / flow --------------------------------------------------

    void OnHandleDown(PointerDownEvent e, int index)
    {
        if (!Visible) return;
        dragging = index;
        if (inputBlocker != null) inputBlocker.measureRulerActive = true;
        // Capturing the pointer keeps move and up events on this handle when the pointer leaves
        // it.
        PointerCaptureHelper.CapturePointer((IEventHandler)(index == 0 ? handleAEl : handleBEl), e.pointerId);
        e.StopPropagation();
    }

    void OnHandleMove(PointerMoveEvent e)
    {
        if (dragging < 0) return;
        if (!PointerInput.HasDevice()) return;
        // PointerInput gives screen coordinates, which the placement methods need for their rays.
        if (snapToMesh) PlaceEndAtScreen(dragging, PointerInput.Position());
        else PlaceEndFreelyAtScreen(dragging, PointerInput.Position());
        e.StopPropagation();
    }

    void OnHandleUp(PointerUpEvent e)
    {
        if (dragging < 0) return;
        VisualElement h = dragging == 0 ? handleAEl : handleBEl;
        // Capture is released only if this handle still holds it.
        if (h != null && PointerCaptureHelper.HasPointerCapture((IEventHandler)h, e.pointerId))
            PointerCaptureHelper.ReleasePointer((IEventHandler)h, e.pointerId);
        EndDrag();
        e.StopPropagation();
    }

    void EndDrag()
    {
        dragging = -1;
        if (inputBlocker != null) inputBlocker.measureRulerActive = false;
    }

    void Changed()
    {
        if (OnRulerChanged != null) OnRulerChanged();
    }

    void OnDestroy()
    {
        // Clears the blocker flag if the component is destroyed mid-drag.
        if (inputBlocker != null && dragging >= 0) inputBlocker.measureRulerActive = false;
    }

    public bool PlacedOnce() { return placedOnce; }
}
