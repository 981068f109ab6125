using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Groove Flow tool: plain left-clicks flood-fill the concave chain under the cursor.
/// Owns the tool switch, the per-model curvature bake, the settings persistence, the paint-cleared
/// cache invalidation, and the "Computing groove map" progress form.
/// </summary>
public class GrooveFlowController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings settings;
    public DecalCompositor compositor;

    /// <summary>Source of the per-model curvature field the seed test and the flood read.</summary>
    public CurvatureBaker curvatureBaker;

    /// <summary>Feeds the composite's Cavity gate the multi-scale cavity map.
    ///  Only consulted while <see cref="useCavityGate"/> is on.</summary>
    public DirtBaker dirtBaker;

    /// <summary>Shared progress form.
    ///  Raised by the warmup routine only while the crevice map is being built.</summary>
    public BakeProgressDialogController bakeProgress;

    /// <summary>The Groove Flow option bar, or null in a scene that has not built
    ///  one. The bake-progress label and the runreport readout ride on it.</summary>
    public GrooveFlowOptionBar optionBar;

    /// <summary>The live mask tint.</summary>
    public GrooveFlowPreviewOverlay preview;

    /// <summary>Master switch for the crevice gate. ON keeps the run in one
    ///  carved chain; OFF skips the multi-scale cavity bake and fills with curvature alone, for
    ///  meshes whose crevice map cannot be built. The stored preference overrides it on start.</summary>
    public bool useCavityGate;

    /// <summary>Mirrors AppManager.currentTool == GrooveFlow so the per-frame poll is free when
    ///  the tool is not active.</summary>
    public bool grooveFlowActive;

    private const string KeyTolerance = "smp.grooveflow.tolerance";
    private const string KeyBleed = "smp.grooveflow.bleed";
    private const string KeyMaxTexels = "smp.grooveflow.maxtexels";
    private const string KeyCavityGate = "smp.grooveflow.cavitygate";
    private const string KeyCavityFloor = "smp.grooveflow.cavityfloor";

    /// <summary>How far the run may stray from the seed's concavity.</summary>
    public float tolerance = 0.12f;

    /// <summary>Texels the run bleeds past its accepted edge.</summary>
    public int bleedTexels = 3;

    /// <summary>Texel budget; a run that exceeds it is reported and nothing is painted.</summary>
    public int maxTexels = 40000;

    /// <summary>Minimum cavity a texel needs to pass the Cavity gate.</summary>
    public float cavityFloor = 0.35f;

    /// <summary>Concavity of the texel under the cursor below which the click is rejected.
    ///  Fixed, not an option-bar field.</summary>
    public float minSeedConcavity = 0.10f;

    private Vector2 pressScreen;
    private float pressTime;
    private bool pressHitModel;

    /// <summary>Per-model derived concavity, so move frames re-read a cached array instead of
    ///  rebuilding one. Keyed on the curvature bake's signature: a re-bake
    ///  (different settings) or a cache eviction gives a different signature and rebuilds.</summary>
    private readonly Dictionary<PaintManager, ConcavityEntry> concavityCache
        = new Dictionary<PaintManager, ConcavityEntry>();

    private class ConcavityEntry
    {
        public float[] concavity;
        public int signature;
        public int resolution;
    }

    /// <summary>The outcome of one click: the coverage to paint, and the readout for the user.</summary>
    public class RunResult
    {
        public PaintManager pm;
        public float[] alpha;
        public int resolution;
        public int acceptedCount;
        public bool hitBudget;
        public bool reachedBorder;
        public string message;
        public int positional = -1;
    }

    private Coroutine warmupRoutine;
    private BakeProgressDialogController warmupDialog;
    private int warmupTotal;

    /// <summary>The user clicked Cancel on the form. Skips the baking — the fill then runs off the
    ///  curvature alone, which is exactly the fallback the gate has to degrade to anyway.</summary>
    public bool warmupCancelled;

    /// <summary>A bake produced a cache entry it will not accept — see
    ///  <see cref="MaxStalledBakePasses"/>.</summary>
    public bool warmupStalled;

    /// <summary>ReachedBorder gate: how many MAPPED alpha>0 texels must carry a neighbour
    ///  that names nothing before the runreport calls the part's border "reached" — see
    ///  <see cref="RunTouchesBorder"/>.</summary>
    public const int BorderTexelEvidence = 8;

    /// <summary>Livelock guard: consecutive warmup passes that complete without the
    ///  pending count changing before the loop gives up.</summary>
    public const int MaxStalledBakePasses = 4;

    private void Start()
    {
        // Stored preferences override the Inspector values. The values read here are not clamped
        // until SaveOptions runs.
        tolerance = PlayerPrefs.GetFloat(KeyTolerance, tolerance);
        bleedTexels = PlayerPrefs.GetInt(KeyBleed, bleedTexels);
        maxTexels = PlayerPrefs.GetInt(KeyMaxTexels, maxTexels);
        useCavityGate = PlayerPrefs.GetInt(KeyCavityGate, useCavityGate ? 1 : 0) != 0;
        cavityFloor = PlayerPrefs.GetFloat(KeyCavityFloor, cavityFloor);

        if (paintEngine != null)
        {
            // The handler is removed again in OnDestroy, so the engine does not keep a reference
            // to a destroyed controller.
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void OnEnable()
    {
        if (grooveFlowActive)
        {
            KickWarmup();
        }
    }

    private void OnDisable()
    {
        if (warmupRoutine != null)
        {
            StopCoroutine(warmupRoutine);
            warmupRoutine = null;
            CloseWarmupDialog();
            if (dirtBaker != null)
            {
                dirtBaker.EndCavityBatch();
            }
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }

        // Release the cavity batch the warmup routine holds open.
        if (dirtBaker != null)
        {
            dirtBaker.EndCavityBatch();
        }

        // Do not leak the modal on teardown — a coroutine stopped mid-flight would strand it.
        CloseWarmupDialog();
    }

    /// <summary>The clear button wipes the canvas; the cached concavity is dropped and rebuilt
    ///  on the next click.</summary>
    private void HandlePaintCleared()
    {
        concavityCache.Clear();
    }

    /// <summary>Called by AppManager.SetActiveTool on every switch.</summary>
    public void SetActive(bool on)
    {
        // Re-entering the tool while it is already on still runs KickWarmup, which clears the
        // cancel and stall flags, so the bake can resume.
        if (grooveFlowActive == on)
        {
            if (on)
            {
                // Setting the tool active again re-kicks the warmup, so the progress bar
                // reappears after a rejected click left the bake resumable.
                KickWarmup();
            }
            return;
        }

        grooveFlowActive = on;

        if (paintInputBlocker != null)
        {
            paintInputBlocker.grooveFlowActive = on;
        }

        pressHitModel = false;

        if (preview != null)
        {
            preview.SetArmed(on);
        }

        // The option bar's visibility is the only signal the user has that the tool is
        // on — and, via its progress label, that a BAKE is what the tool is waiting on.
        if (optionBar != null)
        {
            optionBar.SetVisible(on);
        }

        if (on)
        {
            KickWarmup();
        }
        else
        {
            // Leaving the tool resolves the batch — a coroutine stopped mid-flight would
            // strand the baker in batch mode.
            if (dirtBaker != null)
            {
                dirtBaker.EndCavityBatch();
            }
            CloseWarmupDialog();
            if (warmupRoutine != null)
            {
                StopCoroutine(warmupRoutine);
                warmupRoutine = null;
            }
        }
    }

    /// <summary>Fill from the cursor, plain left-click: a press-release
    ///  pair within 6 px and 1 s, with the press over neither the magic area nor UI, no
    ///  navigation in progress and the tools not dormant.</summary>
    private void Update()
    {
        if (!grooveFlowActive)
        {
            return;
        }

        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null
            || layerManager == null)
        {
            return;
        }

        // Clearing pressHitModel here means a press that began before the tools went dormant can
        // never complete as a fill.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            pressHitModel = false;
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

        if (!PointerInput.HasDevice())
        {
            return;
        }

        Vector2 cursor = PointerInput.Position();

        bool navBlocked = orbitCamera != null
                          && (orbitCamera.isRotating
                              || orbitCamera.isRecentering
                              || orbitCamera.paintSuppressedByNav);

        bool overMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(cursor);

        // A press and its release are handled on separate frames. The press records the position,
        // the time, and whether it started somewhere a fill is allowed.
        if (PointerInput.WasPressedThisFrame())
        {
            pressScreen = cursor;
            pressTime = Time.time;
            pressHitModel = !navBlocked && !overMagicArea && !IsPointerOverUI(cursor);
            return;
        }

        if (PointerInput.WasReleasedThisFrame())
        {
            // Only a short, nearly stationary click counts. A drag or a long hold is left to orbit
            // navigation.
            if (pressHitModel
                && Vector2.Distance(pressScreen, cursor) < 6f
                && Time.time - pressTime < 1f)
            {
                DoGrooveFill(pressScreen);
            }

            pressHitModel = false;
        }
    }

    /// <summary>Panel-space pick at a top-left-origin screen point, for the UI suppression test.</summary>
    private bool IsPointerOverUI(Vector2 screenPos)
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

        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));

        return panel.Pick(panelPos) != null;
    }

    /// <summary>Build the run under the cursor, turn it into a swatch-coloured RGBA tile, and
    ///  mask-commit it into the layer.</summary>
    public void DoGrooveFill(Vector2 screenPos)
    {
        // The hidden-layer gate the paint tools share: a refused layer gets no fill.
        if (paintEngine != null
            && paintEngine.hiddenLayerGate != null
            && paintEngine.hiddenLayerGate.RefusePaint())
        {
            return;
        }

        RunResult run = BuildRun(screenPos);
        Report(run);

        // Report runs before this check, so every rejection still shows its message even though
        // nothing is painted.
        if (run == null || run.alpha == null || run.pm == null)
        {
            return;
        }

        Texture2D overlay = BuildOverlayTexture(run);
        if (overlay == null)
        {
            return;
        }

        // `allowSeams` follows the Seam fix preference.
        bool allowSeams = UserPreferences.GetAutoSeamFix(true);

        // Capture the target and the tape guard BEFORE the composite and the commit.
        RenderTexture target = layerManager.GetActiveLayerRenderTexture(run.pm);
        if (target == null)
        {
            // The tile is a new texture, so every early return after it is created has to destroy
            // it.
            Object.Destroy(overlay);
            return;
        }

        // The target and the tape mask are captured before AlphaOver writes into the target, so
        // the masked commit has the state from before the fill.
        RenderTexture tapeMask = layerManager.BeginTapeGuard(target);

        // Only the ACTIVE layer takes the run.
        if (compositor != null)
        {
            compositor.AlphaOver(overlay, target);
        }

        layerManager.CommitActiveLayerMasked(run.pm, allowSeams, tapeMask, target);

        // The model keeps showing the old result until the layers are rendered again.
        layerManager.RenderAll();

        // The compositor copied the tile into the layer; the temp is ours to free.
        Object.Destroy(overlay);

        // The tint hugs the run's CURRENT extent, so it must re-paint after the fill lands.
        if (preview != null)
        {
            preview.Invalidate();
        }
    }

    /// <summary>res x res RGBA32 tile of the run: the current brush colour at opacity α.
    ///  <see cref="GrooveFlood.Flood"/>'s output is already the coverage, so it is used as-is,
    ///  and <c>settings.opacity</c> applies exactly once, as the global α multiply.</summary>
    private Texture2D BuildOverlayTexture(RunResult run)
    {
        int res = run.resolution;
        if (res <= 0 || run.alpha == null)
        {
            return null;
        }

        // With no swatch yet the brush defaults to white — the same fallback every other tool has.
        Color baseColor = paintEngine != null
            ? paintEngine.brushColor
            : (settings != null ? settings.color : Color.white);
        float global = settings != null ? Mathf.Clamp01(settings.opacity) : 1f;

        // The final true makes the tile linear, so the colour bytes are not converted between
        // colour spaces.
        Texture2D tile = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        tile.wrapMode = TextureWrapMode.Clamp;
        tile.filterMode = FilterMode.Bilinear;

        Color32[] pixels = new Color32[res * res];
        byte r = (byte)Mathf.RoundToInt(Mathf.Clamp01(baseColor.r) * 255f);
        byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(baseColor.g) * 255f);
        byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(baseColor.b) * 255f);
        for (int i = 0; i < pixels.Length; i++)
        {
            // Flood coverage is multiplied by the global opacity exactly once here. For example,
            // coverage 0.8 with opacity 0.5 gives an alpha of round(0.4 × 255) = 102.
            byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(run.alpha[i] * global) * 255f);
            pixels[i] = new Color32(r, g, b, a);
        }

        tile.SetPixels32(pixels);
        tile.Apply(false, false);
        return tile;
    }

    /// <summary>Resolve the click to a fill result — every failure mode
    ///  is a distinct readout, not a silent no-op.</summary>
    public RunResult BuildRun(Vector2 screenPos)
    {
        RunResult run = new RunResult();

        if (paintEngine == null || curvatureBaker == null || viewCamera == null)
        {
            run.message = "";
            return run;
        }

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;

        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
        {
            // The cursor is not over the model — nothing to report, not even a rejection.
            run.message = "";
            return run;
        }

        Vector2 uv;
        if (!TryGetTextureCoord(hit, out uv))
        {
            run.message = "No UVs under the cursor.";
            return run;
        }

        PaintManager pm = ResolvePaintManager(hit);
        if (pm == null)
        {
            run.message = "";
            return run;
        }

        run.pm = pm;
        run.positional = PositionalOf(pm);

        // A submesh the engine blocks from painting gets no fill.
        if (paintEngine.IsSubmeshPaintBlocked(pm))
        {
            run.message = "";
            return run;
        }

        // A click WHILE the bake is still in flight is rejected and simply reported — the
        // warmup coroutine keeps baking on its own, so the next click finds it ready.
        if (!curvatureBaker.HasFreshCurvature(pm))
        {
            // The stall message is checked before the cancel message because a stall sets both
            // flags.
            run.message = warmupStalled
                ? "The groove map did not complete - pick Groove again to retry."
                : warmupCancelled
                    ? "Groove map cancelled - pick Groove again to build it."
                    : "Building the groove map...";
            return run;
        }

        CurvatureBaker.CurvatureData data = curvatureBaker.GetCurvature(pm);
        if (data == null || data.mapped == null || data.neighbors == null)
        {
            run.message = "";
            return run;
        }

        float[] concavity = ConcavityFor(pm, data);
        if (concavity == null)
        {
            run.message = "";
            return run;
        }

        int res = data.resolution;
        run.resolution = res;

        int seed = TexelIndex(uv, res);
        if (seed < 0)
        {
            run.message = "";
            return run;
        }

        if (!data.mapped[seed])
        {
            run.message = "Nothing mapped under the cursor.";
            return run;
        }

        if (concavity[seed] < minSeedConcavity)
        {
            run.message = "That is not a groove - click the bottom of a panel line.";
            return run;
        }

        float[] cavity = null;
        if (useCavityGate)
        {
            cavity = CavityAtCurvatureResolution(pm, res);
            if (cavity == null)
            {
                // Not a rejection, and not an unchecked fill: a no-op the user can see, with the reason.
                run.message = warmupStalled
                    ? "The crevice map did not complete - turn Cavity off to fill with curvature alone."
                    : warmupCancelled
                        ? "Crevice map cancelled - the Cavity gate has nothing to read."
                        : "Building the crevice map...";
                return run;
            }
        }

        int acceptedCount;
        bool hitBudget;
        float[] alpha = GrooveFlood.Flood(
            seed, concavity, cavity, data.mapped, data.neighbors, res,
            tolerance, cavityFloor, bleedTexels, maxTexels,
            out acceptedCount, out hitBudget);

        run.acceptedCount = acceptedCount;
        run.hitBudget = hitBudget;
        run.alpha = alpha;

        // Over budget the coverage is discarded, so nothing is painted and only the readout tells
        // the user why.
        if (hitBudget)
        {
            // Run.alpha is nulled so that DoGrooveFill stops before building a tile.
            run.alpha = null;
            run.message = "The run escaped the groove (" + maxTexels + " texel budget hit). "
                          + "Nothing painted - lower Tolerance and click again.";
            return run;
        }

        if (alpha == null)
        {
            run.message = "";
            return run;
        }

        run.reachedBorder = RunTouchesBorder(alpha, data.neighbors, res);
        run.message = acceptedCount + " texels";

        if (run.reachedBorder)
        {
            run.message += " - the run reached the edge of this mesh part and stopped there.";
        }

        return run;
    }

    /// <summary>Publish the verdict to the option bar's readout, or clear it.</summary>
    public void Report(RunResult run)
    {
        if (optionBar == null)
        {
            return;
        }

        optionBar.SetReadout(run == null ? "" : run.message);
    }

    /// <summary>True when at least <see cref="BorderTexelEvidence"/> covered
    ///  texels carry a missing neighbour in any of the 4-neighbour slots — texels of the run
    ///  touching the part's map edge.</summary>
    private static bool RunTouchesBorder(float[] alpha, int[] neighbors, int res)
    {
        int total = res * res;
        int evidence = 0;

        for (int t = 0; t < total; t++)
        {
            if (alpha[t] <= 0f)
            {
                continue;
            }

            // The neighbours array holds four slots per texel, so texel t reads slots 4t through
            // 4t+3. A negative slot means there is no neighbour there.
            int baseIdx = t * 4;
            for (int k = 0; k < 4; k++)
            {
                if (neighbors[baseIdx + k] < 0)
                {
                    // A texel adds at most one to the count however many missing neighbours it
                    // has, because of the break below. The scan stops at the eighth such texel.
                    if (++evidence >= BorderTexelEvidence)
                    {
                        return true;
                    }
                    break;
                }
            }
        }

        return false;
    }

    /// <summary>The per-texel concavity in [0,1]: curv is negative where concave, so
    ///  concavity = -curv / maxConcave, normalised by the model's maximum.
    ///  Cached per paint manager, re-derived when the bake signature changes.</summary>
    private float[] ConcavityFor(PaintManager pm, CurvatureBaker.CurvatureData data)
    {
        if (data.curv == null || data.resolution <= 0)
        {
            return null;
        }

        ConcavityEntry entry;
        // The length check also rejects a cached array that no longer matches the current curv
        // array, so the entry is rebuilt instead of indexed out of range.
        if (concavityCache.TryGetValue(pm, out entry)
            && entry != null
            && entry.signature == data.signature
            && entry.resolution == data.resolution
            && entry.concavity != null
            && entry.concavity.Length == data.curv.Length)
        {
            return entry.concavity;
        }

        // A model with no concave texels (maxConcave near zero) gets an all-zero concavity map, so
        // every seed falls below minSeedConcavity and the click is rejected.
        float invMax = data.maxConcave > 1e-6f ? 1f / data.maxConcave : 0f;
        float[] concavity = new float[data.curv.Length];
        for (int i = 0; i < concavity.Length; i++)
        {
            // Curvature is negative where the surface is concave. For example, with curv = -0.3
            // and maxConcave = 0.6, the concavity is 0.5. Convex texels clamp to 0.
            float c = -data.curv[i] * invMax;
            concavity[i] = c <= 0f ? 0f : (c >= 1f ? 1f : c);
        }

        entry = new ConcavityEntry();
        entry.concavity = concavity;
        entry.signature = data.signature;
        entry.resolution = data.resolution;
        concavityCache[pm] = entry;
        return concavity;
    }

    /// <summary>The crevice map (multi-scale cavity), resampled onto the
    ///  curvature texel grid so it indexes exactly like <c>curv</c>. Returns null when it is
    ///  not ready — the caller degrades, it never fills unchecked.</summary>
    private float[] CavityAtCurvatureResolution(PaintManager pm, int curvRes)
    {
        if (dirtBaker == null)
        {
            return null;
        }

        float[] cavity = dirtBaker.GetCavityValues(pm);
        if (cavity == null)
        {
            return null;
        }

        int cavRes = dirtBaker.CavityResolution(pm);
        if (cavRes <= 0 || cavity.Length < cavRes * cavRes)
        {
            return null;
        }

        // When the resolutions match, the baker's own array is returned as is, so the flood must
        // not write into it.
        if (cavRes == curvRes)
        {
            return cavity;
        }

        // Nearest-neighbour resample.
        float[] resampled = new float[curvRes * curvRes];
        for (int y = 0; y < curvRes; y++)
        {
            // The sample is taken at the texel centre. For example, going from curvRes 512 to
            // cavRes 256, destination y = 3 gives (3.5 / 512) * 256 = 1.75, which reads source row
            // 1.
            int srcY = Mathf.Clamp((int)(((y + 0.5f) / curvRes) * cavRes), 0, cavRes - 1);
            int dstRow = y * curvRes;
            int srcRow = srcY * cavRes;
            for (int x = 0; x < curvRes; x++)
            {
                int srcX = Mathf.Clamp((int)(((x + 0.5f) / curvRes) * cavRes), 0, cavRes - 1);
                resampled[dstRow + x] = cavity[srcRow + srcX];
            }
        }
        return resampled;
    }

    /// <summary>Raycast hit → uv: only a non-convex mesh collider with a
    ///  readable mesh reports a texture coordinate.</summary>
    public bool TryGetTextureCoord(RaycastHit hit, out Vector2 uv)
    {
        uv = Vector2.zero;

        MeshCollider meshCollider = hit.collider as MeshCollider;
        if (meshCollider == null || meshCollider.convex || meshCollider.sharedMesh == null)
        {
            return false;
        }

        if (!meshCollider.sharedMesh.isReadable)
        {
            return false;
        }

        uv = hit.textureCoord;
        return true;
    }

    /// <summary>The seed texel for a uv in [0,1]: uv*res floored, clamped to [0, res-1].</summary>
    public static int TexelIndex(Vector2 uv, int res)
    {
        if (res <= 0)
        {
            return -1;
        }

        // The cast truncates toward zero and the clamp keeps the result inside the grid. For
        // example, uv.x = 1.0 with res 512 gives 512, which is clamped to 511.
        int x = Mathf.Clamp((int)(uv.x * res), 0, res - 1);
        int y = Mathf.Clamp((int)(uv.y * res), 0, res - 1);
        return y * res + x;
    }

    /// <summary>Collider gameObject + triangle → submesh → the PaintManager whose SubMesh
    ///  matches, falling back to the first initialised manager on the same object.</summary>
    public PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null)
        {
            return null;
        }

        GameObject colliderRoot = hit.collider != null ? hit.collider.gameObject : null;
        if (colliderRoot == null)
        {
            return null;
        }

        Mesh mesh = GetHitMesh(hit);
        int subMesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;

        PaintManager fallback = null;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];

            if (pm == null || !pm.Initialized)
            {
                continue;
            }

            if (pm.gameObject != colliderRoot)
            {
                continue;
            }

            // An exact SubMesh match wins at once. Otherwise the first initialised manager on the
            // same object found earlier in the list becomes the fallback.
            if (pm.SubMesh == subMesh)
            {
                return pm;
            }

            if (fallback == null)
            {
                fallback = pm;
            }
        }

        return fallback;
    }

    /// <summary>The manager's index in activePaintManagers. -1 if unknown.</summary>
    private int PositionalOf(PaintManager pm)
    {
        if (paintEngine == null)
        {
            return -1;
        }

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            if (paintEngine.activePaintManagers[i] == pm)
            {
                return i;
            }
        }

        return -1;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        MeshCollider meshCollider = hit.collider as MeshCollider;
        if (meshCollider != null && meshCollider.sharedMesh != null)
        {
            return meshCollider.sharedMesh;
        }

        MeshFilter meshFilter = hit.collider.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            return meshFilter.sharedMesh;
        }

        SkinnedMeshRenderer skinned = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null)
        {
            return skinned.sharedMesh;
        }

        return null;
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || triangleIndex < 0)
        {
            return 0;
        }

        // Unity reports a triangle index, so the first vertex index is three times it; that index
        // is matched against each submesh's index range.
        int firstIndex = triangleIndex * 3;

        for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
        {
            UnityEngine.Rendering.SubMeshDescriptor sub = mesh.GetSubMesh(subMeshIndex);

            if (firstIndex >= sub.indexStart && firstIndex < sub.indexStart + sub.indexCount)
            {
                return subMeshIndex;
            }
        }

        // A triangle outside every submesh range, or an unknown mesh, maps to submesh 0.
        return 0;
    }

    #region OptionsAndWarmup

    /// <summary>Clamp the settings, persist them, invalidate the tint, and
    ///  kick a re-warmup when the Cavity switch flipped — the cavity map only exists once the
    ///  warmup has built it.</summary>
    public void SaveOptions(bool cavityGateChanged)
    {
        // The clamps run before saving, so any value outside these ranges is stored, and later
        // restored, at its limit.
        tolerance = Mathf.Clamp01(tolerance);
        bleedTexels = Mathf.Clamp(bleedTexels, 0, 64);
        maxTexels = Mathf.Clamp(maxTexels, 1, 4000000);
        cavityFloor = Mathf.Clamp01(cavityFloor);

        PlayerPrefs.SetFloat(KeyTolerance, tolerance);
        PlayerPrefs.SetInt(KeyBleed, bleedTexels);
        PlayerPrefs.SetInt(KeyMaxTexels, maxTexels);
        PlayerPrefs.SetInt(KeyCavityGate, useCavityGate ? 1 : 0);
        PlayerPrefs.SetFloat(KeyCavityFloor, cavityFloor);
        PlayerPrefs.Save();

        // Tolerance/bleed move the run's shape, so the tint must re-paint.
        if (preview != null)
        {
            preview.Invalidate();
        }

        // Turning the Cavity switch on while the tool is active gives the warmup cavity work to
        // do. The warmup itself only checks useCavityGate on each pass.
        if (cavityGateChanged && grooveFlowActive)
        {
            KickWarmup();
        }
    }

    /// <summary>Start the bake routine if it is not already running. Progress is drawn by the
    ///  option bar's label; the form is raised only for the crevice bake.</summary>
    public void KickWarmup()
    {
        // Both flags are reset here, so picking the tool again after a cancel or a stall starts a
        // fresh attempt. The running routine is not restarted; it picks the reset flags up on its
        // next loop test.
        warmupCancelled = false;
        warmupStalled = false;
        // StartCoroutine needs an active, enabled behaviour, and the null check keeps two warmup
        // loops from running on the same fields.
        if (warmupRoutine == null && isActiveAndEnabled)
        {
            warmupRoutine = StartCoroutine(WarmupRoutine());
        }
    }

    /// <summary>Per-model groove-map warmup. With the cavity gate on, the same
    ///  loop also feeds the multi-scale cavity map.</summary>
    private System.Collections.IEnumerator WarmupRoutine()
    {
        int lastPending = -1;
        int stalledPasses = 0;

        while (grooveFlowActive && curvatureBaker != null && !warmupCancelled)
        {
            int curvaturePending = curvatureBaker.PendingCount();
            int cavityPending = useCavityGate && dirtBaker != null
                ? dirtBaker.PendingCavityCount()
                : 0;

            // The routine keeps running while idle, polling every half second, so newly pending
            // parts are picked up without another kick.
            if (curvaturePending == 0 && cavityPending == 0)
            {
                // Nothing left to bake: close the batch, the form and the label, then poll
                // again at a coarser rate.
                if (dirtBaker != null)
                {
                    dirtBaker.EndCavityBatch();
                }
                CloseWarmupDialog();
                SetLabel("");
                lastPending = -1;
                stalledPasses = 0;

                yield return new WaitForSeconds(0.5f);
                continue;
            }

            int totalPending = curvaturePending + cavityPending;

            // The stall guard only sees the summed count, so a pass that finishes one curvature
            // bake while a cavity bake is added would look unchanged and would count as a stalled
            // pass.
            if (totalPending == lastPending)
            {
                // A bake can complete without lowering the pending count when the cache entry
                // it writes is judged stale again; give up after a few such passes instead of
                // spinning forever.
                stalledPasses++;
                if (stalledPasses >= MaxStalledBakePasses)
                {
                    // Shut the batch and the form down first.
                    if (dirtBaker != null)
                    {
                        dirtBaker.EndCavityBatch();
                    }
                    CloseWarmupDialog();
                    // Say WHAT stranded it, and name the fallback.
                    SetLabel(cavityPending > 0
                        ? "The crevice map is not completing (" + cavityPending
                          + " left, no progress). Turn Cavity off and fill with curvature alone."
                        : "The groove map is not completing (" + curvaturePending
                          + " left, no progress). Try Groove again, or reload the model.");
                    UnityEngine.Debug.LogWarning(
                        "[GrooveFlowController] Warmup stalled: " + curvaturePending
                        + " curvature and " + cavityPending
                        + " cavity submeshes still pending after " + MaxStalledBakePasses
                        + " passes that completed without reducing the count. The bake is"
                        + " writing a cache entry that is immediately judged stale again -"
                        + " check that DirtBaker.TraceSignature / ShapeSignature (or"
                        + " CurvatureBaker.SettingsSignature) are STABLE across a bake.");
                    warmupStalled = true;
                    // Setting cancelled as well as stalled ends the loop, and the tail then keeps
                    // the stall message because the label is only replaced when warmupStalled is
                    // false.
                    warmupCancelled = true;
                    break;
                }
            }
            else
            {
                lastPending = totalPending;
                stalledPasses = 0;
            }

            // While any curvature bake is pending, no cavity work runs in that pass.
            if (curvaturePending > 0)
            {
                // Curvature passes run ahead of ALL cavity work: the flood cannot run at all
                // while any submesh lacks a fresh curvature field.
                SetLabel("Reading the surface (" + curvaturePending + " left)...");
                yield return null;
                curvatureBaker.BakeNextPending();
            }
            else
            {
                // Cavity from here: the option bar's label carries the name and count, and the
                // form additionally shows THIS submesh's progress.
                ShowWarmupDialog(cavityPending);
                SetLabel("Computing crevices (" + cavityPending + " left)...");
                yield return null;

                // Cavity progress is split into warmupTotal equal spans, one per submesh. For
                // example, with a total of 4 and 1 still pending, level is 3, basePerc is 0.75,
                // and a submesh at f = 0.5 shows 0.875.
                int level = warmupTotal - cavityPending;
                float basePerc = warmupTotal > 0 ? (float)level / warmupTotal : 0f;
                float perLevelSpan = warmupTotal > 0 ? 1f / warmupTotal : 1f;
                int submeshLabel = level + 1;
                bool didWork = false;
                yield return dirtBaker.BakeNextPendingCavityRoutine(
                    f =>
                    {
                        if (warmupDialog == null)
                        {
                            return;
                        }
                        warmupDialog.SetProgress(
                            basePerc + perLevelSpan * f,
                            "Submesh " + submeshLabel + " of " + warmupTotal + " - "
                            + Mathf.RoundToInt(f * 100f) + "% of its surface traced");
                    },
                    () => warmupCancelled,
                    b => didWork = b);

                if (warmupCancelled)
                {
                    break;
                }

                // A pass that did nothing leaves nothing to publish, so the batch closes
                // before the frame yields; the stall guard above still counts it.
                if (!didWork && dirtBaker != null)
                {
                    dirtBaker.EndCavityBatch();
                }

                yield return null;
            }
        }

        // Every way out of the loop passes through here: the tool going off, a cancel, a stall, or
        // the curvature baker being missing.
        if (dirtBaker != null)
        {
            dirtBaker.EndCavityBatch();
        }

        CloseWarmupDialog();

        // A user cancel replaces the pending text; a STALLED cancel keeps its message — that
        // one is information the user still needs.
        if (warmupCancelled && !warmupStalled)
        {
            SetLabel("Groove map cancelled - pick Groove again to build it.");
        }

        warmupRoutine = null;
    }

    /// <summary>Explicit empty string clears a stale message.</summary>
    private void SetLabel(string text)
    {
        if (optionBar != null)
        {
            optionBar.SetReadout(text);
        }
    }

    private void ShowWarmupDialog(int pending)
    {
        if (bakeProgress == null)
        {
            return;
        }

        // The form stays up once shown; the pending total is recorded on first show so
        // cavity progress can be expressed as per-submesh steps.
        if (warmupDialog != null)
        {
            return;
        }

        // Another owner's modal may already be open; driving it would drive and close THAT
        // operation's form. The option-bar label still carries the progress.
        if (bakeProgress.IsOpen)
        {
            return;
        }

        warmupTotal = pending;
        warmupDialog = bakeProgress;
        warmupDialog.Show(
            "Computing Crevices",
            "Measuring how deep every point on the model sits, so the Cavity gate can tell a "
            + "groove from a flat. This runs once per model. You can cancel and fill with "
            + "curvature alone.",
            () => warmupCancelled = true);
    }

    private void CloseWarmupDialog()
    {
        if (warmupDialog == null)
        {
            return;
        }

        // Finish is called only on the form this controller raised, and warmupTotal goes back to
        // zero so the next show records a new total.
        warmupDialog.Finish(true, null);
        warmupDialog = null;
        warmupTotal = 0;
    }
    #endregion
}
