/*
 * Renders Paint in 3D decals into an offscreen scratch texture for each XDPaint PaintManager. The
 * scratch is built lazily on the manager's GameObject with the same size and format as the given
 * layer RenderTexture, and is reused until that size changes. RenderDecal and RenderCapsuleSegment
 * set up one shared CwPaintDecal emitter, bind the surface-island mask, submit a hit at the world
 * point, run the scratch's commands straight away, unbind, and return the scratch's current
 * RenderTexture. Pressure, the depth clamp and the debug options change radius, scale, hardness
 * and color for each dab. DisposeAll and OnDestroy tear down every scratch, every CwPaintableMesh
 * used, the emitter and the generated disc.
 */
using System.Collections.Generic;
using PaintCore;
using PaintIn3D;
using UnityEngine;
using XDPaint;
using XDPaint.Tools;

public class DecalBridge : MonoBehaviour
{
    public PaintEngine paintEngine;
    /// <summary>
    /// Counts scratch textures that were built and activated. A rebuild after a layer size change
    /// counts again, and a failed activation does not count.
    /// </summary>
    public int rigBuildCount;
    public DecalBrushController decalBrush;
    public SurfaceDepthClamp surfaceDepthClamp;
    public SurfaceIslandMask surfaceIsland;

    /// <summary>
    /// One scratch per manager. Its entry is replaced when the layer size changes.
    /// </summary>
    private readonly Dictionary<PaintManager, CwPaintableMeshTexture> scratchByPm
        = new Dictionary<PaintManager, CwPaintableMeshTexture>();
    /// <summary>
    /// Holds every CwPaintableMesh a scratch was built on, whether it was found or added.
    /// DisposeAll deactivates and destroys all of them.
    /// </summary>
    private readonly HashSet<CwPaintableMesh> meshes = new HashSet<CwPaintableMesh>();
    /// <summary>
    /// Created once by GetEmitter and shared by both render methods. A setting that a call does not
    /// overwrite keeps the value from the previous dab.
    /// </summary>
    private CwPaintDecal decalEmitter;
    private GameObject emitterObject;
    private Texture2D defaultDecalTexture;
    /// <summary>
    /// Edge hardness the cached disc was generated for. It starts outside the clamped 0..1 range.
    /// </summary>
    private float defaultDiscHardness = -1f;

    public bool pressureDebug;
    /// <summary>
    /// Lower end of the pressure lerp: at zero pressure the radius is 3% of the configured radius.
    /// </summary>
    public float pressureMinSizeFactor = 0.03f;
    // >= 0 overrides live pressure for the next dab.
    public float dabPressureOverride = -1f;

    // useDabColorOverride replaces the dab color with dabColorOverride (its alpha
    // scaled by the settings' alpha). dabBlendMax renders the decal with
    // CwBlendMode.Max instead of AlphaBlend.
    public bool useDabColorOverride;
    public Color dabColorOverride = Color.white;
    public bool dabBlendMax;

    // Bind the surface-island mask to the painted mesh before each render, unbind after.
    private void BindIsland(PaintManager pm)
    {
        // With no mask assigned there is nothing to bind or unbind.
        if (surfaceIsland == null) { return; }
        // Unbinds so that a mask left bound earlier cannot restrict a dab that does not stick to
        // the surface.
        if (pm == null || decalBrush == null || !decalBrush.stickToSurface)
        {
            surfaceIsland.Unbind();
            return;
        }
        surfaceIsland.Bind(pm.gameObject, pm.SubMesh);
    }

    private void UnbindIsland()
    {
        if (surfaceIsland != null) { surfaceIsland.Unbind(); }
    }

    // Scale the decal box along the surface normal via the depth clamp when the
    // brush sticks to the surface and projects along the normal.
    public Vector3 DecalScale(Vector3 baseScale, float radius)
    {
        // Returns baseScale unchanged unless there is a clamp, the brush sticks to the surface and
        // the dab projects along the normal.
        if (surfaceDepthClamp == null) { return baseScale; }
        if (decalBrush == null || !decalBrush.stickToSurface) { return baseScale; }
        if (!decalBrush.DabProjectsAlongNormal()) { return baseScale; }
        return surfaceDepthClamp.Apply(baseScale, radius);
    }

