using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>
    /// CPU-side mesh generator. Builds quads from two triangles each, optionally double-sided.
    /// </summary>
    public class MeshData
    {
        // Pure CPU mesh generator
        public System.Collections.Generic.List<Vector3> verts = new System.Collections.Generic.List<Vector3>();
        public System.Collections.Generic.List<Vector2> uvs = new System.Collections.Generic.List<Vector2>();
        public System.Collections.Generic.List<Vector3> normals = new System.Collections.Generic.List<Vector3>();
        public System.Collections.Generic.List<int> tris = new System.Collections.Generic.List<int>();
        // Second UV channel: (0, 0) on the rooted edge and (1, 0) on the free edge.
        public System.Collections.Generic.List<Vector2> bend = new System.Collections.Generic.List<Vector2>();
        public string meshName = "AssetForgeMesh";

        public void AddQuad(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Rect uv, bool doubleSided)
        {
            AddOneSide(bl, br, tr, tl, uv, false);
            if (doubleSided) AddOneSide(bl, br, tr, tl, uv, true);
        }

        // The four corners arrive as bl, br, tr, tl. The back side reuses the same corners with
        // the normal negated and the triangle winding reversed.
        private void AddOneSide(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Rect uv, bool flip)
        {
            // New vertices start here, so the triangle indices below stay correct for a mesh that
            // already holds quads.
            int baseIdx = verts.Count;

            Vector3 e1 = tr - bl;
            Vector3 e2 = br - bl;
            // The cross product of the diagonal and the bottom edge gives the front-face normal; a
            // zero-area quad normalizes to zero.
            Vector3 n = Vector3.Cross(e1, e2).normalized;
            if (flip) n = -n;

            verts.Add(bl); verts.Add(br); verts.Add(tr); verts.Add(tl);

            // Apply chosen uv rect bounds directly
            uvs.Add(new Vector2(uv.xMin, uv.yMin));
            uvs.Add(new Vector2(uv.xMax, uv.yMin));
            uvs.Add(new Vector2(uv.xMax, uv.yMax));
            uvs.Add(new Vector2(uv.xMin, uv.yMax));

            normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);

            // Bottom corners get 0 and top corners 1, so a shader reading the second UV channel
            // can leave roots fixed and move only the tips.
            bend.Add(new Vector2(0, 0));
            bend.Add(new Vector2(0, 0));
            bend.Add(new Vector2(1, 0));
            bend.Add(new Vector2(1, 0));

            // The front side is wound 0-2-1 and 0-3-2, and the back side the reverse, so each side
            // is visible only from the side its normal faces.
            if (!flip)
            {
                tris.Add(baseIdx + 0); tris.Add(baseIdx + 2); tris.Add(baseIdx + 1);
                tris.Add(baseIdx + 0); tris.Add(baseIdx + 3); tris.Add(baseIdx + 2);
            }
            else
            {
                tris.Add(baseIdx + 0); tris.Add(baseIdx + 1); tris.Add(baseIdx + 2);
                tris.Add(baseIdx + 0); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
            }
        }

        /// <summary>Lowest vertex height, or 0 when there are no vertices.</summary>
        public float MinY()
        {
            // Starts at float.MaxValue, so the empty case is replaced by 0 on return instead of
            // leaking that value.
            float m = float.MaxValue;
            for (int i = 0; i < verts.Count; i++) if (verts[i].y < m) m = verts[i].y;
            return verts.Count == 0 ? 0f : m;
        }

        public Mesh ToMesh()
        {
            Mesh mesh = new Mesh { name = meshName };
            // Switches to 32-bit indices past 65000 vertices, since 16-bit indices top out at
            // 65535.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // Beyond 16-bit index range

            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, bend);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            // Tangents are computed after UVs and normals are set, because they are derived from
            // both.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            return mesh;
        }
    }

    public static class MeshBuild
    {
        /// <summary>
        /// Builds overlapping quads sharing a vertical spine, their angles spread evenly over 180 degrees.
        /// </summary>
        public static Mesh MakeCrossedQuads(int planeCount, float width, float height, bool doubleSided)
        {
            MeshData md = new MeshData();
            md.meshName = "GrassCrossedQuads";
            // Zero or negative counts still give one plane, which keeps the 180/count division off
            // zero.
            int count = Mathf.Max(1, planeCount);
            float halfW = width * 0.5f;

            Rect uv = new Rect(0, 0, 1, 1);

            for (int i = 0; i < count; ++i)
            {
                // Angles cover 180 degrees rather than 360 because each plane already spans both
                // directions from the spine; with 3 planes they sit at 0, 60 and 120 degrees.
                float theta = (180.0f / count) * i * Mathf.Deg2Rad;
                Vector3 u = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));

                Vector3 bl = -u * halfW;
                Vector3 br = u * halfW;
                Vector3 tr = u * halfW + Vector3.up * height;
                Vector3 tl = -u * halfW + Vector3.up * height;

                md.AddQuad(bl, br, tr, tl, uv, doubleSided);
            }

            return md.ToMesh();
        }

        /// <summary>N blades side by side along X, each on its own footprint, leaning away from the
        /// centre by lean degrees per step and tilted toward Z by bend. Heights vary per blade from
        /// the seed, and each blade takes its own vertical strip of the texture.</summary>
        public static Mesh MakeBladeFan(int bladeCount, float width, float height, float lean, float bend, int seed, bool doubleSided)
        {
            MeshData md = new MeshData();
            md.meshName = "GrassBladeFan";
            int count = Mathf.Max(1, bladeCount);
            float slot = width / count;

            for (int i = 0; i < count; ++i)
            {
                // Sine-based hash giving a repeatable value in [0, 1) for each blade and seed; the
                // same seed always rebuilds the same fan.
                float rnd = Frac(Mathf.Sin((i + 1) * 12.9898f + seed * 78.233f) * 43758.5453f);
                // Blades keep between 70% and 100% of the given height.
                float h = height * Mathf.Lerp(0.7f, 1f, rnd);
                // Offset is centred on zero; with 4 blades it runs -1.5, -0.5, 0.5, 1.5, so the
                // lean is symmetric.
                float offset = i - (count - 1) * 0.5f;
                float angle = lean * offset * Mathf.Deg2Rad;
                // The bend is added to Z before normalizing, so it tilts the blade without
                // changing its length h.
                Vector3 up = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), bend).normalized;
                Vector3 root = new Vector3(offset * slot, 0f, 0f);
                // Each blade takes 90% of its slot, leaving a small gap between neighbours.
                float halfW = slot * 0.45f;
                Vector3 side = new Vector3(halfW, 0f, 0f);

                Vector3 bl = root - side;
                Vector3 br = root + side;
                Vector3 tr = root + side + up * h;
                Vector3 tl = root - side + up * h;

                // With 4 blades, blade 2 samples U from 0.5 to 0.75.
                Rect uv = new Rect((float)i / count, 0f, 1f / count, 1f);
                md.AddQuad(bl, br, tr, tl, uv, doubleSided);
            }

            return md.ToMesh();
        }

        /// <summary>A single-sided upright quad, one unit tall, its width following the given
        /// aspect ratio and centred on X.</summary>
        public static Mesh MakeFlatQuad(float aspectW, float aspectH)
        {
            MeshData md = new MeshData { meshName = "FlatSpriteQuad" };
            // A zero or negative aspectH falls back to a square quad instead of dividing by zero.
            float h = 1f, w = aspectH > 0 ? h * (aspectW / aspectH) : 1f;
            md.AddQuad(new Vector3(-w * 0.5f, 0f, 0f), new Vector3(w * 0.5f, 0f, 0f),
                       new Vector3(w * 0.5f, h, 0f), new Vector3(-w * 0.5f, h, 0f),
                       new Rect(0, 0, 1, 1), false);
            return md.ToMesh();
        }

        /// <param name="masterWidth">Width of the master quad</param>
        /// <param name="masterHeight">Height of the master quad</param>
        /// <param name="fieldRadius">Radius of the disc the clumps sit in</param>
        /// <param name="clumpRadius">Radius each clump's planes are scattered within</param>
        /// <param name="includeMaster">Whether the master quad is appended after the clumps.</param>
        public static Mesh MakeScatteredBillboardField(int clumpCount, int planesPerClumpMin, int planesPerClumpMax,
                                                       float fieldRadius, float clumpRadius,
                                                       float minWidth, float maxWidth,
                                                       float minHeight, float maxHeight,
                                                       float masterWidth, float masterHeight, float masterBaseY,
                                                       float masterZ, int seed, bool doubleSided,
                                                       bool includeMaster = true)
        {
            return MakeScatteredBillboardField(clumpCount, planesPerClumpMin, planesPerClumpMax, fieldRadius,
                                               clumpRadius, minWidth, maxWidth, minHeight, maxHeight,
                                               masterWidth, masterHeight, masterBaseY, masterZ, seed,
                                               doubleSided, includeMaster, out _);
        }

        /// <param name="clumpIndexEnds">Out: for each clump, the length of the triangle index list
        /// just after that clump's planes were added.</param>
        public static Mesh MakeScatteredBillboardField(int clumpCount, int planesPerClumpMin, int planesPerClumpMax,
                                                       float fieldRadius, float clumpRadius,
                                                       float minWidth, float maxWidth,
                                                       float minHeight, float maxHeight,
                                                       float masterWidth, float masterHeight, float masterBaseY,
                                                       float masterZ, int seed, bool doubleSided,
                                                       bool includeMaster, out int[] clumpIndexEnds)
        {
            MeshData md = new MeshData();
            md.meshName = "ScatteredBillboardField";
            Rect uv = new Rect(0, 0, 1, 1);
            // Negative clump counts give an empty field and an empty clumpIndexEnds array.
            int count = Mathf.Max(0, clumpCount);
            // The bounds are sorted and clamped to at least 1, so swapped or zero bounds still
            // give a valid range.
            int minP = Mathf.Max(1, Mathf.Min(planesPerClumpMin, planesPerClumpMax));
            int maxP = Mathf.Max(minP, planesPerClumpMax);
            clumpIndexEnds = new int[count];
            for (int c = 0; c < count; ++c)
            {
                float ang = Hash(c, 1.1f, seed) * Mathf.PI * 2f;
                // The square root spreads clump centres evenly over the disc's area; without it
                // they would bunch toward the centre.
                float rad = Mathf.Sqrt(Hash(c, 2.3f, seed)) * fieldRadius;
                float cx = Mathf.Cos(ang) * rad;
                float cy = Mathf.Sin(ang) * rad;

                // Picks from minP to maxP inclusive; the clamp below catches the case where
                // rounding reaches maxP + 1.
                int np = minP + (int)(Hash(c, 3.7f, seed) * (maxP - minP + 1));
                if (np > maxP) np = maxP;

                for (int p = 0; p < np; ++p)
                {
                    // The per-plane key assumes fewer than 97 planes per clump; beyond that, keys
                    // from neighbouring clumps overlap and their planes repeat.
                    int k = c * 97 + p;
                    float dx = (Hash(k, 4.2f, seed) - 0.5f) * 2f * clumpRadius;
                    float dy = (Hash(k, 5.9f, seed) - 0.5f) * 2f * clumpRadius;
                    float w = Mathf.Lerp(minWidth, maxWidth, Hash(k, 6.4f, seed));
                    float h = Mathf.Lerp(minHeight, maxHeight, Hash(k, 7.1f, seed));
                    // The clump's second coordinate is passed as Z, so the field lies on the
                    // ground plane with every card at height 0.
                    AddZFacingPlane(md, cx + dx, cy + dy, 0f, w, h, uv, doubleSided);
                }
                // Recorded after each clump, so consecutive entries bound that clump's triangle
                // indices; the master quad lies past the last entry.
                clumpIndexEnds[c] = md.tris.Count;
            }

            // A master quad appended after all clumps
            if (includeMaster)
                AddZFacingPlane(md, 0f, masterZ, masterBaseY, masterWidth, masterHeight, uv, doubleSided);

            return md.ToMesh();
        }

        private static float Hash(int i, float salt, int seed)
        {
            // The salt separates the values drawn for one index, so the angle, radius and size of
            // a plane do not match.
            return Frac(Mathf.Sin((i + 1) * 12.9898f + salt + seed * 78.233f) * 43758.5453f);
        }

        private static float Frac(float v) { return v - Mathf.Floor(v); }

        /// <summary>A single upright plane facing along Z, standing on baseY and centred on centerX.</summary>
        public static Mesh MakeZFacingQuad(float centerX, float z, float baseY, float width, float height, bool doubleSided)
        {
            MeshData md = new MeshData { meshName = "ZFacingQuad" };
            AddZFacingPlane(md, centerX, z, baseY, width, height, new Rect(0, 0, 1, 1), doubleSided);
            return md.ToMesh();
        }

        private static void AddZFacingPlane(MeshData md, float centerX, float z, float baseY, float width, float height, Rect uv, bool doubleSided)
        {
            float halfW = width * 0.5f;
            Vector3 bl = new Vector3(centerX - halfW, baseY, z);
            Vector3 br = new Vector3(centerX + halfW, baseY, z);
            Vector3 tr = new Vector3(centerX + halfW, baseY + height, z);
            Vector3 tl = new Vector3(centerX - halfW, baseY + height, z);
            md.AddQuad(bl, br, tr, tl, uv, doubleSided);
        }

        /// <summary>Which way a cube face points, and the two edge directions along its own U and V.</summary>
        public static void FaceBasis(CubeFace face, out Vector3 outward, out Vector3 uDir, out Vector3 vDir)
        {
            switch (face)
            {
                // Each basis must stay consistent with CubePano's face layout; changing one axis
                // mirrors or rotates that face's image.
                case CubeFace.Up:    outward = Vector3.up;      uDir = Vector3.right;   vDir = Vector3.forward; break;
                case CubeFace.Down:  outward = Vector3.down;    uDir = Vector3.right;   vDir = Vector3.back;    break;
                case CubeFace.Front: outward = Vector3.back;    uDir = Vector3.left;    vDir = Vector3.up;      break;
                case CubeFace.Back:  outward = Vector3.forward; uDir = Vector3.right;   vDir = Vector3.up;      break;
                case CubeFace.Left:  outward = Vector3.left;    uDir = Vector3.forward; vDir = Vector3.up;      break;
                default:             outward = Vector3.right;   uDir = Vector3.back;    vDir = Vector3.up;      break;
            }
        }

        /// <summary>A corner of one cube face, u and v each running 0..1.</summary>
        public static Vector3 CubeFaceCorner(CubeFace face, float u, float v, float size)
        {
            FaceBasis(face, out Vector3 outward, out Vector3 uDir, out Vector3 vDir);
            float half = size * 0.5f;
            // With size 2, Up at (0, 0) gives (-1, 1, -1).
            return outward * half + uDir * (u - 0.5f) * size + vDir * (v - 0.5f) * size;
        }

        /// <summary>One flat face, wound so its normal points at the middle of the cube.
        /// The same basis feeds both the corners and the normals.</summary>
        public static Mesh MakeInwardCubeFace(CubeFace face, float size)
        {
            FaceBasis(face, out Vector3 outward, out Vector3 uDir, out Vector3 vDir);
            Vector3 inward = -outward;

            Vector3 bl = CubeFaceCorner(face, 0, 0, size);
            Vector3 br = CubeFaceCorner(face, 1, 0, size);
            Vector3 tr = CubeFaceCorner(face, 1, 1, size);
            Vector3 tl = CubeFaceCorner(face, 0, 1, size);

            Mesh m = new Mesh { name = face.ToString() };
            m.vertices = new[] { bl, br, tr, tl };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.normals = new[] { inward, inward, inward, inward };

            // Match the winding to `inward` from the corners themselves.
            Vector3 facing = Vector3.Cross(tr - bl, br - bl).normalized;
            if (Vector3.Dot(facing, inward) >= 0f)
                m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            else
                m.triangles = new[] { 0, 1, 2, 0, 2, 3 };

            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Six flat faces, indexed by CubeFace.</summary>
        public static Mesh[] MakeInwardCube(float size)
        {
            Mesh[] faces = new Mesh[6];
            // This cast relies on CubeFace values running 0 to 5 in the array order callers index
            // by.
            for (int i = 0; i < 6; i++) faces[i] = MakeInwardCubeFace((CubeFace)i, size);
            return faces;
        }

        /// <summary>Writes one triangle, reversing its winding when it would face outward.</summary>
        private static void AddInwardTri(Vector3[] verts, int[] tris, ref int t, int i0, int i1, int i2)
        {
            Vector3 p0 = verts[i0];
            Vector3 p1 = verts[i1];
            Vector3 p2 = verts[i2];
            Vector3 cr = Vector3.Cross(p1 - p0, p2 - p0);
            // The vector from the triangle's centroid toward the sphere centre, scaled by 3; only
            // its direction matters.
            Vector3 c = -(p0 + p1 + p2);
            // Degenerate pole triangles have zero cross product and keep their given order.
            if (cr.sqrMagnitude > 0f && Vector3.Dot(cr, c) < 0f)
            {
                tris[t] = i0; tris[t + 1] = i2; tris[t + 2] = i1;
            }
            else
            {
                tris[t] = i0; tris[t + 1] = i1; tris[t + 2] = i2;
            }
            t += 3;
        }

        /// <summary>Checks an inward UV sphere: panorama handedness, vertex count, positions on the
        /// sphere, inward normals, equirect UVs, the duplicated seam column and inward winding.</summary>
        public static bool ValidateInwardUvSphere(Mesh mesh, float radius, int stacks, int slices, out string error)
        {
            error = "";
            if (mesh == null) { error = "mesh is null"; return false; }

            // Handedness first: if it fails, the panorama reads mirrored while every per-vertex check still passes.
            if (CubePano.PanoUVToDirection(0.6f, 0.5f).x >= 0f)
            { error = "handedness: u increasing does not swing toward -X, so panoramas will render MIRRORED (see CubePano)"; return false; }

            int n = Mathf.Max(2, stacks) + 1;
            int m = Mathf.Max(3, slices) + 1;
            Vector3[] verts = mesh.vertices;
            Vector3[] nors = mesh.normals;
            Vector2[] uvs = mesh.uv;
            int[] tris = mesh.triangles;

            if (verts.Length != n * m) { error = "vertex count " + verts.Length + ", expected " + (n * m); return false; }
            if (nors.Length != verts.Length || uvs.Length != verts.Length) { error = "normals/uvs do not match the vertex count"; return false; }

            // The tolerance scales with the radius; at radius 100 it is about 0.05.
            float eps = radius * 5e-4f + 1e-4f;
            for (int i = 0; i < n; ++i)
            {
                for (int j = 0; j < m; ++j)
                {
                    int k = i * m + j;
                    Vector3 p = verts[k];
                    if (Mathf.Abs(p.magnitude - radius) > eps) { error = "vertex " + k + " off the sphere"; return false; }
                    if (Vector3.Dot(nors[k], -p.normalized) < 0.999f) { error = "normal " + k + " not inward"; return false; }

                    Vector2 uv = uvs[k];
                    if (uv.x < -5e-4f || uv.x > 1f + 5e-4f || uv.y < -5e-4f || uv.y > 1f + 5e-4f) { error = "UV " + k + " outside 0..1"; return false; }
                    float ex = (float)j / (m - 1);
                    float ey = (float)i / (n - 1);
                    if (Mathf.Abs(uv.x - ex) > 5e-4f || Mathf.Abs(uv.y - ey) > 5e-4f) { error = "UV " + k + " off the equirect grid"; return false; }

                    // Pole rows are skipped because every U there maps to one direction, so
                    // DirectionToPanoUV cannot recover the column.
                    if (i != 0 && i != n - 1)
                    {
                        Vector2 exp = CubePano.DirectionToPanoUV(p);
                        float du = Mathf.Abs(exp.x - uv.x);
                        // Differences above 0.5 are wrapped, so U near 0 and near 1 at the seam
                        // count as equal.
                        if (du > 0.5f) du = 1f - du;
                        if (du > 2e-3f || Mathf.Abs(exp.y - uv.y) > 2e-3f) { error = "UV " + k + " disagrees with DirectionToPanoUV"; return false; }
                    }
                }

                // The seam column is written twice so no slice interpolates across the wrap.
                Vector3 a0 = verts[i * m];
                Vector3 a1 = verts[i * m + m - 1];
                if ((a0 - a1).magnitude > eps) { error = "seam column not duplicated at row " + i; return false; }
            }

            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 p0 = verts[tris[t]];
                Vector3 p1 = verts[tris[t + 1]];
                Vector3 p2 = verts[tris[t + 2]];
                Vector3 cr = Vector3.Cross(p1 - p0, p2 - p0);
                // Degenerate triangles at the poles have no winding and are skipped.
                if (cr.sqrMagnitude <= 0f) continue;
                Vector3 c = (p0 + p1 + p2);
                // The cross product must point against the centroid, toward the centre, for the
                // triangle to face inward.
                if (Vector3.Dot(cr, -c) <= 0f) { error = "triangle " + (t / 3) + " wound outward"; return false; }
            }
            return true;
        }

        /// <summary>A UV sphere seen from inside: positions from the panorama's own UV-to-direction
        /// mapping, normals pointing inward, a duplicated seam column and 32-bit indices.</summary>
        public static Mesh MakeInwardUvSphere(float radius, int stacks, int slices)
        {
            int n = Mathf.Max(2, stacks) + 1;
            // One extra column duplicates the seam, so U runs fully from 0 to 1 without wrapping
            // back inside a triangle.
            int m = Mathf.Max(3, slices) + 1;
            int mid = n - 1, mjd = m - 1;

            Mesh mesh = new Mesh { name = "InwardUvSphere" };
            // Always 32-bit so high stack and slice counts never overflow the index range.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            int w = n * m;
            Vector3[] pos = new Vector3[w];
            Vector3[] nor = new Vector3[w];
            Vector2[] uvsArr = new Vector2[w];
            for (int i = 0; i < n; ++i)
            {
                float v = (float)i / mid;
                for (int j = 0; j < m; ++j)
                {
                    float u = (float)j / mjd;
                    Vector3 dir = CubePano.PanoUVToDirection(u, v);
                    int k = i * m + j;
                    pos[k] = dir * radius;
                    nor[k] = -dir;
                    uvsArr[k] = new Vector2(u, v);
                }
            }

            int[] tris = new int[mid * mjd * 6];
            int t = 0;
            for (int i = 0; i < mid; ++i)
                for (int j = 0; j < mjd; ++j)
                {
                    int a = i * m + j, b = a + m, c = a + 1, d = b + 1;
                    // Each grid cell splits into two triangles; AddInwardTri corrects the winding
                    // whatever order is passed.
                    AddInwardTri(pos, tris, ref t, a, c, b);
                    AddInwardTri(pos, tris, ref t, c, d, b);
                }

            mesh.vertices = pos;
            mesh.normals = nor;
            mesh.uv = uvsArr;
            mesh.triangles = tris;
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
