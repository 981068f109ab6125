/*
 * Bake renders one channel of a source map into a new readable texture the size of a part's paint
 * canvas. It resets the diagnostic fields, validates its inputs, and lazily creates the bake
 * material. It then pushes the tiling, anchor and channel settings into that material and clears a
 * temporary render texture to the channel's neutral colour. Next it draws the part's submesh with
 * that material and seam-dilates the render texture. Finally it copies the render texture into a
 * Texture2D. The caller owns the returned texture; this component owns the material and destroys
 * it in OnDestroy.
 */
using UnityEngine;
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// Rasterizes a photo source map onto a part's paint canvas mapped over the
/// TRUE mesh surface, producing a world-scale repeating pattern detached from
/// the UVs, then seam-dilates it like every paint texture.
/// Bakes at the canvas size (width x height).
/// </summary>
public class MaterialTriplanarBaker : MonoBehaviour
{
    /// <summary>
    /// Optional. When this is null, EnsureMaterial looks the shader up by name and stores what it
    /// finds back into this field.
    /// </summary>
    public Shader bakeShader;
    /// <summary>
    /// Sent to the shader clamped to at least 1e-4, so zero or negative values never reach it.
    /// </summary>
    public float blendSharpness = 4f;

    /// <summary>
    /// Per-call seam-bleed override in px while > 0; 0 uses the user's
    /// preference.
    /// </summary>
    public int seamBleedOverride;

    /// <summary>World size of one tile: half the mesh's largest bounding-box
    /// extent.</summary>
    public static float SuggestTileSize(Mesh mesh)
    {
        // A missing mesh or degenerate bounds both fall back to 0.25 world units.
        if (mesh == null) return 0.25f;
        Vector3 e = mesh.bounds.extents;
        float maxExtent = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
        // Example: extents (2, 0.5, 1) give a largest extent of 2 and a tile size of 1.
        return maxExtent > 1e-5f ? maxExtent * 0.5f : 0.25f;
    }

    public static float SuggestTileSizeFor(PaintManager pm)
    {
        return SuggestTileSize(PaintEngine.GetPaintManagerMesh(pm));
    }

    /// <summary>Bake src mapped onto pm's mesh surface for one channel result;
    /// null when there is no mesh or nothing to bake. Non-albedo channels are
    /// written to a linear target (no sRGB encode), albedo to an sRGB one.
    /// </summary>
    public Texture2D Bake(Texture src, PaintChannel ch, PaintManager pm,
                          int width, int height, float tileSize,
                          LayerManager.TextureFillMode mode)
    {
        // Every call resets the diagnostics, so they describe only the latest bake, including
        // early returns.
        lastFailure = "";
        lastMesh = null; lastSubmesh = 0; lastHadTangents = false;
        if (src == null) { lastFailure = "no source map"; return null; }
        if (width <= 0 || height <= 0) { lastFailure = "canvas size is zero"; return null; }
        if (pm == null) { lastFailure = "no paint manager"; return null; }
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        if (mesh == null) { lastFailure = "part has no mesh"; return null; }
        Material mat = EnsureMaterial();
        if (mat == null) { lastFailure = "bake shader not found"; return null; }

        // Keeps the index drawable. SubMesh 5 on a 3-submesh mesh becomes 2, and a mesh with zero
        // submeshes clamps to 0.
        int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        bool hasTangents = MeshHasTangents(mesh);
        lastMesh = mesh; lastSubmesh = submesh; lastHadTangents = hasTangents;
        // This changes the caller's texture itself, and the setting persists after the bake.
        src.wrapMode = TextureWrapMode.Repeat;  // the pattern tiles
        ConfigureMaterial(mat, src, ch, mesh, tileSize, mode, hasTangents);

        // Albedo is kept sRGB. Every other channel holds data values, so its render texture skips
        // sRGB encoding.
        bool linear = ch != PaintChannel.Albedo;
        var rt = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32,
            linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        // Saved so every exit path can restore the caller's render target.
        RenderTexture prevRT = RenderTexture.active;
        Texture2D result = null;
        try
        {
            RenderTexture.active = rt;
            // Texels the draw does not reach keep the channel's neutral value rather than leftover
            // temporary-texture contents.
            GL.Clear(true, true, NeutralFor(ch));
            // The material's properties must already be set by ConfigureMaterial, because
            // DrawMeshNow draws with the pass bound here.
            mat.SetPass(0);
            Graphics.DrawMeshNow(mesh, Matrix4x4.identity, submesh);
            RenderTexture.active = prevRT;     // restore before the dilate
            // A positive override wins. For example, an override of 4 dilates by 4 px and ignores
            // the preference.
            int bleed = seamBleedOverride > 0 ? seamBleedOverride
                                              : UserPreferences.GetSeamFixSize();
            // Without a dilate mesh, the bake is read back undilated rather than failing.
            Mesh dil = MeshGhoster.DilateMeshFor(mesh);
            if (dil != null) PaintIn3D.CwDilate.Dilate(rt, dil, 0, bleed);
            // ReadPixels copies from the active render texture, so rt has to be reactivated after
            // the restore above.
            RenderTexture.active = rt;
            // The linear flag matches the render texture's read/write mode, so the read-back
            // pixels are interpreted in the same colour space.
            result = new Texture2D(width, height, TextureFormat.RGBA32, false,
                                   linear)
            { hideFlags = HideFlags.HideAndDontSave };
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            // The texture has no mipmaps, so only the base level is uploaded.
            result.Apply(false);
        }
        finally
        {
            // Runs even when drawing or dilation throws, so the temporary render texture is never
            // leaked and the caller's target always returns.
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(rt);
        }
        return result;
    }

