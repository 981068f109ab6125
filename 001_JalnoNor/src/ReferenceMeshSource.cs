using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Rasterises a hi-poly reference model into a submesh atlas that the paint brush
/// can sample on the user's low-poly mesh.
///
/// Each submesh's base texture is blitted into its own atlas cell, and the
/// reference triangles are staged with atlas UVs so the brush can look up a
/// colour by position.
/// </summary>
public class ReferenceMeshSource : MonoBehaviour
{
    // The atlas is sized from the largest source part rather than fixed, and
    // capped here.
    public int maxAtlasSize = 4096;
    /// <summary>
    /// Counted in atlas texels on each side of every cell. BuildAtlas turns it into UV, e.g. 4 /
    /// 2048 ≈ 0.00195.
    /// </summary>
    public int atlasPadding = 4;
    // On: follow the platform's UV origin instead of flipAtlasV as set.
    public bool flipAtlasVAuto = true;
    /// <summary>
    /// Read only when flipAtlasVAuto is off, or after it has been resolved.
    /// </summary>
    public bool flipAtlasV;

    // Read once, then flipAtlasV answers. Resolved in Awake() and again on
    // demand, so the answer is right even if asked before Awake() ran.
    public bool flipAtlasVResolved;

    void Awake()
    {
        EnsureFlipResolved();
    }

    public void EnsureFlipResolved()
    {
        // Runs once. Turning flipAtlasVAuto on later does not re-read the platform unless
        // flipAtlasVResolved is cleared.
        if (flipAtlasVResolved) return;
        flipAtlasVResolved = true;
        if (flipAtlasVAuto) flipAtlasV = SystemInfo.graphicsUVStartsAtTop;
    }

    // Whether to build the surface triangle index as soon as the assembly
    // loads. Off by default: the paint raycast builds it lazily on first hit
    // instead.
    public bool buildIndexOnLoad;

    // The extracted surfaces kept before the index build, so a deferred build
    // never has to re-bake the mesh. All null after a Release.
    List<Vector3> pendingPositions;
    List<Vector2> pendingUvs;
    List<int> pendingParts;

    // Surface index built from the imported geometry.
    public SurfaceTriangleIndex index;
    public bool built;
    public int partCount;
    public int triangleCount;
    public int atlasSize;
    public int atlasCells;

    // One slot per atlas cell, in row-major order by part index.
    List<Texture> partTextures = new List<Texture>();
    List<Rect> partRects = new List<Rect>();
    public RenderTexture atlas;

    public Bounds worldBounds;
    public float lastCellOccupancy;
    public string lastReport = "";

    Material blitMaterial;

    /// <summary>
    /// Runs the index build now if the assembly was loaded without it. A no-op
    /// when the index is already built or when the surface data was released.
    /// </summary>
    public bool BuildIndex()
    {
        // An index that is already built is kept as it is. The pending lists are not freed after a
        // build.
        if (index != null && index.isBuilt) return true;
        if (pendingPositions == null || pendingParts == null || pendingParts.Count == 0) return false;

        if (index == null) index = gameObject.AddComponent<SurfaceTriangleIndex>();
        // The cube root of the triangle count, kept to 32..256. For example, 1,000,000 triangles
        // gives 100 cells per axis, while 1,000 triangles gives 10, which is raised to 32.
        int res = Mathf.RoundToInt(Mathf.Pow(Mathf.Max(1, triangleCount), 1f / 3f));
        index.gridResolution = Mathf.Clamp(res, 32, 256);
        index.Build(pendingPositions, pendingUvs, pendingParts);
        // The average number of triangles in each occupied cell. The log reports it as a measure
        // of grid density.
        lastCellOccupancy = index.occupiedCells > 0
            ? (float)index.triangleCount / index.occupiedCells
            : 0f;
        Debug.Log("[ReferenceMeshSource] Surface index built: grid " + index.gridResolution +
            ", " + index.occupiedCells + " cells, " +
            lastCellOccupancy.ToString("0.0") + " tris per cell");
        return index.isBuilt;
    }

    void EnsureLists()
    {
        if (partTextures == null) partTextures = new List<Texture>();
        if (partRects == null) partRects = new List<Rect>();
    }

