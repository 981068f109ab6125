using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// Read-only diagnostics for UV channels: which UV channel a given mesh actually carries, and whether that
// layout can be painted cleanly at all.
//
// This class is deliberately passive: it reads meshes and reports, it never writes a UV channel and it
// never swaps the material.
public class UVChannelProbe : MonoBehaviour
{
    [Tooltip("How many UV channels exist. Unity meshes carry UV0..UV7.")]
    public int channelCount = 2;

    /// <summary>
    /// Compared against half the cross product, i.e. the true triangle area in UV units squared.
    /// </summary>
    [Tooltip("Triangles whose UV area is at or below this are counted as degenerate - they collapse to a line or a point and cannot receive paint.")]
    public float degenerateAreaEpsilon = 1e-9f;

    /// <summary>
    /// Positions are snapped to a grid of this size, so two UVs closer than this can still land in
    /// different cells when they straddle a cell border.
    /// </summary>
    [Tooltip("UV coordinates within this distance are treated as the same UV vertex. Needed because a vertex is frequently split in two by a face or material seam while only its UVs are actually shared.")]
    public float weldEpsilon = 1e-4f;

    /// <summary>
    /// Set before any early return, so even a rejected call leaves a report with only the channel
    /// filled in.
    /// </summary>
    public UVChannelReport lastReport;

    // Scratch list reused across calls so reading a channel does not allocate per mesh.
    private List<Vector2> uvScratch = new List<Vector2>();

    // Inspect one channel of one submesh without changing anything.
    public UVChannelReport Inspect(Mesh mesh, int submeshIndex, int channel)
    {
        UVChannelReport report = new UVChannelReport();
        report.channel = channel;
        lastReport = report;

        if (mesh == null) return report;
        // Unity meshes carry UV channels 0 to 7. Anything outside that returns an empty report
        // with present false.
        if (channel < 0 || channel > 7) return report;
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) return report;

        report.vertexCount = mesh.vertexCount;

        uvScratch.Clear();
        mesh.GetUVs(channel, uvScratch);
        report.uvCount = uvScratch.Count;
        // No UVs on this channel: present stays false and no other counts are filled in.
        if (report.uvCount == 0) return report;

        report.present = true;

