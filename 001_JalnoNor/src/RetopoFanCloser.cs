/*
 * Fills gaps around a newly placed face with triangles. It walks each edge (a, b) of the face and
 * looks for vertices joined by edges to both a and b. When such a vertex lies outside the face and
 * the edge still has only one face, it adds the triangle (b, a, adjacent), with a and b swapped.
 * CloseAround returns the number of triangles added.
 */
using System.Collections.Generic;

public static class RetopoFanCloser
{
    public static int CloseAround(RetopoMeshBuilder builder, int[] faceIndices)
    {
        // Null input, or fewer than three indices, adds nothing.
        if (builder == null || faceIndices == null || faceIndices.Length < 3) return 0;

        int added = 0;
        int n = faceIndices.Length;
        for (int i = 0; i < n; i++)
        {
            int a = faceIndices[i];
            // The modulo pairs the last vertex with the first, so the face's closing edge is
            // checked too.
            int b = faceIndices[(i + 1) % n];

            List<int> common = CommonNeighbours(builder, a, b);
            for (int k = 0; k < common.Count; k++)
            {
                int adjacent = common[k];

                bool inFace = false;
                for (int m = 0; m < faceIndices.Length; m++)
                {
                    if (faceIndices[m] == adjacent) { inFace = true; break; }
                }

                if (!inFace)
                {
                    // Once an added triangle gives this edge a second face, the remaining
                    // candidates for the same edge are not tried.
                    if (!builder.IsBoundaryEdge(a, b)) break;

                    // HasFace compares index sets, so a triangle with the same three vertices in
                    // any order is skipped. AddFace also rejects invalid or out-of-range faces.
                    if (!builder.HasFace(new int[] { b, a, adjacent }) &&
                        builder.AddFace(new int[] { b, a, adjacent }))
                    {
                        added++;
                    }
                }
            }
        }
        return added;
    }

    /// <summary>
    /// Returns the vertices joined to both a and b, with a and b themselves excluded. Neighbours
    /// come only from face edges, so a vertex with no faces has none.
    /// </summary>
    public static List<int> CommonNeighbours(RetopoMeshBuilder builder, int a, int b)
    {
        List<int> result = new List<int>();
        if (builder == null) return result;

        List<int> neighboursOfA = builder.NeighboursOf(a);

        for (int g = 0; g < neighboursOfA.Count; g++)
        {
            int candidate = neighboursOfA[g];
            if (candidate == a || candidate == b) continue;
            if (builder.HasEdge(candidate, b)) result.Add(candidate);
        }
        return result;
    }
}