    // True if the decal box has been shortened for a surface hit (variable depth active).
    public bool DepthClampActive()
    {
        if (surfaceDepthClamp == null) { return false; }
        if (decalBrush == null || !decalBrush.stickToSurface) { return false; }
        return decalBrush.DabProjectsAlongNormal();
    }

    // While the depth clamp is active, the hardness is taken from the clamp.
    public float DecalHardness(float baseHardness)
    {
        // DepthClampActive returning true guarantees surfaceDepthClamp is non-null here.
        if (!DepthClampActive()) { return baseHardness; }
        return surfaceDepthClamp.HardnessFor(baseHardness);
    }

    private CwPaintDecal GetEmitter()
    {
        if (decalEmitter == null)
        {
            emitterObject = new GameObject("DecalEmitter");
            // Passing false keeps the emitter at its parent's local origin instead of preserving a
            // world position.
            emitterObject.transform.SetParent(transform, false);
            decalEmitter = emitterObject.AddComponent<CwPaintDecal>();
        }
        return decalEmitter;
    }

    // A dummy paintable texture on the painted mesh, sized like the layer texture,
    // that the decal is rendered into. Rebuilt when the layer size changes.
    private CwPaintableMeshTexture GetScratch(PaintManager pm, RenderTexture layerRT)
    {
        if (pm == null || layerRT == null) { return null; }

        // Reuse needs a live, activated component; a destroyed Unity component compares equal to
        // null.
        if (scratchByPm.TryGetValue(pm, out CwPaintableMeshTexture existing)
            && existing != null && existing.Activated)
        {
            RenderTexture cur = existing.Current;
            // Only width and height are compared. For example, a 512x512 scratch meets a 1024x1024
            // layer, so it is disposed and rebuilt at 1024x1024.
            if (cur != null && cur.width == layerRT.width && cur.height == layerRT.height)
            {
                return existing;
            }
            DisposeScratch(pm);
        }

        GameObject go = pm.gameObject;
        // The paintable mesh needs a Renderer. Returning null makes every public render call
        // return null as well.
        if (go.GetComponent<Renderer>() == null)
        {
            Debug.LogWarning("[DecalBridge] PaintManager GameObject has no Renderer; cannot build CW rig.");
            return null;
        }

        CwPaintableMesh model = go.GetComponent<CwPaintableMesh>();
        if (model == null)
        {
            // An added mesh activates on first use and applies its textures through material
            // clones.
            model = go.AddComponent<CwPaintableMesh>();
            model.Activation = CwPaintableMesh.ActivationType.OnFirstUse;
            model.MaterialApplication = CwPaintableMesh.MaterialApplicationType.ClonerAndTextures;
        }
        // Added even when the mesh already existed. The set removes duplicates across rebuilds.
        meshes.Add(model);

        // Each build adds a new component; the previous one was removed by DisposeScratch.
        CwPaintableMeshTexture scratch = go.AddComponent<CwPaintableMeshTexture>();
        scratch.Slot = new CwSlot(pm.SubMesh, SlotTextureName(go, pm.SubMesh));
        // A dummy texture with no undo, ignoring existing content and starting transparent black,
        // gives a blank canvas matching the layer.
        scratch.IsDummy = true;
        scratch.UndoRedo = CwPaintableTexture.UndoRedoType.None;
        scratch.Existing = CwPaintableTexture.ExistingType.Ignore;
        scratch.Texture = null;
        scratch.Color = new Color(0f, 0f, 0f, 0f);
        scratch.Width = layerRT.width;
        scratch.Height = layerRT.height;
        scratch.Format = layerRT.format;
        scratch.MipMaps = CwPaintableTexture.MipType.ForceOff;
        scratch.Filter = CwPaintableTexture.FilterType.Bilinear;

        // The model is activated before the scratch is registered with it and activated.
        if (!model.IsActivated) { model.Activate(); }
        if (!scratch.Activated)
        {
            model.Register(scratch);
            scratch.Activate();
        }

        // Activation is checked again. On failure the component is destroyed and nothing is
        // recorded, so the next call tries again.
        if (!scratch.Activated)
        {
            Debug.LogWarning("[DecalBridge] Scratch texture failed to activate (mesh not readable?).");
            Destroy(scratch);
            return null;
        }

        scratchByPm[pm] = scratch;
        rigBuildCount++;
        return scratch;
    }

