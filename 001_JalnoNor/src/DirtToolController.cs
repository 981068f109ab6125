using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

// =====================================================================
// DIRT BRUSH CONTROLLER
// Strokes project a frozen snapshot of the active layer through the
// camera and composite dirt onto it inside the brush radius, gated by the
// crevice (cavity) map DirtBaker supplies. On stroke end the layer is
// optionally seam-fixed and then committed.
// =====================================================================
public class DirtToolController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public DirtBaker dirtBaker;
    public UIThemeController theme;
    public StatusBarController statusBar;
    public GrimeSettingsPanel grimePanel;
    public BakeProgressDialogController bakeProgress;

    public bool dirtActive;

    // Hardness is a closed mapping onto the engine's existing smoothstep:
    // 0 is one fading feather across the whole radius, 1 is a crisp rim.
    public float brushHardness = 0.35f;

    // Seconds to wait after the last geometry-affecting change before the
    // crevice map is re-baked, so dragging a slider costs one trace rather
    // than one per twitch.
    public float rebakeDebounce = 0.3f;

    private Material projectMaterial;

    // Frozen copy of each painted PaintManager's active layer, so the
    // projection never reads the texture it is writing to.
    private readonly Dictionary<PaintManager, RenderTexture> snapshots =
        new Dictionary<PaintManager, RenderTexture>();

    // One snapshot per PaintManager per frame; see SourceSnapshot.
    private readonly Dictionary<PaintManager, int> snapshotFrame =
        new Dictionary<PaintManager, int>();
    private float lastRadiusPx = 32f;

    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;

    private Coroutine warmupRoutine;
    private BakeProgressDialogController warmupDialog;
    private bool bakingAll;
    public bool warmupCancelled;
    private int warmupTotal;
    private float reachChangedAt = -1f;
    private string lastBakeText = "";

    // Options bar. Lives in the same central settings slot the smart
    // stamping brushes use; SetActive only toggles its display.
    private VisualElement barRoot;
    private VisualElement optionsBox;
    private VisualElement initBox;
    private VisualElement swatch;
    private PopupChipBar chipBar;
    private Button dirtAllBtn;
    private Button initBtn;

    // The crevice map is costly to compute, so it is gated behind the
    // "Initialize Dirt" button. Switching away keeps the flag.
    public bool dirtInitialized;

    // Range of the Edge chip, in degrees of outward bend (flat = 0). The
    // baker's convexAngleLimit stores 180 plus this value.
    public const float DirtEdgeBendMin = 5f;
    public const float DirtEdgeBendMax = 90f;

    public void SetActive(bool on)
    {
        dirtActive = on;
        if (paintInputBlocker != null)
            paintInputBlocker.dirtToolActive = on;
        if (on)
        {
            if (EnsureBar()) barRoot.style.display = DisplayStyle.Flex;
            if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            RefreshSwatch();
            ApplyInitState();
            // Once initialized, the crevice map warmup resumes with the tool.
            if (dirtInitialized) KickWarmup();
        }
        else
        {
            // Nothing else finishes a stroke on deactivation, so commit
            // whatever is in flight first.
            if (strokePainting)
                CommitPaint();
            LockCamera(false);
            // Snapshots are released here because the next activation captures fresh layers
            // anyway.
            ReleaseSnapshots();
            if (barRoot != null) barRoot.style.display = DisplayStyle.None;
            // Leaving mid-warmup stops it; the next entry picks up where it left off.
            if (warmupRoutine != null) { StopCoroutine(warmupRoutine); warmupRoutine = null; }
            CloseWarmupDialog();
            // The cavity batch is closed on deactivation, matching what a finished warmup does.
            if (dirtBaker != null) dirtBaker.EndCavityBatch();
        }
    }

    void Update()
    {
        if (!dirtActive) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        // Dialog modes are up: close any stroke in flight and release the camera.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // The camera is released on every dormant frame. LockCamera returns early when nothing
            // changes.
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null
            || layerManager == null
            || dirtBaker == null)
        {
            // Mode changed mid-stroke: close the stroke as painted and
            // release the camera.
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // The camera reference falls back to the main camera, and is checked again in case there
        // is none.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        bool camActive = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        // A press starts a stroke only if the camera is not navigating, the pointer is not in the
        // camera's magic area and no UI is under it. The stroke begins only if the first dab
        // actually hit paintable geometry.
        if (PointerInput.WasPressedThisFrame()
            && !camActive && !inMagicArea && !IsPointerOverUI(screenPos))
        {
            if (ProjectDirtAt(screenPos))
            {
                strokePainting = true;
                lastPaintScreen = screenPos;
                LockCamera(true);
                RenderPainted();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // When the camera starts navigating mid-stroke, the stroke is committed as painted
            // rather than continued from a moved view.
            if (camActive)
            {
                CommitPaint();
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, screenPos);
            lastPaintScreen = screenPos;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // On release the final segment is painted before the commit, so the last pointer
            // movement is not lost.
            PaintSegment(lastPaintScreen, screenPos);
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnEnable()
    {
        if (dirtActive && dirtInitialized) KickWarmup();
    }

    void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
            CloseWarmupDialog();
            if (dirtBaker != null) dirtBaker.EndCavityBatch();
        }
    }

    void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }

    // =================================================================
    // STROKE MATH
    // =================================================================
    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Dabs are spaced at half the last radius, never closer than 6px. With a 32px radius the
        // spacing is 16px, so a 100px drag gives ceil(100/16) = 7 dabs. The 0.5 floor guards the
        // divide, and the clamp keeps at least one dab and at most 1024 for a huge jump.
        float stamp = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, stamp)),
                                1, 1024);
        // Starting at i = 1 skips the segment's start point, which the previous dab or the press
        // already painted. The last dab lands exactly on `to`.
        for (int i = 1; i <= steps; i++)
            ProjectDirtAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    // One screen position, one camera ray. False when the ray misses paintable
    // geometry or anything the projection needs is unavailable.
    bool ProjectDirtAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hasHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask());
        if (!hasHit) return false;
        // A triangle index below zero means the collider is not a mesh collider. Without a
        // triangle, the submesh cannot be resolved.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null) return false;

        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        Texture2D cavity = dirtBaker.GetCavityTexture(pm);
        if (cavity == null) return false;

        RenderTexture activeRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (activeRT == null) return false;

        RenderTexture snap = SourceSnapshot(pm, activeRT);
        if (snap == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;
        // The view-projection matrix lets the shader place each mesh vertex on screen and compare
        // it against the brush position in pixels.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;

        projectMaterial.SetTexture("_MainTex", snap);
        projectMaterial.SetTexture("_CavityTex", cavity);
        projectMaterial.SetMatrix("_CamVP", camVP);
        // The viewport rect maps clip space to the same pixel space as _BrushPos, which also
        // covers a camera that does not fill the screen.
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", Mathf.Clamp01(brushHardness));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());

        projectMaterial.SetFloat("_Amount", dirtBaker.amount);
        projectMaterial.SetFloat("_Tightness", dirtBaker.tightness);
        projectMaterial.SetFloat("_Grunge", dirtBaker.grunge);
        projectMaterial.SetFloat("_GrainFreq", dirtBaker.GrainFrequency());
        projectMaterial.SetColor("_DirtColor", dirtBaker.dirtColor);
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // Decal image mode: when a decal is loaded and tiling is on, the
        // decal's triplanar-projected appearance is stamped INSIDE the brush
        // radius instead of the procedural dirt marking (the cavity/crevice
        // mask still gates it, and it composites onto the snapshot like any
        // other dirt). Same resolved image + UV params the decal uses.
        Texture stampTex; Color stampTint;
        if (StampFillActive(out stampTex, out stampTint))
        {
            // The image tiles, so it has to wrap.
            var t2d = stampTex as Texture2D;
            // A non-repeating wrap mode would smear the edge texels instead of tiling, so the
            // loaded texture is switched to Repeat in place.
            if (t2d != null && t2d.wrapMode != TextureWrapMode.Repeat)
                t2d.wrapMode = TextureWrapMode.Repeat;
            projectMaterial.SetTexture("_StampTex", stampTex);
            projectMaterial.SetFloat("_StampOn", 1f);
            projectMaterial.SetColor("_StampTint", stampTint);
            // The reciprocal turns tile size into a frequency. A tile size of 2 gives 0.5. The
            // 1e-4 floor keeps a zero size from dividing by zero.
            projectMaterial.SetFloat("_TileScale", 1f / Mathf.Max(1e-4f, brushSettings.tileSize));
            projectMaterial.SetFloat("_BlendSharpness", Mathf.Max(1e-4f, dirtBaker.triplanarBlendSharpness));
            projectMaterial.SetVector("_TileOffset",
                new Vector4(brushSettings.tileOffset.x, brushSettings.tileOffset.y, 0f, 0f));
            float ang = brushSettings.angle * Mathf.Deg2Rad;
            // The angle is passed as its sine and cosine so the shader can rotate without
            // trigonometry per pixel.
            projectMaterial.SetVector("_TileRot",
                new Vector4(Mathf.Sin(ang), Mathf.Cos(ang), 0f, 0f));
        }
        else
        {
            projectMaterial.SetFloat("_StampOn", 0f);
        }

        // The PaintManager's submesh index is clamped into the hit mesh's range, so DrawMeshNow
        // never receives an index past the last submesh.
        int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, hitMesh.subMeshCount - 1));
        // The previous active RT is restored after the immediate-mode draw, so other rendering in
        // the frame is not redirected into the layer.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = activeRT;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(hitMesh, hit.collider.transform.localToWorldMatrix, subMesh);
        RenderTexture.active = prev;

        // Keep the live RT's mips consistent with what was just drawn.
        if (activeRT.useMipMap)
            activeRT.GenerateMips();

        paintedPms.Add(pm);
        return true;
    }

    // =================================================================
    // SNAPSHOTS
    // A frozen copy of the layer RT keeps the projection independent of
    // any self-read inside the pass itself. The temporary RT is reused
    // while its size still matches.
    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        // A snapshot counts only if the entry exists and the texture was not destroyed underneath
        // it.
        bool has = snapshots.TryGetValue(pm, out var snap) && snap != null;
        // Several dabs can reach this on the same frame: capture the source
        // once per frame and reuse the snapshot.
        if (has && snapshotFrame.TryGetValue(pm, out int f) && f == Time.frameCount)
            return snap;

        // The temporary RT is reused while its size matches the layer. A resized layer releases
        // the old one first, so the temporary pool does not keep a stale texture.
        if (!has || snap.width != rt.width || snap.height != rt.height)
        {
            if (has) RenderTexture.ReleaseTemporary(snap);
            snap = RenderTexture.GetTemporary(rt.descriptor);
            snapshots[pm] = snap;
        }
        // The snapshot's mips are regenerated after the copy so the shader samples consistent mip
        // levels.
        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap)
            snap.GenerateMips();
        // Marks this frame as captured, for the reuse check above.
        snapshotFrame[pm] = Time.frameCount;
        return snap;
    }

    void ReleaseSnapshots()
    {
        foreach (var kv in snapshots)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    // =================================================================
    // PARAMETER HELPERS
    float PaintOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    // Active stamp image for the dirt paint, tinted with the dirt color.
    // Returns false (and a null stamp) when tiling is off or no image is set.
    public bool StampFillActive(out Texture stamp, out Color tint)
    {
        stamp = null;
        tint = Color.white;
        if (brushSettings == null || !brushSettings.tiling
            || brushSettings.patternTexture == null) return false;
        stamp = brushSettings.patternTexture;
        // The tint is made opaque for the same reason. Blending strength comes from the other
        // parameters.
        if (dirtBaker != null) { tint = dirtBaker.dirtColor; tint.a = 1f; }
        return true;
    }

    // Brush radius in screen pixels: the hit point projected one radius
    // along camera right, floored at 4px.
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float radiusWorld = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 screen = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 screenRight = viewCamera.WorldToScreenPoint(
            hitPoint + viewCamera.transform.right * radiusWorld);
        // The 4px floor keeps a distant or tiny brush from collapsing into a zero-width stamp.
        return Mathf.Max(4f, Vector2.Distance(screen, screenRight));
    }

    // Live per-dab feedback: re-render every PaintManager touched so far.
    void RenderPainted()
    {
        foreach (var pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    void CommitPaint()
    {
        bool seamFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (seamFix)
            {
                // Repair the seam margin before the layer is committed, as
                // the other brushes' stroke end does.
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh seamMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && seamMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, seamMesh, 0, UserPreferences.GetSeamFixSize());
            }
            // Commit runs per touched PaintManager. When seam fixing is on, the dilation is
            // written into the live layer first, so the committed layer includes it.
            layerManager.CommitActiveLayer(pm);
        }
        // The touched set and the snapshots are cleared here, so the next stroke starts from
        // freshly captured layers.
        paintedPms.Clear();
        strokePainting = false;
        ReleaseSnapshots();
    }

    // Same opt-out the smart stamping brushes use: the brush controller's
    // setting when it exists, else the saved preference.
    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    // =================================================================
    // CAMERA LOCK
    void LockCamera(bool on)
    {
        // The early return avoids writing blockInput every frame while the state is unchanged.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null)
            orbitCamera.blockInput = on;
    }

    // =================================================================
    // PROJECT MATERIAL
    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/DirtBrushProject");
        if (shader == null)
        {
            Debug.LogError("[DirtToolController] Shader 'Hidden/SMP/DirtBrushProject' not found."
                + " It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }
        projectMaterial = new Material(shader);
        // HideAndDontSave keeps the runtime material out of the hierarchy and out of scene
        // unloads. OnDestroy destroys it explicitly.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    // =================================================================
    // CREVICE MAP WARMUP
    // Background crevice-map precompute: bakes one pending submesh at a
    // time, yielding between them. Cancellable via warmupCancelled.
    public void KickWarmup()
    {
        // Clearing the flag first lets a later kick restart a warmup the user had cancelled.
        warmupCancelled = false;
        // Only one warmup coroutine runs at a time. StartCoroutine requires an active, enabled
        // behaviour, so a call made while disabled only clears the cancel flag.
        if (warmupRoutine == null && isActiveAndEnabled)
            warmupRoutine = StartCoroutine(WarmupRoutine());
    }

    System.Collections.IEnumerator WarmupRoutine()
    {
        while (dirtActive && dirtBaker != null && !warmupCancelled)
        {
            // Debounce after a geometry-affecting slider: while these are
            // still being dragged the useful answer is "wait".
            // reachChangedAt is -1 until the first change.
            if (reachChangedAt >= 0f && Time.unscaledTime - reachChangedAt < rebakeDebounce)
            {
                SetBakeLabel("Settings changed - waiting...");
                yield return null;
                continue;
            }
            // Back to the -1 sentinel so the wait is not re-entered until the next slider change.
            reachChangedAt = -1f;

            int pending = dirtBaker.PendingCavityCount();
            if (pending == 0)
            {
                // Nothing left to bake: idle until a geometry-affecting
                // slider marks the crevice map dirty again.
                dirtBaker.EndCavityBatch();
                CloseWarmupDialog();
                SetBakeLabel("");
                // The idle poll is half a second, so a dirty mark made while idling is picked up
                // within that time.
                yield return new WaitForSeconds(0.5f);
                continue;
            }

            // Two phases share this counter: tracing (shown as "crevices")
            // and reshaping (shown as "dirt").
            bool tracing = dirtBaker.PendingTraceCount() > 0;
            SetBakeLabel(tracing
                ? "Computing crevices (" + pending + " left)..."
                : "Reshaping dirt (" + pending + " left)...");
            // Only the tracing phase gets the modal progress dialog. Reshaping reports through the
            // status label alone.
            if (tracing) ShowWarmupDialog(pending); else CloseWarmupDialog();

            // One frame before the bake so the status label actually renders.
            yield return null;

            // This bake covers the next submesh: overall progress is the
            // submeshes already done plus this one's share.
            int doneSubmeshes = warmupTotal - pending;
            // Worked example: with warmupTotal 4 and pending 3, one submesh is done. Base is 0.25,
            // span 0.25 and the label reads "Submesh 2 of 4". Halfway through its trace (f = 0.5)
            // the bar shows 0.375. When no dialog set warmupTotal (it is 0), base is 0 and span 1.
            float baseProgress = warmupTotal > 0 ? doneSubmeshes / (float)warmupTotal : 0f;
            float span = warmupTotal > 0 ? 1f / warmupTotal : 1f;
            int submeshLabel = doneSubmeshes + 1;

            bool didWork = false;

            // The three callbacks report progress in 0..1, poll for cancellation, and report
            // whether any baking actually happened.
            yield return dirtBaker.BakeNextPendingCavityRoutine(
                f =>
                {
                    if (warmupDialog == null) return;
                    warmupDialog.SetProgress(baseProgress + span * f,
                        "Submesh " + submeshLabel + " of " + warmupTotal + " - "
                        + Mathf.RoundToInt(f * 100f) + "% of its surface traced");
                },
                () => warmupCancelled,
                b => didWork = b);

            // On cancel the loop leaves at once. The pending queue keeps its place for the next
            // KickWarmup.
            if (warmupCancelled) break;
            if (!didWork) dirtBaker.EndCavityBatch();   // cache hit: nothing was baked
            yield return null;                          // yield between submeshes
        }

        // Close the batch exactly as a completed run would. The pending queue
        // is left where it stopped, so the next warmup picks up from there.
        if (dirtBaker != null) dirtBaker.EndCavityBatch();
        CloseWarmupDialog();
        if (warmupCancelled)
            SetBakeLabel("Crevice map cancelled - dirt will not paint until it is built.");
        warmupRoutine = null;
    }

    // =================================================================
    // WARMUP PROGRESS DIALOG (shared BakeProgressDialogController)
    // Shown while crevices are being traced, with a Cancel button.
    void ShowWarmupDialog(int pending)
    {
        if (bakeProgress == null) return;
        if (warmupDialog != null) return;   // already open for THIS warmup
        // Another bake may already be showing the dialog: never take it over.
        if (bakeProgress.IsOpen) return;
        warmupTotal = pending;
        warmupDialog = bakeProgress;
        warmupDialog.Show("Computing Crevices",
            "Measuring how deep every point on the model sits, so dirt can settle into the recesses. "
            + "This runs once per model - moving the Dist or Edge sliders afterwards is instant. "
            + "You can cancel and carry on without dirt.",
            () =>
            {
                // Cancel only raises the flag. The coroutine notices it between steps and through
                // the bake's cancel callback.
                warmupCancelled = true;
            });
    }

    // Warmup finished or was cancelled; close the dialog immediately.
    void CloseWarmupDialog()
    {
        if (warmupDialog == null) return;
        warmupDialog.Finish(true, null);
        warmupDialog = null;
        // Resetting the total makes the next dialog recapture the pending count as its
        // denominator.
        warmupTotal = 0;
    }

    // =================================================================
    // INITIALIZE GATE
    // The options row is swapped for a single "Initialize Dirt" button until
    // the crevice map has been allowed to come up once.
    public void InitializeDirt()
    {
        if (dirtInitialized) return;
        dirtInitialized = true;
        ApplyInitState();
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        RefreshSwatch();
        KickWarmup();
    }

    // Closes the gate again and stops any warmup in progress.
    public void ResetInitialization()
    {
        dirtInitialized = false;
        if (warmupRoutine != null) { StopCoroutine(warmupRoutine); warmupRoutine = null; }
        CloseWarmupDialog();
        if (dirtBaker != null) dirtBaker.EndCavityBatch();
        ApplyInitState();
    }

    void ApplyInitState()
    {
        if (optionsBox != null)
            optionsBox.style.display = dirtInitialized ? DisplayStyle.Flex : DisplayStyle.None;
        if (initBox != null)
            initBox.style.display = dirtInitialized ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // =================================================================
    // OPTIONS BAR
    // Dirt color swatch + Dist, Amt, Dig, Patch, Blob, Edge chips + Dirt
    // All, in the central settings slot. Built lazily at first activation.
    // =================================================================
    bool EnsureBar()
    {
        if (barRoot != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // The bar goes into the first host that exists, ending with the document root.
        var settingsHost = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement { name = "dirt-options" };
        // The bar's own box ignores picking, so its empty area does not count as UI and block
        // strokes. Its child elements still pick.
        barRoot.pickingMode = PickingMode.Ignore;
        var rs = barRoot.style;
        rs.flexDirection = FlexDirection.Row;
        rs.justifyContent = Justify.Center;
        rs.alignItems = Align.Center;

        // The not-initialized view: one button, in place of the options row.
        initBox = new VisualElement();
        initBox.style.flexDirection = FlexDirection.Row;
        initBox.style.alignItems = Align.Center;
        initBox.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        initBox.style.borderTopLeftRadius = 8; initBox.style.borderTopRightRadius = 8;
        initBox.style.borderBottomLeftRadius = 8; initBox.style.borderBottomRightRadius = 8;
        initBox.style.paddingLeft = 12;
        initBox.style.paddingRight = 12;
        initBox.style.paddingTop = 4;
        initBox.style.paddingBottom = 4;
        initBox.style.height = 48;
        barRoot.Add(initBox);
        initBtn = new Button { text = "Initialize Dirt" };
        initBtn.tooltip = "Compute the crevice (cavity) map for this model. Takes a moment on a heavy model, and nothing dirt-related runs until you press it.";
        initBtn.AddToClassList("stamp-open-btn");
        initBtn.AddToClassList("tool-btn-accent");
        initBtn.AddToClassList("accent-soft-bg");
        initBtn.AddToClassList("accent-fg");
        initBtn.AddToClassList("accent-border");
        initBtn.clicked += InitializeDirt;
        initBox.Add(initBtn);

        optionsBox = new VisualElement();
        var box = optionsBox;
        box.style.flexDirection = FlexDirection.Row;
        box.style.alignItems = Align.Center;
        box.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        box.style.borderTopLeftRadius = 8; box.style.borderTopRightRadius = 8;
        box.style.borderBottomLeftRadius = 8; box.style.borderBottomRightRadius = 8;
        box.style.paddingLeft = 12;
        box.style.paddingRight = 12;
        box.style.paddingTop = 4;
        box.style.paddingBottom = 4;
        box.style.height = 48;
        barRoot.Add(box);

        // Dirt color swatch; clicking takes paintEngine.brushColor.
        swatch = new VisualElement();
        swatch.tooltip = "Dirt color. Click to use the current brush color.";
        swatch.style.width = 22;
        swatch.style.height = 22;
        swatch.style.marginRight = 10;
        swatch.style.borderTopLeftRadius = 11; swatch.style.borderTopRightRadius = 11;
        swatch.style.borderBottomLeftRadius = 11; swatch.style.borderBottomRightRadius = 11;
        swatch.style.borderTopWidth = 1; swatch.style.borderBottomWidth = 1;
        swatch.style.borderLeftWidth = 1; swatch.style.borderRightWidth = 1;
        Color ring = new Color(1f, 1f, 1f, 0.35f);
        swatch.style.borderTopColor = ring;
        swatch.style.borderRightColor = ring;
        swatch.style.borderBottomColor = ring;
        swatch.style.borderLeftColor = ring;
        swatch.RegisterCallback<ClickEvent>(e => OnSwatchClicked());
        box.Add(swatch);

        chipBar = new PopupChipBar(uiDocument, theme);

        // Dist and Edge change the geometry and re-compute the crevice map;
        // every chip saves its value into UserPreferences.
        chipBar.chipWidth = 110f;
        box.Add(chipBar.BuildChip("Dist", 0.02f, 0.5f,
            () => dirtBaker != null ? dirtBaker.reachFraction : 0.15f,
            v => { if (dirtBaker != null) dirtBaker.reachFraction = v; MarkCavityDirty(); UserPreferences.SaveDirtReach(v); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => v.ToString("0.00"),
            "Distance: how far a crevice \"sees\" (fraction of the model size). Bigger = dirt spreads out of the recesses. Re-computes the crevice map."));

        chipBar.chipWidth = 100f;
        box.Add(chipBar.BuildChip("Amt", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.amount : 0.8f,
            v => { if (dirtBaker != null) dirtBaker.amount = v; UserPreferences.SaveDirtAmount(v); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => v.ToString("0.00"),
            "Amount: overall dirt opacity."));
        box.Add(chipBar.BuildChip("Dig", 0.5f, 4f,
            () => dirtBaker != null ? dirtBaker.tightness : 1.6f,
            v => { if (dirtBaker != null) dirtBaker.tightness = v; UserPreferences.SaveDirtTightness(v); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => v.ToString("0.0"),
            "Dig: how strongly dirt hugs only the DEEPEST crevices. Low = broad shading, high = thin lines in the seams."));
        chipBar.chipWidth = 110f;
        box.Add(chipBar.BuildChip("Patch", 0f, 1f,
            () => dirtBaker != null ? dirtBaker.grunge : 0.5f,
            v => { if (dirtBaker != null) dirtBaker.grunge = v; UserPreferences.SaveDirtGrunge(v); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => v.ToString("0.00"),
            "Patch: noise breakup. 0 = smooth AO-like dirt, 1 = patchy grime."));
        // chip value is inverted (1 - grainScale) so a larger blob sits to the
        // right.
        box.Add(chipBar.BuildChip("Blob", 0f, 1f,
            () => dirtBaker != null ? 1f - dirtBaker.grainScale : 0.5f,
            v => { float gs = Mathf.Clamp01(1f - v); if (dirtBaker != null) dirtBaker.grainScale = gs; UserPreferences.SaveDirtGrain(gs); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => v.ToString("0.00"),
            "Blob: noise scale. Right = broad blobs, left = fine speckle."));

        box.Add(chipBar.BuildChip("Edge", DirtEdgeBendMin, DirtEdgeBendMax,
            // The chip shows the outward bend; the baker stores 180 plus it.
            () => dirtBaker != null ? dirtBaker.convexAngleLimit - 180f : DirtEdgeBendMin,
            v => { float lim = 180f + v; if (dirtBaker != null) dirtBaker.convexAngleLimit = lim; MarkCavityDirty(); UserPreferences.SaveDirtEdgeAngle(lim); if (grimePanel != null) grimePanel.SyncFromBaker(); },
            v => Mathf.RoundToInt(v).ToString(),
            "Convex edge cutoff, in degrees of OUTWARD BEND (flat = 0). The brush skips any edge that bends outward by more than this, so a low number protects nearly every crease and 90 protects only box-hard corners. If a faceted shape refuses dirt entirely, its facets meet at more than this angle and the exclusion bands have covered the whole UV island - raise it. Re-computes the crevice map."));
        chipBar.EnsurePopup();

        dirtAllBtn = new Button();
        dirtAllBtn.text = "Dirt All";
        dirtAllBtn.tooltip = "Bake dirt into every crevice of the whole model, on its own \"Dirt\" layer. Re-baking replaces the layer (does not stack).";
        dirtAllBtn.AddToClassList("stamp-open-btn");
        dirtAllBtn.AddToClassList("tool-btn-accent");
        dirtAllBtn.AddToClassList("accent-soft-bg");
        dirtAllBtn.AddToClassList("accent-fg");
        dirtAllBtn.AddToClassList("accent-border");
        dirtAllBtn.style.marginLeft = 10;
        dirtAllBtn.clicked += OnDirtAll;
        box.Add(dirtAllBtn);

        settingsHost.Add(barRoot);
        // The bar starts hidden. SetActive shows it.
        barRoot.style.display = DisplayStyle.None;
        ApplyInitState();
        if (theme != null) theme.Apply();
        return true;
    }

    void OnSwatchClicked()
    {
        if (paintEngine != null && dirtBaker != null)
        {
            // The dirt colour is kept opaque whatever alpha the brush colour has. Strength comes
            // from Amount and the brush opacity.
            Color c = paintEngine.brushColor; c.a = 1f;
            dirtBaker.dirtColor = c;
            UserPreferences.SaveDirtColor(c);
        }
        RefreshSwatch();
    }

    void RefreshSwatch()
    {
        if (swatch != null && dirtBaker != null)
            swatch.style.backgroundColor = dirtBaker.dirtColor;
    }

    // Refreshes the chips and swatch after the baker's values were changed
    // elsewhere.
    public void SyncBarFromBaker()
    {
        if (dirtBaker == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        RefreshSwatch();
    }
    public void MarkCavityDirty()
    {
        reachChangedAt = Time.unscaledTime;
        // Only kick the warmup once the crevice map has been allowed to come up
        // at all (the Initialize Dirt gate) - the sliders stay editable before
        // that, and the loaded values simply ride along into the first bake.
        if (dirtActive && dirtInitialized) KickWarmup();
    }
    void SetBakeLabel(string text)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar == null) return;

        // Empty text means "nothing to bake / finished": clear the status
        // only if we previously set it, not on every idle tick.
        if (string.IsNullOrEmpty(text))
        {
            // The status bar is cleared once when the text goes empty, not on every idle tick.
            if (!string.IsNullOrEmpty(lastBakeText)) statusBar.SetStatus("");
            lastBakeText = "";
            return;
        }
        // Dedupe identical non-empty strings (the bake coroutine can re-emit the
        // same label across frames without the count changing).
        if (text == lastBakeText) return;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : Color.white;
        statusBar.SetStatus(text, accent);
        lastBakeText = text;
    }
    void OnDirtAll()
    {
        // bakingAll stops a second click from starting a parallel bake while the button is still
        // waiting to disable.
        if (bakingAll || dirtBaker == null) return;
        StartCoroutine(DirtAllRoutine());
    }

    System.Collections.IEnumerator DirtAllRoutine()
    {
        bakingAll = true;
        string original = dirtAllBtn != null ? dirtAllBtn.text : "Dirt All";
        if (dirtAllBtn != null)
        {
            dirtAllBtn.text = "Baking...";
            dirtAllBtn.SetEnabled(false);
        }

        // Two frames pass so the "Baking..." text and the disabled state render before BakeDirtAll
        // runs on this frame.
        yield return null;
        yield return null;

        // Decal image mode carries through the menu action too (same resolver
        // the project material uses, so the two can never disagree).
        Texture stampTex; Color stampTint;
        dirtBaker.stampFillOn = StampFillActive(out stampTex, out stampTint);
        dirtBaker.stampFillTexture = stampTex;
        dirtBaker.stampFillTint = stampTint;
        // Without brushSettings the baker keeps whatever tile parameters it held before.
        if (brushSettings != null)
        {
            dirtBaker.stampFillTileSize = brushSettings.tileSize;
            dirtBaker.stampFillOffset = brushSettings.tileOffset;
            dirtBaker.stampFillAngle = brushSettings.angle;
        }
        bool ok = dirtBaker.BakeDirtAll();

        if (dirtAllBtn != null)
        {
            dirtAllBtn.text = original;
            dirtAllBtn.SetEnabled(true);
        }
        // Success leaves the label empty (nothing to confirm inline; the
        // paint result is the feedback).
        SetBakeLabel(ok ? "" : "Dirt bake failed (no model, or no layer selected?)");
        bakingAll = false;
    }

    public void LoadPreferences()
    {
        if (dirtBaker == null) return;
        dirtBaker.reachFraction = UserPreferences.GetDirtReach(dirtBaker.reachFraction);
        dirtBaker.amount = UserPreferences.GetDirtAmount(dirtBaker.amount);
        dirtBaker.tightness = UserPreferences.GetDirtTightness(dirtBaker.tightness);
        dirtBaker.grunge = UserPreferences.GetDirtGrunge(dirtBaker.grunge);
        dirtBaker.grainScale = UserPreferences.GetDirtGrain(dirtBaker.grainScale);
        dirtBaker.dirtColor = UserPreferences.GetDirtColor(dirtBaker.dirtColor);
        // Clamp guards against a stale/garbled saved value.
        dirtBaker.convexAngleLimit =
            Mathf.Clamp(UserPreferences.GetDirtEdgeAngle(dirtBaker.convexAngleLimit), 185f, 270f);
    }

    // =================================================================
    // UI / PAINT-TARGET HELPERS
    // UIElements panel picking: any UI element under the pointer blocks
    // the stroke.
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    // Prefer the hit object's PaintManager for the hit sub-mesh, then any
    // initialized manager on it, skipping anything the engine blocks.
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;

        PaintManager firstOnObject = null;
        PaintManager preferred = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            // An exact submesh match wins at once. Otherwise the first initialized manager on the
            // same object is used.
            if (pm.SubMesh == submesh) { preferred = pm; break; }
            if (firstOnObject == null) firstOnObject = pm;
        }

        PaintManager target = preferred != null ? preferred : firstOnObject;
        if (paintEngine.IsPaintBlocked(target)) return null;
        return target;
    }

    // Mesh collider first, then the hit object's MeshFilter or
    // SkinnedMeshRenderer.
    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        // The MeshCollider's shared mesh is tried first because the hit triangle index refers to
        // that mesh.
        if (hit.collider is MeshCollider mc && mc.sharedMesh != null) return mc.sharedMesh;
        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        var skinned = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null) return skinned.sharedMesh;
        return null;
    }

    // Sub-mesh whose index range contains the hit triangle's first index.
    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        // The triangle index is turned into an index-buffer offset. Triangle 10 starts at index
        // 30, and the submesh whose range contains 30 owns it.
        int triIndex = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            var sm = mesh.GetSubMesh(i);
            if (triIndex >= sm.indexStart && triIndex < sm.indexStart + sm.indexCount)
                return i;
        }
        // A triangle outside every range falls back to submesh 0.
        return 0;
    }
}
