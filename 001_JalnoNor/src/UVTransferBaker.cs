using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// UV Transfer, expressed as a 3D-side operation (no Blender needed).
///
/// The normal, built-in workflow is: keep your OLD model's UV layout. You paint your texture there like
/// usual, then when the new model has a better, more optimized UV layout you drop in its OBJ (with its
/// textures) and this bakes your paint across to the new layout, so you keep the work AND the new
/// model's optimized UVs. Both OBJs must be the same mesh - the same vertices and the same triangles -
/// only the UVs differ. That's enforced by triangle counts; we don't need to share mesh data.
/// </summary>
public class UVTransferBaker : MonoBehaviour
{
    public int resolution = 0;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    public int dilationPasses = 4;
    public bool addAsNewLayer = true;
    public string newLayerName = "UV Transfer";

    // last-run info, for the panel
    public int lastTriangleCount;
    public int lastMappedTexels;
    public int lastResolution;

    // ---------- bake ----------

    /// <summary>
    /// Bake the old texture through the old UVs into the new UVs and put the result into a new layer,
    /// or over the active layer when a new layer isn't wanted or can't be added.
    /// </summary>
    public bool Transfer(string oldObjPath, string newObjPath, string oldTexturePath)
    {
        if (layerManager == null || !layerManager.HasLayers())
        {
            Report("Load and paint a model before transferring UVs.");
            return false;
        }
        string error;
        var result = BuildTransferTexture(oldObjPath, newObjPath, oldTexturePath, out error);
        if (result == null)
        {
            Report(error);
            return false;
        }

        if (addAsNewLayer)
        {
            // A negative index means the layer could not be added, so the bake goes over the
            // active layer instead of being lost.
            if (layerManager.AddImageLayerUndoable(newLayerName, result) < 0)
            {
                // couldn't add a layer - fall back to overwriting the active one
                layerManager.OverwriteLayerWithImage(layerManager.GetActiveLayerIndex(), result);
            }
        }
        else
        {
            layerManager.OverwriteLayerWithImage(layerManager.GetActiveLayerIndex(), result);
        }
        // Each layer call receives the texture and returns before it is destroyed here;
        // AddTransferLayer and ApplyTransferToSubmeshLayer leave that to their caller.
        Destroy(result);
        Report("UV transfer complete (" + lastResolution + "px, " + lastTriangleCount + " triangles).");
        return true;
    }

    // ---------- new (general-texture) entry points ----------

    /// <summary>
    /// Same algorithm as Transfer, but writes the baked texture as a NEW layer. Returns the new layer
    /// index, or -1 on error (with `error` filled). The baked texture is destroyed once the layer is added.
    /// </summary>
    public int TransferAsNewLayer(string oldObjPath, string newObjPath, string oldTexturePath, out string error)
    {
        error = null;
        if (layerManager == null || !layerManager.HasLayers())
        {
            error = "Load and paint a model before transferring UVs.";
            return -1;
        }
        var result = BuildTransferTexture(oldObjPath, newObjPath, oldTexturePath, out error);
        if (result == null) return -1;
        int idx = layerManager.AddImageLayerUndoable(newLayerName, result);
        Destroy(result);
        return idx;
    }

    /// <summary>
    /// Transfer + apply to one submesh of an existing layer.
    /// submeshPositional = -1 for whole-layer, otherwise the submesh's position.
    /// </summary>
    public bool TransferToSubmeshLayer(string oldObjPath, string newObjPath, string oldTexturePath,
                                       int layerIndex, int submeshPositional, out string error)
    {
        error = null;
        if (layerManager == null || !layerManager.HasLayers())
        {
            error = "No layers to transfer into.";
            return false;
        }
        var result = BuildTransferTexture(oldObjPath, newObjPath, oldTexturePath, out error);
        if (result == null) return false;
        // layerIndex is passed on without a range check here.
        layerManager.OverwriteLayerWithImage(layerIndex, result, submeshPositional);
        Destroy(result);
        return true;
    }