    // Match the material's texture property (URP _BaseMap vs legacy _MainTex).
    private static string SlotTextureName(GameObject go, int subMesh)
    {
        // Falls back to _MainTex when the renderer, the material array, the submesh index or the
        // material is missing. _BaseMap is used only when that submesh's material has the
        // property.
        Renderer renderer = go != null ? go.GetComponent<Renderer>() : null;
        if (renderer == null) { return "_MainTex"; }

        Material[] mats = renderer.sharedMaterials;
        if (mats == null || subMesh < 0 || subMesh >= mats.Length) { return "_MainTex"; }

        Material m = mats[subMesh];
        if (m == null) { return "_MainTex"; }
        if (!m.HasProperty("_BaseMap")) { return "_MainTex"; }
        return "_BaseMap";
    }

    public RenderTexture RenderDecal(PaintManager pm,
                                        Vector3 worldPos,
                                        Quaternion rotation,
                                        DecalSettings s,
                                        RenderTexture layerRT,
                                        bool clearScratch)
    {
        // Returns null for a missing manager, settings or layer, or when no scratch could be
        // built. With clearScratch false, successive dabs accumulate in the same scratch.
        if (pm == null || s == null || layerRT == null) { return null; }
        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }

        if (clearScratch) { ClearScratch(scratch.Current); }

        CwPaintDecal decal = GetEmitter();

        // A non-tiling pattern is used as the color texture, with the brush texture or generated
        // disc as its alpha shape. Otherwise the brush texture is used alone, or else the disc.
        if (s.patternTexture != null && !s.tiling)
        {
            decal.Texture = s.patternTexture;
            decal.Shape   = s.texture != null ? s.texture : GetDefaultDecalTexture(s.edgeHardness);
            decal.ShapeChannel = CwChannel.Alpha;
        }
        else if (s.texture != null)
        {
            decal.Texture = s.texture;
            decal.Shape   = null;
        }
        else
        {
            decal.Texture = GetDefaultDecalTexture(s.edgeHardness);
            decal.Shape   = null;
        }
        decal.Color      = s.color;
        if (useDabColorOverride)
        {
            Color c = dabColorOverride;
            c.a = dabColorOverride.a * s.color.a;
            decal.Color = c;
        }
        // Applied after the color override, so in debug mode the pressure color wins. Its alpha
        // still comes from the settings color.
        if (pressureDebug && dabPressureOverride >= 0f)
        {
            // For example, an override of 0.6 gives green lerped 40% toward yellow.
            Color pc = PressureDebugColor(Mathf.Clamp01(dabPressureOverride));
            pc.a = s.color.a;
            decal.Color = pc;
        }
        decal.Opacity    = 1f;
        // Pressure scales the radius first, so DecalScale and the depth clamp see the scaled
        // radius.
        decal.Radius     = PressureScaledRadius(s.radius);
        decal.Hardness   = DecalHardness(s.hardness);
        decal.Wrapping   = s.wrapping;
        decal.NormalFront = s.normalFront;
        decal.NormalBack  = s.normalBack;
        decal.NormalFade  = s.normalFade;
        decal.Angle      = s.angle;
        decal.Scale      = DecalScale(s.scale, decal.Radius);
        decal.TileTexture = s.tileTexture;
        decal.BlendMode  = dabBlendMax ? CwBlendMode.Max(Vector4.one)
                                       : CwBlendMode.AlphaBlend(Vector4.one);
        // Targets the scratch texture only, on all layers, with automatic mask lookup turned off.
        decal.Layers     = -1;
        decal.TargetModel   = null;
        decal.TargetTexture = scratch;
        decal.FindMask      = false;
        decal.FindDepthMask = false;

