using XDPaint;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Derives a detail normal from the painted albedo of a part and writes it into that part's
/// normal channel. Runs as a preview that can be updated repeatedly, then committed or
/// cancelled (cancelling restores the layer captured when the preview began).
/// </summary>
public class DetailNormalExtractor : MonoBehaviour
{
    /// <summary>
    /// Property IDs are cached once, so no per-frame string lookups are needed.
    /// </summary>
    private static readonly int MaskTexId     = Shader.PropertyToID("_MaskTex");
    private static readonly int HandedSignId  = Shader.PropertyToID("_HandedSign");
    private static readonly int GBuf0Id       = Shader.PropertyToID("_GBuf0");
    private static readonly int GBuf1Id       = Shader.PropertyToID("_GBuf1");
    private static readonly int TexelSizeId   = Shader.PropertyToID("_TexelSize");
    private static readonly int RadiusId      = Shader.PropertyToID("_Radius");
    private static readonly int StrengthId    = Shader.PropertyToID("_Strength");
    private static readonly int FlipGreenId   = Shader.PropertyToID("_FlipGreen");
    private static readonly int ToGammaId     = Shader.PropertyToID("_ToGamma");
    private static readonly int NeutralId     = Shader.PropertyToID("_Neutral");
    private static readonly int RefTexelId    = Shader.PropertyToID("_RefTexel");
    private static readonly int ObjectUpId    = Shader.PropertyToID("_ObjectUp");

    [Header("Dependencies")]
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshSelectionController submeshSelection;
    public SubmeshVisibilityController submeshVisibility;
    public Shader filterShader;

    [Header("Look")]
    [Tooltip("Smoothing radius for the painted height, and the tap distance of the derived normal, in TEXELS of the painted canvas.")]
    public float radiusTexels = 6f;
    [Tooltip("Scale applied to the derived normal when it is written into the normal channel.")]
    public float strength = 3f;       // multiplies the derived normal only
    /// <summary>
    /// False writes green as +Y up, the Unity/OpenGL convention.
    /// </summary>
    public bool flipGreen;            // false = +Y up (Unity/OpenGL)

    public bool previewing;
    public Vector2Int previewSize;
    public int previewPart = -1;
    public bool hasExtracted;

    /// <summary>Why the last BeginPreview/UpdatePreview refused, in layman's wording. Empty when it ran.</summary>
    public string lastFailure = "";

    /// <summary>
    /// The part's local "up" direction, handed to the filter. A zero vector falls back to +Y.
    /// </summary>
    public Vector3 objectUp = Vector3.up;

    private Material material;

    private RenderTexture gbuf0Rt;   // geometry buffer, MRT target 0
    private RenderTexture gbuf1Rt;   // geometry buffer, MRT target 1
    private RenderTexture heightRt;  // reusable painted-height RT
    private RenderTexture snapshot;  // normal-channel layer captured at preview start (abort support)

    // The preview's working managers: the surface to read and the normal channel to write,
    // captured at BeginPreview and reused until the preview is committed or cancelled.
    private PaintManager previewAlbedoPm;
    private PaintManager previewChannelPm;

    // Geometry rasterization cache — the UV-space pass that fills the G-buffers.
    // Rebuilt only when the mesh or the canvas size changes.
    private Mesh geoMesh;
    private Vector2Int geoSize;

    private const int PassGeometry = 0;
    private const int PassHighPass = 1;
    private const int PassSobel    = 2;

    // -----------------------------------------------------------------
    // Lift
    // -----------------------------------------------------------------

    /// <summary>True when the lift can run against the current paint target. Says why through <paramref name="why"/> when it can't.</summary>
    public bool CanRun(out string why)
    {
        why = "";
        if (!paintEngine || !layerManager)                  { why = "The painter is not ready yet."; return false; }
        if (paintEngine.activePaintManagers == null ||
            paintEngine.activePaintManagers.Count == 0)     { why = "Open a model first."; return false; }

        int pm = ResolvePart();
        if (pm < 0) { why = "That part is hidden or locked. Pick another in the Meshes list."; return false; }

        PaintManager albedo = paintEngine.activePaintManagers[pm];
        if (!albedo || !albedo.Initialized)
        { why = "That part is not ready to paint on yet. Try again in a moment."; return false; }
        Vector2Int size = paintEngine.GetChannelCanvasSize(albedo);
        if (size.x <= 0 || size.y <= 0)
        { why = "That part is not ready to paint on yet. Try again in a moment."; return false; }
        if (!PaintEngine.GetPaintManagerMesh(albedo))       { why = "That part has no mesh to read UVs from."; return false; }
        if (!EnsureMaterial())                              { why = "This build is missing the detail-normal shader."; return false; }
        return true;
    }

