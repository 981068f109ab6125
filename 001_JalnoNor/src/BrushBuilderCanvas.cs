using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Brush Builder engine. Keeps the luminance pad PERSISTENT as 8-bit GPU render
/// textures, stamps dabs into a wet stroke layer, lets the GPU composite the
/// stroke against the snapshot taken at stroke begin (no per-dab whole-pad round-trip), and
/// only reads the full pad back for mode remaps, invert, export and PNG save.
///
/// Height pads use the neutral grey convention (0.5 = flat) so bumps are sculpted
/// AROUND grey. Encoded texture pads store the sculpt mask in alpha and keep RGB white (albedo untainted).
/// </summary>
public class BrushBuilderCanvas : MonoBehaviour
{
    /// <summary>
    /// Working pad resolution in texels.
    /// </summary>
    public int resolution = 512;

    [Tooltip("Maximum undo snapshots kept (each snapshot is one full brush-resolution pad, ~1 MB at 512).")]
    public int undoDepth = 16;

    public Shader dabShader;

    // Persistent render textures: pad = the layer being edited; scratch = the stroke's wet
    // paint; preStroke = pad content at stroke begin (stable input to the dab composite).
    private RenderTexture pad;
    private RenderTexture scratch;
    private RenderTexture preStroke;
    private bool strokeOpen;
    private Material dabMaterial;
    private Texture2D exportTex;   // reused scratch for full-pad readback (remap / invert / export)

    public const float HeightNeutral = 0.5f;
    public bool heightMode;

    private readonly List<RenderTexture> undoStack = new List<RenderTexture>();
    private readonly List<bool> undoHadContent = new List<bool>();
    private readonly List<bool> undoWasHeight = new List<bool>();

    /// <summary>Grid background value for the current mode (black felt / neutral height).</summary>
    public float BackgroundValue => heightMode ? HeightNeutral : 0f;

    public RenderTexture Pad => pad;

    /// <summary>True once anything has been dabbed/loaded since the last Clear.</summary>
    public bool HasContent { get; private set; }

    /// <summary>
    /// Lazily creates the persistent pad render textures and clears them to the mode's background.
    /// </summary>
    public void EnsurePad()
    {
        // Only a resolution change rebuilds the textures; rebuilding drops the pad content and
        // closes any open stroke.
        if (pad != null && pad.width == resolution)
        {
            return;
        }

        ReleasePad();

        // Linear 8-bit ARGB so the stored byte is the value itself, with no sRGB curve; readback
        // and remaps depend on this.
        pad = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        pad.name = "BrushBuilderPad";
        pad.filterMode = FilterMode.Bilinear;
        pad.wrapMode = TextureWrapMode.Clamp;
        pad.Create();

        scratch = new RenderTexture(pad.descriptor);
        scratch.name = "BrushBuilderScratch";
        scratch.Create();

        preStroke = new RenderTexture(pad.descriptor);
        preStroke.name = "BrushBuilderPreStroke";
        preStroke.Create();

        Clear();
    }

