using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paint Texel Density: texels per world unit for every polygon (its share of its submesh's paint
/// canvas over its world area), split into the ramp's bands on a log scale between the lowest and
/// highest density found, so each band is the same ratio wide.
/// </summary>
public class PaintTexelDensityScanner : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;

    [Tooltip("Triangles smaller than this in world units squared are counted as skipped.")]
    public float minWorldArea = 1e-12f;

    [HideInInspector] public float lastMinDensity;
    [HideInInspector] public float lastMaxDensity;
    [HideInInspector] public int lastMeasured;
    [HideInInspector] public int lastSkipped;
    [HideInInspector] public bool lastNoCanvas;

    struct Measured
    {
        public PaintDensityBands bands;
        public int sub, a, b, c;
        public float density;
    }

    public List<PaintDensityBands> Scan()
    {
        lastMinDensity = lastMaxDensity = 0f;
        lastMeasured = lastSkipped = 0;
        lastNoCanvas = false;
        List<PaintDensityBands> results = new List<PaintDensityBands>();
        if (paintEngine == null) return results;

        List<Measured> all = new List<Measured>();
        foreach (PaintDiagnosisTargets.Entry entry in PaintDiagnosisTargets.Collect(paintEngine, modelImporter))
        {
            Renderer rend = entry.renderer;
            Mesh mesh = entry.mesh;
            if (rend == null || mesh == null || !mesh.isReadable) continue;
            Vector3[] verts = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            int vcount = verts.Length;
            if (uvs == null || uvs.Length != vcount) continue;
            Matrix4x4 toWorld = rend.transform.localToWorldMatrix;
            PaintDensityBands bands = new PaintDensityBands(rend, mesh, mesh.subMeshCount);
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                Vector2Int canvas = CanvasSize(rend, s);
                if (canvas.x <= 0 || canvas.y <= 0) { lastNoCanvas = true; continue; }
                float texels = (float)canvas.x * canvas.y;
                int[] tris = mesh.GetTriangles(s);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= vcount || b >= vcount || c >= vcount) continue;
                    Vector3 p0 = toWorld.MultiplyPoint3x4(verts[a]);
                    float worldArea = 0.5f * Vector3.Cross(toWorld.MultiplyPoint3x4(verts[b]) - p0, toWorld.MultiplyPoint3x4(verts[c]) - p0).magnitude;
                    Vector2 u0 = uvs[a], u1 = uvs[b], u2 = uvs[c];
                    float uvArea = 0.5f * Mathf.Abs((u1.x - u0.x) * (u2.y - u0.y) - (u1.y - u0.y) * (u2.x - u0.x));
                    float density = worldArea > minWorldArea ? Mathf.Sqrt(uvArea * texels / worldArea) : 0f;
                    if (!(density > 0f) || float.IsInfinity(density)) { lastSkipped++; continue; }
                    all.Add(new Measured { bands = bands, sub = s, a = a, b = b, c = c, density = density });
                }
            }
        }
        if (all.Count == 0) return results;

        lastMinDensity = lastMaxDensity = all[0].density;
        for (int i = 1; i < all.Count; i++)
        {
            lastMinDensity = Mathf.Min(lastMinDensity, all[i].density);
            lastMaxDensity = Mathf.Max(lastMaxDensity, all[i].density);
        }
        float logMin = Mathf.Log(lastMinDensity), span = Mathf.Log(lastMaxDensity) - logMin;
        for (int i = 0; i < all.Count; i++)
        {
            Measured m = all[i];
            int band = span > 1e-6f
                ? Mathf.Clamp(Mathf.FloorToInt((Mathf.Log(m.density) - logMin) / span * PaintDensityRamp.BandCount), 0, PaintDensityRamp.BandCount - 1)
                : PaintDensityRamp.BandCount / 2;
            m.bands.AddTriangle(band, m.sub, m.a, m.b, m.c);
            if (!results.Contains(m.bands)) results.Add(m.bands);
            lastMeasured++;
        }
        return results;
    }

    // The canvas of the submesh's paint manager on this renderer (an exact submesh match first).
    Vector2Int CanvasSize(Renderer rend, int submesh)
    {
        if (paintEngine.activePaintManagers == null) return Vector2Int.zero;
        int fallback = -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.gameObject != rend.gameObject) continue;
            if (pm.SubMesh == submesh) return paintEngine.GetSubmeshResolution(i);
            if (fallback < 0) fallback = i;
        }
        return fallback < 0 ? Vector2Int.zero : paintEngine.GetSubmeshResolution(fallback);
    }
}