    /// <summary>
    /// One-shot lift: begin a preview, update it once and commit it. Cancels when the update fails.
    /// </summary>
    public bool RunOnce()
    {
        if (!BeginPreview()) return false;
        if (!UpdatePreview()) { CancelPreview(); return false; }
        CommitPreview();
        return true;
    }

    /// <summary>
    /// Snapshot the target layer and rasterize the geometry once. Fails — with
    /// <see cref="lastFailure"/> set — when the lift can't run or when the normal channel or its
    /// active layer is unavailable.
    ///
    /// Between Begin and Commit/Cancel each UpdatePreview reads the albedo fresh and
    /// overwrites the detail.
    /// </summary>
    public bool BeginPreview()
    {
        // Any earlier preview is restored and released first, so its snapshot cannot leak or be
        // lost.
        CancelPreview();
        string why;
        if (!CanRun(out why)) { lastFailure = why; return false; }
        lastFailure = "";

        int pm = ResolvePart();
        PaintManager albedo = paintEngine.activePaintManagers[pm];

        PaintManager channelPm = paintEngine.EnsureChannelManager(albedo, PaintChannel.Normal);
        if (channelPm == null) { lastFailure = "The Normal channel could not be created for that part."; return false; }

        RenderTexture target = layerManager.GetActiveLayerRenderTexture(channelPm);
        if (!target) { lastFailure = "The Normal channel has no active layer to write to."; return false; }

        Vector2Int size = paintEngine.GetChannelCanvasSize(albedo);

        // The copy matches the target's descriptor, so CancelPreview can blit it back one to one.
        snapshot = RenderTexture.GetTemporary(target.descriptor);
        Graphics.Blit(target, snapshot);

        previewAlbedoPm  = albedo;
        previewChannelPm = channelPm;
        previewPart = pm;
        previewSize = size;
        previewing = true;

        // Geometry is rasterized only after the preview state is set; BuildGeometry returns
        // silently without a mesh or material.
        BuildGeometry(albedo, size);
        return true;
    }

    /// <summary>
    /// Re-read the surface's albedo into the preview's normal channel, replacing whatever is there.
    /// </summary>
    public bool UpdatePreview()
    {
        if (!previewing) { lastFailure = "No preview is running."; return false; }

        RenderTexture target = layerManager.GetActiveLayerRenderTexture(previewChannelPm);
        if (!target) { lastFailure = "The Normal channel's active layer went away."; return false; }

        RenderTexture albedo = previewAlbedoPm.GetResultRenderTexture();
        if (!albedo) { lastFailure = "That part has no painted surface to read."; return false; }

        Material mat = EnsureMaterial();
        if (!mat) { lastFailure = "This build is missing the detail-normal shader."; return false; }

        // Pass 1 — decode the surface's height and smooth it at canvas resolution.
        int w = previewSize.x, h = previewSize.y;
        // Half float keeps smoothed height values between 8-bit steps; ARGB32 is the fallback
        // where half is unsupported.
        RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
            ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;

        EnsureHeightRt(w, h, fmt);

        // The high-pass pass reads gbuf0 as its mask, so BuildGeometry must have filled it first.
        mat.SetTexture(MaskTexId, gbuf0Rt);
        mat.SetVector(TexelSizeId, new Vector4(1f / w, 1f / h, w, h));
        // Clamped to at least half a texel, so a zero or negative radius still gives a usable
        // kernel.
        mat.SetFloat (RadiusId,    Mathf.Max(0.5f, radiusTexels));
        // Convert to gamma when the project is linear and the albedo is sRGB.
        bool toGamma = QualitySettings.activeColorSpace == ColorSpace.Linear && PbrMapRepacker.IsSrgb(albedo);
        mat.SetFloat(ToGammaId, toGamma ? 1f : 0f);
        Graphics.Blit(albedo, heightRt, mat, PassHighPass);

        // Pass 2 — Sobel over the high-passed height → tangent-space normal, written into the
        // normal-channel layer.
        mat.SetTexture(GBuf0Id,     gbuf0Rt);
        mat.SetTexture(GBuf1Id,     gbuf1Rt);
        // Floored so the shader never divides by zero world length per texel.
        mat.SetFloat (RefTexelId,   Mathf.Max(1e-6f, refTexel));
        // A near-zero objectUp cannot be normalised, so +Y is used instead.
        mat.SetVector(ObjectUpId,   objectUp.sqrMagnitude > 1e-8f ? (Vector4)objectUp.normalized : (Vector4)Vector3.up);
        mat.SetFloat (StrengthId,   Mathf.Max(0f, strength));
        mat.SetFloat (FlipGreenId,  flipGreen ? 1f : 0f);
        // The blank normal colour is passed so areas outside the UV islands get the channel's
        // neutral value.
        mat.SetVector(NeutralId,    PaintEngine.GetChannelBlankColor(PaintChannel.Normal));
        Graphics.Blit(heightRt, target, mat, PassSobel);
        // Push the result now so it shows on this frame.
        if (previewChannelPm.Initialized) previewChannelPm.Render();

        lastFailure = "";
        return true;
    }