    public bool IsReady()
    {
        return built && atlas != null;
    }

    public Bounds WorldBounds()
    {
        return worldBounds;
    }

    public int PartCount()
    {
        return partCount;
    }

    public Rect PartRect(int part)
    {
        EnsureLists();
        // An unknown part maps to the whole 0..1 square instead of throwing.
        if (part < 0 || part >= partRects.Count) return new Rect(0f, 0f, 1f, 1f);
        return partRects[part];
    }

    public Texture TextureForPart(int part)
    {
        EnsureLists();
        if (part < 0 || part >= partTextures.Count) return null;
        return partTextures[part];
    }

    /// <summary>
    /// Finds the reference surface triangle nearest to <paramref name="worldPos"/>
    /// and returns the atlas UV at that point, plus which part it belongs to.
    ///
    /// This is the bridge between the two models' differing UV maps. The user
    /// decides the position on their own mesh; the reference surface is reached
    /// by spatial query, so any number of that model's submeshes is reached the
    /// same way.
    /// </summary>
    public bool FindSourceUV(Vector3 worldPos, Vector3 worldNormal,
        float maxDistance, float minNormalDot,
        out Vector2 uv, out int part)
    {
        uv = Vector2.zero;
        part = -1;
        if (!IsReady()) return false;
        if (index == null || !index.isBuilt)
        {
            // Built on first use.
            if (!BuildIndex()) return false;
        }
        // A zero normal has no direction to probe along, so the query fails.
        if (worldNormal.sqrMagnitude < 1e-12f) return false;

        Bounds reach = worldBounds;
        // The bounds grow by maxDistance on every side. A point farther than that from the
        // reference cannot reach it.
        reach.Expand(maxDistance * 2f);
        if (!reach.Contains(worldPos)) return false;

        Vector3 n = worldNormal.normalized;
        // The ray starts a little off the surface so that a reference face lying exactly at
        // worldPos is not skipped at distance zero. The offset grows with maxDistance, for example
        // 0.001 for a distance of 1.
        float eps = Mathf.Max(1e-5f, maxDistance * 0.001f);

        // Along the normal and its opposite; the nearer hit wins.
        Vector2 uvA; int partA; float distA;
        Vector2 uvB; int partB; float distB;
        // Both rays filter by the original normal n, not by the direction they travel, so
        // reference faces must point the same way as the user's face.
        bool hitA = index.Raycast(worldPos + n * eps, n, maxDistance, n, minNormalDot,
            out uvA, out partA, out distA);
        bool hitB = index.Raycast(worldPos - n * eps, -n, maxDistance, n, minNormalDot,
            out uvB, out partB, out distB);

        if (hitA && hitB)
        {
            if (distA <= distB) { uv = uvA; part = partA; }
            else { uv = uvB; part = partB; }
            return true;
        }
        if (hitA) { uv = uvA; part = partA; return true; }
        if (hitB) { uv = uvB; part = partB; return true; }

        // Where both rays miss, fall back to the closest surface point.
        Vector2 uvC;
        int partC;
        float distC;
        if (index.FindClosest(worldPos, n, maxDistance, minNormalDot,
            out uvC, out partC, out distC))
        {
            uv = uvC;
            part = partC;
            return true;
        }
        return false;
    }

