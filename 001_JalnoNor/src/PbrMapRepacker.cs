/*
 * Converts imported PBR textures into single-purpose maps of a requested size. Each map is blitted
 * through one shared hidden material and read back into a new Texture2D. The Build methods only
 * choose parameters: source texture, channel mask, invert flag, scale factor, RGB pass-through and
 * destination color space. Both Extract overloads end in the same GPU pass. The material is
 * created on first use and reused by every call.
 */
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

public static class PbrMapRepacker
{
    public const string ShaderName = "Hidden/SMP/PbrMapRepack";

    /// <summary>
    /// Stays null while the shader cannot be found, so each later call retries the lookup.
    /// </summary>
    private static Material repackMaterial;

    private static readonly int MainTexId     = Shader.PropertyToID("_MainTex");
    private static readonly int ChannelMaskId = Shader.PropertyToID("_ChannelMask");
    private static readonly int InvertId      = Shader.PropertyToID("_Invert");
    private static readonly int FactorId      = Shader.PropertyToID("_Factor");
    private static readonly int SrcIsSrgbId   = Shader.PropertyToID("_SrcIsSrgb");
    private static readonly int PassThroughRgbId = Shader.PropertyToID("_PassThroughRgb");
    private static readonly int TilingId      = Shader.PropertyToID("_Tiling");
    private static readonly int SwapRbId      = Shader.PropertyToID("_SwapRb");

    /// <summary>
    /// These are global switches that BuildNormal reads on every call rather than per map set.
    /// </summary>
    public static bool SwapNormalRedBlue  = false;
    public static bool DecodeNormalAsSrgb = true;

    public static bool IsAvailable()
    {
        return EnsureMaterial() != null;
    }

