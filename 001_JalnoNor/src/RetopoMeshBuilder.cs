/*
 * Holds the editable retopo mesh as a list of vertices plus a list of triangle and quad faces that
 * index into it, and answers topology questions about that data. A new vertex within weldDistance
 * of an existing one is merged into it. Faces are checked for validity, index range and duplicates
 * before they are added. The edge queries scan the whole face list on every call and keep no
 * adjacency cache. revision is incremented when vertices or faces are added, moved, cleared or
 * undone. Rebuild copies the displayed positions into a Unity Mesh, splitting each quad into two
 * triangles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class RetopoMeshBuilder : MonoBehaviour
{
    public int revision;

    public List<RetopoVertex> vertices = new List<RetopoVertex>();
    public List<RetopoFace> faces = new List<RetopoFace>();

    public float weldDistance = 0.01f;

    public int VertexCount { get { return vertices.Count; } }
    public int FaceCount { get { return faces.Count; } }
    public bool IsEmpty { get { return faces.Count == 0; } }

    public int AddVertex(Vector3 position, Vector3 normal)
    {
        // If the vertex is welded to an existing one, that index is returned, the new normal is
        // ignored and revision does not change.
        int existing = FindNear(position);
        if (existing >= 0) return existing;

        vertices.Add(new RetopoVertex(position, normal));
        revision++;
        return vertices.Count - 1;
    }

    public int FindNear(Vector3 position)
    {
        // The search starts at weldDistance squared, so only vertices inside the weld radius can
        // match. Because the test is <=, a later vertex at an equal distance wins the tie. For
        // example, with 0.01, a vertex 0.005 away (0.000025 squared) is accepted.
        float best = weldDistance * weldDistance;
        int found = -1;
        for (int i = 0; i < vertices.Count; i++)
        {
            float d = (vertices[i].basePosition - position).sqrMagnitude;
            if (d <= best)
            {
                best = d;
                found = i;
            }
        }
        return found;
    }

    public bool AddFace(int[] indices)
    {
        RetopoFace face = new RetopoFace(indices);
        if (!face.Valid) return false;
        for (int i = 0; i < face.indices.Length; i++)
        {
            // Valid has already rejected negative and repeated indices. This line adds the
            // upper-bound check.
            if (face.indices[i] >= vertices.Count) return false;
        }
        if (HasFace(face.indices)) return false;
        faces.Add(face);
        revision++;
        return true;
    }

    /// <summary>
    /// Faces are compared as sets of indices, ignoring order and winding, so {0, 1, 2} matches {2,
    /// 1, 0}.
    /// </summary>
    public bool HasFace(int[] indices)
    {
        if (indices == null) return false;
        for (int f = 0; f < faces.Count; f++)
        {
            int[] existing = faces[f].indices;
            if (existing.Length != indices.Length) continue;
            bool same = true;
            for (int i = 0; i < indices.Length && same; i++)
            {
                bool found = false;
                for (int k = 0; k < existing.Length; k++)
                {
                    if (existing[k] == indices[i]) { found = true; break; }
                }
                if (!found) same = false;
            }
            if (same) return true;
        }
        return false;
    }

    public void Clear()
    {
        vertices.Clear();
        faces.Clear();
        revision++;
    }

    public bool RemoveLastFace()
    {
        if (faces.Count == 0) return false;
        faces.RemoveAt(faces.Count - 1);
        // Vertices that only the removed face used are dropped here, which can renumber the
        // remaining vertices.
        PruneOrphanVertices();
        revision++;
        return true;
    }

    /// <summary>
    /// Compacts the vertex list and rewrites face indices in place. For example, with 4 vertices
    /// and one face {0, 2, 3}, remap is [0, -1, 1, 2] and the face becomes {0, 1, 2}. Indices
    /// obtained before a prune may then point at different vertices. This method does not increment
    /// revision itself.
    /// </summary>
    public void PruneOrphanVertices()
    {
        bool[] used = new bool[vertices.Count];
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++) used[idx[i]] = true;
        }

        int[] remap = new int[vertices.Count];
        List<RetopoVertex> kept = new List<RetopoVertex>();
        for (int i = 0; i < vertices.Count; i++)
        {
            if (used[i])
            {
                remap[i] = kept.Count;
                kept.Add(vertices[i]);
            }
            else
            {
                remap[i] = -1;
            }
        }

        // When every vertex is used, the list and the faces are left untouched.
        if (kept.Count == vertices.Count) return;

        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++) idx[i] = remap[idx[i]];
        }

        vertices = kept;
    }

    public Vector3 Displayed(int index, float offset)
    {
        if (index < 0 || index >= vertices.Count) return Vector3.zero;
        return vertices[index].Displayed(offset);
    }

    /// <summary>
    /// An edge counts as boundary when exactly one face uses it. Edges are returned as a flat list
    /// of pairs, smaller index first. A quad split into two triangles has 4 boundary edges, because
    /// the shared diagonal is counted twice.
    /// </summary>
    public List<int> BoundaryEdges()
    {
        Dictionary<long, int> useCount = new Dictionary<long, int>();

        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                long key = EdgeKey(idx[i], idx[(i + 1) % idx.Length]);
                int n;
                useCount.TryGetValue(key, out n);
                useCount[key] = n + 1;
            }
        }

        List<int> result = new List<int>();
        foreach (KeyValuePair<long, int> kv in useCount)
        {
            if (kv.Value != 1) continue;
            // The high 32 bits hold the smaller index and the low 32 bits the larger.
            result.Add((int)(kv.Key >> 32));
            result.Add((int)(kv.Key & 0xffffffff));
        }
        return result;
    }

    /// <summary>
    /// Lists each undirected edge once, in face order, as flat pairs with the smaller index first.
    /// </summary>
    public List<int> AllEdges()
    {
        HashSet<long> seen = new HashSet<long>();
        List<int> result = new List<int>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                long key = EdgeKey(idx[i], idx[(i + 1) % idx.Length]);
                if (!seen.Add(key)) continue;
                result.Add((int)(key >> 32));
                result.Add((int)(key & 0xffffffff));
            }
        }
        return result;
    }

    /// <summary>
    /// Picks the boundary edge nearest to the point, measuring to the segment between its displayed
    /// endpoints. It returns false, with -1 in both outputs, when there is no boundary edge.
    /// </summary>
    public bool ClosestBoundaryEdge(Vector3 point, float offset, out int a, out int b)
    {
        a = -1;
        b = -1;

        List<int> edges = BoundaryEdges();
        float best = float.MaxValue;

        for (int i = 0; i + 1 < edges.Count; i += 2)
        {
            Vector3 pa = Displayed(edges[i], offset);
            Vector3 pb = Displayed(edges[i + 1], offset);
            float d = PointSegmentDistanceSqr(point, pa, pb);
            if (d < best)
            {
                best = d;
                a = edges[i];
                b = edges[i + 1];
            }
        }
        return a >= 0;
    }

    public bool HasEdge(int a, int b)
    {
        if (a == b) return false;
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                int p = idx[i];
                int q = idx[(i + 1) % idx.Length];
                // Only consecutive face corners count, so the diagonal of a quad is not an edge.
                if ((p == a && q == b) || (p == b && q == a)) return true;
            }
        }
        return false;
    }

    public bool IsBoundaryEdge(int a, int b)
    {
        int count = 0;
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                int p = idx[i];
                int q = idx[(i + 1) % idx.Length];
                if ((p == a && q == b) || (p == b && q == a))
                {
                    count++;
                    // The break counts each face at most once. An edge that no face uses gives 0
                    // and is not boundary.
                    break;
                }
            }
        }
        return count == 1;
    }

    /// <summary>
    /// Returns the vertices next to index along face edges, with no duplicates. The opposite corner
    /// of a quad is not included.
    /// </summary>
    public List<int> NeighboursOf(int index)
    {
        List<int> result = new List<int>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            for (int i = 0; i < idx.Length; i++)
            {
                if (idx[i] != index) continue;
                int prev = idx[(i + idx.Length - 1) % idx.Length];
                int next = idx[(i + 1) % idx.Length];
                if (!result.Contains(prev)) result.Add(prev);
                if (!result.Contains(next)) result.Add(next);
            }
        }
        return result;
    }

    public bool MoveVertex(int index, Vector3 position, Vector3 normal)
    {
        if (index < 0 || index >= vertices.Count) return false;
        vertices[index].basePosition = position;
        // A near-zero normal is replaced by up. Any other normal is stored normalized.
        vertices[index].normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        revision++;
        return true;
    }

    public static float PointSegmentDistanceSqr(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lenSq = ab.sqrMagnitude;
        if (lenSq < 1e-12f) return (p - a).sqrMagnitude;
        // t is clamped to [0, 1] so the nearest point stays on the segment. For p = (1,1,0), a =
        // (0,0,0), b = (2,0,0), t is 0.5, the nearest point is (1,0,0) and the result is 1.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSq);
        return (p - (a + ab * t)).sqrMagnitude;
    }

    private static long EdgeKey(int i, int j)
    {
        int lo = i < j ? i : j;
        int hi = i < j ? j : i;
        // Sorting makes the key independent of order: (3, 7) and (7, 3) both give 3<<32 | 7. The
        // uint cast stops hi from being sign-extended into the high bits.
        return ((long)lo << 32) | (uint)hi;
    }

    public void Rebuild(Mesh mesh, float offset, Color color)
    {
        if (mesh == null) return;

        mesh.Clear();
        // After the Clear above, an empty builder leaves the mesh empty.
        if (vertices.Count == 0 || faces.Count == 0) return;

        Vector3[] verts = new Vector3[vertices.Count];
        Color[] cols = new Color[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            verts[i] = vertices[i].Displayed(offset);
            cols[i] = color;
        }

        List<int> tris = new List<int>();
        for (int f = 0; f < faces.Count; f++)
        {
            int[] idx = faces[f].indices;
            tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
            if (idx.Length == 4)
            {
                // A quad (0, 1, 2, 3) is split along the 0–2 diagonal into (0, 1, 2) and (0, 2,
                // 3).
                tris.Add(idx[0]); tris.Add(idx[2]); tris.Add(idx[3]);
            }
        }

        // 16-bit indices can address at most 65535 vertices, so 32-bit indices are used above
        // 65000.
        mesh.indexFormat = verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.colors = cols;
        mesh.SetTriangles(tris, 0);
        // Normals are computed from the triangles. The stored vertex normals are not used here.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }
}
