using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Moves the painting onto the newly loaded version of the <b>same</b> 3D file by
/// carrying it through 3D space instead of UV space.
///
/// A reload can produce a <b>completely new UV parameterisation</b>, so copying UV space
/// to UV space would land the painting in the wrong place. Instead the painting is
/// looked up through the old model's surface in 3D.
///
/// For each submesh of the freshly loaded model it builds a <b>match map</b> the
/// same size as that submesh's paint layer: every texel of the new UV layout that
/// has geometry gets assigned the {oldSubmesh, oldUv} of the nearest point on the
/// <i>old</i> model - nearest in 3D, and only within
/// <code>maxMatchDistanceFraction</code> of the old model's bounding diagonal, with
/// a normal-direction check so the underside never latches onto the top and a
/// thin sheet never latches onto its other face. Anything further away stays empty.
///
/// Each snapshot layer is then rebuilt texel by texel: where the match map has an
/// entry the colour is sampled bilinearly from the old layer at the recorded old UV,
/// otherwise the texel is empty.
///
/// A cheap fast path runs first: when the loaded model's submeshes are identical to
/// the snapshot's, every layer is carried over verbatim with no resample at all.
///
/// Gaps are padded a few texels with neighbouring colours so the painting isn't
/// picked apart along the boundaries of the new model's UV islands.
/// </summary>
public class ModelReloadTransferBaker : MonoBehaviour
{
    [Header("References")]
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    [Header("Matching")]
    [Tooltip("The farthest any new point may be from the old model, as a fraction of that model's bounding-box diagonal. Farther points are deliberately NOT filled in from the old model's surface - that is what forbids the painting from being smeared across a grown hole or dragged onto distant geometry. Raise it only if a deliberately chunky remesh leaves gap texels.")]
    public float maxMatchDistanceFraction = 0.02f;
    [Tooltip("Surface-normal agreement required between a new point and the old point it matches (dot product). High rejects a match onto the model's other side, which is what a sheet folding back on itself would otherwise invite.")]
    public float minNormalDot = 0.2f;
    [Tooltip("Grid resolution of the spatial index used to find nearest points on the old model.")]
    public int indexGridResolution = 64;
    [Tooltip("Empty-texel padding after resampling, in texels. Each pass grows the painting one ring outward into the empty texels around it.")]
    public int dilationPasses = 4;

    [Header("Safety")]
    [Tooltip("Minimum fraction of the new model's covered texels that must find a matching point on the old model before the transfer is trusted. Below this the two models are different sizes or genuinely different objects, and the transfer refuses rather than write a scrambled painting.")]
    public float minAcceptedMatchFraction = 0.02f;
    [Tooltip("Use the cheap whole-layer copy when the new model's UV layout is identical to the snapshot. Strongly recommended - re-sampling an unchanged layout would needlessly soften every texel.")]
    public bool allowIdenticalLayoutFastPath = true;

    // ------------------------------------------------------------------
    //  Results (read by the caller / self-test)
    // ------------------------------------------------------------------

    public int lastSubmeshCount;
    public int lastLayerCount;
    public int lastTexelsCovered;
    public int lastTexelsMatched;
    public float lastMatchFraction;
    public float lastSeconds;
    public bool lastUsedFastPath;

