using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JalnoNor.Host;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Mesh = UnityEngine.Mesh;

namespace JalnoNor.Tests
{
    /// <summary>The CPU bakers on models the tests make, texels checked against the geometry.</summary>
    public class BakeTests
    {
        /// <summary>
        /// A 2 x 0.2 x 2 slab (top at y = 0, material Slab) with a 0.5 cube standing in its middle (material Bump, no
        /// bottom). Each face has its own 1/6 UV cell, the slab's at v = 0, the bump's at v = 0.5, tops first: the slab
        /// top maps u = (z + 1) / 12, v = (x + 1) / 12.
        /// </summary>
        static string SlabWithBump()
        {
            var sb = new StringBuilder();
            int[][] faces = { new[] { 2, 6, 7, 3 }, new[] { 1, 3, 7, 5 }, new[] { 0, 4, 6, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 2, 3, 1 }, new[] { 0, 1, 5, 4 } };
            int n = 0;
            void Box(string material, float[] lo, float[] hi, int faceCount, float v)
            {
                sb.AppendLine("usemtl " + material);
                for (int f = 0; f < faceCount; f++, n += 4)
                {
                    float u = f / 6f, s = 1f / 6f;
                    foreach (int i in faces[f]) sb.AppendLine(FormattableString.Invariant($"v {((i & 1) == 0 ? lo : hi)[0]} {((i & 2) == 0 ? lo : hi)[1]} {((i & 4) == 0 ? lo : hi)[2]}"));
                    sb.AppendLine(FormattableString.Invariant($"vt {u} {v}\nvt {u + s} {v}\nvt {u + s} {v + s}\nvt {u} {v + s}"));
                    sb.AppendLine($"f {n + 1}/{n + 1} {n + 2}/{n + 2} {n + 3}/{n + 3} {n + 4}/{n + 4}");
                }
            }
            Box("Slab", new[] { -1f, -0.2f, -1f }, new[] { 1f, 0f, 1f }, 6, 0f);
            Box("Bump", new[] { -0.25f, 0f, -0.25f }, new[] { 0.25f, 0.5f, 0.25f }, 5, 0.5f);
            return sb.ToString();
        }

        static Vector2 SlabTop(float x, float z) => new Vector2((z + 1) / 12f, (x + 1) / 12f);
        static readonly Vector2 BumpTop = new Vector2(1 / 12f, 0.5f + 1 / 12f);

        static Color At(Texture2D t, Vector2 uv) => t.GetPixel((int)(uv.x * t.width), (int)(uv.y * t.height));

        [Fact]
        public void AoIdAndThicknessBakesOfALoadedSlabWithABumpFollowItsShape()
        {
            using var run = new ProgramRun();
            string obj = Path.Combine(run.DataPath, "slab.obj");
            File.WriteAllText(obj, SlabWithBump());
            Assert.True(run.Do("drop " + obj, "frames 10"));
            GameObject model = ProgramRun.Find<ModelImporter>().currentModel;
            Vector2 far = SlabTop(-0.6f, -0.6f), nearWall = SlabTop(0.35f, 0f);

            var ao = ProgramRun.Find<AmbientOcclusionBaker>();
            ao.resolution = 48;
            Texture2D aoMap = ao.BakeAO(model);
            Assert.True(At(aoMap, far).r > 0.98f, "open slab is unoccluded");
            Assert.True(At(aoMap, nearWall).r < At(aoMap, far).r - 0.05f, "the bump's wall occludes the slab beside it");

            var id = ProgramRun.Find<IdMapBaker>();
            id.resolution = 48;
            Assert.True(id.BakeIntoOwnLayer());
            Assert.Equal(new List<int> { 0, 1 }, id.lastBakedPositional);
            Assert.Equal((Color32)id.IdColor(0), (Color32)At(id.lastBakedTextures[0], far));
            Assert.Equal((Color32)id.IdColor(1), (Color32)At(id.lastBakedTextures[1], BumpTop));
            Assert.Equal(0f, At(id.lastBakedTextures[1], far).a);

            var thickness = ProgramRun.Find<ThicknessBaker>();
            thickness.resolution = 48;
            thickness.reach = 0.3f;
            Assert.True(thickness.BakeIntoOwnLayer());
            // Inward rays from the slab top leave through its bottom 0.2 below, at 0.2 / cos(angle), capped by the reach.
            float expected = HemisphereTracer.GenerateHemisphereSamples(thickness.sampleCount).Average(d => Mathf.Min(0.2f / d.y, 0.3f)) / 0.3f;
            Assert.Equal(expected, At(thickness.lastBakedTextures[0], far).r, 2);
            Assert.True(At(thickness.lastBakedTextures[1], BumpTop).r > 0.9f, "the bump is thicker than the reach");
        }