    private void ConfigureMaterial(Material mat, Texture src, PaintChannel ch,
                                   Mesh mesh, float tileSize,
                                   LayerManager.TextureFillMode mode,
                                   bool hasTangents)
    {
        // The 1e-4 floor keeps 1/tile finite. For example, tileSize 0.5 becomes a scale of 2,
        // which is two repeats per world unit.
        float tile = Mathf.Max(1e-4f, tileSize);
        mat.SetTexture(MainTexId, src);
        mat.SetFloat(TileScaleId, 1f / tile);
        mat.SetFloat(BlendSharpnessId, Mathf.Max(1e-4f, blendSharpness));
        // The enum is passed as its integer value in a float, since the property is set with
        // SetFloat.
        mat.SetFloat(ModeId, (float)(int)mode);
        // Pattern modes, identity values.
        mat.SetVector(GrainAxisId, new Vector4(1f, 0f, 0f, 0f));
        mat.SetVector(CylinderAxisId, new Vector4(0f, 1f, 0f, 0f));
        mat.SetVector(CylinderCenterId, Vector4.zero);
        mat.SetFloat(WrapsAroundId, 8f);
        mat.SetVector(TileOffsetId, Vector4.zero);
        // The tile grid is anchored at the part's mesh-bounds minimum.
        Vector3 bmin = mesh.bounds.min;
        // Different parts start their tile grid at their own bounds minimum rather than at the
        // world origin.
        mat.SetVector(TileAnchorId, new Vector4(bmin.x, bmin.y, bmin.z, 0f));
        // Only the Normal and scalar branches forward this flag; albedo always sends 0.
        bool srgb = PbrMapRepacker.IsSrgb(src);
        if (ch == PaintChannel.Albedo)
        {
            // The image runs through UNTOUCHED into the RGB.
            mat.SetVector(ChannelMaskId, Vector4.zero);
            mat.SetFloat(PassThroughRgbId, 1f);
            mat.SetFloat(IsNormalMapId, 0f);
            mat.SetFloat(SrcIsSrgbId, 0f);
        }
        else if (ch == PaintChannel.Normal)
        {
            // Direction is never channel-mixed: the source map is decoded as a
            // normal map.
            mat.SetVector(ChannelMaskId, Vector4.zero);
            mat.SetFloat(PassThroughRgbId, 1f);
            mat.SetFloat(IsNormalMapId, 1f);
            mat.SetFloat(SrcIsSrgbId, srgb ? 1f : 0f);
        }
        else
        {
            // Scalar channels such as metallic or roughness read only the source's red channel.
            mat.SetVector(ChannelMaskId, new Vector4(1f, 0f, 0f, 0f));  // R
            mat.SetFloat(PassThroughRgbId, 0f);
            mat.SetFloat(IsNormalMapId, 0f);
            mat.SetFloat(SrcIsSrgbId, srgb ? 1f : 0f);
        }
        mat.SetFloat(InvertId, 0f);
        mat.SetFloat(FactorId, 1f);
        // Tells the shader whether the mesh provides a tangent stream, which Bake checks with
        // MeshHasTangents.
        mat.SetFloat(HasTangentsId, hasTangents ? 1f : 0f);
    }