    /// <summary>
    /// Carries the snapshot's painting onto the currently loaded model. Uses the
    /// identical-layout fast path when possible, otherwise matches every submesh
    /// against the old surface and resamples every layer. Returns false with a
    /// readable error when the painting could not be carried.
    /// </summary>
    public bool TransferOntoCurrentModel(ModelSurfaceSnapshot snapshot, GameObject modelRoot, out string error)
    {
        error = null;
        lastSubmeshCount = 0;
        lastLayerCount = 0;
        lastTexelsCovered = 0;
        lastTexelsMatched = 0;
        lastMatchFraction = 0f;
        lastUsedFastPath = false;
        float startTime = Time.realtimeSinceStartup;

        if (snapshot == null || !snapshot.hasCapture)
        {
            error = "There is no saved painting to carry over.";
            return false;
        }

        if (paintEngine == null || layerManager == null || modelRoot == null)
        {
            error = "JalnoNor is not ready to carry the painting over yet.";
            return false;
        }

        if (!layerManager.HasLayers())
        {
            error = "The reloaded model is not ready to paint yet.";
            return false;
        }

        if (TryIdenticalLayoutTransfer(snapshot))
        {
            lastSeconds = Time.realtimeSinceStartup - startTime;
            return true;
        }

        // The index is added as a component on the snapshot and is not destroyed here; it lives
        // until the snapshot's Release or OnDestroy.
        SurfaceTriangleIndex index = snapshot.BuildIndex(indexGridResolution);
        if (index == null)
        {
            error = "JalnoNor could not read the previous model's surface.";
            return false;
        }

        int current = paintEngine.GetSubmeshCount();
        if (current <= 0)
        {
            error = "The reloaded model has no paintable surfaces.";
            return false;
        }

        lastSubmeshCount = current;
        // The floor of 1e-05 keeps the search radius positive when the old bounds are degenerate
        // or the fraction is negative. For example, a diagonal of 2.5 units times 0.02 gives a
        // radius of 0.05 units.
        float maxDist = Mathf.Max(1e-05f, snapshot.boundsDiagonal * Mathf.Max(0f, maxMatchDistanceFraction));

        SurfaceMatchMap[] maps = new SurfaceMatchMap[current];
        int covered = 0;
        int matched = 0;
        for (int s = 0; s < current; s++)
        {
            maps[s] = BuildMatchMap(s, modelRoot, index, maxDist);
            if (maps[s] != null)
            {
                covered += maps[s].texelsCovered;
                matched += maps[s].texelsMatched;
            }
        }

        lastTexelsCovered = covered;
        lastTexelsMatched = matched;
        // This is one fraction over all submeshes. A submesh that matches badly can pass if the
        // others match well; only the combined ratio is compared against minAcceptedMatchFraction.
        lastMatchFraction = covered > 0 ? (float)matched / covered : 0f;

        // Checked before the fraction test so that a model with no UV coverage reports a UV
        // problem rather than 0% matched.
        if (covered == 0)
        {
            error = "The reloaded model has no usable UVs, so the painting cannot be placed on it.";
            return false;
        }

        if (lastMatchFraction < minAcceptedMatchFraction)
        {
            error = "The reloaded model does not line up with the one you were painting (" + Mathf.RoundToInt(lastMatchFraction * 100f) +
                    "% matched), so the painting was left alone. Details: this looks like a different object rather than an edit of the same one.";
            return false;
        }

        // Every snapshot layer is written even when its maps are null. ApplyLayer skips the null
        // images, so that submesh keeps whatever the new layer already holds.
        lastLayerCount = snapshot.layers.Count;
        for (int i = 0; i < snapshot.layers.Count; i++)
        {
            ModelSnapshotLayer rec = snapshot.layers[i];
            var images = new List<Texture2D>(current);
            for (int s = 0; s < current; s++)
                images.Add(BuildLayerImage(snapshot, rec, maps[s]));

            ApplyLayer(i, rec, images);

            // The rebuilt textures are created here and are only needed while ApplyLayer writes
            // them, so each layer's textures are destroyed before the next layer is built.
            for (int s = 0; s < images.Count; s++)
            {
                if (images[s] != null)
                    Destroy(images[s]);
            }
        }

        // The index is clamped to the layer count after ApplyLayer may have grown the stack, so a
        // saved index past the end selects the last layer.
        int activeIndex = Mathf.Clamp(snapshot.activeLayerIndex, 0, layerManager.GetLayerCount() - 1);
        layerManager.SetActiveLayer(activeIndex);
        layerManager.RenderAll();

        lastSeconds = Time.realtimeSinceStartup - startTime;
        Debug.Log("[ModelReloadTransferBaker] Carried " + lastLayerCount + " layers onto " + lastSubmeshCount + " submeshes; " +
                  lastTexelsMatched + "/" + lastTexelsCovered + " texels matched (" + Mathf.RoundToInt(lastMatchFraction * 100f) +
                  "%) in " + lastSeconds.ToString("F2") + "s.");
        return true;
    }