        [Fact]
        public void DirtAllDirtiesTheCreaseAtTheBumpsFootAndLeavesTheOpenSlabClean()
        {
            using var run = new ProgramRun();
            string obj = Path.Combine(run.DataPath, "slab.obj");
            File.WriteAllText(obj, SlabWithBump());
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 96;
            ProgramRun.Find<DirtBaker>().cavityResolution = 96;
            Assert.True(run.Do("drop " + obj, "frames 10", "click dirt-tool-btn", "click \"Initialize Dirt\"", "frames 5",
                               "click \"Dirt All\"", "frames 5"));

            var layers = ProgramRun.Find<LayerManager>();
            Texture2D dirt = layers.ReadLayerTexture(layers.GetActiveLayerIndex(), 0, 0, 0);
            float crease = At(dirt, SlabTop(0.3f, 0f)).a, open = At(dirt, SlabTop(-0.6f, -0.6f)).a;
            // The default Dig and falloff leave a light film in the crease; the open slab gets none.
            Assert.True(crease > 0.04f && open < 0.01f, "crease " + crease + ", open slab " + open);
        }

        static GameObject Piece(string name, Vector3[] vertices, Vector2[] uv)
        {
            var mesh = new Mesh { vertices = vertices, uv = uv, triangles = Enumerable.Range(0, vertices.Length).ToArray() };
            mesh.RecalculateNormals();
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            return go;
        }

        static readonly Vector3[] Corners = { new Vector3(-1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, -1) };

        /// <summary>A 2 x 2 quad at y = 0 facing up, u along x and v along z.</summary>
        static GameObject LowQuad() => Piece("Low", new[] { 0, 1, 2, 0, 2, 3 }.Select(i => Corners[i]).ToArray(),
            new[] { 0, 1, 2, 0, 2, 3 }.Select(i => new Vector2((Corners[i].x + 1) / 2, (Corners[i].z + 1) / 2)).ToArray());

        /// <summary>The quad's high-poly copy: a flat-shaded pyramid rising to 0.5 over its middle.</summary>
        static GameObject HighPyramid() => Piece("High",
            Enumerable.Range(0, 4).SelectMany(k => new[] { Corners[k], Corners[(k + 1) % 4], new Vector3(0, 0.5f, 0) }).ToArray(), new Vector2[12]);

        /// <summary>Projects the low quad's texels onto the high copy within the cage and encodes them, as MeshBakeManager does.</summary>
        static Texture2D BakeNormals(float cage, out NormalMapBaker baker, float mirrorX = 1f)
        {
            var rasterizer = ProgramRun.Find<MeshBakeRasterizer>();
            var projector = ProgramRun.Find<HighPolyProjector>();
            baker = ProgramRun.Find<NormalMapBaker>();
            GameObject low = LowQuad();
            low.transform.localScale = new Vector3(mirrorX, 1f, 1f);
            rasterizer.resolution = 32;
            Assert.True(rasterizer.Rasterize(low.GetComponent<MeshFilter>().sharedMesh, low.transform, 0));
            foreach (var pending in projector.PrepareHighPolyColliders(new List<GameObject> { HighPyramid() }))
                pending.collider.sharedMesh = pending.mesh;
            var hits = new HighPolyProjector.HitSample[32 * 32];
            for (int i = 0; i < hits.Length; i++)
                if (rasterizer.texelMapped[i]) hits[i] = projector.ProjectTexel(rasterizer.texelWorldPos[i], rasterizer.texelWorldNormal[i], cage, 1 << projector.highPolyLayer);
            projector.CleanupHighPolyColliders();
            return baker.Bake(rasterizer, hits);
        }

