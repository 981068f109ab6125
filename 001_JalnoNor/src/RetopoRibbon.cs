using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Camera-facing overlay geometry for retopology previews: wires are built as a single mesh of small quads
/// (two triangles each) oriented toward the camera, and points as small camera-facing squares. Real geometry
/// (rather than a line renderer) so thickness reads as screen-constant across very different imported model
/// scales.
/// </summary>
public static class RetopoRibbon
{
    /// <summary>
    /// Rebuilds <paramref name="mesh"/> with one camera-facing quad per segment followed by one camera-facing dot
    /// quad per entry in <paramref name="points"/> (drawn as part of the same mesh so everything shares one draw
    /// call). <paramref name="cameraLocalPosition"/> must be in the same space the points are in;
    /// <paramref name="width"/> is the wire quad's thickness across the segment, <paramref name="dotSize"/>
    /// the dot's full side length.
    /// </summary>
    public static void Build(Mesh mesh, List<Vector3> segments, List<Vector3> points, Vector3 cameraLocalPosition,
        float width, float dotSize, Color color)
    {
        if (mesh == null) return;
        mesh.Clear();

        // An odd trailing segment point is ignored.
        int segCount = segments != null ? segments.Count / 2 : 0;
        int ptCount  = points  != null ? points.Count          : 0;
        if (segCount == 0 && ptCount == 0) return;

        int              quadCount = segCount + ptCount;
        var              verts     = new Vector3[quadCount * 4];
        var              cols      = new Color[quadCount * 4];
        var              tris      = new int[quadCount * 6];
        int              v = 0, t = 0;
        // Width is floored at a tiny positive value so the side vector never collapses to a
        // zero-size quad.
        float            half      = Mathf.Max(width, 1e-6f) * 0.5f;

        for (int i = 0; i < segCount; i++)
        {
            Vector3 a   = segments[i * 2];
            Vector3 b   = segments[i * 2 + 1];
            Vector3 dir = b - a;
            if (dir.sqrMagnitude < 1e-12f) dir = Vector3.right;
            Vector3 toCam = cameraLocalPosition - (a + b) * 0.5f;
            Vector3 side  = Vector3.Cross(dir, toCam);
            // When the segment points straight at the camera, world axes give a fallback side
            // direction.
            if (side.sqrMagnitude < 1e-12f) side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-12f) side = Vector3.Cross(dir, Vector3.right);
            side = side.normalized * half;

            EmitQuad(verts, cols, tris, ref v, ref t, color, a - side, a + side, b + side, b - side);
        }

        float dotHalf = Mathf.Max(dotSize, 1e-6f) * 0.5f;
        for (int i = 0; i < ptCount; i++)
        {
            Vector3 p      = points[i];
            Vector3 toCam  = cameraLocalPosition - p;
            if (toCam.sqrMagnitude < 1e-12f) toCam = Vector3.forward;
            // Dot axes come from crossing toward-camera with a world axis, so the square faces the
            // camera but its roll follows that axis.
            Vector3 right = Vector3.Cross(toCam, Vector3.right);
            if (right.sqrMagnitude < 1e-12f) right = Vector3.Cross(toCam, Vector3.up);
            right = right.normalized * dotHalf;
            Vector3 up    = Vector3.Cross(toCam, right);
            if (up.sqrMagnitude < 1e-12f) up = Vector3.right;
            up = up.normalized * dotHalf;

            EmitQuad(verts, cols, tris, ref v, ref t, color, p - right - up, p - right + up, p + right + up, p + right - up);
        }

        // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit indices.
        mesh.indexFormat = verts.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = verts;
        mesh.colors   = cols;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    public static void AppendClosedLoop(List<Vector3> segments, List<Vector3> loop)
    {
        if (segments == null || loop == null || loop.Count < 2) return;
        for (int i = 0; i < loop.Count; i++)
        {
            segments.Add(loop[i]);
            // The last segment joins the final point back to the first, closing the loop.
            segments.Add(loop[(i + 1) % loop.Count]);
        }
    }

    static void EmitQuad(Vector3[] verts, Color[] colors, int[] tris, ref int v, ref int t, Color color, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int i = v;
        verts[v] = a; colors[v] = color; v++;
        verts[v] = b; colors[v] = color; v++;
        verts[v] = c; colors[v] = color; v++;
        verts[v] = d; colors[v] = color; v++;
        tris[t++] = i;     tris[t++] = i + 1; tris[t++] = i + 2;
        // Both triangles share corners a and c, splitting the quad along that diagonal.
        tris[t++] = i;     tris[t++] = i + 2; tris[t++] = i + 3;
    }
}