    /// <summary>
    /// When the newly loaded model's UV layout, submesh names and paint resolutions
    /// match the snapshot on every submesh, carries every layer over verbatim and
    /// returns true - no resample, no softening.
    /// </summary>
    public bool TryIdenticalLayoutTransfer(ModelSurfaceSnapshot snapshot)
    {
        lastUsedFastPath = false;

        if (!allowIdenticalLayoutFastPath)
            return false;

        if (snapshot == null || paintEngine == null || layerManager == null)
            return false;

        int current = paintEngine.GetSubmeshCount();
        if (current <= 0)
            return false;

        if (current != snapshot.submeshCount)
            return false;

        if (snapshot.submeshUvSignatures == null || snapshot.submeshUvSignatures.Count != current)
            return false;

        if (snapshot.submeshResolutions == null || snapshot.submeshResolutions.Count != current)
            return false;

        if (snapshot.submeshNames == null || snapshot.submeshNames.Count != current)
            return false;

        // Every submesh must have a nonempty, equal signature, a matching submesh name,
        // and the SAME submesh resolution. A model reloaded at a lower quality setting
        // can keep identical UVs but a different paint resolution, and a layout-only
        // compare would silently write a mismatched painting - so the fast path
        // requires resolution parity (when it does not hold we fall through to the
        // resample path, which resamples onto the new model's resolution).
        for (int s = 0; s < current; s++)
        {
            PaintManager candidate = paintEngine.GetPaintManagerByIndex(s);
            if (candidate == null || candidate.ObjectForPainting == null)
                return false;

            Mesh mesh = PaintEngine.GetPaintManagerMesh(candidate);
            if (mesh == null)
                return false;

            // Clamped the same way Capture clamps it, so both sides hash the same submesh index;
            // the clamp never makes ForSubmesh return early for a mesh that has at least one
            // submesh.
            int sub = Mathf.Clamp(candidate.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            string signature = ReloadSurfaceSignature.ForSubmesh(mesh, sub);
            if (!ReloadSurfaceSignature.Matches(signature, snapshot.submeshUvSignatures[s]))
                return false;

            // A name mismatch with equal UVs still takes the resample path, so layers are never
            // copied onto a submesh with a different name that happens to share the same UV hash.
            if (paintEngine.GetSubmeshDisplayName(s) != snapshot.submeshNames[s])
                return false;

            Vector2Int currentResolution = paintEngine.GetSubmeshResolution(s);
            if (currentResolution.x <= 0 || currentResolution.y <= 0)
                return false;

            if (currentResolution != snapshot.submeshResolutions[s])
                return false;
        }

        for (int i = 0; i < snapshot.layers.Count; i++)
        {
            for (int s = 0; s < current; s++)
            {
                // Checked for every layer before anything is written, so the fast path either
                // applies all layers or none; returning halfway through would leave some layers
                // overwritten and then resampled a second time.
                if (snapshot.GetImage(i, s) == null)
                {
                    Debug.Log("[ModelReloadTransferBaker] Layer " + i + " has no captured image for submesh " + s + " - taking the full transfer path.");
                    return false;
                }
            }
        }

        lastSubmeshCount = current;
        lastLayerCount = snapshot.layers.Count;
        lastUsedFastPath = true;

        // The images here belong to the snapshot, so unlike the resample path they are not
        // destroyed after ApplyLayer; Release on the snapshot frees them.
        var images = new List<Texture2D>(current);
        for (int i = 0; i < snapshot.layers.Count; i++)
        {
            ModelSnapshotLayer rec = snapshot.layers[i];
            images.Clear();
            for (int s = 0; s < current; s++)
                images.Add(snapshot.GetImage(i, s));

            ApplyLayer(i, rec, images);
        }

        int activeIndex = Mathf.Clamp(snapshot.activeLayerIndex, 0, layerManager.GetLayerCount() - 1);
        layerManager.SetActiveLayer(activeIndex);
        layerManager.RenderAll();

        Debug.Log("[ModelReloadTransferBaker] UV layout unchanged on all " + current +
                  " submeshes - carried " + lastLayerCount + " layers over verbatim, no resample.");
        return true;
    }

    // ------------------------------------------------------------------
    //  Match map
    // ------------------------------------------------------------------

    /// <summary>
    /// For one submesh of the freshly loaded model, builds a texel-indexed map
    /// answering "for this place on the paint map, where on the old model does the
    /// painting come from?".
    ///
    /// Rasterises each of the new model's triangles in UV space at the paint layer's
    /// resolution, takes the 3D position of the texel's centre in the model root's
    /// local space (the space the snapshot was captured in), and asks the snapshot's
    /// index for the nearest old point under the distance and normal constraints.
    /// </summary>
    public SurfaceMatchMap BuildMatchMap(int submesh, GameObject modelRoot, SurfaceTriangleIndex index, float maxDist)
    {
        PaintManager manager = paintEngine.GetPaintManagerByIndex(submesh);
        if (manager == null || manager.ObjectForPainting == null)
            return null;

        Mesh mesh = PaintEngine.GetPaintManagerMesh(manager);
        if (mesh == null)
            return null;

        Renderer renderer = manager.ObjectForPainting.GetComponent<Renderer>();
        if (renderer == null)
            return null;

        Vector3[] positions = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        if (positions == null || positions.Length == 0)
            return null;
        if (uvs == null || uvs.Length != positions.Length)
            return null;

        int subMesh = Mathf.Clamp(manager.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        int[] triangles = mesh.GetTriangles(subMesh);
        if (triangles == null || triangles.Length < 3)
            return null;

        Vector2Int res = paintEngine.GetSubmeshResolution(submesh);
        // The map is square: only the x resolution is used, and 1024 stands in when the engine
        // reports none. A submesh with a non-square resolution is rasterised at width by width.
        int textureSize = res.x > 0 ? res.x : 1024;

        SurfaceMatchMap map = new SurfaceMatchMap(textureSize);

        // Carry the new mesh into the model root's local space - the same space the
        // snapshot's triangle soup was captured in.
        Matrix4x4 meshToLocal = modelRoot.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;

        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int ia = triangles[t];
            int ib = triangles[t + 1];
            int ic = triangles[t + 2];
            // Negative indices are not rejected here, unlike in Capture and the signature code.
            if (ia >= positions.Length || ib >= positions.Length || ic >= positions.Length)
                continue;

            Vector3 a = meshToLocal.MultiplyPoint3x4(positions[ia]);
            Vector3 b = meshToLocal.MultiplyPoint3x4(positions[ib]);
            Vector3 c = meshToLocal.MultiplyPoint3x4(positions[ic]);
            // The normal comes from the winding order of the triangle in root space. Flipped
            // winding on the new mesh reverses it, and then the normal check rejects the matches.
            Vector3 normal = Vector3.Cross(b - a, c - a);

            // Skip degenerate faces - they rasterise to nothing and a zero normal would
            // make the normal check meaningless.
            if (normal.sqrMagnitude < 1e-16f)
                continue;

            Vector3 normalUnit = normal.normalized;

            Vector2 uvA = uvs[ia];
            Vector2 uvB = uvs[ib];
            Vector2 uvC = uvs[ic];

            Vector2 pA = new Vector2(uvA.x * textureSize, uvA.y * textureSize);
            Vector2 pB = new Vector2(uvB.x * textureSize, uvB.y * textureSize);
            Vector2 pC = new Vector2(uvC.x * textureSize, uvC.y * textureSize);

            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pA.x, Mathf.Min(pB.x, pC.x))));
            // Ceil on the upper bound can reach one texel past the triangle; the barycentric test
            // below drops those extra texels.
            int maxX = Mathf.Min(textureSize - 1, Mathf.CeilToInt(Mathf.Max(pA.x, Mathf.Max(pB.x, pC.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pA.y, Mathf.Min(pB.y, pC.y))));
            int maxY = Mathf.Min(textureSize - 1, Mathf.CeilToInt(Mathf.Max(pA.y, Mathf.Max(pB.y, pC.y))));

            for (int py = minY; py <= maxY; py++)
            {
                for (int px = minX; px <= maxX; px++)
                {
                    // Evaluate at the texel centre.
                    Vector3 bary = Barycentric(new Vector2(px + 0.5f, py + 0.5f), pA, pB, pC);
                    // A texel centre exactly on a shared edge passes for both triangles; the
                    // mapped check below keeps the first one's result.
                    if (bary.x < 0f || bary.y < 0f || bary.z < 0f)
                        continue;

                    // Texels already matched through an earlier triangle are left alone.
                    int texel = py * textureSize + px;
                    // A texel is marked mapped only when a match is found, so a texel that failed
                    // through one triangle is tried again, and counted as covered again, by each
                    // later triangle that contains it. texelsCovered can therefore exceed the
                    // number of distinct texels.
                    if (map.mapped[texel])
                        continue;

                    map.texelsCovered++;

                    Vector3 newPoint = a * bary.x + b * bary.y + c * bary.z;

                    Vector2 oldUv;
                    int oldSubmesh;
                    float distance;
                    if (!index.FindClosest(newPoint, normalUnit, maxDist, minNormalDot, out oldUv, out oldSubmesh, out distance))
                        continue;

                    map.oldUv[texel] = oldUv;
                    map.oldSubmesh[texel] = oldSubmesh;
                    map.mapped[texel] = true;
                    map.texelsMatched++;
                }
            }
        }

