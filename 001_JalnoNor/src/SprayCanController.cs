/*
 * Turns a held pointer press into a spray of many small brush dabs on a paintable mesh. Update
 * checks app state, camera navigation and input each frame, and starts a stream only for a press
 * that began this frame off the UI and outside the orbit camera's magic area. While streaming,
 * SprayFrame raycasts the pointer, turns the configured screen radius into a UV radius, and stamps
 * a distance-scaled number of randomly placed, sized and coloured points through the hit
 * PaintManager. BeginStream and EndStream must pair: they open and close an undo group, switch
 * brush line-connecting off and back, restore the engine's brush values and save the active layer
 * of each manager touched.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers.InputData;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Tools.Image.Base;
using XDPaint.Tools.Raycast;
using XDPaint.Tools.Raycast.Data;

public class SprayCanController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public GradientManager gradientManager;
    public SpraySettings settings;
    public BrushRotationSolver brushRotationSolver;
    public Camera viewCamera;

    private UIDocument uiDocument;
    private Camera mainCam;
    private bool active;
    private bool streaming;
    private float emitAccumulator;
    /// <summary>
    /// Fallback returned by ComputeUvRadius when neither edge sample lands on the same manager; it
    /// is replaced by each successful measurement, so it holds the last good value.
    /// </summary>
    private float lastUvRadius = 0.02f;
    /// <summary>
    /// Each brush tool's CanPaintLines value as it was when the stream began, so
    /// RestoreLineConnecting can put it back.
    /// </summary>
    private readonly Dictionary<PaintManager, bool> savedCanPaintLines = new Dictionary<PaintManager, bool>();
    /// <summary>
    /// Managers painted during the current stream, kept without duplicates, so each gets exactly
    /// one SaveState when the stream ends.
    /// </summary>
    private readonly List<PaintManager> touchedManagers = new List<PaintManager>();
    /// <summary>
    /// pressSeen is set only on the frame a press begins, and pressOwned records whether that press
    /// began off the UI and outside the magic area; together they stop a press that started
    /// elsewhere from spraying when dragged onto the surface.
    /// </summary>
    private bool pressSeen;
    private bool pressOwned;

    public bool IsActive => active;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app, PaintInputBlocker blocker)
    {
        uiDocument = doc;
        paintEngine = engine;
        appManager = app;
        paintInputBlocker = blocker;
        EnsureSettings();
    }

    /// <summary>
    /// Uses the assigned settings, else one on this GameObject, else adds a new component, so
    /// settings is non-null once it returns.
    /// </summary>
    private void EnsureSettings()
    {
        if (settings == null)
        {
            settings = GetComponent<SpraySettings>();
        }

        if (settings == null)
        {
            settings = gameObject.AddComponent<SpraySettings>();
        }
    }

    /// <summary>
    /// Switching off ends any running stream so the undo group and line-connecting state are
    /// closed; switching on selects the Brush tool because every dab is drawn through it.
    /// </summary>
    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.sprayToolActive = on;
        }

        if (on)
        {
            EnsureSettings();
            if (paintEngine != null)
            {
                paintEngine.SetTool(PaintTool.Brush);
            }
        }
        else
        {
            EndStream();
        }
    }

    private void Update()
    {
        if (!active) return;

        // Each blocking condition ends the stream rather than pausing it, so the next valid press
        // starts a fresh undo group.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            EndStream();
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || !paintEngine.isPainting)
        {
            EndStream();
            return;
        }

        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav))
        {
            EndStream();
            return;
        }

        // With no pointer device the method returns without ending a running stream.
        if (!PointerInput.HasDevice()) return;

        Vector2 mouse = PointerInput.Position();
        bool pressed = PointerInput.IsPressed();

        // Releasing clears both flags; ownership is judged only on the frame a press begins, never
        // while it is held.
        if (!pressed)
        {
            pressSeen = false;
            pressOwned = false;
        }
        else if (PointerInput.WasPressedThisFrame())
        {
            pressSeen = true;
            pressOwned = !IsPointerOverUI(mouse) &&
                         (orbitCamera == null || !orbitCamera.IsInMagicArea(mouse));
        }

        // Only an owned press can start a stream; once started, it continues or ends on the
        // pressed state alone.
        if (pressed && !streaming)
        {
            if (!pressSeen || !pressOwned) return;
            BeginStream();
            // The first dabs are emitted in the same frame the stream starts.
            SprayFrame(mouse);
        }
        else if (pressed && streaming)
        {
            SprayFrame(mouse);
        }
        else if (!pressed && streaming)
        {
            EndStream();
        }
    }

    /// <summary>
    /// The guard makes a second call harmless; the undo group and coalescing are opened before any
    /// dab so the whole stroke undoes as one step.
    /// </summary>
    private void BeginStream()
    {
        if (streaming) return;
        streaming = true;
        emitAccumulator = 0f;
        touchedManagers.Clear();

        if (paintEngine != null)
        {
            paintEngine.BeginUndoGroup(true);
            paintEngine.BeginUndoCoalesce();
        }

        DisableLineConnecting();
    }

    /// <summary>
    /// The press flags are cleared even when no stream runs, so a blocking condition also cancels a
    /// pending press. Brush overrides are undone and layer states saved before the undo group is
    /// closed.
    /// </summary>
    private void EndStream()
    {
        pressSeen = false;
        pressOwned = false;
        if (!streaming) return;
        streaming = false;

        RestoreLineConnecting();
        RestoreBrushToEngine();
        CommitStreamUndo();

        if (paintEngine != null)
        {
            paintEngine.EndUndoGroup(true);
            paintEngine.EndUndoCoalesce();
        }

        touchedManagers.Clear();
        emitAccumulator = 0f;
    }

    private void SprayFrame(Vector2 mouseScreen)
    {
        EnsureSettings();
        if (settings == null || paintEngine == null) return;

        if (mainCam == null)
        {
            mainCam = viewCamera != null ? viewCamera : Camera.main;
        }
        if (mainCam == null) return;

        if (!RaycastSurface(mouseScreen, out var hit, out var pm)) return;

        Vector2 center = hit.textureCoord;
        float dist = Vector3.Distance(mainCam.transform.position, hit.point);
        // A factor of zero or less emits nothing and adds nothing to the accumulator.
        float dFactor = settings.DistanceFactor(dist);
        if (dFactor <= 0f) return;

        float flowPerSec = settings.FlowPerSecond();
        // Fractional particles carry over between frames. Example: 50 per second, factor 0.8 and a
        // 0.016 s frame add 0.64, so nothing is emitted; the next frame reaches 1.28, emits 1 and
        // keeps 0.28.
        emitAccumulator += flowPerSec * dFactor * Time.deltaTime;
        int emitCount = Mathf.FloorToInt(emitAccumulator);
        if (emitCount <= 0) return;
        emitAccumulator -= emitCount;

        // The accumulator has already been reduced by the full emitCount, so particles above the
        // cap are dropped rather than deferred.
        int cap = settings.MaxParticlesPerFrame();
        int count = Mathf.Min(emitCount, cap);

        if (brushRotationSolver == null)
        {
            brushRotationSolver = FindObjectOfType<BrushRotationSolver>(true);
        }
        if (brushRotationSolver != null)
        {
            brushRotationSolver.SolveAndApplyForScreenPoint(mouseScreen);
        }

        // The spray radius shrinks by the grain's on-screen radius so grains stay within the
        // configured pixel radius, with a 2 px floor. Example: 40 px radius and a 6 px grain give
        // 34 px.
        float grainScreenRadius = GrainScreenRadius(hit.point);
        float rPix = Mathf.Max(2f, settings.RadiusPixels() - grainScreenRadius);
        float rUv = ComputeUvRadius(mouseScreen, center, pm, rPix);

        bool hasGrad = gradientManager != null && gradientManager.gradientOn;
        // solidColor is read only when the gradient is off; with it on, each grain takes its
        // colour from the gradient.
        Color solidColor = hasGrad ? Color.white : paintEngine.brushColor;

        Vector3 screenV3 = new Vector3(mouseScreen.x, mouseScreen.y, 0f);
        Ray ray = pm.GetRay(screenV3);
        float hardness = settings.Hardness();

        for (int k = 0; k < count; k++)
        {
            // The offset lies in the unit disc; scaled by rUv it becomes a UV position, and its
            // length (0 to 1) is the gradient parameter.
            Vector2 offset = RandomDiscOffset();
            Vector2 p = center + offset * rUv;

            Color c = hasGrad ? GradientColorForGrain(offset.magnitude) : solidColor;
            float opacity = PickParticleOpacity();
            // Colour, size and hardness of the manager's brush are overwritten for every particle;
            // RestoreBrushToEngine reapplies the engine's values when the stream ends.
            pm.Brush.SetColor(new Color(c.r, c.g, c.b, opacity), false, false);
            pm.Brush.Size = PickParticleSize();
            pm.Brush.Hardness = hardness;

            // Each dab is placed by its UV coordinate directly, while all dabs share the pointer's
            // ray and screen position.
            RaycastData uvData = new RaycastData(null) { UVHit = p };
            InputData id = new InputData(ray, screenV3, 1f, InputSource.Mouse, 0);
            pm.PaintObject.DrawPoint(id, uvData, null);
        }

        // Painting is finished and rendered once per frame, after all of the frame's dabs.
        pm.PaintObject.FinishPainting(0, false);
        pm.Render();
        MarkTouched(pm);
    }

    private void MarkTouched(PaintManager pm)
    {
        if (pm == null) return;
        if (!touchedManagers.Contains(pm))
        {
            touchedManagers.Add(pm);
        }
    }

    /// <summary>
    /// Saves the active layer once per touched manager, skipping uninitialised managers, missing
    /// controllers and out-of-range layer indexes.
    /// </summary>
    private void CommitStreamUndo()
    {
        for (int i = 0; i < touchedManagers.Count; i++)
        {
            PaintManager pm = touchedManagers[i];
            if (pm == null || !pm.Initialized) continue;
            ILayersController lc = pm.LayersController;
            if (lc == null || lc.Layers == null) continue;
            int idx = lc.ActiveLayerIndex;
            if (idx < 0 || idx >= lc.Layers.Count) continue;
            ILayer L = lc.Layers[idx];
            if (L == null) continue;
            L.SaveState();
            pm.Render();
        }
    }

    /// <summary>
    /// Uses the engine's PaintRaycast when an engine exists, otherwise a physics raycast, both with
    /// the same mask. A negative triangleIndex means the collider gave no mesh triangle, so no
    /// texture coordinate is usable.
    /// </summary>
    private bool RaycastSurface(Vector2 screenPoint, out RaycastHit hit, out PaintManager pm)
    {
        pm = null;
        hit = default;
        Vector3 screenV3 = new Vector3(screenPoint.x, screenPoint.y, 0f);
        Ray ray = mainCam.ScreenPointToRay(screenV3);
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!ok || hit.triangleIndex < 0) return false;

        pm = ResolvePaintManager(hit);
        // Succeeds only when the resolved manager is initialised and has a PaintObject to draw on.
        return pm != null && pm.Initialized && pm.PaintObject != null;
    }

    /// <summary>
    /// Raycasts points rPix to the right of and above the pointer and averages their UV distances
    /// from the centre, skipping samples that miss or hit another manager, with a 0.0001 floor.
    /// Example: distances 0.03 and 0.05 give 0.04.
    /// </summary>
    private float ComputeUvRadius(Vector2 mouseScreen, Vector2 uvCenter, PaintManager pm, float rPix)
    {
        float uvR = 0f;
        int samples = 0;

        if (SampleUvOnSameManager(mouseScreen + new Vector2(rPix, 0f), pm, out var uvRight))
        {
            uvR += Vector2.Distance(uvRight, uvCenter);
            samples++;
        }
        if (SampleUvOnSameManager(mouseScreen + new Vector2(0f, rPix), pm, out var uvUp))
        {
            uvR += Vector2.Distance(uvUp, uvCenter);
            samples++;
        }

        if (samples > 0)
        {
            lastUvRadius = Mathf.Max(0.0001f, uvR / samples);
        }
        return lastUvRadius;
    }

    /// <summary>
    /// Projects the grain's world radius (brush size times grain scale) along the camera's right
    /// axis and returns its length in screen pixels.
    /// </summary>
    private float GrainScreenRadius(Vector3 hitPoint)
    {
        float grainWorld = paintEngine.brushSize * settings.GrainSizeScale();
        Vector3 centerScreen = mainCam.WorldToScreenPoint(hitPoint);
        Vector3 rimScreen = mainCam.WorldToScreenPoint(hitPoint + mainCam.transform.right * grainWorld);
        return Vector2.Distance(
            new Vector2(centerScreen.x, centerScreen.y),
            new Vector2(rimScreen.x, rimScreen.y));
    }

    private bool SampleUvOnSameManager(Vector2 screenPoint, PaintManager pm, out Vector2 uv)
    {
        uv = Vector2.zero;
        if (!RaycastSurface(screenPoint, out var h, out var otherPm)) return false;
        // A sample on another manager would measure UVs of an unrelated texture, so it is
        // rejected.
        if (otherPm != pm) return false;
        uv = h.textureCoord;
        return true;
    }

    /// <summary>
    /// rNorm is the grain's distance from the spray centre (0 to 1); radial mode shifts it by up to
    /// plus or minus GradientRadialRandom before clamping, other modes use it unchanged.
    /// </summary>
    private Color GradientColorForGrain(float rNorm)
    {
        float t;
        if (gradientManager.fillMode == GradientManager.FillMode.Radial)
        {
            float wob = settings.GradientRadialRandom();
            t = Mathf.Clamp01(rNorm + Random.Range(-wob, wob));
        }
        else
        {
            t = Mathf.Clamp01(rNorm);
        }
        return gradientManager.Evaluate(t);
    }

    private Vector2 RandomDiscOffset()
    {
        // An exponent of 0.5 spreads points evenly over the disc's area; a larger CenterBias
        // raises it and pulls points inward. Example: a random 0.25 gives radius 0.5 with bias 0,
        // and 0.25 with bias 0.5.
        float theta = Random.value * Mathf.PI * 2f;
        float rr = Mathf.Pow(Random.value, 0.5f + settings.CenterBias());
        return new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * rr;
    }

    /// <summary>
    /// Scales the brush opacity by a factor in [1 - j, 1 + j], clamped to 0..1. Example: opacity
    /// 0.6 and jitter 0.2 give 0.48 to 0.72.
    /// </summary>
    private float PickParticleOpacity()
    {
        float j = settings.OpacityJitter();
        return Mathf.Clamp01(paintEngine.brushOpacity * (1f + Random.Range(-j, j)));
    }

    /// <summary>
    /// The grain size is brush size times GrainSizeScale, varied by up to plus or minus j relative
    /// to that, with a 0.0005 floor.
    /// </summary>
    private float PickParticleSize()
    {
        float center = paintEngine.brushSize * settings.GrainSizeScale();
        float j = settings.GrainSizeJitter();
        float s = center * (1f + Random.Range(-j, j));
        return Mathf.Max(0.0005f, s);
    }

    /// <summary>
    /// Turns CanPaintLines off on each initialised manager's brush, saving the previous value, so
    /// consecutive scattered dabs are not joined by lines.
    /// </summary>
    private void DisableLineConnecting()
    {
        savedCanPaintLines.Clear();
        if (paintEngine == null) return;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            IPaintTool tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool == null) continue;
            savedCanPaintLines[pm] = tool.BaseSettings.CanPaintLines;
            tool.BaseSettings.CanPaintLines = false;
        }
    }

    /// <summary>
    /// Only managers recorded at stream start are restored; the saved map is cleared on every path.
    /// </summary>
    private void RestoreLineConnecting()
    {
        if (paintEngine == null)
        {
            savedCanPaintLines.Clear();
            return;
        }
        foreach (KeyValuePair<PaintManager, bool> kv in savedCanPaintLines)
        {
            PaintManager pm = kv.Key;
            if (pm == null || !pm.Initialized) continue;
            IPaintTool tool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (tool == null) continue;
            tool.BaseSettings.CanPaintLines = kv.Value;
        }
        savedCanPaintLines.Clear();
    }

    /// <summary>
    /// Passes the engine's own colour, size and hardness back through its setters to replace the
    /// per-particle overrides.
    /// </summary>
    private void RestoreBrushToEngine()
    {
        if (paintEngine == null) return;
        paintEngine.SetBrushColor(paintEngine.brushColor);
        paintEngine.SetBrushSize(paintEngine.brushSize);
        paintEngine.SetBrushHardness(paintEngine.brushHardness);
    }

    /// <summary>
    /// Prefers the manager on the hit object whose SubMesh matches the hit triangle's submesh, else
    /// the first manager on that object; returns null when none is found or the engine reports the
    /// result blocked.
    /// </summary>
    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;
        GameObject hitGO = hit.collider != null ? hit.collider.gameObject : null;
        if (hitGO == null) return null;

        Mesh hitMesh = GetHitMesh(hit);
        int hitSubMesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;

        PaintManager firstPmOnGO = null;
        PaintManager exactMatch = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != hitGO) continue;
            if (pm.SubMesh == hitSubMesh)
            {
                exactMatch = pm;
                break;
            }
            if (firstPmOnGO == null)
            {
                firstPmOnGO = pm;
            }
        }

        if (exactMatch == null)
        {
            exactMatch = firstPmOnGO;
        }
        if (paintEngine.IsPaintBlocked(exactMatch))
        {
            return null;
        }
        return exactMatch;
    }

    /// <summary>
    /// Looks for the mesh on a MeshCollider first, then a MeshFilter, then a SkinnedMeshRenderer on
    /// the collider's object.
    /// </summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    /// <summary>
    /// Turns the triangle into its first index (times 3) and returns the submesh whose index range
    /// contains it. Example: triangle 100 is index 300, which falls in a submesh starting at 300.
    /// One submesh or no match gives 0.
    /// </summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        int firstIndex = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(s);
            if (firstIndex >= d.indexStart && firstIndex < d.indexStart + d.indexCount) return s;
        }
        return 0;
    }

    /// <summary>
    /// Screen y grows upward but panel y grows downward, hence the Screen.height flip; any element
    /// picked at the point counts as being over the UI.
    /// </summary>
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
