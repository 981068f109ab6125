using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Synthesizes a tangent-space normal map that shades the rim of flat panels as
/// chamfered "bevel planes". This is a fake normal-map chamfer. The normal is
/// derived procedurally from the mesh's sharp edges rather than by ray sampling,
/// so no scene colliders are needed.
///
/// For each covered texel of each paintable submesh, the face normal is tilted
/// toward the peak direction of the nearest sharp edge when the texel lies
/// within the bevel band.
/// </summary>
public class BevelNormalBaker : MonoBehaviour
{
    /// <summary>Chamfer width in world units: the rim band over which the tilt
    /// goes from peak to flat.</summary>
    public float bevelWidth = 0.02f;

    /// <summary>Deviation angle (degrees) above which an edge counts as sharp.</summary>
    public float sharpAngleThresholdDegrees = 20f;

    /// <summary>Value written to the material's _BumpScale.</summary>
    public float bumpScale = 1f;

    /// <summary>Round convex (outside) rim edges.</summary>
    public bool roundConvexEdges = true;

    /// <summary>Round concave (inside-corner) rim edges.</summary>
    public bool roundConcaveEdges;

    /// <summary>Fixed normal-map resolution; 0 = take it from the active material.</summary>
    public int resolution;

    /// <summary>World-space distance for welding vertices, so that split vertices
    /// along a shared edge do not register as a false sharp edge.</summary>
    public float weldEpsilon = 0.0005f;

    /// <summary>
    /// When true, submeshes that the LayerManager reports hidden are left unbaked.
    /// </summary>
    public bool skipHiddenSubmeshes = true;

    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    /// <summary>Number of submeshes the last bake processed (shown in the UI).</summary>
    public int lastSubmeshesBaked;

    /// <summary>Total sharp edges found across the last bake.</summary>
    public int lastSharpEdgeCount;

    /// <summary>Normal maps created by this baker that are currently assigned to a material.</summary>
    private readonly HashSet<Texture> bakedTextures = new HashSet<Texture>();

    /// <summary>
    /// Generates and applies the bevel normal map for every positional submesh.
    /// Returns true if at least one submesh was baked.
    /// </summary>
    public bool Bake()
    {
        if (paintEngine == null)
        {
            Debug.LogError("[BevelNormalBaker] No PaintEngine.");
            Report("Normal bake failed: no paint engine.");
            return false;
        }
        if (paintEngine.activePaintManagers == null || paintEngine.activePaintManagers.Count == 0)
        {
            Debug.LogWarning("[BevelNormalBaker] No active paint managers - load and paint a model first.");
            Report("Load a model before baking a normal map.");
            return false;
        }

        // Both counters are reset here; lastSharpEdgeCount then builds up across the submeshes of
        // this bake.
        lastSubmeshesBaked = 0;
        lastSharpEdgeCount = 0;
        int baked = 0;
        int count = paintEngine.activePaintManagers.Count;

        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            // The loop index i is passed as the positional submesh index, so paint-manager order
            // must match LayerManager's submesh order.
            if (skipHiddenSubmeshes && layerManager != null && layerManager.IsPositionalSubmeshHidden(i))
                continue;

            if (BakeSubmesh(pm))
                baked++;
        }