    /// <summary>Keep the derived relief as the normal layer's content.</summary>
    public void CommitPreview()
    {
        if (!previewing) return;
        // Commit happens before ReleasePreview clears previewChannelPm.
        layerManager.CommitActiveLayer(previewChannelPm, true);
        // Bind the normal channel to the albedo's part now that it has content.
        if (paintEngine != null && previewAlbedoPm != null)
            paintEngine.BindChannelTexture(previewAlbedoPm, PaintChannel.Normal);
        hasExtracted = true;
        ReleasePreview();
    }

    /// <summary>Put the target back exactly as it was before the preview began.</summary>
    public void CancelPreview()
    {
        // With no preview running there is nothing to restore, but stray textures are still
        // released.
        if (!previewing) { ReleasePreview(); return; }

        RenderTexture target = layerManager ? layerManager.GetActiveLayerRenderTexture(previewChannelPm) : null;
        if (target && snapshot)
        {
            // Restored only when both the layer and the snapshot still exist; otherwise the
            // textures are just released.
            Graphics.Blit(snapshot, target);
            if (previewChannelPm && previewChannelPm.Initialized) previewChannelPm.Render();
        }
        ReleasePreview();
    }

    // -----------------------------------------------------------------
    // Geometry
    // -----------------------------------------------------------------

    public string lastTangentNote = "";
    /// <summary>Tangent handedness sign that agrees with most sampled faces; -1 when the mesh can't be read.</summary>
    public float tangentWConvention = -1f;
    /// <summary>Share of sampled faces whose UVs are mirrored.</summary>
    public float lastMirroredFraction;

