using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes the normal-map diagnosis onto the active layer.
///
/// Two diagnoses, one channel:
///  - Faults: red where the decoded normal's length is off unit by more than the tolerance,
///    coral where it points into the surface (z &lt;= 0), white elsewhere.
///  - Directions: the texture's own normal rotated into world space per texel (tangent
///    basis from the rasterizer's world normal, tangent and tangent sign), encoded via
///    NormalDirectionRamp on its world up component.
///
/// Off-seam texels are WHITE, not ramp(0) and not black.
/// </summary>
public class NormalMapDiagnosisBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ImportedPbrMapCapture pbrCapture;
    public MeshBakeRasterizer rasterizer;

    [Tooltip("Diagnosis resolution ceiling; clamped down to the normal map")]
    public int maxResolution = 1024;

    [Tooltip("Allowed deviation of the decoded normal's length from 1.")]
    public float lengthTolerance = 0.4f;

    [Tooltip("Super-pad pixels copied along the seam after fill. 0 disables (ablation).")]
    public int seamPadPixels = 4;

    public int lastMappedTexels;
    public int lastBrokenTexels;         // red: decoded length off unit
    public int lastInvertedTexels;       // coral: decoded normal points into the surface
    public int lastBakedSubmeshes;
    public int lastNoMapSubmeshes;       // submesh without a normal map
    public int lastUpTexels;             // directions mode: dot(world normal, up) > 0
    public int lastDownTexels;           // directions mode: dot(world normal, up) < 0

    public bool BakeFaults() => Bake(faults: true, ignoreMap: false);
    public bool BakeDirections() => Bake(faults: false, ignoreMap: false);

    /// <summary>Settings verification: the true world-space surface normal per texel, not the
    /// normal map.</summary>
    public bool BakeSurfaceDirections() => Bake(faults: false, ignoreMap: true);

    private bool Bake(bool faults, bool ignoreMap)
    {
        // Counters are cleared before any early return, so a failed bake never leaves figures from
        // an earlier run.
        lastMappedTexels = 0;
        lastBrokenTexels = 0;
        lastInvertedTexels = 0;
        lastBakedSubmeshes = 0;
        lastNoMapSubmeshes = 0;
        lastUpTexels = 0;
        lastDownTexels = 0;
        if (paintEngine == null || layerManager == null || rasterizer == null) return false;
        if (paintEngine.activePaintManagers == null) return false;

        int layerIndex = layerManager.GetActiveLayerIndex();
        if (layerIndex < 0) return false;

        // The loop index doubles as the positional submesh slot passed to hiding checks and layer
        // overwrite, so skipped managers must not shift it.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null || !MeshBakeRasterizer.IsBakeableMesh(mesh)) continue;

            Renderer rend = pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
            // Clamped so a stale or out-of-range SubMesh still names a real submesh; a mesh with
            // zero submeshes maps to 0.
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Texture normalMap = null;
            if (!ignoreMap)
            {
                ImportedPbrMapSet maps = pbrCapture != null ? pbrCapture.Lookup(rend, submesh) : null;
                normalMap = maps != null ? maps.normalMap : null;
                // Counted only when a map is wanted; surface-direction bakes never look one up.
                if (normalMap == null) lastNoMapSubmeshes++;
            }

            var diag = Compose(mesh, pm.gameObject.transform, submesh, normalMap, faults);
            if (diag == null) continue;

            layerManager.OverwriteLayerWithImage(layerIndex, diag, i);
            // The composed texture is owned here and destroyed once written to the layer.
            Destroy(diag);
            lastBakedSubmeshes++;
        }

        return lastBakedSubmeshes > 0;
    }

    private Texture2D Compose(Mesh mesh, Transform meshTransform, int submesh, Texture normalMap, bool faults)
    {
        // Resolution follows the normal map but never exceeds maxResolution and never drops below
        // 32, e.g. a 4096 map with the default ceiling gives 1024, a 16 px map gives 32.
        int res = maxResolution;
        if (normalMap != null)
            res = Mathf.Min(maxResolution, Mathf.Max(32, Mathf.Max(normalMap.width, normalMap.height)));
        res = Mathf.Max(32, res);

        // Cleared so overrides left by another baker do not change the world normals read back
        // here.
        rasterizer.overrideNormals = null;
        rasterizer.overrideVertexScalar = null;
        rasterizer.resolution = res;
        if (!rasterizer.Rasterize(mesh, meshTransform, submesh)) return null;

        // Directions mode may bake with no map at all -- the geometric normal is used alone.
        Color[] map = null;
        if (normalMap != null)
        {
            var packed = PbrMapRepacker.BuildFromMap(normalMap, JalnoNor.PBR.PaintChannel.Normal, res, res, 1f);
            if (packed != null) { map = packed.GetPixels(); Destroy(packed); }
        }
        // Faults need the decoded map; a map that exists but cannot be repacked aborts this
        // submesh instead of painting it all white.
        if (faults && map == null && normalMap != null) return null; // map read-blocked etc.

        int n = res * res;
        var pix = new Color[n];
        var floor = Color.white; // floor in both modes
        var faultRed = PaintIssueColors.For(PaintIssueKind.NormalBroken);
        var faultCoral = PaintIssueColors.For(PaintIssueKind.NormalInverted);

        var wn = rasterizer.texelWorldNormal;
        var wt = rasterizer.texelWorldTangent;
        var ws = rasterizer.texelTangentSign;
        var tm = rasterizer.texelMapped;

        for (int i = 0; i < n; i++)
        {
            if (!tm[i]) continue;
            lastMappedTexels++;
            if (map == null) // faults without a map: floor; directions: surface normal
            {
                pix[i] = faults ? floor : NormalDirectionRamp.Evaluate(wn[i].y);
                if (!faults) CountUpDown(wn[i].y);
                continue;
            }

            var c = map[i];
            // Unpacks 0..1 colour to -1..1, e.g. (0.5, 0.5, 1) decodes to (0, 0, 1), unit length
            // and facing out.
            var dn = new Vector3(c.r * 2 - 1, c.g * 2 - 1, c.b * 2 - 1);
            float len = dn.magnitude;
            // Length is checked before direction, so a texel both off unit and facing in counts
            // only as broken.
            if (faults && Mathf.Abs(len - 1f) > lengthTolerance)
            {
                pix[i] = faultRed; lastBrokenTexels++;
            }
            else if (faults && dn.z <= 0f)
            {
                pix[i] = faultCoral; lastInvertedTexels++;
            }
            else if (faults)
            {
                pix[i] = floor; // valid upward normal: no judgment either way
            }
            else
            {
                // Directions: the texture's own normal, chart frame -> world.
                if (len > 1e-5f) dn /= len;
                Vector3 vn = wn[i];
                // Gram-Schmidt: removes the tangent's component along the normal so the basis is
                // orthogonal; a degenerate tangent falls back to world right.
                Vector3 vt = wt[i] - vn * Vector3.Dot(vn, wt[i]);
                if (vt.sqrMagnitude < 1e-10f) vt = Vector3.right;
                vt.Normalize();
                // Tangent sign flips the bitangent for mirrored UVs; without sign data +1 is
                // assumed.
                Vector3 vb = Vector3.Cross(vn, vt) * (ws != null ? ws[i] : 1f);
                Vector3 world = vt * dn.x + vb * dn.y + vn * dn.z;
                if (world.sqrMagnitude > 1e-10f) world.Normalize();
                pix[i] = NormalDirectionRamp.Evaluate(world.y);
                CountUpDown(world.y);
            }
        }

        if (seamPadPixels > 0)
        {
            // Cloned so dilation can mark padded texels without changing the rasterizer's mapped
            // mask.
            var hit = (bool[])tm.Clone();
            AOSeamDilator.Dilate(pix, hit, res, res, seamPadPixels, true);
            // Anything neither mapped nor reached by the pad is forced to the white floor.
            for (int i = 0; i < n; i++) if (!hit[i]) pix[i] = floor;
        }
        else
        {
            for (int i = 0; i < n; i++) if (!tm[i]) pix[i] = floor;
        }

        var result = new Texture2D(res, res, TextureFormat.RGBA32, false);
        result.SetPixels(pix);
        result.Apply(false);
        return result;
    }

    private void CountUpDown(float upDot)
    {
        // Exactly zero counts as neither up nor down.
        if (upDot > 0f) lastUpTexels++;
        else if (upDot < 0f) lastDownTexels++;
    }
}