    /// <summary>
    /// Add a layer from a pre-baked transfer texture. Returns the new layer index, or -1.
    /// </summary>
    public int AddTransferLayer(Texture2D result)
    {
        if (result == null) return -1;
        if (layerManager == null || !layerManager.HasLayers()) return -1;
        return layerManager.AddImageLayerUndoable(newLayerName, result);
    }

    /// <summary>
    /// Apply a pre-baked transfer texture to one submesh of an existing layer (or whole layer if -1).
    /// </summary>
    public bool ApplyTransferToSubmeshLayer(Texture2D result, int layerIndex, int submeshPositional)
    {
        if (result == null) return false;
        if (layerManager == null || !layerManager.HasLayers()) return false;
        layerManager.OverwriteLayerWithImage(layerIndex, result, submeshPositional);
        return true;
    }

    /// <summary>
    /// Pure compute: rasterise new-UV triangles, sample old texture through old UVs, barycentric-fill,
    /// dilate. Returns an owned Texture2D or null on error. Caller owns the result.
    /// The output resolution comes from ResolveResolution.
    /// </summary>
    public Texture2D BuildTransferTexture(string oldObjPath, string newObjPath, string oldTexturePath, out string error)
    {
        error = null;

        #region Read both meshes' UVs
        List<ObjUvReader.TriUV> oldTris;
        List<ObjUvReader.TriUV> newTris;
        string err;
        // Each reader failure keeps its own message, so the caller can tell which file was bad.
        if (!ObjUvReader.Read(oldObjPath, out oldTris, out err)) { error = err; return null; }
        if (!ObjUvReader.Read(newObjPath, out newTris, out err)) { error = err; return null; }

        if (oldTris.Count != newTris.Count)
        {
            error = "Topology mismatch: old has " + oldTris.Count + " triangles, new has " + newTris.Count +
                    ". The two OBJs must be the same mesh.";
            return null;
        }
        lastTriangleCount = newTris.Count;
        #endregion

        #region Load the old texture (must be readable)
        var oldTex = LoadReadableTexture(oldTexturePath);
        if (oldTex == null) { error = "Could not load the old texture: " + SafeName(oldTexturePath); return null; }
        var oldPixels = oldTex.GetPixels32();
        int oldW = oldTex.width, oldH = oldTex.height;

        int res = ResolveResolution();
        lastResolution = res;
        #endregion

        #region Rasterise: for each new triangle, map its texels through its own UVs
        var outPixels = new Color32[res * res];
        var mapped = new bool[res * res];

        // Triangles are paired by index, so both OBJs must list faces in the same order; equal
        // counts alone don't prove that, and reordered faces sample the wrong part of the old
        // texture.
        for (int t = 0; t < newTris.Count; t++)
        {
            var nt = newTris[t]; // destination layout
            var ot = oldTris[t]; // source layout

            // destination triangle in pixel space of the output buffer
            Vector2 a = new Vector2(nt.uv0.x * res, nt.uv0.y * res);
            Vector2 b = new Vector2(nt.uv1.x * res, nt.uv1.y * res);
            Vector2 c = new Vector2(nt.uv2.x * res, nt.uv2.y * res);

            // The bounding box is widened with floor and ceil and then clamped to the buffer, so
            // UVs outside 0..1 are cut off rather than wrapped. Example: res 1024 with x from 10.2
            // to 20.7 scans columns 10 to 21.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));

            for (int py = minY; py <= maxY; py++)
            for (int px = minX; px <= maxX; px++)
            {
                // sample at the texel centre
                Vector2 p = new Vector2(px + 0.5f, py + 0.5f);
                Vector3 bc = Barycentric(p, a, b, c);
                // A texel centre exactly on a shared edge passes for both triangles; the later
                // triangle in the list wins.
                if (bc.x < 0f || bc.y < 0f || bc.z < 0f) continue; // outside this triangle

                // interpolate the SAME texel through the OLD triangle's UVs
                Vector2 src = ot.uv0 * bc.x + ot.uv1 * bc.y + ot.uv2 * bc.z;
                int idx = py * res + px;
                // The output is indexed row by row from v = 0, the same bottom-up order as
                // GetPixels32, so no vertical flip is needed.
                outPixels[idx] = SampleBilinear(oldPixels, oldW, oldH, src.x, src.y);
                mapped[idx] = true;
            }
        }

        // The old texture is freed here only on the success path; the pixel array copied from it
        // is all that is still used.
        Destroy(oldTex);
        #endregion

        lastMappedTexels = CountMapped(mapped);
        // Zero mapped texels usually means every new UV sits outside 0..1 or every triangle is
        // degenerate.
        if (lastMappedTexels == 0) { error = "Transfer produced no pixels - check the new OBJ has valid UVs."; return null; }

        #region Dilate: bleed texels outward into the gutters so seams don't go dark under filtering
        // Dilation runs after counting, so lastMappedTexels reports only texels that lie inside
        // triangles and excludes gutter fill.
        Dilate(outPixels, mapped, res, dilationPasses);
        #endregion

        #region Wrap the result in a Texture2D
        var result = new Texture2D(res, res, TextureFormat.RGBA32, false);
        result.wrapMode = TextureWrapMode.Clamp;
        result.SetPixels32(outPixels);
        result.Apply(false);
        Debug.Log("[UVTransferBaker] Transferred " + lastTriangleCount + " triangles into " + lastMappedTexels + " texels at " + res + "px.");
        return result;
        #endregion
    }

