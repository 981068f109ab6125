/*
 * Implements a click-to-fill tool for the painted models, with a toolbar that picks how the fill
 * region is found. Update checks the app state and the pointer each frame. A short click goes to
 * DoFill. With a drag gradient armed, the pointer goes to UpdateGradientDrag instead, which
 * resolves the region and snapshots the camera at press and paints on release. Color mode works in
 * four steps: it renders the models unlit into a small capture, floods that capture from the seed
 * into a byte coverage array, widens the coverage with ApplyOverFill, and projects it back through
 * the camera as a mask texture. The piece, Model and Mesh modes pass triangle lists to the layer
 * manager instead. The click fills try mask authoring, then an armed material fill, then a
 * gradient, a pattern and a solid color, in that order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;
using HitComponent = MeshComponentResolver.HitComponent;

/// <summary>
/// Seed Fill tool. A segmented bar picks the region the fill covers:
/// Color floods the rendered frame within Tolerance of the clicked pixel; Over then pushes the
/// fill across the anti-aliased rim and, from 2 up, that many capture-space pixels further.
/// Islands fills the clicked connected polygon piece together with its symmetry mirror, or - with a
/// live Connected Select selection and the smart cutoff on - the selection within the cutoff angle.
/// Poly and Groove hand input to their own controllers; Model fills every submesh of the model and
/// Mesh only the selected one.
/// With a linear gradient armed, a drag sets the gradient's start and end instead of a click.
/// </summary>
public class SeedFillController : MonoBehaviour
{
    /// <summary>
    /// Scene references set in the inspector. Update returns early without paintEngine or
    /// layerManager, and viewCamera falls back to Camera.main when unset, so these three must
    /// resolve for any fill to run. Most of the others are null-checked where they are used.
    /// </summary>
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings settings;
    public ModelOpacityController modelOpacity;
    public UIThemeController theme;
    public GradientManager gradientManager;
    public BrushAngleCutoff brushAngle;
    public ConnectedSelectController connectedSelect;
    public MeshComponentResolver components;
    public SymmetrySettings symmetry;
    public SubmeshSelectionController submeshSelection;
    public PolygonFillController polygonFill;
    public GrooveFlowController grooveFlow;
    public PaintMask paintMask;
    public MaterialBucketFill materialFill;
    public PlainFillChannels plainFill;

    /// <summary>
    /// Worked example: at 0.15 the limit is 0.15 x 765 = 114.75. A pixel differing from the seed by
    /// 40 in each channel (sum 120) stops the flood; one differing by 30 in each (sum 90) joins it.
    /// </summary>
    public float tolerance = 0.15f;   // fraction of the summed RGB difference (3 x 255)
    /// <summary>
    /// Longest side of the flood capture. A larger viewport is scaled down uniformly: 1920x1080
    /// with 1024 gives a 1024x576 capture. A smaller viewport is captured at its own size, because
    /// the scale never exceeds 1.
    /// </summary>
    public int maxCaptureDim = 1024;
    /// <summary>
    /// Passed as the occlusion flag of the Color flood's screen-mask fills. The selection fills
    /// pass false instead, and the drag path passes it only for a flood mask.
    /// </summary>
    public bool occlude = true;
    /// <summary>
    /// 0 Color, 1 Islands, 2 Poly, 3 Model, 4 Mesh, 5 Groove. Update returns before any "mode &gt;=
    /// 3" test when the mode is 5, so that test only ever sees Model and Mesh. The value is loaded
    /// from and saved to UserPreferences by the toolbar.
    /// </summary>
    public int mode;
    public const int ModeGroove = 5;
    /// <summary>
    /// Forwarded unchanged as the flip flag of every screen-mask fill; nothing in this class reads
    /// it otherwise.
    /// </summary>
    public bool maskFlipY;
    /// <summary>
    /// Kept within 0..OverFillMax when loaded from preferences and when set from the chip.
    /// ApplyOverFill clamps it again before use.
    /// </summary>
    public int overFill = 1;        // Over(0-10), see class comment
    public float edgeBleedInkFloor = 0.12f;   // rim pixels darker than (floor x 255) count as line ink and are never bled over
    public float edgeBleedSlack = 0.06f;      // fraction of 255; a rim pixel is bled over only up to its covered neighbour's luminance + slack
    public int edgeBleedMaxSteps = 4;         // 1..255; cap on the number of bleed steps

    // ---- runtime ----
    public const int OverFillMax = 10;
    /// <summary>
    /// Changed only through SetActive. While it is false, Update does nothing and the Poly and
    /// Groove controllers are switched off.
    /// </summary>
    public bool seedFillActive;
    /// <summary>
    /// Looked up once by EnsureUnlitShader and reused for every later capture. If it stays null,
    /// CaptureUnlit returns null and the Color flood paints nothing.
    /// </summary>
    private Shader unlitShader;
    /// <summary>
    /// Press state of the pending click. The release fills only if the press passed the UI and
    /// model gates. The flag is cleared on every release and on dormant frames, so one press fills
    /// at most once.
    /// </summary>
    private Vector2 pressScreen;
    private float pressTime;
    private bool pressHitModel;

    // ---- segmented toolbar ----
    private VisualElement bar;
    /// <summary>
    /// One button per mode. RefreshModeButtons highlights the button whose mode matches the current
    /// value.
    /// </summary>
    private Button colorBtn, geometryBtn, polyBtn, modelBtn, meshBtn, grooveBtn;
    private VisualElement tolRow;
    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    // ---- Tolerance / Over chips ----
    private PopupChipBar chipBar;
    /// <summary>
    /// Chips created by chipBar. RefreshTolVisibility enables both only in Color mode, the only
    /// mode whose flood reads tolerance and overFill.
    /// </summary>
    private VisualElement tolChip, overChip;

    // ---- gradient drag ----
    private bool gradDragging;
    /// <summary>
    /// Press point of a drag. The linear gradient runs from here to the release point.
    /// </summary>
    private Vector2 gradDragStart;
    /// <summary>
    /// Flood mask built at press in Color mode. It is destroyed on release or cancel, so it never
    /// outlives one drag.
    /// </summary>
    private Texture2D gradDragMask;
    // 0 = color flood at gradDragStart, 1 = selection, 2 = whole piece, -1 = component list
    private int gradDragSelMode;
    // set by the modes that fill whole submeshes (Model / Mesh)
    private List<MeshComponentResolver.HitComponent> gradDragComps;
    // clicked piece and its mirrored twin for the whole-piece mode
    private MeshComponentResolver.HitComponent gradDragPiece, gradDragPieceMirror;
    // camera matrices captured at press, used when the drag is released
    private Matrix4x4 gradMirrorVP;
    private Matrix4x4 gradCamVP;
    private Rect gradViewportRect;
    private Vector3 gradCamForward;
    private Vector3 gradCullRefDir;
    /// <summary>
    /// Thin line drawn in the UI document from the press point to the pointer. It is created on
    /// first use and detached in OnDestroy.
    /// </summary>
    private VisualElement gradPreview;

    /// <summary>
    /// When true, the click fills hand their region to the material fill ahead of gradients,
    /// patterns and solid color. Update also skips the drag gradient path while this is true.
    /// </summary>
    public bool MaterialArmed()
    { return materialFill != null && materialFill.Applies(); }
    /// <summary>
    /// When true, the piece and submesh fills also call plainFill.FanOut on the same triangles,
    /// inside one undo group with the color write.
    /// </summary>
    public bool CoversChannels()
    { return plainFill != null && plainFill.Applies(); }
    // the color fill steps aside while the channel fill stands in for it
    public bool ColorFillSuppressed()
    { return plainFill != null && plainFill.AlbedoSuppressed(); }

    /// <summary>
    /// Turning the tool off hides the toolbar and drops any pending drag without painting. Both
    /// branches then re-evaluate Poly and Groove, so those controllers stop whenever this tool
    /// stops.
    /// </summary>
    public void SetActive(bool on)
    {
        seedFillActive = on;
        if (paintInputBlocker != null) paintInputBlocker.seedFillToolActive = on;
        if (on) { EnsureBar(); ShowBar(); }
        else { HideBar(); CancelGradientDrag(); }
        ApplyPolyMode();
        ApplyGrooveMode();
    }

    /// <summary>
    /// Poly and Groove run only while the tool is active and their mode is chosen. Both are
    /// re-applied after every activity or mode change.
    /// </summary>
    private void ApplyPolyMode()  { if (polygonFill != null)  polygonFill.SetActive(seedFillActive && mode == 2); }
    private void ApplyGrooveMode(){ if (grooveFlow != null)   grooveFlow.SetActive(seedFillActive && mode == ModeGroove); }

    /// <summary>
    /// Update ticks the toolbar first, so the chip popup works in every mode. It then gives up the
    /// frame to Poly and Groove, and returns early outside the Painting state and without a camera
    /// or pointer device.
    /// </summary>
    void Update()
    {
        if (!seedFillActive) return;
        TickToolbar();

        // Poly and Groove handle their own input.
        if (mode == 2) return;
        if (mode == ModeGroove) return;

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || layerManager == null) return;
        // While tools are dormant, any drag is dropped and the pending press is forgotten, so a
        // release after waking cannot trigger a fill.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { CancelGradientDrag(); pressHitModel = false; return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        // Orbiting, recentering or navigation suppression stops a press from counting and aborts a
        // gradient drag in progress.
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool startInMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        bool maskAuth = MaskAuthoring();
        // The drag path runs only when no mask is being authored and no material fill is armed.
        // Any other frame cancels a leftover drag, so turning the gradient off mid-drag discards
        // it.
        if (!maskAuth && !MaterialArmed() && gradientManager != null && gradientManager.gradientOn && gradientManager.fillMode == GradientManager.FillMode.Drag)
        { UpdateGradientDrag(screenPos, cameraBusy, startInMagic); return; }
        CancelGradientDrag();

        if (PointerInput.WasPressedThisFrame())
        {
            pressScreen = screenPos;
            pressTime = Time.time;
            // A press over UI, inside the camera's magic area, or while the camera moves is never
            // counted.
            bool viaUIGate = !cameraBusy && !startInMagic && !IsPointerOverUI(screenPos);
            // Model / Mesh fill whole submeshes wherever the click lands; the other modes need a hit on the model.
            pressHitModel = viaUIGate && (mode >= 3 || RaycastHitsModel(screenPos));
        }
        else if (PointerInput.WasReleasedThisFrame())
        {
            // A click is a release within 6 screen pixels and under 1 second of its press; a
            // 10-pixel drag or a 1.5-second hold does nothing. The fill is seeded at the press
            // position, not at the release.
            if (pressHitModel && Vector2.Distance(pressScreen, screenPos) < 6f && Time.time - pressTime < 1f) DoFill(pressScreen);
            pressHitModel = false;
        }
    }

    // Linear gradient: the press resolves the region, the drag shows a preview line, and the
    // release fills the region with the gradient running from the press to the release point.
    private void UpdateGradientDrag(Vector2 screenPos, bool cameraBusy, bool startInMagic)
    {
        // A busy camera at any point of the drag cancels it, including on the release frame, so no
        // fill happens then.
        if (cameraBusy) { CancelGradientDrag(); return; }

        // A press starts a drag only when none is running. Every early return below leaves
        // gradDragging false, so the later release does nothing.
        if (PointerInput.WasPressedThisFrame() && !gradDragging)
        {
            if (startInMagic || IsPointerOverUI(screenPos)) return;
            gradDragSelMode = 0;
            gradDragComps = null;
            gradDragPiece = null;
            gradDragPieceMirror = null;
            // Model and Mesh resolve their submeshes at press, wherever the press lands. An empty
            // list aborts the drag.
            if (mode >= 3)
            {
                // Model takes every unblocked submesh; Mesh takes only the one selected in the
                // Meshes panel, wrapped as a one-item list.
                if (mode == 3) gradDragComps = GatherModelComponents();
                else { HitComponent hc = GatherSelectedMeshComponent(); if (hc != null) gradDragComps = OneComponent(hc); }
                if (gradDragComps == null || gradDragComps.Count == 0) return;
                gradDragSelMode = -1;   // component mode: paint the full list
            }
            else
            {
                // The other modes need the press to hit the model. SelectionFillMode then chooses
                // a flood (0), the live selection (1) or the whole piece (2).
                if (!RaycastHitsModel(screenPos)) return;
                gradDragSelMode = SelectionFillMode();
                if (gradDragSelMode == 2)
                {
                    gradDragPiece = ResolvePieceAt(screenPos);
                    if (gradDragPiece == null) return;
                    gradDragPieceMirror = ResolveMirroredPieceAt(screenPos);
                    // When the mirrored ray lands on the same piece, for instance one that
                    // straddles the symmetry plane, the mirror is dropped so the piece is not
                    // written twice.
                    if (SamePiece(gradDragPiece, gradDragPieceMirror)) gradDragPieceMirror = null;
                }
                else if (gradDragSelMode == 0)
                {
                    int w, h;
                    // The flood runs at press from a fresh capture. The capture is destroyed right
                    // away, and only the mask texture is kept until release.
                    Texture2D cap = CaptureUnlit(out w, out h);
                    if (cap == null) return;
                    Color32[] px;
                    byte[] cov = FloodFromScreen(cap, w, h, screenPos, out px);
                    if (cov != null) ApplyOverFill(px, w, h, cov);
                    Destroy(cap);
                    if (cov == null) return;
                    gradDragMask = BuildMaskTexture(cov, w, h);
                }
            }
            // snapshot the press-frame matrices the release fills with
            gradCamVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
            // The mirror matrix is the press-frame camera matrix composed with the symmetry
            // reflection, so the same screen endpoints map onto the reflected piece. It is
            // identity when there is no mirror piece.
            gradMirrorVP = gradDragPieceMirror != null && symmetry != null
                ? gradCamVP * symmetry.ReflectionMatrix() : Matrix4x4.identity;
            gradViewportRect = viewCamera.pixelRect;
            gradCamForward = viewCamera.transform.forward;
            gradCullRefDir = FillCullRefDir(screenPos);
            gradDragStart = screenPos;
            gradDragging = true;
            // Showing a zero-length line at press makes the preview appear at once; its width
            // floors at 1.
            UpdateGradPreview(screenPos, screenPos);
        }
        else if (gradDragging && PointerInput.IsPressed())
        {
            // While the pointer is held, only the preview follows it; nothing is painted until
            // release.
            UpdateGradPreview(gradDragStart, screenPos);
        }
        else if (gradDragging && PointerInput.WasReleasedThisFrame())
        {
            // Only the press-time region and matrices are used from here on; the camera's current
            // pose plays no part.
            HideGradPreview();
            gradDragging = false;
            bool seamFix = UserPreferences.GetAutoSeamFix(true);
            float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
            // For the submesh list, the list is taken out of the field before filling, so the
            // field is already clear whatever the fill does.
            if (gradDragSelMode == -1)
            {
                List<HitComponent> comps = gradDragComps; gradDragComps = null;
                FillComponentListLinear(comps, gradCamVP, gradViewportRect, gradDragStart, screenPos);
            }
            else if (gradDragSelMode == 2)
            {
                // Both pieces are moved to locals and the fields cleared before any write.
                HitComponent polyComp = gradDragPiece; HitComponent polyMirrorComp = gradDragPieceMirror;
                gradDragPiece = null; gradDragPieceMirror = null;
                bool coverChannels = CoversChannels();
                bool albedoQuiet = ColorFillSuppressed();   // a channel fill stands in for the color fill
                // An undo group is opened only when more than one write happens: the mirror piece
                // or a channel fan-out. A single write records its own step.
                bool group = polyComp != null && (polyMirrorComp != null || coverChannels) && paintEngine != null;
                // The piece, its mirror and any channel fan-out are one undo step; a single write needs no group.
                if (group) paintEngine.BeginUndoGroup(true);
                // Gradient kind 0 is linear, with no radius; the press and release points give its
                // direction and length.
                if (polyComp != null && !albedoQuiet)
                    layerManager.FillComponentGradient(polyComp.renderer, polyComp.mesh, polyComp.triangleIndicesPerSubmesh,
                                                       gradientManager.startColor, gradientManager.endColor,
                                                       0, gradCamVP, gradViewportRect,   // linear
                                                       gradDragStart, screenPos, 0f,
                                                       modelOpacity, targetA, seamFix);
                // The mirror uses the reflected press matrix, so the gradient runs across the
                // mirrored piece as the mirror image of the drag.
                if (polyComp != null && polyMirrorComp != null && !albedoQuiet)
                    layerManager.FillComponentGradient(polyMirrorComp.renderer, polyMirrorComp.mesh, polyMirrorComp.triangleIndicesPerSubmesh,
                                                       gradientManager.startColor, gradientManager.endColor,
                                                       0, gradMirrorVP, gradViewportRect,   // linear
                                                       gradDragStart, screenPos, 0f,
                                                       modelOpacity, targetA, seamFix);
                // The channel fan-out still runs when the color write is suppressed, so the piece
                // changes in the channels even with no albedo write.
                if (polyComp != null && coverChannels)
                {
                    plainFill.FanOut(polyComp.renderer, polyComp.mesh, polyComp.triangleIndicesPerSubmesh, seamFix);
                    if (polyMirrorComp != null)
                        plainFill.FanOut(polyMirrorComp.renderer, polyMirrorComp.mesh, polyMirrorComp.triangleIndicesPerSubmesh, seamFix);
                }
                if (group) paintEngine.EndUndoGroup(true);
            }
            else
            {
                // Selection mode (1) passes a null mask and turns occlusion off, as
                // FillSelectionWithinAngle does. Flood mode (0) passes the press mask and uses
                // occlusion as set.
                bool whole = gradDragSelMode == 1;
                layerManager.FillScreenMaskGradient(whole ? null : gradDragMask,
                                                    gradCamVP, gradViewportRect,
                                                    gradCamForward, MaxAngleCos(), gradCullRefDir,
                                                    gradientManager.startColor, gradientManager.endColor,
                                                    0, gradDragStart, screenPos, 0f,   // linear
                                                    modelOpacity, targetA, seamFix,
                                                    0.5f, maskFlipY, !whole && occlude);
            }
            // The press mask is freed after any branch; it is null outside flood mode.
            if (gradDragMask != null) { Destroy(gradDragMask); gradDragMask = null; }
        }
    }

    // tool switched / drag aborted - forget the pending fill without touching any pixels
    private void CancelGradientDrag()
    {
        // Called on every frame the drag path is not taken. Each step does nothing when no drag is
        // pending.
        gradDragging = false;
        gradDragComps = null;
        gradDragPiece = null;
        gradDragPieceMirror = null;
        if (gradDragMask != null) { Destroy(gradDragMask); gradDragMask = null; }
        HideGradPreview();
    }

    // true when the ray under the pointer hits a paintable collider
    private bool RaycastHitsModel(Vector2 screenPos)
    {
        // Uses the paint engine's raycast when present, otherwise Physics.Raycast, with the paint
        // layer mask and unlimited range. FillCullRefDir, ResolvePieceAt and
        // ResolveMirroredPieceAt repeat the same pattern.
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        return didHit && hit.collider != null;
    }

    // Normal cutoff threshold shared by all region passes; 0 without a brush angle cutoff.
    public float MaxAngleCos() { return brushAngle != null ? brushAngle.MaxAngleCos() : 0f; }

    // Cutoff reference direction: the surface normal under the seed point while the cutoff is on,
    // otherwise (or when nothing is hit) the direction towards the camera.
    public Vector3 FillCullRefDir(Vector2 seedScreen)
    {
        // Without a camera the fallback is world forward, so the returned direction then points
        // along negative Z.
        Vector3 awayFromView = viewCamera != null ? viewCamera.transform.forward : Vector3.forward;
        if (brushAngle == null || !brushAngle.cutoffEnabled) return -awayFromView;
        Ray ray = viewCamera.ScreenPointToRay(seedScreen);
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask());
        if (!didHit || hit.collider == null) return -awayFromView;
        // The normal is taken once, at the seed, and is used for the whole fill rather than per
        // pixel.
        return brushAngle.GeometricHitNormal(hit);
    }

    /// <summary>
    /// Returns 0 in every mode except Islands. Model and Mesh callers must therefore branch before
    /// calling it, as DoFill and UpdateGradientDrag do. In Islands, result 1 needs both a non-empty
    /// Connected Select selection and the cutoff on; if either is missing the result is 2.
    /// </summary>
    public int SelectionFillMode()
    {
        // Only Color mode reaches here in practice, because Update hands Poly and Groove to their
        // own controllers.
        if (mode != 1) return 0;   // color flood, not the selection tools
        if (connectedSelect != null && connectedSelect.selectedPieces.Count > 0
            && brushAngle != null && brushAngle.cutoffEnabled)
            return 1;              // live Connected Select selection + smart cutoff
        return 2;                  // whole clicked polygon piece
    }

    // While a Paint Mask is being authored the fill writes into the mask instead of painting the model.
    private bool MaskAuthoring()
    { return paintMask != null && paintMask.maskEditMode; }

    /// <summary>
    /// Decides whether a pattern fill gives way to the gradient and whether the tile offset is
    /// rolled.
    /// </summary>
    private bool GradientOn()
    { return gradientManager != null && gradientManager.gradientOn; }

    // Pattern fill is used when tiling is on and a pattern texture is set; a gradient wins over it.
    public bool UsesTextureFill()
    { return settings != null && settings.tiling && settings.patternTexture != null; }
    /// <summary>
    /// Only the RGB of the picked color is used, and the pattern's strength comes from
    /// TextureFillOpacity instead.
    /// </summary>
    private Color TextureFillTint()
    {
        // the picked paint color tints the pattern; its alpha is forced to 1 (opacity is applied separately)
        Color tint = paintEngine != null ? paintEngine.brushColor : settings.color;
        return new Color(tint.r, tint.g, tint.b, 1f);
    }
    /// <summary>
    /// The tile size never drops below 0.0001, so a zero or negative setting cannot reach the fill;
    /// it is 0.25 without settings.
    /// </summary>
    private float TextureFillTileSize()             { return Mathf.Max(0.0001f, settings != null ? settings.tileSize : 0.25f); }
    private float TextureFillOpacity()              { return settings != null ? Mathf.Clamp01(settings.opacity) : 1f; }

    /// <summary>
    /// Resolves one click. It checks the hidden-layer gate, then dispatches by mode to the submesh
    /// list, the live selection, the whole piece, or the Color flood. The flood path builds its
    /// capture and mask textures and destroys both within this call.
    /// </summary>
    private void DoFill(Vector2 seedScreen)
    {
        if (paintEngine != null && paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.RefusePaint()) return;
        bool maskAuth = MaskAuthoring();
        // one tile offset per fill
        if (!maskAuth && UsesTextureFill() && !GradientOn()) settings.RollTileOffset();
        // Model fills every unblocked submesh, whichever point was clicked; the click only centres
        // a radial gradient.
        if (mode == 3) { FillComponentList(GatherModelComponents(), seedScreen, maskAuth); return; }
        // Mesh fills only the Meshes-panel selection. Nothing happens when no valid submesh is
        // selected.
        if (mode == 4) { HitComponent hc = GatherSelectedMeshComponent(); if (hc != null) FillComponentList(OneComponent(hc), seedScreen, maskAuth); return; }
        int selMode = SelectionFillMode();
        if (selMode == 1) { FillSelectionWithinAngle(seedScreen, maskAuth); return; }
        if (selMode == 2) { FillWholePieceAt(seedScreen, maskAuth); return; }
        // The viewport rect passed to the screen-mask fills below, the same rect the seed was
        // mapped through.
        Rect pr = viewCamera.pixelRect;

        int w, h;
        Texture2D cap = CaptureUnlit(out w, out h);
        // No capture shader was found, so nothing is filled.
        if (cap == null) return;
        Color32[] px;
        byte[] cov = FloodFromScreen(cap, w, h, seedScreen, out px);
        if (cov != null) ApplyOverFill(px, w, h, cov);
        Destroy(cap);
        // Null coverage means the seed fell on background (alpha under 128) or the capture had
        // fewer pixels than expected.
        if (cov == null) return;

        // The mask keeps the capture's resolution. The fills get it with the viewport rect and a
        // threshold of 0.5.
        Texture2D maskTex = BuildMaskTexture(cov, w, h);
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        Vector3 forward = viewCamera.transform.forward;
        // cutoff reference direction, fixed for the whole fill
        Vector3 refDir = FillCullRefDir(seedScreen);

        // Each branch below is exclusive. Mask authoring wins, then material, gradient, pattern,
        // and finally the brush color.
        if (maskAuth)
        {
            // the flooded region becomes coverage in the Paint Mask being authored
            layerManager.FillScreenMaskCoverage(maskTex, camVP, pr, forward, MaxAngleCos(), refDir, 0.5f, maskFlipY, occlude);
            // Each mask edit is committed right after it is written.
            paintMask.CommitTapeEdit();
        }
        else if (MaterialArmed())
        {
            materialFill.FillScreen(maskTex, camVP, pr, forward, MaxAngleCos(), refDir, 0.5f, maskFlipY, occlude, seamFix);
        }
        else if (gradientManager != null && gradientManager.gradientOn)
        {
            // radial gradient from the click out to the farthest flooded pixel
            float r = CoverageScreenRadius(cov, w, h, pr, seedScreen);
            // Gradient kind 1 is radial: it starts and centres at the click, and the radius puts
            // the end color at the farthest flooded pixel.
            layerManager.FillScreenMaskGradient(maskTex, camVP, pr, forward, MaxAngleCos(), refDir,
                                                gradientManager.startColor, gradientManager.endColor,
                                                1, seedScreen, seedScreen, r, modelOpacity, targetA, seamFix,
                                                0.5f, maskFlipY, occlude);
        }
        else if (UsesTextureFill())
        {
            layerManager.FillScreenMaskTriplanar(maskTex, camVP, pr, forward, MaxAngleCos(), refDir, settings.patternTexture,
                                                TextureFillTint(), TextureFillTileSize(),
                                                LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset,
                                                TextureFillOpacity(), modelOpacity, targetA, seamFix,
                                                0.5f, maskFlipY, occlude);
        }
        else
        {
            // Solid fill with the brush color; modelOpacity and targetA are applied by the layer
            // manager.
            Color color = paintEngine.brushColor;
            layerManager.FillScreenMask(maskTex, camVP, pr, forward, MaxAngleCos(), refDir, color,
                                        modelOpacity, targetA, seamFix, 0.5f, maskFlipY, occlude);
        }
        // The mask belongs to this call only, so it is freed once the fill is issued.
        Destroy(maskTex);
    }

    // Live Connected Select selection with the smart cutoff on: fill the selection within the
    // cutoff angle. The click only triggers the fill; no occlusion is applied.
    private void FillSelectionWithinAngle(Vector2 seedScreen, bool maskAuthoring)
    {
        // The camera frame is read at click time; no capture is made, since the region comes from
        // the selection rather than from pixels.
        Rect pr = viewCamera.pixelRect;
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        Vector3 forward = viewCamera.transform.forward;
        Vector3 refDir = FillCullRefDir(seedScreen);   // cutoff reference direction

        if (maskAuthoring)
        {
            // Every branch here passes a null mask and false for occlusion, unlike the flood path
            // in DoFill.
            layerManager.FillScreenMaskCoverage(null, camVP, pr, forward, MaxAngleCos(), refDir, 0.5f, maskFlipY, false);
            paintMask.CommitTapeEdit();
        }
        else if (MaterialArmed())
        {
            materialFill.FillScreen(null, camVP, pr, forward, MaxAngleCos(), refDir, 0.5f, maskFlipY, false, seamFix);
        }
        else if (gradientManager != null && gradientManager.gradientOn)
        {
            // The radius spans every selected piece measured from the click, so one gradient
            // covers the whole selection.
            float r = SelectionScreenRadius(seedScreen);
            layerManager.FillScreenMaskGradient(null, camVP, pr, forward, MaxAngleCos(), refDir,
                                                gradientManager.startColor, gradientManager.endColor,
                                                1, seedScreen, seedScreen, r, modelOpacity, targetA, seamFix,
                                                0.5f, maskFlipY, false);
        }
        else if (UsesTextureFill())
        {
            layerManager.FillScreenMaskTriplanar(null, camVP, pr, forward, MaxAngleCos(), refDir, settings.patternTexture,
                                                TextureFillTint(), TextureFillTileSize(),
                                                LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset,
                                                TextureFillOpacity(), modelOpacity, targetA, seamFix,
                                                0.5f, maskFlipY, false);
        }
        else
        {
            Color color = paintEngine.brushColor;
            layerManager.FillScreenMask(null, camVP, pr, forward, MaxAngleCos(), refDir, color,
                                        modelOpacity, targetA, seamFix, 0.5f, maskFlipY, false);
        }
    }

    // Fill the connected polygon piece under the click, plus the piece symmetry mirrors it to,
    // in one undo step.
    private void FillWholePieceAt(Vector2 seedScreen, bool maskAuthoring)
    {
        // No piece under the click means no fill and no undo group.
        HitComponent hc = ResolvePieceAt(seedScreen);
        if (hc == null) return;
        HitComponent mirrorComp = ResolveMirroredPieceAt(seedScreen);
        // A mirror that resolves to the same piece is dropped, so the piece is written once.
        if (SamePiece(hc, mirrorComp)) mirrorComp = null;
        // Mask authoring returns before any undo group is opened; the mask edit is committed once
        // for both pieces.
        if (maskAuthoring)
        {
            // the piece's faces become coverage in the mask; nothing is painted onto the model
            layerManager.FillComponentMask(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh);
            if (mirrorComp != null)
                layerManager.FillComponentMask(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh);
            paintMask.CommitTapeEdit();
            return;
        }
        // Read after the mask branch, since only painting uses them.
        float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);

        if (MaterialArmed())
        {
            // The material fill receives the piece and its mirror in one call, and returns before
            // any undo group is opened.
            List<HitComponent> pieces = OneComponent(hc);
            if (mirrorComp != null) pieces.Add(mirrorComp);
            materialFill.FillComponents(pieces, seamFix);
            return;
        }

        bool coverChannels = CoversChannels();
        bool albedoQuiet = ColorFillSuppressed();   // a channel fill stands in for the color fill
        // A group is opened only for a second write, from the mirror or from channel fan-out.
        bool group = (mirrorComp != null || coverChannels) && paintEngine != null;
        if (group) paintEngine.BeginUndoGroup(true);
        // With albedo suppressed, the color writes are skipped but the channel fan-out below still
        // runs.
        if (!albedoQuiet)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                // One camera matrix taken at click time serves both pieces. The mirror gets the
                // same matrix multiplied by the reflection.
                Matrix4x4 compCamVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
                float r = PieceScreenRadius(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seedScreen);
                // The mirror's vertices are reflected back before measuring, which is the same
                // space its gradient is drawn in. One radius from the one click therefore covers
                // both pieces. Symmetry is non-null here, because ResolveMirroredPieceAt returns
                // null without it.
                if (mirrorComp != null)
                    r = Mathf.Max(r, PieceScreenRadius(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh, seedScreen, true));
                layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                   gradientManager.startColor, gradientManager.endColor,
                                                   1, compCamVP, viewCamera.pixelRect,   // radial (From Click)
                                                   seedScreen, seedScreen, r,
                                                   modelOpacity, targetA, seamFix);
                if (mirrorComp != null)
                    layerManager.FillComponentGradient(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh,
                                                       gradientManager.startColor, gradientManager.endColor,
                                                       1, compCamVP * symmetry.ReflectionMatrix(), viewCamera.pixelRect,   // radial
                                                       seedScreen, seedScreen, r,
                                                       modelOpacity, targetA, seamFix);
            }
            else if (UsesTextureFill())
            {
                // Tint, size and opacity are computed once and shared by the piece and its mirror,
                // with the tile offset rolled in DoFill.
                Color texTint = TextureFillTint();
                float texSize = TextureFillTileSize();
                float texA = TextureFillOpacity();
                layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                   settings.patternTexture, texTint, texSize,
                                                   LayerManager.TextureFillMode.Triplanar, Vector3.up,
                                                   settings.tileOffset, texA, seamFix);
                if (mirrorComp != null)
                    layerManager.FillComponentTriplanar(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh,
                                                       settings.patternTexture, texTint, texSize,
                                                       LayerManager.TextureFillMode.Triplanar, Vector3.up,
                                                       settings.tileOffset, texA, seamFix);
            }
            else
            {
                // The piece and its mirror get the same brush color and opacity.
                layerManager.FillComponentSolid(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                paintEngine.brushColor,
                                                modelOpacity, targetA, seamFix);
                if (mirrorComp != null)
                    layerManager.FillComponentSolid(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh,
                                                    paintEngine.brushColor,
                                                    modelOpacity, targetA, seamFix);
            }
        }
        // the same polygons also receive the channel fills
        if (coverChannels)
        {
            plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seamFix);
            if (mirrorComp != null)
                plainFill.FanOut(mirrorComp.renderer, mirrorComp.mesh, mirrorComp.triangleIndicesPerSubmesh, seamFix);
        }
        // Closes the group opened above, under the same condition.
        if (group) paintEngine.EndUndoGroup(true);
    }

    /// <summary>
    /// Uses a list with room for one item; FillWholePieceAt appends the mirror piece to it.
    /// </summary>
    private static List<HitComponent> OneComponent(HitComponent hc)
    {
        List<HitComponent> list = new List<HitComponent>(1);
        list.Add(hc);
        return list;
    }

    // One paint manager's submesh as a fill component, taken from its posed mesh. Returns null
    // without a renderer or a readable mesh, or when the submesh is not made of triangles.
    private HitComponent BuildSubmeshComponent(PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        // The mesh must be readable because GetTriangles is called on it below.
        Mesh m = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (r == null || m == null || !m.isReadable) return null;
        int sc = m.subMeshCount;
        // An out-of-range SubMesh is clamped, not rejected: SubMesh 7 on a 3-submesh mesh uses
        // submesh 2. With zero submeshes the clamp gives 0, and the next check returns null.
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, sc - 1));
        if (sc <= 0 || sub < 0 || sub >= sc) return null;
        if (m.GetTopology(sub) != MeshTopology.Triangles) return null;
        HitComponent hc = new HitComponent();
        hc.renderer = r;
        hc.mesh = m;
        hc.transform = r.transform;
        hc.submeshCount = sc;
        // Every submesh slot gets an empty list and only the chosen one is filled. This matches
        // the per-submesh layout the component fills expect.
        hc.triangleIndicesPerSubmesh = new List<int>[sc];
        for (int i = 0; i < sc; i++) hc.triangleIndicesPerSubmesh[i] = new List<int>();
        hc.triangleIndicesPerSubmesh[sub].AddRange(m.GetTriangles(sub));
        return hc;
    }

    // Every paintable submesh of the model, in activePaintManagers order.
    private List<HitComponent> GatherModelComponents()
    {
        // The list may come back empty (no engine, everything blocked, nothing readable); callers
        // treat that as nothing to do.
        List<HitComponent> list = new List<HitComponent>();
        if (paintEngine == null) return list;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            HitComponent hc = BuildSubmeshComponent(pm);
            // Submeshes with no triangles are skipped, so every listed component has something to
            // paint.
            if (hc != null && hc.TriangleCount > 0) list.Add(hc);
        }
        return list;
    }

    // The submesh selected in the Meshes panel, or null when nothing valid is selected.
    private HitComponent GatherSelectedMeshComponent()
    {
        if (paintEngine == null) return null;
        // -1 means no selection controller; it is rejected along with any other negative index.
        int i = submeshSelection != null ? submeshSelection.SelectedIndex : -1;
        if (i < 0) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
        // A blocked submesh yields null, the same as having no selection.
        if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) return null;
        HitComponent hc = BuildSubmeshComponent(pm);
        if (hc == null || hc.TriangleCount <= 0) return null;
        return hc;
    }

    // Fill every given submesh at the click point. Several submeshes, or an added channel fill,
    // are grouped into one undo step; a gradient uses one radius spanning all of them.
    private void FillComponentList(List<HitComponent> comps, Vector2 seedScreen, bool maskAuthoring)
    {
        // Any missing input ends the call before a group is opened, so an empty Model fill leaves
        // no undo step.
        if (comps == null || comps.Count == 0 || layerManager == null) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        // Mask authoring writes each submesh's faces into the mask and commits once. Nothing is
        // painted and no undo group is opened.
        if (maskAuthoring)
        {
            for (int i = 0; i < comps.Count; i++)
            {
                HitComponent hc = comps[i];
                layerManager.FillComponentMask(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh);
            }
            if (paintMask != null) paintMask.CommitTapeEdit();
            return;
        }
        float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        // The material fill takes the whole list in one call and manages its own writes.
        if (MaterialArmed())
        { materialFill.FillComponents(comps, seamFix); return; }
        bool coverChannels = CoversChannels();
        bool albedoQuiet = ColorFillSuppressed();
        // group mode for multi-component fills and for any fill that also fans channels out
        bool groupMode = (comps.Count > 1 | coverChannels) && paintEngine != null;
        if (groupMode) paintEngine.BeginUndoGroup(true);
        if (!albedoQuiet)
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
                // The radius starts at 1 and takes the largest extent over all submeshes.
                // Submeshes reaching 120 and 340 pixels from the click both get 340, so the
                // gradient runs continuously across them.
                float radius = 1f;
                for (int i = 0; i < comps.Count; i++)
                {
                    HitComponent hc = comps[i];
                    radius = Mathf.Max(radius, PieceScreenRadius(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seedScreen));
                }
                for (int i = 0; i < comps.Count; i++)
                {
                    HitComponent hc = comps[i];
                    layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                       gradientManager.startColor, gradientManager.endColor,
                                                       1, camVP, viewCamera.pixelRect,   // radial (From Click)
                                                       seedScreen, seedScreen, radius,
                                                       modelOpacity, targetA, seamFix);
                }
            }
            else if (UsesTextureFill())
            {
                // Computed once, so every submesh shares the same tint, tile size, offset and
                // opacity.
                Color texTint = TextureFillTint();
                float texSize = TextureFillTileSize();
                float texA = TextureFillOpacity();
                for (int i = 0; i < comps.Count; i++)
                {
                    HitComponent hc = comps[i];
                    layerManager.FillComponentTriplanar(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                       settings.patternTexture, texTint, texSize,
                                                       LayerManager.TextureFillMode.Triplanar, Vector3.up,
                                                       settings.tileOffset, texA, seamFix);
                }
            }
            else
            {
                // Read once, so every submesh gets the same color.
                Color color = paintEngine.brushColor;
                for (int i = 0; i < comps.Count; i++)
                {
                    HitComponent hc = comps[i];
                    layerManager.FillComponentSolid(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                    color, modelOpacity, targetA, seamFix);
                }
            }
        }
        // channel fan-out per submesh
        if (coverChannels)
            for (int i = 0; i < comps.Count; i++)
            {
                // The fan-out runs after all color writes, one call per submesh, with every
                // submesh's triangles.
                HitComponent hc = comps[i];
                plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seamFix);
            }
        if (groupMode) paintEngine.EndUndoGroup(true);
    }

    // Linear gradient over every given submesh, projected with the camera frame captured at press.
    private void FillComponentListLinear(List<HitComponent> comps, Matrix4x4 camVP, Rect viewportRect,
                                        Vector2 p0, Vector2 p1)
    {
        // Without a gradient manager there are no gradient colors, so nothing is filled.
        if (comps == null || comps.Count == 0 || layerManager == null || gradientManager == null) return;
        float targetA = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        bool seamFix = UserPreferences.GetAutoSeamFix(true);
        bool coverChannels = CoversChannels();
        bool albedoQuiet = ColorFillSuppressed();
        // channel fan-out rides the same single undo step, so it counts toward group mode
        bool groupMode = (comps.Count > 1 | coverChannels) && paintEngine != null;
        if (groupMode) paintEngine.BeginUndoGroup(true);
        // Each submesh gets its gradient and then its fan-out. All of them use the press-frame
        // matrix and the same endpoints, so the gradient lines up across submeshes.
        for (int i = 0; i < comps.Count; i++)
        {
            HitComponent hc = comps[i];
            if (!albedoQuiet)
                layerManager.FillComponentGradient(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh,
                                                   gradientManager.startColor, gradientManager.endColor,
                                                   0, camVP, viewportRect,   // linear
                                                   p0, p1, 0f,
                                                   modelOpacity, targetA, seamFix);
            if (coverChannels)
                plainFill.FanOut(hc.renderer, hc.mesh, hc.triangleIndicesPerSubmesh, seamFix);
        }
        if (groupMode) paintEngine.EndUndoGroup(true);
    }

    // The connected polygon piece under the click (within the cutoff angle when the cutoff is on).
    // Returns null if the click doesn't land on any polygon.
    private HitComponent ResolvePieceAt(Vector2 screenPos)
    {
        // Same raycast pattern as RaycastHitsModel.
        if (components == null) return null;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit || hit.collider == null) return null;
        // With the cutoff on, the piece is limited to the cutoff angle and may stop where the
        // surface turns too far. A piece with no triangles counts as a miss.
        HitComponent hc = brushAngle != null && brushAngle.cutoffEnabled
            ? components.ResolveWithinAngle(hit, brushAngle.MaxAngleCos())
            : components.Resolve(hit);
        return hc != null && hc.TriangleCount > 0 ? hc : null;
    }

    // The piece hit by the symmetry-mirrored click ray. Returns null when no mirror rule is on or
    // the mirrored ray misses the model.
    private HitComponent ResolveMirroredPieceAt(Vector2 screenPos)
    {
        // Needs both CanMirror and TryMirrorRay to succeed. The mirrored ray is cast with the same
        // mask and resolved under the same cutoff rule as the direct one.
        if (components == null || symmetry == null || !symmetry.CanMirror()) return null;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        Ray mirrored;
        if (!symmetry.TryMirrorRay(ray, out mirrored)) return null;
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(mirrored, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(mirrored, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit || hit.collider == null) return null;
        HitComponent hc = brushAngle != null && brushAngle.cutoffEnabled
            ? components.ResolveWithinAngle(hit, brushAngle.MaxAngleCos())
            : components.Resolve(hit);
        return hc != null && hc.TriangleCount > 0 ? hc : null;
    }

    // two resolved pieces are the same when they share the renderer and have equal
    // per-submesh index lists
    private static bool SamePiece(HitComponent a, HitComponent b)
    {
        // Lists are compared element by element in order, so the same triangles in a different
        // order count as different pieces. A null per-submesh list and an empty one compare equal.
        if (a == null || b == null || a.renderer != b.renderer) return false;
        List<int>[] ia = a.triangleIndicesPerSubmesh, ib = b.triangleIndicesPerSubmesh;
        if (ia == null || ib == null || ia.Length != ib.Length) return false;
        for (int s = 0; s < ia.Length; s++)
        {
            int ca = ia[s] != null ? ia[s].Count : 0;
            int cb = ib[s] != null ? ib[s].Count : 0;
            if (ca != cb) return false;
            for (int k = 0; k < ca; k++) if (ia[s][k] != ib[s][k]) return false;
        }
        return true;
    }


    // Radial-gradient screen radius for a piece fill: farthest screen distance (from the
    // click point) of any of the piece's vertices in front of the camera, at least 1.
    // mirrorWorld mirrors each vertex through the symmetry settings in world space first.
    private float PieceScreenRadius(Renderer rend, Mesh mesh, List<int>[] trisPerSubmesh, Vector2 center, bool mirrorWorld = false)
    {
        // Every index in the triangle lists is visited, so shared vertices are projected
        // repeatedly. Out-of-range indices are skipped, and so are points behind the camera (z <=
        // 0). Without renderer, mesh, lists or vertices, and for a mirror request without
        // symmetry, the result is 1.
        if (rend == null || mesh == null || trisPerSubmesh == null) return 1f;
        if (mirrorWorld && symmetry == null) return 1f;
        Vector3[] verts = mesh.vertices;
        if (verts == null || verts.Length == 0) return 1f;
        Matrix4x4 l2w = rend.transform.localToWorldMatrix;
        // Squared distances are compared and one square root is taken at the end. Starting at 1
        // sets a minimum radius of 1. A vertex 30 px right and 40 px up from the click gives 2500,
        // radius 50.
        float maxSqr = 1f;
        for (int s = 0; s < trisPerSubmesh.Length; s++)
        {
            List<int> tris = trisPerSubmesh[s];
            if (tris == null) continue;
            for (int t = 0; t < tris.Count; t++)
            {
                int vi = tris[t];
                if (vi < 0 || vi >= verts.Length) continue;
                // Vertices are taken to world space before any mirroring, so the reflection acts
                // on world positions.
                Vector3 worldP = l2w.MultiplyPoint3x4(verts[vi]);
                if (mirrorWorld) worldP = symmetry.MirrorPoint(worldP);
                Vector3 sp = viewCamera.WorldToScreenPoint(worldP);
                if (sp.z <= 0f) continue;
                float dx = sp.x - center.x, dy = sp.y - center.y;
                float dSqr = dx * dx + dy * dy;
                if (dSqr > maxSqr) maxSqr = dSqr;
            }
        }
        return Mathf.Sqrt(maxSqr);
    }

    // Radial-gradient radius for a selection fill: the largest piece radius over all selected pieces.
    private float SelectionScreenRadius(Vector2 center)
    {
        // Without a selection controller the result is 1.
        if (connectedSelect == null) return 1f;
        float maxR = 1f;
        for (int i = 0; i < connectedSelect.selectedPieces.Count; i++)
        {
            ConnectedSelectController.SelectedPiece sp = connectedSelect.selectedPieces[i];
            if (sp == null) continue;
            // Null entries are skipped; each piece is measured in its unmirrored position.
            float r = PieceScreenRadius(sp.renderer, sp.mesh, sp.trisPerSubmesh, center);
            if (r > maxR) maxR = r;
        }
        return maxR;
    }

    // Maps the screen seed into capture space and floods from there; px receives the capture's pixels.
    private byte[] FloodFromScreen(Texture2D cap, int w, int h, Vector2 seedScreen, out Color32[] px)
    {
        Rect pr = viewCamera.pixelRect;
        // The seed is normalised within the viewport, clamped to 0..1, and scaled to 0..w-1. A
        // click at x 960 in a 1920-wide viewport at x 0 gives fx 0.5, and with w 1024, sx =
        // round(0.5 x 1023) = 512. Screen y maps straight onto the row index.
        float fx = Mathf.Clamp01((seedScreen.x - pr.x) / Mathf.Max(1f, pr.width));
        float fy = Mathf.Clamp01((seedScreen.y - pr.y) / Mathf.Max(1f, pr.height));
        int sx = Mathf.Clamp(Mathf.RoundToInt(fx * (w - 1)), 0, w - 1);
        int sy = Mathf.Clamp(Mathf.RoundToInt(fy * (h - 1)), 0, h - 1);
        // The pixel array is handed back so ApplyOverFill can test the same colors the flood used.
        px = cap.GetPixels32();
        return Flood(px, w, h, sx, sy);
    }

    // Max screen distance from the seed of any covered capture pixel (mapped back into the viewport).
    private float CoverageScreenRadius(byte[] cov, int w, int h, Rect vpr, Vector2 center)
    {
        // Each capture pixel spans px by py screen pixels. Pixel i sits at column i % w and row i
        // / w and is measured at its centre, using the same row direction as the seed mapping in
        // FloodFromScreen.
        float px = vpr.width / Mathf.Max(1, w), py = vpr.height / Mathf.Max(1, h);
        // maxR holds a squared distance until the final root, and its start of 1 sets a minimum
        // radius of 1.
        float cx = center.x, cy = center.y, maxR = 1f;
        for (int i = 0; i < cov.Length; i++)
        {
            if (cov[i] == 0) continue;
            float sx = vpr.x + (i % w + 0.5f) * px, sy = vpr.y + (i / w + 0.5f) * py;
            float dx = sx - cx, dy = sy - cy;
            float r = dx * dx + dy * dy;
            if (r > maxR) maxR = r;
        }
        return Mathf.Sqrt(maxR);
    }

    /// <summary>
    /// A 4-connected flood with an explicit stack, so a large region cannot exhaust the call stack.
    /// A pixel is marked seen when pushed, so it is tested at most once. With byColor false, every
    /// opaque pixel connected to the seed would join.
    /// </summary>
    private byte[] Flood(Color32[] px, int w, int h, int sx, int sy)
    {
        int n = w * h;
        if (px == null || px.Length < n) return null;
        int seedIdx = sy * w + sx;
        // The seed index lies inside the capture because FloodFromScreen clamps it.
        if (px[seedIdx].a < 128) return null;          // clicked on empty background
        Color32 seed = px[seedIdx];
        bool byColor = mode == 0;
        float maxDist = Mathf.Clamp01(tolerance) * 765f;   // tolerance fraction of the summed RGB difference (3 x 255)
        byte[] cov = new byte[n];
        bool[] seen = new bool[n];
        Stack<int> stack = new Stack<int>(1024);
        stack.Push(seedIdx); seen[seedIdx] = true;
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            Color32 c = px[cur];
            if (c.a < 128) continue;                  // background never grows the mask
            // Each pixel is compared with the seed color, not with the neighbour it was reached
            // from, so a slow color ramp cannot creep past the tolerance. A rejected pixel stays
            // seen and is not tested again.
            if (byColor && ColorSum(c, seed) > maxDist) continue;
            // Coverage uses only 0 and 255. The bleed seeds from == 255, while Dilate and the mask
            // builder test != 0.
            cov[cur] = 255;
            int x = cur % w, yy = cur / w;
            if (x > 0) TryPush(stack, seen, cur - 1);
            if (x < w - 1) TryPush(stack, seen, cur + 1);
            if (yy > 0) TryPush(stack, seen, cur - w);
            if (yy < h - 1) TryPush(stack, seen, cur + w);
        }
        return cov;
    }

    /// <summary>
    /// Marking on push rather than on pop keeps each pixel on the stack at most once.
    /// </summary>
    private static void TryPush(Stack<int> stack, bool[] seen, int idx)
    {
        if (seen[idx]) return;
        seen[idx] = true; stack.Push(idx);
    }

    // Over: 0 leaves the flood as it is; 1 bleeds the fill across the anti-aliased rim
    // (BleedAcrossEdges); every further step dilates the coverage by one capture-space pixel.
    public void ApplyOverFill(Color32[] px, int w, int h, byte[] cov)
    {
        // Over 3 bleeds across the rim and then adds two dilation rings; Over 1 only bleeds.
        // Values above OverFillMax act as OverFillMax.
        int steps = Mathf.Clamp(overFill, 0, OverFillMax);
        if (steps <= 0) return;
        BleedAcrossEdges(px, w, h, cov);
        if (steps >= 2) Dilate(px, w, h, cov, steps - 1);
    }

    // Grows the coverage by `steps` rings of 4-connected capture pixels. Only opaque pixels
    // (alpha >= 128) are taken, so the fill never spreads onto the background.
    private static void Dilate(Color32[] px, int w, int h, byte[] cov, int steps)
    {
        int n = w * h;
        if (px == null || cov == null || px.Length < n || cov.Length < n) return;
        if (steps <= 0) return;
        // depth records the ring at which a pixel was taken, with seeds at 0. Breadth-first order
        // makes the rings exact in 4-connected distance, so with steps 2 each pixel up to two
        // steps out is taken.
        byte[] depth = new byte[n];
        Queue<int> frontier = new Queue<int>(1024);
        // Every covered pixel seeds the frontier, including those added by the bleed, so the rings
        // start from the bled edge.
        for (int i = 0; i < n; i++) if (cov[i] != 0) frontier.Enqueue(i);
        while (frontier.Count > 0)
        {
            int cur = frontier.Dequeue();
            int d = depth[cur];
            if (d >= steps) continue;
            byte next = (byte)(d + 1);
            int x = cur % w, yy = cur / w;
            if (x > 0) TryTake(px, cov, depth, frontier, cur - 1, next);
            if (x < w - 1) TryTake(px, cov, depth, frontier, cur + 1, next);
            if (yy > 0) TryTake(px, cov, depth, frontier, cur - w, next);
            if (yy < h - 1) TryTake(px, cov, depth, frontier, cur + w, next);
        }
    }

    private static void TryTake(Color32[] px, byte[] cov, byte[] depth, Queue<int> frontier, int idx, byte nextDepth)
    {
        // Marking the pixel covered as soon as it is taken also keeps it from being queued a
        // second time.
        if (cov[idx] != 0) return;
        if (px[idx].a < 128) return;
        cov[idx] = 255;
        depth[idx] = nextDepth;
        frontier.Enqueue(idx);
    }

    // Breadth-first bleed from the covered pixels into the anti-aliased rim around them, at most
    // edgeBleedMaxSteps deep. A neighbour is taken when it is opaque, not darker than the ink
    // floor, and no brighter than the pixel it is reached from plus the slack; taken pixels
    // continue the bleed.
    private void BleedAcrossEdges(Color32[] px, int w, int h, byte[] cov)
    {
        int n = w * h;
        if (px == null || cov == null || px.Length < n || cov.Length < n) return;
        // These thresholds are on a 0..255 luminance scale; the defaults give ink 30.6 and slack
        // 15.3. A covered pixel of luminance 200 pulls a neighbour of 210 (at most 215.3) but not
        // one of 220. A neighbour of 25 is ink and stays out.
        float ink = Mathf.Clamp01(edgeBleedInkFloor) * 255f;
        float slackCap = Mathf.Clamp01(edgeBleedSlack) * 255f;
        int maxSteps = Mathf.Clamp(edgeBleedMaxSteps, 1, 255);
        byte[] depth = new byte[n];
        Queue<int> frontier = new Queue<int>(1024);
        // Every flooded pixel seeds the bleed at depth 0, so interior pixels also try their
        // neighbours, which are mostly already covered.
        for (int i = 0; i < n; i++) if (cov[i] == 255) frontier.Enqueue(i);
        while (frontier.Count > 0)
        {
            int cur = frontier.Dequeue();
            int d = depth[cur];
            // Pixels at the step cap stay covered but stop pulling further.
            if (d >= maxSteps) continue;
            byte next = (byte)(d + 1);
            // The limit follows each pulling pixel, so a chain may rise by the slack at every
            // step. Over 4 steps the total rise can reach 4 x 15.3 = 61.2 above the flood edge.
            float puller = Lum(px[cur]);
            int x = cur % w, yy = cur / w;
            if (x > 0) TryBleed(px, cov, depth, frontier, cur - 1, puller, slackCap, ink, next);
            if (x < w - 1) TryBleed(px, cov, depth, frontier, cur + 1, puller, slackCap, ink, next);
            if (yy > 0) TryBleed(px, cov, depth, frontier, cur - w, puller, slackCap, ink, next);
            if (yy < h - 1) TryBleed(px, cov, depth, frontier, cur + w, puller, slackCap, ink, next);
        }
    }

    // Try to promote one rim pixel into the coverage and push it onto the frontier.
    private static void TryBleed(Color32[] px, byte[] cov, byte[] depth, Queue<int> frontier,
                                    int idx, float pullerLum, float slack, float floor, byte nextDepth)
    {
        // Coverage is marked on take, so each rim pixel is promoted and queued at most once.
        if (cov[idx] == 255) return;
        Color32 c = px[idx];
        if (c.a < 128) return;                            // background never pulled
        float lum = Lum(c);
        if (lum < floor) return;                          // line ink is never promoted
        if (lum > pullerLum + slack) return;              // brighter than the pulling pixel plus slack
        cov[idx] = 255;
        depth[idx] = nextDepth;
        frontier.Enqueue(idx);
    }

    /// <summary>
    /// Weighted luminance of the raw channel bytes, in 0..255. Green weighs most, so a green and a
    /// blue of equal byte values differ widely.
    /// </summary>
    private static float Lum(Color32 c) { return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b; }

    /// <summary>
    /// Sum of absolute channel differences, in 0..765, ignoring alpha. (200,100,50) against
    /// (180,120,50) gives 40.
    /// </summary>
    private static float ColorSum(Color32 a, Color32 b)
    { return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b); }

    /// <summary>
    /// Every channel is set to 0 or 255, so any channel can serve as the mask. Clamp keeps edge
    /// texels from wrapping to the opposite border, and bilinear filtering blends neighbours when
    /// the mask is sampled at another resolution. The caller owns the texture and destroys it.
    /// </summary>
    private Texture2D BuildMaskTexture(byte[] cov, int w, int h)
    {
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Color32[] px = new Color32[cov.Length];
        for (int i = 0; i < cov.Length; i++)
        {
            byte v = cov[i] != 0 ? (byte)255 : (byte)0;
            px[i] = new Color32(v, v, v, v);
        }
        tex.SetPixels32(px);
        tex.Apply(false, false);
        return tex;
    }

    // ---------------------------------------------------------------
    // Render capture: the painted models are rendered once with unlit albedo-only materials into
    // a temporary LDR target (transparent background, no post-processing, no HDR), then the
    // camera state and the original materials are restored and the pixels are read back.
    // ---------------------------------------------------------------
    private Texture2D CaptureUnlit(out int w, out int h)
    {
        // Both capture sides stay at least 1 even for a degenerate viewport. The aspect ratio is
        // kept because one scale applies to both.
        Rect vpr = viewCamera.pixelRect;
        int rw = Mathf.Max(1, Mathf.RoundToInt(vpr.width));
        int rh = Mathf.Max(1, Mathf.RoundToInt(vpr.height));
        float scale = Mathf.Min(1f, (float)maxCaptureDim / Mathf.Max(rw, rh));
        w = Mathf.Max(1, Mathf.RoundToInt(rw * scale));
        h = Mathf.Max(1, Mathf.RoundToInt(rh * scale));

        EnsureUnlitShader();
        if (unlitShader == null) return null;

        // Renderers are deduplicated because paint managers can share one object. Swapping the
        // same renderer twice would save the first unlit clones as its originals, and the restore
        // would leave those clones on it.
        List<Renderer> rends = new List<Renderer>();
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r != null && !rends.Contains(r)) rends.Add(r);
        }

        // The originals are saved per renderer, and every clone is tracked so all of them can be
        // destroyed after the render.
        List<Material[]> oldMats = new List<Material[]>();
        List<Material> newMats = new List<Material>();
        for (int i = 0; i < rends.Count; i++)
        {
            Material[] orig = rends[i].sharedMaterials;
            oldMats.Add(orig);
            Material[] repl = new Material[orig.Length];
            for (int j = 0; j < orig.Length; j++)
            {
                Material clone = MakeUnlit(orig[j]);
                repl[j] = clone;
                newMats.Add(clone);
            }
            rends[i].sharedMaterials = repl;
        }

        // The target has a 24-bit depth buffer, so nearer surfaces hide farther ones in the
        // capture.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Every camera setting changed below is saved first and restored right after Render. The
        // visible view is back to normal before the pixels are read.
        RenderTexture prevTarget = viewCamera.targetTexture;
        Rect prevRect = viewCamera.rect;
        int prevMask = viewCamera.cullingMask;
        CameraClearFlags prevClear = viewCamera.clearFlags;
        Color prevBg = viewCamera.backgroundColor;
        // The render pipeline's per-camera data, present when the camera uses it, holds the
        // post-processing switch.
        var prevUrp = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(viewCamera);
        bool prevPP = prevUrp != null && prevUrp.renderPostProcessing;

        bool prevHDR = viewCamera.allowHDR;
        viewCamera.targetTexture = rt;
        viewCamera.rect = new Rect(0f, 0f, 1f, 1f);
        // Only the paint layers are drawn, the same mask the raycasts use, so gizmos and other
        // scene objects cannot block the flood.
        viewCamera.cullingMask = OrientationGizmo.PaintRaycastMask();
        viewCamera.clearFlags = CameraClearFlags.SolidColor;
        // transparent background: the flood treats alpha < 128 as empty
        viewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        // Post-processing and HDR are switched off for this one render; both would shift pixels
        // away from the albedo colors the flood compares.
        if (prevUrp != null) prevUrp.renderPostProcessing = false;
        viewCamera.allowHDR = false;
        viewCamera.Render();
        viewCamera.targetTexture = prevTarget;
        viewCamera.rect = prevRect;
        viewCamera.cullingMask = prevMask;
        viewCamera.clearFlags = prevClear;
        viewCamera.backgroundColor = prevBg;
        if (prevUrp != null) prevUrp.renderPostProcessing = prevPP;
        viewCamera.allowHDR = prevHDR;

        // Materials are restored before reading back, and the clones are destroyed only after no
        // renderer references them.
        for (int i = 0; i < rends.Count; i++) rends[i].sharedMaterials = oldMats[i];
        for (int i = 0; i < newMats.Count; i++) if (newMats[i] != null) Destroy(newMats[i]);

        // The caller owns the returned capture and destroys it after flooding.
        Texture2D cap = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        RenderTexture prevActive = RenderTexture.active;
        // ReadPixels reads from the active render target, so it is swapped in temporarily and the
        // previous target is put back before the temporary is released.
        RenderTexture.active = rt;
        cap.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        cap.Apply(false, false);
        RenderTexture.active = prevActive;
        RenderTexture.ReleaseTemporary(rt);
        return cap;
    }

    private Material MakeUnlit(Material src)
    {
        // unlit copy showing only the source's albedo texture, untinted
        Material m = new Material(unlitShader);
        // Kept out of the hierarchy and out of scene saving; CaptureUnlit destroys every clone
        // after the render.
        m.hideFlags = HideFlags.HideAndDontSave;
        Texture albedo = GetAlbedoTexture(src);
        if (albedo != null)
        {
            m.mainTexture = albedo;
            // The texture is set both as mainTexture and as _BaseMap, so it appears whichever of
            // the two the found shader samples.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", albedo);
        }
        // A white tint keeps the material color from shifting the albedo.
        m.color = Color.white;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        return m;
    }

    /// <summary>
    /// Tries _BaseMap first, then _MainTex, then the material's mainTexture. If all are missing the
    /// result is null, and the clone renders plain white.
    /// </summary>
    private static Texture GetAlbedoTexture(Material src)
    {
        if (src == null) return null;
        if (src.HasProperty("_BaseMap"))
        {
            Texture tex = src.GetTexture("_BaseMap");
            if (tex != null) return tex;
        }
        if (src.HasProperty("_MainTex"))
        {
            Texture tex = src.GetTexture("_MainTex");
            if (tex != null) return tex;
        }
        return src.mainTexture;
    }

    private void EnsureUnlitShader()
    {
        // The lookup result is cached; when no shader is found it stays null and the search runs
        // again on the next capture.
        if (unlitShader != null) return;
        // the dedicated capture shader first, then generic unlit fallbacks
        unlitShader = Shader.Find("Hidden/SMP/SeedFillCapture");
        // Fallbacks are tried in order until one is found.
        if (unlitShader == null)
            unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
        if (unlitShader == null)
            unlitShader = Shader.Find("Unlit/Texture");
        if (unlitShader == null)
            unlitShader = Shader.Find("Sprites/Default");
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Panel space has y pointing down, so screen y is flipped before conversion. Any picked
        // element counts as UI, while the toolbar's outer container and the preview line ignore
        // picking.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }

    private void EnsureGradPreview()
    {
        if (gradPreview != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        gradPreview = new VisualElement();
        gradPreview.name = "seed-fill-gradient-preview";
        // Ignoring picking keeps the preview from blocking pointer input and from counting in
        // IsPointerOverUI.
        gradPreview.pickingMode = PickingMode.Ignore;
        gradPreview.style.position = Position.Absolute;
        gradPreview.style.height = 2f;
        gradPreview.style.borderTopLeftRadius = 1f;
        gradPreview.style.borderTopRightRadius = 1f;
        gradPreview.style.borderBottomLeftRadius = 1f;
        gradPreview.style.borderBottomRightRadius = 1f;
        gradPreview.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(gradPreview);
    }

    private void UpdateGradPreview(Vector2 startScreenPos, Vector2 endScreenPos)
    {
        EnsureGradPreview();
        if (gradPreview == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return;
        // Both endpoints are converted with y flipped. The element is a 2-pixel bar as long as the
        // segment, centred on its midpoint and rotated by the segment angle. Points 100 apart
        // horizontally give width 100, left = mid.x - 50 and angle 0.
        Vector2 a = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(startScreenPos.x, Screen.height - startScreenPos.y));
        Vector2 b = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(endScreenPos.x, Screen.height - endScreenPos.y));
        float length = Vector2.Distance(a, b);
        Vector2 mid = (a + b) * 0.5f;
        float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;

        // The theme is looked up lazily, inactive objects included, and the accent is reapplied
        // every update so the line follows theme changes.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (theme != null) gradPreview.style.backgroundColor = theme.GetAccent();

        // The width floors at 1, so a press without movement still shows a dot.
        gradPreview.style.width = Mathf.Max(1f, length);
        gradPreview.style.left = mid.x - length * 0.5f;
        gradPreview.style.top = mid.y - 1f;
        gradPreview.style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
        gradPreview.style.display = DisplayStyle.Flex;
    }

    private void HideGradPreview()
    {
        if (gradPreview != null) gradPreview.style.display = DisplayStyle.None;
    }

    // ---------------------------------------------------------------
    // Toolbar (programmatic, built once) - a segmented control plus its own tolerance row
    // ---------------------------------------------------------------

    private void EnsureBar()
    {
        // The bar is built at most once. Without a UI document nothing is built, and the next call
        // tries again. Saved mode, tolerance and Over are loaded here, before anything reads them.
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        mode = UserPreferences.GetSeedFillMode(mode);
        tolerance = UserPreferences.GetSeedFillTolerance(tolerance);
        overFill = Mathf.Clamp(UserPreferences.GetSeedFillOver(overFill), 0, OverFillMax);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The bar is placed in the first host found from the list, falling back to the document
        // root.
        VisualElement host = root.Q<VisualElement>("central-tool-settings")
                          ?? root.Q<VisualElement>("viewport-overlay")
                          ?? root.Q<VisualElement>("app")
                          ?? root;

        bar = new VisualElement();
        bar.name = "seed-fill-modes";
        // The outer bar ignores picking, so clicks on empty toolbar space count as not over UI.
        bar.pickingMode = PickingMode.Ignore;
        IStyle s = bar.style;
        s.flexDirection = FlexDirection.Row;
        s.justifyContent = Justify.Center;
        s.alignItems = Align.Center;

        VisualElement panel = new VisualElement();
        IStyle ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 8f; ps.paddingRight = 8f; ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.height = 48f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f; ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f; ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = border; ps.borderBottomColor = border; ps.borderLeftColor = border; ps.borderRightColor = border;

        VisualElement seg = new VisualElement();
        seg.AddToClassList("segmented");
        seg.style.flexDirection = FlexDirection.Row;
        seg.style.alignItems = Align.Center;
        seg.style.marginLeft = 2f;
        colorBtn = BuildSeg("Color", "Flood while the color stays within Tolerance of the clicked pixel");
        geometryBtn = BuildSeg("Islands", "Fill every polygon edge-connected to the one you click (crosses UV seams; a shared point is not enough)");
        polyBtn = BuildSeg("Poly", "Brush-drag to flat-fill every mesh triangle the brush sphere overlaps (brush Size sets the sphere)");
        modelBtn = BuildSeg("Model", "Fill EVERY polygon of the whole model at once (all meshes; click anywhere - the click point is only the radial gradient center)");
        meshBtn = BuildSeg("Mesh", "Fill ONLY the currently selected mesh (Meshes-panel selection) and nothing else");
        grooveBtn = BuildSeg("Groove", "Click the VALLEY of a panel line and the paint runs the length of that groove and stops at its walls - it follows bends and crosses UV seams. Hover to see the run before you spend it. Needs a moment to read the surface the first time.");
        // Every button routes through SetMode, which saves the choice and switches the Poly and
        // Groove controllers.
        colorBtn.clicked += delegate { SetMode(0); };
        geometryBtn.clicked += delegate { SetMode(1); };
        polyBtn.clicked += delegate { SetMode(2); };
        modelBtn.clicked += delegate { SetMode(3); };
        meshBtn.clicked += delegate { SetMode(4); };
        grooveBtn.clicked += delegate { SetMode(SeedFillController.ModeGroove); };
        // order: Model / Mesh, then Islands, Poly, Color and Groove
        seg.Add(modelBtn);
        seg.Add(meshBtn);
        seg.Add(geometryBtn);
        seg.Add(polyBtn);
        seg.Add(colorBtn);
        seg.Add(grooveBtn);
        panel.Add(seg);

        tolRow = new VisualElement();
        tolRow.style.flexDirection = FlexDirection.Row;
        tolRow.style.alignItems = Align.Center;
        tolRow.style.marginLeft = 12f;
        // The chip getters read the fields directly, and the setters go through SetTolerance and
        // SetOverFill, which clamp the value and save it.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 140f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        tolChip = chipBar.BuildChip("Tolerance", 0f, 1f,
            () => tolerance, v => SetTolerance(v), v => v.ToString("0.00"),
            "Flood while the color stays within this much of the clicked pixel (Color mode only).");
        tolRow.Add(tolChip);
        overChip = chipBar.BuildChip("Over", 0f, OverFillMax, () => overFill, v => SetOverFill(v), v => Mathf.RoundToInt(v).ToString(),
            "How far the fill reaches PAST where the color match stopped (Color mode only). 0 = stop there and keep the existing anti-aliasing. 1 = overwrite the anti-aliased edge up to the solid line. 2 and up = that many pixels further, into the line itself - raise it when a soft, wide glow leaves a gray rim behind. Steps are capture-space pixels, so on a large viewport one step is worth more than one screen pixel.");
        overChip.style.marginLeft = 8f;
        tolRow.Add(overChip);
        chipBar.EnsurePopup();
        panel.Add(tolRow);

        bar.Add(panel);
        host.Add(bar);
        // The bar is hidden until ShowBar; the highlight and chip states are set now, so they are
        // right when it first shows.
        bar.style.display = DisplayStyle.None;
        RefreshModeButtons();
        RefreshTolVisibility();
    }

    /// <summary>
    /// Buttons keep their natural width with a 64-pixel minimum; the active look comes from
    /// SetSegActive.
    /// </summary>
    private Button BuildSeg(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("seg-btn");
        b.style.flexGrow = 0f;
        b.style.flexBasis = StyleKeyword.Auto;
        b.style.minWidth = 64f;
        b.style.marginLeft = b.style.marginRight = 0f;
        b.style.paddingLeft = b.style.paddingRight = 10f;
        return b;
    }

    /// <summary>
    /// Builds the bar first, so saved preferences are loaded before the chosen mode replaces and
    /// saves over them.
    /// </summary>
    public void SelectMode(int m) { EnsureBar(); SetMode(m); }

    /// <summary>
    /// Updates the highlight, the chip enabling and the Poly/Groove controllers together, and saves
    /// the mode.
    /// </summary>
    private void SetMode(int m)
    {
        mode = m;
        UserPreferences.SaveSeedFillMode(m);
        RefreshModeButtons();
        RefreshTolVisibility();
        ApplyPolyMode();
        ApplyGrooveMode();
    }

    private void SetTolerance(float t)
    {
        // Out-of-range input is clamped to 0..1 before it is stored and saved.
        tolerance = Mathf.Clamp01(t);
        UserPreferences.SaveSeedFillTolerance(tolerance);
    }

    /// <summary>
    /// Chip values are rounded and clamped, so 2.6 from the slider becomes 3.
    /// </summary>
    private void SetOverFill(float v) { overFill = Mathf.Clamp(Mathf.RoundToInt(v), 0, OverFillMax); UserPreferences.SaveSeedFillOver(overFill); }

    private void RefreshModeButtons()
    {
        SetSegActive(colorBtn, mode == 0);
        SetSegActive(geometryBtn, mode == 1);
        SetSegActive(polyBtn, mode == 2);
        SetSegActive(modelBtn, mode == 3);
        SetSegActive(meshBtn, mode == 4);
        SetSegActive(grooveBtn, mode == SeedFillController.ModeGroove);
    }

    /// <summary>
    /// Active buttons get the stylesheet classes plus inline accent colors from the theme. Inactive
    /// buttons lose the classes and have their inline values reset with StyleKeyword.Null, so the
    /// stylesheet rules apply again.
    /// </summary>
    private void SetSegActive(Button btn, bool active)
    {
        if (btn == null) return;
        if (active)
        {
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
            if (theme != null)
            {
                Color acc = theme.GetAccent();
                btn.style.backgroundColor = acc;
                btn.style.color = theme.ContrastText(acc);
                theme.SetBorderColor(btn, theme.ContrastEdge(acc));
                btn.style.unityFontStyleAndWeight = theme.AccentIsLight(acc) ? FontStyle.Bold : FontStyle.Normal;
            }
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// The row itself stays visible in every mode; only the chips are enabled or disabled.
    /// </summary>
    private void RefreshTolVisibility()
    {
        if (tolRow == null) return;
        tolRow.style.display = DisplayStyle.Flex;
        // the chips only apply to Color mode
        bool colorMode = mode == 0;
        // Without the chip bar there are no chips to update.
        if (chipBar == null) return;
        if (tolChip != null) chipBar.SetChipEnabled(tolChip, colorMode);
        if (overChip != null) chipBar.SetChipEnabled(overChip, colorMode);
    }

    /// <summary>
    /// Refreshes the chip theme and values on each show, so the chips reflect values changed while
    /// the bar was hidden.
    /// </summary>
    private void ShowBar()
    {
        EnsureBar();
        if (bar != null) bar.style.display = DisplayStyle.Flex;
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    /// <summary>
    /// Closing the popup keeps an open chip editor from lingering after the tool is switched off.
    /// </summary>
    private void HideBar()
    {
        if (bar != null) bar.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
    }

    /// <summary>
    /// Update calls this each frame while the tool is active, before its mode and state checks.
    /// </summary>
    public void TickToolbar()
    {
        if (chipBar != null) chipBar.Tick(bar);
    }

    /// <summary>
    /// Frees any pending drag mask and detaches the preview line and the toolbar from the UI
    /// document.
    /// </summary>
    void OnDestroy()
    {
        CancelGradientDrag();
        if (gradPreview != null && gradPreview.parent != null) gradPreview.parent.Remove(gradPreview);
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
    }
}
