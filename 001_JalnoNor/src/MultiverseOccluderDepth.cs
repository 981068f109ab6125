using UnityEngine;
using XDPaint;

/// <summary>
/// Builds a screen-space depth map of the paintable model meshes, seen from the
/// view camera, for paint occlusion tests.
///
/// Every mesh is drawn through Hidden/SMP/MultiverseOccluderDepth with the view
/// camera's own projection and view matrices.
/// </summary>
public class MultiverseOccluderDepth : MonoBehaviour
{
    /// <summary>The camera that owns the screen whose rays the map is sampled along.</summary>
    public Camera viewCamera;

    /// <summary>Supplies the active paint surfaces and their posed meshes.</summary>
    public PaintEngine paintEngine;

    /// <summary>Depth map, RFloat, cleared to 1e9 = nothing occludes there.</summary>
    public RenderTexture depthMap;

    /// <summary>
    /// Row orientation of the stored map. CalibrateFlip resolves it at first use
    /// instead of guessing.
    /// </summary>
    public bool flipY = false;

    /// <summary>True once flipY was resolved from a real reading rather than a guess.</summary>
    public bool flipCalibrated = false;

    /// <summary>What the calibration measured, for the log.</summary>
    public string flipCalibrationNote = "not calibrated";

    /// <summary>
    /// Draw back-facing triangles too, so models that are not closed shells
    /// still occlude.
    /// </summary>
    public bool twoSidedOccluders = true;

    /// <summary>Depth bias setting.</summary>
    public float depthBias = 0.002f;

    /// <summary>Slope-scaled depth bias setting.</summary>
    public float slopeBias = 0.01f;

    /// <summary>
    /// Counted occluders from the last Build(). Zero means there is no depth and
    /// nothing occludes.
    /// </summary>
    public int lastOccluderCount = 0;

    private Material depthMaterial;

    /// <summary>
    /// Finds out which way this build stores the depth texture, by comparing the
    /// map at a known world point against its expected depth at both the direct
    /// and the mirrored height.
    /// </summary>
    public bool CalibrateFlip(Vector2 screenPos, Vector3 worldPoint)
    {
        // Once settled, the orientation is never measured again.
        if (flipCalibrated) return true;
        if (viewCamera == null || depthMap == null) return false;

        Rect px = viewCamera.pixelRect;
        // Viewport coordinates are taken relative to the camera's pixel rect, so a camera drawing
        // into part of the screen still maps to 0..1 over its own area; the Max guards a zero-size
        // rect.
        float u = (screenPos.x - px.x) / Mathf.Max(1f, px.width);
        float v = (screenPos.y - px.y) / Mathf.Max(1f, px.height);
        if (u < 0f || u > 1f || v < 0f || v > 1f) return false;

        // Expected depth is the distance along the camera's forward axis, not the straight-line
        // distance, so it must be compared against a map holding view-space depth.
        float expect = Vector3.Dot(worldPoint - viewCamera.transform.position, viewCamera.transform.forward);
        // A point on or behind the camera plane has no valid depth to compare against.
        if (expect <= 0f) return false;

        float viewedUp = ReadDepth(u, v);
        float viewedDown = ReadDepth(u, 1f - v);

        // Tolerance is 2% of the expected depth but never below 5 cm, e.g. 0.05 at 1 m and 0.1 at
        // 5 m.
        float tol = Mathf.Max(0.05f, expect * 0.02f);
        // Readings at or above 1e8 are the cleared value, so an empty pixel never counts as a
        // match.
        bool upIsProbe = viewedUp < 1e8f && Mathf.Abs(viewedUp - expect) <= tol;
        bool downIsProbe = viewedDown < 1e8f && Mathf.Abs(viewedDown - expect) <= tol;
        // Both matching means the probe is near the vertical centre or the surface is flat there,
        // and neither matching means something else covers the point; either way the reading
        // cannot tell the orientation apart, so nothing is settled.
        if (downIsProbe == upIsProbe) return false;

        // The probe showing up at the mirrored height means the rows are stored
        // the other way round from the platform's convention.
        bool flipNeeded = downIsProbe;
        // The map stores rows in the platform's order by default; the setting only needs to differ
        // from graphicsUVStartsAtTop when the probe was found mirrored, so this XOR is true
        // exactly when one of the two is set.
        bool proposedFlipY = SystemInfo.graphicsUVStartsAtTop != flipNeeded;
        bool changed = flipY != proposedFlipY;
        flipY = proposedFlipY;
        flipCalibrated = true;
        flipCalibrationNote = "measured at " + expect.ToString("0.000") + " m: flipY = " + proposedFlipY
            + (changed ? " (CHANGED - the platform default was wrong here)" : " (matches the platform default)");
        if (changed)
        {
            Debug.Log("[MultiverseOccluderDepth] " + flipCalibrationNote
                + ". Occlusion was being applied upside down, so the brush could paint through the model."
                + " Corrected for this session and every session.");
        }
        return true;
    }

