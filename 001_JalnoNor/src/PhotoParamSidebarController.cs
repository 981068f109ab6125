using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The PhotoPBR sidebar: every engine parameter, with a Live PBR Preview on it by
/// default.
///
/// THE FIRST PREVIEW MAKES A LAYER
///   A live preview that wrote in place would rewrite what the texture already is.
///   So the FIRST preview of a session runs with createNewLayer forced on, and every
///   later one leaves the flag as it was, landing in that same layer. Net effect: a
///   preview costs one layer, however many times you drag, and deleting that layer
///   undoes everything this panel did.
///
/// NAME SPACE
///   Section keys are prefixed with sectionKeyPrefix before they reach
///   UserPreferences, so this panel's open/closed state is its own.
///
/// NO PHOTO LOADED
///   The banner shows, Apply and Revert are disabled, and the photo apply and
///   preview paths refuse to run.
/// </summary>
public class PhotoParamSidebarController : MonoBehaviour
{
    /// <summary>
    /// Prepended to every section key before it touches UserPreferences.
    /// </summary>
    public string sectionKeyPrefix = "photo-param-";

    /// <summary>
    /// When off, slider changes schedule no preview; Apply Full Quality is the only
    /// way to re-run.
    /// </summary>
    public bool livePreview = true;

    /// <summary>
    /// One scheduler is shared with every control built by BuildRow, so replacing it after Build
    /// leaves the controls ticking a scheduler Update no longer reads.
    /// </summary>
    public PhotoParamRerunScheduler scheduler = new PhotoParamRerunScheduler();

    public PhotoMaterialController photoMaterial;
    public ModeController               modeController;
    public PanelHeaderController        panelHeader;
    public StatusBarController          statusBar;

    /// <summary>
    /// The simple photo window this panel can go back to. Optional, because the
    /// sidebar must still build without it.
    /// </summary>
    public PhotoMaterialWindowController photoMaterialWindow;

    private UIDocument uiDocument;
    private VisualElement sidebar;
    private ScrollView body;

    private Label noPhotoBanner;
    private Label proxyBanner;
    private Label depthNote;
    private Button applyBtn;
    private Button revertBtn;

    /// <summary>
    /// Only editable rows live here; read-only readouts are kept apart in readOnlyLabels, keyed by
    /// the row's Path().
    /// </summary>
    private readonly List<PhotoParamControl>             controls      = new List<PhotoParamControl>();
    private readonly Dictionary<string, Label>           readOnlyLabels = new Dictionary<string, Label>();

    private bool built;
    private bool subscribed;
    private bool open;

    /// <summary>Values as they were when the panel came up, for Revert.</summary>
    private PhotoParams entryParams;

    // The layer economics described at the top of the class.
    private bool previewLayerEstablished;

    /// <summary>
    /// True while the borrowed createNewLayer flag is on, so the OnApplied that
    /// follows it can mark the preview layer as established.
    /// </summary>
    private bool borrowedLayerCreate;

    // Our own writes go through ApplyPhoto, and OnApplied must not answer one of
    // those with a full Refresh - only the banners.
    private bool applying;

    // ── WHICH JOB THIS PANEL IS ON ───────────────────────────────────────────────
    //
    //   FALSE (the default)  PhotoPBR...      - a photo layer is synthesised.
    //   TRUE                 "PBR from photo" - PBR maps are extracted from an
    //                        existing layer, given by extractLayerIndex.
    private bool extractMode;
    private int  extractLayerIndex;

    public bool IsOpen()
    {
        return open;
    }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;

        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        VisualElement root = uiDocument.rootVisualElement;
        sidebar = root.Q("photo-params-sidebar");
        body    = root.Q<ScrollView>("photo-params-sidebar-body");

        if (sidebar == null || body == null)
        {
            Debug.LogWarning("[PhotoParamSidebar] #photo-params-sidebar is missing from PaintTool.uxml.");
            return;
        }

        if (panelHeader != null)
        {
            panelHeader.BuildHeader(root, new PanelHeaderController.HeaderInfo
            {
                placeholder = "photo-params-header",
                icon        = "flask",
                title       = "PhotoPBR",
                sub         = "Every photo tunable"
            });
        }
        // Build runs at most once per component, guarded by the built flag, so a second Initialize
        // keeps the controls it already made.
        Build();

