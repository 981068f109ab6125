/*
 * Closes a gw-by-gh front height sheet into a solid. The front grid is copied with its z scaled.
 * Its border ring is then duplicated twice: once at the front as the top of the wall, and once on
 * a flat back plane just behind the deepest scaled point. One back-centre vertex is added, and
 * front quads, wall quads and a back fan are stitched into one mesh. BuildRing gives the border
 * order that both the wall strip and the back fan walk. OutwardNormal and InsetUV derive wall
 * normals and UVs from each border vertex's front UV. Build returns null when the input does not
 * match the grid.
 */
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoMeshSolidGeometry
    {
        /// <summary>
        /// Gap between the deepest scaled front z and the back plane; Build also reuses it as the
        /// UV inset of the back ring.
        /// </summary>
        public const float WallMargin = 0.04f;
        /// <summary>
        /// Pull toward the UV centre applied to the front wall ring, slightly less than the back
        /// ring's WallMargin.
        /// </summary>
        private const float WallUVInset = 0.02f;

        public static Mesh Build(Mesh front, int gw, int gh, float depthScale)
        {
            // At least two columns and two rows are needed for one quad and for the ring-length
            // formula 2*(gw+gh)-4 to count border vertices.
            if (front == null || gw < 2 || gh < 2) return null;
            Vector3[] fp = front.vertices;
            Vector2[] fu = front.uv;
            Vector3[] fn = front.normals;
            // Indexing below assumes a row-major grid, index y*gw+x, so the vertex count must
            // equal gw*gh exactly.
            if (fp == null || fp.Length != gw * gh) return null;
            if (fu == null || fu.Length != fp.Length) return null;

            // Border vertex count, each corner counted once; for gw=gh=4 that is 12.
            int ringCount = 2 * (gw + gh) - 4;
            int frontCount = gw * gh;
            // Vertex layout: front grid, front wall ring, back wall ring, then one back centre.
            // For 4x4 that is 16 + 12 + 12 + 1 = 41 vertices.
            int wallOffset = frontCount;
            int backOffset = wallOffset + ringCount;
            int backCenter = backOffset + ringCount;
            int vertexCount = backCenter + 1;

            Vector3[] v = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            Vector3[] n = new Vector3[vertexCount];
            float minZ = float.MaxValue;
            for (int i = 0; i < frontCount; i++)
            {
                Vector3 pv = fp[i];
                pv.z *= depthScale;
                v[i] = pv;
                uv[i] = fu[i];
                // Falls back to +z when the source has no normals or a different count.
                Vector3 fw = fn != null && fn.Length == frontCount ? fn[i] : Vector3.forward;
                float sx = Mathf.Max(1e-6f, depthScale);
                // Scaling positions' z by depthScale means scaling normals by the inverse
                // transpose, which is the same direction as scaling x and y by depthScale. The
                // floor of 1e-6 keeps a zero or negative scale from flattening x and y away
                // entirely.
                n[i] = new Vector3(fw.x * sx, fw.y * sx, fw.z).normalized;
                // Tracks the scaled z, so the back plane follows depthScale.
                if (pv.z < minZ) minZ = pv.z;
            }
            // The back plane sits WallMargin below the lowest front point, so the walls have
            // height even when the sheet is flat.
            float backZ = minZ - WallMargin;
            var ring = BuildRing(gw, gh);

            // Wall vertices are duplicated from the front ring so the walls get
            // their own outward normals and hard corners.
            for (int i = 0; i < ringCount; i++)
            {
                int src = ring[i];
                Vector3 fv = v[src];
                v[wallOffset + i] = fv;
                // Wall normals come from which UV edge the source vertex lies on; a corner vertex
                // gets the normalized diagonal of both edges.
                n[wallOffset + i] = OutwardNormal(fu[src]);
                uv[wallOffset + i] = InsetUV(fu[src], WallUVInset);

                v[backOffset + i] = new Vector3(fv.x, fv.y, backZ);
                n[backOffset + i] = OutwardNormal(fu[src]);
                uv[backOffset + i] = InsetUV(fu[src], WallMargin);
            }
            // The back-centre vertex sits at x=y=0 on the back plane and faces -z with UV (0.5,
            // 0.5).
            v[backCenter] = new Vector3(0f, 0f, backZ);
            n[backCenter] = new Vector3(0f, 0f, -1f);
            uv[backCenter] = new Vector2(0.5f, 0.5f);

            int frontQuadCount = (gw - 1) * (gh - 1) * 2;
            int wallTriCount = ringCount * 2;
            int backTriCount = ringCount;
            // For 4x4: 18 front, 24 wall and 12 back triangles, so 162 indices.
            int[] t = new int[(frontQuadCount + wallTriCount + backTriCount) * 3];
            int ti = 0;
            for (int y = 0; y < gh - 1; y++)
            {
                for (int x = 0; x < gw - 1; x++)
                {
                    int x0y0 = y * gw + x;
                    int x1y0 = y * gw + x + 1;
                    int x0y1 = (y + 1) * gw + x;
                    int x1y1 = (y + 1) * gw + x + 1;
                    // Each grid cell splits into two triangles, x0y0-x0y1-x1y0 and x1y0-x0y1-x1y1.
                    t[ti++] = x0y0; t[ti++] = x0y1; t[ti++] = x1y0;
                    t[ti++] = x1y0; t[ti++] = x0y1; t[ti++] = x1y1;
                }
            }
            for (int i = 0; i < ringCount; i++)
            {
                // The modulo wraps the last ring vertex back to the first, which closes the wall.
                int next = (i + 1) % ringCount;
                int frontA = wallOffset + i;
                int frontB = wallOffset + next;
                int backA = backOffset + i;
                int backB = backOffset + next;
                t[ti++] = frontA; t[ti++] = frontB; t[ti++] = backA;
                t[ti++] = frontB; t[ti++] = backB; t[ti++] = backA;
            }
            for (int i = 0; i < ringCount; i++)
            {
                int next = (i + 1) % ringCount;
                // The back is a triangle fan from the centre to each pair of adjacent back-ring
                // vertices.
                t[ti++] = backCenter; t[ti++] = backOffset + i; t[ti++] = backOffset + next;
            }

            Mesh solid = new Mesh
            {
                name = "PhotoMeshSolid",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = v,
                uv = uv,
                normals = n,
                triangles = t
            };
            // Called after positions, UVs, normals and triangles are all assigned.
            MeshTangentSanitizer.RecalculateAndSanitize(solid);
            solid.RecalculateBounds();
            return solid;
        }

        // Ring order: along the first row, along the last column, back along
        // the last row, then back along the first column.
        private static int[] BuildRing(int gw, int gh)
        {
            // For gw=3, gh=2 the ring is 0,1,2,5,4,3; the last loop adds nothing because there are
            // no middle rows.
            int[] ring = new int[2 * (gw + gh) - 4];
            int w = 0;
            for (int x = 0; x < gw; x++) ring[w++] = x;
            for (int y = 1; y < gh; y++) ring[w++] = y * gw + (gw - 1);
            for (int x = gw - 2; x >= 0; x--) ring[w++] = (gh - 1) * gw + x;
            for (int y = gh - 2; y >= 1; y--) ring[w++] = y * gw;
            return ring;
        }

        private static Vector3 OutwardNormal(Vector2 uv)
        {
            float x = 0f;
            float y = 0f;
            if (uv.x <= 0.0001f) x = 1f;
            else if (uv.x >=0.9999f) x = -1f;
            if (uv.y <= 0.0001f) y = -1f;
            else if (uv.y >= 0.9999f) y = 1f;
            Vector3 normal = new Vector3(x, y, 0f);
            // A UV away from all four edges yields a zero vector, so it gets the back-facing -z
            // normal instead.
            return normal.sqrMagnitude < 1e-6f ? new Vector3(0f, 0f, -1f) : normal.normalized;
        }

        private static Vector2 InsetUV(Vector2 uv, float inset)
        {
            // Lerps each UV component toward 0.5 by the inset fraction; for example (0, 1) with
            // 0.02 becomes (0.01, 0.99).
            return new Vector2(
                Mathf.Lerp(uv.x, 0.5f, inset),
                Mathf.Lerp(uv.y, 0.5f, inset));
        }
    }
}
