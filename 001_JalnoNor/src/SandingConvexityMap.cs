using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Per-sub-mesh convexity textures for the sanding tool, built from the cached curvature: R holds how
/// convex each texel is (0 flat or concave, 1 at the model's strongest edges), A marks mapped texels.
/// The sander wears paint where the map is bright. Maps are built one sub-mesh at a time during warm-up.
/// </summary>
public class SandingConvexityMap : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public CurvatureBaker curvatureBaker;

    [Tooltip("Texels to flood past the islands, so the brush does not stop at seams.")]
    public int seamPadPixels = 2;

    readonly Dictionary<PaintManager, Texture2D> maps = new Dictionary<PaintManager, Texture2D>();
    readonly Dictionary<PaintManager, int> signatures = new Dictionary<PaintManager, int>();

    /// <summary>The convexity map of a sub-mesh, or null while its curvature is not baked yet.</summary>
    public Texture2D GetMap(PaintManager pm)
    {
        if (pm == null || curvatureBaker == null) return null;
        CurvatureBaker.CurvatureData data = curvatureBaker.GetCurvature(pm);
        if (data == null) return null;
        Texture2D tex;
        int sig;
        if (maps.TryGetValue(pm, out tex) && tex != null && signatures.TryGetValue(pm, out sig) && sig == data.signature) return tex;
        if (tex != null) Destroy(tex);
        tex = Build(data);
        maps[pm] = tex;
        signatures[pm] = data.signature;
        return tex;
    }

    Texture2D Build(CurvatureBaker.CurvatureData data)
    {
        int res = data.resolution;
        Color[] px = new Color[res * res];
        bool[] filled = (bool[])data.mapped.Clone();
        float inv = 1f / Mathf.Max(1e-4f, data.maxConvex);
        for (int t = 0; t < px.Length; t++)
        {
            if (!data.mapped[t]) continue;
            float c = Mathf.Clamp01(data.curv[t] * inv);
            px[t] = new Color(c, c, c, 1f);
        }
        if (seamPadPixels > 0) AOSeamDilator.Dilate(px, filled, res, res, seamPadPixels, true);
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
        tex.name = "SandingConvexity";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>Visible sub-meshes whose curvature still has to be baked.</summary>
    public int PendingCount()
    {
        if (curvatureBaker == null) return 0;
        if (curvatureBaker.paintEngine == null) curvatureBaker.paintEngine = paintEngine;
        if (curvatureBaker.layerManager == null) curvatureBaker.layerManager = layerManager;
        return curvatureBaker.PendingCount();
    }

    /// <summary>Bakes the next pending sub-mesh; false when there was none.</summary>
    public bool BuildNextPending()
    {
        return curvatureBaker != null && PendingCount() > 0 && curvatureBaker.BakeNextPending();
    }

    /// <summary>Drops every built map (a new model was loaded).</summary>
    public void ClearCache()
    {
        foreach (Texture2D t in maps.Values) if (t != null) Destroy(t);
        maps.Clear();
        signatures.Clear();
    }

    void OnDestroy()
    {
        ClearCache();
    }
}