        // Starts closed, before the subscriptions below, so a hidden panel stays
        // silent.
        SetVisible(false);

        // The subscribed flag keeps a repeated Initialize from attaching the handlers twice, which
        // would make each event refresh twice.
        if (photoMaterial != null && !subscribed)
        {
            photoMaterial.OnParametersChanged += Refresh;
            photoMaterial.OnApplied           += HandleApplied;
            subscribed = true;
        }
    }

    private void OnDestroy()
    {
        if (photoMaterial != null && subscribed)
        {
            photoMaterial.OnParametersChanged -= Refresh;
            photoMaterial.OnApplied           -= HandleApplied;
            subscribed = false;
        }
    }

    private void Update()
    {
        if (!open)
            return;
        if (scheduler == null)
            return;

        // With live preview off, pending reruns are dropped rather than left to fire once it is
        // turned back on.
        if (!livePreview)
        {
            scheduler.CancelPending();
            return;
        }

        // Tick is fed unscaled time so previews still fire while the game's time scale is zero or
        // slowed.
        if (scheduler.Tick(Time.unscaledTime))
            RunPreview();
    }

    // ── open / close ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Opens this panel on PhotoPBR...'s job: synthesising a new photo layer.
    /// Captures entry values BEFORE anything else runs, because the first Refresh
    /// writes the material's values back into the controls - read the baseline
    /// first or Revert reverts to a copy of itself.
    /// </summary>
    public void Show()
    {
        extractMode = false;
        ShowCommon();
    }

    /// <summary>
    /// Opens this panel on the PBR-from-layer job instead, acting on the given
    /// layer. Everything else is identical to Show()'s path.
    /// </summary>
    public void ShowForLayerExtract(int layerIndex)
    {
        extractMode = true;
        extractLayerIndex = layerIndex;
        ShowCommon();
    }

    private void ShowCommon()
    {
        if (sidebar == null)
            return;

        // Cloned, not referenced: the controls edit photoMaterial.parameters in place, so holding
        // the same object would let every edit move the Revert baseline too.
        entryParams = photoMaterial != null && photoMaterial.parameters != null
                          ? photoMaterial.parameters.Clone()
                          : null;
        // Each opening is a new session, so its first preview makes a fresh layer instead of
        // writing into one from an earlier opening.
        previewLayerEstablished = false;

        Refresh();
        SetVisible(true);

        if (modeController != null)
            modeController.SetPhotoParamsOpen(true);
    }

    public void Hide()
    {
        if (sidebar == null)
            return;

        // Cancel, not CancelPending, so a rerun scheduled just before closing cannot fire into a
        // hidden panel.
        if (scheduler != null)
            scheduler.Cancel();

        SetVisible(false);

        if (modeController != null)
            modeController.SetPhotoParamsOpen(false);
    }

    public void Toggle()
    {
        if (IsOpen()) Hide();
        else          Show();
    }

    public void SetVisible(bool visible)
    {
        // The open flag is set even when the sidebar element is missing, so Update and RunPreview
        // still follow the requested state.
        open = visible;
        if (!visible && scheduler != null)
            scheduler.Cancel();

        if (sidebar == null)
            return;

        sidebar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ── preview / apply ───────────────────────────────────────────────────────────

    private void RunPreview()
    {
        if (photoMaterial == null || !open)
            return;

        // The extract job needs no source photo - its input is the layer's own
        // maps - so the "No photo loaded" gate below does not apply to it.
        if (extractMode)
        {
            // Set before the call so the OnApplied raised from inside it is answered with banners
            // only, not a full Refresh.
            applying = true;
            try   { photoMaterial.ExtractPbrFromLayer(extractLayerIndex, true); }
            catch (System.Exception e)
            {
                Report("PBR extract preview failed: " + e.Message, warn: true);
                Debug.LogException(e);
            }
            finally { applying = false; RefreshBanners(); }
            return;
        }

        if (photoMaterial.sourcePhoto == null)
        {
            Report("No photo loaded - press PhotoPBR... at the top of this panel and choose one.", warn: true);
            return;
        }

        applying = true;
        // Captured before the borrow so the user's own createNewLayer setting is restored
        // afterwards whatever the outcome.
        bool priorCreateNewLayer = photoMaterial.createNewLayer;
        try
        {
            // See the class comment: first preview of a session owns a layer of its
            // own, thereafter they all go into that one.
            if (!previewLayerEstablished)
            {
                photoMaterial.createNewLayer = true;
                borrowedLayerCreate = true;
            }
            photoMaterial.ApplyPhoto(true);
        }
        catch (System.Exception e)
        {
            Report("Photo preview failed: " + e.Message, warn: true);
            Debug.LogException(e);
        }
        finally
        {
            // Clearing borrowedLayerCreate here means that if ApplyPhoto threw before raising
            // OnApplied, the next preview borrows again rather than assuming a layer exists.
            photoMaterial.createNewLayer = priorCreateNewLayer;
            borrowedLayerCreate          = false;
            applying                     = false;
            RefreshBanners();
        }
    }

    private void ApplyFull()
    {
        if (photoMaterial == null)
            return;

        // Extract-job path first, for the same reason as RunPreview above.
        if (extractMode)
        {
            applying = true;
            try   { photoMaterial.ExtractPbrFromLayer(extractLayerIndex, false); }
            catch (System.Exception e)
            {
                Report("PBR extract failed: " + e.Message, warn: true);
                Debug.LogException(e);
            }
            finally { applying = false; RefreshBanners(); }
            return;
        }

        if (photoMaterial.sourcePhoto == null)
        {
            Report("Choose a photo first - PhotoPBR... at the top of this panel.", warn: true);
            return;
        }

        applying = true;
        bool priorCreateNewLayer = photoMaterial.createNewLayer;
        try
        {
            // The full-quality apply follows the same layer rule, so when no preview has run yet
            // it still makes its own layer instead of overwriting the texture.
            if (!previewLayerEstablished)
            {
                photoMaterial.createNewLayer = true;
                borrowedLayerCreate = true;
            }
            photoMaterial.ApplyPhoto(false);
        }
        catch (System.Exception e)
        {
            Report("Photo apply failed: " + e.Message, warn: true);
            Debug.LogException(e);
        }
        finally
        {
            photoMaterial.createNewLayer = priorCreateNewLayer;
            borrowedLayerCreate          = false;
            applying                     = false;
            RefreshBanners();
        }
    }

    private void Revert()
    {
        if (photoMaterial == null || entryParams == null)
            return;

        // Cloned again so the baseline survives further edits and a second Revert still returns to
        // the opening values.
        photoMaterial.parameters = entryParams.Clone();
        // Raising the event makes Refresh repoint every control at the new parameters object;
        // without it they would keep editing the discarded one.
        photoMaterial.RaiseParametersChanged();

        // Revert runs a preview even though Apply is the only run when live preview is off, so
        // what is painted matches the restored values.
        if (livePreview)
            RunPreview();

        Report("Reverted to the settings this panel opened with.", warn: false);
    }

    private void HandleApplied()
    {
        // The apply that borrowed createNewLayer has now made its layer; later
        // previews land in it.
        if (borrowedLayerCreate)
        {
            previewLayerEstablished = true;
            borrowedLayerCreate     = false;
        }

        // The layer bookkeeping above runs first, so it happens for our own applies and for
        // external ones alike.
        if (applying)
        {
            // Our own apply: the readouts are current, only the banners can change.
            RefreshBanners();
            return;
        }

        Refresh();
    }

    // ── building ──────────────────────────────────────────────────────────────────

    private void Build()
    {
        // Clearing the lists first keeps them in step with body, which is cleared in the same
        // step.
        if (built || body == null)
            return;
        built = true;

        body.Clear();
        controls.Clear();
        readOnlyLabels.Clear();

        BuildTopMatter();

        PhotoParamGroup[] groups = PhotoParamSchema.Groups();
        for (int g = 0; g < groups.Length; g++)
            body.Add(BuildGroup(groups[g]));
    }

    private void BuildTopMatter()
    {
        VisualElement roadmap = new VisualElement();
        roadmap.style.marginBottom = 4;
        body.Add(roadmap);

        if (photoMaterialWindow != null)
        {
            Button backBtn = new Button(() =>
            {
                Hide();
                photoMaterialWindow.Show();
            });
            backBtn.text    = "PhotoPBR...";
            backBtn.tooltip = "Back to the simple window: choose a photo, pick Surface or Object, Apply";
            backBtn.AddToClassList("mesh-btn-row");
            roadmap.Add(backBtn);
        }

        Button closeBtn = new Button(Hide);
        closeBtn.text    = "Close";
        closeBtn.tooltip = "Put this panel away and go back to the last sidebar";
        closeBtn.AddToClassList("mesh-btn-row");
        roadmap.Add(closeBtn);

        noPhotoBanner = new Label(
            "NO PHOTO LOADED. Every control below will move and change nothing until you choose " +
            "one - press PhotoPBR... above.");
        noPhotoBanner.AddToClassList("tint-note");
        noPhotoBanner.style.whiteSpace  = WhiteSpace.Normal;
        noPhotoBanner.style.marginTop    = 6;
        noPhotoBanner.style.marginBottom = 2;
        noPhotoBanner.style.display      = DisplayStyle.None;
        body.Add(noPhotoBanner);

        applyBtn = new Button(ApplyFull);
        applyBtn.text    = "Apply Full Quality";
        applyBtn.tooltip = "Re-run at the photo's real size. Everything else in this panel is a preview";
        applyBtn.AddToClassList("mesh-btn-row");
        body.Add(applyBtn);

        revertBtn = new Button(Revert);
        revertBtn.text    = "Revert";
        revertBtn.tooltip = "Put every value back to what it was when this panel opened";
        revertBtn.AddToClassList("mesh-btn-row");
        body.Add(revertBtn);

        proxyBanner = new Label("");
        proxyBanner.AddToClassList("tint-note");
        proxyBanner.style.whiteSpace = WhiteSpace.Normal;
        proxyBanner.style.marginTop   = 6;
        proxyBanner.style.display     = DisplayStyle.None;
        body.Add(proxyBanner);

        depthNote = new Label("");
        depthNote.AddToClassList("tint-note");
        depthNote.style.whiteSpace = WhiteSpace.Normal;
        depthNote.style.marginTop  = 6;
        body.Add(depthNote);

        Label note = new Label(
            "Sliders re-run the preview when you LET GO, not while you drag. The first preview " +
            "makes its own layer and keeps re-using it, so deleting that layer undoes everything " +
            "this panel did.");
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        note.style.marginTop  = 6;
        note.style.marginBottom = 4;
        body.Add(note);
    }

    private CollapsibleSection BuildGroup(PhotoParamGroup group)
    {
        // Namespaced - see the class comment. Changing the key schema orphans every
        // saved setting.
        CollapsibleSection section = new CollapsibleSection(group.title);
        // The element name doubles as the preference key, so it must stay unique across panels and
        // stable between runs.
        section.name = sectionKeyPrefix + group.section;

        if (!string.IsNullOrEmpty(group.blurb))
        {
            Label blurb = new Label(group.blurb);
            blurb.AddToClassList("tint-note");
            blurb.style.whiteSpace = WhiteSpace.Normal;
            section.Content.Add(blurb);
        }

        if (group.expensiveOnChange)
        {
            Label gate = new Label(
                "These two cost a model inference, which a preview size does not make cheaper - so " +
                "they wait for the button below rather than re-running when you let go.");
            gate.AddToClassList("tint-note");
            gate.style.whiteSpace = WhiteSpace.Normal;
            section.Content.Add(gate);
        }

        for (int r = 0; r < group.rows.Length; r++)
            section.Content.Add(BuildRow(group.rows[r], deferred: group.expensiveOnChange));

        if (group.expensiveOnChange)
        {
            Button depthBtn = new Button(() =>
            {
                // With live preview on this runs at once instead of going through the scheduler,
                // so the user sees the slow run start straight away.
                if (livePreview) RunPreview();
                else Report("Live preview is off - press Apply Full Quality.", warn: false);
            });
            depthBtn.text    = "Update Depth";
            depthBtn.tooltip = "Re-run with the depth settings above. This is the slow one";
            depthBtn.AddToClassList("mesh-btn-row");
            section.Content.Add(depthBtn);
        }

        // The stored value is an open flag while the section API takes collapsed, hence the
        // negation both here and when saving.
        section.SetCollapsed(!UserPreferences.GetSectionOpen(section.name, group.openByDefault));
        section.OnUserToggled += nowCollapsed => UserPreferences.SaveSectionOpen(section.name, !nowCollapsed);
        return section;
    }

    private VisualElement BuildRow(PhotoParamRow row, bool deferred)
    {
        // Controls bind to the current parameters object; Refresh later rebinds them with
        // SetTarget whenever the material swaps that object.
        PhotoParams target = photoMaterial != null ? photoMaterial.parameters : null;
        // A null result means the row has no editable form and falls through to a read-only
        // readout.
        PhotoParamControl built = PhotoParamControl.Build(row, target, scheduler, deferred);

        if (built != null)
        {
            controls.Add(built);
            return built.root;
        }

        // Read-only readout. Not registered in `controls` - there is nothing to push
        // back into the engine - but refreshed from Refresh() all the same.
        VisualElement root = new VisualElement();
        root.AddToClassList("slider-row");

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        root.Add(head);

        Label label = new Label(row.label);
        label.AddToClassList("slider-label");
        head.Add(label);

        Label value = new Label("-");
        value.AddToClassList("slider-value");
        head.Add(value);

        readOnlyLabels[row.Path()] = value;

        if (!string.IsNullOrEmpty(row.help))
        {
            Label help = new Label(row.help);
            help.AddToClassList("tint-note");
            help.style.whiteSpace = WhiteSpace.Normal;
            root.Add(help);
        }

        return root;
    }

    // ── refresh ───────────────────────────────────────────────────────────────────

    public void Refresh()
    {
        if (!built)
            return;

        PhotoParams target = photoMaterial != null ? photoMaterial.parameters : null;

        for (int i = 0; i < controls.Count; i++)
        {
            if (controls[i] == null)
                continue;
            // SetTarget runs before every Refresh because Revert and outside code can replace the
            // whole parameters object.
            controls[i].SetTarget(target);
            controls[i].Refresh();
        }

        PhotoParamRow[] all = PhotoParamSchema.AllRows();
        for (int i = 0; i < all.Length; i++)
        {
            // Rows that built an editable control have no entry here and are skipped.
            if (!readOnlyLabels.TryGetValue(all[i].Path(), out Label value) || value == null)
                continue;
            value.text = target == null
                             ? "-"
                             : PhotoParamAccess.Describe(target, all[i].section, all[i].field);
        }

        RefreshBanners();
    }

    private void RefreshBanners()
    {
        RefreshNoPhotoBanner();
        RefreshProxyBanner();
        RefreshDepthNote();
    }

    private void RefreshNoPhotoBanner()
    {
        if (noPhotoBanner == null)
            return;

        bool hasPhoto = extractMode || (photoMaterial != null && photoMaterial.sourcePhoto != null);
        noPhotoBanner.style.display = hasPhoto ? DisplayStyle.None : DisplayStyle.Flex;

        // Revert is disabled along with Apply when no photo is loaded, though Revert itself needs
        // only the entry values.
        if (applyBtn != null) applyBtn.SetEnabled(hasPhoto);
        if (revertBtn != null) revertBtn.SetEnabled(hasPhoto);
    }

    private void RefreshProxyBanner()
    {
        if (proxyBanner == null)
            return;

        // lastRunWasProxy is the material's own record of what its most recent run
        // actually did, not our preference.
        bool proxy = photoMaterial != null && photoMaterial.lastRunWasProxy;
        if (!proxy)
        {
            proxyBanner.style.display = DisplayStyle.None;
            return;
        }

        int    probe = photoMaterial.livePreviewMaxSize;
        string src   = "the photo";
        if (photoMaterial.sourcePhoto != null)
            src = Mathf.Max(photoMaterial.sourcePhoto.width, photoMaterial.sourcePhoto.height).ToString();

        proxyBanner.text =
            "PREVIEW at " + probe + " (source " + src + "). Every radius below is in PIXELS, so these " +
            "values will read differently at full size. Press Apply Full Quality when it looks right.";
        proxyBanner.style.display = DisplayStyle.Flex;
    }

    private void RefreshDepthNote()
    {
        if (depthNote == null)
            return;

        string status = photoMaterial != null ? photoMaterial.DepthStatusText() : null;
        if (string.IsNullOrEmpty(status))
        {
            depthNote.style.display = DisplayStyle.None;
            return;
        }
        depthNote.text          = status;
        depthNote.style.display = DisplayStyle.Flex;
    }

    private void Report(string message, bool warn)
    {
        if (statusBar != null)
        {
            // A warning shown in the status bar is not also logged; it only reaches the console
            // when there is no status bar.
            statusBar.SetStatus(message);
            return;
        }
        if (warn)
            Debug.LogWarning("[PhotoParamSidebar] " + message);
    }
}
