using System.Collections.Generic;
using UnityEngine;

/*
 * Ideal Texels - the measurement
 * ==============================
 *
 * Measures the texel density of every polygon of the paintable model, so the spread can be shown
 * and not just the average.
 *
 * HOW A POLYGON IS MEASURED
 *
 * For every triangle of every paintable renderer:
 *
 *     density = sqrt(uv_area x canvas_texels / world_area) x units_per_metre
 *
 *   - world_area is half the length of the cross product of the two edge vectors
 *   - uv_area is half the absolute 2D cross product of the two UV edge vectors
 *
 * TAKEN PER SUBMESH, not per renderer: one renderer carries several materials and each material
 * has its own canvas, so a triangle is measured against the canvas of its own submesh. Triangles
 * whose world area is at or below minWorldArea, whose UV area is zero, or whose density is not a
 * finite positive number are counted as skipped.
 */
public class IdealTexelScanner : MonoBehaviour
{
    [Tooltip("The baked model canvas. Its PaintManagers say what is paintable and at what resolution.")]
    public PaintEngine paintEngine;

    [Tooltip("The loader, used to collect the model's paintable meshes.")]
    public ModelImporter modelImporter;

    [Header("Targets")]
    [Tooltip("The texel density, in texels per metre, every part of the model is aiming at.")]
    public float targetTexelsPerMetre = 512f;

    [Tooltip("World units in a metre for THIS model.")]
    public float unitsPerMetre = 1f;

    [HideInInspector] public float lastMinTexelsPerMetre;
    [HideInInspector] public float lastMaxTexelsPerMetre;
    [HideInInspector] public float lastAverageTexelsPerMetre;
    [HideInInspector] public int   lastMeasured;
    [HideInInspector] public int   lastSkipped;
    [HideInInspector] public bool  lastNoCanvas;
    [HideInInspector] public int[] lastBandCounts = new int[11];

    [Tooltip("Triangles smaller than this in world units squared are counted as skipped.")]
    public float minWorldArea = 1e-12f;

    /*
     * The polygons measured are the ones PaintDiagnosisTargets collects, so the scan and the fill
     * agree about what is on the model.
     */
    public List<IdealTexelBands> Scan()
    {
        // Every "last" field is reset before any early return, so a scan that bails out never
        // leaves the previous run's figures for Verdict to read.
        lastMeasured   = 0;
        lastSkipped    = 0;
        lastNoCanvas   = false;
        lastMinTexelsPerMetre = 0f;
        lastMaxTexelsPerMetre = 0f;
        lastAverageTexelsPerMetre = 0f;
        for (int b = 0; b < lastBandCounts.Length; b++) lastBandCounts[b] = 0;

        List<IdealTexelBands> results = new List<IdealTexelBands>();
        if (paintEngine == null) return results;
        // The negated comparisons also reject NaN, which a plain "<= 0" test would let through.
        if (!(targetTexelsPerMetre > 0f) || !(unitsPerMetre > 0f)) return results;

        List<PaintDiagnosisTargets.Entry> targets = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (targets.Count == 0) return results;

        Dictionary<Renderer, IdealTexelBands> byRenderer = new Dictionary<Renderer, IdealTexelBands>();
        double weighted = 0.0;
        double totalArea = 0.0;

        for (int i = 0; i < targets.Count; i++)
            Measure(targets[i].renderer, targets[i].mesh, results, byRenderer, ref weighted, ref totalArea);

        // With no measured triangle the average stays 0, not NaN from 0/0.
        if (totalArea > 0.0)
            lastAverageTexelsPerMetre = (float)(weighted / totalArea);
        return results;
    }

    /*
     * A density in target doublings: 0 for exactly the target, 1 for double it, -1 for half,
     * -2 for a quarter.
     */
    public float DoublingsFromTarget(float texelsPerMetre)
    {
        if (!(texelsPerMetre > 0f) || !(targetTexelsPerMetre > 0f)) return 0f;
        // Example: 256 against a target of 512 gives -1, 2048 gives 2.
        return Mathf.Log(texelsPerMetre / targetTexelsPerMetre, 2f);
    }

