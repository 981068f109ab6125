using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Arming an online material and acting on a stroke once it is armed.
///
/// <para>While a material is armed, strokes paint with it: this controller owns the per-channel
/// masks baked from the material and the channel list each stroke covers. It disarms when
/// the brush is put down (<see cref="MaterialBrushRelease"/>).</para>
///
/// <para>The masks are <see cref="MaterialTriplanarBaker.Bake"/> output, keyed per (albedo
/// manager, channel) and rebuilt whenever the tile size for that manager changes.</para>
/// </summary>
public class MaterialBrushController : MonoBehaviour
{
    /// <summary>The one painter instance the app already has.</summary>
    public PaintEngine paintEngine;

    /// <summary>Bakes every channel's mask from the armed material; taken from the applier when left unset.</summary>
    public MaterialTriplanarBaker baker;

    /// <summary>Source of the tile size and projection mode for every mask this controller builds.</summary>
    public OnlineMaterialApplier applier;

    /// <summary>Records the material and resolution painted with, for credits.</summary>
    public OnlineMaterialCredits credits;

    /// <summary>Armed/refusal line for the panel; may be left unset.</summary>
    public StatusBarController statusBar;

    /// <summary>
    /// The panel's pressure floor. Arming a material resets it to full strength.
    /// </summary>
    public DecalSettings decalSettings;

    /// <summary>Fired when a material is armed; may be left unset.</summary>
    public PlainStrokeChannels plainStroke;

    /// <summary>
    /// The one material this controller stamps. Non-null <b>is</b> the armed state, and there
    /// is no second flag that could disagree with the reference.
    /// </summary>
    public OnlineMaterialSet activeSet;

    /// <summary>
    /// Reset on every arm and disarm so each newly armed material is credited again on its first
    /// stroke.
    /// </summary>
    private bool creditedThisSet;

    /// <summary>
    /// Raised when activeSet changes - arming, disarming, or switching between two materials.
    /// </summary>
    public event System.Action OnActiveMaterialChanged;

    public bool IsActive
    {
        // Albedo specifically: an armed set that carries no color map has nothing to paint.
        get { return activeSet != null && activeSet.Count > 0 && activeSet.Has(PaintChannel.Albedo); }
    }

    /// <summary>What to say when a pick cannot arm, or "" when it can.</summary>
    public string ArmRefusal
    {
        get
        {
            // No refusal when nothing is armed or the set can paint; a refusal applies only to a
            // set that is armed but cannot paint.
            if (activeSet == null || IsActive) { return ""; }
            if (activeSet.Count == 0) { return "That material has no maps to paint with."; }
            return "That material has no color map, so there is nothing to paint. Use Apply to put its other channels on the whole part.";
        }
    }

    /// <summary>
    /// Display name for the armed set, or "" with nothing armed.
    /// </summary>
    public string ActiveMaterialName
    {
        get
        {
            if (activeSet == null) { return ""; }
            if (activeSet.asset == null) { return "Material"; }
            if (!string.IsNullOrEmpty(activeSet.asset.title)) { return activeSet.asset.title; }
            return "Material";
        }
    }

    public void Initialize(PaintEngine engine)
    {
        if (engine != null) { paintEngine = engine; }
        if (baker == null && applier != null) { baker = applier.baker; }
        // Cleared paint invalidates the baked stencils, so they are dropped. The handler is
        // removed again in OnDestroy.
        if (paintEngine != null) { paintEngine.OnPaintCleared += HandlePaintCleared; }
    }

    public void OnDestroy()
    {
        if (paintEngine != null) { paintEngine.OnPaintCleared -= HandlePaintCleared; }
        DropStencils();
    }

    /// <summary>
    /// Arm a material. A set that cannot be painted with is still taken, but the reason is
    /// reported in the status bar and the log instead of failing quietly.
    /// </summary>
    public void ArmMaterial(OnlineMaterialSet set)
    {
        // Picking the already armed set does nothing, so its cached stencils, credit flag and
        // status line are kept.
        if (activeSet == set) { return; }
        // Stencils from the previous set are dropped before the new one is taken, so no mask from
        // another material is ever stamped.
        DropStencils();
        activeSet = set;
        creditedThisSet = false;
        // Arming resets the pressure floor to full strength.
        if (decalSettings != null) { decalSettings.targetAlpha = 1f; }
        if (plainStroke != null) { plainStroke.Fire(); }
        string refusal = ArmRefusal;
        if (!string.IsNullOrEmpty(refusal))
        {
            if (statusBar != null) { statusBar.SetStatus(refusal); }
            Debug.LogWarning("[MaterialBrush] " + refusal);
        }
        else if (statusBar != null)
        {
            statusBar.SetStatus("Painting with " + ActiveMaterialName + ". Every stroke lays down all of its channels at once.");
        }
        // Raised even when the set is refused, because activeSet has still changed.
        if (OnActiveMaterialChanged != null) { OnActiveMaterialChanged(); }
    }

    /// <summary>Put the brush back down: every later stroke is ordinary colour again.</summary>
    public void Disarm()
    {
        if (activeSet == null) { return; }
        DropStencils();
        activeSet = null;
        creditedThisSet = false;
        if (OnActiveMaterialChanged != null) { OnActiveMaterialChanged(); }
    }

    /// <summary>Whether the armed material has a map for the channel.</summary>
    public bool Supplies(PaintChannel ch)
    {
        return activeSet != null && activeSet.Has(ch);
    }