        // Indices are per submesh, but they index the whole mesh's UV list.
        int[] tris = mesh.GetTriangles(submeshIndex);
        report.triangleCount = tris.Length / 3;
        if (report.triangleCount == 0) return report;

        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);

        // Weld UV vertices by quantized position and track triangle connectivity through that weld. Two
        // triangles share an island when they share a welded UV corner.
        Dictionary<long, int> ids = new Dictionary<long, int>();
        int[] triangleIds = new int[report.triangleCount * 3];
        bool[] usable = new bool[report.triangleCount];

        for (int t = 0; t < report.triangleCount; t++)
        {
            int a = tris[t * 3];
            int b = tris[t * 3 + 1];
            int c = tris[t * 3 + 2];

            // An index outside the UV list would throw. Such triangles are counted, marked
            // unusable and left out of both bounds and islands.
            if (a >= report.uvCount || b >= report.uvCount || c >= report.uvCount || a < 0 || b < 0 || c < 0)
            {
                report.skippedTriangles++;
                continue;
            }
            usable[t] = true;

            Vector2 ua = uvScratch[a];
            Vector2 ub = uvScratch[b];
            Vector2 uc = uvScratch[c];

            min.x = Mathf.Min(min.x, Mathf.Min(ua.x, Mathf.Min(ub.x, uc.x)));
            min.y = Mathf.Min(min.y, Mathf.Min(ua.y, Mathf.Min(ub.y, uc.y)));
            max.x = Mathf.Max(max.x, Mathf.Max(ua.x, Mathf.Max(ub.x, uc.x)));
            max.y = Mathf.Max(max.y, Mathf.Max(ua.y, Mathf.Max(ub.y, uc.y)));

            // Shoelace area of the UV triangle. The UV triangle area is what a stroke of fixed texel
            // radius actually covers.
            float area = (ub.x - ua.x) * (uc.y - ua.y) - (uc.x - ua.x) * (ub.y - ua.y);
            if (Mathf.Abs(area) * 0.5f <= degenerateAreaEpsilon) report.degenerateTriangles++;

            triangleIds[t * 3] = WeldId(ua, ids);
            triangleIds[t * 3 + 1] = WeldId(ub, ids);
            triangleIds[t * 3 + 2] = WeldId(uc, ids);
        }

        // Stays false when every triangle was skipped, so uvMin and uvMax keep their zero defaults
        // instead of the ±MaxValue seeds.
        if (min.x <= max.x)
        {
            report.uvMin = min;
            report.uvMax = max;
        }

        int weldedCount = ids.Count;
        // Zero welded ids means no usable triangles; islandCount stays 0.
        if (weldedCount == 0) return report;

        // Union-find over welded corners. A triangle joins the island of any triangle it shares a corner
        // with, so the set of distinct roots touched by usable triangles is the island count.
        int[] parent = new int[weldedCount];
        for (int i = 0; i < weldedCount; i++) parent[i] = i;

        for (int t = 0; t < report.triangleCount; t++)
        {
            if (!usable[t]) continue;
            int ia = triangleIds[t * 3];
            int ib = triangleIds[t * 3 + 1];
            int ic = triangleIds[t * 3 + 2];
            Union(parent, ia, ib);
            // Two unions are enough to join all three corners into one set.
            Union(parent, ib, ic);
        }

        HashSet<int> roots = new HashSet<int>();
        for (int t = 0; t < report.triangleCount; t++)
        {
            if (!usable[t]) continue;
            // One corner per triangle is enough, since all three already share a root.
            roots.Add(Find(parent, triangleIds[t * 3]));
        }
        report.islandCount = roots.Count;

        int usableTriangles = report.triangleCount - report.skippedTriangles;
        // Example: 100 usable triangles forming 60 islands gives 0.6, close to one island per
        // face.
        report.islandsPerTriangle = usableTriangles > 0 ? (float)report.islandCount / usableTriangles : 0f;
        return report;
    }

    // The channel a specific paint manager will be asked for. If this and the shader's display label
    // disagree, strokes scatter.
    public int PaintUVChannel(PaintManager pm)
    {
        if (pm == null) return -1;
        return pm.UVChannel;
    }

    // What channel the material's shader will actually read.
    public string ShaderUVChannelLabel(Material mat)
    {
        if (mat == null || mat.shader == null) return "unknown (no material)";

        // These shader families sample the base map through UV0.
        string shaderName = mat.shader.name;
        // Matched by name prefix only. Any other shader reports as unknown, even if it also
        // samples UV0.
        if (shaderName.StartsWith("Universal Render Pipeline/") ||
            shaderName == "Standard" ||
            shaderName.StartsWith("Unlit/") ||
            shaderName.StartsWith("SMP/") ||
            shaderName.StartsWith("Hidden/SMP/"))
        {
            return "UV0";
        }
        return "unknown (" + shaderName + ")";
    }

    // A single English verdict, for anyone reading a log line on its own.
    public string DescribeMismatch(UVChannelReport uv0, UVChannelReport uv1, int paintChannel, string shaderChannel)
    {
        string verdict;

        // Checks run in order of severity and only the first match is reported, so a channel
        // mismatch hides any layout problems.
        if (uv0 == null || !uv0.present)
        {
            verdict = "UV0 is EMPTY. The material samples its base map through UV0, so nothing painted can land " +
                      "correctly until this mesh has a UV0 - re-unwrap it, or copy UV1 into UV0.";
        }
        else if (paintChannel > 0)
        {
            verdict = "Paint is being sampled through UV" + paintChannel + " while the material displays through " +
                      shaderChannel + ". That mismatch alone scatters every stroke. Fix the paint channel first, " +
                      "before touching the mesh.";
        }
        else if (uv0.triangleCount > 8 && uv0.islandsPerTriangle > 0.5f)
        {
            // Roughly one welded island per face: the faces are individually continuous, but nothing
            // connects them, so a stroke breaks the instant it reaches a face edge.
            string alternative = "";
            // Below 0.25 means, for example, 200 triangles forming fewer than 50 islands.
            if (uv1 != null && uv1.present && uv1.islandsPerTriangle < 0.25f)
            {
                alternative = " UV1 on this mesh is far more continuous (" + uv1.islandCount + " islands) - it may be " +
                              "the usable layout, but the material does not read it, so it would have to be copied " +
                              "into UV0.";
            }
            verdict = "UV0 is packed roughly one island per face (" + uv0.islandCount + " islands over " +
                      uv0.triangleCount + " triangles). The layout itself is the problem - this mesh needs " +
                      "re-unwrapping before a stroke can cross a face boundary." + alternative;
        }
        else if (uv0.degenerateTriangles > uv0.triangleCount / 4)
        {
            verdict = "UV0 has " + uv0.degenerateTriangles + " of " + uv0.triangleCount + " triangles with no UV " +
                      "area. Those faces collapse to a single texel and cannot hold paint.";
        }
        else
        {
            verdict = "UV0 looks continuous (" + uv0.islandCount + " islands over " + uv0.triangleCount +
                      " triangles) and the paint and display channels agree. If the texture still looks wrong, the " +
                      "cause is not the UV layout.";
        }

        lastVerdict = verdict;
        return verdict;
    }

    public string lastVerdict = "";

    // ---- weld and union-find ---------------------------------------------------

    private int WeldId(Vector2 uv, Dictionary<long, int> ids)
    {
        int x = Mathf.RoundToInt(uv.x / weldEpsilon);
        int y = Mathf.RoundToInt(uv.y / weldEpsilon);
        // x fills the high 32 bits and y is cast to uint so a negative value cannot sign-extend
        // over x. Distinct grid cells never share a key while both rounded values fit in an int.
        long key = ((long)x << 32) ^ (uint)y;
        if (ids.TryGetValue(key, out int id)) return id;
        // Ids are dense, 0 to Count-1, so they can index the union-find parent array directly.
        id = ids.Count;
        ids[key] = id;
        return id;
    }

    private int Find(int[] parent, int i)
    {
        // Path halving: each step points a node at its grandparent, which keeps later Finds short.
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a);
        int rb = Find(parent, b);
        if (ra != rb) parent[rb] = ra;
    }
}

