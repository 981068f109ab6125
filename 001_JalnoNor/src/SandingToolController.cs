/*
 * Drives the sanding tool. It builds the bottom chip bar and, once sanding is initialized, keeps
 * stepping through the convexity maps a submesh at a time in a coroutine. It also turns pointer
 * drags over the model into shader-projected dabs. Update turns a press into the first dab, fills
 * each later drag with evenly spaced dabs, and on release commits every paint manager the stroke
 * touched. Each dab draws the hit submesh into the active layer of the albedo manager and then of
 * each fanned-out channel manager. The shader reads per-frame and per-stroke copies of that layer,
 * which live until the stroke is committed or sanding goes down.
 */
using System.Collections;
using System.Collections.Generic;
using JalnoNor.PBR;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// The Sanding settings bar: the attached popup chip bar along the bottom of
/// the viewport - Initialize Sanding, the Edges and Scuff chips, More Settings.
///
/// Painting projects each dab through the SandingBrushProject shader onto the
/// active layer of the hit submesh, reading the layer as it was at the start of
/// the stroke and at the start of the frame, gated by the model's edge map.
///
/// While sanding is up the input blocker is told so, and strokes over the
/// viewport route through here.
/// </summary>
public class SandingToolController : MonoBehaviour
{
    /// <summary>
    /// Every reference below is null-checked before use except viewCamera, which Update fills from
    /// Camera.main before any dab is projected.
    /// </summary>
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;

    /// <summary>
    /// brushSettings supplies the world-space radius (default 0.25 when unset) and the opacity that
    /// becomes each dab's _Bite.
    /// </summary>
    [Header("Shared brush settings")]
    public DecalSettings brushSettings;
    /// <summary>
    /// seamFixBrush serves two roles: it is the stick-to-surface switch when decalBrush is unset,
    /// and its autoSeamFix flag decides whether strokes are dilated on commit.
    /// </summary>
    public DecalBrushController seamFixBrush;

    [Header("Sanding")]
    public SandingConvexityMap convexityMap;
    public bool respectSurfaceIsland = true;
    public SurfaceIslandMask surfaceIsland;
    public DecalBrushController decalBrush;
    public PlainStrokeChannels plainStroke;
    public ChannelGroupTargeting channelTargeting;
    public MaterialBrushController materialBrush;
    /// <summary>
    /// Reused list handed to plainStroke.FanOutChannels on every dab, so fanning out does not
    /// allocate a fresh list per dab.
    /// </summary>
    readonly List<PaintChannel> sandFanScratch = new List<PaintChannel>();

    /// <summary>
    /// Clamped to 0..1 before it reaches the shader as _EdgeRate.
    /// </summary>
    public float edgeRate = 1f;

    [Header("Brush tip")]
    public float proximity = 2f;
    /// <summary>
    /// Clamped to 0..1, then multiplied by dabFlowScale and capped at 1; for example 0.04 at a
    /// scale of 2 gives a _Flow of 0.08.
    /// </summary>
    public float flow = 0.04f;
    /// <summary>
    /// Replaced on every dab by the shared brush opacity (1 when brushSettings is unset), so the
    /// value sent as _Bite follows the brush panel.
    /// </summary>
    public float bite = 1f;

    [Header("Which surfaces (degrees off vertical)")]
    public float flatRate = 0.10f;
    /// <summary>
    /// Angles become the shader's 0..1 range by dividing by 90: 12 degrees gives about 0.133, and
    /// edgeSoftDegrees of 26 gives about 0.289, with a floor of 0.5 degrees for the soft range.
    /// </summary>
    public float edgeDegrees = 12f;
    public float edgeSoftDegrees = 26f;
    /// <summary>
    /// Sent as _Grit with a floor of 0.05.
    /// </summary>
    public float grit = 1f;

    [Header("Edges")]
    public float corner = 2f;
    /// <summary>
    /// Inverted into _Crisp: a thickness of 0.8 sends 0.2.
    /// </summary>
    public float thickness = 0.8f;
    /// <summary>
    /// Clamped to 0..0.5 for _BlobReach; blobCornerBias is clamped to 0..1.
    /// </summary>
    public float blobReach = 0.08f;
    public float blobCornerBias = 0.75f;

    [Header("Scuff")]
    public float scratch = 0.35f;
    /// <summary>
    /// Mapped through GrainFrequency, so a larger value gives a lower frequency: 0.65 gives about
    /// 34.1.
    /// </summary>
    public float grainScale = 0.65f;

    /// <summary>The shared UI theme - the accent for the bar's button.</summary>
    public UIThemeController theme;

    /// <summary>
    /// The status strip: while the edge map is being built, its "Finding
    /// edges" progress shows there as text in the theme's accent.
    /// </summary>
    public StatusBarController statusBar;

    /// <summary>
    /// Shown while several submeshes still need their edge map, with a cancel
    /// button; the maps are built one submesh at a time underneath it.
    /// </summary>
    public BakeProgressDialogController bakeProgress;

    /// <summary>The mode system: the sanding mode's own options panel. The
    /// More Settings button routes through its tab button.</summary>
    public ModeController modeController;

    /// <summary>The sanding options panel, refreshed when a bar chip changes
    /// a value.</summary>
    public SandingOptionsPanel optionsPanel;

    /// <summary>
    /// invert is sent as _Invert on every dab; eraseAlbedo switches the albedo pass to erase mode
    /// and drops its material stencil.
    /// </summary>
    [Header("Behaviour")]
    public bool invert;
    public bool eraseAlbedo;

    /// <summary>Blobbiness, 0 = plain edge wear .. 1 = full blob tips.</summary>
    public float blobbiness;

    /// <summary>Master switch while this mode is up: the sanding bar is shown
    /// and a press over the model is accepted for sanding.</summary>
    public bool sandingActive;