        return map;
    }

    // ------------------------------------------------------------------
    //  Layer rebuild
    // ------------------------------------------------------------------

    /// <summary>
    /// Rebuilds one layer onto the new model: for every texel the new model's match map
    /// answers for, sample the old layer there (bilinear); leave the rest empty, then pad
    /// the gaps a little. Returns the new image, or null without a map or layer.
    /// </summary>
    public Texture2D BuildLayerImage(ModelSurfaceSnapshot snapshot, ModelSnapshotLayer rec, SurfaceMatchMap map)
    {
        if (map == null || rec == null)
            return null;

        int res = map.resolution;
        // Unmapped texels start as all-zero Color32, fully transparent, and that is what remains
        // wherever dilation does not reach.
        Color32[] pixels = new Color32[res * res];
        bool[] filled = new bool[res * res];

        int submeshTotal = snapshot.submeshCount;

        // Source layer textures are read once, per old submesh.
        Color32[][] source = new Color32[submeshTotal][];
        int[] sourceW = new int[submeshTotal];
        int[] sourceH = new int[submeshTotal];
        for (int s = 0; s < submeshTotal; s++)
        {
            // The image is indexed by the OLD submesh number recorded in the map, not by the new
            // submesh being built, so paint can move between submeshes.
            Texture2D src = rec.images != null && s < rec.images.Length ? rec.images[s] : null;
            if (src == null)
                continue;
            source[s] = src.GetPixels32();
            sourceW[s] = src.width;
            sourceH[s] = src.height;
        }

        for (int i = 0; i < pixels.Length; i++)
        {
            if (!map.mapped[i])
                continue;

            int oldSubmesh = map.oldSubmesh[i];
            if (oldSubmesh < 0 || oldSubmesh >= submeshTotal || source[oldSubmesh] == null)
                continue;

            Vector2 oldUv = map.oldUv[i];
            pixels[i] = SampleBilinear(source[oldSubmesh], sourceW[oldSubmesh], sourceH[oldSubmesh], oldUv.x, oldUv.y);
            filled[i] = true;
        }

        Dilate(pixels, filled, res, dilationPasses);

        Texture2D result = new Texture2D(res, res, TextureFormat.RGBA32, false);
        // Repeat wrap on the result, while sampling clamps UVs to 0..1 in SampleBilinear.
        result.wrapMode = TextureWrapMode.Repeat;
        result.SetPixels32(pixels);
        result.Apply(false);
        return result;
    }

    // ------------------------------------------------------------------
    //  Writing the layer stack back
    // ------------------------------------------------------------------

    private void ApplyLayer(int layerIndex, ModelSnapshotLayer rec, List<Texture2D> images)
    {
        int index;
        if (layerIndex < layerManager.GetLayerCount())
        {
            index = layerIndex;
        }
        else
        {
            // The snapshot can hold more paint layers than the freshly loaded model
            // starts with. Grow the stack rather than dropping the painting.
            Texture2D first = images.Count > 0 ? images[0] : null;
            // The first submesh image seeds the new layer; the loop below writes every submesh
            // again, including the first.
            index = layerManager.AddImageLayerUndoable(rec.name, first, false);
            if (index < 0)
                return;
        }

        for (int s = 0; s < images.Count; s++)
        {
            if (images[s] == null)
                continue;
            layerManager.OverwriteLayerWithImage(index, images[s], s, /*undoable:*/ false);
        }

        // Name and settings are applied even to existing layers, so a reused slot takes on the
        // snapshot layer's identity.
        layerManager.RenameLayer(index, rec.name);
        layerManager.SetLayerOpacity(index, rec.opacity);
        layerManager.SetLayerBlendingMode(index, rec.blendingMode);
        layerManager.SetLayerVisible(index, rec.visible);
    }

    // ------------------------------------------------------------------
    //  Pixel helpers
    // ------------------------------------------------------------------

    private static Color32 SampleBilinear(Color32[] pixels, int w, int h, float u, float v)
    {
        // Maps UV 0..1 to pixel centres at the ends, 0..w-1, with no half-texel offset. For
        // example, u = 0.5 on a 1024 texture gives x = 511.5, which blends pixels 511 and 512
        // evenly.
        float x = Mathf.Clamp01(u) * (w - 1);
        float y = Mathf.Clamp01(v) * (h - 1);

        int x0 = Mathf.FloorToInt(x);
        int y0 = Mathf.FloorToInt(y);
        // At the last row or column, x1 equals x0, so the blend falls back to a copy of the edge
        // pixel instead of reading past the end.
        int x1 = Mathf.Min(x0 + 1, w - 1);
        int y1 = Mathf.Min(y0 + 1, h - 1);

        float tx = x - x0;
        float ty = y - y0;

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

    private static int Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
    {
        float top = a + (b - a) * tx;
        float bottom = c + (d - c) * tx;
        // The clamp guards the byte cast against float overshoot; interpolation between bytes
        // stays in 0..255 anyway.
        return Mathf.Clamp(Mathf.RoundToInt(top + (bottom - top) * ty), 0, 255);
    }

    /// <summary>
    /// Pads the gaps in the resampled image with the average of their already-filled
    /// neighbours, one ring per pass for up to <paramref name="passes"/> rings, so the
    /// painting is not picked apart along the boundaries of the new model's UV islands.
    /// Stops early once a pass fills nothing.
    /// </summary>
    private static void Dilate(Color32[] pixels, bool[] filled, int res, int passes)
    {
        if (passes <= 0)
            return;

        for (int pass = 0; pass < passes; pass++)
        {
            bool[] next = null;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    int idx = y * res + x;
                    if (filled[idx])
                        continue;

                    int sr = 0;
                    int sg = 0;
                    int sb = 0;
                    int sa = 0;
                    int n = 0;

                    for (int oy = -1; oy <= 1; oy++)
                    {
                        int ny = y + oy;
                        if (ny < 0 || ny >= res)
                            continue;

                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < 0 || nx >= res)
                                continue;

                            int nIdx = ny * res + nx;
                            if (!filled[nIdx])
                                continue;

                            Color32 c = pixels[nIdx];
                            sr += c.r;
                            sg += c.g;
                            sb += c.b;
                            sa += c.a;
                            n++;
                        }
                    }

                    if (n == 0)
                        continue;

                    // A plain average of up to 8 filled neighbours, with alpha included, so
                    // padding next to half-transparent paint is half-transparent too. Integer
                    // division truncates, for example (255 + 254) / 2 = 254.
                    pixels[idx] = new Color32((byte)(sr / n), (byte)(sg / n), (byte)(sb / n), (byte)(sa / n));

                    // Mark this texel as filled only after the scan, so a texel written
                    // in this pass is never read as a neighbour in the same pass.
                    if (next == null)
                        next = new bool[res * res];
                    next[idx] = true;
                }
            }

            // A pass that filled nothing means no gap has a filled neighbour left.
            if (next == null)
                break;

            // Promote this pass's filled texels so the next pass sees them as
            // filled neighbours - one ring outward per pass.
            for (int i = 0; i < filled.Length; i++)
            {
                if (next[i])
                    filled[i] = true;
            }
        }
    }

    private static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a;
        Vector2 v1 = c - a;
        Vector2 v2 = p - a;

        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);

        float denom = d00 * d11 - d01 * d01;
        // A zero-area UV triangle returns -1 weights, which fail the inside test, so it paints no
        // texels.
        if (Mathf.Abs(denom) < 1e-12f)
            return new Vector3(-1f, -1f, -1f);

        float w = (d11 * d20 - d01 * d21) / denom;
        float x = (d00 * d21 - d01 * d20) / denom;
        // Returns the weights for a, b and c in that order, which is the order BuildMatchMap uses
        // to weight the 3D corners.
        return new Vector3(1f - w - x, w, x);
    }
}

