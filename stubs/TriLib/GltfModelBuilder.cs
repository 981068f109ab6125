// Stand-in part of TriLib's model loader: builds a Unity hierarchy from a glTF/GLB file read by
// SharpGLTF, converting glTF's right-handed space to Unity's left-handed one (X negated, winding flipped).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SharpGLTF.Schema2;
using TriLibCore.General;
using UnityEngine;
using UnityEngine.Rendering;
using Animation = UnityEngine.Animation;
using GMaterial = SharpGLTF.Schema2.Material;
using GMesh = SharpGLTF.Schema2.Mesh;
using GNode = SharpGLTF.Schema2.Node;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using NMatrix = System.Numerics.Matrix4x4;
using NQuaternion = System.Numerics.Quaternion;
using NVector3 = System.Numerics.Vector3;
using NVector4 = System.Numerics.Vector4;

namespace TriLibCore
{
    /// <summary>Turns one glTF model into GameObjects, meshes, materials, textures, LOD groups and legacy clips.</summary>
    internal sealed class GltfModelBuilder
    {
        private readonly ModelRoot model;
        private readonly AssetLoaderOptions options;
        private readonly Dictionary<GNode, GameObject> objects = new Dictionary<GNode, GameObject>();
        private readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        private readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        private readonly Dictionary<(int, bool), Texture2D> textures = new Dictionary<(int, bool), Texture2D>();
        private readonly Dictionary<Texture2D, Texture2D> metallicGloss = new Dictionary<Texture2D, Texture2D>();
        private Material defaultMaterial;

        private GltfModelBuilder(ModelRoot model, AssetLoaderOptions options)
        {
            this.model = model;
            this.options = options;
        }

        /// <summary>Reads the file and returns the new root (named after the file), parented to parent when given.</summary>
        public static GameObject Build(string path, AssetLoaderOptions options, GameObject parent)
        {
            ReadSettings settings = new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix };
            GltfModelBuilder builder = new GltfModelBuilder(ModelRoot.Load(path, settings), options);
            GameObject root = new GameObject(Path.GetFileNameWithoutExtension(path));
            if (parent != null)
            {
                root.transform.SetParent(parent.transform, false);
            }
            Scene scene = builder.model.DefaultScene ?? (builder.model.LogicalScenes.Count > 0 ? builder.model.LogicalScenes[0] : null);
            if (scene != null)
            {
                foreach (GNode node in scene.VisualChildren)
                {
                    builder.CreateNode(node, root.transform);
                }
            }
            if (options.ImportMeshes)
            {
                foreach (KeyValuePair<GNode, GameObject> pair in builder.objects)
                {
                    builder.AttachMesh(pair.Key, pair.Value);
                }
            }
            // Clips are built only for Legacy; with Generic or Humanoid, for which TriLib imports
            // animations too, this stub adds no animation.
            if (options.AnimationType == AnimationType.Legacy)
            {
                builder.AddLegacyClips(root);
            }
            if (options.ImportMeshes)
            {
                AddLodGroups(root.transform);
            }
            return root;
        }