    /// <summary>
    /// Fill <paramref name="into"/> (cleared first) with the armed set's non-albedo channels -
    /// normal, metallic, rough, AO and height, as the set has them.
    /// </summary>
    public List<PaintChannel> StrokeChannels(List<PaintChannel> into)
    {
        // A null list gets a fresh one; otherwise the caller's list is reused and cleared.
        if (into == null) { into = new List<PaintChannel>(); }
        into.Clear();
        if (activeSet == null) { return into; }
        // Albedo is never listed here: the stroke paints colour itself, and these are the extra
        // channels laid down alongside it.
        if (activeSet.Has(PaintChannel.Normal)) { into.Add(PaintChannel.Normal); }
        if (activeSet.Has(PaintChannel.Metallic)) { into.Add(PaintChannel.Metallic); }
        if (activeSet.Has(PaintChannel.Rough)) { into.Add(PaintChannel.Rough); }
        if (activeSet.Has(PaintChannel.AO)) { into.Add(PaintChannel.AO); }
        if (activeSet.Has(PaintChannel.Height)) { into.Add(PaintChannel.Height); }
        return into;
    }

    private readonly Dictionary<(long, int), Texture2D> stencils = new Dictionary<(long, int), Texture2D>();
    private readonly Dictionary<long, float> bakedTileSize = new Dictionary<long, float>();

    /// <summary>Per-controller scratch list: every continuous-stroke call wants the same answer.</summary>
    private readonly List<PaintChannel> channelScratch = new List<PaintChannel>();

    /// <summary>
    /// <see cref="StrokeChannels(List{PaintChannel})"/> into the controller's own scratch list, so
    /// the per-move call does not allocate.
    /// </summary>
    public List<PaintChannel> StrokeChannels()
    {
        return StrokeChannels(channelScratch);
    }

    /// <summary>
    /// The baked mask for a channel on the given albedo manager; null when nothing is armed,
    /// the set lacks the channel, or the bake is refused.
    ///
    /// <para>Built lazily on first request and cached per (manager, channel); the cache for a
    /// manager is dropped when its tile size has changed since the bake.</para>
    /// </summary>
    public Texture2D StencilFor(PaintManager albedoPm, PaintChannel ch)
    {
        if (!IsActive || albedoPm == null || paintEngine == null) { return null; }
        Texture src = activeSet.Map(ch);
        if (src == null) { return null; }
        if (baker == null && applier != null) { baker = applier.baker; }
        if (baker == null) { return null; }

        long pmId = UnityIds.Of(albedoPm);
        float tile = TileSizeFor(albedoPm);
        float cached;
        // The tile size is compared with a tolerance; a changed size drops every stencil baked for
        // this manager before the lookup.
        if (bakedTileSize.TryGetValue(pmId, out cached) && !Mathf.Approximately(cached, tile))
        {
            DropStencilsFor(pmId);
        }
        Texture2D existing;
        // The channel enum is stored as an int key, so it matches the 0 to 5 loop in
        // DropStencilsFor.
        if (stencils.TryGetValue((pmId, (int)ch), out existing) && existing != null)
        {
            return existing;
        }

        Vector2Int size = paintEngine.GetChannelCanvasSize(albedoPm);
        // An unsized canvas cannot be baked; the call returns null and nothing is cached, so the
        // next request tries again.
        if (size.x <= 0 || size.y <= 0) { return null; }
        Texture2D stencil = baker.Bake(src, ch, albedoPm, size.x, size.y, tile,
            applier != null ? applier.projection : LayerManager.TextureFillMode.Triplanar);
        if (stencil == null)
        {
            Debug.LogWarning("[MaterialBrush] Bake refused for " + ch + ": " + baker.lastFailure);
            return null;
        }
        // Repeat wrapping lets the mask tile across the canvas at the baked tile size.
        stencil.wrapMode = TextureWrapMode.Repeat;
        stencil.filterMode = FilterMode.Bilinear;
        stencils[(pmId, (int)ch)] = stencil;
        // The tile size is recorded only after a successful bake, so a refused bake does not mark
        // the cache as current.
        bakedTileSize[pmId] = tile;
        return stencil;
    }

    /// <summary>Tile size for the armed stencils: the applier's live value, or the suggestion without an applier.</summary>
    public float TileSizeFor(PaintManager albedoPm)
    {
        if (applier != null) { return applier.TileSizeFor(albedoPm); }
        return MaterialTriplanarBaker.SuggestTileSizeFor(albedoPm);
    }

    /// <summary>Credit the armed material once per set - the per-dab path calls this unconditionally.</summary>
    public void NoteStrokeCredit()
    {
        // The first dab after arming records the credit; every later dab returns here.
        if (creditedThisSet || activeSet == null) { return; }
        creditedThisSet = true;
        if (credits != null) { credits.Record(activeSet.asset, activeSet.resolution); }
    }

    /// <summary>
    /// Drop every cached stencil.
    /// </summary>
    public void DropStencils()
    {
        foreach (KeyValuePair<(long, int), Texture2D> kv in stencils) { DestroyTexture(kv.Value); }
        stencils.Clear();
        bakedTileSize.Clear();
    }

    private void DropStencilsFor(long pmId)
    {
        // Clears channel keys 0 to 5 for this manager.
        for (int ch = 0; ch < 6; ch++)
        {
            Texture2D t;
            if (stencils.TryGetValue((pmId, ch), out t))
            {
                DestroyTexture(t);
                stencils.Remove((pmId, ch));
            }
        }
        bakedTileSize.Remove(pmId);
    }

    private void HandlePaintCleared() { DropStencils(); }

    private static void DestroyTexture(Texture2D t)
    {
        if (t == null) { return; }
        // Destroy is deferred and only valid in play mode; outside play mode DestroyImmediate is
        // used.
        if (Application.isPlaying) { Object.Destroy(t); } else { Object.DestroyImmediate(t); }
    }
}
