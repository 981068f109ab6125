/*
 * On each left mouse press this component casts a ray from the main camera, draws it as a debug
 * line (green up to the hit, red for 100 units on a miss), and on a hit writes one multi-section
 * console log about whether the paint system could paint at that point. Update also subscribes
 * once to the XDPaint InputController's down, button and up events as soon as its singleton
 * exists, and OnDestroy removes them. The diagnosis reads the components cached in Start and maps
 * the hit triangle to a submesh. It then resolves the PaintManager for that submesh and checks
 * gates, layers, UVs, normals, brush screen size, tool flags and the multiverse brush, and reads
 * texture alpha back through a temporary RenderTexture.
 */
using System.Text;
using UnityEngine;
using XDPaint;
using XDPaint.Controllers;
using XDPaint.Utils;
using UnityEngine.InputSystem;

public class ClickRayDebug : MonoBehaviour
{
    /// <summary>
    /// Seconds each Debug.DrawLine ray stays visible; passed as the duration argument for both hit
    /// and miss lines.
    /// </summary>
    public float debugLineDuration = 3f;
    
    /// <summary>
    /// Taken from Camera.main in Start and looked up again on a click if it is still null, so a
    /// camera created after Start is still picked up.
    /// </summary>
    private Camera cam;

    // Cached scene references (resolved once in Start).
    private PaintEngine paintEngine;
    private LayerManager layerManager;
    private SubmeshVisibilityController submeshVisibility;
    private PaintInputBlocker inputBlocker;
    private DecalBrushController decalBrush;
    private DecalSettings decalSettings;

    /// <summary>
    /// Set once the three InputController handlers are attached; it stops Update from adding them
    /// again every frame and tells OnDestroy whether there is anything to remove.
    /// </summary>
    private bool hooked;
    private int inputDownCount;   // how many times InputController.OnMouseDown fired this click
    private int inputButtonCount; // how many times OnMouseButton fired (should be 0/1 if click happens)
    private int inputUpCount;

    void Start()
    {
        // Camera.main can be null here if no camera is tagged MainCamera yet; Update retries the
        // lookup.
        cam = Camera.main;

        // These may be null if the scene isn't fully built yet at Start().
        paintEngine = FindObjectOfType<PaintEngine>();
        layerManager = FindObjectOfType<LayerManager>();
        submeshVisibility = FindObjectOfType<SubmeshVisibilityController>();
        inputBlocker = FindObjectOfType<PaintInputBlocker>();
        decalBrush = FindObjectOfType<DecalBrushController>();
        decalSettings = FindObjectOfType<DecalSettings>();
    }

