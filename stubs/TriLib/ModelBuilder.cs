// Stand-in part of TriLib's model loader: the plain description the FBX, STL, PLY, DAE and 3MF readers fill
// (nodes, meshes in Unity's space, materials) and the builder that turns it into GameObjects as the glTF path does.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace TriLibCore
{
    /// <summary>A model as a reader found it: its top nodes.</summary>
    internal sealed class ModelData
    {
        public readonly List<ModelNode> Nodes = new List<ModelNode>();
    }

    /// <summary>One node: its local matrix in Unity's space, its mesh and one material per submesh (null = default).</summary>
    internal sealed class ModelNode
    {
        public string Name;
        public Matrix4x4 Local = Matrix4x4.identity;
        public ModelMesh Mesh;
        public readonly List<ModelMaterial> Materials = new List<ModelMaterial>();
        public readonly List<ModelNode> Children = new List<ModelNode>();
    }

    /// <summary>A mesh in Unity's space: normals and uv0 are empty or one per position; one triangle list per submesh.</summary>
    internal sealed class ModelMesh
    {
        public string Name;
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uv0 = new List<Vector2>();
        public readonly List<List<int>> Submeshes = new List<List<int>>();
    }

    /// <summary>A material: its name, colour and the base-colour texture as a file name and/or embedded bytes.</summary>
    internal sealed class ModelMaterial
    {
        public string Name;
        public Color Color = Color.white;
        public string TextureFile;
        public byte[] TextureData;
    }

    /// <summary>Turns a <see cref="ModelData"/> into GameObjects with MeshFilter/MeshRenderer, submeshes and URP Lit materials.</summary>
    internal sealed class ModelBuilder
    {
        private readonly AssetLoaderOptions options;
        private readonly string basePath;
        private readonly Dictionary<ModelMesh, Mesh> meshes = new Dictionary<ModelMesh, Mesh>();
        private readonly Dictionary<ModelMaterial, Material> materials = new Dictionary<ModelMaterial, Material>();
        private Material defaultMaterial;

        private ModelBuilder(AssetLoaderOptions options, string basePath)
        {
            this.options = options;
            this.basePath = basePath;
        }

        /// <summary>Builds the model under a new root named after the file, parented to parent when given.</summary>
        public static GameObject Build(ModelData data, string path, AssetLoaderOptions options, GameObject parent)
        {
            ModelBuilder builder = new ModelBuilder(options, Path.GetDirectoryName(Path.GetFullPath(path)));
            GameObject root = new GameObject(Path.GetFileNameWithoutExtension(path));
            if (parent != null)
            {
                root.transform.SetParent(parent.transform, false);
            }
            foreach (ModelNode node in data.Nodes)
            {
                builder.CreateNode(node, root.transform);
            }
            if (options.ImportMeshes)
            {
                GltfModelBuilder.AddLodGroups(root.transform);
            }
            return root;
        }

        /// <summary>A Unity matrix of a right-handed file's matrix, mirrored across X on both sides.</summary>
        public static Matrix4x4 Mirror(Matrix4x4 m)
        {
            Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
            return mirror * m * mirror;
        }

        private void CreateNode(ModelNode node, Transform parent)
        {
            GameObject go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" : node.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = node.Local.GetPosition();
            go.transform.localRotation = node.Local.rotation;
            go.transform.localScale = node.Local.lossyScale;
            if (options.ImportMeshes && node.Mesh != null && node.Mesh.Positions.Count > 0)
            {
                Mesh mesh = MeshFor(node.Mesh);
                Material[] mats = new Material[node.Mesh.Submeshes.Count];
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = MaterialFor(i < node.Materials.Count ? node.Materials[i] : null);
                }
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                if (options.GenerateColliders)
                {
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                }
            }
            foreach (ModelNode child in node.Children)
            {
                CreateNode(child, go.transform);
            }
        }

        private Mesh MeshFor(ModelMesh source)
        {
            if (meshes.TryGetValue(source, out Mesh cached))
            {
                return cached;
            }
            Mesh mesh = new Mesh { name = string.IsNullOrEmpty(source.Name) ? "Mesh" : source.Name };
            if (source.Positions.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(source.Positions);
            if (source.Normals.Count == source.Positions.Count)
            {
                mesh.SetNormals(source.Normals);
            }
            if (source.Uv0.Count == source.Positions.Count)
            {
                mesh.SetUVs(0, source.Uv0);
            }
            mesh.subMeshCount = source.Submeshes.Count;
            for (int s = 0; s < source.Submeshes.Count; s++)
            {
                mesh.SetTriangles(source.Submeshes[s], s);
            }
            if (source.Normals.Count != source.Positions.Count)
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            meshes[source] = mesh;
            return mesh;
        }

        /// <summary>A URP Lit material with the colour and the base-colour texture in _BaseMap, as the glTF path makes.</summary>
        private Material MaterialFor(ModelMaterial source)
        {
            if (source == null || !options.ImportMaterials)
            {
                return defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default" });
            }
            if (materials.TryGetValue(source, out Material cached))
            {
                return cached;
            }
            Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = source.Name, color = source.Color };
            Texture2D tex = options.ImportTextures ? TextureFor(source) : null;
            if (tex != null)
            {
                mat.mainTexture = tex;
            }
            materials[source] = mat;
            return mat;
        }

        /// <summary>The texture file as named, beside the model or under its folder, else the bytes the model embeds.</summary>
        private Texture2D TextureFor(ModelMaterial source)
        {
            byte[] data = source.TextureData;
            if (!string.IsNullOrEmpty(source.TextureFile))
            {
                string file = source.TextureFile.Replace('\\', '/');
                foreach (string candidate in new[] { file, Path.Combine(basePath, file), Path.Combine(basePath, Path.GetFileName(file)) })
                {
                    if (File.Exists(candidate))
                    {
                        data = File.ReadAllBytes(candidate);
                        break;
                    }
                }
            }
            if (data == null)
            {
                if (!string.IsNullOrEmpty(source.TextureFile))
                {
                    Debug.LogWarning("[TriLib] Texture file not found: " + source.TextureFile);
                }
                return null;
            }
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!tex.LoadImage(data))
            {
                Debug.LogWarning("[TriLib] Could not decode the texture of material " + source.Name + ".");
                return null;
            }
            tex.name = string.IsNullOrEmpty(source.TextureFile) ? source.Name : Path.GetFileNameWithoutExtension(source.TextureFile.Replace('\\', '/'));
            return tex;
        }
    }
}
