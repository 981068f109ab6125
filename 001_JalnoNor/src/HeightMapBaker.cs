using System.IO;
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// Displacement companion to <see cref="AOBaker"/>: the SIGNED distance along each texel's tangent normal from the high
/// poly, written out as a paintable layer. Far side reads toward white (+0.5 = the tangent cage), near side toward black
/// (-0.5 - the relief pokes through the cage). Same ray records, same seam dilation, same layer plumbing - so the height
/// layer and the AO layer line up texel for texel.
/// </summary>
public class HeightMapBaker : MonoBehaviour
{
    public LayerManager layerManager;
    public TextureExporter textureExporter;
    public AppManager appManager;

    /// <summary>The name the height layer is added under.</summary>
    public string layerName = "Height";

    /// <summary>How many pixels the encoded texels are dilated across UV seams.</summary>
    public int seamPadPixels = 4;

    /// <summary>
    /// Override the shared range (world units either side of the mid grey). Zero means "use the cage slider" -
    /// which is what keeps this layer in register with the AO and world-normal layers.
    /// </summary>
    public float rangeOverride = 0f;

    /// <summary>Normalise to the measured min/max instead of the slider (flattens the midpoint if it is off-centre).</summary>
    public bool autoRange = false;

    /// <summary>
    /// Flips the final 0..1 value after clamping, so far side reads black and near side white; mid
    /// grey stays mid grey.
    /// </summary>
    public bool invert = false;

    public Texture2D lastBaked;
    public float lastMinHeight;
    public float lastMaxHeight;
    public int lastTexelsEncoded;
    public int lastTexelsMissed;

    /// <summary>
    /// Opaque handle from the layer manager, kept so the same layer is found again even if its
    /// index shifts or it is renamed.
    /// </summary>
    private object layerHandle;

    /// <summary>
    /// Returns the height layer's index, creating it black if neither the remembered handle nor the
    /// name finds one; -1 when there are no layers or the add fails.
    /// </summary>
    public int EnsureLayer()
    {
        if (layerManager == null || !layerManager.HasLayers())
        {
            return -1;
        }
        int found = layerManager.IndexOfLayer(layerHandle);
        if (found < 0)
        {
            found = layerManager.FindLayerByName(layerName);
        }
        if (found < 0)
        {
            found = layerManager.AddLayerWithTexture(layerName, Texture2D.blackTexture, false);
            if (found < 0)
            {
                return -1;
            }
            Debug.Log("[HeightMap] Created layer '" + layerName + "' at index " + found + ".");
        }
        // Refresh the handle every call so a layer found by name or newly added becomes the
        // remembered one.
        layerHandle = layerManager.GetLayerHandle(found);
        return found;
    }

    // ------------------------------------------------------------------ bake

