using System;
using System.Linq;
using System.Runtime.InteropServices;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using GMaterial = SharpGLTF.Schema2.Material;
using GMesh = SharpGLTF.Schema2.Mesh;
using GTexture = SharpGLTF.Schema2.Texture;
using NVector2 = System.Numerics.Vector2;
using NVector3 = System.Numerics.Vector3;

namespace JalnoNor.Tests
{
    /// <summary>glTF models the tests write with SharpGLTF: meshes on named nodes, materials with PNG maps.</summary>
    internal static class GltfModels
    {
        /// <summary>A glTF mesh of these triangles (glTF space: right-handed, counter-clockwise fronts, v down).</summary>
        public static GMesh Mesh(ModelRoot model, string name, NVector3[] positions, NVector2[] uvs, int[] indices, GMaterial material)
        {
            GMesh mesh = model.CreateMesh(name);
            MeshPrimitive prim = mesh.CreatePrimitive();
            prim.SetVertexAccessor("POSITION", Vertices(model, positions, DimensionType.VEC3));
            if (uvs != null) prim.SetVertexAccessor("TEXCOORD_0", Vertices(model, uvs, DimensionType.VEC2));
            Accessor index = model.CreateAccessor();
            index.SetIndexData(model.UseBufferView(MemoryMarshal.AsBytes(indices.Select(i => (uint)i).ToArray().AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER),
                0, indices.Length, IndexEncodingType.UNSIGNED_INT);
            prim.SetIndexAccessor(index);
            prim.Material = material;
            return mesh;
        }

        static Accessor Vertices<T>(ModelRoot model, T[] data, DimensionType dimension) where T : unmanaged
        {
            Accessor a = model.CreateAccessor();
            a.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), 0, null, 0, BufferMode.ARRAY_BUFFER),
                0, data.Length, new AttributeFormat(dimension, EncodingType.FLOAT, false));
            return a;
        }

        /// <summary>A texture of one PNG, size x size, of the colour.</summary>
        public static GTexture Png(ModelRoot model, string name, Color32 colour, int size = 4)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(Enumerable.Repeat(colour, size * size).ToArray());
            Image image = model.CreateImage(name);
            image.Content = new MemoryImage(tex.EncodeToPNG());
            return model.UseTexture(image);
        }

        /// <summary>A metallic-roughness material, with the given texture in each named channel (BaseColor, MetallicRoughness, Normal, Occlusion, Emissive).</summary>
        public static GMaterial Material(ModelRoot model, string name, params (string Channel, GTexture Texture)[] maps)
        {
            GMaterial mat = model.CreateMaterial(name);
            mat.InitializePBRMetallicRoughness();
            foreach ((string channel, GTexture texture) in maps)
                mat.FindChannel(channel).Value.SetTexture(0, texture);
            return mat;
        }

        /// <summary>A unit quad in the XY plane facing +Z, UVs over 0..1.</summary>
        public static GMesh Quad(ModelRoot model, string name, GMaterial material) => Mesh(model, name,
            new[] { new NVector3(0, 0, 0), new NVector3(1, 0, 0), new NVector3(1, 1, 0), new NVector3(0, 1, 0) },
            new[] { new NVector2(0, 1), new NVector2(1, 1), new NVector2(1, 0), new NVector2(0, 0) },
            new[] { 0, 1, 2, 0, 2, 3 }, material);

        /// <summary>
        /// A sphere of radius r facing out: stacks x slices cells, the rows of the poles as triangles, UVs over 0..1.
        /// </summary>
        public static GMesh Sphere(ModelRoot model, string name, float r, int stacks, int slices, GMaterial material)
        {
            var pos = new System.Collections.Generic.List<NVector3>();
            var uv = new System.Collections.Generic.List<NVector2>();
            for (int i = 0; i <= stacks; i++)
                for (int j = 0; j <= slices; j++)
                {
                    float th = Mathf.PI * i / stacks, ph = 2 * Mathf.PI * j / slices;
                    pos.Add(new NVector3(r * Mathf.Sin(th) * Mathf.Cos(ph), r * Mathf.Cos(th), -r * Mathf.Sin(th) * Mathf.Sin(ph)));
                    uv.Add(new NVector2((float)j / slices, (float)i / stacks));
                }
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i < stacks; i++)
                for (int j = 0; j < slices; j++)
                {
                    int a = i * (slices + 1) + j, b = a + slices + 1;
                    if (i > 0) tris.AddRange(new[] { a, b, a + 1 });
                    if (i < stacks - 1) tris.AddRange(new[] { a + 1, b, b + 1 });
                }
            return Mesh(model, name, pos.ToArray(), uv.ToArray(), tris.ToArray(), material);
        }

        /// <summary>Saves the model as a GLB.</summary>
        public static void Save(ModelRoot model, string path) => model.SaveGLB(path);
    }
}
