/*
 * Draws a textured quad that follows the pointer over paintable surfaces as a preview of the brush
 * footprint. Each Update checks which tools are active, raycasts from the pointer, sizes the quad
 * from brush and texture density, places it either facing the camera or lying on the surface, and
 * tints it with the brush colour. The quad is built on enable and destroyed on disable, and the
 * tool controllers are looked up once, lazily. While the native eraser is active, it also rewrites
 * the eraser's brush Size so the eraser's world diameter equals 2*radius.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using XDPaint;
using XDPaint.Core;

public class BrushCursor : MonoBehaviour
{
    public PaintEngine paintEngine;
    public BrushAngleCorrector angleCorrector;
    public BrushRotationSolver rotationSolver;
    /// <summary>
    /// Lifts the quad off the hit point, along the normal or toward the camera, so it sits in front
    /// of the surface it marks.
    /// </summary>
    public float normalOffset = 0.001f;
    /// <summary>
    /// Starting scale of the quad, and the fallback scale whenever density or brush data is
    /// unavailable.
    /// </summary>
    public float cursorScale = 0.1f;
    public bool captureHidden = false;

    private GameObject cursorQuad;
    private MeshRenderer cursorRenderer;
    private Material cursorMaterial;
    /// <summary>
    /// Last texture pushed to the material, so the texture is only reassigned when the brush
    /// texture changes.
    /// </summary>
    private Texture lastBrushTexture;
    /// <summary>
    /// Mirrors the quad's active state so that SetVisible toggles the object only on a real change.
    /// </summary>
    private bool isVisible = false;

    private DecalManager decalManager;
    private PolygonFillController fillController;
    private DecalSettings decalSettings;
    private StampToolController stampTool;
    private MirrorBrushController mirrorBrush;
    private MultiverseBrushController multiverseBrush;
    private GhostToolController ghostTool;
    private PaintBucketController bucketTool;
    private DirtToolController dirtTool;
    private GrooveFlowController grooveFlow;
    private QuickTextureController quickTexture;
    /// <summary>
    /// The lookup runs only once, so controllers that appear after the first Update are never
    /// found.
    /// </summary>
    private bool decalLookupDone = false;

    /// <summary>
    /// Passing true includes inactive objects, so tools that start disabled are still found and
    /// their flags are read every frame.
    /// </summary>
    private void EnsureDecalRefs()
    {
        if (decalLookupDone) return;
        decalLookupDone = true;
        decalManager = FindObjectOfType<DecalManager>(true);
        fillController = FindObjectOfType<PolygonFillController>(true);
        decalSettings = FindObjectOfType<DecalSettings>(true);
        stampTool = FindObjectOfType<StampToolController>(true);
        mirrorBrush = FindObjectOfType<MirrorBrushController>(true);
        multiverseBrush = FindObjectOfType<MultiverseBrushController>(true);
        ghostTool = FindObjectOfType<GhostToolController>(true);
        bucketTool = FindObjectOfType<PaintBucketController>(true);
        dirtTool = FindObjectOfType<DirtToolController>(true);
        grooveFlow = FindObjectOfType<GrooveFlowController>(true);
        quickTexture = FindObjectOfType<QuickTextureController>(true);
    }

    /// <summary>
    /// Only the first active paint manager is checked, and decal brush mode always counts as not
    /// erasing.
    /// </summary>
    private bool NativeEraserActive()
    {
        if (decalManager != null && decalManager.IsBrushMode()) return false;
        if (paintEngine == null || paintEngine.activePaintManagers.Count == 0) return false;
        XDPaint.PaintManager pm = paintEngine.activePaintManagers[0];
        return pm != null && pm.Initialized && pm.Tool == PaintTool.Erase;
    }

    /// <summary>
    /// These four tools size their stamps from decalSettings.radius, so the cursor diameter can be
    /// taken straight from that radius.
    /// </summary>
    private bool WorldRadiusToolActive()
    {
        if (stampTool != null && stampTool.stampActive) return true;
        if (mirrorBrush != null && mirrorBrush.mirrorActive) return true;
        if (multiverseBrush != null && multiverseBrush.multiverseActive) return true;
        if (ghostTool != null && ghostTool.ghostActive) return true;
        return false;
    }

    void OnEnable()
    {
        CreateCursorQuad();
    }

    void OnDisable()
    {
        DestroyCursorQuad();
    }

    /// <summary>
    /// Unhiding does not show the quad directly; the next Update decides visibility again.
    /// </summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden)
        {
            // Immediately hide the cursor so it doesn't appear in the capture
            if (cursorQuad != null)
            {
                cursorQuad.SetActive(false);
                isVisible = false;
            }
        }
    }

    void Update()
    {
        // While hidden, Update is skipped completely, so the quad stays inactive for the whole
        // capture.
        if (captureHidden) return;

        if (cursorQuad == null) return;

        // With decals present, show the cursor only for the native eraser; otherwise hide it while another tool is active
        EnsureDecalRefs();
        // With a decal manager present, any state other than the native eraser hides the cursor,
        // so the per-tool checks below are not needed there.
        if (decalManager != null)
        {
            if (!NativeEraserActive())
            {
                SetVisible(false);
                return;
            }
        }
        else
        {
            if (fillController != null && fillController.fillActive) { SetVisible(false); return; }
            if (bucketTool != null && bucketTool.bucketActive) { SetVisible(false); return; }
            if (ghostTool != null && ghostTool.ghostActive) { SetVisible(false); return; }
            if (stampTool != null && stampTool.stampActive) { SetVisible(false); return; }
            if (dirtTool != null && dirtTool.dirtActive) { SetVisible(false); return; }
            if (multiverseBrush != null && multiverseBrush.multiverseActive) { SetVisible(false); return; }
            if (grooveFlow != null && grooveFlow.grooveFlowActive) { SetVisible(false); return; }
            if (quickTexture != null && quickTexture.quickTextureActive) { SetVisible(false); return; }
        }

        // Hide when no pointer device is present
        if (!PointerInput.HasDevice())
        {
            SetVisible(false);
            return;
        }

        // Hide cursor if any pointer button is pressed (e.g. painting, orbiting, zooming)
        if (PointerInput.IsPressed() || PointerInput.IsRightPressed() || PointerInput.IsMiddlePressed())
        {
            SetVisible(false);
            return;
        }

        // Hide cursor if hovering over UI
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            SetVisible(false);
            return;
        }

        Camera cam = Camera.main;
        if (cam == null)
        {
            SetVisible(false);
            return;
        }

        // Raycast from mouse position
        Vector2 screenPos = PointerInput.Position();
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;

        // The mask comes from OrientationGizmo, so the cursor only lands on surfaces that painting
        // itself would hit.
        if (Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            // Sync eraser size with world radius so it stays the same as brush/stamp/mirror/ghost
            SyncEraserSizeToWorldRadius();

            // Scale cursor based on current brush size and canvas
            float scale = ComputeCursorScale();
            // The eraser sync runs before the scale is computed, so for the eraser the brush Size
            // just written gives a scale of exactly 2*radius.
            cursorQuad.transform.localScale = Vector3.one * scale;

            if (ScreenAlignedCursor())
            {
                // Facing the camera, the quad is pulled back by half its width plus the offset so
                // a tilted surface does not clip it; with scale 0.2 that is 0.1 + 0.001 units.
                cursorQuad.transform.position = hit.point - cam.transform.forward * (scale * 0.5f + normalOffset);
                cursorQuad.transform.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            }
            else
            {
                cursorQuad.transform.position = hit.point + hit.normal * normalOffset;
                Vector3 up = cam.transform.up;
                // The up vector comes from the rotation solver if it has data, then the angle
                // corrector, else the camera, so the brush texture lines up with how strokes are
                // oriented.
                if (rotationSolver != null && rotationSolver.hasValidData)
                    up = rotationSolver.surfaceUp;
                else if (angleCorrector != null)
                    up = angleCorrector.lastSurfaceUp;
                // Forward points into the surface, which turns the visible face of Unity's quad
                // outward along the normal.
                cursorQuad.transform.rotation = Quaternion.LookRotation(-hit.normal, up);
            }

            // Sync brush texture
            SyncBrushTexture();
            SetVisible(true);
        }
        else
        {
            SetVisible(false);
        }
    }

    public bool ScreenAlignedCursor()
    {
        if (rotationSolver == null) return false;
        return rotationSolver.targetUpMode == BrushRotationSolver.TargetUpMode.ScreenUp;
    }

    private float ComputeCursorScale()
    {
        // Returns the fixed cursorScale until a paint manager exists.
        if (paintEngine == null || paintEngine.activePaintManagers.Count == 0)
            return cursorScale;

        // World-radius tools: cursor diameter = 2*radius directly, equal to actual stamp size.
        bool worldRadius = decalSettings != null && WorldRadiusToolActive();
        if (worldRadius)
            return Mathf.Clamp(2.0f * decalSettings.radius, 0.001f, 10.0f);

        float wuPerUV = 1.0f;
        // These defaults are never used for sizing, because without density data the method
        // returns cursorScale.
        float paintTexSize = 1024f;
        bool hasRotationData = false;

        if (rotationSolver != null && rotationSolver.hasValidData)
        {
            wuPerUV = rotationSolver.worldUnitsPerUV;
            paintTexSize = Mathf.Max(rotationSolver.paintTexWidth, rotationSolver.paintTexHeight);
            hasRotationData = true;
        }
        else if (angleCorrector != null)
        {
            wuPerUV = angleCorrector.lastWorldUnitsPerUV;
            paintTexSize = Mathf.Max(angleCorrector.lastPaintTexWidth, angleCorrector.lastPaintTexHeight);
            hasRotationData = true;
        }

        if (!hasRotationData)
            return cursorScale;

        PaintManager pm = paintEngine.activePaintManagers[0];
        if (pm == null || !pm.Initialized || pm.Brush == null)
            return cursorScale;

        float brushSizeParam = pm.Brush.Size;
        RenderTexture brushTex = pm.Brush.RenderTexture;
        if (brushTex == null) return cursorScale;

        // decalUVDiameter = maxBrushRes * brushSize / paintTexSize
        // scaleWorld = decalUVDiameter * wuPerUV
        float maxBrushRes = Mathf.Max(brushTex.width, brushTex.height);
        // Example: a 256-pixel brush at Size 1 on a 1024 texture with 2 world units per UV gives
        // 256*1/1024*2 = 0.5.
        float scale = maxBrushRes * brushSizeParam / paintTexSize * wuPerUV;

        float hardness = pm.Brush.Hardness;
        // Hardness of exactly 0 or 1 leaves the scale alone; 0.25 halves it, so the 0.5 above
        // becomes 0.25.
        if (hardness < 1.0f && hardness > 0.0f)
            scale *= Mathf.Sqrt(hardness);

        return Mathf.Clamp(scale, 0.001f, 10.0f);
    }

    // Drive the eraser's framework Size so its world diameter = 2*decalSettings.radius,
    // matching brush/stamp/mirror/ghost.
    private void SyncEraserSizeToWorldRadius()
    {
        // Inverts the ComputeCursorScale formula to solve for Size. Example: radius 0.1, texture
        // 1024, brush 256, 2 units per UV and hardness 1 give 0.2*1024/512 = 0.4, and
        // 256*0.4/1024*2 = 0.2 checks back.
        if (decalSettings == null || paintEngine == null) return;
        if (paintEngine.activePaintManagers.Count == 0) return;
        XDPaint.PaintManager pm = paintEngine.activePaintManagers[0];
        if (pm == null || !pm.Initialized || pm.Brush == null) return;
        if (pm.Tool != XDPaint.Core.PaintTool.Erase) return;

        float wuPerUV, paintTexSize;
        if (!TryGetUVDensity(out wuPerUV, out paintTexSize)) return;
        // Guards the division below against a zero or near-zero density.
        if (wuPerUV <= 0.0001f) return;

        RenderTexture brushTex = pm.Brush.RenderTexture;
        if (brushTex == null) return;
        float maxBrushRes = Mathf.Max(brushTex.width, brushTex.height);
        if (maxBrushRes < 1f) return;

        // scaleWorld = (maxBrushRes * brushSize / paintTexSize) * hardnessScale * wuPerUV = 2 * radius
        float hardness = pm.Brush.Hardness;
        float hardnessScale = (hardness > 0f && hardness < 1f) ? Mathf.Sqrt(hardness) : 1f;
        float brushSizeParam = 2.0f * decalSettings.radius * paintTexSize / (maxBrushRes * wuPerUV * hardnessScale);
        // Keeps the Size written to the framework within 1e-4..64 even for extreme radii.
        brushSizeParam = Mathf.Clamp(brushSizeParam, 1e-4f, 64f);

        // The Size is computed from the first manager but written to every initialized manager.
        foreach (XDPaint.PaintManager mgr in paintEngine.activePaintManagers)
        {
            if (mgr == null || !mgr.Initialized || mgr.Brush == null) continue;
            mgr.Brush.Size = brushSizeParam;
        }
    }

    /// <summary>
    /// Uses the same source order as ComputeCursorScale; it returns true whenever an angle
    /// corrector is assigned, and the caller's density check catches zero values.
    /// </summary>
    private bool TryGetUVDensity(out float wuPerUV, out float paintTexSize)
    {
        wuPerUV = 1.0f;
        paintTexSize = 1024f;
        if (rotationSolver != null && rotationSolver.hasValidData)
        {
            wuPerUV = rotationSolver.worldUnitsPerUV;
            paintTexSize = Mathf.Max(rotationSolver.paintTexWidth, rotationSolver.paintTexHeight);
            return true;
        }
        if (angleCorrector != null)
        {
            wuPerUV = angleCorrector.lastWorldUnitsPerUV;
            paintTexSize = Mathf.Max(angleCorrector.lastPaintTexWidth, angleCorrector.lastPaintTexHeight);
            return true;
        }
        return false;
    }

    private void SyncBrushTexture()
    {
        if (paintEngine == null || cursorMaterial == null) return;

        Texture2D brushTex = paintEngine.GetActiveBrushTexture();
        // Assigning only on change avoids touching the material every frame.
        if (brushTex != lastBrushTexture)
        {
            cursorMaterial.mainTexture = brushTex;
            lastBrushTexture = brushTex;
        }

        // Tint cursor with current brush color (so user can visually see what color will be painted.
        // In native eraser mode the cursor matches erased area, not brush color — show white instead.
        Color tint = Color.white;
        if (!NativeEraserActive())
        {
            Color bc = paintEngine.brushColor;
            // Alpha is forced to 1 so that a translucent brush colour still gives a fully visible
            // cursor.
            tint = new Color(bc.r, bc.g, bc.b, 1.0f);
        }
        // Writes the colour only when it differs.
        if (cursorMaterial.color != tint)
            cursorMaterial.color = tint;
    }

    private void SetVisible(bool visible)
    {
        if (isVisible == visible) return;
        isVisible = visible;
        cursorQuad.SetActive(visible);
    }

    private void CreateCursorQuad()
    {
        if (cursorQuad != null) return;

        // CreatePrimitive adds a collider, which is removed below so the paint raycast never hits
        // the cursor itself.
        cursorQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        cursorQuad.name = "BrushCursor_Quad";
        // Parented without keeping world position; Update then sets the world position and
        // rotation directly.
        cursorQuad.transform.SetParent(transform, false);
        cursorQuad.transform.localScale = Vector3.one * cursorScale;

        // Remove collider
        Collider col = cursorQuad.GetComponent<Collider>();
        if (col != null) Destroy(col);

        cursorRenderer = cursorQuad.GetComponent<MeshRenderer>();

        // Prefer the cursor overlay shader, then fall back to common transparent shaders.
        Shader sh = Shader.Find("Hidden/SMP/CursorOverlay");
        if (sh == null)
            sh = Shader.Find("Unlit/Transparent");
        if (sh == null)
            sh = Shader.Find("Sprites/Default");

        // Without a shader the quad is discarded, and Update returns early every frame because
        // cursorQuad is null.
        if (sh == null)
        {
            Debug.LogWarning("BrushCursor: no cursor shader available; cursor quad disabled.");
            Destroy(cursorQuad);
            cursorQuad = null;
            cursorRenderer = null;
            return;
        }

        // This material belongs to the component and is destroyed in DestroyCursorQuad.
        cursorMaterial = new Material(sh);
        cursorMaterial.color = Color.white;
        cursorRenderer.material = cursorMaterial;

        // Start hidden
        cursorQuad.SetActive(false);
        isVisible = false;
    }

    private void DestroyCursorQuad()
    {
        if (cursorQuad != null)
        {
            // The material was created here, so it is destroyed explicitly along with the quad.
            if (cursorMaterial != null) Destroy(cursorMaterial);
            Destroy(cursorQuad);
            cursorQuad = null;
            cursorRenderer = null;
            cursorMaterial = null;
            // Clearing the cached texture makes the next quad's new material receive the brush
            // texture on its first sync.
            lastBrushTexture = null;
        }
    }
}