    /// <summary>Signed distances to a height texture.</summary>
    public Texture2D Bake(MeshBakeRasterizer rasterizer, HighPolyProjector.HitSample[] hits, float cage)
    {
        lastTexelsEncoded = 0;
        lastTexelsMissed = 0;
        lastMinHeight = 0f;
        lastMaxHeight = 0f;

        if (rasterizer == null || hits == null)
        {
            return null;
        }
        int res = rasterizer.resolution;
        int count = res * res;
        if (rasterizer.texelMapped == null || rasterizer.texelMapped.Length != count || hits.Length != count)
        {
            Debug.LogError("[HeightMap] Texel arrays and hit array disagree on size.");
            return null;
        }

        bool[] mapped = rasterizer.texelMapped;

        // ---- measure -------------------------------------------------------
        //
        // Min and max signed distance over the mapped texels whose rays hit; both stay at zero when none did.
        bool any = false;
        float minH = 0f, maxH = 0f;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i] || !hits[i].mapped)
            {
                continue;
            }
            float x = hits[i].signedDistance;
            if (!any)
            {
                minH = x;
                maxH = x;
                any = true;
            }
            else
            {
                if (x < minH) minH = x;
                if (x > maxH) maxH = x;
            }
        }
        lastMinHeight = minH;
        lastMaxHeight = maxH;

        // Zero or negative cage is floored at 1e-6 so the divide below never hits zero; a positive
        // override wins over the cage.
        float range = rangeOverride > 0f ? rangeOverride : Mathf.Max(1e-6f, cage);
        Color[] pixels = new Color[count];
        bool[] haveSource = new bool[count];
        Color grey = new Color(0.5f, 0.5f, 0.5f, 1f);

        for (int i = 0; i < count; i++)
        {
            // Unmapped texels get alpha 0 so the seam dilator and later compositing can tell them
            // apart from mapped mid grey.
            pixels[i] = mapped[i] ? grey : new Color(0.5f, 0.5f, 0.5f, 0f);
            if (!mapped[i])
            {
                continue;
            }
            // A texel that rays never reached has no height - it stays at mid grey (cage height).
            if (!hits[i].mapped)
            {
                lastTexelsMissed++;
                continue;
            }
            float d = hits[i].signedDistance;
            float v;
            // Needs maxH > minH: with one distinct value the span is zero and this would divide by
            // it, so that case falls back to the cage range.
            if (autoRange && maxH > minH)
            {
                v = (d - minH) / (maxH - minH);
            }
            else
            {
                // +range (the cage) is white, -range is black, and zero is EXACTLY grey. Clamped: a hit can land past the range.
                v = 0.5f + 0.5f * (d / range);
            }
            v = Mathf.Clamp01(v);
            if (invert)
            {
                v = 1f - v;
            }
            pixels[i] = new Color(v, v, v, 1f);
            // Only encoded texels seed the dilation; missed texels stay grey but are treated as
            // empty and may be overwritten.
            haveSource[i] = true;
            lastTexelsEncoded++;
        }

        if (seamPadPixels > 0)
        {
            AOSeamDilator.Dilate(pixels, haveSource, res, res, seamPadPixels, true);
        }

        // Linear (last argument true) so the stored greys are the encoded values, with no sRGB
        // conversion.
        Texture2D output = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        output.wrapMode = TextureWrapMode.Clamp;
        output.SetPixels(pixels);
        output.Apply(false);

        Debug.Log("[HeightMap] Encoded " + lastTexelsEncoded + " texel(s), " + lastTexelsMissed + " missed, " +
            "measured " + minH.ToString("F4") + " .. " + maxH.ToString("F4") + " over range " + range.ToString("F4") + ".");
        return output;
    }

    public bool WriteToLayer(Texture2D tex, int positional)
    {
        int layerIndex = EnsureLayer();
        if (layerIndex < 0 || tex == null)
        {
            return false;
        }
        // Layer index comes first, image second; visibility is forced on so a freshly written
        // height layer is seen even if it was hidden.
        layerManager.OverwriteLayerWithImage(layerIndex, tex, positional);
        layerManager.SetLayerBlendingMode(layerIndex, BlendingMode.Normal);
        layerManager.SetLayerVisible(layerIndex, true);
        lastBaked = tex;
        return true;
    }

    // ------------------------------------------------------------------ export

    [ContextMenu("Export Last Height Map To PNG")]
    public void ExportLast()
    {
        if (lastBaked == null)
        {
            Debug.LogWarning("[HeightMap] Nothing baked yet.");
            return;
        }
        string modelName = appManager != null ? appManager.currentModelName : "Model";
        string fileName = modelName + "_Height.png";

        // Prefer the exporter when one is wired up.
        if (textureExporter != null)
        {
            textureExporter.ExportSingleTexture(lastBaked, fileName);
            return;
        }

        // Fallback path: writes straight to the persistent data folder and overwrites any earlier
        // file of the same name.
        string path = Path.Combine(Application.persistentDataPath, fileName);
        File.WriteAllBytes(path, lastBaked.EncodeToPNG());
        Debug.Log("[HeightMap] Saved " + path);
    }
}