    public static Texture2D BuildMetallic(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.metallicRoughnessMap == null)
            return null;
        // The glTF layout keeps metallic in blue; any other layout reads it from red.
        Vector4 mask = set.layout == PbrMapLayout.Gltf
            ? new Vector4(0f, 0f, 1f, 0f)   // BLUE
            : new Vector4(1f, 0f, 0f, 0f);  // RED
        return Extract(set.metallicRoughnessMap, width, height, mask, false, set.metallicFactor);
    }

    public static Texture2D BuildRoughness(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.metallicRoughnessMap == null)
            return null;
        // glTF roughness comes from green as stored, while other layouts read alpha with the
        // invert flag set; both are scaled by roughnessFactor.
        if (set.layout == PbrMapLayout.Gltf)
            return Extract(set.metallicRoughnessMap, width, height, new Vector4(0f, 1f, 0f, 0f), false, set.roughnessFactor);
        else
            return Extract(set.metallicRoughnessMap, width, height, new Vector4(0f, 0f, 0f, 1f), true, set.roughnessFactor);
    }

    public static Texture2D BuildOcclusion(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.occlusionMap == null)
            return null;
        // Occlusion is red for glTF and green otherwise, with the factor fixed at 1.
        Vector4 mask = set.layout == PbrMapLayout.Gltf
            ? new Vector4(1f, 0f, 0f, 0f)   // RED
            : new Vector4(0f, 1f, 0f, 0f);  // GREEN
        return Extract(set.occlusionMap, width, height, mask, false, 1f);
    }

    public static Texture2D BuildNormal(ImportedPbrMapSet set, int width, int height)
    {
        if (set == null || set.normalMap == null)
            return null;
        Debug.Log($"[PbrMapRepacker] imported normal map format is {set.normalMap.graphicsFormat} (IsSrgb={IsSrgb(set.normalMap)}); undoing hardware sRGB decode: {DecodeNormalAsSrgb && IsSrgb(set.normalMap)}");
        // Pass RGB through; the sRGB flag undoes the sampler's hardware decode
        // only when DecodeNormalAsSrgb is set and the source is sRGB.
        return Extract(set.normalMap, width, height, Vector4.zero, false, 1f, passThroughRgb: true, linearDestination: true, srcIsSrgb: DecodeNormalAsSrgb && IsSrgb(set.normalMap), swapRb: SwapNormalRedBlue);
    }

    public static Texture2D BuildFromMap(Texture src, PaintChannel ch, int width, int height)
    {
        return BuildFromMap(src, ch, width, height, 1f);
    }

    public static Texture2D BuildFromMap(Texture src, PaintChannel ch, int width, int height, float tiles)
    {
        if (src == null)
            return null;
        if (width <= 0 || height <= 0)
            return null;
        // Tile counts below 1 are raised to 1, so 0.5 yields a single untiled copy.
        if (tiles < 1f) tiles = 1f;

        // The shader samples _MainTex at uv*_Tiling; force Repeat so the
        // tiled samples wrap instead of clamping at the texture edge.
        if (tiles > 1f)
            src.wrapMode = TextureWrapMode.Repeat;

        // The wrap mode set above stays on src after return. Only BaseColor lands in an sRGB
        // target; Normal and every other channel land in linear ones.
        if (ch == PaintChannel.BaseColor)
        {
            // Diffuse / albedo: pass RGB through into an sRGB destination.
            return Extract(src, width, height, Vector4.zero, false, 1f, passThroughRgb: true, linearDestination: false, srcIsSrgb: false, tiles: tiles);
        }
        else if (ch == PaintChannel.Normal)
        {
            // Normal: pass RGB through into a linear destination.
            return Extract(src, width, height, Vector4.zero, false, 1f, passThroughRgb: true, linearDestination: true, srcIsSrgb: IsSrgb(src), tiles: tiles);
        }
        else
        {
            // Other channels: red mask, written linear so they read raw 0..1
            // in the dest sampler.
            return Extract(src, width, height, new Vector4(1f, 0f, 0f, 0f), false, 1f, passThroughRgb: false, linearDestination: true, srcIsSrgb: IsSrgb(src), tiles: tiles);
        }
    }

    private static Texture2D Extract(Texture src, int width, int height, Vector4 mask, bool invert, float factor, bool passThroughRgb = false, bool swapRb = false)
    {
        // This short form, used by the layout-based builders, writes to a linear destination,
        // takes the sRGB flag from the source format and does no tiling.
        return Extract(src, width, height, mask, invert, factor, passThroughRgb, true, IsSrgb(src), 1f, swapRb);
    }

    private static Texture2D Extract(Texture src, int width, int height, Vector4 mask, bool invert, float factor, bool passThroughRgb, bool linearDestination, bool srcIsSrgb, float tiles = 1f, bool swapRb = false)
    {
        if (src == null || width <= 0 || height <= 0)
            return null;

        var mat = EnsureMaterial();
        if (mat == null)
            return null;

        // All eight properties are written on every call because the material is shared; a skipped
        // one would keep the previous call's value.
        mat.SetTexture(MainTexId, src);
        mat.SetVector(ChannelMaskId, mask);
        mat.SetFloat(InvertId, invert ? 1f : 0f);
        mat.SetFloat(FactorId, factor);
        mat.SetFloat(PassThroughRgbId, passThroughRgb ? 1f : 0f);
        mat.SetFloat(SrcIsSrgbId, srcIsSrgb ? 1f : 0f);
        mat.SetFloat(TilingId, tiles < 1f ? 1f : tiles);
        mat.SetFloat(SwapRbId, swapRb ? 1f : 0f);

        // UNorm stores values as written, while SRGB encodes them on write; depth, MSAA and mips
        // are off because the target is only read back once.
        var descriptor = new RenderTextureDescriptor(width, height, linearDestination ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB, 0)
        {
            msaaSamples = 1,
            useMipMap = false,
            autoGenerateMips = false
        };
        var rt = RenderTexture.GetTemporary(descriptor);

        var previousActive = RenderTexture.active;
        Texture2D result = null;
        try
        {
            // Blit stretches src to the target size, so width and height set the output resolution
            // whatever the source size is.
            Graphics.Blit(src, rt, mat, 0);

            // ReadPixels copies from RenderTexture.active, so the target is made active first; the
            // finally block restores the prior one and releases the temporary even if a step
            // throws.
            RenderTexture.active = rt;
            result = new Texture2D(width, height, TextureFormat.RGBA32, false, linearDestination);
            // Unity does not unload HideAndDontSave objects, so the caller owns the result and
            // must destroy it.
            result.hideFlags = HideFlags.HideAndDontSave;
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            result.Apply(false);
        }
        finally
        {
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(rt);
        }

        return result;
    }

    public static bool IsSrgb(Texture tex)
    {
        // A null texture counts as not sRGB.
        if (tex == null)
            return false;
        return GraphicsFormatUtility.IsSRGBFormat(tex.graphicsFormat);
    }

    private static Material EnsureMaterial()
    {
        if (repackMaterial != null)
            return repackMaterial;

        // On a miss, a warning is logged and null is returned without caching, so the warning
        // repeats on each call.
        var shader = Shader.Find(ShaderName);
        if (shader == null)
        {
            Debug.LogWarning("[PbrMapRepacker] shader " + ShaderName + " not found - imported PBR maps will not seed any channel.");
            return null;
        }

        repackMaterial = new Material(shader);
        repackMaterial.hideFlags = HideFlags.HideAndDontSave;
        return repackMaterial;
    }
}