    /// <summary>Reads the stored depth at a viewport position, for measurement only.</summary>
    public float ReadDepth(float u, float v)
    {
        if (depthMap == null) return 0f;
        if (probePixel == null)
        {
            // One reusable linear RFloat pixel, so the read value is the raw float without colour
            // conversion.
            probePixel = new Texture2D(1, 1, TextureFormat.RFloat, false, true);
            probePixel.hideFlags = HideFlags.HideAndDontSave;
        }
        // Clamping keeps u or v of exactly 1 on the last row or column instead of one past it.
        int texX = Mathf.Clamp(Mathf.FloorToInt(u * depthMap.width), 0, depthMap.width - 1);
        int texY = Mathf.Clamp(Mathf.FloorToInt(v * depthMap.height), 0, depthMap.height - 1);
        // The previous active target is restored so reading back does not disturb other rendering.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = depthMap;
        probePixel.ReadPixels(new Rect(texX, texY, 1, 1), 0, 0, false);
        probePixel.Apply(false);
        RenderTexture.active = prev;
        return probePixel.GetPixel(0, 0).r;
    }

    private Texture2D probePixel;

    /// <summary>
    /// Renders the occluder depth map for the current camera and model pose.
    /// False means nothing was drawn and no occlusion is available for this frame.
    /// </summary>
    public bool Build()
    {
        // Reset first so every early return reports zero occluders.
        lastOccluderCount = 0;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return false;
        if (!EnsureMaterial()) return false;

        // Match the view camera's pixel rect.
        Rect px = viewCamera.pixelRect;
        // The map is kept between 8 and 8192 pixels per side; EnsureMap rebuilds it only when this
        // size changes.
        int mapW = Mathf.Clamp(Mathf.CeilToInt(px.width), 8, 8192);
        int mapH = Mathf.Clamp(Mathf.CeilToInt(px.height), 8, 8192);
        if (!EnsureMap(mapW, mapH)) return false;

        // Projection + view from the real camera, NOT an orthographic approximation.
        Matrix4x4 proj = GL.GetGPUProjectionMatrix(viewCamera.projectionMatrix, true);
        Matrix4x4 view = viewCamera.worldToCameraMatrix;
        depthMaterial.SetMatrix("_OccVP", proj * view);
        depthMaterial.SetMatrix("_CamV", view);
        // _OccCull: 0 two-sided, 1 one-sided.
        depthMaterial.SetFloat("_OccCull", twoSidedOccluders ? 0f : 1f);

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = depthMap;
        // The colour clear sets every pixel to "far" and the depth clear resets the 24-bit buffer
        // used for the nearest-surface test while drawing.
        GL.Clear(true, true, new Color(1e9f, 0, 0, 0)); // 1e9 = nothing there / far

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || !IsVisibleOccluder(pm)) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null || pm.ObjectForPainting == null) continue;

            // The paint manager's submesh, clamped to the mesh's range.
            int subMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

            // SetPass is repeated for each mesh so the material state is active right before each
            // immediate draw.
            depthMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, pm.ObjectForPainting.transform.localToWorldMatrix, subMesh);
            lastOccluderCount++;
        }

        RenderTexture.active = prev;

        // Calibration runs only after at least one mesh was drawn, because it reads this map.
        if (!flipCalibrated && lastOccluderCount > 0) CalibrateFlipFromGeometry();
        return lastOccluderCount > 0;
    }

    /// <summary>
    /// Settles the row orientation from scene geometry, using the occluder vertex
    /// nearest to the camera.
    /// </summary>
    public bool CalibrateFlipFromGeometry()
    {
        if (flipCalibrated) return true;
        if (viewCamera == null || paintEngine == null || depthMap == null) return false;

        Vector3 camPos = viewCamera.transform.position;
        Vector3 fwd = viewCamera.transform.forward;
        Vector3 bestPoint = Vector3.zero;
        float bestDepth = float.MaxValue;
        bool found = false;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || !IsVisibleOccluder(pm)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null || pm.ObjectForPainting == null) continue;

            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length == 0) continue;
            Matrix4x4 toWorld = pm.ObjectForPainting.transform.localToWorldMatrix;
            // At most about 2000 vertices per mesh are sampled, e.g. 50 000 vertices gives a step
            // of 25.
            int step = Mathf.Max(1, verts.Length / 2000);
            for (int v = 0; v < verts.Length; v += step)
            {
                Vector3 p = toWorld.MultiplyPoint3x4(verts[v]);
                float depth = Vector3.Dot(p - camPos, fwd);
                // Only points in front of the camera can be probed; the nearest one is least
                // likely to be hidden by another surface.
                if (depth <= 0f || depth >= bestDepth) continue;
                bestDepth = depth;
                bestPoint = p;
                found = true;
            }
        }

        if (!found) return false;
        // Same screen-to-pixel mapping as the brush path.
        return CalibrateFlip(viewCamera.WorldToScreenPoint(bestPoint), bestPoint);
    }

    /// <summary>
    /// The flip value to feed the shaders: the platform's store orientation plus,
    /// when flipY is set, one flip.
    /// </summary>
    public float ShaderFlipValue()
    {
        // Shaders receive 1 or 0: the platform's row order, inverted once when flipY is set.
        bool f = SystemInfo.graphicsUVStartsAtTop;
        if (flipY) f = !f;
        return f ? 1f : 0f;
    }

    /// <summary>
    /// Whether a paint surface is active and has an enabled renderer.
    /// </summary>
    public bool IsVisibleOccluder(PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return false;
        if (!pm.ObjectForPainting.activeInHierarchy) return false;
        Renderer rendererComponent = pm.ObjectForPainting.GetComponent<Renderer>();
        return rendererComponent != null && rendererComponent.enabled;
    }

    private bool EnsureMap(int w, int h)
    {
        // An existing map is reused only if it has the right size and its GPU storage still
        // exists.
        if (depthMap != null && depthMap.width == w && depthMap.height == h && depthMap.IsCreated()) return true;
        ReleaseMap();
        // RFloat, point filtered, 24-bit depth for our own clear/test while drawing.
        depthMap = new RenderTexture(w, h, 24, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
        depthMap.name = "MultiverseOccluderDepth";
        depthMap.filterMode = FilterMode.Point;
        depthMap.wrapMode = TextureWrapMode.Clamp;
        depthMap.hideFlags = HideFlags.HideAndDontSave;
        return depthMap.Create();
    }

    private void ReleaseMap()
    {
        if (depthMap == null) return;
        depthMap.Release();
        // The texture is destroyed as well as released because HideAndDontSave objects are not
        // cleaned up on their own.
        Destroy(depthMap);
        depthMap = null;
    }

    private bool EnsureMaterial()
    {
        if (depthMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/MultiverseOccluderDepth");
        if (shader == null)
        {
            Debug.LogError("[MultiverseOccluderDepth] Shader 'Hidden/SMP/MultiverseOccluderDepth' not found. Add Assets/Resources/Shaders/MultiverseOccluderDepth.shader to the build (Always Included Shaders).");
            return false;
        }
        depthMaterial = new Material(shader);
        depthMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private void OnDestroy()
    {
        ReleaseMap();
        if (depthMaterial != null) Destroy(depthMaterial);
        if (probePixel != null) Destroy(probePixel);
    }
}