    private bool EnsureMaterial()
    {
        if (dabMaterial != null)
        {
            return true;
        }
        if (dabShader == null)
        {
            dabShader = Shader.Find("Hidden/SMP/BrushPadDab");
        }
        if (dabShader == null)
        {
            Debug.LogError("[BrushBuilderCanvas] Shader 'Hidden/SMP/BrushPadDab' not found. Ensure Assets/Resources/Shaders/BrushPadDab.shader exists.");
            return false;
        }
        dabMaterial = new Material(dabShader);
        dabMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>
    /// Clears the pad to the mode's background value.
    /// </summary>
    public void Clear()
    {
        if (pad == null)
        {
            return;
        }

        float bg = BackgroundValue;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = pad;
        // All four channels get the background so the pad reads the same whichever channel the
        // shader samples.
        GL.Clear(true, true, new Color(bg, bg, bg, bg));
        RenderTexture.active = prev;
        HasContent = false;
    }

    /// <summary>
    /// The ONE mode switch: a pad with content is re-encoded for the new mode; an empty pad
    /// is simply cleared to the new mode's background. Call when the mode RadioGroup changes.
    /// </summary>
    public void SetHeightMode(bool on)
    {
        if (heightMode == on)
        {
            return;
        }

        bool hadContent = HasContent;
        heightMode = on;

        // With no content the pad is only a background, so remapping is skipped and the new
        // background is cleared in.
        if (!hadContent || pad == null)
        {
            // Nothing painted: repaint the fresh grid for the new mode.
            Clear();
            return;
        }

        RemapForMode(on);
    }

    /// <summary>Shared body of SetHeightMode: to height v_new = 0.5 + v_old * 0.5, back to texture
    /// v_new = (v_old - 0.5) * 2, then one GPU blit back into the pad.</summary>
    private void RemapForMode(bool toHeight)
    {
        Texture2D base8 = ReadPad();
        if (base8 == null)
        {
            return;
        }

        Color32[] px = base8.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            float v = px[i].r / 255f;
            // Texture to height: 0 becomes 0.5 and 1 becomes 1. Height to texture: 0.75 becomes
            // 0.5, and anything below 0.5 clamps to 0, so a round trip loses any part carved below
            // neutral.
            float remapped = toHeight ? HeightNeutral + v * 0.5f : Mathf.Clamp01((v - HeightNeutral) * 2f);
            byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(remapped * 255f), 0, 255);
            px[i] = new Color32(b, b, b, b);
        }