        lastSubmeshesBaked = baked;
        if (baked > 0)
        {
            Debug.Log("[BevelNormalBaker] Baked bevel normal map for " + baked +
                      " submesh(es), " + lastSharpEdgeCount + " sharp edges total.");
            Report("Bevel normal map baked (" + baked + " submesh" + (baked == 1 ? "" : "es") + ").");
        }
        else
        {
            Report("Nothing baked - no usable submesh.");
        }
        return baked > 0;
    }

    bool BakeSubmesh(PaintManager pm)
    {
        // Works on the posed mesh, so bevels follow the current pose rather than the bind pose.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return false;
        if (pm.ObjectForPainting == null) return false;
        Transform model = pm.ObjectForPainting.transform;
        int subMesh = pm.SubMesh;
        if (subMesh < 0 || subMesh >= mesh.subMeshCount) return false;
        if (mesh.uv == null || mesh.uv.Length == 0) return false;

        // Tangents are needed to place the bevel tilt in tangent space; compute
        // them if the mesh lacks them.
        if (mesh.tangents == null || mesh.tangents.Length != mesh.vertexCount)
            mesh.RecalculateTangents();

        Vector3[] verts = mesh.vertices;
        Vector4[] tans = mesh.tangents;
        Vector2[] uvs = mesh.uv;
        int[] tris = mesh.GetTriangles(subMesh);
        // A submesh with fewer than three indices has no triangle to rasterize.
        if (tris.Length < 3) return false;

        // Sharp-edge detection and rim distances work on world-space positions,
        // so bevelWidth and weldEpsilon apply directly in world units.
        Vector3[] worldVerts = new Vector3[verts.Length];
        for (int v = 0; v < verts.Length; v++)
            worldVerts[v] = model.TransformPoint(verts[v]);

        int res = ResolveResolution(pm);

        // The floor keeps rimRange from being zero, because it is used as a divisor below.
        float rimRange = Mathf.Max(bevelWidth, 1e-5f);

        // A welded edge table over the world positions. Only edges sharper than the threshold, and
        // of the enabled convex or concave kind, are kept.
        SharpEdgeTable edges = SharpEdgeTable.Build(worldVerts, tris,
            sharpAngleThresholdDegrees, roundConvexEdges, roundConcaveEdges, weldEpsilon, rimRange);
        lastSharpEdgeCount += edges.edges.Count;

        // Rasterize: for each covered texel, the normal tilts toward the rim as it
        // nears a sharp edge; the interior stays flat. Texels on no triangle keep
        // the neutral (128,128,255) value, which reads as flat.
        Color32[] pixels = new Color32[res * res];
        Color32 neutral = new Color32(128, 128, 255, 255);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = neutral;

        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
            Vector3 a = worldVerts[ia], b = worldVerts[ib], c = worldVerts[ic];

            Vector3 faceWorld = Vector3.Cross(b - a, c - a);
            // Zero-area triangles have no defined normal and are skipped. Their texels keep
            // whatever value was there before.
            if (faceWorld.sqrMagnitude < 1e-18f) continue;
            faceWorld.Normalize();

            // World-space tangent frame. The first corner's mesh tangent is
            // projected onto the face plane, and the bitangent follows that
            // corner's tangent sign.
            Vector3 tL = model.TransformVector(new Vector3(tans[ia].x, tans[ia].y, tans[ia].z));
            float sgn = tans[ia].w >= 0f ? 1f : -1f;
            Vector3 n = faceWorld;
            Vector3 T = tL - n * Vector3.Dot(tL, n);
            // A tangent parallel to the face normal cannot form a frame, so the triangle is
            // skipped.
            if (T.sqrMagnitude < 1e-12f) continue;
            T.Normalize();
            Vector3 B = Vector3.Cross(n, T) * sgn;

            Vector2 uva = uvs[ia], uvb = uvs[ib], uvc = uvs[ic];
            Vector2 p0 = new Vector2(uva.x * res, uva.y * res);
            Vector2 p1 = new Vector2(uvb.x * res, uvb.y * res);
            Vector2 p2 = new Vector2(uvc.x * res, uvc.y * res);

            // Bounding box of the triangle in texel space, clamped to the texture so that UVs
            // outside 0..1 are never indexed.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
            int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
            int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Samples at texel centers (x+0.5, y+0.5), so the coverage rule matches the
                    // usual rasterization convention.
                    Vector3 bw = Barycentric(new Vector2(x + 0.5f, y + 0.5f), p0, p1, p2);
                    // Only pixel centers inside the triangle are written.
                    if (bw.x < 0f || bw.y < 0f || bw.z < 0f) continue;

                    // Barycentric weights from UV space are reused to interpolate the world
                    // position of this texel.
                    Vector3 pl = a * bw.x + b * bw.y + c * bw.z;
                    Vector3 nf = faceWorld;
                    // Tilt toward the nearest sharp edge's peak direction when the
                    // point lies within the band.
                    if (edges.NearestPeak(pl, rimRange, faceWorld,
                            out float best, out Vector3 mostSharpTowards))
                    {
                        // best is a squared distance, hence the Sqrt. Example: with a distance of
                        // 0.01 and rimRange 0.02, f is 0.5 and the normal sits halfway between the
                        // peak and the face normal.
                        float f = Mathf.Clamp01(Mathf.Sqrt(best) / rimRange);
                        nf = Vector3.Slerp(mostSharpTowards, faceWorld, f);
                    }
                    float tx = Vector3.Dot(nf, T);
                    float ty = Vector3.Dot(nf, B);
                    float tz = Vector3.Dot(nf, n);
                    Vector3 enc = new Vector3(tx, ty, tz);
                    // A normal that is perpendicular to all three axes of the frame falls back to
                    // flat, so Normalize never sees a zero vector.
                    if (enc.sqrMagnitude < 1e-12f) enc = new Vector3(0f, 0f, 1f);
                    enc.Normalize();
                    // Later triangles overwrite earlier ones where their UVs overlap.
                    int di = y * res + x;
                    pixels[di] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt((enc.x * 0.5f + 0.5f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((enc.y * 0.5f + 0.5f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((enc.z * 0.5f + 0.5f) * 255f), 0, 255),
                        255);
                }
            }
        }

        // Linear: true because normal data must not get the sRGB conversion. Clamp wrap stops
        // bilinear filtering from bleeding across the texture edge.
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, mipChain: false, linear: true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(pixels);
        tex.Apply(updateMipmaps: false);

        ApplyNormalMap(pm, tex);
        return true;
    }

    int ResolveResolution(PaintManager pm)
    {
        // Priority order: explicit resolution, then the width of the material's base texture, then
        // the engine override, then 1024.
        if (resolution > 0) return resolution;
        if (pm.ObjectForPainting != null)
        {
            var r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r != null)
            {
                Material[] mats = r.sharedMaterials;
                if (pm.SubMesh >= 0 && pm.SubMesh < mats.Length && mats[pm.SubMesh] != null)
                {
                    Material m = mats[pm.SubMesh];
                    // _BaseMap is the URP Lit name and _MainTex the built-in one, so both shader
                    // families resolve.
                    string prop = m.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    Texture t = m.HasProperty(prop) ? m.GetTexture(prop) : null;
                    if (t != null && t.width > 0) return t.width;
                }
            }
        }
        if (paintEngine != null && paintEngine.paintResolutionOverride > 0)
            return paintEngine.paintResolutionOverride;
        return 1024;
    }

    /// <summary>Assigns the generated texture to the submesh material's _BumpMap
    /// and sets the normal-map keyword and bump scale.</summary>
    void ApplyNormalMap(PaintManager pm, Texture2D normalTex)
    {
        if (pm.ObjectForPainting == null) return;
        var r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return;
        Material[] mats = r.sharedMaterials;
        if (pm.SubMesh < 0 || pm.SubMesh >= mats.Length || mats[pm.SubMesh] == null) return;
        Material m = mats[pm.SubMesh];

        if (m.HasProperty("_BumpMap"))
        {
            Texture previous = m.GetTexture("_BumpMap");
            m.SetTexture("_BumpMap", normalTex);
            bakedTextures.Add(normalTex);
            if (previous != null && previous != normalTex && bakedTextures.Remove(previous))
                Destroy(previous);
            // URP decodes a tangent-space normal map only when _NORMALMAP is set.
            m.EnableKeyword("_NORMALMAP");
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", bumpScale);
            // The array is assigned back onto the renderer. sharedMaterials returns a copy of the
            // array, so this write-back hands it back to the renderer.
            r.sharedMaterials = mats;
        }
        else
        {
            Debug.LogWarning("[BevelNormalBaker] Material '" + m.name +
                "' has no _BumpMap; normal map not applied to submesh " + pm.SubMesh + ".");
            Destroy(normalTex);
        }
    }

    void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>Barycentric coordinates of point p in triangle (a, b, c).</summary>
    static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);
        float denom = d00 * d11 - d01 * d01;
        // For a degenerate UV triangle all weights come back negative, so the caller treats every
        // texel as outside.
        if (Mathf.Abs(denom) < 1e-12f)
            return new Vector3(-1f, -1f, -1f);
        float y = (d11 * d20 - d01 * d21) / denom;
        float z = (d00 * d21 - d01 * d20) / denom;
        return new Vector3(1f - y - z, y, z);
    }
}
