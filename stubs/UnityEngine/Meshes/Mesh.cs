// Stand-in for the Unity engine (UnityEngine.Mesh): vertex channels, index buffer and submeshes kept on the CPU;
// bounds, normals and tangents are recomputed for real. No GPU upload.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Mesh data kept on the CPU. Getters return copies, as in Unity.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] pos = new Vector3[0];
        private Vector3[] nrm;
        private Vector4[] tan;
        private Color[] col;
        private readonly Vector4[][] uvs = new Vector4[8][];
        private BoneWeight[] weights;
        private Matrix4x4[] poses = new Matrix4x4[0];
        private int[] ib = new int[0];
        private readonly List<SubMeshDescriptor> subs = new List<SubMeshDescriptor>();
        private Bounds box;

        /// <summary>Bumped by every change of positions or indices; colliders rebuild their ray structure when it moves.</summary>
        internal int version;
        internal object physicsCache;

        public Mesh()
        {
        }

        /// <summary>
        /// Only stored here: the stub never applies the 16-bit limit, unlike Unity, which rejects
        /// more than 65535 vertices with an error while the format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Fixed at true in this stub, unlike Unity, where it turns false once UploadMeshData(true)
        /// has released the CPU copy and later reads of the data fail.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => pos.Length;
        public Bounds bounds { get => box; set => box = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])pos.Clone();
            set => SetPositions(value ?? new Vector3[0]);
        }

        public Vector3[] normals { get => Copy(nrm); set => nrm = Channel(value, nrm, "normals"); }
        public Vector4[] tangents { get => Copy(tan); set => tan = Channel(value, tan, "tangents"); }
        public Color[] colors { get => Copy(col); set => col = Channel(value, col, "colors"); }

        public Color32[] colors32
        {
            get => col == null ? new Color32[0] : Array.ConvertAll(col, c => (Color32)c);
            set => col = Channel(value == null ? null : Array.ConvertAll(value, c => (Color)c), col, "colors");
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV(3, value); }
        public Vector2[] uv5 { get => GetUV2(4); set => SetUV(4, value); }
        public Vector2[] uv6 { get => GetUV2(5); set => SetUV(5, value); }
        public Vector2[] uv7 { get => GetUV2(6); set => SetUV(6, value); }
        public Vector2[] uv8 { get => GetUV2(7); set => SetUV(7, value); }

        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Channel(value, weights, "bone weights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public int bindposeCount => poses.Length;

        /// <summary>Triangles of every triangle submesh, in submesh order; setting makes one submesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int s = 0; s < subs.Count; s++)
                {
                    if (subs[s].topology == MeshTopology.Triangles)
                    {
                        all.AddRange(GetIndices(s));
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0)
                {
                    return;
                }
                List<int[]> keep = new List<int[]>();
                List<MeshTopology> topo = new List<MeshTopology>();
                for (int s = 0; s < value; s++)
                {
                    keep.Add(s < subs.Count ? RawIndices(s) : new int[0]);
                    topo.Add(s < subs.Count ? subs[s].topology : MeshTopology.Triangles);
                }
                Rebuild(keep, topo);
            }
        }

        internal int[] IndexBuffer => ib;
        internal SubMeshDescriptor Sub(int s) => subs[s];
        internal Vector3[] PositionsRaw => pos;
        internal Vector3[] NormalsRaw => nrm;
        internal Vector4[] TangentsRaw => tan;
        internal Vector4[] UVRaw(int channel) => uvs[channel];
        internal BoneWeight[] WeightsRaw => weights;
        internal Matrix4x4[] BindposesRaw => poses;

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            pos = new Vector3[0];
            nrm = null;
            tan = null;
            col = null;
            weights = null;
            for (int i = 0; i < 8; i++)
            {
                uvs[i] = null;
            }
            ib = new int[0];
            subs.Clear();
            box = default(Bounds);
            version++;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) => SetUVRaw(channel, uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v));
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) => SetUVRaw(channel, Copy(uvs));
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVRaw(channel, uvs?.ToArray());

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            Vector4[] src = channel >= 0 && channel < 8 ? this.uvs[channel] : null;
            if (src != null)
            {
                foreach (Vector4 v in src)
                {
                    uvs.Add(new Vector2(v.x, v.y));
                }
            }
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            Vector4[] src = channel >= 0 && channel < 8 ? this.uvs[channel] : null;
            if (src != null)
            {
                foreach (Vector4 v in src)
                {
                    uvs.Add(new Vector3(v.x, v.y, v.z));
                }
            }
        }

        public void GetUVs(int channel, List<Vector4> uvs) => Fill(uvs, channel >= 0 && channel < 8 ? this.uvs[channel] : null);

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return pos.Length > 0;
                case VertexAttribute.Normal: return nrm != null;
                case VertexAttribute.Tangent: return tan != null;
                case VertexAttribute.Color: return col != null;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return weights != null;
                default: return uvs[attr - VertexAttribute.TexCoord0] != null;
            }
        }

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);

        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            if (!CheckSub(submesh) || subs[submesh].topology != MeshTopology.Triangles)
            {
                return new int[0];
            }
            return GetIndices(submesh, applyBaseVertex);
        }

        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true) =>
            Fill(triangles, GetTriangles(submesh, applyBaseVertex));

        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true) =>
            Fill(indices, GetIndices(submesh, applyBaseVertex));

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);

        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            if (!CheckSub(submesh))
            {
                return new int[0];
            }
            int[] r = RawIndices(submesh);
            int bv = applyBaseVertex ? subs[submesh].baseVertex : 0;
            if (bv != 0)
            {
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] += bv;
                }
            }
            return r;
        }

        public uint GetIndexCount(int submesh) => CheckSub(submesh) ? (uint)subs[submesh].indexCount : 0u;
        public MeshTopology GetTopology(int submesh) => CheckSub(submesh) ? subs[submesh].topology : MeshTopology.Triangles;
        public SubMeshDescriptor GetSubMesh(int index) => CheckSub(index) ? subs[index] : default(SubMeshDescriptor);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        /// <summary>Replaces one submesh's indices; the index buffer is laid out again in submesh order.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= Math.Max(1, subs.Count))
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            indices = indices ?? new int[0];
            foreach (int i in indices)
            {
                if (i + baseVertex < 0 || i + baseVertex >= pos.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + pos.Length);
                    return;
                }
            }
            List<int[]> parts = new List<int[]>();
            List<MeshTopology> topo = new List<MeshTopology>();
            for (int s = 0; s < Math.Max(1, subs.Count); s++)
            {
                parts.Add(s == submesh ? (int[])indices.Clone() : RawIndices(s));
                topo.Add(s == submesh ? topology : subs[s].topology);
            }
            Rebuild(parts, topo);
            SubMeshDescriptor d = subs[submesh];
            d.baseVertex = baseVertex;
            subs[submesh] = d;
            FitSub(submesh);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>Sets a submesh's range of the existing index buffer.</summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= subs.Count || desc.indexStart < 0 || desc.indexStart + desc.indexCount > ib.Length)
            {
                Debug.LogError("SetSubMesh: index or range out of bounds.");
                return;
            }
            subs[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                FitSub(index);
            }
            version++;
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);

        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            box = BoundsOf(pos, 0, pos.Length);
            for (int s = 0; s < subs.Count; s++)
            {
                FitSub(s);
            }
        }

        /// <summary>Smooth normals: area-weighted face normals summed per shared vertex index.</summary>
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            Vector3[] n = new Vector3[pos.Length];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 f = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            });
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            nrm = n;
        }

        /// <summary>Per-triangle tangent accumulation from uv0, orthogonalised to the normal; handedness in w.</summary>
        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);

        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            Vector4[] uv0 = uvs[0];
            if (nrm == null || uv0 == null)
            {
                return;
            }
            Vector3[] ts = new Vector3[pos.Length];
            Vector3[] bs = new Vector3[pos.Length];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 e1 = pos[b] - pos[a], e2 = pos[c] - pos[a];
                float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                float det = s1 * t2 - s2 * t1;
                if (Math.Abs(det) < 1e-12f)
                {
                    return;
                }
                float r = 1f / det;
                Vector3 sd = (e1 * t2 - e2 * t1) * r;
                Vector3 td = (e2 * s1 - e1 * s2) * r;
                ts[a] += sd; ts[b] += sd; ts[c] += sd;
                bs[a] += td; bs[b] += td; bs[c] += td;
            });
            Vector4[] result = new Vector4[pos.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = nrm[i];
                Vector3 t = ts[i] - n * Vector3.Dot(n, ts[i]);
                if (t.sqrMagnitude < 1e-20f)
                {
                    t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bs[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tan = result;
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// An empty body: data stays on the CPU and readable even when markNoLongerReadable is
        /// true, unlike Unity, which frees the CPU copy so that later reads of vertices or indices
        /// fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        /// <summary>A full copy, as MeshFilter.mesh makes.</summary>
        internal Mesh Duplicate(string newName)
        {
            Mesh m = new Mesh();
            m.Assign(this);
            m.name = newName;
            return m;
        }

        /// <summary>Replaces all data with a copy of src's.</summary>
        internal void Assign(Mesh src)
        {
            pos = (Vector3[])src.pos.Clone();
            nrm = (Vector3[])src.nrm?.Clone();
            tan = (Vector4[])src.tan?.Clone();
            col = (Color[])src.col?.Clone();
            for (int i = 0; i < 8; i++)
            {
                uvs[i] = (Vector4[])src.uvs[i]?.Clone();
            }
            weights = (BoneWeight[])src.weights?.Clone();
            poses = (Matrix4x4[])src.poses.Clone();
            ib = (int[])src.ib.Clone();
            subs.Clear();
            subs.AddRange(src.subs);
            box = src.box;
            indexFormat = src.indexFormat;
            version++;
        }

        /// <summary>Calls back with the vertex indices (base vertex applied) of every triangle of triangle submeshes.</summary>
        internal void ForEachTriangle(Action<int, int, int> visit)
        {
            foreach (SubMeshDescriptor d in subs)
            {
                if (d.topology != MeshTopology.Triangles)
                {
                    continue;
                }
                for (int i = d.indexStart; i + 2 < d.indexStart + d.indexCount; i += 3)
                {
                    int a = ib[i] + d.baseVertex, b = ib[i + 1] + d.baseVertex, c = ib[i + 2] + d.baseVertex;
                    if ((uint)a < (uint)pos.Length && (uint)b < (uint)pos.Length && (uint)c < (uint)pos.Length)
                    {
                        visit(a, b, c);
                    }
                }
            }
        }

        internal void SetSkinned(Vector3[] p, Vector3[] n, Vector4[] t)
        {
            pos = p;
            nrm = n;
            tan = t;
            weights = null;
            poses = new Matrix4x4[0];
            version++;
            RecalculateBounds();
        }

        private void SetPositions(Vector3[] v)
        {
            int n = v.Length;
            // A shorter array is taken even when the index buffer still refers to vertices past
            // its end, unlike Unity, which refuses it with an error; here those indices are only
            // skipped later by ForEachTriangle and FitSub.
            if (n != pos.Length)
            {
                Resize(ref nrm, n);
                Resize(ref tan, n);
                Resize(ref col, n);
                Resize(ref weights, n);
                for (int i = 0; i < 8; i++)
                {
                    Resize(ref uvs[i], n);
                }
            }
            pos = (Vector3[])v.Clone();
            box = BoundsOf(pos, 0, pos.Length);
            version++;
        }

        private T[] Channel<T>(T[] v, T[] current, string what)
        {
            if (v == null || v.Length == 0)
            {
                return null;
            }
            if (v.Length != pos.Length)
            {
                Debug.LogError("Mesh.set " + what + ": the supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return (T[])v.Clone();
        }

        private void SetUV(int channel, Vector2[] v) =>
            SetUVRaw(channel, v == null ? null : Array.ConvertAll(v, p => new Vector4(p.x, p.y, 0f, 0f)));

        private void SetUVRaw(int channel, Vector4[] v)
        {
            if (channel < 0 || channel > 7)
            {
                Debug.LogError("The uv channel index must be between 0 and 7.");
                return;
            }
            if (v != null && v.Length > 0 && v.Length != pos.Length)
            {
                Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            uvs[channel] = v == null || v.Length == 0 ? null : v;
        }

        private Vector2[] GetUV2(int channel)
        {
            Vector4[] src = uvs[channel];
            return src == null ? new Vector2[0] : Array.ConvertAll(src, v => new Vector2(v.x, v.y));
        }

        private bool CheckSub(int s)
        {
            if (s >= 0 && s < subs.Count)
            {
                return true;
            }
            Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
            return false;
        }

        private int[] RawIndices(int s)
        {
            if (s >= subs.Count)
            {
                return new int[0];
            }
            int[] r = new int[subs[s].indexCount];
            Array.Copy(ib, subs[s].indexStart, r, 0, r.Length);
            return r;
        }

        private void Rebuild(List<int[]> parts, List<MeshTopology> topo)
        {
            int total = 0;
            foreach (int[] p in parts)
            {
                total += p.Length;
            }
            int[] nb = new int[total];
            List<SubMeshDescriptor> old = new List<SubMeshDescriptor>(subs);
            subs.Clear();
            int at = 0;
            for (int s = 0; s < parts.Count; s++)
            {
                Array.Copy(parts[s], 0, nb, at, parts[s].Length);
                SubMeshDescriptor d = s < old.Count ? old[s] : new SubMeshDescriptor();
                d.indexStart = at;
                d.indexCount = parts[s].Length;
                d.topology = topo[s];
                subs.Add(d);
                at += parts[s].Length;
            }
            ib = nb;
            version++;
        }

        private void FitSub(int s)
        {
            SubMeshDescriptor d = subs[s];
            int lo = int.MaxValue, hi = -1;
            for (int i = d.indexStart; i < d.indexStart + d.indexCount; i++)
            {
                lo = Math.Min(lo, ib[i] + d.baseVertex);
                hi = Math.Max(hi, ib[i] + d.baseVertex);
            }
            d.firstVertex = hi < 0 ? 0 : lo;
            d.vertexCount = hi < 0 ? 0 : hi - lo + 1;
            Bounds b = new Bounds();
            bool any = false;
            for (int i = d.indexStart; i < d.indexStart + d.indexCount; i++)
            {
                int v = ib[i] + d.baseVertex;
                if (v < 0 || v >= pos.Length)
                {
                    continue;
                }
                if (any)
                {
                    b.Encapsulate(pos[v]);
                }
                else
                {
                    b = new Bounds(pos[v], Vector3.zero);
                    any = true;
                }
            }
            d.bounds = b;
            subs[s] = d;
        }

        private static Bounds BoundsOf(Vector3[] p, int start, int count)
        {
            if (count == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            Vector3 lo = p[start], hi = p[start];
            for (int i = start + 1; i < start + count; i++)
            {
                lo = Vector3.Min(lo, p[i]);
                hi = Vector3.Max(hi, p[i]);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        private static void Resize<T>(ref T[] a, int n)
        {
            if (a != null)
            {
                Array.Resize(ref a, n);
            }
        }

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        private static void Fill<T>(List<T> list, T[] src)
        {
            list.Clear();
            if (src != null)
            {
                list.AddRange(src);
            }
        }
    }
}