    /// <summary>
    /// What resolution do we bake at?
    ///   1. Explicit `resolution` field if set.
    ///   2. Otherwise the first paint manager's first layer texture width.
    ///   3. Otherwise the PaintEngine's paint resolution override, else 1024.
    /// </summary>
    int ResolveResolution()
    {
        // Any positive value is used as is, with no check that it is a power of two or within a
        // size limit.
        if (resolution > 0) return resolution; // explicit user pick wins

        // layer-native first - matches what the user actually sees
        if (paintEngine != null && paintEngine.activePaintManagers != null &&
            paintEngine.activePaintManagers.Count > 0)
        {
            var paint = paintEngine.activePaintManagers[0];
            if (paint != null && paint.Initialized && paint.LayersController != null &&
                paint.LayersController.Layers != null && paint.LayersController.Layers.Count > 0)
            {
                // Only the first layer of the first paint manager is read; other managers may use
                // a different size.
                var layer = paint.LayersController.Layers[0];
                if (layer != null && layer.RenderTexture != null && layer.RenderTexture.width > 0)
                    return layer.RenderTexture.width;
            }
        }
        if (paintEngine != null && paintEngine.paintResolutionOverride > 0)
            return paintEngine.paintResolutionOverride;
        // 1024 is the last fallback when neither the field, a layer nor the engine gives a size.
        return 1024;
    }

    /// <summary>Read a texture file into a CPU-readable Texture2D (no GPU readback needed).</summary>
    static Texture2D LoadReadableTexture(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var tex = ImageFileLoader.Load(path);
            // The alert is raised only when the loader returns null; a thrown exception is just
            // logged.
            if (tex == null) { ImageLoadAlert.Failure(path); return null; }
            // Clamp keeps bilinear reads at the borders from pulling in the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }
        catch (System.Exception e) { Debug.LogError("[UVTransferBaker] Texture load failed: " + e.Message); return null; }
    }

    /// <summary>Bilinear sample of a Color32 array with clamped UVs.</summary>
    static Color32 SampleBilinear(Color32[] pixels, int w, int h, float u, float v)
    {
        // Sampling maps 0..1 onto pixel centres 0..w-1 instead of texel edges. Example: w = 512
        // and u = 0.5 give fx = 255.5, an even blend of columns 255 and 256.
        float fx = Mathf.Clamp01(u) * (w - 1);
        float fy = Mathf.Clamp01(v) * (h - 1);
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        // At the last row or column x1 equals x0, so the blend repeats the border pixel instead of
        // reading past the array.
        int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
        float tx = fx - x0, ty = fy - y0;

        Color32 c00 = pixels[y0 * w + x0];
        Color32 c10 = pixels[y0 * w + x1];
        Color32 c01 = pixels[y1 * w + x0];
        Color32 c11 = pixels[y1 * w + x1];
        return new Color32(
            (byte)Lerp2(c00.r, c10.r, c01.r, c11.r, tx, ty),
            (byte)Lerp2(c00.g, c10.g, c01.g, c11.g, tx, ty),
            (byte)Lerp2(c00.b, c10.b, c01.b, c11.b, tx, ty),
            (byte)Lerp2(c00.a, c10.a, c01.a, c11.a, tx, ty));
    }

