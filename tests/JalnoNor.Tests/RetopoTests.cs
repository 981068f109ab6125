/*
 * Tests the retopology tool end to end and the mesh tables it builds on. One test clicks four
 * points on a wall loaded in the running program and exports the quad as OBJ. The others build
 * meshes in code and check fan closing and winding, seam welding and edge counts, the surface
 * flood under a crease angle and a cone, dissolving into faces, and sharp-edge detection. Tests
 * without a ProgramRun create their own GameObjects and destroy them with DestroyImmediate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>Retopology and the mesh tables under it: adjacency, connected surfaces, dissolving, sharp edges.</summary>
    public class RetopoTests
    {
        [Fact]
        public void FourClicksOnTheModelBuildAQuadThatExportsAsObj()
        {
            // Uses its own temp folder, separate from the run's DataPath, and deletes it after
            // reading the export.
            string dir = Path.Combine(Path.GetTempPath(), "jn-retopo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A 2 x 2 square in the z = 0 plane with UVs, so it can be painted.
            File.WriteAllText(Path.Combine(dir, "wall.obj"), "v -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\n");
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            Assert.True(run.Do("drop " + Path.Combine(dir, "wall.obj"), "frames 10"));
            var tool = ProgramRun.Find<RetopoToolController>();
            Assert.True(run.Do(FeatureCatalogueTests.Search("retopology tool")));
            Assert.True(tool.toolActive);
            tool.SetQuadMode(true);

            Bounds wall = ProgramRun.Find<AppManager>().modelImporter.currentModel.GetComponentInChildren<Renderer>().bounds;
            var corners = new List<Vector3>();
            // The points are at 20% and 80% of the bounds, taken in order around the square, so
            // the fourth click completes the quad.
            foreach (var (fx, fy) in new[] { (0.2f, 0.2f), (0.8f, 0.2f), (0.8f, 0.8f), (0.2f, 0.8f) })
            {
                Vector3 p = new Vector3(wall.min.x + fx * wall.size.x, wall.min.y + fy * wall.size.y, wall.center.z);
                corners.Add(p);
                // Each click is split into press, one frame, release, one frame, so the tool sees
                // the press and the release in separate frames.
                Mouse.current.Move((Vector2)Camera.main.WorldToScreenPoint(p));
                Mouse.current.Press(0);
                run.Do("frames 1");
                Mouse.current.Release(0);
                run.Do("frames 1");
            }
            Assert.Equal((4, 1), (tool.builder.VertexCount, tool.builder.FaceCount));

            Assert.True(run.Do("pick " + Path.Combine(dir, "retopo.obj")));
            Assert.True(run.Do(FeatureCatalogueTests.Search("export retopology")));

            string[] lines = File.ReadAllLines(Path.Combine(dir, "retopo.obj"));
            Directory.Delete(dir, true);
            // Parses each "v x y z" line with the invariant culture, so decimal points read the
            // same on any locale.
            Vector3[] v = lines.Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1)
                .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray()).Select(a => new Vector3(a[0], a[1], a[2])).ToArray();
            Assert.Equal(4, v.Length);
            // One normal for each vertex, and a single face line with "f" plus four indices, which
            // makes five tokens.
            Assert.Equal(4, lines.Count(l => l.StartsWith("vn ")));
            Assert.Single(lines, l => l.StartsWith("f ") && l.Split(' ').Length == 5);
            // Each clicked point is in the file, lifted off the wall along its normal by the tool's offset.
            foreach (Vector3 c in corners)
                Assert.Contains(v, p => Mathf.Abs(p.x - c.x) < 1e-3f && Mathf.Abs(p.y - c.y) < 1e-3f
                    && Mathf.Abs(Mathf.Abs(p.z - c.z) - tool.normalOffset) < 1e-4f);
            // A static counter kept by the writer from its last export.
            Assert.Equal(1, RetopoObjWriter.LastQuadCount);
        }

        [Fact]
        public void AFaceBesideAnOpenCornerClosesItWoundTheWayOfTheFacesAround()
        {
            // The test checks that CloseAround adds exactly one face in the open corner b-x-a and
            // that every face winds counter-clockwise in xy. For the new face x, b, a the cross
            // product is (0.5, 0.87) x (-0.5, 0.87), with z = 0.435 + 0.435 = 0.87, which is
            // greater than 0.
            var builder = new GameObject("Retopo").AddComponent<RetopoMeshBuilder>();
            // Counter-clockwise around x: q, b, a, p; the corner b-x-a is open and c lies past the edge a-b.
            int[] v = new[] { (0f, 0f), (1f, 0f), (0.5f, 0.87f), (-0.5f, 0.87f), (-1f, 0f), (0f, 1.7f) }
                .Select(xy => builder.AddVertex(new Vector3(xy.Item1, xy.Item2, 0f), Vector3.back)).ToArray();
            int x = v[0], q = v[1], b = v[2], a = v[3], p = v[4], c = v[5];
            Assert.True(builder.AddFace(new[] { x, q, b }) && builder.AddFace(new[] { x, a, p }) && builder.AddFace(new[] { a, b, c }));

            Assert.Equal(1, RetopoFanCloser.CloseAround(builder, new[] { a, b, c }));
            foreach (RetopoFace face in builder.faces)
            {
                Vector3 p0 = builder.vertices[face.indices[0]].basePosition;
                Assert.True(Vector3.Cross(builder.vertices[face.indices[1]].basePosition - p0, builder.vertices[face.indices[2]].basePosition - p0).z > 0f);
            }
            // Destroyed directly because no ProgramRun owns this object.
            UnityEngine.Object.DestroyImmediate(builder.gameObject);
        }

        static Mesh MakeMesh(Vector3[] verts, int[] tris)
        {
            var m = new Mesh { vertices = verts, triangles = tris };
            m.RecalculateBounds();
            return m;
        }

        [Fact]
        public void AdjacencyWeldsSeamsAndCountsOpenAndNonManifoldEdges()
        {
            // A square split into two triangles whose shared edge is cut by a UV seam (duplicated
            // corners), a fin standing on that edge, and a loose triangle.
            Vector3[] verts =
            {
                new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0),
                new Vector3(0, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0),
                new Vector3(0.5f, 0.5f, 1),
                new Vector3(3, 0, 0), new Vector3(4, 0, 0), new Vector3(3, 1, 0),
            };
            // The triangles are (0,1,2), (3,4,5), (0,2,6) and (7,8,9). Welding merges 3 into 0 and
            // 4 into 2, which leaves 8 vertices. The edge 0-2 is then used by three triangles,
            // making it the one non-manifold edge, and each of the first three triangles has the
            // other two as neighbours.
            int[] tris = { 0, 1, 2, 3, 4, 5, 0, 2, 6, 7, 8, 9 };
            var adjacency = new MeshAdjacency();

            Assert.True(adjacency.Build(MakeMesh(verts, tris)));

            Assert.Equal(4, adjacency.triangleCount);
            Assert.Equal(8, adjacency.weldedVertexCount);
            Assert.Equal(new[] { 2, 2, 2, 0 }, adjacency.neighborCount);
            Assert.Equal(1, adjacency.nonManifoldEdgeCount);
            // The open edges are the 4 outline edges of the square, the 2 free edges of the fin
            // and the 3 edges of the loose triangle.
            Assert.Equal(4 + 2 + 3, adjacency.openEdgeCount);
        }

        [Theory]
        [InlineData(60f, 89f, 2, "crease")]   // the flood stops at the cube's edges
        [InlineData(120f, 89f, 2, "cone")]    // crosses the edges, but the sides turn too far from the top
        [InlineData(120f, 179f, 12, "")]      // the whole cube: normals are taken on the hit face's side
        public void ConnectedSurfaceUnderTheBrushStopsAtCreasesAndTheCone(float crease, float cone, int triangles, string stop)
        {
            GameObject box = BoxMeshFactory.Build();
            // A ray straight down from above hits the box's top face, which is where the flood
            // starts.
            Assert.True(box.GetComponent<MeshCollider>().Raycast(new Ray(new Vector3(0.1f, 5f, 0.2f), Vector3.down), out RaycastHit hit, 10f));
            var surface = box.AddComponent<SurfaceConnectivity>();
            surface.creaseAngleDegrees = crease;
            surface.maxAngleDegrees = cone;

            Assert.True(surface.Solve(hit, 5f));

            Assert.Equal(triangles, surface.lastResult.Count);
            // In each case exactly one rejection counter fires, or neither does when the flood
            // covers the whole cube.
            Assert.Equal((stop == "crease", stop == "cone"), (surface.lastRejectedByCrease > 0, surface.lastRejectedByCone > 0));
            UnityEngine.Object.DestroyImmediate(box);
        }

        /// <summary>An L of two flat 2 x 2 grids of triangles: a floor (y = 0) and a wall (z = 0) meeting at a right angle.</summary>
        static (Vector3[] verts, int[] tris) FloorAndWall()
        {
            // Each cell gets four vertices of its own, giving 32 vertices and 16 triangles in all,
            // with the floor at indices 0 to 7 and the wall at 8 to 15. The floor winding gives a
            // +y normal and the reversed wall winding a -z normal, so both faces point into the L.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int part = 0; part < 2; part++)
            {
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        int b = verts.Count;
                        foreach (var (di, dj) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                            verts.Add(part == 0 ? new Vector3(i + di, 0, -(j + dj)) : new Vector3(i + di, j + dj, 0));
                        tris.AddRange(part == 0 ? new[] { b, b + 1, b + 2, b, b + 2, b + 3 } : new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
                    }
                }
            }
            return (verts.ToArray(), tris.ToArray());
        }

        [Fact]
        public void FlatGridsOfTrianglesDissolveIntoOneQuadEach()
        {
            var (verts, tris) = FloorAndWall();
            // Welding at 1e-4 joins the cells' duplicated corners, so each grid becomes one
            // connected surface.
            var topology = MeshDissolveCore.BuildTopology(MeshConnectivity.Build(verts, new[] { tris }, 1e-4f, true));
            var builder = new GameObject("LowPoly").AddComponent<LowPolyMeshBuilder>();

            // Seeds 0 and 8 are the first triangles of the floor and the wall.
            foreach (int seed in new[] { 0, 8 })
            {
                var region = MeshDissolveCore.Flood(topology, new HashSet<int> { seed }, null, topology.normal[seed], 12f, 8f);
                // Each flood takes all 8 triangles of its grid and none of the other grid's.
                Assert.Equal(8, region.Count);
                LowPolyMeshBuilder.Face face = builder.AddRegion(topology, region, builder.transform);
                Assert.Equal(4, face.ring.Count);
                Assert.Equal(6, face.triangles.Count);
                // Area 4 is the 2 x 2 extent of one grid.
                Assert.Equal(4f, face.area, 3);
            }
            // The wall touches the floor but turns 90 degrees from it, so it became a face of its own.
            Assert.Equal(2, builder.faces.Count);
            Assert.Equal("faces more than 15 degrees away", builder.lastContinueRefusal);
            builder.ClearAll(builder.transform);
            UnityEngine.Object.DestroyImmediate(builder.gameObject);
        }

        [Fact]
        public void SharpEdgesOfTheBoxAreFoundWhenItsBevelIsBaked()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 128;
            Assert.True(run.Do("click tb-new-btn", "click np-box-btn", "frames 10", "click nbevel-btn"));

            var baker = ProgramRun.Find<BevelNormalBaker>();
            Assert.Equal(1, baker.lastSubmeshesBaked);
            // One sharp edge for each of the cube's 12 edges.
            Assert.Equal(12, baker.lastSharpEdgeCount);
        }

        [Theory]
        [InlineData(true, false, 0)]
        [InlineData(false, true, 2)]
        public void SharpEdgeTableKeepsTheKindAskedFor(bool convex, bool concave, int edges)
        {
            var (verts, tris) = FloorAndWall();
            // The only crease is where the floor meets the wall at 90 degrees, and it is concave
            // because both normals face into the L. A convex-only table therefore finds no edges,
            // while a concave-only table finds the two unit-long edges along x at z = 0.
            SharpEdgeTable table = SharpEdgeTable.Build(verts, tris, 30f, convex, concave, 1e-4f, 0.1f);
            Assert.Equal(edges, table.edges.Count);
            Assert.All(table.edges, e => Assert.Equal(0f, e.a.z, 4));
        }
    }
}
