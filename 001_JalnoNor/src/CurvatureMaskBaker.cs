using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Shared machinery of the bakers that turn the cached curvature of each sub-mesh into a mask in the
/// active layer (smart wear, grime, the normal debug view). Per visible sub-mesh it makes sure the
/// curvature is baked at <see cref="resolution"/>, shades every mapped texel, optionally only those seen
/// through a screen region (other texels keep the layer's content), pads the seams and writes the layer.
/// </summary>
public abstract class CurvatureMaskBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public CurvatureBaker curvatureBaker;
    public MeshBakeRasterizer rasterizer;
    public AOSeamDilator seamDilator;
    public BakeBreakupNoise breakup;

    [Tooltip("Resolution of the curvature the mask is built from.")]
    public int resolution = 512;

    [Tooltip("Texels to flood past the baked islands. 0 disables.")]
    public int seamPadPixels = 4;

    [Tooltip("Milliseconds of work per frame before yielding.")]
    public float frameBudgetMs = 20f;

    public bool isBaking;
    public bool lastBakeCancelled;
    public float progress;

    bool cancelRequested;

    /// <summary>Tag for log lines.</summary>
    protected abstract string Tag { get; }

    /// <summary>Shades texel <paramref name="t"/> of a sub-mesh's curvature; false leaves it empty.</summary>
    protected abstract bool Shade(CurvatureBaker.CurvatureData data, int t, Vector3 worldPos, out Color color);

    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    /// <summary>Starts a bake into the active layer; <paramref name="cam"/> null = the whole model, else only the region.</summary>
    protected void StartBakeInto(Rect region, Camera cam, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking || paintEngine == null || layerManager == null || curvatureBaker == null || !layerManager.HasLayers()
            || layerManager.GetActiveLayerIndex() < 0)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(region, cam, onProgress, onDone));
    }

    IEnumerator BakeRoutine(Rect region, Camera cam, Action<float, string> onProgress, Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        int layerIndex = layerManager.GetActiveLayerIndex();
        if (curvatureBaker.rasterizer == null) curvatureBaker.rasterizer = rasterizer;
        curvatureBaker.curvatureResolution = Mathf.Max(16, resolution);

        List<int> positional = new List<int>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            positional.Add(i);
        }

        // Each stale sub-mesh is attempted once, so one that fails does not hold back the rest.
        for (int n = 0; n < positional.Count && curvatureBaker.rasterizer != null && !cancelRequested; n++)
        {
            PaintManager pm = paintEngine.activePaintManagers[positional[n]];
            if (curvatureBaker.HasFreshCurvature(pm)) continue;
            Report(onProgress, 0.5f * (n + 1) / positional.Count, "measuring curvature");
            curvatureBaker.BuildCurvature(pm);
            yield return null;
        }

        Camera regionCam = cam;
        int baked = 0;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        for (int n = 0; n < positional.Count && !cancelRequested; n++)
        {
            PaintManager pm = paintEngine.activePaintManagers[positional[n]];
            CurvatureBaker.CurvatureData data = curvatureBaker.GetCurvature(pm);
            if (data == null) continue;
            int res = data.resolution;
            int total = res * res;
            Report(onProgress, 0.5f + 0.5f * n / positional.Count, "Submesh " + (n + 1) + " of " + positional.Count);

            Color[] pixels = new Color[total];
            bool[] filled = new bool[total];
            Texture2D existing = regionCam != null ? layerManager.ReadLayerTexture(layerIndex, positional[n], res, res) : null;
            if (existing != null)
            {
                pixels = existing.GetPixels();
                Destroy(existing);
            }
            int written = 0;
            for (int t = 0; t < total; t++)
            {
                if (!data.mapped[t]) continue;
                Vector3 wp = data.xform != null ? data.xform.TransformPoint(data.localPos[t]) : data.localPos[t];
                bool inside = regionCam == null || InRegion(regionCam, region, wp, data.worldNormal[t]);
                if (inside)
                {
                    Color c;
                    if (Shade(data, t, wp, out c))
                    {
                        pixels[t] = c;
                        written++;
                    }
                    else pixels[t] = new Color(0f, 0f, 0f, 0f);
                }
                filled[t] = regionCam == null || inside || pixels[t].a > 0f;
                if ((t & 4095) == 0 && sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
                {
                    yield return null;
                    sw.Restart();
                    if (cancelRequested) break;
                }
            }
            if (cancelRequested || written == 0) continue;
            if (seamPadPixels > 0) AOSeamDilator.Dilate(pixels, filled, res, res, seamPadPixels, false);

            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.SetPixels(pixels);
            tex.Apply(false);
            layerManager.OverwriteLayerWithImage(layerIndex, tex, positional[n]);
            Destroy(tex);
            baked++;
        }

        if (baked > 0)
        {
            layerManager.SetLayerVisible(layerIndex, true);
            layerManager.RenderAll();
        }
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[" + Tag + "] Baked " + baked + " submesh(es)" + (lastBakeCancelled ? " (CANCELLED)." : "."));
        if (onDone != null) onDone(baked > 0 && !lastBakeCancelled);
    }

    void Report(Action<float, string> onProgress, float p, string msg)
    {
        progress = Mathf.Clamp01(p);
        if (onProgress != null) onProgress(progress, msg);
    }

    /// <summary>True when the point faces the camera, lies inside the screen rect and nothing hides it.</summary>
    static bool InRegion(Camera cam, Rect region, Vector3 wp, Vector3 normal)
    {
        Vector3 s = cam.WorldToScreenPoint(wp);
        if (s.z <= 0f || !region.Contains(new Vector2(s.x, s.y))) return false;
        Vector3 toCam = cam.transform.position - wp;
        if (Vector3.Dot(normal, toCam) <= 0f) return false;
        float dist = toCam.magnitude;
        RaycastHit hit;
        return !Physics.Raycast(cam.transform.position, -toCam / Mathf.Max(dist, 1e-6f), out hit, dist * 0.995f);
    }

    /// <summary>Convexity of texel t along each grid axis (U and V), from the stride neighbours.</summary>
    protected static void AxisCurvature(CurvatureBaker.CurvatureData data, int t, out float u, out float v)
    {
        u = Axis(data, t, 0);
        v = Axis(data, t, 2);
    }

    static float Axis(CurvatureBaker.CurvatureData data, int t, int k0)
    {
        int[] g = data.strideNeighbors ?? data.neighbors;
        if (g == null) return 0f;
        float sum = 0f;
        int n = 0;
        for (int k = k0; k < k0 + 2; k++)
        {
            int nb = g[t * 4 + k];
            if (nb < 0 || nb == t) continue;
            Vector3 d = data.localPos[nb] - data.localPos[t];
            float len = d.magnitude;
            if (len < 1e-9f) continue;
            sum += Vector3.Dot(data.worldNormal[nb] - data.worldNormal[t], data.xform != null ? data.xform.TransformDirection(d / len) : d / len);
            n++;
        }
        return n > 0 ? sum / n : 0f;
    }

    /// <summary>Smooth ramp of x around threshold with the given softness (0..1 each).</summary>
    protected static float Ramp(float x, float threshold, float softness)
    {
        float half = Mathf.Max(0.005f, softness * 0.5f);
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(threshold - half, threshold + half, x));
    }

    /// <summary>Break-up multiplier at a texel (1 without break-up).</summary>
    protected float Breakup(CurvatureBaker.CurvatureData data, int t)
    {
        return breakup != null && breakup.useBreakup ? breakup.SampleMultiplier(data.localPos[t], data.localDiag) : 1f;
    }
}