/// <summary>
/// A texel-indexed lookup for one submesh of the new model: "this texel of the NEW
/// model's UV layout has no answer", otherwise "sample the OLD model's UV
/// <c>oldUv</c> on submesh <c>oldSubmesh</c>". With it the layer rebuild becomes a
/// plain resample.
/// </summary>
public class SurfaceMatchMap
{
    public int resolution;

    /// <summary>Parallel to the resolution^2 texels: is there an old model point for it.</summary>
    public bool[] mapped;

    /// <summary>Where on the old model. Only meaningful where mapped[i] is true.</summary>
    public Vector2[] oldUv;

    /// <summary>Which old submesh that UV lives in. Only meaningful where mapped[i] is true.</summary>
    public int[] oldSubmesh;

    /// <summary>Texels that received geometry from the new model at all.</summary>
    public int texelsCovered;

    /// <summary>Texels that found an old point within range and normal agreement.</summary>
    public int texelsMatched;

    public SurfaceMatchMap(int res)
    {
        resolution = res;
        int count = res * res;
        mapped = new bool[count];
        oldUv = new Vector2[count];
        oldSubmesh = new int[count];

        // -1 marks "no old submesh"; BuildLayerImage rejects it along with any out-of-range value.
        for (int i = 0; i < count; i++)
            oldSubmesh[i] = -1;
    }

