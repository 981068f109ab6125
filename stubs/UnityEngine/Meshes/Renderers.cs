// Stand-in for the Unity engine (MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, LODGroup):
// values are kept, bounds are computed, skinned meshes bake for real on the CPU. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        private Mesh instance;

        public Mesh sharedMesh { get; set; }

        /// <summary>This filter's own copy of the mesh, made on first access (a new mesh when none is assigned).</summary>
        public Mesh mesh
        {
            get
            {
                Mesh shared = sharedMesh;
                if (shared == null)
                {
                    instance = sharedMesh = new Mesh();
                }
                else if (!ReferenceEquals(shared, instance))
                {
                    instance = sharedMesh = shared.Duplicate(shared.name + " Instance");
                }
                return instance;
            }
            set => sharedMesh = value;
        }
    }

    /// <summary>Base of the renderers: materials, shadow settings and world bounds.</summary>
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private readonly HashSet<Material> instances = new HashSet<Material>();
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>No cameras cull here: an enabled renderer on an active GameObject counts as visible.</summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0)
                {
                    mats = new Material[1];
                }
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>This renderer's own copy of the first material, made on first access.</summary>
        public Material material
        {
            get => Instance(0);
            set => sharedMaterial = value;
        }

        /// <summary>This renderer's own copies of all materials.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>World-space box around what the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalDrawBounds(out Matrix4x4 m);
                return local.HasValue ? BoundsMath.ToWorld(local.Value, m) : new Bounds(transform.position, Vector3.zero);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = block ?? new MaterialPropertyBlock();
            properties.CopyTo(block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            (block ?? new MaterialPropertyBlock()).CopyTo(properties);
        }

        /// <summary>The drawn content's box in its own space and the matrix to world; null when nothing is drawn.</summary>
        internal virtual Bounds? LocalDrawBounds(out Matrix4x4 toWorld)
        {
            toWorld = transform.localToWorldMatrix;
            return null;
        }

        private Material Instance(int i)
        {
            if (i >= mats.Length || mats[i] == null)
            {
                return null;
            }
            if (!instances.Contains(mats[i]))
            {
                Material copy = new Material(mats[i]);
                copy.name = mats[i].name + " (Instance)";
                mats[i] = copy;
                instances.Add(copy);
            }
            return mats[i];
        }
    }

    /// <summary>Draws the MeshFilter's mesh (nothing is drawn here).</summary>
    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalDrawBounds(out Matrix4x4 toWorld)
        {
            toWorld = transform.localToWorldMatrix;
            MeshFilter f = GetComponent<MeshFilter>();
            Mesh m = f != null ? f.sharedMesh : null;
            return m != null ? m.bounds : (Bounds?)null;
        }
    }

    /// <summary>Renderer of a mesh deformed by bones; BakeMesh computes the deformed mesh on the CPU.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? local;
        private Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        /// <summary>Box relative to the root bone (or this transform); the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => local ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds));
            set => local = value;
        }

        /// <summary>Blend shapes are not kept, so every weight is 0.</summary>
        public float GetBlendShapeWeight(int index) => 0f;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Writes the mesh as the bones pose it, relative to this renderer's transform: with useScale the full
        /// world-to-local matrix (the result fits this transform), without it position and rotation only.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            Mesh src = sharedMesh;
            if (src == null)
            {
                mesh.Clear();
                return;
            }
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] p = src.PositionsRaw, n = src.NormalsRaw;
            Vector4[] t = src.TangentsRaw;
            BoneWeight[] w = src.WeightsRaw;
            Matrix4x4[] bind = src.BindposesRaw;
            Matrix4x4 self = toLocal * transform.localToWorldMatrix;
            Matrix4x4[] skin = new Matrix4x4[boneList.Length];
            for (int b = 0; b < skin.Length; b++)
            {
                skin[b] = boneList[b] == null ? self : toLocal * boneList[b].localToWorldMatrix * (b < bind.Length ? bind[b] : Matrix4x4.identity);
            }
            Vector3[] op = new Vector3[p.Length];
            Vector3[] on = n == null ? null : new Vector3[p.Length];
            Vector4[] ot = t == null ? null : new Vector4[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                Matrix4x4 s = w == null || skin.Length == 0 ? self : Blend(w[i], skin);
                op[i] = s.MultiplyPoint3x4(p[i]);
                if (on != null)
                {
                    on[i] = s.MultiplyVector(n[i]).normalized;
                }
                if (ot != null)
                {
                    Vector3 d = s.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z)).normalized;
                    ot[i] = new Vector4(d.x, d.y, d.z, t[i].w);
                }
            }
            mesh.Assign(src);
            mesh.SetSkinned(op, on, ot);
        }

        internal override Bounds? LocalDrawBounds(out Matrix4x4 toWorld)
        {
            toWorld = (rootBone != null ? rootBone : transform).localToWorldMatrix;
            return sharedMesh != null || local.HasValue ? localBounds : (Bounds?)null;
        }

        private static Matrix4x4 Blend(BoneWeight bw, Matrix4x4[] skin)
        {
            Matrix4x4 r = new Matrix4x4();
            Add(ref r, skin, bw.boneIndex0, bw.weight0);
            Add(ref r, skin, bw.boneIndex1, bw.weight1);
            Add(ref r, skin, bw.boneIndex2, bw.weight2);
            Add(ref r, skin, bw.boneIndex3, bw.weight3);
            return r;
        }

        private static void Add(ref Matrix4x4 r, Matrix4x4[] skin, int bone, float weight)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length)
            {
                return;
            }
            for (int k = 0; k < 16; k++)
            {
                r[k] += skin[bone][k] * weight;
            }
        }
    }

    /// <summary>How a line's quads face.</summary>
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1,
    }

    /// <summary>How a texture maps along a line.</summary>
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3,
    }

    /// <summary>Line through a list of points; the points and style are kept.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        internal override Bounds? LocalDrawBounds(out Matrix4x4 toWorld)
        {
            toWorld = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            if (points.Length == 0)
            {
                return null;
            }
            Bounds b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points)
            {
                b.Encapsulate(p);
            }
            b.Expand(Math.Max(startWidth, endWidth));
            return b;
        }
    }

    /// <summary>One level of detail: the renderers shown below a screen-height fraction.</summary>
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    /// <summary>Levels of detail of a model: the levels it was given, highest detail first.</summary>
    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods) => _lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
    }
}