    /// <summary>
    /// Created on first use from the hidden shader and destroyed in OnDestroy; every dab overwrites
    /// its properties before drawing.
    /// </summary>
    Material projectMaterial;
    /// <summary>
    /// Per-manager copy of the active layer, taken at most once per frame and keyed to the frame
    /// number in frameSnapFrame.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> frameSnaps =
        new Dictionary<PaintManager, RenderTexture>();
    readonly Dictionary<PaintManager, int> frameSnapFrame =
        new Dictionary<PaintManager, int>();
    /// <summary>
    /// Per-manager copy of the layer from the first dab of the current stroke; cleared by
    /// ReleaseSnapshots, so the next stroke takes fresh copies.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> strokeSnaps =
        new Dictionary<PaintManager, RenderTexture>();
    /// <summary>
    /// Screen radius of the last projected dab, which sets dab spacing for the next segment; 32 is
    /// only a starting value before any dab.
    /// </summary>
    float lastRadiusPx = 32f;
    /// <summary>
    /// Stays 1 outside PaintSegment; during a near-still segment it carries the frame-time flow
    /// scale into each ProjectSandAt.
    /// </summary>
    float dabFlowScale = 1f;

    /// <summary>
    /// Set only when the press's first dab lands on the model, so a press that misses leaves the
    /// drag unpainted until the next press.
    /// </summary>
    bool strokePainting;
    /// <summary>
    /// Mirrors what was last pushed to orbitCamera.blockInput, so LockCamera writes only on an
    /// actual change.
    /// </summary>
    bool cameraLocked;
    Vector2 lastPaintScreen;
    /// <summary>
    /// Every manager a dab drew into since the last commit; RenderPainted refreshes them and
    /// CommitPaint dilates and commits them.
    /// </summary>
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    // ---- edge map warmup ------------------------------------------------------

    Coroutine warmupRoutine;
    /// <summary>
    /// Non-null only while this controller owns the shared bake dialog; a dialog opened by someone
    /// else is left alone.
    /// </summary>
    BakeProgressDialogController warmupDialog;
    /// <summary>
    /// Pending count at the moment the dialog opened, used as the denominator for progress; 0 when
    /// no dialog is up.
    /// </summary>
    int warmupTotal;
    /// <summary>
    /// Set by the dialog's cancel callback and cleared by KickWarmup; the warmup loop exits on its
    /// next check.
    /// </summary>
    public bool warmupCancelled;
    /// <summary>
    /// Last text this controller put in the status bar, so repeats are skipped and a clear only
    /// happens after something was shown.
    /// </summary>
    string lastBakeText = "";

    // ---- the bar: Initialize + the popup chip bar ---------------------------

    /// <summary>True once Initialize Sanding has been pressed for this model.</summary>
    public bool sandingInitialized;

    /// <summary>
    /// barRoot holds initBox (the Initialize button) and optionsBox (chips and More);
    /// ApplyInitState shows exactly one of the two.
    /// </summary>
    VisualElement barRoot;
    VisualElement optionsBox;
    VisualElement initBox;
    PopupChipBar chipBar;
    Button initBtn;
    Button moreBtn;

    /// <summary>Last frame's options-panel-open state, so Update can spot the
    /// closes no button routed (a tool tab's click shuts the panel directly).</summary>
    bool lastOptionsOpen;

    /// <summary>
    /// Called by the mode switch: the mode came up or went down. Shows or
    /// hides the bar and arms the input blocker. Until Initialize is pressed
    /// the bar is just the button.
    /// </summary>
    public void SetActive(bool on)
    {
        // The blocker is armed before the bar exists, so the flag is right even when the UI
        // document is not ready yet.
        sandingActive = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.sandingToolActive = on;
        }