    /// <summary>Fraction of the new model's covered texels that found an old point.</summary>
    public float MatchFraction()
    {
        if (texelsCovered <= 0)
            return 0f;
        return (float)texelsMatched / texelsCovered;
    }
}

/// <summary>
/// Everything the OLD loaded model needs to carry its painting onto a freshly loaded
/// copy of the same 3D file.
///
/// <para>The old surface is captured as a <b>triangle soup of 3D points</b> - every
/// paintable face contributes its three corners, carrying {local position, old UV,
/// submesh} - so the new model can be matched against it where it actually is, in 3D.</para>
///
/// <para>Every paint layer is also read back as plain pixels per submesh, so the
/// painting survives replacing the model.</para>
/// </summary>
public class ModelSurfaceSnapshot : MonoBehaviour
{
    /// <summary>Where the captured model came from.</summary>
    public string sourcePath = "";

    /// <summary>Display names of the captured model's paintable submeshes, indexed by
    /// submesh. The fast path refuses unless this matches the new model exactly.</summary>
    public List<string> submeshNames = new List<string>();

    /// <summary>Per-submesh paint resolutions (PaintEngine.GetSubmeshResolution), indexed
    /// by submesh. The fast path refuses unless this matches the new model exactly - a model
    /// reloaded at a lower quality setting keeps identical UVs at a different resolution.</summary>
    public List<Vector2Int> submeshResolutions = new List<Vector2Int>();

    /// <summary>
    /// UV identity signature per submesh - computed at capture time with the same
    /// ReloadSurfaceSignature.ForSubmesh the new model is checked with, and compared
    /// verbatim by TryIdenticalLayoutTransfer.
    /// </summary>
    public List<string> submeshUvSignatures = new List<string>();

    /// <summary>The painting layers, read back off the GPU as plain pixels.</summary>
    public List<ModelSnapshotLayer> layers = new List<ModelSnapshotLayer>();

    /// <summary>The active layer's index at capture time.</summary>
    public int activeLayerIndex;

    /// <summary>Triangle soup, one entry per corner (submesh one entry per triangle):
    /// positions in the model root's local space.</summary>
    private List<Vector3> soupPositions = new List<Vector3>();
    private List<Vector2> soupUvs = new List<Vector2>();
    private List<int> soupSubmesh = new List<int>();

    public Bounds localBounds;
    public float boundsDiagonal;
    public int capturedTriangles;
    public int submeshCount;

    public bool hasCapture;