    /// <summary>Collect renderers, atlas their textures, and stage the triangles.</summary>
    public void Build(GameObject root)
    {
        // Everything from the previous reference is dropped first. An early return below leaves
        // the component not ready.
        Release();
        if (root == null) return;

        List<Renderer> renderers = new List<Renderer>();
        CollectRenderers(root, renderers);
        if (renderers.Count == 0)
        {
            lastReport = "Reference has no renderers";
            return;
        }

        // Bake skinned meshes to plain meshes so one loop serves both.
        List<Mesh> meshes = new List<Mesh>();
        List<Mesh> baked = new List<Mesh>();
        List<Matrix4x4> worldMatrices = new List<Matrix4x4>();
        List<int> partSubMesh = new List<int>();
        List<int> partRenderer = new List<int>();
        List<Color> tints = new List<Color>();

        for (int ri = 0; ri < renderers.Count; ri++)
        {
            // The world matrix is recorded even for a null mesh, so meshes and worldMatrices stay
            // aligned by renderer index.
            Mesh mesh = MeshOf(renderers[ri], out bool wasBaked);
            meshes.Add(mesh);
            if (wasBaked && mesh != null) baked.Add(mesh);
            worldMatrices.Add(renderers[ri].transform.localToWorldMatrix);

            if (mesh == null) continue;
            Material[] mats = renderers[ri].sharedMaterials;
            for (int si = 0; si < mesh.subMeshCount; si++)
            {
                // A submesh with no matching material slot is still a part. It gets a white tint
                // and no texture.
                Material m = (mats != null && si < mats.Length) ? mats[si] : null;
                partTextures.Add(BaseTextureOf(m));
                tints.Add(BaseColorOf(m));
                partSubMesh.Add(si);
                partRenderer.Add(ri);
            }
        }
        partCount = partTextures.Count;
        if (partCount == 0)
        {
            lastReport = "Reference has no submeshes";
            return;
        }

        // BuildAtlas needs partCount and partTextures filled in. It creates partRects, which the
        // triangle loop reads through PartRect.
        BuildAtlas(tints);

        List<Vector3> positions = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> parts = new List<int>();
        bool boundsInit = false;
        Bounds wb = default;
        int globalPart = 0;

        for (int ri = 0; ri < renderers.Count; ri++)
        {
            Mesh mesh = meshes[ri];
            if (mesh == null) continue;
            Matrix4x4 world = worldMatrices[ri];
            // Mirroring flips triangle orientation.
            bool flip = world.determinant < 0f;

            Vector3[] verts = mesh.vertices;
            Vector2[] meshUV = mesh.uv;
            // A UV channel whose length does not match the vertices is ignored. Every corner then
            // samples the cell's origin corner.
            bool haveUV = meshUV != null && meshUV.Length == verts.Length;

            Vector3[] worldVerts = new Vector3[verts.Length];
            for (int vi = 0; vi < verts.Length; vi++)
            {
                worldVerts[vi] = world.MultiplyPoint3x4(verts[vi]);
                if (!boundsInit)
                {
                    wb = new Bounds(worldVerts[vi], Vector3.zero);
                    boundsInit = true;
                }
                else
                {
                    wb.Encapsulate(worldVerts[vi]);
                }
            }

            // Every sub-MESH is a part, each with its own triangles atlased
            // against its own material.
            for (int si = 0; si < mesh.subMeshCount; si++)
            {
                // Counts parts in the same order as the first loop, which skipped null meshes the
                // same way, so part numbers line up with partRects.
                int part = globalPart++;
                Rect rect = PartRect(part);
                int[] tris = mesh.GetTriangles(si);

                // Only whole triangles are read. One or two trailing indices are skipped.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t];
                    int b = flip ? tris[t + 2] : tris[t + 1];
                    int c = flip ? tris[t + 1] : tris[t + 2];

                    positions.Add(worldVerts[a]);
                    positions.Add(worldVerts[b]);
                    positions.Add(worldVerts[c]);
                    uvs.Add(AtlasUv(haveUV ? meshUV[a] : Vector2.zero, rect));
                    uvs.Add(AtlasUv(haveUV ? meshUV[b] : Vector2.zero, rect));
                    uvs.Add(AtlasUv(haveUV ? meshUV[c] : Vector2.zero, rect));
                    parts.Add(part);
                }
            }
        }

        // Meshes baked from skinned renderers belong to this method. Their positions have already
        // been copied into world space.
        for (int i = 0; i < baked.Count; i++)
        {
            if (baked[i] != null) Destroy(baked[i]);
        }
        baked.Clear();