    static int Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
    {
        float top = a + (b - a) * tx;
        float bot = c + (d - c) * tx;
        // The clamp guards against float drift; a blend of four bytes stays within 0..255.
        return Mathf.Clamp(Mathf.RoundToInt(top + (bot - top) * ty), 0, 255);
    }

    /// <summary>Bleed painted texels outward into unmapped gaps, a few pixels at a time.</summary>
    static void Dilate(Color32[] pixels, bool[] mapped, int res, int passes)
    {
        if (passes <= 0) return;
        for (int pass = 0; pass < passes; pass++)
        {
            // snapshot which texels got filled THIS pass so a pass only grows one ring
            bool[] grew = null;
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    int idx = y * res + x;
                    // Mapped texels keep their colour; only empty ones are filled.
                    if (mapped[idx]) continue;

                    int sr = 0, sg = 0, sb = 0, sa = 0, n = 0;
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        int ny = y + oy;
                        if (ny < 0 || ny >= res) continue;
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < 0 || nx >= res) continue;
                            int ni = ny * res + nx;
                            if (!mapped[ni]) continue;
                            var p = pixels[ni];
                            sr += p.r; sg += p.g; sb += p.b; sa += p.a;
                            n++;
                        }
                    }
                    // A texel with no mapped neighbours in its 3x3 block waits for a later pass,
                    // when the ring has reached it.
                    if (n == 0) continue;

                    // A new texel is the plain average of its mapped neighbours, with diagonal
                    // ones weighted the same as side ones. Example: neighbours with red 100 and
                    // 201 give (301 / 2) = 150, truncated.
                    pixels[idx] = new Color32((byte)(sr / n), (byte)(sg / n), (byte)(sb / n), (byte)(sa / n));
                    if (grew == null) grew = new bool[res * res];
                    grew[idx] = true;
                }
            // If nothing grew, every reachable gap is already full, so the remaining passes would
            // change nothing.
            if (grew == null) break;
            // New texels are marked only after the whole scan, so texels filled in this pass don't
            // feed neighbours until the next one.
            for (int i = 0; i < mapped.Length; i++) if (grew[i]) mapped[i] = true;
        }
    }

    static int CountMapped(bool[] mapped)
    {
        int n = 0;
        for (int i = 0; i < mapped.Length; i++) if (mapped[i]) n++;
        return n;
    }

    /// <summary>
    /// Only the file name goes into the message, so long directory paths stay out of the status
    /// bar.
    /// </summary>
    static string SafeName(string path) { return string.IsNullOrEmpty(path) ? "(none)" : Path.GetFileName(path); }

    void Report(string msg)
    {
        Debug.Log("[UVTransferBaker] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>Barycentric coordinates of p in triangle abc. Any negative = outside.</summary>
    static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector2.Dot(v0, v0), d01 = Vector2.Dot(v0, v1), d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0), d21 = Vector2.Dot(v2, v1);
        float denom = d00 * d11 - d01 * d01;
        // A zero-area triangle, such as collapsed UVs, returns all negatives, so it is skipped as
        // covering no texels instead of dividing by zero.
        if (Mathf.Abs(denom) < 1e-12f) return new Vector3(-1, -1, -1);
        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        // The weights always sum to 1. The first belongs to a, the second to b and the third to c,
        // matching uv0, uv1 and uv2 at the call site.
        return new Vector3(1f - v - w, v, w);
    }
}