        base8.SetPixels32(px);
        base8.Apply(false);
        Graphics.Blit(base8, pad);
    }

    /// <summary>Snapshot the current pad: start a new wet stroke layer over it.</summary>
    public void BeginStroke()
    {
        if (pad == null)
        {
            return;
        }

        // Snapshot first: each composite blends scratch over this fixed copy, not over the pad it
        // is writing, so re-compositing every dab does not pile up.
        Graphics.Blit(pad, preStroke);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = scratch;
        // Wet layer starts transparent so only this stroke's dabs get composited.
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
        strokeOpen = true;
    }

    public void EndStroke()
    {
        strokeOpen = false;
    }

    /// <summary>
    /// Composite the wet stroke layer (scratch) onto the pre-stroke snapshot at the requested
    /// depth. Runs every dab of a stroke but only ever touches pad-res RTs on the GPU, so the
    /// dab rate can run fast without stalls.
    /// </summary>
    public void CompositeStroke(bool erase, float depth)
    {
        if (pad == null || !strokeOpen)
        {
            return;
        }
        if (!EnsureMaterial())
        {
            return;
        }

        dabMaterial.SetTexture("_PreTex", preStroke);
        dabMaterial.SetFloat("_HeightPad", heightMode ? 1f : 0f);
        dabMaterial.SetFloat("_Erase", erase ? 1f : 0f);
        dabMaterial.SetFloat("_Depth", Mathf.Clamp01(depth));
        // Pass 1 is the composite; pass 0 is the dab stamp used in StampDab.
        Graphics.Blit(scratch, pad, dabMaterial, 1);

        HasContent = true;
    }

    /// <summary>
    /// Paints one stamp centered at uv into the wet stroke layer (scratch) from a small tip
    /// texture (alpha when tipFromLuma is false; luminance otherwise).
    /// </summary>
    public void StampDab(Texture2D tip, Vector2 uv, float radiusTexels, float strength, bool tipFromLuma)
    {
        if (pad == null || tip == null || !strokeOpen)
        {
            return;
        }
        if (!EnsureMaterial())
        {
            return;
        }

        // Half-size in UV units, at least half a texel. Example: radius 16 at 512 gives 0.03125, a
        // quad 0.0625 wide.
        float half = Mathf.Max(radiusTexels, 0.5f) / resolution;
        float u0 = uv.x - half;
        float v0 = uv.y - half;
        float size = half * 2f;

        dabMaterial.mainTexture = tip;
        dabMaterial.SetFloat("_Strength", Mathf.Clamp01(strength));
        dabMaterial.SetFloat("_FromLuma", tipFromLuma ? 1f : 0f);

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = scratch;
        GL.PushMatrix();
        // LoadOrtho maps 0..1 to the whole target, so pad UVs can be used directly as vertex
        // positions.
        GL.LoadOrtho();
        dabMaterial.SetPass(0);
        GL.Begin(GL.QUADS);
        GL.TexCoord2(0f, 0f); GL.Vertex3(u0, v0, 0f);
        GL.TexCoord2(1f, 0f); GL.Vertex3(u0 + size, v0, 0f);
        GL.TexCoord2(1f, 1f); GL.Vertex3(u0 + size, v0 + size, 0f);
        GL.TexCoord2(0f, 1f); GL.Vertex3(u0, v0 + size, 0f);
        GL.End();
        GL.PopMatrix();
        RenderTexture.active = prev;
    }

    /// <summary>Mirrors the pad about the 0.5 (flat-height) line.</summary>
    public void Invert()
    {
        Texture2D tex = ReadPad();
        if (tex == null)
        {
            return;
        }

        // Both branches give 0.5, so values mirror as 1 - v in either mode; 0.25 becomes 0.75.
        float neutral = heightMode ? HeightNeutral : 0.5f;
        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            float v = px[i].r / 255f;
            float inv = Mathf.Clamp01(neutral * 2f - v);
            byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(inv * 255f), 0, 255);
            px[i] = new Color32(b, b, b, b);
        }

        tex.SetPixels32(px);
        tex.Apply(false);
        Graphics.Blit(tex, pad);
        HasContent = true;
    }

    /// <summary>
    /// Loads a texture as the pad content: uploaded to a temp RT, GPU-resized to the brush
    /// resolution, read back once, luma-converted on the CPU, then re-uploaded as the pad.
    /// </summary>
    public bool LoadFromTexture(Texture src, bool fromLuma)
    {
        if (src == null)
        {
            return false;
        }

        EnsurePad();
        if (pad == null)
        {
            return false;
        }

        // Blitting through a pad-sized temporary rescales any source size to the pad resolution
        // before readback.
        RenderTexture tmp = RenderTexture.GetTemporary(resolution, resolution, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(src, tmp);

        Texture2D tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false, true);
        tex.hideFlags = HideFlags.HideAndDontSave;
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = tmp;
        tex.ReadPixels(new Rect(0, 0, resolution, resolution), 0, 0, false);
        tex.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(tmp);

        Color32[] px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            float v = fromLuma
                ? ((c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f) * (c.a / 255f)
                : c.a / 255f;

            if (heightMode)
            {
                // Height mode keeps only raised values: source 0..1 maps into 0.5..1.
                v = HeightNeutral + Mathf.Clamp01(v) * HeightNeutral;
            }

            byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * 255f), 0, 255);
            px[i] = new Color32(b, b, b, b);
        }

        tex.SetPixels32(px);
        tex.Apply(false);
        Graphics.Blit(tex, pad);
        // Created per call, so it is destroyed here to avoid leaking one texture per load.
        Destroy(tex);

        HasContent = true;
        return true;
    }

    /// <summary>
    /// Capture an undo snapshot of the current pad (and content flag).
    /// </summary>
    /// <remarks>
    /// Snapshot approach: each Push allocates a brush-resolution RenderTexture with the pad's
    /// format (4 B/texel) and GPU-blits the live pad into it. At 512² that is ~1.0 MB/level
    /// (~16 MB at the default cap of 16).
    /// </remarks>
    public void PushUndo()
    {
        if (pad == null)
        {
            return;
        }
        RenderTexture snap = new RenderTexture(pad.descriptor);
        snap.name = "BrushBuilderUndo";
        snap.Create();
        Graphics.Blit(pad, snap);

        undoStack.Add(snap);
        // Content flag and mode are stored in step with each snapshot; the lists must always stay
        // the same length.
        undoHadContent.Add(HasContent);
        undoWasHeight.Add(heightMode);
        // Never below 1 so undo isn't disabled.
        while (undoStack.Count > Mathf.Max(1, undoDepth))
        {
            RenderTexture oldest = undoStack[0];
            undoStack.RemoveAt(0);
            undoHadContent.RemoveAt(0);
            undoWasHeight.RemoveAt(0);
            if (oldest != null)
            {
                oldest.Release();
                Destroy(oldest);
            }
        }
    }

    public bool CanUndo => undoStack.Count > 0;

    /// <summary>
    /// Restores the most recent snapshot into the pad. Returns false if there is no history.
    /// </summary>
    public bool Undo()
    {
        if (pad == null || undoStack.Count == 0)
        {
            return false;
        }

        int last = undoStack.Count - 1;
        RenderTexture snap = undoStack[last];
        // Restores the flag too, so undoing back to an empty pad lets a mode switch clear rather
        // than remap.
        HasContent = undoHadContent[last];
        bool snapWasHeight = undoWasHeight[last];
        undoStack.RemoveAt(last);
        undoHadContent.RemoveAt(last);
        undoWasHeight.RemoveAt(last);

        if (snap != null)
        {
            Graphics.Blit(snap, pad);
            snap.Release();
            Destroy(snap);
            if (snapWasHeight != heightMode)
            {
                if (HasContent)
                {
                    RemapForMode(heightMode);
                }
                else
                {
                    Clear();
                }
            }
        }
        return true;
    }

    public void ClearUndo()
    {
        for (int i = 0; i < undoStack.Count; i++)
        {
            if (undoStack[i] != null)
            {
                undoStack[i].Release();
                Destroy(undoStack[i]);
            }
        }
        undoStack.Clear();
        undoHadContent.Clear();
        undoWasHeight.Clear();
    }

    /// <summary>
    /// Reads the pad back to a CPU texture (refreshed scratch; do not retain across calls),
    /// for remaps, invert and BuildEncoded.
    /// </summary>
    private Texture2D ReadPad()
    {
        if (pad == null)
        {
            return null;
        }

        // Shared buffer reused by remap, invert and BuildEncoded; the next ReadPad overwrites it.
        if (exportTex == null || exportTex.width != resolution)
        {
            if (exportTex != null)
            {
                Destroy(exportTex);
            }
            exportTex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false, true);
            exportTex.hideFlags = HideFlags.HideAndDontSave;
        }

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = pad;
        exportTex.ReadPixels(new Rect(0, 0, resolution, resolution), 0, 0, false);
        exportTex.Apply(false);
        RenderTexture.active = prev;
        return exportTex;
    }

    /// <summary>
    /// Builds the encoded CPU texture from the pad WITHOUT mutating its content: the pad value
    /// drives the albedo-neutral felt layer (white x Alpha) or the neutral height layer
    /// (value replicated into RGB, alpha 1). Backs the grid preview AND save/import.
    /// </summary>
    public Texture2D BuildEncoded(Texture2D reuse)
    {
        // Reading the pad rebinds RenderTexture.active only for the duration of the call and
        // restores it afterwards.
        Texture2D src = ReadPad();
        if (src == null)
        {
            return null;
        }

        Texture2D tex = reuse;
        // A reuse texture of the wrong size is destroyed, so callers must replace their reference
        // with the returned one.
        if (tex == null || tex.width != resolution || tex.height != resolution)
        {
            if (tex != null)
            {
                Destroy(tex);
            }
            tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false, true);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
        }

        Color32[] px = src.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            byte v = px[i].r;
            px[i] = heightMode
                ? new Color32(v, v, v, 255)
                : new Color32(255, 255, 255, v);
        }

        tex.SetPixels32(px);
        tex.Apply(false);
        tex.name = heightMode ? "BuiltHeight" : "BuiltBrush";
        return tex;
    }

    private void ReleasePad()
    {
        ReleaseRT(ref pad);
        ReleaseRT(ref scratch);
        ReleaseRT(ref preStroke);
        strokeOpen = false;
    }

    private void ReleaseRT(ref RenderTexture rt)
    {
        if (rt == null)
        {
            return;
        }
        rt.Release();
        Destroy(rt);
        rt = null;
    }

    private void OnDestroy()
    {
        // Snapshots are separate GPU allocations from the pad and must be released on their own.
        ClearUndo();
        ReleasePad();
        if (dabMaterial != null)
        {
            Destroy(dabMaterial);
        }
        if (exportTex != null)
        {
            Destroy(exportTex);
        }
    }
}