    /// <summary>
    /// Sample the mesh's faces and compare the tangent handedness with the UV winding. Records the
    /// majority convention and leaves a note when the mesh lacks UVs or tangents, or when many
    /// faces disagree.
    /// </summary>
    private void CheckTangents(Mesh mesh)
    {
        lastTangentNote = "";
        lastMirroredFraction = 0f;
        if (!mesh) return;

        // Unreadable meshes keep the default -1 handedness with no note, since their arrays cannot
        // be read on the CPU.
        if (!mesh.isReadable) { tangentWConvention = -1f; lastTangentNote = ""; return; }
        Vector4[] tg = mesh.tangents;
        Vector2[] uv = mesh.uv;
        Vector3[] v  = mesh.vertices;
        int[] tri    = mesh.triangles;
        if (uv == null || uv.Length == 0)
        { lastTangentNote = "This mesh has no UVs, so there is nothing to write into."; return; }
        if (tg == null || tg.Length == 0)
        { lastTangentNote = "This mesh has NO TANGENTS. The normal map will be written correctly and displayed wrongly - run Normal Smoothing or re-import so tangents are generated."; return; }
        if (v == null || tri == null || tri.Length < 3) return;

        // Roughly 2000 faces are sampled whatever the mesh size; the step stays a multiple of 3,
        // so each sample starts on a triangle. For example, 12000 triangles give a stride of 18,
        // every sixth triangle.
        int stride = Mathf.Max(3, tri.Length / 3 / 2000 * 3);
        int n = 0, mirrored = 0, convention = 0, disagrees = 0;
        for (int i = 0; i + 2 < tri.Length; i += stride)
        {
            int a = tri[i], b = tri[i + 1], c = tri[i + 2];
            // The uint cast rejects negative and out-of-range indices in one test. Only vertex a's
            // tangent is read, so only a is checked against tangents.
            if ((uint)a >= uv.Length || (uint)b >= uv.Length || (uint)c >= uv.Length || (uint)a >= tg.Length) continue;
            Vector2 duv = uv[b] - uv[a], dvv = uv[c] - uv[a];
            float cr = duv.x * dvv.y - duv.y * dvv.x;
            // Faces with zero UV area have no winding and are not counted in n.
            if (Mathf.Abs(cr) < 1e-12f) continue;
            n++;
            int uvSign = cr < 0f ? -1 : 1;
            if (uvSign < 0) mirrored++;
            int tSign = tg[a].w < 0f ? -1 : 1;
            if (tSign == uvSign) convention++; else disagrees++;
        }
        if (n == 0) return;

        lastMirroredFraction = (float)mirrored / n;
        // Ties go to +1.
        tangentWConvention = convention >= disagrees ? 1f : -1f;
        int bad = Mathf.Min(convention, disagrees);
        // The note appears when the minority exceeds a quarter of the sampled faces; for example,
        // 30 of 100 disagreeing gives "30%".
        if (bad * 4 > n)
            lastTangentNote = "This mesh's TANGENTS DISAGREE WITH ITS UVs on " + Mathf.RoundToInt(100f * bad / n) +
                "% of sampled faces. Normal maps will light wrongly on those faces no matter what writes them - the tangents are stale.";
    }

