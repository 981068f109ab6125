using System.Collections.Generic;
using UnityEngine;

// Finds polygons no paint layer has touched.
//
// HOW IT DECIDES PAINTED vs NOT: it reads back what is actually on each
// layer's texture and samples it at the polygon's UVs.
public class PaintUnpaintedScanner : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public LayerManager layerManager;

    // Side length of the coverage grid each layer texture is read back at.
    public int coverageResolution = 256;

    // Alpha above this counts as "paint here". Keeps faint anti-aliased bleed
    // from reading as paint.
    public float coverageEpsilon = 0.02f;

    // Samples per triangle. 1 is the centroid; more catch triangles that pass
    // edge-on through a stroke.
    public int samplesPerTriangle = 6;

    public bool excludeDiagnosisLayers = true;

    // The most layers that contributed coverage to any one position in the
    // last Scan().
    public int lastLayersCounted;

    // Did the last scan find a texture it could not read back? Those positions
    // were skipped.
    public bool lastCoverageMissing;

    public List<PaintIssueTarget> Scan()
    {
        lastLayersCounted = 0;
        lastCoverageMissing = false;
        var targets = new List<PaintIssueTarget>();
        if (layerManager == null || paintEngine == null)
        {
            return targets;
        }

        var entries = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        for (int e = 0; e < entries.Count; e++)
        {
            var found = ScanOne(entries[e].renderer, entries[e].mesh);
            if (found != null && found.Any())
            {
                targets.Add(found);
            }
        }
        return targets;
    }

    PaintIssueTarget ScanOne(Renderer rend, Mesh mesh)
    {
        if (rend == null || mesh == null || !mesh.isReadable)
        {
            // No CPU copy of the mesh to read: report nothing.
            return null;
        }
        var uvs = mesh.uv;
        int vcount = mesh.vertexCount;
        if (uvs == null || uvs.Length != vcount)
        {
            return null;
        }

        int subCount = mesh.subMeshCount;
        var target = new PaintIssueTarget(rend, mesh, subCount);

        // The grid is never smaller than 16 by 16, whatever coverageResolution is set to.
        int res = Mathf.Max(16, coverageResolution);
        for (int s = 0; s < subCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles)
            {
                continue;
            }
            // Coverage comes from a paint manager, not from the submesh index. Submeshes with no
            // initialized manager on this renderer are skipped entirely.
            int positional = PositionalIndexOf(rend, s);
            if (positional < 0)
            {
                continue;
            }
            // Built again for every submesh, even when two submeshes resolve to the same manager.
            bool[] covered = BuildCoverage(positional, res);
            if (covered == null)
            {
                // No readable texture: report nothing for this position.
                lastCoverageMissing = true;
                continue;
            }

            var tris = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a < 0 || b < 0 || c < 0 || a >= vcount || b >= vcount || c >= vcount)
                {
                    continue;
                }
                if (TriangleHasPaint(covered, res, uvs[a], uvs[b], uvs[c]))
                {
                    continue;
                }
                target.AddTriangle(PaintIssueKind.Unpainted, s, a, b, c);
            }
        }
        // May be returned with no triangles. Scan drops it through Any().
        return target;
    }

    // Which texels does any non-diagnosis layer above the first put meaningful
    // alpha on for this position? null when coverage cannot be read.
    bool[] BuildCoverage(int positional, int res)
    {
        // Layer 0 is never read. Only layers above it count as paint.
        int layerCount = layerManager.GetSubmeshLayerCount(positional);
        if (layerCount <= 0)
        {
            return null;
        }

        if (layerCount == 1)
        {
            // Only the first layer exists: nothing is covered.
            return new bool[res * res];
        }

        bool[] covered = null;
        int contributed = 0;
        int missing = 0;
        int considered = 0;
        for (int layer = 1; layer < layerCount; layer++)
        {
            string name = layerManager.GetLayerName(layer);
            if (excludeDiagnosisLayers &&
                (DiagnosisLayerRule.IsDiagnosisName(name) || IdealTexelsLayerRule.IsIdealTexelsName(name)))
            {
                continue;
            }
            considered++;

            var tex = layerManager.ReadLayerTexture(layer, positional, res, res);
            if (tex == null)
            {
                missing++;
                continue;
            }

            var px = tex.GetPixels();
            // Destroyed as soon as its pixels are copied, so that a readback texture does not leak
            // once per layer.
            Object.Destroy(tex);
            // A texture of the wrong size would map pixels to the wrong grid cells, so it is
            // treated as missing.
            if (px == null || px.Length != res * res)
            {
                missing++;
                continue;
            }

            if (covered == null)
            {
                covered = new bool[res * res];
            }
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].a > coverageEpsilon)
                {
                    // Coverage is the union of all layers: any one layer above the threshold marks
                    // the texel.
                    covered[i] = true;
                }
            }
            contributed++;
        }

        if (contributed > lastLayersCounted)
        {
            lastLayersCounted = contributed;
        }

        if (covered != null)
        {
            return covered;
        }

        // Nothing contributed. With no layer to consider, nothing is covered;
        // if reads failed, coverage is unknown.
        if (considered == 0)
        {
            return new bool[res * res];
        }
        // Every layer considered was read yet none contributed. This is unreachable in the loop
        // above, and returns "nothing covered".
        if (missing <= 0)
        {
            return new bool[res * res];
        }
        // Every layer considered failed to read, so the caller skips the position rather than
        // flagging all of it as unpainted.
        return null;
    }

    bool TriangleHasPaint(bool[] covered, int res, Vector2 a, Vector2 b, Vector2 c)
    {
        int n = Mathf.Max(1, samplesPerTriangle);
        for (int k = 0; k < n; k++)
        {
            var p = SampleBarycentric(a, b, c, k, n);
            int x = Mathf.Clamp(Mathf.FloorToInt(Frac(p.x) * res), 0, res - 1);
            // Row-major indexing, with v as the row. It assumes GetPixels returns rows bottom-up,
            // matching UV v = 0 at the bottom.
            int z = Mathf.Clamp(Mathf.FloorToInt(Frac(p.y) * res), 0, res - 1);
            if (covered[z * res + x])
            {
                return true;
            }
        }
        return false;
    }

    // Centroid first, then biased corners and edge midpoints pulled toward the
    // centre - spread across the triangle without leaving its interior.
    static Vector2 SampleBarycentric(Vector2 a, Vector2 b, Vector2 c, int k, int n)
    {
        var centroid = (a + b + c) / 3f;
        if (k == 0 || n == 1)
        {
            return centroid;
        }
        Vector2 anchor;
        // Anchors repeat every six samples, so samplesPerTriangle above 7 repeats points.
        switch ((k - 1) % 6)
        {
            case 0:  anchor = a; break;
            case 1:  anchor = b; break;
            case 2:  anchor = c; break;
            case 3:  anchor = (a + b) * 0.5f; break;
            case 4:  anchor = (b + c) * 0.5f; break;
            default: anchor = (c + a) * 0.5f; break;
        }
        // Each anchor is moved 20% of the way toward the centroid. Sample points therefore stay
        // strictly inside non-degenerate triangles.
        return Vector2.Lerp(anchor, centroid, 0.2f);
    }

    // UVs WRAP: a tiling material's coordinates run past 1, and negatives are
    // legal, so samples are wrapped rather than clamped.
    static float Frac(float v)
    {
        float f = v - Mathf.Floor(v);
        // This guard only matters for rounding at very large magnitudes. v - Floor(v) is already
        // in [0, 1) otherwise.
        return f < 0f ? f + 1f : f;
    }

    // Which paint manager index belongs to this renderer's submesh? Returns the
    // first initialized manager on the renderer whose SubMesh matches,
    // otherwise the first initialized manager on the renderer, or -1.
    public int PositionalIndexOf(Renderer rend, int submesh)
    {
        if (paintEngine == null || rend == null || paintEngine.activePaintManagers == null)
        {
            return -1;
        }
        int firstForRenderer = -1;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            var pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.gameObject != rend.gameObject)
            {
                continue;
            }
            // An exact SubMesh match wins over any earlier manager on the same GameObject.
            if (pm.SubMesh == submesh)
            {
                return p;
            }
            if (firstForRenderer < 0)
            {
                firstForRenderer = p;
            }
        }
        return firstForRenderer;
    }
}