        [Fact]
        public void NormalMapBakedFromAHighPolyCopyHoldsItsSlopesInTangentSpace()
        {
            using var run = new ProgramRun();
            Texture2D map = BakeNormals(1f, out NormalMapBaker baker);

            // The pyramid face over +x has normal (0.5, 1, 0) / |.|: tangent (u) = +x, bitangent (v) = +z.
            float tilt = 0.5f + 0.5f * 0.5f / Mathf.Sqrt(1.25f), up = 0.5f + 0.5f / Mathf.Sqrt(1.25f);
            AssertColour(new Color(tilt, 0.5f, up), At(map, new Vector2(0.75f, 0.5f)));
            AssertColour(new Color(1f - tilt, 0.5f, up), At(map, new Vector2(0.25f, 0.5f)));
            AssertColour(new Color(0.5f, tilt, up), At(map, new Vector2(0.5f, 0.75f)));
            Assert.Equal((32 * 32, 0), (baker.lastTexelsEncoded, baker.lastTexelsMissed));
        }

        [Fact]
        public void AMirroredLowCopyBakesTheSameTangentSpaceSlopes()
        {
            using var run = new ProgramRun();
            Texture2D map = BakeNormals(1f, out NormalMapBaker baker, -1f);

            // The tangent frame mirrors with the quad, so over the symmetric pyramid the map is the unmirrored one.
            float tilt = 0.5f + 0.5f * 0.5f / Mathf.Sqrt(1.25f), up = 0.5f + 0.5f / Mathf.Sqrt(1.25f);
            AssertColour(new Color(tilt, 0.5f, up), At(map, new Vector2(0.75f, 0.5f)));
            AssertColour(new Color(0.5f, tilt, up), At(map, new Vector2(0.5f, 0.75f)));
        }

        static void AssertColour(Color want, Color got)
        {
            Assert.True(Mathf.Abs(want.r - got.r) < 0.01f && Mathf.Abs(want.g - got.g) < 0.01f && Mathf.Abs(want.b - got.b) < 0.01f, "want " + want + ", got " + got);
        }

        [Fact]
        public void TexelsWhoseRayMissesTheHighPolyWithinTheCageStayFlat()
        {
            using var run = new ProgramRun();
            Texture2D map = BakeNormals(0.1f, out NormalMapBaker baker);

            Assert.True(baker.lastTexelsMissed > 0 && baker.lastTexelsEncoded > 0);
            AssertColour(new Color(0.5f, 0.5f, 1f), At(map, new Vector2(0.5f, 0.5f)));
            Assert.True(At(map, new Vector2(0.97f, 0.5f)).r > 0.7f, "near the rim the pyramid lies within the cage");
        }

        [Theory]
        [InlineData(true, 0f, 1f, 0f, 0f, 0f, 1f)]
        [InlineData(false, 0f, -1f, 0f, 0f, 0f, 1f)]
        [InlineData(false, 1f, -1f, 0f, 1f, 0f, 0f)]
        public void EncodeTexelRebuildsALostTangentAndFoldsBackFacingNormals(bool tangentLost, float dx, float dy, float dz, float ex, float ey, float ez)
        {
            var baker = new GameObject("NormalBaker").AddComponent<NormalMapBaker>();

            Vector3 v = baker.EncodeTexel(new Vector3(dx, dy, dz), Vector3.up, tangentLost ? Vector3.up : Vector3.right, 1f, out bool orthogonalized);

            Assert.Equal(tangentLost, orthogonalized);
            Assert.True((v - new Vector3(ex, ey, ez)).magnitude < 1e-4f, v.ToString());
        }