        /// <summary>
        /// As the engine's importers do: children named NAME_LOD0, NAME_LOD1, ... become the levels of an LODGroup on
        /// their parent, in the order of their numbers, each level holding the renderers under its children.
        /// </summary>
        internal static void AddLodGroups(Transform parent)
        {
            SortedDictionary<int, List<Renderer>> levels = new SortedDictionary<int, List<Renderer>>();
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                AddLodGroups(child);
                Match match = Regex.Match(child.name, @"_LOD(\d+)$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    continue;
                }
                int level = int.Parse(match.Groups[1].Value);
                if (!levels.TryGetValue(level, out List<Renderer> renderers))
                {
                    levels[level] = renderers = new List<Renderer>();
                }
                renderers.AddRange(child.GetComponentsInChildren<Renderer>(true));
            }
            if (levels.Count == 0)
            {
                return;
            }
            List<LOD> lods = new List<LOD>();
            foreach (List<Renderer> renderers in levels.Values)
            {
                lods.Add(new LOD(Mathf.Pow(0.5f, lods.Count + 1), renderers.ToArray()));
            }
            parent.gameObject.AddComponent<LODGroup>().SetLODs(lods.ToArray());
        }

        private void CreateNode(GNode node, Transform parent)
        {
            GameObject go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            go.transform.SetParent(parent, false);
            if (NMatrix.Decompose(node.LocalMatrix, out NVector3 s, out NQuaternion r, out NVector3 t))
            {
                go.transform.localPosition = ToUnity(t);
                go.transform.localRotation = ToUnity(r);
                go.transform.localScale = new Vector3(s.X, s.Y, s.Z);
            }
            objects[node] = go;
            foreach (GNode child in node.VisualChildren)
            {
                CreateNode(child, go.transform);
            }
        }

        private void AttachMesh(GNode node, GameObject go)
        {
            if (node.Mesh == null)
            {
                return;
            }
            Mesh mesh = MeshFor(node.Mesh, out Material[] mats);
            if (node.Skin == null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                if (options.GenerateColliders)
                {
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                }
                return;
            }
            Skin skin = node.Skin;
            Transform[] bones = new Transform[skin.JointsCount];
            Matrix4x4[] poses = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = objects.TryGetValue(skin.Joints[i], out GameObject bone) ? bone.transform : null;
                poses[i] = i < skin.InverseBindMatrices.Count ? ToUnity(skin.InverseBindMatrices[i]) : Matrix4x4.identity;
            }
            mesh.bindposes = poses;
            SkinnedMeshRenderer skinned = go.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = mesh;
            skinned.bones = bones;
            skinned.rootBone = skin.Skeleton != null && objects.TryGetValue(skin.Skeleton, out GameObject top) ? top.transform
                : bones.Length > 0 ? bones[0] : go.transform;
            skinned.sharedMaterials = mats;
        }

        /// <summary>One Unity mesh per glTF mesh: each triangle primitive becomes a submesh with its material.</summary>
        private Mesh MeshFor(GMesh source, out Material[] mats)
        {
            List<Material> matList = new List<Material>();
            foreach (MeshPrimitive prim in source.Primitives)
            {
                if (prim.GetVertexAccessor("POSITION") != null)
                {
                    matList.Add(MaterialFor(prim.Material));
                }
            }
            mats = matList.ToArray();
            if (meshes.TryGetValue(source.LogicalIndex, out Mesh cached))
            {
                return cached;
            }
            List<Vector3> pos = new List<Vector3>(), nrm = new List<Vector3>();
            List<Vector2> uv0 = new List<Vector2>(), uv1 = new List<Vector2>();
            List<Color> col = new List<Color>();
            List<BoneWeight> weights = new List<BoneWeight>();
            List<List<int>> subs = new List<List<int>>();
            bool hasN = false, hasUv0 = false, hasUv1 = false, hasCol = false, hasSkin = false;
            // Morph targets are not read, so meshes built here carry no blend shapes, unlike
            // TriLib, which can import them from glTF.
            foreach (MeshPrimitive prim in source.Primitives)
            {
                Accessor pa = prim.GetVertexAccessor("POSITION");
                if (pa == null)
                {
                    continue;
                }
                int first = pos.Count;
                IList<NVector3> p = pa.AsVector3Array();
                IList<NVector3> n = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();
                IList<System.Numerics.Vector2> t0 = prim.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                IList<System.Numerics.Vector2> t1 = prim.GetVertexAccessor("TEXCOORD_1")?.AsVector2Array();
                IList<NVector4> c = prim.GetVertexAccessor("COLOR_0")?.AsColorArray();
                IList<NVector4> j = prim.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                IList<NVector4> w = prim.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                hasN |= n != null;
                hasUv0 |= t0 != null;
                hasUv1 |= t1 != null;
                hasCol |= c != null;
                hasSkin |= j != null && w != null;
                for (int i = 0; i < p.Count; i++)
                {
                    pos.Add(ToUnity(p[i]));
                    nrm.Add(n != null ? ToUnity(n[i]) : Vector3.zero);
                    uv0.Add(t0 != null ? new Vector2(t0[i].X, 1f - t0[i].Y) : Vector2.zero);
                    uv1.Add(t1 != null ? new Vector2(t1[i].X, 1f - t1[i].Y) : Vector2.zero);
                    col.Add(c != null ? new Color(c[i].X, c[i].Y, c[i].Z, c[i].W) : Color.white);
                    weights.Add(j != null && w != null ? Weight(j[i], w[i]) : default(BoneWeight));
                }
                List<int> tris = new List<int>();
                foreach ((int A, int B, int C) tri in prim.GetTriangleIndices())
                {
                    tris.Add(first + tri.A);
                    tris.Add(first + tri.C);
                    tris.Add(first + tri.B);
                }
                subs.Add(tris);
            }
            Mesh mesh = new Mesh { name = string.IsNullOrEmpty(source.Name) ? "Mesh" + source.LogicalIndex : source.Name };
            if (pos.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = pos.ToArray();
            if (hasN)
            {
                mesh.normals = nrm.ToArray();
            }
            if (hasUv0)
            {
                mesh.uv = uv0.ToArray();
            }
            if (hasUv1)
            {
                mesh.uv2 = uv1.ToArray();
            }
            if (hasCol)
            {
                mesh.colors = col.ToArray();
            }
            if (hasSkin)
            {
                mesh.boneWeights = weights.ToArray();
            }
            mesh.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++)
            {
                mesh.SetTriangles(subs[s], s);
            }
            if (!hasN)
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            meshes[source.LogicalIndex] = mesh;
            return mesh;
        }

        /// <summary>The four strongest influences, normalised.</summary>
        private static BoneWeight Weight(NVector4 joints, NVector4 weights)
        {
            float sum = weights.X + weights.Y + weights.Z + weights.W;
            float k = sum > 0f ? 1f / sum : 0f;
            return new BoneWeight
            {
                boneIndex0 = (int)joints.X, boneIndex1 = (int)joints.Y, boneIndex2 = (int)joints.Z, boneIndex3 = (int)joints.W,
                weight0 = weights.X * k, weight1 = weights.Y * k, weight2 = weights.Z * k, weight3 = weights.W * k
            };
        }

        /// <summary>
        /// A URP Lit material with the glTF factors and maps where Unity's importers put them: base colour in _BaseMap,
        /// metallic-roughness in _MetallicGlossMap (metal in R, smoothness = 1 - roughness in A; G and B keep glTF's
        /// roughness and metal), normal in _BumpMap, occlusion in _OcclusionMap, emission in _EmissionMap.
        /// </summary>
        private Material MaterialFor(GMaterial source)
        {
            if (source == null || !options.ImportMaterials)
            {
                return defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default" });
            }
            if (materials.TryGetValue(source.LogicalIndex, out Material cached))
            {
                return cached;
            }
            Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit"))
            {
                name = string.IsNullOrEmpty(source.Name) ? "Material" + source.LogicalIndex : source.Name
            };
            MaterialChannel? baseColor = source.FindChannel("BaseColor");
            if (baseColor.HasValue)
            {
                NVector4 f = baseColor.Value.Color;
                mat.color = new Color(f.X, f.Y, f.Z, f.W);
                Texture2D tex = MapOf(baseColor, false);
                if (tex != null)
                {
                    mat.mainTexture = tex;
                }
            }
            MaterialChannel? metalRough = source.FindChannel("MetallicRoughness");
            if (metalRough.HasValue)
            {
                mat.SetFloat("_Metallic", metalRough.Value.GetFactor("MetallicFactor"));
                mat.SetFloat("_Smoothness", 1f - metalRough.Value.GetFactor("RoughnessFactor"));
                Texture2D tex = MetallicGlossOf(MapOf(metalRough, true));
                if (tex != null)
                {
                    mat.SetTexture("_MetallicGlossMap", tex);
                    mat.EnableKeyword("_METALLICSPECGLOSSMAP");
                }
            }
            SetDataMap(mat, source.FindChannel("Normal"), "NormalScale", "_BumpMap", "_BumpScale", "_NORMALMAP");
            SetDataMap(mat, source.FindChannel("Occlusion"), "OcclusionStrength", "_OcclusionMap", "_OcclusionStrength", "_OCCLUSIONMAP");
            MaterialChannel? emissive = source.FindChannel("Emissive");
            if (emissive.HasValue)
            {
                NVector4 e = emissive.Value.Color * emissive.Value.GetFactor("EmissiveStrength");
                Texture2D emissionMap = MapOf(emissive, false);
                mat.SetColor("_EmissionColor", new Color(e.X, e.Y, e.Z, 1f));
                if (emissionMap != null)
                {
                    mat.SetTexture("_EmissionMap", emissionMap);
                }
                if (emissionMap != null || e.X > 0f || e.Y > 0f || e.Z > 0f)
                {
                    mat.EnableKeyword("_EMISSION");
                }
            }
            materials[source.LogicalIndex] = mat;
            return mat;
        }

        /// <summary>Puts the channel's map (linear data) in the texture property, with its factor and keyword, when it has one.</summary>
        private void SetDataMap(Material mat, MaterialChannel? channel, string factor, string texture, string scale, string keyword)
        {
            Texture2D map = MapOf(channel, true);
            if (map != null)
            {
                mat.SetTexture(texture, map);
                mat.SetFloat(scale, channel.Value.GetFactor(factor));
                mat.EnableKeyword(keyword);
            }
        }

        /// <summary>The channel's texture when textures are imported; linear for data maps, sRGB for colours.</summary>
        private Texture2D MapOf(MaterialChannel? channel, bool linear)
        {
            return options.ImportTextures && channel.HasValue && channel.Value.Texture != null ? TextureFor(channel.Value.Texture, linear) : null;
        }

        /// <summary>glTF's metallic-roughness map (roughness G, metal B) with metal also in R and smoothness in A.</summary>
        private Texture2D MetallicGlossOf(Texture2D metalRough)
        {
            if (metalRough == null)
            {
                return null;
            }
            if (metallicGloss.TryGetValue(metalRough, out Texture2D cached))
            {
                return cached;
            }
            Color[] px = metalRough.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = new Color(px[i].b, px[i].g, px[i].b, 1f - px[i].g);
            }
            Texture2D tex = new Texture2D(metalRough.width, metalRough.height, TextureFormat.RGBA32, true, true) { name = metalRough.name };
            tex.SetPixels(px);
            tex.Apply();
            metallicGloss[metalRough] = tex;
            return tex;
        }

        private Texture2D TextureFor(SharpGLTF.Schema2.Texture source, bool linear)
        {
            if (textures.TryGetValue((source.LogicalIndex, linear), out Texture2D cached))
            {
                return cached;
            }
            SharpGLTF.Schema2.Image image = source.PrimaryImage;
            Texture2D tex = null;
            if (image != null && !image.Content.IsEmpty)
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                if (tex.LoadImage(image.Content.Content.ToArray()))
                {
                    tex.name = string.IsNullOrEmpty(image.Name) ? "Texture" + image.LogicalIndex : image.Name;
                }
                else
                {
                    Debug.LogWarning("[TriLib] Could not decode texture image " + image.LogicalIndex + " (" + image.Content.MimeType + ").");
                    tex = null;
                }
            }
            textures[(source.LogicalIndex, linear)] = tex;
            return tex;
        }

        /// <summary>Each glTF animation becomes a legacy clip on an Animation component on the root.</summary>
        private void AddLegacyClips(GameObject root)
        {
            Animation animation = null;
            foreach (SharpGLTF.Schema2.Animation source in model.LogicalAnimations)
            {
                AnimationClip clip = new AnimationClip
                {
                    name = string.IsNullOrEmpty(source.Name) ? "Take " + source.LogicalIndex : source.Name,
                    legacy = true
                };
                foreach (AnimationChannel channel in source.Channels)
                {
                    if (channel.TargetNode == null || !objects.TryGetValue(channel.TargetNode, out GameObject go))
                    {
                        continue;
                    }
                    string path = PathFrom(root.transform, go.transform);
                    switch (channel.TargetNodePath)
                    {
                        case PropertyPath.translation:
                            AddCurves(clip, path, "localPosition", Keys(channel.GetTranslationSampler()), v => new[] { -v.X, v.Y, v.Z });
                            break;
                        case PropertyPath.rotation:
                            AddCurves(clip, path, "localRotation", Keys(channel.GetRotationSampler()), q => new[] { q.X, -q.Y, -q.Z, q.W });
                            break;
                        case PropertyPath.scale:
                            AddCurves(clip, path, "localScale", Keys(channel.GetScaleSampler()), v => new[] { v.X, v.Y, v.Z });
                            break;
                    }
                }
                if (clip.empty)
                {
                    continue;
                }
                if (animation == null)
                {
                    animation = root.AddComponent<Animation>();
                    animation.clip = clip;
                }
                animation.AddClip(clip, clip.name);
            }
        }

        private static IEnumerable<(float Time, T Value)> Keys<T>(IAnimationSampler<T> sampler)
        {
            if (sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE)
            {
                foreach ((float Key, (T TangentIn, T Value, T TangentOut) Value) key in sampler.GetCubicKeys())
                {
                    yield return (key.Key, key.Value.Value);
                }
                yield break;
            }
            foreach ((float Key, T Value) key in sampler.GetLinearKeys())
            {
                yield return (key.Key, key.Value);
            }
        }

        private static void AddCurves<T>(AnimationClip clip, string path, string property, IEnumerable<(float Time, T Value)> keys, Func<T, float[]> parts)
        {
            string[] axes = { "x", "y", "z", "w" };
            AnimationCurve[] curves = null;
            foreach ((float Time, T Value) key in keys)
            {
                float[] values = parts(key.Value);
                if (curves == null)
                {
                    curves = new AnimationCurve[values.Length];
                    for (int i = 0; i < curves.Length; i++)
                    {
                        curves[i] = new AnimationCurve();
                    }
                }
                for (int i = 0; i < values.Length; i++)
                {
                    curves[i].AddKey(key.Time, values[i]);
                }
            }
            for (int i = 0; curves != null && i < curves.Length; i++)
            {
                clip.SetCurve(path, typeof(Transform), property + "." + axes[i], curves[i]);
            }
        }

        private static string PathFrom(Transform root, Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        private static Vector3 ToUnity(NVector3 v) => new Vector3(-v.X, v.Y, v.Z);

        private static Quaternion ToUnity(NQuaternion q) => new Quaternion(q.X, -q.Y, -q.Z, q.W);

        /// <summary>Numerics (row-vector) matrix to Unity's column-vector one, mirrored across X.</summary>
        private static Matrix4x4 ToUnity(NMatrix n)
        {
            Matrix4x4 m = new Matrix4x4(new Vector4(n.M11, n.M12, n.M13, n.M14), new Vector4(n.M21, n.M22, n.M23, n.M24),
                new Vector4(n.M31, n.M32, n.M33, n.M34), new Vector4(n.M41, n.M42, n.M43, n.M44));
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if ((r == 0) != (c == 0))
                    {
                        m[r, c] = -m[r, c];
                    }
                }
            }
            return m;
        }
    }
}