    void Measure(Renderer rend, Mesh mesh, List<IdealTexelBands> results,
                 Dictionary<Renderer, IdealTexelBands> byRenderer, ref double weighted, ref double totalArea)
    {
        if (rend == null || mesh == null || !mesh.isReadable) return;

        Vector3[] verts   = mesh.vertices;
        Vector2[] uvs     = mesh.uv;
        int       vcount  = verts.Length;
        // UVs must exist per vertex; a mesh without a UV channel or with a mismatched one is
        // dropped whole, without counting its triangles as skipped.
        if (uvs == null || uvs.Length != vcount) return;

        // The renderer's full transform is applied, so scale on the object or its parents changes
        // world area and therefore density.
        Matrix4x4 localToWorld = rend.transform.localToWorldMatrix;
        int subMeshCount = mesh.subMeshCount;

        for (int sub = 0; sub < subMeshCount; sub++)
        {
            // Only triangle submeshes have a meaningful area; lines, points and quads are passed
            // over and not counted.
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;

            Vector2Int canvas = CanvasSize(rend, sub);
            // The flag only records that some submesh lacked a canvas; triangles of such a submesh
            // are neither measured nor counted as skipped.
            if (canvas.x <= 0 || canvas.y <= 0) { lastNoCanvas = true; continue; }
            // Example: a 2048x2048 canvas gives 4194304 texels.
            float canvasTexels = (float)canvas.x * canvas.y;

            int[] tris = mesh.GetTriangles(sub);
            // The t + 2 bound ignores a trailing partial triangle instead of reading past the
            // index array.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                // Out-of-range indices are passed over silently rather than counted as skipped.
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vcount || i1 >= vcount || i2 >= vcount) continue;

                Vector3 p0 = localToWorld.MultiplyPoint3x4(verts[i0]);
                Vector3 p1 = localToWorld.MultiplyPoint3x4(verts[i1]);
                Vector3 p2 = localToWorld.MultiplyPoint3x4(verts[i2]);

                float worldArea = 0.5f * Vector3.Cross(p1 - p0, p2 - p0).magnitude;
                // Written as a negated comparison so a NaN area is also skipped.
                if (!(worldArea > minWorldArea)) { lastSkipped++; continue; }

                float uvArea = UvArea(uvs[i0], uvs[i1], uvs[i2]);
                if (!(uvArea > 0.0f)) { lastSkipped++; continue; }

                /*
                 * uvArea times the canvas's texels is the number of texels the triangle covers;
                 * over its world area and square-rooted that is texels per world unit, and
                 * multiplied by the units in a metre it is texels per metre.
                 */
                float density = Mathf.Sqrt(uvArea * canvasTexels / worldArea) * unitsPerMetre;
                // Guards against overflow in the division and against rounding to zero, so the log
                // in DoublingsFromTarget always gets a finite positive input.
                if (float.IsNaN(density) || float.IsInfinity(density) || density <= 0.0f)
                {
                    lastSkipped++;
                    continue;
                }

                int band = IdealTexelRamp.BandFor(DoublingsFromTarget(density));

                IdealTexelBands bands;
                if (!byRenderer.TryGetValue(rend, out bands))
                {
                    // One band set per renderer, created on its first measured triangle, so a
                    // renderer whose triangles are all skipped never appears in the results.
                    bands = new IdealTexelBands(rend, mesh, subMeshCount);
                    byRenderer[rend] = bands;
                    results.Add(bands);
                }
                bands.AddTriangle(band, sub, i0, i1, i2);
                lastBandCounts[band]++;
                lastMeasured++;

                // The first measured density seeds both extremes, since the fields start at 0 and
                // 0 would always be the minimum.
                if (lastMeasured == 1) { lastMinTexelsPerMetre = density; lastMaxTexelsPerMetre = density; }
                else
                {
                    if (density < lastMinTexelsPerMetre) lastMinTexelsPerMetre = density;
                    if (density > lastMaxTexelsPerMetre) lastMaxTexelsPerMetre = density;
                }
                /*
                 * The average is weighted by world area, so a tiny polygon and a large one
                 * do not count as equals.
                 */
                weighted  += (double)density * worldArea;
                totalArea += (double)worldArea;
            }
        }
    }

    /*
     * The baked canvas for this submesh. A PaintManager on the renderer's object for the same
     * submesh wins; otherwise the first manager found on that object is used.
     */
    Vector2Int CanvasSize(Renderer rend, int submesh)
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return Vector2Int.zero;

        int fallback = -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.gameObject != rend.gameObject) continue;
            // An exact submesh match returns at once, even when a fallback was already found
            // earlier in the list.
            if (pm.SubMesh == submesh) return paintEngine.GetSubmeshResolution(i);
            if (fallback < 0) fallback = i;
        }
        // Zero size tells Measure there is no canvas for this submesh.
        return fallback < 0 ? Vector2Int.zero : paintEngine.GetSubmeshResolution(fallback);
    }

    /*
     * Half the absolute 2D cross product of the two edge vectors. Absolute value, because an
     * upside-down UV layout still costs texels.
     */
    static float UvArea(Vector2 a, Vector2 b, Vector2 c)
    {
        return 0.5f * Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
    }
}