// Result of inspecting one UV channel. Plain data so it can be logged without dragging mesh references
// along with it.
public class UVChannelReport
{
    public int channel;
    public bool present;
    public int uvCount;
    public int vertexCount;
    public int triangleCount;
    public int skippedTriangles;
    public Vector2 uvMin;
    public Vector2 uvMax;
    public int degenerateTriangles;
    public int islandCount;
    public float islandsPerTriangle;

    public string ShortSummary()
    {
        if (!present) return "UV" + channel + ": empty";
        if (triangleCount <= 0) return "UV" + channel + ": present, no triangles";
        return "UV" + channel + ": " + islandCount + " islands / " + triangleCount + " tris";
    }

    public string LongSummary()
    {
        if (!present) return "UV" + channel + " is EMPTY on this mesh - nothing can be sampled from it.";

        string s = "UV" + channel + "\n" +
                   "  coords: " + uvCount + " (mesh has " + vertexCount + " verts)\n" +
                   "  triangles: " + triangleCount;
        if (skippedTriangles > 0) s += " (" + skippedTriangles + " skipped - index past the UV list)";
        s +=
                   "\n" +
                   "  range: (" + uvMin.x.ToString("F2") + ", " + uvMin.y.ToString("F2") + ") to (" +
                   uvMax.x.ToString("F2") + ", " + uvMax.y.ToString("F2") + ")\n" +
                   "  islands: " + islandCount + "  (" + islandsPerTriangle.ToString("F2") + " per triangle)\n" +
                   "  zero-area UV triangles: " + degenerateTriangles;

        // Uses the same thresholds as the per-face case in DescribeMismatch.
        if (islandsPerTriangle > 0.5f && triangleCount > 8)
        {
            s += "\n  NOTE: close to one island per face. This is an atlas-packed or auto-generated " +
                 "layout - a stroke that crosses a face edge will not be continuous in the texture.";
        }
        return s;
    }
}