    /// <summary>
    /// World length of one canvas texel: sqrt(total triangle area / texel count).
    /// Returns 1 when the mesh can't be read or has no area.
    /// </summary>
    private static float MeasureRefTexel(Mesh mesh, Vector2Int size)
    {
        if (!mesh || size.x <= 0 || size.y <= 0) return 1f;
        if (!mesh.isReadable) return 1f;
        Vector3[] v = mesh.vertices;
        int[] tri = mesh.triangles;
        if (v == null || tri == null || tri.Length < 3) return 1f;

        double sum = 0.0;
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]];
            sum += 0.5 * (Vector3.Cross(b - a, c - a)).magnitude;
        }
        if (sum <= 1e-12) return 1f;
        // Example: 4 square units of area over a 1024x1024 canvas gives sqrt(4 / 1048576), about
        // 0.00195 per texel.
        return Mathf.Sqrt((float)(sum / ((double)size.x * size.y)));
    }

    /// <summary>
    /// Rasterize every submesh in UV space into the two geometry buffers (MRT).
    /// Rebuilt only when the mesh or the canvas size changes.
    /// </summary>
    private void BuildGeometry(PaintManager pm, Vector2Int size)
    {
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        if (!mesh) return;
        Material mat = EnsureMaterial();
        if (!mat) return;

        // The cache is valid only while gbuf0Rt survives; ReleasePreview drops it, so each
        // BeginPreview rasterizes again.
        if (gbuf0Rt && geoMesh == mesh && geoSize == size) return;

        ReleaseGeometry();

        RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
            ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGBFloat;
        // Only gbuf0 carries a depth buffer; the MRT pass shares it for both targets.
        gbuf0Rt = RenderTexture.GetTemporary(size.x, size.y, 24, fmt, RenderTextureReadWrite.Linear);
        gbuf1Rt = RenderTexture.GetTemporary(size.x, size.y, 0,  fmt, RenderTextureReadWrite.Linear);
        gbuf0Rt.wrapMode = TextureWrapMode.Clamp;
        gbuf1Rt.wrapMode = TextureWrapMode.Clamp;

        CheckTangents(mesh);
        // The handedness must be set before SetPass, so the geometry pass picks up this mesh's
        // convention.
        mat.SetFloat(HandedSignId, tangentWConvention);

        RenderTexture prevActive = RenderTexture.active;
        try
        {
            Graphics.SetRenderTarget(
                new RenderBuffer[] { gbuf0Rt.colorBuffer, gbuf1Rt.colorBuffer },
                gbuf0Rt.depthBuffer);
            GL.Clear(true, true, Color.clear);
            mat.SetPass(PassGeometry);
            // At least one draw is made even when subMeshCount reports zero.
            for (int s = 0; s < Mathf.Max(1, mesh.subMeshCount); s++)
                Graphics.DrawMeshNow(mesh, Matrix4x4.identity, s);
        }
        finally
        {
            // The earlier target is restored even if drawing throws, so later rendering is not
            // left pointing at the G-buffers.
            RenderTexture.active = prevActive;
        }

        geoMesh = mesh;
        geoSize = size;
        // Measured after rasterizing and cached with the geometry; UpdatePreview reads it.
        refTexel = MeasureRefTexel(mesh, size);
    }

    /// <summary>
    /// World length of one canvas texel, measured from the mesh (see MeasureRefTexel).
    /// 1.0 when there is no valid reference area.
    /// </summary>
    private float refTexel = 1f;

    // -----------------------------------------------------------------
    // Target resolution
    // -----------------------------------------------------------------

    private void EnsureHeightRt(int w, int h, RenderTextureFormat fmt)
    {
        if (heightRt && heightRt.width == w && heightRt.height == h && heightRt.format == fmt) return;
        // A heightRt of another size or format is released before a new one is taken, so only one
        // is held.
        if (heightRt) RenderTexture.ReleaseTemporary(heightRt);
        heightRt = RenderTexture.GetTemporary(w, h, 0, fmt, RenderTextureReadWrite.Linear);
        heightRt.wrapMode = TextureWrapMode.Clamp;
    }

    // -----------------------------------------------------------------
    // Resources
    // -----------------------------------------------------------------

    private int ResolvePart()
    {
        // The selected part (or part 0 when nothing valid is selected); -1 when that part is
        // hidden, locked or has no paint manager.
        int count = paintEngine.activePaintManagers.Count;
        int sel = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        // An out-of-range selection falls back to part 0 instead of failing.
        if (sel < 0 || sel >= count) sel = 0;

        if (submeshVisibility != null)
        {
            if (submeshVisibility.IsSubmeshHidden(sel) || submeshVisibility.IsSubmeshLocked(sel))
                return -1;
        }

        if (paintEngine.activePaintManagers[sel] == null)
            return -1;

        return sel;
    }

    private Material EnsureMaterial()
    {
        if (material) return material;
        // Shader.Find in a player only finds shaders that are included in the build, hence the
        // error text below.
        Shader s = filterShader ? filterShader : Shader.Find("Hidden/SMP/DetailNormalFromAlbedo");
        if (!s)
        {
            Debug.LogError("[DetailNormalExtractor] Shader 'Hidden/SMP/DetailNormalFromAlbedo' not found. " +
                "Ensure Assets/Resources/Shaders/DetailNormalFromAlbedo.shader exists and is in " +
                "Always Included Shaders for builds.");
            return null;
        }
        // HideAndDontSave keeps the material out of the scene and unsaved; OnDestroy frees it.
        material = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        filterShader = s;
        return material;
    }

    private void ReleasePreview()
    {
        if (snapshot) { RenderTexture.ReleaseTemporary(snapshot); snapshot = null; }
        if (heightRt) { RenderTexture.ReleaseTemporary(heightRt); heightRt = null; }
        ReleaseGeometry();
        previewing = false;
        previewPart = -1;
        previewAlbedoPm = null;
        previewChannelPm = null;
    }

    private void ReleaseGeometry()
    {
        if (gbuf0Rt) { RenderTexture.ReleaseTemporary(gbuf0Rt); gbuf0Rt = null; }
        if (gbuf1Rt) { RenderTexture.ReleaseTemporary(gbuf1Rt); gbuf1Rt = null; }
        geoMesh = null;
        geoSize = Vector2Int.zero;
    }

    private void OnDisable()
    {
        // A Begin without Commit/Cancel would leak the snapshot and leave the target
        // half-written; restore it on the way out.
        CancelPreview();
    }

    private void OnDestroy()
    {
        CancelPreview();
        if (material) { Destroy(material); material = null; }
    }
}