        [Fact]
        public void EdgeAngleBakeOfANonSquareCanvasFillsOnlyTheRowsItsUvsCover()
        {
            using var run = new ProgramRun();
            string obj = Path.Combine(run.DataPath, "half.obj");
            // A flat quad over the lower half of the UV square, painted on a 64 x 32 texture.
            File.WriteAllText(obj, "mtllib half.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 0.5\nvt 0 0.5\nusemtl skin\nf 1/1 2/2 3/3 4/4\n");
            File.WriteAllText(Path.Combine(run.DataPath, "half.mtl"), "newmtl skin\nmap_Kd skin.png\n");
            File.WriteAllBytes(Path.Combine(run.DataPath, "skin.png"), new Texture2D(64, 32).EncodeToPNG());
            Assert.True(run.Do("drop " + obj, "frames 10"));
            var layers = ProgramRun.Find<LayerManager>();
            int layer = layers.AddLayer();

            Assert.True(ProgramRun.Find<EdgeAngleBaker>().BakeEdgeAngleIntoLayer(layer));
            Texture2D baked = layers.ReadLayerTexture(layer, 0, 0, 0);
            Assert.Equal((64, 32), (baked.width, baked.height));
            int filledRows = Enumerable.Range(0, 32).Count(y => baked.GetPixel(32, y).a > 0.5f);
            Assert.InRange(filledRows, 16, 19);
        }

        [Fact]
        public void EdgeWearRegionBakeOfAPosedSkinnedModelStampsTheEdgesShownInTheHole()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "posed.glb");
            // A coarse ball skinned wholly to one bone, bound at the origin and posed 5 along x.
            var model = ModelRoot.CreateModel();
            var ball = GltfModels.Sphere(model, "Ball", 0.5f, 4, 6, GltfModels.Material(model, "Ball"));
            int count = ball.Primitives[0].GetVertexAccessor("POSITION").Count;
            Accessor Attribute<T>(T[] data, EncodingType encoding) where T : unmanaged
            {
                Accessor a = model.CreateAccessor();
                a.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), 0, null, 0, BufferMode.ARRAY_BUFFER),
                    0, count, new AttributeFormat(DimensionType.VEC4, encoding, false));
                return a;
            }
            ball.Primitives[0].SetVertexAccessor("JOINTS_0", Attribute(new ushort[4 * count], EncodingType.UNSIGNED_SHORT));
            ball.Primitives[0].SetVertexAccessor("WEIGHTS_0", Attribute(Enumerable.Range(0, 4 * count).Select(i => i % 4 == 0 ? 1f : 0f).ToArray(), EncodingType.FLOAT));
            Node bone = model.UseScene("Scene").CreateNode("Bone");
            Node body = model.UseScene("Scene").CreateNode("Body");
            body.Mesh = ball;
            body.Skin = model.CreateSkin("Rig");
            body.Skin.BindJoints(new[] { (bone, System.Numerics.Matrix4x4.Identity) });
            bone.LocalMatrix = System.Numerics.Matrix4x4.CreateTranslation(5, 0, 0);
            GltfModels.Save(model, glb);
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;

            Assert.True(run.Do("drop " + glb, "frames 10", "key ctrl+k", "set feature-search-field \"edge wear\"", "key Return",
                               "click edgewear-region-btn", "frames 2", "click \"Bake Wear in Hole\"", "frames 10"));
            Assert.Equal("Edge wear baked into the visible region.", HostSession.MainRoot().Q<Label>("status-label").text);
        }

        [Fact]
        public void BakesWithoutAModelOrAHighPolySourceAreRefused()
        {
            using var run = new ProgramRun();
            bool? done = null;
            var logs = new List<string>();
            Application.LogCallback log = (message, stack, type) => logs.Add(message);
            Application.logMessageReceived += log;
            try
            {
                ProgramRun.Find<MeshBakeManager>().StartBakeNormals(null, ok => done = ok);
                Assert.False(ProgramRun.Find<IdMapBaker>().BakeIntoOwnLayer());
            }
            finally
            {
                Application.logMessageReceived -= log;
            }

            Assert.False(done);
            Assert.Contains("[MeshBake] No high-poly source selected.", logs);
            Assert.False(ProgramRun.Find<MeshBakeManager>().isBaking);
            Assert.Equal(0, ProgramRun.Find<IdMapBaker>().lastSubmeshesBaked);
        }
    }
}