        if (on)
        {
            // the bar is built lazily, once the document's root exists
            if (EnsureBar())
            {
                barRoot.style.display = DisplayStyle.Flex;
            }
            if (chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }

            // Runs every time because EnsureBar may have just built the boxes, and a model reset
            // may have happened while the bar was hidden.
            ApplyInitState();
            // an already initialized model picks its edge map warmup back up
            if (sandingInitialized)
            {
                KickWarmup();
            }
        }
        else
        {
            // Going down mid-stroke commits what was painted so far instead of dropping it, then
            // frees the camera and the layer copies.
            if (strokePainting)
            {
                CommitPaint();
            }

            LockCamera(false);
            ReleaseSnapshots();
            if (barRoot != null)
            {
                // display:none so picking ignores the children - a visibility-only
                // hide would keep catching clicks meant for the viewport
                barRoot.style.display = DisplayStyle.None;
            }

            // The warmup loop also checks sandingActive, but stopping it here ends it at once
            // rather than after its next yield.
            if (warmupRoutine != null)
            {
                StopCoroutine(warmupRoutine);
                warmupRoutine = null;
            }
            CloseWarmupDialog();
        }
    }

    /// <summary>
    /// The bar's "Initialize Sanding" button: reveals the options and starts
    /// building the edge map.
    /// </summary>
    public void InitializeSanding()
    {
        // Pressing Initialize again is a no-op, so a second click cannot restart or duplicate the
        // warmup.
        if (sandingInitialized)
        {
            return;
        }

        sandingInitialized = true;
        ApplyInitState();
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }

        // Starts building maps at once; KickWarmup also clears any earlier cancel so the loop can
        // run.
        KickWarmup();
    }

    /// <summary>
    /// Fresh-model hook: called when a model loads, so Initialize Sanding is
    /// needed again and the previous model's edge map is never reused.
    /// </summary>
    public void ResetInitialization()
    {
        // Cleared first so ApplyInitState at the end brings back the Initialize button in place of
        // the chips.
        sandingInitialized = false;

        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
        }
        CloseWarmupDialog();

        // drop every mesh's map and pending request so nothing is reused
        // against the new model
        if (convexityMap != null)
        {
            convexityMap.ClearCache();
        }

        ApplyInitState();
    }

    // ---- per-frame input ----------------------------------------------------

    void Update()
    {
        // While the mode is down nothing here runs, not even the chip bar's Tick.
        if (!sandingActive)
        {
            return;
        }
        if (chipBar != null)
        {
            // Tick needs barRoot, so the chip bar can relate its popup to the bar.
            chipBar.Tick(barRoot);
        }

        // the More button's look tracks the REAL panel state - tool tabs close
        // the submenu without going through its button
        bool panelOpen = OptionsPanelOpen();
        if (panelOpen != lastOptionsOpen)
        {
            lastOptionsOpen = panelOpen;
            SetOptionsLook(panelOpen);
        }

        // the shortcuts dormancy: typing shortcuts must not paint
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting)
            {
                CommitPaint();
            }

            LockCamera(false);
            return;
        }

        // Leaving the painting state, or losing the engine, layers or edge map mid-stroke, ends
        // the stroke the same way.
        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null
            || layerManager == null
            || convexityMap == null)
        {
            if (strokePainting)
            {
                CommitPaint();
            }

            LockCamera(false);
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null)
        {
            return;
        }

        // No pointer device means no position to sample, so the frame is skipped without touching
        // the stroke.
        if (!PointerInput.HasDevice())
        {
            return;
        }

        Vector2 screenPos = PointerInput.Position();

        // Any of the three camera states counts as busy, which both refuses a new press and ends a
        // stroke already running.
        bool orbitBusy = orbitCamera != null
            && (orbitCamera.isRotating
                || orbitCamera.isRecentering
                || orbitCamera.paintSuppressedByNav);

        // the Magic Area is the tumble surface - never paint inside it
        bool overMagicArea = orbitCamera != null
            && orbitCamera.IsInMagicArea(screenPos);

        // A press is refused while the camera is busy, over the tumble area, or over any pickable
        // UI element, and only then starts a stroke.
        if (PointerInput.WasPressedThisFrame()
            && !orbitBusy
            && !overMagicArea
            && !IsPointerOverUI(screenPos))
        {
            if (ProjectSandAt(screenPos)) // the first dab lands on the press
            {
                strokePainting = true;
                lastPaintScreen = screenPos;
                LockCamera(true);
                // Pushes the freshly painted layers to display in the same frame as the first dab.
                RenderPainted();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // the camera started moving mid-stroke: end the stroke here
            if (orbitBusy)
            {
                // Commits what was painted before the camera moved; strokePainting turns false, so
                // later frames of this press paint nothing.
                CommitPaint();
                LockCamera(false);
                return;
            }

            // The segment starts where the last one ended; its first dab is one spacing along, so
            // the previous end point is not dabbed twice.
            PaintSegment(lastPaintScreen, screenPos);

            lastPaintScreen = screenPos;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release frame still paints up to the release position before committing, so the
            // last bit of the drag is kept.
            PaintSegment(lastPaintScreen, screenPos);
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnEnable()
    {
        // Warmup only resumes if sanding is both up and initialized, matching the conditions
        // SetActive and InitializeSanding use.
        if (sandingActive && sandingInitialized)
        {
            KickWarmup();
        }
    }

    void OnDisable()
    {
        // an in-progress stroke must not be left stranded if the tool
        // deactivates mid-press
        if (strokePainting)
        {
            CommitPaint();
        }

        LockCamera(false);
        ReleaseSnapshots();
        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
            CloseWarmupDialog();
        }
    }

    void OnDestroy()
    {
        // Snapshots come from the temporary render-texture pool and go back to it here; the
        // material is owned by this component.
        ReleaseSnapshots();
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }

    // ---- painting -----------------------------------------------------------

    /// <summary>
    /// Fills a drag with dabs spaced a quarter of the last dab's screen radius
    /// apart (at least 4 px), at most 1024 per segment. A pointer that barely
    /// moved scales the dab's flow by the frame time instead.
    /// </summary>
    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is a quarter of the last dab's radius with a 4 px floor. With a 32 px radius the
        // spacing is 8 px, so a 50 px drag gives ceil(6.25) = 7 dabs, and the 1024 cap bounds a
        // very long jump.
        float dabSpacing = Mathf.Max(4f, lastRadiusPx * 0.25f);
        float dragDistance = Vector2.Distance(from, to);

        // At least one step is taken even for zero distance, so a pointer held still still puts
        // down one dab each frame.
        int steps = Mathf.Clamp(
            Mathf.CeilToInt(dragDistance / Mathf.Max(0.5f, dabSpacing)),
            1,
            1024);

        // Under 0.75 px of motion, flow scales with frame time so a held-still brush builds up per
        // second, not per frame: 1/30 s gives 2, 1/60 s gives 1, clamped to 0.15..3.
        bool settle = dragDistance < 0.75f;
        dabFlowScale = settle
            ? Mathf.Clamp(Time.deltaTime * 60f, 0.15f, 3f)
            : 1f;
        // i starts at 1, so dabs land at 1/steps .. steps/steps of the way and the last dab sits
        // exactly on the current pointer.
        for (int i = 1; i <= steps; i++)
        {
            ProjectSandAt(Vector2.Lerp(from, to, (float)i / steps));
        }
        // Reset so a press dab outside PaintSegment always uses full flow.
        dabFlowScale = 1f;
    }

    /// <summary>
    /// One sand dab: ray to the model, resolve the hit submesh's paint manager
    /// and its edge map, set the projection material's settings, then draw onto
    /// the albedo layer (when albedo is written) and fan out onto the other
    /// channels of the stroke.
    /// </summary>
    bool ProjectSandAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // The engine's raycast is used when there is an engine; otherwise plain physics with the
        // same mask. Both must hit a triangle on a collider for a dab to land.
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            return false;
        }

        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            return false;
        }

        GameObject target = hit.collider.gameObject;
        // The submesh comes from the hit triangle, but DrawSandPass draws the submesh of the
        // resolved manager, which differs when the manager is a fallback.
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null)
        {
            return false;
        }

        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(target, submesh);
        if (pm == null)
        {
            return false;
        }

        // No edge map for this manager means no dab; maps are built by the warmup, so sanding
        // stays inert until the hit submesh's map exists.
        Texture2D mask = convexityMap.GetMap(pm);
        if (mask == null)
        {
            return false;
        }

        if (!EnsureProjectMaterial())
        {
            return false;
        }

        float radiusPx = ScreenRadiusPx(hit.point);
        // Stored so the next PaintSegment spaces its dabs to the brush size at the most recent
        // hit.
        lastRadiusPx = radiusPx;
        // Solves or clears the surface island for this hit before any pass binds it.
        SolveIslandForDab(hit);

        // The shader gets the view-projection matrix, viewport rect and brush center in screen
        // pixels, so it can test each texel's screen position against the brush disc.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect camRect = viewCamera.pixelRect;
        projectMaterial.SetTexture("_ConvexTex", mask);
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(camRect.x, camRect.y, camRect.width, camRect.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_Proximity", Mathf.Max(0.05f, proximity));
        float dabFlow = Mathf.Min(1f, Mathf.Clamp01(flow) * dabFlowScale);
        projectMaterial.SetFloat("_Flow", dabFlow);
        bite = PaintOpacity();
        projectMaterial.SetFloat("_Bite", Mathf.Clamp01(bite));
        projectMaterial.SetFloat("_FlatRate", Mathf.Clamp01(flatRate));
        projectMaterial.SetFloat("_EdgeRate", Mathf.Clamp01(edgeRate));
        // degrees to the shader's 0..1 range (90 degrees = 1)
        const float DegreesToUnit = 1f / 90f;
        projectMaterial.SetFloat("_EdgeThreshold", Mathf.Clamp01(edgeDegrees * DegreesToUnit));
        projectMaterial.SetFloat("_EdgeSoft", Mathf.Max(0.5f, edgeSoftDegrees) * DegreesToUnit);
        projectMaterial.SetFloat("_Grit", Mathf.Max(0.05f, grit));
        projectMaterial.SetFloat("_Corner", Mathf.Clamp(corner, 1f, 4f));
        // Fixed factor sent to the shader; not driven by any setting.
        projectMaterial.SetFloat("_ExposureScale", 3f);
        projectMaterial.SetFloat("_Crisp", 1f - Mathf.Clamp01(thickness));
        projectMaterial.SetFloat("_Blob", Mathf.Clamp01(blobbiness));
        projectMaterial.SetFloat("_BlobReach", Mathf.Clamp(blobReach, 0f, 0.5f));
        projectMaterial.SetFloat("_BlobCorner", Mathf.Clamp01(blobCornerBias));
        projectMaterial.SetFloat("_Scratch", Mathf.Clamp01(scratch));
        projectMaterial.SetFloat("_GrainFreq", GrainFrequency());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        bool any = false;
        // Set once for the dab; every pass below, albedo and fanned-out channels alike, shares it.
        projectMaterial.SetFloat("_Invert", invert ? 1f : 0f);
        if (AlbedoEnabled())
        {
            // Albedo is drawn in the brush colour; erase mode drops the material stencil and
            // switches the pass to erase.
            any |= DrawSandPass(pm, mesh, hit, PaintColor(), eraseAlbedo ? null : AlbedoStencil(pm), eraseAlbedo);
        }

        // Fan-out runs even when albedo is off, so the dab still counts if only another channel
        // was painted.
        any |= FanOutSandChannels(pm, mesh, hit);
        return any;
    }

    bool DrawSandPass(PaintManager target, Mesh mesh, RaycastHit hit, Color color)
    {
        return DrawSandPass(target, mesh, hit, color, null, false);
    }

    bool DrawSandPass(PaintManager target, Mesh mesh, RaycastHit hit, Color color, Texture stencil)
    {
        return DrawSandPass(target, mesh, hit, color, stencil, false);
    }

    /// <summary>
    /// Draws the hit submesh with the projection material into the target's
    /// active layer, reading this frame's and this stroke's snapshots of it.
    /// </summary>
    bool DrawSandPass(PaintManager target, Mesh mesh, RaycastHit hit, Color color, Texture stencil, bool erase)
    {
        if (target == null || layerManager == null)
        {
            return false;
        }

        // Each pass writes the manager's active layer; a manager without one is skipped and the
        // dab does not count for it.
        RenderTexture targetRT = layerManager.GetActiveLayerRenderTexture(target);
        if (targetRT == null)
        {
            return false;
        }

        // The frame copy must be taken before this draw changes targetRT; later dabs in the same
        // frame reuse it.
        RenderTexture frame = FrameSnapshot(target, targetRT);
        if (frame == null)
        {
            return false;
        }

        RenderTexture stroke = StrokeSnapshot(target, targetRT);
        if (stroke == null)
        {
            return false;
        }

        projectMaterial.SetTexture("_MainTex", frame);
        projectMaterial.SetTexture("_OrigTex", stroke);
        projectMaterial.SetColor("_PaintColor", color);
        projectMaterial.SetFloat("_Erase", erase ? 1f : 0f);
        projectMaterial.SetFloat("_UseStencil", stencil != null ? 1f : 0f);
        if (stencil != null)
        {
            projectMaterial.SetTexture("_StencilTex", stencil);
        }

        // Clamped into the mesh's submesh range, so a manager whose SubMesh is out of range draws
        // a valid submesh.
        int submesh = Mathf.Clamp(target.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // DrawMeshNow renders into RenderTexture.active, so the target is bound only around the
        // draw and the previous target restored after it.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = targetRT;
        // The island is bound only for this draw and unbound right after, so it never leaks into
        // another manager's pass.
        BindIsland(target);
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, submesh);
        UnbindIsland();
        RenderTexture.active = previous;
        // Mip levels are rebuilt after each draw so sampled lower mips match the new layer
        // contents.
        if (targetRT.useMipMap)
        {
            targetRT.GenerateMips();
        }

        // Recording the manager here is what makes RenderPainted and CommitPaint process it.
        paintedPms.Add(target);
        return true;
    }

    /// <summary>
    /// The same dab onto every other channel the stroke writes; a material
    /// stroke also covers the channels it supplies or already has a layer for.
    /// </summary>
    bool FanOutSandChannels(PaintManager albedoPm, Mesh mesh, RaycastHit hit)
    {
        if (plainStroke == null || paintEngine == null || albedoPm == null)
        {
            return false;
        }

        // The list from FanOutChannels is the shared scratch list, so channels added below are
        // rebuilt on each dab.
        List<PaintChannel> channels = plainStroke.FanOutChannels(albedoPm, sandFanScratch);
        if (channels == null)
        {
            return false;
        }

        // With a material stroke, each cover channel missing from the list is added when the
        // material supplies it or the manager already has a layer for it.
        if (MaterialStrokeApplies())
        {
            for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
            {
                PaintChannel ch = PlainStrokeChannels.CoverChannels[i];
                if (channels.Contains(ch))
                {
                    continue;
                }
                if (materialBrush.Supplies(ch))
                {
                    channels.Add(ch);
                }
                else if (paintEngine.ChannelManagerFor(albedoPm, ch) != null)
                {
                    channels.Add(ch);
                }
            }
        }

        if (channels.Count == 0)
        {
            return false;
        }

        bool any = false;
        for (int i = 0; i < channels.Count; i++)
        {
            PaintChannel ch = channels[i];
            // The channel's own manager is created when needed; a channel that cannot get one is
            // skipped without ending the loop.
            PaintManager write = paintEngine.EnsureChannelManager(albedoPm, ch);
            if (write == null)
            {
                continue;
            }
            if (channelTargeting != null)
            {
                channelTargeting.TargetChannel(albedoPm, ch);
            }

            // With a material stroke the channel uses the material's stencil when it has one, and
            // the neutral value otherwise; without one it uses the plain stroke's colour.
            Texture stencil = MaterialStrokeApplies() ? materialBrush.StencilFor(albedoPm, ch) : null;
            Color color = MaterialStrokeApplies() && stencil == null
                ? MaterialAbsenceNeutral(ch)
                : plainStroke.ColorFor(ch);
            if (DrawSandPass(write, mesh, hit, color, stencil))
            {
                any = true;
            }
        }

        return any;
    }

    /// <summary>The neutral value a channel gets where the material has no map for it.</summary>
    Color MaterialAbsenceNeutral(PaintChannel ch)
    {
        if (ch == PaintChannel.Metallic)
        {
            // Neutral values: metallic 0, AO 1, height 0.5; any other channel falls back to the
            // plain stroke's colour.
            return WearToolPreset.ChannelWriteColor(0f, 0f, 0f, plainStroke.compensateColorSpace);
        }
        if (ch == PaintChannel.AO)
        {
            return WearToolPreset.ChannelWriteColor(1f, 1f, 1f, plainStroke.compensateColorSpace);
        }
        if (ch == PaintChannel.Height)
        {
            return WearToolPreset.ChannelWriteColor(0.5f, 0.5f, 0.5f, plainStroke.compensateColorSpace);
        }
        return plainStroke.ColorFor(ch);
    }

    public bool MaterialStrokeApplies()
    {
        return materialBrush != null && materialBrush.IsActive;
    }

    Texture AlbedoStencil(PaintManager albedoPm)
    {
        if (!MaterialStrokeApplies() || albedoPm == null)
        {
            return null;
        }

        // A found albedo stencil is credited to the material brush via NoteStrokeCredit; no
        // stencil, no credit.
        Texture2D stencil = materialBrush.StencilFor(albedoPm, PaintChannel.Albedo);
        if (stencil != null)
        {
            materialBrush.NoteStrokeCredit();
        }
        return stencil;
    }

    public bool AlbedoEnabled()
    {
        if (plainStroke == null || plainStroke.writeMask == null)
        {
            // With no write mask set, albedo counts as written.
            return true;
        }
        return plainStroke.writeMask.IsWriting(PaintChannel.Albedo);
    }

    public Color PaintColor()
    {
        Color color = paintEngine != null ? paintEngine.brushColor : Color.white;
        // Alpha is forced to 1, so a brush colour's transparency never weakens the sand pass;
        // strength comes from flow and bite.
        color.a = 1f;
        return color;
    }

    public float GrainFrequency()
    {
        // Linear from 90 at grainScale 0 down to 4 at 1; for example 0.5 gives 47.
        return Mathf.Lerp(90f, 4f, Mathf.Clamp01(grainScale));
    }

    // ---- snapshots ----------------------------------------------------------

    /// <summary>The layer as it was at the start of this frame (taken once per frame).</summary>
    RenderTexture FrameSnapshot(PaintManager pm, RenderTexture rt)
    {
        // A copy already taken this frame is returned unchanged, so many dabs in one frame all
        // read the same start-of-frame layer.
        bool has = frameSnaps.TryGetValue(pm, out RenderTexture snap) && snap != null;
        if (has && frameSnapFrame.TryGetValue(pm, out int frame) && frame == Time.frameCount)
        {
            return snap;
        }

        // A missing copy, or one whose size no longer matches the layer, is replaced from the
        // temporary pool; a matching one is reused and just overwritten.
        if (!has || snap.width != rt.width || snap.height != rt.height)
        {
            if (has)
            {
                RenderTexture.ReleaseTemporary(snap);
            }
            snap = RenderTexture.GetTemporary(rt.descriptor);
            frameSnaps[pm] = snap;
        }

        RenderTexture prevActive = RenderTexture.active;
        // Blit changes the active render texture, so the caller's target is put back right after.
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap)
        {
            snap.GenerateMips();
        }
        frameSnapFrame[pm] = Time.frameCount;
        return snap;
    }

    /// <summary>The layer as it was when the stroke first touched it.</summary>
    RenderTexture StrokeSnapshot(PaintManager pm, RenderTexture rt)
    {
        // Reused for the rest of the stroke as long as its size still matches, so it keeps showing
        // the layer as it was before this stroke's first dab on it.
        if (strokeSnaps.TryGetValue(pm, out RenderTexture snap) && snap != null
            && snap.width == rt.width && snap.height == rt.height)
        {
            return snap;
        }

        // A size change releases the old copy and recaptures, so a resized layer mid-stroke gets a
        // fresh baseline.
        if (snap != null)
        {
            RenderTexture.ReleaseTemporary(snap);
        }
        snap = RenderTexture.GetTemporary(rt.descriptor);
        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap)
        {
            snap.GenerateMips();
        }
        strokeSnaps[pm] = snap;
        return snap;
    }

    /// <summary>
    /// Both maps hold pooled textures; each is handed back, and the maps are cleared so the next
    /// use allocates again.
    /// </summary>
    void ReleaseSnapshots()
    {
        foreach (RenderTexture snap in frameSnaps.Values)
        {
            if (snap != null)
            {
                RenderTexture.ReleaseTemporary(snap);
            }
        }
        frameSnaps.Clear();
        frameSnapFrame.Clear();

        foreach (RenderTexture snap in strokeSnaps.Values)
        {
            if (snap != null)
            {
                RenderTexture.ReleaseTemporary(snap);
            }
        }
        strokeSnaps.Clear();
    }

    float PaintOpacity()
    {
        if (brushSettings == null)
        {
            return 1f;
        }
        return Mathf.Clamp01(brushSettings.opacity);
    }

    // ---- surface island -----------------------------------------------------

    public bool SurfaceIslandApplies()
    {
        // The island applies only when a mask exists and the toggle is on, and then follows
        // stickToSurface of the decal brush, or of the seam-fix brush when that is unset. With
        // neither brush it applies.
        if (surfaceIsland == null || !respectSurfaceIsland)
        {
            return false;
        }

        DecalBrushController brush = decalBrush != null ? decalBrush : seamFixBrush;
        return brush == null || brush.stickToSurface;
    }

    public void SolveIslandForDab(RaycastHit hit)
    {
        if (surfaceIsland == null)
        {
            return;
        }
        if (!SurfaceIslandApplies())
        {
            // When the island does not apply it is cleared, so a mask solved for an earlier dab
            // cannot gate this one.
            surfaceIsland.ClearIsland();
            return;
        }

        // Solved with the brush's world radius, or 0.25 when there are no brush settings.
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        surfaceIsland.SolveForHit(hit, radius);
    }

    void BindIsland(PaintManager target)
    {
        if (surfaceIsland == null)
        {
            return;
        }
        if (target == null || !SurfaceIslandApplies())
        {
            surfaceIsland.Unbind();
            return;
        }
        // Binds the mask to the manager's own object and submesh for the duration of one draw.
        surfaceIsland.Bind(target.gameObject, target.SubMesh);
    }

    void UnbindIsland()
    {
        if (surfaceIsland != null)
        {
            surfaceIsland.Unbind();
        }
    }

    /// <summary>The brush's world radius at the hit point, in screen pixels (at least 4).</summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        // Projects the hit point and a point one world radius along the camera's right axis, and
        // takes their pixel distance. A brush 10 px across on screen returns 10; anything under 4
        // returns 4.
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radius);
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    // ---- stroke lifecycle ---------------------------------------------------

    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            // Only initialized managers are rendered; others stay in the set and are still
            // committed.
            if (pm != null && pm.Initialized)
            {
                pm.Render();
            }
        }
    }

    void CommitPaint()
    {
        // Read once per commit, so every manager in the stroke gets the same seam-fix treatment.
        bool seamFix = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }

            // Seam fix dilates the active layer over the manager's dilate mesh before the commit,
            // using the seam-fix size from user preferences.
            if (seamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                {
                    CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
                }
            }

            layerManager.CommitActiveLayer(pm);
        }

        // Clearing the set, the stroke flag and the snapshots resets everything, so the next press
        // starts with fresh stroke copies.
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        // A seam-fix brush's own toggle takes priority; without one the stored preference decides,
        // defaulting to on.
        if (seamFixBrush != null)
        {
            return seamFixBrush.autoSeamFix;
        }
        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Repeated calls with the same state change nothing, so every exit path can call it
        // freely.
        if (on == cameraLocked)
        {
            return;
        }

        cameraLocked = on;
        if (orbitCamera != null)
        {
            orbitCamera.blockInput = on;
        }
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null)
        {
            return true;
        }

        // The shader is looked up by name at runtime.
        Shader shader = Shader.Find("Hidden/ELVOVEX/SandingBrushProject");
        if (shader == null)
        {
            Debug.LogError("[SandingToolController] Shader 'Hidden/ELVOVEX/SandingBrushProject' not found. It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }

        projectMaterial = new Material(shader);
        // HideAndDontSave keeps the runtime material out of the hierarchy and scene saves;
        // OnDestroy destroys it explicitly.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    // ---- edge map warmup ------------------------------------------------------

    public void KickWarmup()
    {
        // Clearing the flag first means a cancelled warmup resumes the next time sanding comes up
        // or Initialize is pressed.
        warmupCancelled = false;
        // Only one routine runs at a time, and coroutines cannot start on an inactive component,
        // so OnEnable kicks it again when the object returns.
        if (warmupRoutine == null && isActiveAndEnabled)
        {
            warmupRoutine = StartCoroutine(WarmupRoutine());
        }
    }

    /// <summary>
    /// Builds the pending edge maps one submesh at a time while sanding is up,
    /// reporting progress in the status strip (and the dialog when more than
    /// two are left).
    /// </summary>
    IEnumerator WarmupRoutine()
    {
        // The loop keeps running after the queue empties and polls every half second, so maps
        // requested later are picked up without another kick.
        while (sandingActive && convexityMap != null && !warmupCancelled)
        {
            int pending = convexityMap.PendingCount();
            if (pending == 0)
            {
                CloseWarmupDialog();
                SetBakeLabel("");
                yield return new WaitForSeconds(0.5f);
                continue;
            }

            SetBakeLabel("Finding edges (" + pending + " left)...");
            // Only more than two pending submeshes open the dialog; smaller batches show in the
            // status strip alone.
            if (pending > 2)
            {
                ShowWarmupDialog(pending);
            }
            // One frame passes after updating the label and dialog so they are drawn before the
            // next build.
            yield return null;

            // Progress counts from the total seen when the dialog opened: with 5 total and 3
            // pending, done is 2, so the bar shows 0.4 and "Submesh 3 of 5".
            int done = warmupTotal - pending;
            if (warmupDialog != null && warmupTotal > 0)
            {
                warmupDialog.SetProgress((float)done / warmupTotal, "Submesh " + (done + 1) + " of " + warmupTotal);
            }

            // A false result clears the dialog and label but does not end the loop; it goes back
            // to checking the pending count.
            if (!convexityMap.BuildNextPending())
            {
                CloseWarmupDialog();
                SetBakeLabel("");
            }
            yield return null;
        }

        CloseWarmupDialog();
        // Only a cancel leaves a message behind; a normal stop just closes the dialog.
        if (warmupCancelled)
        {
            SetBakeLabel("Edge map cancelled - sanding will not paint until it is built.");
        }
        warmupRoutine = null;
    }

    void ShowWarmupDialog(int pending)
    {
        // Does nothing when there is no dialog, when this controller already has it, or when
        // something else has it open.
        if (bakeProgress == null || warmupDialog != null || bakeProgress.IsOpen)
        {
            return;
        }

        // The total is fixed when the dialog opens and is not raised by requests that arrive
        // later.
        warmupTotal = pending;
        warmupDialog = bakeProgress;
        warmupDialog.Show(
            "Finding Edges",
            "Measuring which parts of the model stick out, so the sanding brush can catch only the edges. This runs once per model - the sanding sliders afterwards are instant. You can cancel and carry on without sanding.",
            () => warmupCancelled = true);
    }

    void CloseWarmupDialog()
    {
        if (warmupDialog == null)
        {
            return;
        }

        // The dialog is released and the total reset, so the next batch records a fresh count.
        warmupDialog.Finish(true, null);
        warmupDialog = null;
        warmupTotal = 0;
    }

    void SetBakeLabel(string text)
    {
        if (statusBar == null)
        {
            // Status bar and theme are looked up lazily, including inactive objects, when not
            // assigned.
            statusBar = FindObjectOfType<StatusBarController>(true);
        }
        if (statusBar == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            // Clears the status strip only if this controller last wrote to it, so an empty label
            // never wipes another component's message.
            if (!string.IsNullOrEmpty(lastBakeText))
            {
                statusBar.SetStatus("");
            }
            lastBakeText = "";
            return;
        }

        // The same text is not resent, which matters because the warmup loop sets it repeatedly.
        if (text == lastBakeText)
        {
            return;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        Color accent = theme != null ? theme.GetAccentVivid() : Color.white;
        statusBar.SetStatus(text, accent);
        lastBakeText = text;
    }

    // ---- the bar ------------------------------------------------------------

    public bool OptionsPanelOpen()
    {
        // Counts as open only when the sidebar is visible, the photo parameters are closed, and
        // the current mode is the sanding options.
        return modeController != null
            && modeController.sidebarVisible
            && !modeController.photoParamsOpen
            && modeController.currentMode == ModeController.UIMode.SandingOptions;
    }

    public void ToggleOptionsPanel()
    {
        if (modeController == null)
        {
            return;
        }

        // The tab click opens or closes the panel; the new state is recorded here so Update does
        // not see it as a change made elsewhere.
        modeController.OnTabClicked(ModeController.UIMode.SandingOptions);
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    public void SyncBarFromFields()
    {
        if (chipBar != null)
        {
            chipBar.RefreshValues();
        }
    }

    void SetOptionsLook(bool on)
    {
        if (moreBtn == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // The accent classes plus inline colours mark the button when the panel is open.
        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null removes the inline colours so the stylesheet's normal look applies
            // again.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    void ApplyInitState()
    {
        if (optionsBox != null)
        {
            optionsBox.style.display = sandingInitialized ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (initBox != null)
        {
            initBox.style.display = sandingInitialized ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }

    /// <summary>
    /// Shared look for the init box and the options box, so the bar keeps the same size when one
    /// replaces the other.
    /// </summary>
    static void StyleBarBox(VisualElement box)
    {
        box.style.flexDirection = FlexDirection.Row;
        box.style.alignItems = Align.Center;
        box.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        box.style.borderTopLeftRadius = 8f;
        box.style.borderTopRightRadius = 8f;
        box.style.borderBottomLeftRadius = 8f;
        box.style.borderBottomRightRadius = 8f;
        box.style.paddingLeft = 12f;
        box.style.paddingRight = 12f;
        box.style.paddingTop = 4f;
        box.style.paddingBottom = 4f;
        box.style.height = 48f;
    }

    bool EnsureBar()
    {
        if (barRoot != null)
        {
            return true;
        }
        // Returns false while the document has no root yet; SetActive tries again the next time
        // the mode comes up.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into the named settings host, else the viewport overlay, else the app
        // element, else the root itself.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        barRoot = new VisualElement();
        barRoot.name = "sanding-options";
        // The full-width root ignores picking so clicks beside the boxes reach the viewport; the
        // boxes pick normally, so IsPointerOverUI keeps strokes from starting on them.
        barRoot.pickingMode = PickingMode.Ignore;
        IStyle rootStyle = barRoot.style;
        rootStyle.flexDirection = FlexDirection.Row;
        rootStyle.justifyContent = Justify.Center;
        rootStyle.alignItems = Align.Center;

        initBox = new VisualElement();
        StyleBarBox(initBox);
        barRoot.Add(initBox);

        initBtn = new Button();
        initBtn.text = "Initialize Sanding";
        initBtn.tooltip = "Work out where this model's edges are, so the sanding brush can catch them. Quick (no ray tracing), and nothing runs until you press it.";
        initBtn.AddToClassList("stamp-open-btn");
        initBtn.AddToClassList("tool-btn-accent");
        initBtn.AddToClassList("accent-soft-bg");
        initBtn.AddToClassList("accent-fg");
        initBtn.AddToClassList("accent-border");
        // The button calls InitializeSanding directly, which reveals the chips and starts the
        // warmup.
        initBtn.clicked += InitializeSanding;
        initBox.Add(initBtn);

        VisualElement box = new VisualElement();
        optionsBox = box;
        StyleBarBox(box);
        barRoot.Add(box);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 120f;
        // Each chip setter stores the value, saves it to user preferences and refreshes the
        // options panel, so bar and panel show the same number.
        box.Add(chipBar.BuildChip("Edges", 0f, 1f,
            () => edgeRate,
            v =>
            {
                edgeRate = v;
                UserPreferences.SaveSandEdgeRate(v);
                if (optionsPanel != null)
                {
                    optionsPanel.Refresh();
                }
            },
            v => v.ToString("0.00"),
            "Edges: how fast an EDGE sands, as a fraction of the brush Speed. This is the only thing it changes - Flats, Corners and the angle settings stay exactly where you left them. Corners multiply this where edges converge; flat areas have their own rate."));
        box.Add(chipBar.BuildChip("Scuff", 0f, 1f,
            () => scratch,
            v =>
            {
                scratch = v;
                UserPreferences.SaveSandScratch(v);
                if (optionsPanel != null)
                {
                    optionsPanel.Refresh();
                }
            },
            v => v.ToString("0.00"),
            "Scuff: noise breakup. 0 = an even wear band, 1 = broken scratches."));
        chipBar.EnsurePopup();

        moreBtn = new Button();
        moreBtn.text = "More Settings...";
        moreBtn.tooltip = "Every setting this tool has, in the right panel. Each one stands alone. Click again to close it.";
        moreBtn.AddToClassList("tbtn");
        moreBtn.AddToClassList("tbtn-edged");
        moreBtn.style.marginLeft = 10f;
        moreBtn.clicked += ToggleOptionsPanel;
        box.Add(moreBtn);

        host.Add(barRoot);
        // Built hidden; SetActive shows it, and ApplyInitState decides which box is visible.
        barRoot.style.display = DisplayStyle.None;
        ApplyInitState();
        if (theme != null)
        {
            theme.Apply();
        }
        return true;
    }

    public void LoadPreferences()
    {
        // Each stored preference falls back to the field's current value when nothing is saved.
        // Only these twelve settings are loaded; the rest keep their serialized values.
        edgeRate = UserPreferences.GetSandEdgeRate(edgeRate);
        flatRate = UserPreferences.GetSandFlats(flatRate);
        corner = UserPreferences.GetSandCornerMultiplier(corner);
        edgeDegrees = UserPreferences.GetSandEdgeAngle(edgeDegrees);
        edgeSoftDegrees = UserPreferences.GetSandAngleRange(edgeSoftDegrees);
        thickness = UserPreferences.GetSandThickness(thickness);
        blobbiness = UserPreferences.GetSandBlobbiness(blobbiness);
        blobCornerBias = UserPreferences.GetSandBlobCorner(blobCornerBias);
        flow = UserPreferences.GetSandSpeed(flow);
        proximity = UserPreferences.GetSandFocus(proximity);
        grainScale = UserPreferences.GetSandGrain(grainScale);
        scratch = UserPreferences.GetSandScratch(scratch);
    }

    // ---- hit resolution -----------------------------------------------------

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }

        // Screen positions count y from the bottom, while the panel conversion expects it from the
        // top, so y is flipped first. Any pickable element under the pointer counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>The hit object's paint manager for the submesh, else its first one.</summary>
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null)
        {
            return null;
        }

        PaintManager fallback = null;
        PaintManager match = null;
        // An initialized manager on the hit object with the exact submesh wins at once; otherwise
        // the first initialized manager on that object is used.
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo)
            {
                continue;
            }
            if (pm.SubMesh == submesh)
            {
                match = pm;
                break;
            }
            if (fallback == null)
            {
                fallback = pm;
            }
        }

        if (match == null)
        {
            match = fallback;
        }

        // A blocked manager yields null, so the dab is dropped rather than redirected.
        if (paintEngine.IsPaintBlocked(match))
        {
            return null;
        }
        return match;
    }

    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        // Mesh colliders give their mesh first, then a MeshFilter, then a skinned renderer on the
        // same object; with none of them the dab is dropped.
        MeshCollider meshCollider = hit.collider as MeshCollider;
        if (meshCollider != null && meshCollider.sharedMesh != null)
        {
            return meshCollider.sharedMesh;
        }

        MeshFilter filter = hit.collider.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
        {
            return filter.sharedMesh;
        }

        SkinnedMeshRenderer skinned = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null)
        {
            return skinned.sharedMesh;
        }

        return null;
    }

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        // A mesh with one submesh, or none, always maps to submesh 0.
        if (mesh == null || mesh.subMeshCount <= 1)
        {
            return 0;
        }

        // The first index of a triangle is three times its index. Triangle 10 starts at index 30,
        // which falls inside a submesh with indexStart 24 and indexCount 36, so it returns that
        // submesh.
        int index = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            var descriptor = mesh.GetSubMesh(i);
            if (index >= descriptor.indexStart && index < descriptor.indexStart + descriptor.indexCount)
            {
                return i;
            }
        }

        // A triangle outside every submesh's index range falls back to submesh 0.
        return 0;
    }
}