        // A reference with no vertices gets a one-unit box at the root, so reach tests still have
        // bounds to use.
        worldBounds = boundsInit ? wb : new Bounds(root.transform.position, Vector3.one);
        triangleCount = parts.Count;
        if (triangleCount == 0)
        {
            // With no triangles, any vertices at all point to topology that is not triangles. No
            // vertices points to mesh data that cannot be read.
            bool anyVertices = false;
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i] != null && meshes[i].vertexCount > 0) { anyVertices = true; break; }
            }
            lastReport = anyVertices
                ? "Reference has parts but no triangles"
                : "Reference meshes are not CPU-readable (AssetLoaderOptions.ReadEnabled)";
            Debug.LogWarning("[ReferenceMeshSource] " + lastReport);
            return;
        }

        if (!buildIndexOnLoad)
        {
            // Deferred: stash the surfaces; the triangle index builds on the
            // first paint raycast instead.
            pendingPositions = positions;
            pendingUvs = uvs;
            pendingParts = parts;
            // Marked ready before any index exists. FindSourceUV builds the index on its first
            // call.
            built = true;
            lastReport = partCount + " parts, " + triangleCount.ToString("N0") + " triangles, atlas " +
                atlasSize + " (surface index deferred)";
            Debug.Log("[ReferenceMeshSource] " + lastReport);
            return;
        }

        if (index == null) index = gameObject.AddComponent<SurfaceTriangleIndex>();
        int res = Mathf.RoundToInt(Mathf.Pow(Mathf.Max(1, triangleCount), 1f / 3f));
        index.gridResolution = Mathf.Clamp(res, 32, 256);
        index.Build(positions, uvs, parts);
        lastCellOccupancy = index.occupiedCells > 0
            ? (float)index.triangleCount / index.occupiedCells
            : 0f;
        built = index.isBuilt;
        lastReport = built
            ? partCount + " parts, " + triangleCount + " triangles, atlas " + atlasSize +
              ", grid " + index.gridResolution + " (" + index.occupiedCells + " cells, " +
              lastCellOccupancy.ToString("0.0") + " tris per cell)"
            : "Reference index failed to build";
        Debug.Log("[ReferenceMeshSource] " + lastReport);
    }

    public void Release()
    {
        EnsureLists();
        built = false;
        partCount = 0;
        triangleCount = 0;
        atlasCells = 0;
        atlasSize = 0;
        lastCellOccupancy = 0f;
        partTextures.Clear();
        partRects.Clear();
        pendingPositions = null;
        pendingUvs = null;
        pendingParts = null;
        if (index != null) index.Release();
        if (atlas != null)
        {
            atlas.Release();
            Destroy(atlas);
            atlas = null;
        }
    }

    void OnDestroy()
    {
        Release();
        if (blitMaterial != null) Destroy(blitMaterial);
    }

    void BuildAtlas(List<Color> tints)
    {
        EnsureLists();

        // Smallest square grid that holds every part. For example, 5 parts gives 3 by 3 cells.
        int cells = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(partCount)));
        atlasCells = cells;

        // Widest source defines the cell size, so no part loses detail to a
        // cell sized for a smaller neighbour.
        int maxEdge = 1;
        int widestSource = 0;
        for (int i = 0; i < partTextures.Count; i++)
        {
            Texture t = partTextures[i];
            if (t != null) widestSource = Mathf.Max(widestSource, Mathf.Max(t.width, t.height));
        }
        if (widestSource <= 0) widestSource = 256;
        // For example, a widest source of 1024 across 3 cells gives NextPowerOfTwo(3072) = 4096,
        // which is then limited by maxAtlasSize.
        maxEdge = Mathf.NextPowerOfTwo(widestSource * cells);

        atlasSize = Mathf.Clamp(maxEdge, 256, Mathf.Max(256, maxAtlasSize));

        atlas = new RenderTexture(atlasSize, atlasSize, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        atlas.name = "ReferenceAtlas";
        atlas.filterMode = FilterMode.Bilinear;
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.useMipMap = false;
        atlas.Create();

        float cell = 1f / cells;
        // Uniform padding of atlasPadding texels on every side of a cell.
        float insetU = atlasSize > 0 ? (float)atlasPadding / atlasSize : 0f;
        partRects.Clear();
        for (int i = 0; i < partCount; i++)
        {
            int col = i % cells;
            // Row 0 sits at v = 0, the bottom of the pixel matrix loaded below.
            int row = i / cells;
            partRects.Add(new Rect(
                col * cell + insetU,
                row * cell + insetU,
                cell - insetU * 2f,
                cell - insetU * 2f));
        }

        if (blitMaterial == null)
        {
            Shader blit = Shader.Find("Hidden/SMP/ReferenceAtlasBlit");
            if (blit != null) blitMaterial = new Material(blit);
        }

        RenderTexture prior = RenderTexture.active;
        RenderTexture.active = atlas;
        // Clears to transparent black, so cells left empty and the padding read as zero alpha.
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));

        if (blitMaterial != null)
        {
            GL.PushMatrix();
            // Vertices are given in 0..1 atlas UV, the same space partRects uses.
            GL.LoadPixelMatrix(0, 1, 0, 1);
            for (int pi = 0; pi < partCount; pi++)
            {
                Rect r = partRects[pi];
                Texture src = partTextures[pi];
                blitMaterial.SetTexture("_MainTex", src != null ? src : Texture2D.whiteTexture);
                blitMaterial.SetColor("_Tint", pi < tints.Count ? tints[pi] : Color.white);
                blitMaterial.SetPass(0);
                EnsureFlipResolved();
                // Flips the source's V when the platform's UV origin is at the top, so atlas UVs
                // from AtlasUv match the blitted image.
                float tY0 = flipAtlasV ? 1f : 0f;
                float tY1 = flipAtlasV ? 0f : 1f;
                GL.Begin(GL.QUADS);
                GL.TexCoord2(0, tY0); GL.Vertex3(r.xMin, r.yMin, 0);
                GL.TexCoord2(1, tY0); GL.Vertex3(r.xMax, r.yMin, 0);
                GL.TexCoord2(1, tY1); GL.Vertex3(r.xMax, r.yMax, 0);
                GL.TexCoord2(0, tY1); GL.Vertex3(r.xMin, r.yMax, 0);
                GL.End();
            }
            GL.PopMatrix();
        }
        else
        {
            Debug.LogWarning("[ReferenceMeshSource] Hidden/SMP/ReferenceAtlasBlit not found - the reference atlas is empty and the brush will transfer nothing.");
        }

        // Restores the previous active target, so callers rendering mid-frame keep their target.
        RenderTexture.active = prior;
    }

    /// <summary>Wrap a source UV into its atlas cell rectangle.</summary>
    public static Vector2 AtlasUv(Vector2 uv, Rect rect)
    {
        // Wrap first: imported UVs can sit outside [0,1], which would step
        // sideways into the neighbouring cell.
        float u = Mathf.Repeat(uv.x, 1f);
        float v = Mathf.Repeat(uv.y, 1f);
        // For example, uv (1.25, -0.25) wraps to (0.25, 0.75), then lands at that fraction inside
        // rect.
        return new Vector2(rect.xMin + u * rect.width, rect.yMin + v * rect.height);
    }

    static void CollectRenderers(GameObject root, List<Renderer> into)
    {
        MeshRenderer[] mrs = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < mrs.Length; i++) into.Add(mrs[i]);
        SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++) into.Add(smrs[i]);
    }

    static Mesh MeshOf(Renderer r, out bool wasBaked)
    {
        wasBaked = false;
        if (r is SkinnedMeshRenderer smr)
        {
            wasBaked = true;
            Mesh m = new Mesh();
            // Baked in the current pose, so the reference is sampled as it stands at load time.
            smr.BakeMesh(m);
            return m;
        }
        MeshFilter mf = r.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    // URP unlit: _BaseMap, falling back to _MainTex, then the legacy property.
    static Texture BaseTextureOf(Material mat)
    {
        if (mat == null) return null;
        if (mat.HasProperty("_BaseMap")) { Texture t = mat.GetTexture("_BaseMap"); if (t != null) return t; }
        if (mat.HasProperty("_MainTex")) { Texture t = mat.GetTexture("_MainTex"); if (t != null) return t; }
        return mat.mainTexture;
    }

    static Color BaseColorOf(Material mat)
    {
        if (mat == null) return Color.white;
        if (mat.HasProperty("_BaseColor")) return mat.GetColor("_BaseColor");
        if (mat.HasProperty("_Color")) return mat.GetColor("_Color");
        return Color.white;
    }
}
