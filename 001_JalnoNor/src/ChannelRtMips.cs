using UnityEngine;
using XDPaint;

/// <summary>
/// Ensures the XD Paint result render texture has a mip chain (and trilinear
/// filtering), then re-renders so it is re-blitted into the reallocated RT.
/// </summary>
public static class ChannelRtMips
{
    /// <summary>
    /// Applied only when an RT is recreated; changing it later does not touch textures that already
    /// have mips.
    /// </summary>
    public static int anisoLevel = 8;

    /// <summary>Make the PM's result RT mipped. Returns true if it was changed.</summary>
    public static bool Ensure(PaintManager pm)
    {
        if (pm == null || !pm.Initialized) return false;
        RenderTexture rt = pm.GetResultRenderTexture();
        if (rt == null) return false;
        // Already mipped with automatic generation means nothing to do, which makes repeated calls
        // cheap.
        if (rt.useMipMap && rt.autoGenerateMips) return false;
        // Mip settings cannot change on a created RT, so it is released first; that discards its
        // contents, hence the Render below.
        if (rt.IsCreated()) rt.Release();
        rt.useMipMap = true;
        rt.autoGenerateMips = true;
        rt.filterMode = FilterMode.Trilinear;
        rt.anisoLevel = anisoLevel;
        rt.Create();
        pm.Render();
        return true;
    }
}