        BindIsland(pm);
        // The island mask stays bound while the hit is submitted and the scratch executes its
        // commands, so the mask applies to this render only.
        decal.HandleHitPoint(false, 0, 1f, 0, worldPos, rotation);
        scratch.ExecuteCommands(true, true);
        UnbindIsland();

        return scratch.Current;
    }

    // Render one capsule segment: the given mask stamped with an explicit radius,
    // angle and color, alpha-blended into the scratch texture.
    public RenderTexture RenderCapsuleSegment(PaintManager pm,
                                              Vector3 worldPos,
                                              Quaternion rotation,
                                              Texture mask,
                                              float worldRadius,
                                              float angleDeg,
                                              Color color,
                                              DecalSettings s,
                                              RenderTexture layerRT,
                                              bool clearScratch)
    {
        // Settings may be null. The wrapping and normal values then stay as the previous call on
        // the shared emitter left them.
        if (pm == null || mask == null || layerRT == null) { return null; }
        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }

        if (clearScratch) { ClearScratch(scratch.Current); }

        CwPaintDecal decal = GetEmitter();
        decal.Texture    = mask;
        decal.Shape      = null;
        decal.Color      = color;
        decal.Opacity    = 1f;
        decal.Radius     = worldRadius;
        // Base hardness is 1; the depth clamp may replace it.
        decal.Hardness   = DecalHardness(1f);
        if (s != null)
        {
            decal.Wrapping    = s.wrapping;
            decal.NormalFront = s.normalFront;
            decal.NormalBack  = s.normalBack;
            decal.NormalFade  = s.normalFade;
        }
        decal.Angle      = angleDeg;
        // Scale starts from a unit vector and only changes when the depth clamp applies.
        decal.Scale      = DecalScale(Vector3.one, worldRadius);
        decal.TileTexture = null;
        decal.BlendMode  = CwBlendMode.AlphaBlend(Vector4.one);
        decal.Layers     = -1;
        decal.TargetModel   = null;
        decal.TargetTexture = scratch;
        decal.FindMask      = false;
        decal.FindDepthMask = false;

        BindIsland(pm);
        decal.HandleHitPoint(false, 0, 1f, 0, worldPos, rotation);
        scratch.ExecuteCommands(true, true);
        UnbindIsland();

        return scratch.Current;
    }

    // Pressure-scaled radius: the radius grows with pressure; pressureMinSizeFactor
    // keeps a minimum size so the mark never collapses entirely.
    private float PressureScaledRadius(float radius)
    {
        // Example: radius 0.1 at pressure 0.5 gives a factor of Lerp(0.03, 1, 0.5) = 0.515, so the
        // radius is 0.0515.
        return radius * CurrentPressureRadiusFactor();
    }

    // Pressure -> size factor. Returns 1 when PressureEnabled is off.
    // dabPressureOverride, when >= 0, replaces the live pressure.
    public float CurrentPressureRadiusFactor()
    {
        // The pressure switch is read from XDPaint's global Settings singleton.
        Settings mechaSettings = XDPaint.Utils.SingletonScriptableObject<Settings>.Instance;
        if (mechaSettings == null || !mechaSettings.PressureEnabled) { return 1f; }

        // Live pressure goes through the pressure curve. An override is only clamped and skips the
        // curve.
        float p = dabPressureOverride >= 0f
            ? Mathf.Clamp01(dabPressureOverride)
            : PointerInput.ApplyPressureCurve(PointerInput.DabPressure());
        return Mathf.Lerp(pressureMinSizeFactor, 1f, p);
    }

    // Black->blue->green->yellow->red ramp for pressure-debug mode.
    public static Color PressureDebugColor(float p)
    {
        p = Mathf.Clamp01(p);
        // Each band is 0.25 wide. Example: p = 0.875 gives t = 0.5, which is halfway from yellow
        // to red.
        if (p >= 0.75f) { return Color.Lerp(Color.yellow, Color.red, (p - 0.75f) / 0.25f); }
        if (p >= 0.50f) { return Color.Lerp(Color.green, Color.yellow, (p - 0.50f) / 0.25f); }
        if (p >= 0.25f) { return Color.Lerp(Color.blue, Color.green, (p - 0.25f) / 0.25f); }
        return Color.Lerp(Color.black, Color.blue, p / 0.25f);
    }

    // Scratch texture for the given manager, optionally cleared to transparent black.
    public RenderTexture GetScratchTexture(PaintManager pm, RenderTexture layerRT, bool clear)
    {
        // Follows the same build and rebuild rules as the render methods but draws nothing.
        CwPaintableMeshTexture scratch = GetScratch(pm, layerRT);
        if (scratch == null || scratch.Current == null) { return null; }
        if (clear) { ClearScratch(scratch.Current); }
        return scratch.Current;
    }

    // White disc whose alpha falls off linearly at the edge; higher edgeHardness
    // gives a shorter falloff. Cached per hardness.
    private Texture2D GetDefaultDecalTexture(float edgeHardness)
    {
        edgeHardness = Mathf.Clamp01(edgeHardness);
        // Only one disc is cached. Changing the hardness destroys it and generates a new one.
        if (defaultDecalTexture != null && Mathf.Approximately(defaultDiscHardness, edgeHardness))
            return defaultDecalTexture;

        if (defaultDecalTexture != null) Object.Destroy(defaultDecalTexture);

        const int res = 256;
        var tex = new Texture2D(res, res, TextureFormat.ARGB32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = "DecalDefaultDisc";
        float radiusPx = res / 2f;
        // Hardness 0 gives a 128-pixel falloff, fading from the center to the rim; 1 gives 1.5
        // pixels; 0.5 gives 64.75. The 0.5 floor keeps the divisor positive.
        float falloff = Mathf.Max(0.5f, Mathf.Lerp(radiusPx, 1.5f, edgeHardness));
        var pixels = new Color32[res * res];
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                // Distances are measured from pixel centers. Alpha is clamped to 0 outside the
                // radius and to 1 inside the falloff band.
                float dx = (x + 0.5f) - radiusPx;
                float dy = (y + 0.5f) - radiusPx;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                float alpha = Mathf.Clamp01((radiusPx - dist) / falloff);
                // The byte cast truncates, so alpha 0.999 becomes 254.
                pixels[y * res + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        defaultDecalTexture = tex;
        defaultDiscHardness = edgeHardness;
        return tex;
    }

    // Clear scratch to transparent black.
    private void ClearScratch(RenderTexture rt)
    {
        // The previous active target is restored so the caller's render state is unchanged.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(clearDepth: false, clearColor: true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
    }

    private void DisposeScratch(PaintManager pm)
    {
        if (scratchByPm.TryGetValue(pm, out CwPaintableMeshTexture scratch))
        {
            if (scratch != null)
            {
                // Deactivated before Destroy so the paintable texture releases its render
                // textures.
                if (scratch.Activated) { scratch.Deactivate(); }
                Destroy(scratch);
            }
            scratchByPm.Remove(pm);
        }
    }

    public void DisposeAll()
    {
        foreach (KeyValuePair<PaintManager, CwPaintableMeshTexture> kv in scratchByPm)
        {
            CwPaintableMeshTexture scratch = kv.Value;
            if (scratch != null)
            {
                if (scratch.Activated) { scratch.Deactivate(); }
                Destroy(scratch);
            }
        }
        scratchByPm.Clear();

        // Pre-existing meshes that a scratch was built on are destroyed too, not only the ones
        // added here.
        foreach (CwPaintableMesh mesh in meshes)
        {
            if (mesh != null)
            {
                if (mesh.IsActivated) { mesh.Deactivate(); }
                Destroy(mesh);
            }
        }
        meshes.Clear();
    }

    private void OnDestroy()
    {
        // Scratch textures and meshes are torn down first, then the emitter object and the cached
        // disc texture.
        DisposeAll();
        if (emitterObject != null) { Destroy(emitterObject); }
        if (defaultDecalTexture != null) { Destroy(defaultDecalTexture); }
    }
}
