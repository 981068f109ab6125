using System.Collections.Generic;
using System.Globalization;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Applies one downloaded material set to the model's parts as a colour layer plus one layer per
/// carried channel, and keeps the "last..." fields as a readout of the most recent Apply for the
/// dialog to show.
/// </summary>
public class OnlineMaterialApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshSelectionController submeshSelection;
    // Consulted when deciding what to paint: a hidden or locked part is never
    // painted, even via "all visible parts".
    public SubmeshVisibilityController submeshVisibility;
    public OnlineMaterialCredits credits;
    // ChannelLayers + LayerGroups feed the optional ONE-group path below (every channel as a
    // linked layer, one eye/Ctrl+Z). Unwired, nothing changes.
    public ChannelLayerManager channelLayers;
    public LayerGroups layerGroups;

    // Loads each assigned triplanar shader's reference view as its own layer above the stack.
    // null = the view stack is skipped.
    public PbrViewCascade viewCascade;

    // How downloaded maps are fitted to the model. The APPLIER is the authority on this mode -
    // exactly as `tileSize` is - and SetProjection is the way to change it; BuildMap reads the
    // mode from here rather than from `baker`.
    public MaterialTriplanarBaker baker;
    /// <summary>
    /// Checked in BuildMap before the baker is called; UV skips baking and uses the plain stretch.
    /// </summary>
    public LayerManager.TextureFillMode projection;

    // World metres per tile of a repeating map. Shared by both projection modes - it is the scale
    // of the colour - so switching projection keeps the size you had. Read back from
    // UserPreferences.GetOnlineTileSize in Initialize and changed through SetTileSize.
    public float tileSize = 0.25f;
    /// <summary>
    /// Bounds for every tile size this class uses: saved, typed or suggested sizes are all clamped
    /// into 0.005..50 metres.
    /// </summary>
    public const float MinTileSize = 0.005f;
    public const float MaxTileSize = 50f;
    // When on, tileSize is ignored and each model gets a scale computed from its own size
    // (MaterialTriplanarBaker.SuggestTileSizeFor). On by default.
    public bool autoTileSize = true;

    // Opacity a freshly added Height layer is put at; the height estimator may suggest another
    // value from the map itself (see ApplyChannelsToPart).
    public float materialHeightOpacity = 0.12f;
    /// <summary>
    /// Not read anywhere in this class; Height opacity here comes from the estimator whenever one
    /// is wired, whatever this flag says.
    /// </summary>
    public bool autoHeightOpacity = true;
    // The last height opacity applied - -1 when no Height map went on. The dialog echoes it.
    public float lastHeightOpacity = -1f;
    /// <summary>
    /// The estimator's lastDecline from the most recent Height map, or "no estimator"; empty when
    /// no Height map went on through the group path.
    /// </summary>
    public string lastHeightNote = "";
    public HeightStrengthEstimator heightEstimator;

    // The group id the last multi-channel apply registered, or -1 when the last apply wasn't the
    // group path (manager not wired, or no colour layer). The confirmation line reads it so the user
    // can see the set arrived as ONE linked layer (one eye, one opacity, one Ctrl+Z).
    public int lastGroupId = -1;

    // Why Apply refused, in one plain sentence - shown in the dialog so the user knows whether they
    // forgot to pick a material, or wired the channels (or nothing) to paint into.
    public string lastRefusal = "";

    // What was actually applied, in one plain sentence, so picking a map is never a silent replacement.
    public string lastConfirmation = "";

    // Counters for the confirmation line: brand-new channel layers this apply seeded, and channels
    // whose existing layer was written over instead.
    public int lastSeededChannels = 0;
    public int lastOverwrittenChannels = 0;
    /// <summary>
    /// Channel layers registered as group members this apply; 0 with a live group means the
    /// confirmation says "Color only".
    /// </summary>
    public int lastMemberChannels = 0;
    /// <summary>
    /// Counts parts whose channels were processed, not parts that took a map; a part whose bake
    /// failed still counts.
    /// </summary>
    public int lastPartCount = 0;

    // Whether this apply overwrote the layer JalnoNor was pointed at instead of adding one, and
    // the view cascade's sentence about what it did.
    public bool lastReusedLayer = false;
    public string lastViewNote = "";
    // How many channel layers an apply removed because the new material doesn't carry them - one per
    // part that had one. 0 when nothing was wiped. Reset in Apply's "set once per apply" block;
    // the confirmation line reads it to tell the user what was removed and why.
    public int lastWipedChannels = 0;

    // True when the set carried no Albedo map, so a placeholder colour map was put in its place
    // to give the stack a Color layer to paint into.
    public bool lastPlaceholderAlbedo = false;

    /// <summary>
    /// Raised only after a successful Apply, never when it refuses.
    /// </summary>
    public event System.Action OnApplied;

    public void Initialize()
    {
        // Re-seed everything the dialog reads off the applier from the saved preferences, so a
        // caller of Apply that has not opened the dialog starts from the same remembered values
        // rather than the field defaults.
        allVisibleParts = UserPreferences.GetOnlineAllParts(false);
        // A saved value out of range is clamped rather than rejected, e.g. a stored 80 comes back
        // as 50.
        tileSize = Mathf.Clamp(UserPreferences.GetOnlineTileSize(0.25f), MinTileSize, MaxTileSize);
        autoTileSize = UserPreferences.GetOnlineAutoTileSize(true);
        // Prefer an assigned baker / estimator, then fall back to a sibling component.
        if (baker == null) baker = GetComponent<MaterialTriplanarBaker>();
        if (heightEstimator == null) heightEstimator = GetComponent<HeightStrengthEstimator>();
    }

    // Whether the next Apply covers every visible part (see `allVisibleParts`).
    public bool allVisibleParts = false;

    public void SetAllVisibleParts(bool on)
    {
        allVisibleParts = on;
        // Unlike SetTileSize, this is saved straight away.
        UserPreferences.SaveOnlineAllParts(on);
    }

    public void SetTileSize(float value)
    {
        // Not saved here, and the switch to manual is not saved either, so the next Initialize
        // restores the saved auto flag.
        tileSize = Mathf.Clamp(value, MinTileSize, MaxTileSize);
        // Dragging the size means you want to set it - that ends "let the size be chosen for me".
        autoTileSize = false;
    }

    public void SetAutoTileSize(bool on)
    {
        autoTileSize = on;
        UserPreferences.SaveOnlineAutoTileSize(on);
    }

    public void SetProjection(LayerManager.TextureFillMode mode)
    {
        // Not saved; stays as set until changed again.
        projection = mode;
    }

    // The size that will actually be used for a given canvas - the suggestion when auto is
    // on, the slider's number when it is off.
    public float TileSizeFor(XDPaint.PaintManager pm)
    {
        if (!autoTileSize) return tileSize;
        // The suggestion is clamped like a typed size, so a tiny model never gets a tile below
        // 0.005 m.
        return Mathf.Clamp(MaterialTriplanarBaker.SuggestTileSizeFor(pm), MinTileSize, MaxTileSize);
    }

    // "0.25", "1.5", "50" - invariant culture so a comma-decimal locale never types
    // "0,25" into a box the user is about to read back.
    public static string TileSizeText(float value)
    {
        // "0.####" keeps at most four decimals and drops trailing zeros, e.g. 0.25f prints "0.25"
        // and 0.00512f prints "0.0051".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public bool Apply(OnlineMaterialSet set)
    {
        // Every readout field is reset first, so a refusal never shows numbers left over from an
        // earlier apply.
        lastRefusal = "";
        lastConfirmation = "";
        lastSeededChannels = 0;
        lastOverwrittenChannels = 0;
        lastMemberChannels = 0;
        lastPartCount = 0;
        lastGroupId = -1;
        lastReusedLayer = false;
        lastPlaceholderAlbedo = false;
        lastWipedChannels = 0;
        lastHeightOpacity = -1f;
        lastHeightNote = "";
        if (set == null || set.asset == null)
        {
            lastRefusal = "There is no downloaded material to apply.";
            return false;
        }
        if (paintEngine == null || layerManager == null)
        {
            lastRefusal = "JalnoNor is not ready to paint yet.";
            return false;
        }
        // Checked before the placeholder is added, so an empty set is refused rather than filled
        // with a lone placeholder.
        if (set.Count == 0)
        {
            lastRefusal = set.asset.title + " has no maps in it, so there is nothing to apply.";
            return false;
        }

        // A set without a colour map gets a placeholder one, so the stack still has a Color layer.
        lastPlaceholderAlbedo = PlaceholderAlbedo.EnsureOn(set);

        // Whole-model vs one-part: the dialog decides which, through allVisibleParts.
        // A hidden or locked part is never painted - see IsBlocked.
        List<int> targets = ResolveTargets();
        if (targets.Count == 0)
        {
            lastRefusal = paintEngine.activePaintManagers.Count == 0
                ? "Open a model first."
                : "No part is selected. Click a part in the Meshes list, then Apply.";
            return false;
        }

        // A part whose canvas has no size yet cannot be painted; refuse in plain words rather than
        // letting layerManager index an uninitialized engine.
        for (int i = 0; i < targets.Count; i++)
        {
            // Every target is checked before anything is written, so one part without a canvas
            // refuses the whole apply with no partial paint.
            XDPaint.PaintManager partPm = paintEngine.activePaintManagers[targets[i]];
            Vector2Int size = paintEngine.GetChannelCanvasSize(partPm);
            if (size.x <= 0 || size.y <= 0)
            {
                lastRefusal = "That part is not ready to paint on yet. Try again in a moment.";
                return false;
            }
        }

        // The layer's name is the material's own - what the Layers list and the panel breadcrumb show,
        // so a pack's layers read in that pack's terms.
        string layerName = LayerNameFor(set.asset);

        // Whether the One-group path should run: it needs the group manager and the per-channel manager.
        // (Without them this is the old per-layer path.)
        bool groupCapable = layerGroups != null && channelLayers != null;

        // ONE undo entry for the whole apply, however many parts and channels.
        if (groupCapable && paintEngine != null) paintEngine.BeginUndoCoalesce("materialGroupApply");

        // Applying again swaps the material in rather than stacking a duplicate: reuse
        // the layer JalnoNor is pointed at (over it, in place) instead of adding a layer.
        int colourLayerIndex = ResolveTargetColourLayer(layerName);
        // Any valid active layer counts, not just one of this material, so applying over any
        // selected layer replaces it.
        lastReusedLayer = colourLayerIndex >= 0;

        int authoredLayerIndex = lastReusedLayer
            ? OverwriteColourLayer(set, targets, colourLayerIndex)
            : ApplyColourLayer(set, targets, layerName);

        // Group id: if the reused layer is already a member of a live group, reuse it so the existing
        // channel members stay linked and GroupMemberIndex finds them.
        // Otherwise mint a fresh group on the layer (only when we actually got a colour layer to own it).
        int groupId = -1;
        if (groupCapable && authoredLayerIndex >= 0)
        {
            // Reusing a live group keeps its existing channel members found by GroupMemberIndex
            // and wipeable.
            if (lastReusedLayer) groupId = layerGroups.GroupOfAlbedoIndex(authoredLayerIndex);
            if (groupId < 0)
            {
                groupId = layerGroups.NewGroupId();
                layerGroups.RegisterAlbedoMember(layerManager.GetLayerHandle(authoredLayerIndex), groupId);
            }
            lastGroupId = groupId;
        }

        // Exactly one rename, after every layer add/overwrite is done.
        if (lastReusedLayer && authoredLayerIndex >= 0) layerManager.RenameLayer(authoredLayerIndex, layerName);

        // Every map onto every part, so a material applied while several parts are visible dresses all of them.
        for (int t = 0; t < targets.Count; t++)
        {
            ApplyChannelsToPart(set, targets[t], layerName, groupId);
            lastPartCount++;
        }

        // A re-apply WIPES the prior channel layers of this group that the new material doesn't carry.
        // Skipped when there is no group - without it, group membership can't tell this material's
        // channels from a prior material's.
        if (groupId >= 0) lastWipedChannels = WipeUnsuppliedChannels(set, targets, groupId);
        // Close the single undo entry opened above.
        if (groupCapable && paintEngine != null) paintEngine.EndUndoCoalesce();

        // Re-sync group alpha from the repainted members; skipped when the colour layer is a placeholder.
        if (groupId >= 0 && !lastPlaceholderAlbedo)
        {
            // Runs outside the coalesced undo block, after every member has been written.
            layerGroups.CheckGroupAlphaSync(groupId);
        }

        // Record the pip only after the paint really went on - a pack that could not be
        // read leaves nothing behind.
        if (credits != null)
        {
            credits.Record(set.asset, set.resolution);
        }

        lastViewNote = viewCascade != null ? viewCascade.Run(targets) : "";
        lastConfirmation = BuildConfirmation(set, targets);
        if (OnApplied != null) OnApplied();
        return true;
    }

    // How the albedo becomes a colour layer: each part's decoded map is handed on a per-select
    // texture array (every manager resolves its own canvas size) to
    // LayerManager.AddImageLayerUndoablePerSubmesh. Returns the new layer's index, or -1.
    private int ApplyColourLayer(OnlineMaterialSet set, List<int> targets, string layerName)
    {
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        if (albedo == null) return -1;

        // Sized to every open part and indexed by render position; non-target parts stay null so
        // the layer gets no image there.
        Texture[] perSelect = new Texture[paintEngine.activePaintManagers.Count];
        List<Texture2D> decoded = new List<Texture2D>();

        for (int i = 0; i < targets.Count; i++)
        {
            int pos = targets[i];
            XDPaint.PaintManager partPm = paintEngine.activePaintManagers[pos];

            // Bounds through the engine so the manager is initialised before the renderer is read.
            Vector2Int canvasSize = paintEngine.GetChannelCanvasSize(partPm);
            if (canvasSize.x <= 0 || canvasSize.y <= 0) continue;

            Texture2D colourMap = BuildMap(albedo, PaintChannel.Albedo, partPm, canvasSize.x, canvasSize.y);
            if (colourMap == null) continue;

            perSelect[pos] = colourMap;
            decoded.Add(colourMap);
        }

        if (decoded.Count == 0) return -1;

        int index = layerManager.AddImageLayerUndoablePerSubmesh(layerName, perSelect);
        // The built maps are destroyed only after the layer call, which must be finished with them
        // by then.
        for (int i = 0; i < decoded.Count; i++) Destroy(decoded[i]);
        return index;
    }

    // Write a fresh apply OVER the colour layer JalnoNor is already pointed at, in place,
    // rather than adding a new layer - so applying the same material over an existing one replaces it
    // instead of stacking another copy on top. Returns the layer index written, or -1 if nothing
    // could be written.
    private int OverwriteColourLayer(OnlineMaterialSet set, List<int> targets, int index)
    {
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        if (albedo == null) return -1;

        bool any = false;
        for (int i = 0; i < targets.Count; i++)
        {
            int pos = targets[i];
            XDPaint.PaintManager partPm = paintEngine.activePaintManagers[pos];

            Vector2Int canvasSize = paintEngine.GetChannelCanvasSize(partPm);
            if (canvasSize.x <= 0 || canvasSize.y <= 0) continue;

            Texture2D colourMap = BuildMap(albedo, PaintChannel.Albedo, partPm, canvasSize.x, canvasSize.y);
            if (colourMap == null) continue;

            // Each built map goes into the same layer at this part's slot and is destroyed
            // straight after.
            layerManager.OverwriteLayerWithImage(index, colourMap, pos);
            any = true;
            Destroy(colourMap);
        }

        if (!any) return -1;

        // Keep the overwritten layer active so the ensuing channel seeds key off it.
        layerManager.SetActiveLayer(index);
        return index;
    }

    // The colour layer this apply should write over: JalnoNor's pointer (active layer) when still
    // valid, else a live layer with exactly this pack's name.
    private int ResolveTargetColourLayer(string layerName)
    {
        if (layerManager == null) return -1;
        int active = layerManager.GetActiveLayerIndex();
        // An active index past the layer count is treated as no pointer, and the name lookup takes
        // over.
        if (active >= 0 && active < layerManager.GetLayerCount()) return active;
        return layerManager.FindLayerByName(layerName);
    }

    // Index of the channel layer for `positional` / `ch` that is registered as a member of
    // `groupId`, found by its handle, else -1 (then the caller falls back to the by-name lookup).
    private int GroupMemberIndex(int positional, PaintChannel ch, int groupId)
    {
        if (layerGroups == null || channelLayers == null || groupId < 0) return -1;
        // The loop stops at the shorter of the two parallel lists, so a length mismatch cannot
        // index past either.
        for (int m = 0; m < layerGroups.channelMembers.Count && m < layerGroups.channelMemberGroups.Count; m++)
        {
            if (layerGroups.channelMemberGroups[m] != groupId) continue;
            LayerGroups.ChannelMember cm = layerGroups.channelMembers[m];
            if (cm.submesh != positional || cm.channel != ch) continue;
            // A member whose handle no longer resolves to a layer is skipped, and the search goes
            // on.
            int idx = channelLayers.IndexOfLayer(positional, ch, cm.handle);
            if (idx >= 0) return idx;
        }
        return -1;
    }

    // Remove this group's channel layers on the target parts for channels the new material does
    // not carry, so marks from the PRIOR material stop contributing. Matched by group membership,
    // so an unrelated hand-painted channel is never touched; a layer the channel manager says
    // cannot be removed is left alone.
    private int WipeUnsuppliedChannels(OnlineMaterialSet set, List<int> targets, int groupId)
    {
        if (set == null || layerGroups == null || channelLayers == null) return 0;
        if (groupId < 0) return 0;
        int wiped = 0;
        for (int t = 0; t < targets.Count; t++)
        {
            int positional = targets[t];
            for (int c = 0; c < OnlineMapNames.Seeded.Length; c++)
            {
                PaintChannel ch = OnlineMapNames.Seeded[c];
                // Only channels this material does NOT carry are wiped - a carried channel is
                // overwritten in place by ApplyChannelsToPart (or seeded), never removed.
                if (set.Map(ch) != null) continue;
                int idx = GroupMemberIndex(positional, ch, groupId);
                if (idx < 0) continue; // not a member of this group
                if (!channelLayers.CanRemoveLayer(positional, ch, idx)) continue;
                if (channelLayers.RemoveLayer(positional, ch, idx)) wiped++;
            }
        }
        // Only after removals, so registrations pointing at removed layers are dropped.
        if (wiped > 0) layerGroups.PruneDead();
        return wiped;
    }

    // Register a channel map on one applied target part - at that part's own size.
    // Group path: a member already in the group (or a layer of the same name) is overwritten in
    // place, else a new layer is added; either way it is registered as a group member.
    // Otherwise an existing channel manager is written over, and a missing one is seeded.
    private void ApplyChannelsToPart(OnlineMaterialSet set, int positional, string layerName, int groupId)
    {
        XDPaint.PaintManager partPm = paintEngine.activePaintManagers[positional];

        Vector2Int canvasSize = paintEngine.GetChannelCanvasSize(partPm);
        for (int c = 0; c < OnlineMapNames.Seeded.Length; c++)
        {
            PaintChannel ch = OnlineMapNames.Seeded[c];

            Texture2D map = set.Map(ch);
            if (map == null) continue;

            // Does this part already have a channel manager? Captured BEFORE anything below creates one.
            bool existing = paintEngine.ChannelManagerFor(partPm, ch) != null;

            Texture2D fitted;
            if (groupId >= 0)
            {
                // Group path: make sure the channel manager exists before a layer is added to it.
                if (!existing)
                {
                    if (paintEngine.EnsureChannelManager(partPm, ch) == null) continue;
                    lastSeededChannels++;
                }

                fitted = BuildMap(map, ch, partPm, canvasSize.x, canvasSize.y);
                if (fitted == null) continue;

                // Overwrite the existing member for THIS group when there is one, else a layer with
                // this material's name; otherwise add a new layer.
                int slot = GroupMemberIndex(positional, ch, groupId);
                // With no group member, a layer already carrying this material's name is reused,
                // so re-applying replaces it instead of stacking.
                if (slot < 0) slot = channelLayers.FindLayerByName(positional, ch, layerName);
                // If the overwrite fails, a new layer is added instead of leaving the channel
                // unwritten.
                bool rebound = slot >= 0 && channelLayers.OverwriteLayerUndoable(positional, ch, slot, fitted);
                int layer = rebound
                    ? slot
                    : channelLayers.AddImageLayerUndoable(positional, ch, layerName, fitted);

                // Height: the estimator may suggest a strength from the map itself; the default is
                // materialHeightOpacity. Only a layer that had no slot before takes it.
                float heightOpacity = materialHeightOpacity;
                if (ch == PaintChannel.Height)
                {
                    if (heightEstimator != null)
                    {
                        heightOpacity = heightEstimator.SuggestOpacity(fitted, materialHeightOpacity);
                        lastHeightNote = heightEstimator.lastDecline;
                    }
                    else lastHeightNote = "no estimator";
                }

                // The estimator reads the fitted map above, so it is destroyed only after that.
                Destroy(fitted);
                if (layer < 0) continue;
                // A reused slot keeps the user's opacity; only a newly added Height layer gets the
                // suggested one, clamped into 0..1.
                if (ch == PaintChannel.Height && slot < 0)
                {
                    float ho = Mathf.Clamp01(heightOpacity);
                    channelLayers.SetLayerOpacity(positional, ch, layer, ho);
                    lastHeightOpacity = ho;
                }
                if (slot >= 0)
                {
                    // Keep the human-readable layer name after overwrite (same list row, new material name).
                    channelLayers.RenameLayer(positional, ch, layer, layerName);
                }
                layerGroups.RegisterChannelMember(positional, ch, channelLayers.GetLayerHandle(positional, ch, layer), groupId);
                lastMemberChannels++;
                continue;
            }

            // Path without a group: no membership, so a later apply cannot wipe these layers.
            Texture2D fittedMap = BuildMap(map, ch, partPm, canvasSize.x, canvasSize.y);
            if (fittedMap == null) continue;

            if (existing)
            {
                WriteOverChannel(partPm, ch, fittedMap);
            }
            else
            {
                SeedChannel(partPm, ch, fittedMap);
            }
        }
    }

    // Turn one source map into a texture the part can paint with: a projected fit over the canvas's
    // 3D footprint, or the plain UV stretch when that mode is selected. `pm` is the target canvas's
    // manager; it is already Initialized because `canvasSize` is non-empty.
    private Texture2D BuildMap(Texture source, PaintChannel ch, XDPaint.PaintManager pm, int width, int height)
    {
        if (baker == null)
        {
            Debug.LogWarning("[OnlineMaterialApplier] No MaterialTriplanarBaker - falling back to the UV stretch. Materials will follow the UV layout instead of the surface.");
            return PbrMapRepacker.BuildFromMap(source, ch, width, height, 1f);
        }
        // The applier's mode is authoritative, not the baker's.
        if (projection == LayerManager.TextureFillMode.UV)
            return PbrMapRepacker.BuildFromMap(source, ch, width, height, 1f);

        // Returns null on a refused bake; callers then skip that channel on that part.
        Texture2D baked = baker.Bake(source, ch, pm, width, height, TileSizeFor(pm), projection);
        if (baked == null) Debug.LogWarning("[OnlineMaterialApplier] Bake refused for " + ch + ": " + baker.lastFailure);
        return baked;
    }

    // Brand-new channel: make its layer exist, seeded with the map, so the pack shows immediately
    // instead of fill colour until the user paints.
    private void SeedChannel(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        // Returns null on failure; then nothing is counted as seeded.
        XDPaint.PaintManager targetPm = paintEngine.EnsureChannelManager(albedoPm, ch, seed);
        if (targetPm != null) lastSeededChannels++;
    }

    // Channel manager already exists (user painted or applied again): overwrite layer[0]
    // through its own render target, then render that manager so the part actually SHOWS the pack.
    private void WriteOverChannel(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        XDPaint.PaintManager targetPm = paintEngine.ChannelManagerFor(albedoPm, ch);
        if (targetPm == null || !targetPm.Initialized)
        {
            // The caller hands over ownership of seed, so it is destroyed on every path, including
            // this early return.
            Destroy(seed);
            return;
        }

        RenderTexture rt = null;
        if (targetPm.LayersController != null && targetPm.LayersController.Layers != null && targetPm.LayersController.Layers.Count > 0)
        {
            XDPaint.Core.Layers.ILayer layer = targetPm.LayersController.Layers[0];
            if (layer != null)
            {
                rt = layer.RenderTexture;
                if (rt != null)
                {
                    // Only layer 0 is written; other layers on that channel stay above it as they
                    // were.
                    Graphics.Blit(seed, rt);
                    layer.SaveState();
                    targetPm.Render();
                }
            }
        }

        Destroy(seed);

        // Nothing was written, so the channel is not rebound or counted.
        if (rt == null)
        {
            return;
        }

        // Rebind only the overwritten channel, never the albedo.
        paintEngine.BindChannelTexture(albedoPm, ch);

        lastOverwrittenChannels++;
    }

    // The part(s) this apply covers, as render positions: every part that isn't blocked when
    // "all visible parts" is on, else the selected part (the first one when the selection is out of range).
    private List<int> ResolveTargets()
    {
        List<int> targets = new List<int>();
        if (paintEngine == null) return targets;
        int count = paintEngine.activePaintManagers.Count;
        if (count == 0) return targets;

        if (allVisibleParts)
        {
            for (int i = 0; i < count; i++)
            {
                if (IsBlocked(i)) continue;
                if (paintEngine.activePaintManagers[i] == null) continue;
                targets.Add(i);
            }
            return targets;
        }

        int selected = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        // A selection out of range falls back to part 0, but a blocked part 0 still gives no
        // target rather than a different part.
        if (selected < 0 || selected >= count) selected = 0;
        if (IsBlocked(selected)) return targets;
        if (paintEngine.activePaintManagers[selected] == null) return targets;
        targets.Add(selected);
        return targets;
    }

    // A hidden or locked part is never painted.
    private bool IsBlocked(int positional)
    {
        if (submeshVisibility == null) return false;
        return submeshVisibility.IsSubmeshHidden(positional) || submeshVisibility.IsSubmeshLocked(positional);
    }

    private string LayerNameFor(OnlineAsset asset)
    {
        string title = asset != null ? asset.title : "Material";
        return !string.IsNullOrEmpty(title) ? title : "Material";
    }

    private string BuildConfirmation(OnlineMaterialSet set, List<int> targets)
    {
        string part;
        if (targets.Count == 1)
        {
            part = paintEngine.GetSubmeshDisplayName(targets[0]);
            if (string.IsNullOrEmpty(part)) part = "the selected part";
        }
        else
        {
            part = targets.Count.ToString() + " parts";
        }

        string projectionNote = projection == LayerManager.TextureFillMode.UV
            ? ", UV"
            : ", " + TileSizeText(TileSizeFor(paintEngine.activePaintManagers[targets[0]])) + " tile" + (autoTileSize ? " auto" : "");
        string line = "Applied " + set.asset.title + " (" + set.resolution + projectionNote + ") to " + part + ".";
        if (lastHeightOpacity >= 0f) line += " Height at " + Mathf.RoundToInt(lastHeightOpacity * 100f) + "%.";
        if (lastReusedLayer) line += " The selected layer was replaced.";
        if (lastWipedChannels > 0)
        {
            line += " " + lastWipedChannels.ToString() + " channel layer" + (lastWipedChannels == 1 ? " the old material had was" : "s the old material had were")
                  + " removed, because " + set.asset.title + " does not carry " + (lastWipedChannels == 1 ? "it." : "them.");
        }
        if (lastPlaceholderAlbedo)
        {
            line += " This material has no color map, so its color layer is blank - paint into it and that becomes this material's color.";
        }

        // Group path: one undo step reverses the whole apply. Otherwise say what undo does.
        if (lastGroupId >= 0)
        {
            if (lastMemberChannels == 0)
            {
                line += " Color only - this material carries no other maps.";
                return AppendViewLine(line, lastViewNote);
            }
            // The set arrived as a single linked layer in JalnoNor.
            line += " It arrived as one linked group - the eye, opacity and Ctrl+Z take the color and every channel together.";
            return AppendViewLine(line, lastViewNote);
        }

        // Seeded counts channel managers created; any seeding means undo removes only the colour
        // layer.
        if ((lastSeededChannels + lastOverwrittenChannels) == 0)
        {
            line += " Color only - this material carries no other maps.";
        }
        else if (lastSeededChannels > 0)
        {
            line += " Undo removes the color layer; the other channels stay.";
        }
        else
        {
            line += " Undo steps back one piece at a time - the color layer first, then each channel.";
        }
        return AppendViewLine(line, lastViewNote);
    }

    // Appends the view cascade's explanation sentence when it has one.
    private static string AppendViewLine(string line, string note)
    {
        return string.IsNullOrEmpty(note) ? line : line + " " + note;
    }
}