    // ------------------------------------------------------------------
    //  Capture
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads every paintable submesh's geometry and UVs into the triangle soup, tagged
    /// by submesh index, records the submesh names, resolutions and UV signatures, and
    /// reads every paint layer back as pixels.
    /// </summary>
    public bool Capture(PaintEngine paintEngine, LayerManager layerManager, GameObject modelRoot, string path, out string error)
    {
        error = null;
        Release();

        if (paintEngine == null || layerManager == null || modelRoot == null)
        {
            error = "Nothing is loaded to snapshot.";
            return false;
        }

        if (!layerManager.HasLayers())
        {
            error = "Start painting before reloading - there is nothing to carry over.";
            return false;
        }

        sourcePath = path;
        submeshCount = paintEngine.GetSubmeshCount();
        if (submeshCount <= 0)
        {
            error = "The loaded model has no paintable submeshes.";
            return false;
        }

        // Positions are stored in the model root's local space.
        Matrix4x4 meshToLocal = modelRoot.transform.worldToLocalMatrix;

        Vector3 minPos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 maxPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        bool anyVertex = false;

        for (int sub = 0; sub < submeshCount; sub++)
        {
            PaintManager manager = paintEngine.GetPaintManagerByIndex(sub);
            // Names, resolutions and an empty signature are added before any skip, so the three
            // lists always stay aligned with the submesh index and have exactly submeshCount
            // entries.
            submeshNames.Add(paintEngine.GetSubmeshDisplayName(sub));
            submeshResolutions.Add(paintEngine.GetSubmeshResolution(sub));
            submeshUvSignatures.Add("");
            if (manager == null || manager.ObjectForPainting == null)
                continue;

            Mesh mesh = PaintEngine.GetPaintManagerMesh(manager);
            if (mesh == null)
                continue;

            Renderer renderer = manager.ObjectForPainting.GetComponent<Renderer>();
            if (renderer == null)
                continue;

            Matrix4x4 meshToModel = meshToLocal * renderer.transform.localToWorldMatrix;

            Vector3[] positions = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            if (positions == null || positions.Length == 0)
                continue;
            if (uvs == null || uvs.Length != positions.Length)
                continue;

            int subMesh = Mathf.Clamp(manager.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            int[] triangles = mesh.GetTriangles(subMesh);
            if (triangles == null || triangles.Length < 3)
                continue;

            submeshUvSignatures[sub] = ReloadSurfaceSignature.ForSubmesh(mesh, subMesh);

            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int ia = triangles[t];
                int ib = triangles[t + 1];
                int ic = triangles[t + 2];
                if (ia < 0 || ib < 0 || ic < 0)
                    continue;
                if (ia >= positions.Length || ib >= positions.Length || ic >= positions.Length)
                    continue;

                Vector3 pa = meshToModel.MultiplyPoint3x4(positions[ia]);
                Vector3 pb = meshToModel.MultiplyPoint3x4(positions[ib]);
                Vector3 pc = meshToModel.MultiplyPoint3x4(positions[ic]);

                soupPositions.Add(pa);
                soupPositions.Add(pb);
                soupPositions.Add(pc);

                soupUvs.Add(uvs[ia]);
                soupUvs.Add(uvs[ib]);
                soupUvs.Add(uvs[ic]);

                // One submesh tag per triangle against three positions and UVs, so the soup's
                // triangle t has corners 3t to 3t+2 and submesh entry t.
                soupSubmesh.Add(sub);

                minPos = Vector3.Min(minPos, Vector3.Min(pa, Vector3.Min(pb, pc)));
                maxPos = Vector3.Max(maxPos, Vector3.Max(pa, Vector3.Max(pb, pc)));
                anyVertex = true;
            }
        }

        capturedTriangles = soupSubmesh.Count;

        if (!anyVertex || capturedTriangles == 0)
        {
            error = "JalnoNor could not read the current model's UVs, so there is nothing to carry over.";
            // Release on failure so that hasCapture and the partly filled lists do not leave a
            // half-built snapshot behind.
            Release();
            return false;
        }

        localBounds = new Bounds((minPos + maxPos) * 0.5f, maxPos - minPos);
        // This is the diagonal of the axis-aligned box in root space; a 3 by 4 by 12 box gives 13,
        // which scales the match radius.
        boundsDiagonal = (maxPos - minPos).magnitude;

        // -------------------------------------------------------------
        //  Layer pixel snapshot
        // -------------------------------------------------------------
        activeLayerIndex = layerManager.GetActiveLayerIndex();
        int layerCount = layerManager.GetLayerCount();
        for (int i = 0; i < layerCount; i++)
        {
            // Read each submesh back at the paint resolution it actually owns, so the
            // snapshot is not resampled at capture time.
            ModelSnapshotLayer rec = new ModelSnapshotLayer();
            rec.name = layerManager.GetLayerName(i);
            rec.opacity = layerManager.GetLayerOpacity(i);
            rec.blendingMode = layerManager.GetLayerBlendingMode(i);
            rec.visible = layerManager.IsLayerVisible(i);
            rec.images = new Texture2D[submeshCount];
            for (int s = 0; s < submeshCount; s++)
            {
                Vector2Int res = submeshResolutions[s];
                int dstW = res.x > 0 ? res.x : 1024;
                // A missing height falls back to the width, and a missing width to 1024, matching
                // the square map size BuildMatchMap uses.
                int dstH = res.y > 0 ? res.y : dstW;
                rec.images[s] = layerManager.ReadLayerTexture(i, s, dstW, dstH);
            }
            layers.Add(rec);
        }

        hasCapture = true;
        Debug.Log("[ModelSurfaceSnapshot] Captured " + capturedTriangles + " triangles, "
                  + submeshCount + " submeshes, " + layers.Count + " layers from " + sourcePath);
        return true;
    }

    /// <summary>
    /// Builds the captured soup into the spatial index the match queries. The index is a
    /// component on this snapshot's GameObject and is destroyed by <see cref="Release"/>.
    /// </summary>
    public SurfaceTriangleIndex BuildIndex(int gridResolution)
    {
        if (!hasCapture)
            return null;

        SurfaceTriangleIndex index = gameObject.AddComponent<SurfaceTriangleIndex>();
        // The grid resolution has a floor of 4 cells per axis, whatever value is passed in.
        index.gridResolution = Mathf.Max(4, gridResolution);
        index.Build(soupPositions, soupUvs, soupSubmesh);
        if (!index.isBuilt)
        {
            Destroy(index);
            return null;
        }

        return index;
    }

