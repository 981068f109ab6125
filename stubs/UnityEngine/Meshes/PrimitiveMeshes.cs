// Stand-in for the Unity engine (built-in primitive meshes for GameObject.CreatePrimitive): Unity-sized cube, sphere,
// plane, quad, cylinder and capsule with normals, uvs and tangents; front faces wound clockwise as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Builds the meshes of GameObject.CreatePrimitive.</summary>
    internal static class PrimitiveMeshes
    {
        private const int Sides = 24;

        /// <summary>
        /// Each call builds and returns a new Mesh. Unity's GameObject.CreatePrimitive instead
        /// gives every primitive of one type the same built-in shared mesh.
        /// </summary>
        internal static Mesh Create(PrimitiveType type)
        {
            Builder b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    b.Face(Vector3.forward, Vector3.up);
                    b.Face(Vector3.back, Vector3.up);
                    b.Face(Vector3.right, Vector3.up);
                    b.Face(Vector3.left, Vector3.up);
                    b.Face(Vector3.up, Vector3.forward);
                    b.Face(Vector3.down, Vector3.back);
                    break;
                case PrimitiveType.Quad:
                    b.Face(Vector3.back, Vector3.up, 0f);
                    break;
                case PrimitiveType.Plane:
                    b.Plane();
                    break;
                case PrimitiveType.Sphere:
                    b.Revolve(Arc(-90f, 90f, 16, 0f, true).ToArray(), false);
                    break;
                case PrimitiveType.Cylinder:
                    b.Revolve(new[] { new Row(-1f, 0.5f, 0f, 1f, 0f), new Row(1f, 0.5f, 1f, 1f, 0f) }, false);
                    b.Revolve(new[] { new Row(1f, 0f, 0f, 0f, 1f), new Row(1f, 0.5f, 0f, 0f, 1f) }, true);
                    b.Revolve(new[] { new Row(-1f, 0.5f, 0f, 0f, -1f), new Row(-1f, 0f, 0f, 0f, -1f) }, true);
                    break;
                case PrimitiveType.Capsule:
                    List<Row> rows = Arc(-90f, 0f, 8, -0.5f, false);
                    rows.AddRange(Arc(0f, 90f, 8, 0.5f, false));
                    b.Revolve(rows.ToArray(), false);
                    break;
            }
            return b.ToMesh(type.ToString());
        }

        /// <summary>
        /// Rows of a sphere of radius 0.5 between two latitudes, shifted by dy; v by latitude or by height over 2 units.
        /// </summary>
        private static List<Row> Arc(float from, float to, int steps, float dy, bool vByAngle)
        {
            List<Row> rows = new List<Row>();
            for (int i = 0; i <= steps; i++)
            {
                float a = (from + (to - from) * i / steps) * Mathf.Deg2Rad;
                float y = 0.5f * Mathf.Sin(a) + dy;
                rows.Add(new Row(y, 0.5f * Mathf.Cos(a), vByAngle ? (float)i / steps : (y + 1f) * 0.5f, Mathf.Cos(a), Mathf.Sin(a)));
            }
            return rows;
        }

        /// <summary>One ring of a surface of revolution around Y: height, radius, v, and the normal's radial and Y parts.</summary>
        private readonly struct Row
        {
            internal readonly float y, radius, v, nr, ny;

            internal Row(float y, float radius, float v, float nr, float ny)
            {
                this.y = y;
                this.radius = radius;
                this.v = v;
                this.nr = nr;
                this.ny = ny;
            }
        }

        private sealed class Builder
        {
            private readonly List<Vector3> p = new List<Vector3>();
            private readonly List<Vector3> n = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> tri = new List<int>();

            /// <summary>A unit square facing normal, centred at normal * offset, uv (0,0) at its lower left.</summary>
            internal void Face(Vector3 normal, Vector3 up, float offset = 0.5f)
            {
                Vector3 right = Vector3.Cross(normal, up), c = normal * offset;
                int at = p.Count;
                for (int k = 0; k < 4; k++)
                {
                    float u = k & 1, v = k >> 1;
                    p.Add(c + right * (u - 0.5f) + up * (v - 0.5f));
                    n.Add(normal);
                    uv.Add(new Vector2(u, v));
                }
                tri.AddRange(new[] { at, at + 3, at + 1, at + 3, at, at + 2 });
            }

            /// <summary>10 x 10 units in XZ facing +Y, 11 x 11 vertices.</summary>
            internal void Plane()
            {
                for (int j = 0; j <= 10; j++)
                {
                    for (int i = 0; i <= 10; i++)
                    {
                        p.Add(new Vector3(i - 5f, 0f, j - 5f));
                        n.Add(Vector3.up);
                        uv.Add(new Vector2(i / 10f, j / 10f));
                    }
                }
                for (int j = 0; j < 10; j++)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        int a = j * 11 + i;
                        tri.AddRange(new[] { a, a + 11, a + 1, a + 1, a + 11, a + 12 });
                    }
                }
            }

            /// <summary>Rings around Y joined into quads; planar uvs for caps, else u around and the row's v.</summary>
            internal void Revolve(Row[] rows, bool planarUV)
            {
                int at = p.Count;
                foreach (Row r in rows)
                {
                    for (int c = 0; c <= Sides; c++)
                    {
                        float a = 2f * Mathf.PI * c / Sides, cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                        p.Add(new Vector3(r.radius * cs, r.y, r.radius * sn));
                        n.Add(new Vector3(r.nr * cs, r.ny, r.nr * sn).normalized);
                        uv.Add(planarUV ? new Vector2(r.radius * cs + 0.5f, r.radius * sn + 0.5f) : new Vector2(1f - (float)c / Sides, r.v));
                    }
                }
                for (int i = 0; i + 1 < rows.Length; i++)
                {
                    for (int c = 0; c < Sides; c++)
                    {
                        int a = at + i * (Sides + 1) + c, b = a + Sides + 1;
                        Triangle(a, b, a + 1);
                        Triangle(a + 1, b, b + 1);
                    }
                }
            }

            /// <summary>Adds a triangle wound so its front faces along the vertex normals; drops zero-area ones.</summary>
            private void Triangle(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(p[b] - p[a], p[c] - p[a]);
                if (f.sqrMagnitude < 1e-12f)
                {
                    return;
                }
                bool front = Vector3.Dot(f, n[a] + n[b] + n[c]) > 0f;
                tri.AddRange(front ? new[] { a, b, c } : new[] { a, c, b });
            }

            internal Mesh ToMesh(string name)
            {
                Mesh m = new Mesh();
                m.name = name;
                m.vertices = p.ToArray();
                m.normals = n.ToArray();
                m.uv = uv.ToArray();
                m.triangles = tri.ToArray();
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }
        }
    }
}
