using System.Collections.Generic;
using System.Text;

// Shared .obj face-line writer used by the exporters.
public static class ObjFaceLines
{
    // Writes the face lines for one part. With polygon sizes the original polygons are rebuilt
    // from the triangles; otherwise every triangle is written as its own face. Returns the number
    // of faces written with more than three vertices.
    public static int Append(StringBuilder sb, int[] tris, int[] sizes,
        Dictionary<int, int> remap, int indexOffset, bool reverseWinding,
        bool hasUv, bool hasNormal, out int splitFaces)
    {
        // splitFaces must be set before any return, and stays 0 on the triangle-only path.
        splitFaces = 0;
        int converted = 0;

        // With no polygon sizes the mesh counts as triangulated and the rebuild is skipped.
        int[] outSizes = null;
        int[] preserved = sizes != null
            ? PolygonRebuilder.Rebuild(tris, sizes, out outSizes, out splitFaces)
            : null;
        // A null result means the rebuild gave up, so the raw triangles are written instead.
        if (preserved == null)
        {
            // Assumes tris.Length is a multiple of three; any trailing indices are ignored.
            for (int f = 0; f < tris.Length; f += 3)
                AppendFace(sb, tris, f, 3, remap, indexOffset, reverseWinding, hasUv, hasNormal);
            return 0;
        }

        // Polygons sit back to back in the preserved array, so each one starts where the previous
        // one ended.
        int cursor = 0;
        for (int i = 0; i < outSizes.Length; i++)
        {
            int n = outSizes[i];
            AppendFace(sb, preserved, cursor, n, remap, indexOffset, reverseWinding, hasUv, hasNormal);
            if (n > 3) converted++;     // a polygon rebuilt from triangles, still worth reporting
            cursor += n;
        }
        return converted;
    }

    // Reversed winding keeps the first vertex and walks the rest backwards.
    static void AppendFace(StringBuilder sb, int[] flat, int start, int n,
        Dictionary<int, int> remap, int indexOffset, bool reverseWinding, bool hasUv, bool hasNormal)
    {
        sb.Append('f');
        for (int j = 0; j < n; j++)
        {
            // With n = 4 the order is 0,3,2,1: the face turns the other way but keeps the same
            // first corner.
            int src = reverseWinding && j != 0 ? n - j : j;
            // OBJ indices start at 1, and the offset counts the vertices already written by
            // earlier parts.
            int gi = remap[flat[start + src]] + 1 + indexOffset;
            sb.Append(' ');
            AppendFaceVertex(sb, gi, hasUv, hasNormal);
        }
        sb.Append('\n');
    }

    // v[/vt[/vn]] with v, vt and vn sharing one index.
    public static void AppendFaceVertex(StringBuilder sb, int idx, bool hasUv, bool hasNormal)
    {
        sb.Append(idx);
        if (hasUv || hasNormal)
        {
            sb.Append('/');
            // With normals but no UV this writes "7//7", the OBJ form for an empty vt slot.
            if (hasUv) sb.Append(idx);
            if (hasNormal)
            {
                sb.Append('/');
                sb.Append(idx);
            }
        }
    }
}