    /// <summary>Captured pixels for (layer, submesh), or null if that layer has none for
    /// that submesh.</summary>
    public Texture2D GetImage(int layerIndex, int submesh)
    {
        if (layerIndex < 0 || layerIndex >= layers.Count)
            return null;

        ModelSnapshotLayer rec = layers[layerIndex];
        if (rec.images == null || submesh < 0 || submesh >= rec.images.Length)
            return null;

        return rec.images[submesh];
    }

    /// <summary>Frees the layer pixel snapshots, clears the triangle soup and the
    /// recorded submesh data, and destroys any spatial index built from it.</summary>
    public void Release()
    {
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] != null)
                layers[i].Release();
        }
        layers.Clear();
        submeshNames.Clear();
        submeshResolutions.Clear();
        submeshUvSignatures.Clear();

        soupPositions.Clear();
        soupUvs.Clear();
        soupSubmesh.Clear();
        submeshCount = 0;
        capturedTriangles = 0;
        boundsDiagonal = 0f;
        activeLayerIndex = 0;
        sourcePath = "";

        hasCapture = false;

        // Every index component on the object is destroyed, so indexes built by repeated transfer
        // calls do not pile up.
        SurfaceTriangleIndex[] indexes = GetComponents<SurfaceTriangleIndex>();
        for (int i = 0; i < indexes.Length; i++)
        {
            indexes[i].Release();
            Destroy(indexes[i]);
        }
    }

    private void OnDestroy()
    {
        Release();
    }
}

/// <summary>One layer's pixel snapshot and its layer settings.</summary>
public class ModelSnapshotLayer
{
    public string name = "";
    public float opacity = 1f;
    public BlendingMode blendingMode;
    public bool visible = true;

    /// <summary>Per original submesh, in submesh order.
    /// Release() destroys every non-null image.</summary>
    public Texture2D[] images;

    public void Release()
    {
        if (images == null)
            return;
        for (int i = 0; i < images.Length; i++)
        {
            if (images[i] != null)
                UnityEngine.Object.Destroy(images[i]);
            images[i] = null;
        }
        images = null;
    }
}

/// <summary>UV identity signature of one submesh - used both when capturing the
/// snapshot and when checking the newly loaded model, so identical mesh data gives
/// identical signatures. Covers every triangle index and its UV pair, hashed with
/// 64-bit FNV-1a. An empty string means no usable signature.
/// </summary>
public static class ReloadSurfaceSignature
{
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static string ForSubmesh(Mesh mesh, int submeshIndex)
    {
        if (mesh == null)
            return "";
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount)
            return "";

        Vector2[] uvs = mesh.uv;
        if (uvs == null || uvs.Length == 0)
            return "";

        int[] triangles = mesh.GetTriangles(submeshIndex);
        if (triangles == null || triangles.Length < 3)
            return "";

        ulong h = FnvOffset;
        // Feeding the index count first means a submesh whose index list is a prefix of another's
        // still gets a different signature.
        h = Feed(h, triangles.Length);
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int a = triangles[t];
            int b = triangles[t + 1];
            int c = triangles[t + 2];
            // Any out-of-range index yields an empty signature, and Matches never accepts an empty
            // string, so a malformed submesh always falls off the fast path.
            if (a < 0 || b < 0 || c < 0)
                return "";
            if (a >= uvs.Length || b >= uvs.Length || c >= uvs.Length)
                return "";

            h = Feed(h, a);
            h = Feed(h, b);
            h = Feed(h, c);
            h = Feed(h, uvs[a]);
            h = Feed(h, uvs[b]);
            h = Feed(h, uvs[c]);
        }

        return h.ToString("x16");
    }

    public static bool Matches(string a, string b)
    {
        // Two empty signatures must not count as identical; Capture stores an empty signature for
        // every submesh it skips, so without this check two unreadable submeshes would match.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        return a == b;
    }

    /// <summary>
    /// Feeds the int's four bytes low to high, one FNV-1a multiply per byte, so the hash follows
    /// the bit pattern rather than the numeric value; -1 and 255 feed different bytes.
    /// </summary>
    private static ulong Feed(ulong h, int value)
    {
        h ^= (uint)(value & 0xFF);
        h *= FnvPrime;
        h ^= (uint)((value >> 8) & 0xFF);
        h *= FnvPrime;
        h ^= (uint)((value >> 16) & 0xFF);
        h *= FnvPrime;
        h ^= (uint)((value >> 24) & 0xFF);
        h *= FnvPrime;
        return h;
    }

    // Reinterprets a float's bits as an int for hashing.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    private struct FloatBits
    {
        [System.Runtime.InteropServices.FieldOffset(0)] public float f;
        [System.Runtime.InteropServices.FieldOffset(0)] public int i;
    }

    /// <summary>
    /// Hashes the raw bit pattern of each float, so UVs that differ in the last bit give different
    /// signatures, and 0.0 and -0.0 hash apart even though they compare equal.
    /// </summary>
    private static ulong Feed(ulong h, Vector2 v)
    {
        ReloadSurfaceSignature.FloatBits fb;
        fb.i = 0;
        fb.f = v.x;
        h = Feed(h, fb.i);
        fb.f = v.y;
        h = Feed(h, fb.i);
        return h;
    }
}