    private Material EnsureMaterial()
    {
        // The material is created once and reused for every later bake.
        if (material != null) return material;
        Shader sh = bakeShader != null ? bakeShader
                                       : Shader.Find("Hidden/SMP/MaterialBakeTriplanar");
        if (sh == null)
        {
            Debug.LogError("[MaterialTriplanarBaker] Shader 'Hidden/SMP/MaterialBakeTriplanar' not found. " +
                "Ensure Assets/Resources/Shaders/MaterialBakeTriplanar.shader exists and is in " +
                "Always Included Shaders for builds.");
            return null;
        }
        // HideAndDontSave keeps it out of scenes and unloads, so OnDestroy must free it
        // explicitly.
        material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        bakeShader = sh;
        return material;
    }

    /// <summary>True when the mesh carries a tangent stream.</summary>
    public static bool MeshHasTangents(Mesh mesh)
    {
        if (mesh == null) return false;
        var t = mesh.tangents;                  // accessor copies - cache locally
        return t != null && t.Length > 0;
    }

    public static Color NeutralFor(PaintChannel ch)
    {
        // Also used as the clear colour in Bake.
        return PaintEngine.GetChannelNeutralColor(ch);
    }

    // ---- Diagnostics ----
    public string lastFailure = "";
    /// <summary>
    /// Set during Bake after validation. It stays null when the bake stops before a mesh is found.
    /// </summary>
    public Mesh lastMesh;
    public int lastSubmesh;
    public bool lastHadTangents;

    private Material material;

    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int TileScaleId = Shader.PropertyToID("_TileScale");
    private static readonly int BlendSharpnessId = Shader.PropertyToID("_BlendSharpness");
    private static readonly int ModeId = Shader.PropertyToID("_Mode");
    private static readonly int GrainAxisId = Shader.PropertyToID("_GrainAxis");
    private static readonly int CylinderAxisId = Shader.PropertyToID("_CylinderAxis");
    private static readonly int CylinderCenterId = Shader.PropertyToID("_CylinderCenter");
    private static readonly int WrapsAroundId = Shader.PropertyToID("_WrapsAround");
    private static readonly int TileOffsetId = Shader.PropertyToID("_TileOffset");
    private static readonly int TileAnchorId = Shader.PropertyToID("_TileAnchor");
    private static readonly int ChannelMaskId = Shader.PropertyToID("_ChannelMask");
    private static readonly int InvertId = Shader.PropertyToID("_Invert");
    private static readonly int FactorId = Shader.PropertyToID("_Factor");
    private static readonly int SrcIsSrgbId = Shader.PropertyToID("_SrcIsSrgb");
    private static readonly int PassThroughRgbId = Shader.PropertyToID("_PassThroughRgb");
    private static readonly int IsNormalMapId = Shader.PropertyToID("_IsNormalMap");
    private static readonly int HasTangentsId = Shader.PropertyToID("_HasTangents");

    private void OnDestroy()
    {
        // Frees the material created lazily by EnsureMaterial; nulling it makes a later
        // EnsureMaterial build a fresh one.
        if (material != null) { Destroy(material); material = null; }
    }
}
