using System;
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Turns a photo into a relief mesh: a grid of <see cref="tessellation"/> vertices along the
    /// photo's longer edge, lifted by the photo's height map (from a depth map when one is given
    /// or the depth model runs, else from the photo's shading), and loads it as the model to paint.
    /// The grid is row-major (y * width + x, row 0 at the photo's bottom) with the relief towards
    /// +z in 0..1; the live depth is the root's z scale, so <see cref="SetDepth"/> needs no rebuild.
    /// </summary>
    public class PhotoMeshBuilder : MonoBehaviour
    {
        [Tooltip("Loads the built mesh as the current model.")]
        public AppManager appManager;
        [Tooltip("The paint engine; takes the paint canvas size of the new model.")]
        public PaintEngine paintEngine;
        [Tooltip("Optional depth network; used when the settings' depth mode is 'model'.")]
        public PhotoDepthModel depthModel;
        [Tooltip("The photo the mesh is built from.")]
        public Texture2D sourcePhoto;
        [Tooltip("The photo settings whose height section shapes the relief; depthMap, when set, is the depth used.")]
        public PhotoParams parameters = PhotoParams.AppDefault();
        [Tooltip("Vertices along the photo's longer edge.")]
        public int tessellation = 256;
        [Tooltip("Paint canvas size of the built model.")]
        public int paintResolution = 2048;
        [Tooltip("Relief depth 0..1; the mesh's depth is this times maxDepth.")]
        public float displacement = 0.3f;
        [Tooltip("Depth, in photo heights, at displacement 1.")]
        public float maxDepth = 0.5f;
        [Tooltip("Swap high and low.")]
        public bool invertHeight;
        [Tooltip("Grid cells over which the relief fades to flat at the border (0 = off).")]
        public int borderFlattenCells = 2;
        [Tooltip("Relief rises from the lowest point only, instead of both ways around the middle.")]
        public bool oneSidedRelief = true;
        [Tooltip("Drop triangles that would be stretched across a depth jump.")]
        public bool cutStretchedTriangles;
        [Tooltip("Depth-to-run slope above which an edge counts as stretched.")]
        public float stretchCutSlope = PhotoMeshStretchCut.DefaultSlope;
        [Tooltip("The depth (0..1 slider) stretch is judged at.")]
        public float stretchCutReferenceHeight = 0.5f;
        [Tooltip("Preset applied when a photo is loaded, relative to StreamingAssets.")]
        public string autoPresetPath = "PhotoPresets/Default.pbrpreset.json";

        public int lastCutTriangles { get; private set; }
        public int lastTotalTriangles { get; private set; }
        public int lastGridWidth { get; private set; }
        public int lastGridHeight { get; private set; }

        /// <summary>Raised after a build loaded its mesh.</summary>
        public event Action OnBuilt;

        GameObject lastRoot;
        Mesh lastMesh;

        public bool HasMesh() { return lastRoot != null && lastMesh != null; }
        public Mesh GetLastMesh() { return lastMesh; }
        public GameObject GetLastRoot() { return lastRoot; }

        /// <summary>The mesh's z scale: displacement times maxDepth, never quite 0.</summary>
        public float GetEffectiveDepthScale()
        {
            return Mathf.Max(1e-4f, Mathf.Clamp01(displacement) * maxDepth);
        }

        /// <summary>Sets the relief depth (0..1) on the built mesh at once.</summary>
        public void SetDepth(float value)
        {
            displacement = Mathf.Clamp01(value);
            if (lastRoot != null) lastRoot.transform.localScale = new Vector3(1f, 1f, GetEffectiveDepthScale());
        }

        /// <summary>Longest edge the height map is worked out at, so the relief does not change with the tessellation.</summary>
        const int MinHeightSize = 256;

        /// <summary>Grid size with <paramref name="n"/> vertices along the photo's longer edge (0 x 0 with no photo).</summary>
        void GridSize(int n, out int gw, out int gh)
        {
            gw = gh = 0;
            if (sourcePhoto == null) return;
            n = Mathf.Max(2, n);
            int w = sourcePhoto.width, h = sourcePhoto.height;
            gw = w >= h ? n : Mathf.Max(2, Mathf.RoundToInt(n * (float)w / h));
            gh = h >= w ? n : Mathf.Max(2, Mathf.RoundToInt(n * (float)h / w));
        }

        public int PredictedVertexCount()
        {
            GridSize(tessellation, out int gw, out int gh);
            return gw * gh;
        }

        /// <summary>Applies the auto preset to <see cref="parameters"/> when the file exists; otherwise leaves them.</summary>
        public void TryLoadAutoPreset()
        {
            if (string.IsNullOrEmpty(autoPresetPath)) return;
            string path = System.IO.Path.Combine(Application.streamingAssetsPath, autoPresetPath);
            if (!System.IO.File.Exists(path)) return;
            if (parameters == null) parameters = PhotoParams.AppDefault();
            if (!PhotoPresetIO.ApplyPresetJson(System.IO.File.ReadAllText(path), parameters, out string error))
                Debug.LogWarning("[PhotoMesh] auto preset not applied: " + error);
        }

        public void Build()
        {
            if (sourcePhoto == null) { Debug.LogWarning("[PhotoMesh] no photo to build from."); return; }
            if (parameters == null) parameters = PhotoParams.AppDefault();
            GridSize(tessellation, out int gw, out int gh);
            float[] relief = Relief(gw, gh);
            Mesh mesh = BuildMesh(relief, gw, gh, (float)sourcePhoto.width / sourcePhoto.height);

            var root = new GameObject("Photo Mesh");
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material material = QuadMeshFactory.BuildMaterial();
            material.mainTexture = sourcePhoto;
            root.AddComponent<MeshRenderer>().sharedMaterial = material;
            root.AddComponent<MeshCollider>().sharedMesh = mesh;
            if (lastRoot != null && lastRoot != root) Destroy(lastRoot);
            lastRoot = root;
            lastMesh = mesh;
            lastGridWidth = gw;
            lastGridHeight = gh;
            SetDepth(displacement);

            if (paintEngine != null) paintEngine.paintResolutionOverride = paintResolution;
            if (appManager != null) appManager.LoadRebuiltModel(root, "");
            Debug.Log("[PhotoMesh] " + gw + "x" + gh + " grid -> " + mesh.vertexCount + " vertices, "
                + (lastTotalTriangles - lastCutTriangles) + " of " + lastTotalTriangles + " triangles kept.");
            OnBuilt?.Invoke();
        }

        /// <summary>The relief (0..1 per grid vertex, row 0 at the bottom) from the photo's height map.</summary>
        float[] Relief(int gw, int gh)
        {
            GridSize(Mathf.Max(tessellation, MinHeightSize), out int hw, out int hh);
            PhotoImageGray height = Resample(HeightMap(hw, hh), gw, gh);
            float baseline = oneSidedRelief ? PhotoMeshBaseline.Measure(height) : PhotoMeshBaseline.Centred;
            if (invertHeight) baseline = oneSidedRelief ? 1f - MaxOf(height) : baseline;
            float bu = borderFlattenCells > 0 ? PhotoMeshBorderFlatten.WidthFromCells(borderFlattenCells, gw) : 0f;
            float bv = borderFlattenCells > 0 ? PhotoMeshBorderFlatten.WidthFromCells(borderFlattenCells, gh) : 0f;
            var z = new float[gw * gh];
            for (int y = 0; y < gh; y++)
            for (int x = 0; x < gw; x++)
            {
                float v = Mathf.Clamp01(height.data[(gh - 1 - y) * gw + x]);
                if (invertHeight) v = 1f - v;
                float r = v - baseline;
                if (borderFlattenCells > 0) r *= PhotoMeshBorderFlatten.Factor(x / (gw - 1f), y / (gh - 1f), bu, bv);
                z[y * gw + x] = r;
            }
            return z;
        }

        /// <summary>The photo's height map at <paramref name="gw"/> x <paramref name="gh"/> (top row first).</summary>
        PhotoImageGray HeightMap(int gw, int gh)
        {
            var img = new PhotoImageRGBA(gw, gh);
            for (int y = 0; y < gh; y++)
            for (int x = 0; x < gw; x++)
            {
                Color c = sourcePhoto.GetPixelBilinear(x / (gw - 1f), 1f - y / (gh - 1f));
                int i = (y * gw + x) * 4;
                img.data[i] = c.r; img.data[i + 1] = c.g; img.data[i + 2] = c.b; img.data[i + 3] = c.a;
            }
            PhotoImageGray depth = parameters.depthMap != null ? Resample(parameters.depthMap, gw, gh)
                : depthModel != null ? depthModel.Infer(img, parameters.depth) : null;
            return PhotoHeight.GenerateHeight(img, parameters.height, PhotoMatte.SubjectMatte(img, parameters.matte), depth);
        }

        static float MaxOf(PhotoImageGray g)
        {
            float m = 0f;
            foreach (float v in g.data) m = Mathf.Max(m, Mathf.Clamp01(v));
            return m;
        }

        /// <summary>Bilinear resample of a top-down grey image to <paramref name="w"/> x <paramref name="h"/>.</summary>
        static PhotoImageGray Resample(PhotoImageGray src, int w, int h)
        {
            if (src.w == w && src.h == h) return src;
            var dst = new PhotoImageGray(w, h);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float fx = x * (src.w - 1f) / Mathf.Max(1, w - 1), fy = y * (src.h - 1f) / Mathf.Max(1, h - 1);
                int x0 = (int)fx, y0 = (int)fy, x1 = Mathf.Min(x0 + 1, src.w - 1), y1 = Mathf.Min(y0 + 1, src.h - 1);
                float tx = fx - x0, ty = fy - y0;
                float top = Mathf.Lerp(src.data[y0 * src.w + x0], src.data[y0 * src.w + x1], tx);
                float bottom = Mathf.Lerp(src.data[y1 * src.w + x0], src.data[y1 * src.w + x1], tx);
                dst.data[y * w + x] = Mathf.Lerp(top, bottom, ty);
            }
            return dst;
        }

        /// <summary>
        /// The front sheet: x runs from the photo's left (+x) to right (-x) so it reads unmirrored
        /// from +z, y from bottom to top, z the relief; stretched triangles are dropped when asked.
        /// </summary>
        Mesh BuildMesh(float[] z, int gw, int gh, float aspect)
        {
            var v = new Vector3[gw * gh];
            var uv = new Vector2[gw * gh];
            for (int y = 0; y < gh; y++)
            for (int x = 0; x < gw; x++)
            {
                float u = x / (gw - 1f), t = y / (gh - 1f);
                v[y * gw + x] = new Vector3((0.5f - u) * aspect, t - 0.5f, z[y * gw + x]);
                uv[y * gw + x] = new Vector2(u, t);
            }
            float runX = aspect / (gw - 1f), runY = 1f / (gh - 1f), runD = Mathf.Sqrt(runX * runX + runY * runY);
            float refScale = Mathf.Clamp01(stretchCutReferenceHeight) * maxDepth;
            var tris = new System.Collections.Generic.List<int>((gw - 1) * (gh - 1) * 6);
            int total = 0, cut = 0;
            for (int y = 0; y < gh - 1; y++)
            for (int x = 0; x < gw - 1; x++)
            {
                int a = y * gw + x, b = a + 1, c = a + gw, d = c + 1;
                total += 2;
                if (!cutStretchedTriangles || !PhotoMeshStretchCut.TriangleIsStretched(z[a], z[c], z[b], runY, runD, runX, refScale, stretchCutSlope))
                { tris.Add(a); tris.Add(c); tris.Add(b); }
                else cut++;
                if (!cutStretchedTriangles || !PhotoMeshStretchCut.TriangleIsStretched(z[b], z[c], z[d], runD, runX, runY, refScale, stretchCutSlope))
                { tris.Add(b); tris.Add(c); tris.Add(d); }
                else cut++;
            }
            lastTotalTriangles = total;
            lastCutTriangles = cut;
            var mesh = new Mesh { name = "PhotoMesh" };
            if (v.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
