/*
 * Drives the "Rebuild UVs" command from click to finished model. BeginFlow picks painting mode or
 * no-paint mode, and a confirm modal collects texture size, padding and quality. StartUnwrap then
 * configures and starts the baker, and Update copies the baker's progress into an overlay. The
 * baker's OnFinished event lands in HandleUnwrapFinished. It sends rigged results to an in-place
 * .glb save and everything else to an OBJ save-and-reload, with or without paint transfer. The
 * transfer has to wait for the reloaded model's layers, so it parks its temp files in pending
 * fields, and Update runs it later or gives up after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// Orchestrates "Rebuild UVs".
///
/// Flow: explain + options -> unwrap (background thread) -> save a NEW model file
///       -> reload it -> re-apply all of the project's paint as a fresh layer.
///
/// Nothing here overwrites the picked model in place. The unwrap writes a brand-new
/// file, the rebuilt model is loaded from it, and paint is the one thing that can be
/// carried across a mesh rebuild - so it is resampled onto the new atlas instead of
/// being left as a map that lines up with nothing.
///
/// If layered project export or the UV transfer cannot run, the error is reported on the
/// status bar. The saved file is never mutated, so re-loading it always gives a clean slate.
public class UVUnwrapController : MonoBehaviour
{
    /// <summary>
    /// Read for its state (painting or not), used to load the rebuilt model, and used to re-point
    /// its paint engine after a rigged rebuild.
    /// </summary>
    public AppManager appManager;

    /// <summary>
    /// Does the unwrap. Its isRunning, progress01, progressLabel and lastResults are read here, and
    /// its OnFinished event is the only way control comes back after BeginUnwrap.
    /// </summary>
    public UVUnwrapBaker baker;

    /// <summary>
    /// Builds the per-submesh transfer textures and turns them into a layer. Its layerManager's
    /// HasLayers() also gates when the deferred transfer may run.
    /// </summary>
    public UVTransferBaker transferBaker;

    /// <summary>
    /// Supplies the painted composite for each submesh. When it is null, the transfer path aborts
    /// on submesh 1.
    /// </summary>
    public LayeredTextureExporter layeredExporter;

    /// <summary>
    /// Supplies the current model (for its transform and the rigged check) and the current file
    /// path (for the default save name). BeginFlow checks appManager.modelImporter instead of this
    /// field.
    /// </summary>
    public ModelImporter modelImporter;
    /// <summary>
    /// Optional. When null, Report only logs to the console.
    /// </summary>
    public StatusBarController statusBar;

    /// <summary>
    /// Optional. The failure modal adds an "Open Console" button only when this is set.
    /// </summary>
    public ConsoleWindowController consoleWindow;

    /// <summary>
    /// When null, the rigged check is skipped and every result takes the OBJ path.
    /// </summary>
    public SkinnedUVRebuildApplier skinnedApplier;
    /// <summary>
    /// Needed only by the rigged path. SaveRiggedRebuild stops with a message when it is null.
    /// </summary>
    public SkinnedRebuildGlbSaver glbSaver;

    /// <summary>
    /// Index-aligned with ResLabels. Index 0 ("Auto") passes a resolution of 0 to the baker, and
    /// the stored default index 2 gives 1024.
    /// </summary>
    static readonly int[] ResOptions = { 0, 512, 1024, 2048, 4096 };
    static readonly string[] ResLabels = { "Auto", "512", "1024", "2048", "4096" };
    /// <summary>
    /// The labels for these are built inline in ShowConfirmModal as "2", "4", "8" and must stay in
    /// the same order. The stored default index 1 gives 4 pixels of padding.
    /// </summary>
    static readonly int[] PadOptions = { 2, 4, 8 };

    /// <summary>
    /// Both keys store option indices, not pixel values. They are clamped when read, so a stored
    /// index outside the array still lands on a valid option.
    /// </summary>
    const string KeyRes = "smp.uvatlas.resolution";
    const string KeyPad = "smp.uvatlas.padding";

    // 0 = Fast - one xAtlas run, the default.
    // 1 = Best - four runs, much slower, and it scales with texture resolution, not model size.
    // DELIBERATELY not backed by PlayerPrefs: it applies to this one rebuild only.
    // The dialog reopens on Fast every time, whatever was chosen.
    const int DefaultQuality = 0;

    /// <summary>
    /// Indices into ResOptions, PadOptions and QualityLabels. The segment rows write them, and
    /// StartUnwrap maps them to real values.
    /// </summary>
    int selRes, selPad, selQuality;

    /// <summary>
    /// When this stays null, no modal is ever mounted. The confirm step runs the unwrap at once,
    /// and the progress and failure overlays are skipped.
    /// </summary>
    VisualElement appRoot;
    VisualElement confirmOverlay;
    VisualElement failureOverlay;
    VisualElement progressOverlay;
    Label progressLabel;
    VisualElement progressBarFill;

    /// <summary>
    /// Keeps Initialize from adding HandleUnwrapFinished twice when it is called more than once. It
    /// also tells OnDestroy whether there is a handler to remove.
    /// </summary>
    bool subscribed;

    // Transfer state, kept across the model-load boundary.
    bool pendingTransfer;
    /// <summary>
    /// Time.realtimeSinceStartup when the transfer was queued. Update compares against it for the
    /// ten-second give-up.
    /// </summary>
    float pendingSince;
    /// <summary>
    /// Entry i of each list belongs to submesh i. pendingAlbedoPaths can be shorter, and that
    /// submesh's texture file is then not written.
    /// </summary>
    private List<string> pendingOldObjs, pendingNewObjs, pendingTex, pendingAlbedoPaths;
    /// <summary>
    /// The temp folder is owned here once queued. It is deleted by DoPendingTransfer or by the
    /// Update timeout.
    /// </summary>
    private string pendingTempDir, pendingSummary, pendingSavedName;

    /// <summary>
    /// Set by BeginFlow. When true, the baker snapshots geometry from the renderers, and the
    /// finished rebuild takes the no-paint save path even without discardPaint.
    /// </summary>
    bool noPaintMode;

    /// True when the rebuild was started from the warning that paint cannot be
    /// carried across it, in which case the save-and-reload proceeds without
    /// the transfer.
    bool discardPaint;

    // ------------------------------------------------------------------ init

    public void Initialize(UIDocument doc, AppManager app, UVUnwrapBaker unwrapBaker,
                           UVTransferBaker xfer, LayeredTextureExporter exporter,
                           ModelImporter importer)
    {
        // Overwrites any inspector values for these five collaborators. statusBar, consoleWindow,
        // skinnedApplier and glbSaver are not parameters and keep whatever was assigned elsewhere.
        appManager = app;
        baker = unwrapBaker;
        transferBaker = xfer;
        layeredExporter = exporter;
        modelImporter = importer;

        // A null document leaves appRoot as it was, which on a first call means null and therefore
        // no modals.
        if (doc != null && doc.rootVisualElement != null)
        {
            // Mount modals on the "app" element, falling back to the document root.
            VisualElement docRoot = doc.rootVisualElement;
            appRoot = docRoot.Q<VisualElement>("app") ?? docRoot;
        }

        // If the baker is null on the first call, a later call that supplies one still subscribes,
        // because subscribed only turns true once a handler is attached.
        if (baker != null && !subscribed)
        {
            baker.OnFinished += HandleUnwrapFinished;
            subscribed = true;
        }
    }

    /// <summary>
    /// Removes the handler so a baker that outlives this component does not call into a destroyed
    /// object.
    /// </summary>
    void OnDestroy()
    {
        if (baker != null && subscribed)
            baker.OnFinished -= HandleUnwrapFinished;
    }

    // ------------------------------------------------------------------ flow

    /// Entry point: explain and confirm before anything slow happens.
    /// `discardPaintInstead` makes the rebuild save and reload WITHOUT carrying
    /// paint across, and the confirm modal says so.
    public void BeginFlow() { BeginFlow(false); }

    /// <summary>
    /// discardPaint is stored before any early return. The confirm text and HandleUnwrapFinished
    /// both read it later, so it must reflect this call and not an earlier one.
    /// </summary>
    public void BeginFlow(bool discardPaintInstead)
    {
        discardPaint = discardPaintInstead;
        // Clears a failure modal left over from a previous attempt before a new one can begin.
        HideFailureModal();

        if (baker == null)
        {
            Report("UV rebuild is not available.");
            return;
        }
        // A second request while the worker runs is ignored silently, so the running unwrap and
        // its results are not disturbed.
        if (baker.isRunning)
            return;

        if (appManager == null)
        {
            Report("Load a model before rebuilding UVs.");
            return;
        }

        // Painting mode first - this is the normal path and always wins.
        if (appManager.currentState == AppManager.AppState.Painting)
        {
            // discardPaint is independent of this flag. A painting-mode rebuild can still drop its
            // paint when started from the no-transfer entry.
            noPaintMode = false;
        }
        // Otherwise a model is loaded but not paintable: unwrap from the renderers
        // and reload the result ready to paint.
        else if (appManager.modelImporter != null && appManager.modelImporter.currentModel != null)
        {
            // No paintable state, but a model is in the scene. The baker will read geometry from
            // its renderers instead.
            noPaintMode = true;
        }
        else
        {
            Report("Load a model before rebuilding UVs.");
            return;
        }

        ShowConfirmModal();
    }

    /// <summary>
    /// Without a UI root, this skips the dialog and unwraps with the current field values. On a
    /// first run those are index 0 for everything: Auto resolution, 2-pixel padding and Fast.
    /// </summary>
    void ShowConfirmModal()
    {
        // Removes any confirm dialog already open, so a repeated call never stacks two overlays.
        HideConfirmModal();
        if (appRoot == null)
        {
            StartUnwrap();
            return;
        }

        // Stored indices are read fresh each time the dialog opens. With nothing stored, this
        // gives index 2 (1024) and index 1 (4 px).
        selRes = Mathf.Clamp(PlayerPrefs.GetInt(KeyRes, 2), 0, ResOptions.Length - 1);
        selPad = Mathf.Clamp(PlayerPrefs.GetInt(KeyPad, 1), 0, PadOptions.Length - 1);
        selQuality = DefaultQuality;   // always Fast when the dialog opens - see DefaultQuality

        // The overlay is focusable and focused at the end, so it receives the Escape key.
        confirmOverlay = new VisualElement();
        confirmOverlay.AddToClassList("modal-overlay");
        confirmOverlay.focusable = true;
        StretchFull(confirmOverlay);
        confirmOverlay.style.alignItems = Align.Center;
        confirmOverlay.style.justifyContent = Justify.FlexStart;
        confirmOverlay.style.paddingTop = new Length(6, LengthUnit.Percent);
        // Escape closes the dialog like Cancel. Nothing is saved and no unwrap starts.
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                HideConfirmModal();
                evt.StopPropagation();
            }
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 440;
        box.style.maxWidth = 460;
        box.style.paddingLeft = 20;
        box.style.paddingRight = 20;
        box.style.paddingTop = 18;
        box.style.paddingBottom = 18;
        confirmOverlay.Add(box);

        Label title = new Label(discardPaint ? "Rebuild UVs (No Transfer)" : "Rebuild UVs");
        title.AddToClassList("modal-title");
        box.Add(title);

        // discardPaint takes precedence over noPaintMode when choosing the message, matching the
        // branch order in HandleUnwrapFinished.
        Label body = new Label(discardPaint
            ? "Generates a fresh UV unwrap with xAtlas, saves a NEW OBJ, and loads it back on a blank texture. " +
              "YOUR PAINT IS NOT CARRIED OVER. The original model, its file and its layers are left untouched, " +
              "so nothing you have already saved is lost. Rigged models keep their skeleton and are saved as a .glb instead."
            : (noPaintMode
                ? "This model has no UVs. Generates a fresh UV unwrap with xAtlas, saves a NEW OBJ, and loads it back ready to " +
                  "paint. Rigged models keep their skeleton and are saved as a .glb instead. The original file is not touched."
                : "Generates a fresh UV unwrap with xAtlas, saves a NEW OBJ, reloads it, and re-applies your paint as a new " +
                  "layer. Rigged models cannot carry paint across a rebuild yet - use Rebuild UVs (No Transfer) for those."));
        body.AddToClassList("modal-message");
        body.style.whiteSpace = WhiteSpace.Normal;
        box.Add(body);

        // Each row's callback writes only the selection field. Nothing is persisted until Continue
        // is pressed.
        box.Add(BuildSegmentRow("Texture size",
            "Pixel size of the new texture. Auto matches your current paint resolution. Bigger = sharper but heavier.",
            ResLabels, selRes, i => selRes = i));

        box.Add(BuildSegmentRow("Island padding",
            "Empty pixels left between UV islands so edges do not bleed into each other. More = safer, slightly less space.",
            new[] { "2", "4", "8" }, selPad, i => selPad = i));

        box.Add(BuildSegmentRow("Quality",
            "Best packs the islands tighter but is EXTREMELY slow - minutes instead of seconds, and it grows with texture size, not model size. " +
            "Use Fast unless you need every last pixel of texture space. This one is not remembered - Best applies to this rebuild only, " +
            "and the window reopens on Fast.",
            QualityLabels, selQuality, i => selQuality = i));

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        Button cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.style.minWidth = 74;
        cancel.clicked += HideConfirmModal;
        buttons.Add(cancel);

        Button proceed = new Button();
        proceed.text = "Continue...";
        proceed.AddToClassList("modal-btn");
        proceed.AddToClassList("save-opt-confirm");
        proceed.AddToClassList("modal-btn-default");
        proceed.style.minWidth = 74;
        proceed.style.marginLeft = 8;
        // Only the resolution and padding indices are saved; quality is left out. The dialog is
        // removed before StartUnwrap, so the progress overlay is not covered by it.
        proceed.clicked += () =>
        {
            PlayerPrefs.SetInt(KeyRes, selRes);
            PlayerPrefs.SetInt(KeyPad, selPad);
            PlayerPrefs.Save();
            HideConfirmModal();
            StartUnwrap();
        };
        buttons.Add(proceed);

        // Mounted last, after the whole tree is built, then focused so keyboard input goes to it.
        appRoot.Add(confirmOverlay);
        confirmOverlay.Focus();
    }

    /// <summary>
    /// Builds a bold label, a wrapped description and a strip of buttons that act as a
    /// single-choice group. A click reports its index through onSelect and restyles the strip so
    /// exactly one button is highlighted.
    /// </summary>
    VisualElement BuildSegmentRow(string label, string description, string[] options,
                                  int selected, Action<int> onSelect)
    {
        VisualElement row = new VisualElement();
        row.style.marginTop = 16;

        Label l = new Label(label);
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.color = new Color(0.93f, 0.93f, 0.95f, 1f);
        row.Add(l);

        Label d = new Label(description);
        d.style.whiteSpace = WhiteSpace.Normal;
        d.style.fontSize = 11;
        d.style.color = new Color(0.60f, 0.61f, 0.65f, 1f);
        d.style.marginTop = 1;
        d.style.marginBottom = 7;
        row.Add(d);

        VisualElement strip = new VisualElement();
        strip.style.flexDirection = FlexDirection.Row;
        strip.style.flexWrap = Wrap.Wrap;
        row.Add(strip);

        // The closures capture this list. They only run on click, after the loop has filled it, so
        // every button can be restyled.
        List<Button> segBtns = new List<Button>();
        for (int o = 0; o < options.Length; o++)
        {
            // A per-iteration copy, so each button's closure keeps its own index and not the final
            // loop value.
            int idx = o;
            Button b = new Button();
            b.text = options[o];
            b.AddToClassList("seg-btn");
            b.style.marginLeft = 0;
            b.style.marginRight = 8;
            b.style.marginTop = 0;
            b.style.marginBottom = 0;
            b.style.paddingLeft = 12;
            b.style.paddingRight = 12;
            b.style.paddingTop = 5;
            b.style.paddingBottom = 5;
            b.style.minWidth = 52;
            b.style.unityTextAlign = TextAnchor.MiddleCenter;
            // Reports the choice first, then repaints the whole strip. For example, clicking
            // "4096" calls onSelect(4) and lights only button 4.
            b.clicked += () =>
            {
                onSelect(idx);
                for (int i = 0; i < segBtns.Count; i++)
                    StyleSeg(segBtns[i], i == idx);
            };
            segBtns.Add(b);
            strip.Add(b);
        }
        // Paints the initial state from the passed-in selection. An out-of-range value leaves
        // every button unlit.
        for (int i = 0; i < segBtns.Count; i++)
            StyleSeg(segBtns[i], i == selected);

        return row;
    }

    /// <summary>
    /// Sets the corner radius and zero borders on every call, then picks the green "on" colors or
    /// the grey "off" colors.
    /// </summary>
    static void StyleSeg(Button b, bool on)
    {
        b.style.borderTopLeftRadius = 5;
        b.style.borderTopRightRadius = 5;
        b.style.borderBottomLeftRadius = 5;
        b.style.borderBottomRightRadius = 5;
        b.style.borderLeftWidth = 0;
        b.style.borderRightWidth = 0;
        b.style.borderTopWidth = 0;
        b.style.borderBottomWidth = 0;
        if (on)
        {
            b.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
            b.style.color = Color.white;
        }
        else
        {
            b.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f, 1f);
            b.style.color = new Color(0.85f, 0.85f, 0.85f, 1f);
        }
    }

    /// <summary>
    /// Safe to call repeatedly. It does nothing once the overlay is gone.
    /// </summary>
    void HideConfirmModal()
    {
        if (confirmOverlay != null)
        {
            confirmOverlay.RemoveFromHierarchy();
            confirmOverlay = null;
        }
    }

    /// <summary>
    /// Assumes baker is non-null, which BeginFlow checked. The selections are clamped again here
    /// because they may never have passed through the dialog.
    /// </summary>
    void StartUnwrap()
    {
        // true makes the baker read meshes from the loaded renderers, for models that are not in a
        // paintable state.
        baker.snapshotFromRenderers = noPaintMode;
        baker.resolution = ResOptions[Mathf.Clamp(selRes, 0, ResOptions.Length - 1)];
        baker.padding = PadOptions[Mathf.Clamp(selPad, 0, PadOptions.Length - 1)];

        // Quality: 0 = Fast (one xAtlas run - the default), 1 = Best (four runs with
        // brute force on - much slower, opt-in only).
        if (selQuality == 1)
        {
            baker.bruteForce = true;
            baker.maxIterations = 4;
        }
        else
        {
            baker.bruteForce = false;
            baker.maxIterations = 1;
        }

        // The overlay goes up before BeginUnwrap, so Update can fill its label and bar from the
        // first frame the worker runs.
        ShowProgressOverlay();
        Report("Rebuilding UVs...");
        baker.BeginUnwrap();
    }

    /// <summary>
    /// Reads the counters left by the most recent ObjMultiMaterialWriter.Write and logs nothing
    /// when both are zero. For example, kept 12 and cut 3 logs the kept count plus a note that 3
    /// faces became triangles.
    /// </summary>
    static void LogKeptPolygons()
    {
        int kept = ObjMultiMaterialWriter.LastPolygonCount;
        int cut = ObjMultiMaterialWriter.LastSplitFaceCount;
        if (kept == 0 && cut == 0) return;
        string msg = "[UVUnwrapController] Kept " + kept + " quads/n-gons in the rebuilt OBJ" +
                     (cut > 0 ? "; " + cut + " were cut by a UV seam and written as triangles." : ".");
        Debug.Log(msg);
    }

    /// <summary>
    /// Runs when the baker raises OnFinished. The progress overlay is hidden first, so it is gone
    /// whatever the outcome.
    /// </summary>
    void HandleUnwrapFinished(bool ok, string summary)
    {
        HideProgressOverlay();

        // The summary can span several lines. The status bar gets only the first line, and the
        // modal, when shown, gets all of it.
        if (!ok)
        {
            // Only a diagnostic failure gets the modal; everything else stays on the status bar.
            if (baker != null && baker.lastFailureWasDiagnostic)
                ShowFailureModal(summary);
            Report(FirstLine(summary));
            DestroyResultMeshes();
            return;
        }

        // Rigged models must not fall into the OBJ save/reload path, which would strip the skeleton.
        if (TryApplySkinnedInPlace(summary)) return;

        // The rigged path either handled the rebuild or declined it. From here on the results are
        // saved as an OBJ, and discardPaint or noPaintMode skip the paint transfer.
        if (noPaintMode || discardPaint)
        {
            // No layers to transfer: the reloaded model simply starts from a blank canvas.
            RunSaveReloadNoPaint(summary);
        }
        else
        {
            RunSaveReloadTransfer(summary);
        }
    }

    /// Rigged models are rebuilt IN PLACE and saved as a .glb instead of going through the
    /// OBJ path, which cannot carry skinning. Returns true when the rigged path handled
    /// (or refused) the rebuild, false when the model should take the normal OBJ path.
    bool TryApplySkinnedInPlace(string summary)
    {
        // With no applier, every model is treated as static.
        if (skinnedApplier == null) return false;

        GameObject model = (modelImporter != null) ? modelImporter.currentModel : null;
        // The applier decides from the on-screen model whether it is rigged. A false answer hands
        // control to the OBJ paths.
        if (!skinnedApplier.ShouldApplyInPlace(model))
            return false;

        // Mixed rigged + static cannot be rebuilt together, so count both kinds before writing anything.
        List<UVUnwrapSubmeshResult> results = baker.lastResults;
        // Null entries are skipped. An entry counts as rigged only if its skin exists and is
        // valid. For example, 3 rigged and 1 static submesh stops with both counts in the message.
        int riggedResultCount = 0;
        int staticResultCount = 0;
        for (int i = 0; results != null && i < results.Count; i++)
        {
            if (results[i] == null) continue;
            if (results[i].skin != null && results[i].skin.IsValid()) riggedResultCount++;
            else staticResultCount++;
        }

        if (riggedResultCount > 0 && staticResultCount > 0)
        {
            Report("UV rebuild stopped: this model mixes " + riggedResultCount + " rigged and " +
                   staticResultCount + " static submesh(es), which cannot be rebuilt together yet. Original kept.");
            DestroyResultMeshes();
            return true;
        }
        // The model was judged rigged, yet no result carries a readable skin. The OBJ path would
        // drop the skeleton, so the rebuild stops here.
        if (riggedResultCount == 0)
        {
            // A rigged model whose skins could not be read would lose its skeleton on the OBJ path.
            Report("UV rebuild stopped: this model is rigged but no submesh's skin could be read, so the " +
                   "rebuild would drop the skeleton. See the console. Original kept.");
            DestroyResultMeshes();
            return true;
        }

        // Paint transfer is not attempted for rigged models. Only the no-paint or discard-paint
        // entries get past this check.
        if (!noPaintMode && !discardPaint)
        {
            Report("UV rebuild stopped: paint cannot be carried across a rigged model's rebuild yet. " +
                   "Re-run and choose to discard the paint, or export your textures first. Original kept.");
            DestroyResultMeshes();
            return true;
        }

        // The file is written before anything changes on screen, so a failed apply still leaves a
        // usable saved rebuild. A cancelled or failed save destroys the results and stops.
        string glbPath = SaveRiggedRebuild();
        if (glbPath == null)
        {
            DestroyResultMeshes();
            return true;
        }

        List<UnityEngine.Mesh> claimed;
        // Returns how many submeshes were swapped in, and lists the new meshes it now owns. Zero
        // or fewer means the on-screen model was left as it was.
        int applied = skinnedApplier.Apply(model, baker.lastResults, out claimed);
        if (applied <= 0)
        {
            Report("UV rebuild was saved to " + Path.GetFileName(glbPath) + " but could not be applied " +
                   "to the model on screen: " + skinnedApplier.lastReport +
                   " The model here is unchanged; open the saved file to use the rebuild.");
            DestroyResultMeshes();
            return true;
        }
        // This must run before DestroyResultMeshes. Otherwise the meshes now in use on the model
        // would be destroyed.
        ReleaseClaimedMeshes(claimed);

        DestroyResultMeshes();

        // Re-point the paint engine at the rebuilt model.
        if (appManager != null && appManager.paintEngine != null && modelImporter != null && modelImporter.currentModel != null)
            appManager.paintEngine.AttachToModel(modelImporter.currentModel);

        Report(summary + " " + skinnedApplier.lastReport + " Rig kept, textures reset to a blank canvas. Saved to " +
               Path.GetFileName(glbPath) + " (" + glbSaver.lastReport + ").");
        return true;
    }

    /// Asks for a file and writes the rigged rebuild to it. Returns the path written, or null.
    string SaveRiggedRebuild()
    {
        // Called only from the rigged path. A null return always comes with a status message
        // already reported.
        if (glbSaver == null)
        {
            Report("UV rebuild stopped: rigged models need the GLB saver, which is not wired. Original kept.");
            return null;
        }

        string defaultName = DefaultModelName();
        TriLibCore.SFB.ItemWithStream chosen =
            NativeDialogs.SaveFilePanel("Rebuild UVs - Save Rigged Model", "", defaultName, "glb");
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("UV rebuild cancelled (no file chosen).");
            return null;
        }

        string path = chosen.Name;
        // Forces the extension. For example, "hero" becomes "hero.glb", while "hero.GLB" is kept
        // as typed because the check ignores case.
        if (!path.ToLowerInvariant().EndsWith(".glb")) path = Path.ChangeExtension(path, ".glb");

        string name = Path.GetFileNameWithoutExtension(path);
        // The file name without extension is passed as the saved model's name.
        if (!glbSaver.Save(name, baker.lastResults, path, false))
        {
            Report("UV rebuild aborted: " + glbSaver.lastReport + " Original kept.");
            return null;
        }

        return path;
    }

    /// Forgets the meshes the applier took over, so they are not destroyed here.
    void ReleaseClaimedMeshes(List<Mesh> claimed)
    {
        // Setting a result's newMesh to null takes it out of DestroyResultMeshes' reach. The list
        // match is by mesh reference.
        if (claimed == null || baker == null || baker.lastResults == null) return;
        for (int i = 0; i < baker.lastResults.Count; i++)
        {
            UVUnwrapSubmeshResult r = baker.lastResults[i];
            if (r != null && r.newMesh != null && claimed.Contains(r.newMesh))
                r.newMesh = null;
        }
    }

    /// Write an OBJ, read it back, and re-apply the project's paint as a NEW layer.
    void RunSaveReloadTransfer(string summary)
    {
        // Empty results return before any file dialog is shown.
        List<UVUnwrapSubmeshResult> results = baker.lastResults;
        if (results == null || results.Count == 0)
        {
            Report("UV rebuild produced no meshes.");
            return;
        }

        // 1) Ask where the rebuilt model goes - a NEW file, never the picked one.
        string defaultName = DefaultModelName();
        TriLibCore.SFB.ItemWithStream chosen =
            NativeDialogs.SaveFilePanel("Rebuild UVs - Save New Model", "", defaultName, "obj");
        // A cancelled dialog still destroys the result meshes and clears the list, so nothing is
        // left from this run.
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("UV rebuild cancelled (no file chosen).");
            DestroyResultMeshes();
            return;
        }

        string path = chosen.Name;
        string dir = Path.GetDirectoryName(path);
        // A bare file name with no directory part is saved under the process's working directory.
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string name = Path.GetFileNameWithoutExtension(path);

        int count = results.Count;
        // Tick-stamped, so each run gets its own folder under the app's temp cache.
        string tempDir = Path.Combine(Application.temporaryCachePath, "uvrebuild_" + DateTime.Now.Ticks);
        List<string> newObjs = new List<string>();
        List<string> oldObjs = new List<string>();
        List<string> colorTexs = new List<string>();

        string savedPath = null;
        ObjMultiMaterialWriteResult combinedAlbedo = null;

        // 2) Write the delivery OBJ plus the per-submesh transfer inputs.
        try
        {
            Directory.CreateDirectory(tempDir);

            // Painted composite per submesh, used as the transfer's color source.
            for (int i = 0; i < count; i++)
            {
                // Every submesh needs a composite. One missing composite aborts the whole rebuild
                // before anything reaches the delivery folder. Each composite texture is destroyed
                // right after it is encoded to PNG.
                Texture2D composite = (layeredExporter != null)
                    ? layeredExporter.GetSubmeshComposite(i, true)
                    : null;
                if (composite == null)
                {
                    Report("UV rebuild aborted: could not read painted layers for submesh " +
                           (i + 1) + ".");
                    DestroyResultMeshes();
                    SafeDeleteDir(tempDir);
                    return;
                }

                // The index in the file name matches the submesh index, which is how
                // DoPendingTransfer pairs pendingTex[i] with the two OBJs of the same i.
                string pngPath = Path.Combine(tempDir, "merge_" + i + ".png");
                File.WriteAllBytes(pngPath, composite.EncodeToPNG());
                UnityEngine.Object.Destroy(composite);
                colorTexs.Add(pngPath);
            }

            // Old- and new-layout OBJs per submesh stay in the temp folder, out of the
            // delivery directory; they are deleted after the transfer.
            for (int i = 0; i < count; i++)
            {
                UVUnwrapSubmeshResult r = results[i];

                string oldPath = Path.Combine(tempDir, "olduv_" + i + ".obj");
                // The old layout comes from the source mesh's original submesh, the new one from
                // the rebuilt mesh's submesh 0. Both use the same toRootLocal transform, so the
                // pair lines up in the same space.
                if (!ProjectMeshIO.WriteSubmeshObj(r.sourceMesh, r.sourceSubmeshIndex, r.toRootLocal, oldPath, null, null, true, null))
                {
                    Report("UV rebuild aborted: could not write old-layout OBJ for submesh " + (i + 1) + ".");
                    DestroyResultMeshes();
                    SafeDeleteDir(tempDir);
                    return;
                }

                string newPath = Path.Combine(tempDir, "newuv_" + i + ".obj");
                if (!ProjectMeshIO.WriteSubmeshObj(r.newMesh, 0, r.toRootLocal, newPath, null, null, true, null))
                {
                    Report("UV rebuild aborted: could not write new-layout OBJ for submesh " + (i + 1) + ".");
                    DestroyResultMeshes();
                    SafeDeleteDir(tempDir);
                    return;
                }

                oldObjs.Add(oldPath);
                newObjs.Add(newPath);
            }

            // The delivery file always ends in .obj. For example, a typed "hero.txt" saves as
            // "hero.obj" in the same folder.
            string objPath = Path.Combine(dir, name + ".obj");

            // One OBJ/MTL carrying a usemtl group per submesh.
            savedPath = objPath;
            var exportParts = new List<ObjExportPart>(count);
            for (int i = 0; i < count; i++)
            {
                UVUnwrapSubmeshResult r = results[i];
                // Keeps a meaningful base name. Otherwise it names from the chosen file: with
                // count 1 and name "hero" that is "hero", with count 3 it is "hero_1", "hero_2",
                // "hero_3".
                string matName = !PaintEngine.IsGenericSubmeshName(r.baseName) ? r.baseName
                    : (count == 1 ? name : name + "_" + (i + 1));
                var part = new ObjExportPart(r.newMesh, 0, r.toRootLocal, matName,
                                             resolution: r.resolution);
                part.polygonSizes = r.polygonSizes;   // quads stay quads in the saved file
                exportParts.Add(part);
            }
            // The writer also writes an albedo image per part and returns their paths in
            // combinedAlbedo, which the deferred transfer later writes into.
            if (!ObjMultiMaterialWriter.Write(exportParts, objPath, writeAlbedoPng: true,
                                              result: out combinedAlbedo))
            {
                Report("UV rebuild aborted: could not write the exported OBJ (original kept).");
                DestroyResultMeshes();
                SafeDeleteDir(tempDir);
                return;
            }
            LogKeptPolygons();
        }
        catch (Exception e)
        {
            Report("UV rebuild aborted: " + e.Message);
            DestroyResultMeshes();
            SafeDeleteDir(tempDir);
            return;
        }

        // 3) Reload the rebuilt OBJ, keeping the model's place in the scene.
        Vector3 keepPos = Vector3.zero;
        // The transform is captured before LoadRebuiltModel replaces the current model. With no
        // model, the rebuilt one gets the identity transform.
        Vector3 keepScale = Vector3.one;
        Quaternion keepRot = Quaternion.identity;
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            Transform mt = modelImporter.currentModel.transform;
            keepPos = mt.localPosition;
            keepRot = mt.localRotation;
            keepScale = mt.localScale;
        }

        // The model is built from the file just written, so what is loaded is what was saved. The
        // result meshes are destroyed right after, since the file now holds the geometry.
        GameObject rebuilt = ProjectMultiMaterialModelBuilder.Build(savedPath, name, true);
        DestroyResultMeshes();

        if (rebuilt == null)
        {
            Report("UV rebuild aborted: could not rebuild the model from the new OBJ (original kept).");
            SafeDeleteDir(tempDir);
            return;
        }

        rebuilt.transform.localPosition = keepPos;
        rebuilt.transform.localRotation = keepRot;
        rebuilt.transform.localScale = keepScale;

        // The new model's layers are set up after this call returns, which is why the transfer
        // cannot run yet.
        appManager.LoadRebuiltModel(rebuilt, savedPath);

        // 4) Defer the transfer until the layer manager has rebuilt its buffers
        //    for the new model.
        pendingOldObjs = oldObjs;
        // From here the temp folder and lists belong to the pending state. DoPendingTransfer or
        // the Update timeout deletes them.
        pendingNewObjs = newObjs;
        pendingTex = colorTexs;
        pendingAlbedoPaths = combinedAlbedo.albedoPaths;
        pendingTempDir = tempDir;
        pendingSummary = summary;
        pendingSavedName = Path.GetFileName(savedPath);
        pendingSince = Time.realtimeSinceStartup;
        // Set last, after every pending field is filled, because Update acts on this flag alone.
        pendingTransfer = true;

        Report("UV rebuild: reloading model...");
    }

    /// Paint-off (and discard-paint) save/reload: same geometry rebuild and
    /// save panel as the transfer path, minus every layer/transfer concern.
    void RunSaveReloadNoPaint(string summary)
    {
        // Same save dialog, naming and reload as the transfer path. No temp folder is created, so
        // there is nothing to clean up on failure.
        List<UVUnwrapSubmeshResult> results = baker.lastResults;
        if (results == null || results.Count == 0)
        {
            Report("UV rebuild produced no meshes.");
            return;
        }

        string defaultName = DefaultModelName();
        TriLibCore.SFB.ItemWithStream chosen =
            NativeDialogs.SaveFilePanel("Rebuild UVs - Save New Model", "", defaultName, "obj");
        if (chosen == null || string.IsNullOrEmpty(chosen.Name))
        {
            Report("UV rebuild cancelled (no file chosen).");
            DestroyResultMeshes();
            return;
        }

        string path = chosen.Name;
        string dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
        string name = Path.GetFileNameWithoutExtension(path);
        int count = results.Count;

        // No transfer, so no colorTex inputs or old-layout OBJs: this is just the
        // delivery OBJ the model will be reloaded from.
        string savedPath = Path.Combine(dir, name + ".obj");
        // Filled by Write. Only its PartCount is used here, for the saved-file message.
        ObjMultiMaterialWriteResult combined = null;
        try
        {
            var exportParts = new List<ObjExportPart>(count);
            for (int i = 0; i < count; i++)
            {
                UVUnwrapSubmeshResult r = results[i];
                string matName = !PaintEngine.IsGenericSubmeshName(r.baseName) ? r.baseName
                    : (count == 1 ? name : name + "_" + (i + 1));
                var part = new ObjExportPart(r.newMesh, 0, r.toRootLocal, matName,
                                             resolution: r.resolution);
                part.polygonSizes = r.polygonSizes;
                exportParts.Add(part);
            }
            if (!ObjMultiMaterialWriter.Write(exportParts, savedPath, writeAlbedoPng: true,
                                              result: out combined))
            {
                Report("UV rebuild aborted: could not write the exported OBJ (original kept).");
                DestroyResultMeshes();
                return;
            }
            LogKeptPolygons();
        }
        catch (Exception e)
        {
            Report("UV rebuild aborted: " + e.Message);
            DestroyResultMeshes();
            return;
        }

        Vector3 keepPos = Vector3.zero;
        Vector3 keepScale = Vector3.one;
        Quaternion keepRot = Quaternion.identity;
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            Transform mt = modelImporter.currentModel.transform;
            keepPos = mt.localPosition;
            keepRot = mt.localRotation;
            keepScale = mt.localScale;
        }

        GameObject rebuilt = ProjectMultiMaterialModelBuilder.Build(savedPath, name, true);
        DestroyResultMeshes();
        if (rebuilt == null)
        {
            Report("UV rebuild aborted: could not rebuild the model from the new OBJ (original kept).");
            return;
        }
        rebuilt.transform.localPosition = keepPos;
        rebuilt.transform.localRotation = keepRot;
        rebuilt.transform.localScale = keepScale;

        appManager.LoadRebuiltModel(rebuilt, savedPath);

        // For example, 1 part reports just "hero.obj", and 3 parts add "(3 materials in one
        // file)".
        int albedoCount = combined.PartCount;
        string saveLine = Path.GetFileName(savedPath) + (albedoCount > 1 ? " (" + albedoCount + " materials in one file)" : "");
        Report("UV rebuild complete - " + summary + " Saved " + saveLine +
               (discardPaint
                   ? ". Fresh UV map, no paint carried over - the original model and its layers are untouched."
                   : ". The model now has UVs and is ready to paint."));
    }

    /// <summary>
    /// The flag is cleared first, so Update cannot start it twice. Submesh 0's texture becomes a
    /// new layer, and each later submesh is written into that layer at its own index. For example,
    /// with 3 submeshes where submesh 2 fails, the loop continues and reports 2/3. If submesh 1
    /// fails, nothing can be stacked and the loop stops at 0/3.
    /// </summary>
    void DoPendingTransfer()
    {
        pendingTransfer = false;

        int count = pendingNewObjs.Count;
        int addedLayer = -1;
        int transferred = 0;
        int savedTextures = 0;

        for (int i = 0; i < count; i++)
        {
            // Resamples the painted PNG from the old UV layout onto the new one for submesh i. It
            // returns null with a reason in err on failure.
            Texture2D dest = transferBaker.BuildTransferTexture(
                pendingOldObjs[i], pendingNewObjs[i], pendingTex[i], out string err);

            if (dest == null)
            {
                Debug.LogWarning("[UVUnwrapController] Transfer submesh " + (i + 1) + " failed: " + err);
                if (i == 0) break;        // first submesh is the base layer; nothing to stack onto
                continue;
            }

            bool ok;
            if (i == 0)
            {
                addedLayer = transferBaker.AddTransferLayer(dest);
                ok = addedLayer >= 0;
                if (!ok) Debug.LogWarning("[UVUnwrapController] Transfer submesh 1 could not be added as a layer.");
            }
            else
            {
                ok = transferBaker.ApplyTransferToSubmeshLayer(dest, addedLayer, i);
                if (!ok) Debug.LogWarning("[UVUnwrapController] Transfer submesh " + (i + 1) + " could not be applied.");
            }

            if (ok) transferred++;

            // The albedo path the writer reported for submesh i, or null past the end of the list.
            // A successful write adds to the saved-texture count.
            string matFile = (pendingAlbedoPaths != null && i < pendingAlbedoPaths.Count)
                ? pendingAlbedoPaths[i] : null;
            if (ObjMultiMaterialMtlWriter.WriteAlbedo(matFile, dest)) savedTextures++;
            // The layer operations are done with dest by this point, so the texture is released on
            // every loop pass.
            UnityEngine.Object.Destroy(dest);

            // Submesh 0's texture is still written out first. Then the loop stops, because later
            // submeshes have no layer to go into.
            if (i == 0 && addedLayer < 0) break;
        }

        // Runs however many submeshes succeeded, because the temp inputs are not needed after this
        // point.
        SafeDeleteDir(pendingTempDir);

        Report("UV rebuild complete - " + pendingSummary + " Paint re-applied to " +
               transferred + "/" + count + " submesh(es), texture saved for " + savedTextures + "/" + count +
               ". Saved " + pendingSavedName + ".");
        ClearPending();
    }

    /// <summary>
    /// Leaves pendingTransfer alone; both callers clear it themselves before calling this.
    /// </summary>
    void ClearPending()
    {
        pendingOldObjs = null;
        pendingNewObjs = null;
        pendingTex = null;
        pendingAlbedoPaths = null;
        pendingTempDir = null;
        pendingSummary = null;
        pendingSavedName = null;
    }

    /// <summary>
    /// Polls two things each frame: the worker's progress, only while the overlay exists and the
    /// baker runs, and the deferred transfer.
    /// </summary>
    void Update()
    {
        // keep the progress overlay's text/bar moving while the worker runs
        if (progressOverlay != null && baker != null && baker.isRunning)
        {
            if (progressLabel != null) progressLabel.text = baker.progressLabel;
            if (progressBarFill != null)
                progressBarFill.style.width = Length.Percent(Mathf.Clamp01(baker.progress01) * 100f);
        }

        if (pendingTransfer)
        {
            // All of these must hold: painting state, a transfer baker with a layer manager, and
            // at least one layer built for the reloaded model.
            bool layersReady = appManager != null
                && appManager.currentState == AppManager.AppState.Painting
                && transferBaker != null
                && transferBaker.layerManager != null
                && transferBaker.layerManager.HasLayers();

            // Otherwise it waits up to ten seconds of real time. For example, queued at 100.0 s,
            // it gives up on the first frame after 110.0 s, deletes the temp folder and reports.
            if (layersReady)
            {
                DoPendingTransfer();
            }
            else if (Time.realtimeSinceStartup - pendingSince > 10f)
            {
                pendingTransfer = false;
                SafeDeleteDir(pendingTempDir);
                Report("UV rebuild: model reloaded, but paint was not ready to transfer.");
                ClearPending();
            }
        }
    }

    // ------------------------------------------------------------------ progress overlay

    void ShowProgressOverlay()
    {
        // With no UI root there is no overlay, and Update's progress branch then never runs.
        HideProgressOverlay();
        if (appRoot == null) return;

        progressOverlay = new VisualElement();
        progressOverlay.AddToClassList("modal-overlay");
        StretchFull(progressOverlay);
        progressOverlay.style.alignItems = Align.Center;
        progressOverlay.style.justifyContent = Justify.Center;
        // A full-size overlay that takes pointer picks, which keeps clicks from reaching the UI
        // underneath while the worker runs.
        progressOverlay.pickingMode = PickingMode.Position;

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 320;
        box.style.paddingLeft = 18;
        box.style.paddingRight = 18;
        box.style.paddingTop = 16;
        box.style.paddingBottom = 16;
        progressOverlay.Add(box);

        Label title = new Label("Rebuilding UVs");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        VisualElement bar = new VisualElement();
        bar.style.height = 8;
        bar.style.marginTop = 10;
        bar.style.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
        box.Add(bar);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8;
        progressBarFill.style.width = Length.Percent(0f);
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        bar.Add(progressBarFill);

        VisualElement buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        Button cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        // Only asks the baker to cancel. The overlay is removed by HideProgressOverlay, which runs
        // in HandleUnwrapFinished or on the next ShowProgressOverlay.
        cancel.clicked += () =>
        {
            if (baker != null) baker.Cancel();
        };
        buttons.Add(cancel);

        appRoot.Add(progressOverlay);
    }

    /// <summary>
    /// Also drops the label and bar references, so Update stops writing to detached elements.
    /// </summary>
    void HideProgressOverlay()
    {
        if (progressOverlay != null)
        {
            progressOverlay.RemoveFromHierarchy();
            progressOverlay = null;
        }
        progressLabel = null;
        progressBarFill = null;
    }

    /// <summary>
    /// Destroys only the rebuilt meshes, never the source meshes. Entries nulled by
    /// ReleaseClaimedMeshes are skipped. The list is then cleared, so a second call does nothing.
    /// </summary>
    void DestroyResultMeshes()
    {
        if (baker == null || baker.lastResults == null) return;
        for (int i = 0; i < baker.lastResults.Count; i++)
        {
            UVUnwrapSubmeshResult r = baker.lastResults[i];
            if (r == null) continue;
            if (r.newMesh != null) UnityEngine.Object.Destroy(r.newMesh);
        }
        baker.lastResults.Clear();
    }

    /// <summary>
    /// For example, a current file "models/hero.fbx" suggests "hero_uv". With no known file, it
    /// falls back to "model_uv".
    /// </summary>
    string DefaultModelName()
    {
        // "<name>_uv" - a NEW file, so the original is never written.
        if (modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath))
            return Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + "_uv";
        return "model_uv";
    }

    /// <summary>
    /// Null or empty paths are a no-op, and a delete failure is logged as a warning and never
    /// thrown to the caller.
    /// </summary>
    static void SafeDeleteDir(string dir)
    {
        try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception e) { Debug.LogWarning("[UVUnwrapController] Temp cleanup failed: " + e.Message); }
    }

    /// <summary>
    /// Absolute position with zero offsets on all four sides makes the element cover its whole
    /// parent.
    /// </summary>
    static void StretchFull(VisualElement e)
    {
        e.style.position = Position.Absolute;
        e.style.left = 0; e.style.right = 0;
        e.style.top = 0; e.style.bottom = 0;
    }

    /// <summary>
    /// Index 0 is Fast and index 1 is Best, matching the two branches in StartUnwrap.
    /// </summary>
    static readonly string[] QualityLabels = { "Fast", "Best" };

    /// <summary>
    /// Every user-facing message goes to the console log with a prefix, and to the status bar when
    /// one is wired.
    /// </summary>
    void Report(string msg)
    {
        Debug.Log("[UVUnwrapController] " + msg);
        if (statusBar != null)
            statusBar.SetStatus(msg);
    }

    /// <summary>
    /// Returns the text before the first newline. For example, "A\nB" gives "A". Null or empty
    /// input gets a generic failure line.
    /// </summary>
    static string FirstLine(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return "Rebuild UVs failed.";
        int nl = msg.IndexOf('\n');
        return nl >= 0 ? msg.Substring(0, nl) : msg;
    }

    // ------------------------------------------------------------------ failure modal

    public void ShowFailureModal(string message)
    {
        // Public, so other code can show a report in it. Any open failure modal is replaced, and
        // nothing is shown without a UI root.
        HideFailureModal();
        if (appRoot == null) return;

        failureOverlay = new VisualElement();
        failureOverlay.AddToClassList("modal-overlay");
        failureOverlay.focusable = true;
        StretchFull(failureOverlay);
        failureOverlay.style.alignItems = Align.Center;
        failureOverlay.style.justifyContent = Justify.FlexStart;
        failureOverlay.style.paddingTop = new Length(8, LengthUnit.Percent);

        failureOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                HideFailureModal();
                evt.StopPropagation();
            }
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 480;
        box.style.maxWidth = 560;
        box.style.paddingLeft = 20;
        box.style.paddingRight = 20;
        box.style.paddingTop = 18;
        box.style.paddingBottom = 18;
        failureOverlay.Add(box);

        Label title = new Label("Rebuild UVs failed");
        title.AddToClassList("modal-title");
        box.Add(title);

        // A null message shows an empty body rather than failing.
        Label body = new Label(message ?? "");
        body.AddToClassList("modal-message");
        body.style.whiteSpace = WhiteSpace.Normal;
        box.Add(body);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 14;
        box.Add(buttons);

        // Captured once, so Copy puts exactly the shown text on the clipboard.
        string copyText = message ?? "";

        Button copy = new Button();
        copy.text = "Copy";
        copy.tooltip = "Copy this report, including the measurements, to the clipboard";
        copy.AddToClassList("modal-btn");
        copy.style.minWidth = 74;
        copy.clicked += () => GUIUtility.systemCopyBuffer = copyText;
        buttons.Add(copy);

        if (consoleWindow != null)
        {
            Button console = new Button();
            console.text = "Open Console";
            console.tooltip = "Show the full log, including the diagnostics behind this failure";
            console.AddToClassList("modal-btn");
            console.style.minWidth = 74;
            // The modal closes before the console opens, so it does not sit on top of it.
            console.clicked += () => { HideFailureModal(); consoleWindow.OpenShowingErrors(); };
            buttons.Add(console);
        }

        Button close = new Button();
        close.text = "Close";
        close.AddToClassList("modal-btn");
        close.AddToClassList("save-opt-confirm");
        close.style.minWidth = 74;
        close.clicked += HideFailureModal;
        buttons.Add(close);

        appRoot.Add(failureOverlay);
        failureOverlay.Focus();
    }

    /// <summary>
    /// Safe to call when no failure modal is open; BeginFlow calls it at every start.
    /// </summary>
    void HideFailureModal()
    {
        if (failureOverlay != null)
        {
            failureOverlay.RemoveFromHierarchy();
            failureOverlay = null;
        }
    }
}