    void Update()
    {
        // Hook once, as soon as XDPaint's InputController exists.
        if (!hooked && InputController.Instance != null)
        {
            // Subscribing here rather than in Start covers an InputController singleton that only
            // appears some frames later.
            InputController.Instance.OnMouseDown += OnXDPaintMouseDown;
            InputController.Instance.OnMouseButton += OnXDPaintMouseButton;
            InputController.Instance.OnMouseUp += OnXDPaintMouseUp;
            hooked = true;
            Debug.Log("[ClickRayDebug] Hooked into InputController events.");
        }

        // wasPressedThisFrame is true only on the frame the button goes down, so holding the
        // button runs one diagnosis per click, not one per frame; Mouse.current is null when no
        // mouse device is present.
        if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
            return;

        // The camera is looked up again only on a click, not every frame; with no camera the click
        // is ignored.
        if (cam == null)
        {
            cam = Camera.main;
            if (cam == null) return;
        }

        // Reset per-click counters so the log reflects this single click.
        inputDownCount = 0;
        inputButtonCount = 0;
        inputUpCount = 0;

        // The mouse position is in screen pixels, which is what ScreenPointToRay expects.
        Ray ray = cam.ScreenPointToRay(Mouse.current.position.ReadValue());

        // Same mask OrientationGizmo uses for paint raycasts.
        // All we want is collider, mesh and triangle index.
        if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            // Green line ends at the hit point; DiagnoseXDPaint is only reached on a hit.
            Debug.DrawLine(ray.origin, hit.point, Color.green, debugLineDuration);
            DiagnoseXDPaint(hit);
        }
        else
        {
            // With no hit there is no end point, so a fixed 100-unit segment along the ray is
            // drawn instead.
            Debug.DrawLine(ray.origin, ray.origin + ray.direction * 100f, Color.red, debugLineDuration);
            Debug.Log("[ClickRayDebug] Nothing was hit.");
        }
    }

    // ---------------------------------------------------------------------
    // XDPaint input events
    // ---------------------------------------------------------------------

    private void OnXDPaintMouseDown(int fingerId, Vector3 position, float pressure)
    {
        // Counts and logs each XDPaint mouse-down so the console shows whether the input system
        // saw the same click.
        inputDownCount++;
        Debug.Log($"[ClickRayDebug] InputController.OnMouseDown FIRED  fingerId={fingerId} pos={position} pressure={pressure}");
    }

    private void OnXDPaintMouseButton(int fingerId, Vector3 position, float pressure)
    {
        inputButtonCount++;
        // Per-frame button events get noisy; no log here, just count them.
    }

    private void OnXDPaintMouseUp(int fingerId, Vector3 position)
    {
        inputUpCount++;
    }

    /// <summary>
    /// Unsubscribes only if the handlers were attached and the singleton still exists; if the
    /// InputController was destroyed first, there is nothing to detach from.
    /// </summary>
    void OnDestroy()
    {
        if (hooked && InputController.Instance != null)
        {
            InputController.Instance.OnMouseDown -= OnXDPaintMouseDown;
            InputController.Instance.OnMouseButton -= OnXDPaintMouseButton;
            InputController.Instance.OnMouseUp -= OnXDPaintMouseUp;
        }
    }

    // ---------------------------------------------------------------------
    // Diagnosis — why is/isn't XDPaint painting at this hit point?
    // ---------------------------------------------------------------------

    private void DiagnoseXDPaint(RaycastHit hit)
    {
        // All sections go into one builder so a single click produces one console entry instead of
        // dozens.
        StringBuilder log = new StringBuilder();
        log.AppendLine("[ClickRayDebug] === DIAGNOSIS ===");
        log.AppendLine($"Hit: {hit.collider.gameObject.name} at {hit.point}");

        // Without a PaintEngine no PaintManager can be resolved, so the report stops after the hit
        // line.
        if (paintEngine == null)
        {
            log.AppendLine("PaintEngine: NOT FOUND");
            Debug.Log(log.ToString());
            return;
        }

        // 1) Global state
        log.AppendLine($"PaintEngine.isPainting: {paintEngine.isPainting}");
        log.AppendLine($"Active PaintManagers: {paintEngine.activePaintManagers.Count}");

        // 2) Which PaintManager owns this hit (submesh)?
        var hitGo = hit.collider.gameObject;
        // When no mesh can be found the submesh defaults to 0, the same value SubMeshFromTriangle
        // returns for single-submesh meshes.
        Mesh mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        log.AppendLine($"Hit triangleIndex: {hit.triangleIndex}  -> submesh: {submesh}");

        // Resolution prefers the PaintManager whose SubMesh matches; the FOUND line prints
        // pm.SubMesh so a fallback match shows up as a different number than the computed submesh.
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null)
        {
            log.AppendLine("PaintManager for this submesh: NONE (no active PM matches go+submesh)");
        }
        else
        {
            log.AppendLine($"PaintManager for this submesh: FOUND (SubMesh={pm.SubMesh})");
            log.AppendLine($"  .Initialized: {pm.Initialized}   .IsActive(): {pm.IsActive()}");
        }

        // 3) Interaction gates
        if (pm != null && paintEngine != null)
        {
            log.AppendLine($"IsSubmeshPaintBlocked (locked OR hidden): {paintEngine.IsSubmeshPaintBlocked(pm)}   <-- if True, paint is REJECTED here");
        }

        if (paintEngine != null && paintEngine.hiddenLayerGate != null)
        {
            log.AppendLine($"Active layer hidden: {paintEngine.hiddenLayerGate.IsBlocking()}   <-- if True, paint is REJECTED EVERYWHERE on the model");
        }

        if (submeshVisibility != null)
        {
            // Checks the eye-off state by renderer object and submesh index, independently of
            // whether a PaintManager was found.
            log.AppendLine($"  Submesh hidden (eye off): {submeshVisibility.IsRendererSubmeshHidden(hitGo, submesh)}");
            if (pm != null)
                log.AppendLine($"  PaintManager blocked: {submeshVisibility.IsPaintManagerBlocked(pm)}");
        }
        else
        {
            log.AppendLine("SubmeshVisibilityController: NOT FOUND (can't check lock/hidden)");
        }

        // 4) Layer state / RenderTexture
        if (layerManager != null)
        {
            // A negative index means no active layer; the ternaries below then print n/a instead
            // of querying visibility or opacity with -1.
            int activeIdx = layerManager.GetActiveLayerIndex();
            int layerCount = layerManager.GetLayerCount();
            log.AppendLine($"Active layer: index {activeIdx} of {layerCount}   visible={(activeIdx < 0 ? "n/a" : layerManager.IsLayerVisible(activeIdx).ToString())}   opacity={(activeIdx < 0 ? "n/a" : layerManager.GetLayerOpacity(activeIdx).ToString("0.00"))}");

            if (pm != null)
            {
                // Looked up per PaintManager, so the same active layer can have a texture on one
                // submesh and none on another.
                RenderTexture activeRT = layerManager.GetActiveLayerRenderTexture(pm);
                if (activeRT == null)
                {
                    log.AppendLine($"  Active-layer RenderTexture: NULL  <-- no write target, paint cannot land");
                }
                else
                {
                    log.AppendLine($"  Active-layer RenderTexture: {activeRT.width}x{activeRT.height} fmt={activeRT.format}");
                }
            }

            if (activeIdx >= 0 && !layerManager.IsLayerVisible(activeIdx))
            {
                log.AppendLine("  NOTE: active layer is HIDDEN - paint lands but is invisible.");
            }
            // Opacity at or below 0.001 is treated as zero, which also catches tiny float
            // leftovers from sliders.
            if (activeIdx >= 0 && layerManager.GetLayerOpacity(activeIdx) <= 0.001f)
            {
                log.AppendLine("  NOTE: active layer OPACITY is ~0 - paint lands but is invisible.");
            }
        }
        else
        {
            log.AppendLine("LayerManager: NOT FOUND");
        }

        // 5) Mesh UVs — how much of the primary UV set lies inside the 0..1 tile.
        if (mesh != null && mesh.isReadable)
        {
            Vector2[] uv0 = mesh.uv;
            // triangles.Length / 3 counts triangles across all submeshes, not just the hit one.
            log.AppendLine($"Mesh: verts={mesh.vertexCount} tris={mesh.triangles.Length / 3} uv={uv0.Length} uv2={mesh.uv2.Length} readable={mesh.isReadable}");

            if (uv0.Length > 0)
            {
                // Starting min at MaxValue and max at MinValue lets the first UV set both bounds.
                float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
                int inside = 0;
                for (int i = 0; i < uv0.Length; i++)
                {
                    Vector2 u = uv0[i];
                    if (u.x < minU) minU = u.x; if (u.x > maxU) maxU = u.x;
                    if (u.y < minV) minV = u.y; if (u.y > maxV) maxV = u.y;
                    // Both 0 and 1 count as inside; for example, (1.0, 0.0) is inside while
                    // (1.001, 0.5) is not.
                    if (u.x >= 0f && u.x <= 1f && u.y >= 0f && u.y <= 1f) inside++;
                }
                float pctInside = 100f * inside / uv0.Length;
                log.AppendLine($"  UV bounds: U[{minU:0.000}..{maxU:0.000}]  V[{minV:0.000}..{maxV:0.000}]");
                log.AppendLine($"  UVs inside 0..1: {pctInside:0.0}% ({inside}/{uv0.Length})");
                // Strictly below 50 percent: with UVs (0.5,0.5), (1.5,0.2), (2.5,0.8), (0.1,0.9)
                // two of four are inside, giving 50.0 percent and no warning.
                if (pctInside < 50f)
                {
                    log.AppendLine("  *** LIKELY CAUSE: most UVs are OUTSIDE the 0..1 tile "
                        + "(UDIM / offset / bad unwrap). 3D paint writes off-texture and the UV panel has "
                        + "nothing in 0..1 to paint. Fix by re-UVing into the 0..1 tile in a DCC, or "
                        + "normalizing the UVs on import. ***");
                }
            }
            else
            {
                log.AppendLine("  *** Mesh has NO UVs (uv.Length == 0) - nothing to paint into. ***");
            }
        }
        else if (mesh != null)
        {
            log.AppendLine("Mesh: NOT READABLE - enable Read/Write on import to inspect UVs.");
        }

        // 6) Normals — missing or degenerate normals defeat the stroke
        //    path's facing check.
        if (mesh != null && mesh.isReadable)
        {
            Vector3[] normals = mesh.normals;
            if (normals == null || normals.Length == 0)
            {
                log.AppendLine("Mesh normals: NONE  *** LIKELY CAUSE: stroke-buffer brush culls by normal; "
                    + "no normals -> nothing paints. Fix: import with normals (Calculate/Import), or set "
                    + "DecalBrushController.useStrokeBuffer = false. ***");
            }
            else
            {
                // A squared length under 0.01 means a normal shorter than 0.1 is counted as
                // degenerate.
                int zeroish = 0;
                for (int i = 0; i < normals.Length; i++)
                    if (normals[i].sqrMagnitude < 0.01f) zeroish++;
                log.AppendLine($"Mesh normals: {normals.Length}  zero/degenerate={zeroish}");
                // Integer division sets the threshold: with 7 normals, 7 / 2 is 3, so 4 or more
                // degenerate normals trigger the warning.
                if (zeroish > normals.Length / 2)
                    log.AppendLine("  *** LIKELY CAUSE: most normals are zero -> stroke-buffer facing gate culls paint. ***");
            }
        }

        // 7) Brush size on THIS model. worldRadius is in WORLD units; if the
        //    object is scaled (e.g. FBX at 0.01) the dab projects to a few
        //    pixels or less and looks like nothing painted even when it did.
        float worldRadius = decalSettings != null ? decalSettings.radius : 0.5f;
        // Looks for the Renderer on the collider's own GameObject; scale and bounds are only
        // logged when they share one.
        Renderer rnd = hit.collider.GetComponent<Renderer>();
        if (rnd != null)
        {
            log.AppendLine($"Object lossyScale: {hit.collider.gameObject.transform.lossyScale}   renderer bounds size: {rnd.bounds.size}");
        }
        // The radius falls back to 0.5 when no DecalSettings exists; the screen radius comes from
        // projecting the hit point and a point worldRadius along the camera's right axis.
        Vector3 center = cam.WorldToScreenPoint(hit.point);
        Vector3 edge = cam.WorldToScreenPoint(hit.point + cam.transform.right * worldRadius);
        // Depth is dropped and only pixel x and y are compared; for example, centre (400,300) and
        // edge (412,305) give a radius of 13 px.
        float screenRadiusPx = Vector2.Distance(new Vector2(center.x, center.y), new Vector2(edge.x, edge.y));
        log.AppendLine($"Brush worldRadius={worldRadius:0.000}  -> screen radius ~{screenRadiusPx:0.0}px{(screenRadiusPx < 1f ? "  *** sub-pixel: dab is invisible; raise Brush Size or check model scale ***" : "")}");

        // 8) Is the stroke path enabled?
        if (decalBrush != null)
        {
            log.AppendLine($"DecalBrush.useStrokeBuffer (NEW, untested path): {decalBrush.useStrokeBuffer}   <-- set FALSE in the Inspector to test the old dab renderer");
        }

        // 8b) Brush angle setting and the facing cosine derived from it
        //     (_FacingCos = 1 - normalFront, clamped to -1..1).
        if (decalSettings != null)
        {
            // Example: normalFront 0.3 gives 0.7, while normalFront 2.5 gives -1.5, which the
            // clamp turns into -1.
            log.AppendLine($"BrushAngle normalFront={decalSettings.normalFront:0.000} (stroke _FacingCos = {Mathf.Clamp(1f - decalSettings.normalFront, -1f, 1f):0.000})");
        }

        // 9) Active-tool ownership — confirm the paint tool is actually
        //    allowed to own this click.
        if (inputBlocker != null)
        {
            // Prints the blocker's dormant state and each tool flag so a click claimed by another
            // tool is visible next to the paint gates.
            log.AppendLine($"InputBlocker.ToolsDormant: {inputBlocker.ToolsDormant}   blockingSuppressed={inputBlocker.blockingSuppressed}");
            log.AppendLine($"  Active tool flags: brush={inputBlocker.decalBrushActive} line={inputBlocker.lineToolActive} fill={inputBlocker.fillToolActive} stamp={inputBlocker.stampToolActive} mirror={inputBlocker.mirrorBrushActive} ghost={inputBlocker.ghostToolActive} face={inputBlocker.faceToolActive} multiverse={inputBlocker.multiverseBrushActive}");
        }
        // 10) Multiverse brush — its own checklist.
        MultiverseBrushController mv = FindObjectOfType<MultiverseBrushController>(true);
        if (mv == null)
        {
            log.AppendLine("Multiverse brush: NO CONTROLLER IN SCENE (TestSceneSetup did not wire it)");
        }
        else
        {
            log.AppendLine($"Multiverse brush: active={mv.multiverseActive}  sourcePicked={mv.sourceLayerHandle != null}  sourceIndex={mv.ResolveSourceIndex()}  usable={mv.HasUsableSource()}");
            log.AppendLine($"  dabs attempted={mv.dabsAttempted} drawn={mv.dabsDrawn}   <-- attempted=0 means input never reached the brush; drawn>0 with no visible paint means the shader wrote nothing");
            log.AppendLine($"  last dab: {mv.lastDabRefusal}");
            string standDown = mv.StandDownReason();
            log.AppendLine($"  standDownReason: {(string.IsNullOrEmpty(standDown) ? "(none - ready to paint)" : standDown)}");
            // Same resolution as above, computed again for the multiverse section with the same
            // hit object and submesh.
            PaintManager mvPm = ResolvePaintManager(hitGo, submesh);
            log.AppendLine($"  CanPaintHere(this submesh): {mv.CanPaintHere(mvPm)}   sourceTexture: {(mv.SourceTextureFor(mvPm) != null ? "FOUND" : "null")}");
            // Shader.Find returns null when a shader with that name is not available, which is
            // printed as MISSING.
            log.AppendLine($"  shaders: project={(Shader.Find("Hidden/SMP/MultiverseProject") != null ? "found" : "MISSING")} hover={(Shader.Find("Hidden/SMP/MultiverseHover") != null ? "found" : "MISSING")}");

            // Alpha statistics of the source texture the brush copies from
            // and of the active layer it writes to.
            Texture srcTex = mv.SourceTextureFor(mvPm);
            log.AppendLine($"  SOURCE pixels: {TextureAlphaStats(srcTex)}");
            // Left null when there is no LayerManager or no PaintManager, and TextureAlphaStats
            // then reports "null".
            RenderTexture activeRT = layerManager != null && mvPm != null
                ? layerManager.GetActiveLayerRenderTexture(mvPm) : null;
            log.AppendLine($"  DEST (active layer) pixels: {TextureAlphaStats(activeRT)}");
            log.AppendLine("    <-- SOURCE coverage 0% means the source layer is EMPTY: the brush is correctly transferring nothing. Paint the source layer first.");

            // Facing of the hit surface relative to the camera: a negative dot
            // faces the camera, a non-negative one is treated as a back face.
            float frontDot = Vector3.Dot(hit.normal.normalized, cam.transform.forward);
            // Example: normal (0,0,-1) with camera forward (0,0,1) gives -1, a front face; a
            // surface seen edge-on gives about 0 and is already counted as a back face.
            log.AppendLine($"  front-face dot(normal, camForward)={frontDot:0.000}{(frontDot >= 0f ? "   *** >= 0: the shader DISCARDS every fragment here (back face) ***" : "   (negative = facing the camera, fragments survive)")}");

            // The panel's own reasons (so off-panel/not-ready is visible).
            MultiverseOptionBar bar = FindObjectOfType<MultiverseOptionBar>(true);
            // The option bar reports its own state string; a missing bar is stated rather than
            // skipped.
            log.AppendLine($"  option bar: {(bar == null ? "NOT IN SCENE" : bar.DebugState())}");
            MultiverseHoverOverlay ov = FindObjectOfType<MultiverseHoverOverlay>(true);
            log.AppendLine($"  hover overlay: {(ov == null ? "NOT IN SCENE" : $"showPreview={ov.showPreview} captureHidden={ov.captureHidden} brushLinked={ov.brush != null}")}");
        }

        if (decalBrush != null)
        {
            // Printed last, after the multiverse section, whether or not that section ran.
            log.AppendLine($"DecalBrush: brushActive={decalBrush.brushActive} eraseMode={decalBrush.eraseMode}");
        }

        Debug.Log(log.ToString());
    }

    /// <summary>
    /// Alpha statistics of a texture: coverage (fraction of texels with alpha),
    /// max and mean alpha, and whether it is fully blank.
    /// The texture is blitted to a small temporary RenderTexture and read back.
    /// </summary>
    private string TextureAlphaStats(Texture tex)
    {
        // Null textures are reported as a word instead of failing the blit.
        if (tex == null) return "null";

        // Blit to a small readable RT and sample its alpha. Coverage is the
        // fraction of texels with alpha above 8.
        const int size = 64;
        // Every texture is scaled down to 64x64, so readback cost stays fixed at 4096 texels, and
        // the stats describe this copy, not the source texels.
        RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // ReadPixels reads from RenderTexture.active, so the previous target is saved and restored
        // on both the failure and success paths.
        RenderTexture saved = RenderTexture.active;
        Texture2D tex2 = null;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            tex2 = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Copies the active 64x64 target into the CPU-side texture; Apply uploads it back,
            // which GetPixels32 does not need.
            tex2.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex2.Apply();
        }
        catch (System.Exception ex)
        {
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rt);
            // Destroying the Texture2D and releasing the temporary target on failure keeps a
            // failed readback from leaving either behind.
            if (tex2 != null) Destroy(tex2);
            return $"readback failed ({ex.GetType().Name})";
        }
        RenderTexture.active = saved;
        RenderTexture.ReleaseTemporary(rt);

        // Pixels are copied out before the Texture2D is destroyed.
        Color32[] px = tex2.GetPixels32();
        Destroy(tex2);

        int covered = 0, maxA = 0;
        long sumA = 0;
        for (int i = 0; i < px.Length; i++)
        {
            int a = px[i].a;
            sumA += a;
            if (a > maxA) maxA = a;
            // Alpha is 0 to 255 here, so only texels above 8 (about 3 percent) count as covered.
            if (a > 8) covered++;
        }
        // 64x64 gives 4096 texels: 41 covered is 1.0 percent and passes, 40 is about 0.98 percent
        // and is marked almost empty.
        float pct = px.Length > 0 ? 100f * covered / px.Length : 0f;
        // A zero maximum alpha takes precedence over the coverage check.
        string verdict = maxA == 0
            ? "  *** FULLY TRANSPARENT - nothing to transfer ***"
            : (pct < 1f ? "  (almost empty)" : "");
        // The mean uses integer division on a long, so a sum of 1000 over 4096 texels prints 0.
        return $"{tex.width}x{tex.height}  coverage={pct:0.0}% maxAlpha={maxA} meanAlpha={(px.Length > 0 ? sumA / px.Length : 0)}{verdict}";
    }

    // Prefer the exact PM that owns the hit submesh. Only if none exists
    // fall back to any active PM on this GO.
    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        // Returns null with no engine or object; null entries and PaintManagers on other objects
        // are skipped.
        if (paintEngine == null || hitGo == null) return null;

        PaintManager fallbackPm = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) return pm;
            // The first matching-object PaintManager in enumeration order becomes the fallback,
            // kept only if no exact submesh match follows.
            if (fallbackPm == null) fallbackPm = pm;
        }

        return fallbackPm;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        // Mesh sources are tried in order: the MeshCollider's mesh, then a MeshFilter, then a
        // SkinnedMeshRenderer on the collider's object.
        if (hit.collider == null) return null;
        // The collider's own mesh is tried first because the raycast's triangleIndex refers to the
        // mesh it hit.
        var meshCollider = hit.collider as MeshCollider;
        if (meshCollider != null && meshCollider.sharedMesh != null)
            return meshCollider.sharedMesh;

        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
            return mf.sharedMesh;

        var smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null)
            return smr.sharedMesh;

        return null;
    }

    // Maps a hit triangle to the submesh whose index range contains it.
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        // Non-mesh colliders report triangleIndex -1, and single-submesh meshes need no search;
        // both return 0.
        if (mesh == null || mesh.subMeshCount <= 1 || triangleIndex < 0) return 0;
        // Triangle t starts at index t*3 of the index buffer; with submesh 1 at indexStart 300 and
        // indexCount 600, triangle 120 gives 360, inside 300..899, so submesh 1.
        int indexOfFirstIndex = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var sub = mesh.GetSubMesh(s);
            if (indexOfFirstIndex >= sub.indexStart && indexOfFirstIndex < sub.indexStart + sub.indexCount)
                return s;
        }
        // No range matched, so 0 is returned, which looks the same as a hit on submesh 0.
        return 0;
    }
}
