/*
 * Runs one colour-adjust session over a list of entries, each pairing a paint manager, its layer
 * at the chosen index and a temporary copy of that layer. BeginAdjust fills the list and sets
 * adjustActive. Preview, Commit, Cancel and Abandon do nothing unless that flag is set, and the
 * last three release the copies through EndSession. Screen-point sampling raycasts into the paint
 * surface, picks the hit paint manager by game object and submesh, and reads one texel back to the
 * CPU. RgbToHsl and MatchDelta turn two sampled colours into the hue, saturation and lightness
 * shifts that Preview takes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core.Layers;

// Non-destructive per-layer hue/saturation/lightness adjust, with live preview.
//
// Mechanism (operates on a chosen LAYER's render texture):
//   - BeginAdjust snapshots every PaintManager's chosen-layer RT.
//   - Preview blits snapshot -> layer RT with HueSatAdjust.shader, then restores any
//     painter-tape-masked parts.
//   - Commit keeps the result (SaveState + one final Render) and ends the session.
//   - Cancel restores the snapshots and re-renders — layer returns exactly as it was.
// Only one adjust session at a time.
public class LayerColorAdjuster : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintMask paintMask;
    public Shader adjustShader;   // Hidden/SMP/HueSatAdjust; found at runtime if left unset

    /// <summary>
    /// Set only by BeginAdjust when at least one layer was captured, and cleared by EndSession.
    /// </summary>
    public bool adjustActive;
    /// Index (into the active managers' layer collections) of the layer being adjusted.
    public int adjustLayerIndex = -1;

    /// <summary>
    /// One captured layer. The snapshot is a temporary render texture built from the layer's own
    /// descriptor, so it matches the layer in size and format, and it must be returned with
    /// RenderTexture.ReleaseTemporary.
    /// </summary>
    private class AdjustEntry
    {
        public PaintManager pm;
        public ILayer layer;
        public RenderTexture snapshot;
    }

    private readonly List<AdjustEntry> entries = new List<AdjustEntry>();
    private Material material;
    /// <summary>
    /// A 1x1 readback texture that ReadPixel reuses across calls; OnDisable destroys it.
    /// </summary>
    private Texture2D sampleTex;

    private void OnDisable()
    {
        // Cancelling before the material is destroyed puts the layers back first, so disabling
        // mid-preview leaves no half-adjusted layer.
        if (adjustActive) Cancel();
        if (material != null) { Destroy(material); material = null; }
        if (sampleTex != null) { Destroy(sampleTex); sampleTex = null; }
    }

    /// <summary>Snapshot the chosen layer on every paint manager that can be painted.
    /// Returns false if there is nothing to adjust.</summary>
    public bool BeginAdjust(int layerIndex)
    {
        // A new session discards any running one by restoring its layers, not by keeping its
        // uncommitted preview.
        if (adjustActive) Cancel();
        if (paintEngine == null || layerIndex < 0)
            return false;
        // The loop index m, not the manager, is what IsPositionalSubmeshHidden receives.
        for (int m = 0; m < paintEngine.activePaintManagers.Count; m++)
        {
            PaintManager pm = paintEngine.activePaintManagers[m];
            if (pm == null || !pm.Initialized || pm.LayersController == null)
                continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(m))
                continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm))
                continue;
            ILayersController lc = pm.LayersController;
            // A manager with too few layers is skipped: index 2 on a manager with layers 0 and 1
            // is out of range.
            if (lc.Layers == null || layerIndex >= lc.Layers.Count)
                continue;
            ILayer layer = lc.Layers[layerIndex];
            if (layer == null || layer.RenderTexture == null)
                continue;
            AdjustEntry e = new AdjustEntry();
            e.pm = pm;
            e.layer = layer;
            e.snapshot = RenderTexture.GetTemporary(layer.RenderTexture.descriptor);
            // The copy is taken before any preview, so each later Preview starts from the
            // unadjusted pixels and shifts never compound.
            Graphics.Blit(layer.RenderTexture, e.snapshot);
            entries.Add(e);
        }
        // If no manager qualifies, the session never starts and adjustLayerIndex stays -1.
        adjustActive = entries.Count > 0;
        adjustLayerIndex = adjustActive ? layerIndex : -1;
        return adjustActive;
    }

    /// <summary>Live preview: re-derive every adjusted layer from its snapshot with the given
    /// hue rotation (degrees), saturation shift and lightness shift.</summary>
    public void Preview(float hueDegrees, float satShift, float lightShift)
    {
        Preview(hueDegrees, satShift, lightShift, 0f, 0f);
    }

    /// <summary>Same, plus brightness and contrast, both -1..1 (0 = unchanged).</summary>
    public void Preview(float hueDegrees, float satShift, float lightShift, float brightness, float contrast)
    {
        Preview(hueDegrees, satShift, lightShift, brightness, contrast, false);
    }

    /// <summary>Full version: also takes an invert flag.</summary>
    public void Preview(float hueDegrees, float satShift, float lightShift, float brightness, float contrast, bool invert)
    {
        // When the shader cannot be found, EnsureMaterial returns false and the preview is a
        // no-op.
        if (!adjustActive || !EnsureMaterial())
            return;
        material.SetFloat("_Invert", invert ? 1f : 0f);
        // Inputs are clamped, not wrapped, before they reach the shader: a hue of 270 is sent as
        // 180, and the other values are held to -1..1.
        material.SetFloat("_HueShift", Mathf.Clamp(hueDegrees, -180f, 180f));
        material.SetFloat("_SatShift", Mathf.Clamp(satShift, -1f, 1f));
        material.SetFloat("_LightShift", Mathf.Clamp(lightShift, -1f, 1f));
        material.SetFloat("_Brightness", Mathf.Clamp(brightness, -1f, 1f));
        material.SetFloat("_Contrast", Mathf.Clamp(contrast, -1f, 1f));
        foreach (AdjustEntry e in entries)
        {
            if (e.layer == null || e.layer.RenderTexture == null || e.snapshot == null)
                continue;
            // The source is always the snapshot and never the layer itself, so the same slider
            // values always give the same pixels.
            Graphics.Blit(e.snapshot, e.layer.RenderTexture, material);
            // RestoreMaskedLayer runs after the adjusting blit and receives both the snapshot and
            // the adjusted texture.
            if (paintMask != null && paintMask.hasTape)
                paintMask.RestoreMaskedLayer(e.pm, e.snapshot, e.layer.RenderTexture);
            if (e.pm != null && e.pm.Initialized)
                e.pm.Render();
        }
    }

    /// <summary>Keep the previewed result and end the session.</summary>
    public void Commit()
    {
        if (!adjustActive)
            return;
        foreach (AdjustEntry e in entries)
        {
            if (e.layer == null || e.layer.RenderTexture == null)
                continue;
            // The layer texture already holds the last preview, so it is saved as is with no
            // further blit. If Preview was never called, the unchanged layer is what gets saved.
            e.layer.SaveState();
            if (e.pm != null && e.pm.Initialized)
                e.pm.Render();
        }
        EndSession();
    }

    /// <summary>Restore the snapshots and end the session.</summary>
    public void Cancel()
    {
        if (!adjustActive)
            return;
        foreach (AdjustEntry e in entries)
        {
            if (e.layer == null || e.layer.RenderTexture == null || e.snapshot == null)
                continue;
            // A blit with no material is a plain copy of the pre-adjust pixels.
            Graphics.Blit(e.snapshot, e.layer.RenderTexture);
            if (e.pm != null && e.pm.Initialized)
                e.pm.Render();
        }
        EndSession();
    }

    /// <summary>End the session without touching the layers.</summary>
    public void Abandon()
    {
        // Releases the snapshots but leaves whatever preview is in the layer textures, and calls
        // neither SaveState nor Render.
        if (adjustActive) EndSession();
    }

    /// <summary>
    /// The shared tail of Commit, Cancel and Abandon. It returns every snapshot to the temporary
    /// pool and resets the session state so BeginAdjust can start afresh.
    /// </summary>
    private void EndSession()
    {
        foreach (AdjustEntry e in entries)
        {
            if (e.snapshot != null)
                RenderTexture.ReleaseTemporary(e.snapshot);
        }
        entries.Clear();
        adjustActive = false;
        adjustLayerIndex = -1;
    }

    private bool EnsureMaterial()
    {
        if (material != null)
            return true;
        // An assigned shader takes precedence over the by-name lookup.
        Shader shader = adjustShader != null ? adjustShader : Shader.Find("Hidden/SMP/HueSatAdjust");
        if (shader == null)
        {
            Debug.LogError("[LayerColorAdjuster] Shader 'Hidden/SMP/HueSatAdjust' not found. Ensure Assets/Resources/Shaders/HueSatAdjust.shader exists.");
            return false;
        }
        material = new Material(shader);
        // The material is neither saved with the scene nor shown in the hierarchy, so OnDisable
        // has to destroy it explicitly.
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>Sample the adjusted layer's original (snapshot) colour under a screen point.
    /// Returns false on a miss or a transparent texel.</summary>
    public bool SampleLayerColor(Vector2 screenPos, out Color color)
    {
        color = Color.white;
        // This reads the snapshot, not the live layer, so a colour picked during preview is the
        // pre-adjust colour. A hit on a manager outside the session returns false.
        if (!adjustActive)
            return false;
        PaintManager pm;
        Vector2 uv;
        if (!RaycastPaintSurface(screenPos, out pm, out uv))
            return false;
        foreach (AdjustEntry e in entries)
        {
            if (e.pm != pm || e.snapshot == null)
                continue;
            Color c = ReadPixel(e.snapshot, uv);
            // Alpha at or below 0.001 counts as transparent. The returned colour has its alpha
            // forced to 1.
            if (c.a <= 0.001f)
                return false;
            color = new Color(c.r, c.g, c.b, 1f);
            return true;
        }
        return false;
    }

    /// <summary>Sample the composited canvas colour under a screen point.</summary>
    public bool SampleCompositeColor(Vector2 screenPos, out Color color)
    {
        color = Color.white;
        PaintManager pm;
        Vector2 uv;
        // Unlike SampleLayerColor, this needs no active session and reads the manager's result
        // texture.
        if (!RaycastPaintSurface(screenPos, out pm, out uv))
            return false;
        RenderTexture result = pm.GetResultRenderTexture();
        if (result == null)
            return false;
        Color c = ReadPixel(result, uv);
        color = new Color(c.r, c.g, c.b, 1f);
        return true;
    }

    private bool RaycastPaintSurface(Vector2 screenPos, out PaintManager pm, out Vector2 uv)
    {
        pm = null;
        uv = Vector2.zero;
        Camera cam = Camera.main;
        if (cam == null || paintEngine == null)
            return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
            return false;
        // A negative triangle index means the collider reported no mesh triangle, so there is no
        // usable UV or submesh.
        if (hit.triangleIndex < 0)
            return false;
        pm = ResolvePaintManager(hit);
        if (pm == null || !pm.Initialized)
            return false;
        uv = hit.textureCoord;
        return true;
    }

    private Color ReadPixel(RenderTexture rt, Vector2 uv)
    {
        // The UV is scaled to texel coordinates and clamped: u = 1.0 on a 512-wide texture gives
        // 512, which is clamped to column 511.
        int x = Mathf.Clamp(Mathf.FloorToInt(uv.x * rt.width), 0, rt.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(uv.y * rt.height), 0, rt.height - 1);
        if (sampleTex == null)
            sampleTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        // ReadPixels copies from the active render texture, so the previous active texture is
        // saved here and restored afterwards.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        sampleTex.ReadPixels(new Rect(x, y, 1f, 1f), 0, 0, false);
        sampleTex.Apply(false);
        RenderTexture.active = previous;
        return sampleTex.GetPixel(0, 0);
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null)
            return null;
        GameObject hitObject = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObject == null)
            return null;
        Mesh mesh = GetHitMesh(hit);
        // When no mesh is found, submesh 0 is assumed.
        int subMesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        // Several managers can share one game object, one per submesh. If none matches the
        // submesh, the first manager on that object is used.
        PaintManager fallback = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitObject)
                continue;
            if (pm.SubMesh == subMesh)
                return pm;
            if (fallback == null)
                fallback = pm;
        }
        return fallback;
    }

    /// <summary>
    /// Checks, in order, the mesh collider's mesh, then a MeshFilter and then a SkinnedMeshRenderer
    /// on the collider's object.
    /// </summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
            return null;
        MeshCollider meshCollider = hit.collider as MeshCollider;
        if (meshCollider != null && meshCollider.sharedMesh != null)
            return meshCollider.sharedMesh;
        MeshFilter filter = hit.collider.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
            return filter.sharedMesh;
        SkinnedMeshRenderer skinned = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null)
            return skinned.sharedMesh;
        return null;
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1)
            return 0;
        // triangleIndex counts triangles across the whole index buffer at three indices each.
        // Triangle 10 becomes index 30, which lies in a submesh with indexStart 24 and indexCount
        // 12, covering 24..35.
        int index = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            SubMeshDescriptor desc = mesh.GetSubMesh(i);
            if (index >= desc.indexStart && index < desc.indexStart + desc.indexCount)
                return i;
        }
        // An index outside every submesh range falls back to submesh 0.
        return 0;
    }

    /// <summary>RGB -> (hue 0..1, saturation, lightness).</summary>
    public static Vector3 RgbToHsl(Color c)
    {
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        // Lightness is the midpoint of the channel range. For (1, 0.5, 0): max 1, min 0, light
        // 0.5, delta 1, saturation 1/(1+0) = 1, hue (0.5-0)/1/6 ≈ 0.083, which is 30 degrees.
        float light = (max + min) * 0.5f;
        float hue = 0f;
        float sat = 0f;
        float delta = max - min;
        // For a grey colour the delta is below 1e-5, so hue and saturation stay 0.
        if (delta > 1e-05f)
        {
            sat = light > 0.5f ? delta / (2f - max - min) : delta / (max + min);
            // The +6 keeps the hue non-negative when red is the maximum and blue exceeds green.
            if (max == c.r)
                hue = (c.g - c.b) / delta + (c.g < c.b ? 6f : 0f);
            else if (max == c.g)
                hue = (c.b - c.r) / delta + 2f;
            else
                hue = (c.r - c.g) / delta + 4f;
            hue /= 6f;
        }
        return new Vector3(hue, sat, light);
    }

    /// <summary>Hue (degrees), saturation and lightness shifts that move one colour to another.
    /// Hue is left at 0 when either colour is nearly grey.</summary>
    public static Vector3 MatchDelta(Color from, Color to)
    {
        Vector3 a = RgbToHsl(from);
        Vector3 b = RgbToHsl(to);
        // The difference is wrapped into -180..180 so it takes the shorter way round. From hue 0.9
        // to hue 0.1 gives -288, which becomes +72.
        float hue = (b.x - a.x) * 360f;
        if (hue > 180f) hue -= 360f;
        if (hue < -180f) hue += 360f;
        // The hue of a near-grey colour is close to arbitrary, so in that case only saturation and
        // lightness are matched.
        if (a.y < 0.02f || b.y < 0.02f)
            hue = 0f;
        // The saturation and lightness deltas are clamped to the same -1..1 range that Preview
        // applies.
        return new Vector3(hue, Mathf.Clamp(b.y - a.y, -1f, 1f), Mathf.Clamp(b.z - a.z, -1f, 1f));
    }
}
