using System;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

// PhotoPBR - the dialog that turns one picture into a material.
//
// The host asks for a picture, loads it through ImageFileLoader, hands it to
// PhotoMaterialController.sourcePhoto and calls ApplyPhoto(). Everything after the call is the
// generator's pipeline and the painter's paint.
//
// everApplied drives the PhotoPBR mesh's auto re-apply: once the user has done one manual apply,
// later builds can re-run automatically.
public class PhotoMaterialWindowController : MonoBehaviour
{
    public PhotoMaterialController photoMaterial;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    // The depth model, so this dialog can report whether it is available.
    public PhotoDepthModel depthModel;

    // The Parameters sidebar, opened from the "Advanced..." button.
    public PhotoParamSidebarController paramSidebar;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement preview;
    private Label photoNameLabel;
    private Label modeNote;
    private Button applyBtn;
    private Button surfaceBtn;
    private Button objectBtn;
    private SliderInt scaleSlider;
    private Label scaleValue;
    private Toggle seamlessToggle;
    private Label scaleNote;
    private Texture2D loadedPhoto;
    private bool objectMode;

    // Whether the texture scale section is shown in the dialog. When off, the section is still built
    // but never attached.
    public bool showTextureScale;

    private bool presetLoadedOnce;

    // The repeats and the seamless flag as they were when the dialog opened, restored if it is closed
    // without applying.
    private int entryTiles;
    private string entrySeamless;

    // Whether this dialog has handed a photo to the painter in the current session, and ever.
    private bool appliedThisSession;
    private bool everApplied;

    private Label depthHeader;
    private Label depthLine;
    private Button depthCheckBtn;

    // The auto re-apply chain checks this before firing.
    public bool HasEverApplied() { return everApplied; }

    /// <summary>
    /// Runs once per document. With no document or root, appRoot stays null and Show() reports the
    /// dialog as unavailable rather than building it.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        // The overlay goes under the element with class "app" when one exists, otherwise under the
        // document root.
        appRoot = root.Q(null, "app") ?? root;

        var btn = root.Q<Button>("photo-material-launch-btn");
        if (btn != null) btn.clicked += Show;
    }

    public bool IsOpen()
    {
        // The overlay exists only between Build() and Hide(), so a null overlay means closed.
        return overlay != null;
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Report("PhotoPBR is not available in this session.", true);
            return;
        }

        if (paintEngine == null || !paintEngine.isPainting)
        {
            // The apply paints the CURRENT layer. With nothing painting there is no layer to paint into.
            Report("Load a model before making a photo material.", true);
            return;
        }

        // Clears any earlier overlay before the entry values are captured. Hide() reverts only
        // when the overlay exists and nothing was applied this session, so a reopen reverts the
        // previous session first and then records the restored values.
        Hide();

        // Captured before Build(), because BuildScaleSection calls SetTiles(start), which writes
        // through to the controller.
        entryTiles = CurrentTiles();
        // "off" stands in when there are no parameters, so the revert in Hide() still has a value.
        entrySeamless = photoMaterial != null && photoMaterial.parameters != null ? photoMaterial.parameters.global.seamless : "off";
        appliedThisSession = false;
        Build();
        appRoot.Add(overlay);
        // Focus has to be on the overlay for its KeyDownEvent handler to see Escape.
        overlay.Focus();

        RefreshEnabled();
    }

    public void Hide()
    {
        // The repeats and the seamless flag are written through as the controls move, so closing without
        // applying puts back what was there when the dialog opened.
        if (overlay != null && !appliedThisSession && photoMaterial != null)
        {
            // Measured before SetPhotoTiles overwrites the value, so the preference is saved and
            // the change event raised only when the repeats actually moved.
            bool changed = photoMaterial.photoTilesU != entryTiles;
            photoMaterial.SetPhotoTiles(entryTiles);
            if (photoMaterial.parameters != null && entrySeamless != null)
                photoMaterial.parameters.global.seamless = entrySeamless;
            if (changed)
            {
                UserPreferences.SavePhotoMaterialTiles(entryTiles);
                photoMaterial.RaiseParametersChanged();
            }
        }

        if (overlay != null)
        {
            // Removing from the hierarchy is enough. The null fields below make every Refresh*
            // method do nothing while the dialog is closed.
            overlay.RemoveFromHierarchy();
            overlay = null;
        }

        preview = null;
        photoNameLabel = null;
        modeNote = null;
        applyBtn = null;
        surfaceBtn = null;
        objectBtn = null;
        scaleSlider = null;
        scaleValue = null;
        seamlessToggle = null;
        scaleNote = null;
        depthHeader = null;
        depthLine = null;
        depthCheckBtn = null;
    }

    // ----- Construction ------------------------------------------------------

    private void Build()
    {
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;

        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // A click on the backdrop itself closes the dialog.
            if (evt.target == overlay) Hide();
        }, TrickleDown.NoTrickleDown);

        // Escape is delivered to the FOCUSED element, and Show() moves focus onto the overlay.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                // Stops Escape here so handlers further up the tree do not also act on it.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("PhotoPBR");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message = new Label("One photo becomes color, normal, roughness, metallic, ambient occlusion and height. It goes into the CURRENT layer - add a new layer first if you want to keep what is under it.");
        message.AddToClassList("modal-message");
        box.Add(message);

        // ---- Photo ----
        var photoHeader = new Label("PHOTO");
        photoHeader.AddToClassList("modal-section-header");
        box.Add(photoHeader);

        preview = new VisualElement();
        preview.AddToClassList("stamp-thumb");
        preview.style.width = 96;
        preview.style.height = 96;
        preview.style.marginBottom = 6;
        box.Add(preview);

        photoNameLabel = new Label("No photo chosen.");
        photoNameLabel.AddToClassList("modal-message");
        box.Add(photoNameLabel);

        var pickBtn = new Button(ChoosePhoto) { text = "Choose Photo..." };
        pickBtn.AddToClassList("modal-btn");
        box.Add(pickBtn);

        // ---- Mode ----
        var modeHeader = new Label("WHAT IS IN THE PHOTO");
        modeHeader.AddToClassList("modal-section-header");
        box.Add(modeHeader);

        var modeRow = new VisualElement();
        modeRow.AddToClassList("modal-section-row");
        box.Add(modeRow);

        surfaceBtn = new Button(() => SetObjectMode(false)) { text = "Surface" };
        surfaceBtn.AddToClassList("save-opt-btn");
        modeRow.Add(surfaceBtn);

        objectBtn = new Button(() => SetObjectMode(true)) { text = "Object" };
        objectBtn.AddToClassList("save-opt-btn");
        modeRow.Add(objectBtn);

        modeNote = new Label("");
        modeNote.AddToClassList("modal-message");
        box.Add(modeNote);

        BuildDepthSection(box);
        BuildScaleSection(box);

        // ---- The rest of the engine's controls ----
        if (paramSidebar != null)
        {
            var allHeader = new Label("EVERYTHING ELSE");
            allHeader.AddToClassList("modal-section-header");
            box.Add(allHeader);

            var advanced = new Button(() =>
            {
                // Hide() reverts the repeats and seamless flag because nothing was applied, so the
                // sidebar opens on the values from before this dialog.
                Hide();                     // close this dialog first: one open at a time
                paramSidebar.Show();
            }) { text = "Advanced..." };
            advanced.tooltip = "Every engine tunable, in a sidebar, with the model still visible";
            advanced.AddToClassList("modal-btn");
            box.Add(advanced);
        }

        // ---- Buttons ----
        var actionRow = new VisualElement();
        actionRow.AddToClassList("modal-buttons");
        box.Add(actionRow);

        var cancelBtn = new Button(Hide) { text = "Cancel" };
        cancelBtn.AddToClassList("modal-btn");
        actionRow.Add(cancelBtn);

        applyBtn = new Button(Apply) { text = "Apply" };
        applyBtn.AddToClassList("modal-btn");
        applyBtn.AddToClassList("save-opt-confirm");
        actionRow.Add(applyBtn);

        // Reapplies the remembered mode to the new buttons. On the first Build it also loads the
        // preset once, because presetLoadedOnce is still false.
        SetObjectMode(objectMode);
        UpdatePreview();
    }

    // DEPTH. Shown only for an object photo: whether the depth model is available to measure its shape.
    private void BuildDepthSection(VisualElement box)
    {
        var header = new Label("SHAPE");
        header.AddToClassList("modal-section-header");
        box.Add(header);
        depthHeader = header;

        depthLine = new Label("");
        depthLine.AddToClassList("modal-message");
        box.Add(depthLine);

        depthCheckBtn = new Button(CheckDepth) { text = "Check Depth Model" };
        depthCheckBtn.AddToClassList("modal-btn");
        box.Add(depthCheckBtn);

        // Called after the depth controls exist, so the section starts hidden or shown to match
        // the current mode.
        RefreshDepth();
    }

    private void RefreshDepth()
    {
        if (depthLine == null) return;

        var display = objectMode ? DisplayStyle.Flex : DisplayStyle.None;
        if (depthHeader != null) depthHeader.style.display = display;
        depthLine.style.display = display;
        if (depthCheckBtn != null) depthCheckBtn.style.display = display;

        if (!objectMode) return;

        bool available = depthModel != null && depthModel.IsAvailable();
        depthLine.text = available
            ? "Depth: ON. This photo's shape will be measured, not guessed."
            : "Depth: OFF (model not loaded). Shape will be estimated from brightness, which is wrong for anything lit from one side - expect a bulge toward the light.";
        // The button needs only a depth model, not a loaded one, so the user can ask for a check
        // while depth is off.
        if (depthCheckBtn != null) depthCheckBtn.SetEnabled(depthModel != null);
    }

    private void CheckDepth()
    {
        if (depthModel == null) { Report("Depth checking is not available in this session.", true); return; }
        depthModel.CheckDepthModel();
        RefreshDepth();
    }

    // ----- Scale -------------------------------------------------------------
    //
    // How many times the photo is repeated over the UV map, and whether its borders are repaired so the
    // repeats join.
    private void BuildScaleSection(VisualElement box)
    {
        var section = new VisualElement();
        // When hidden, the controls are still built and still push their start values to the
        // controller, but the section is never attached.
        if (showTextureScale) box.Add(section);
        // From here on, `box` refers to the section, so the controls below go into it rather than
        // into the dialog box.
        box = section;

        var header = new Label("TEXTURE SCALE");
        header.AddToClassList("modal-section-header");
        box.Add(header);

        var row = new VisualElement();
        row.AddToClassList("slider-row");
        box.Add(row);

        var head = new VisualElement();
        head.AddToClassList("slider-head");
        row.Add(head);

        var label = new Label("Repeats");
        label.AddToClassList("slider-label");
        head.Add(label);

        scaleValue = new Label("1");
        scaleValue.AddToClassList("slider-value");
        head.Add(scaleValue);

        int start = CurrentTiles();
        // The slider range is 1 to 32. SetTiles still clamps through PhotoTile.ClampTiles.
        scaleSlider = new SliderInt(1, 32);
        // Set without notify so building the slider does not fire SetTiles. The explicit
        // SetTiles(start) at the end does that once.
        scaleSlider.SetValueWithoutNotify(start);
        scaleSlider.RegisterValueChangedCallback(evt => SetTiles(evt.newValue));

        // The value is saved when the user lets go of the slider or releases a key on it.
        scaleSlider.RegisterCallback<PointerCaptureOutEvent>(_ => SaveTiles(), TrickleDown.NoTrickleDown);
        // Saving on release rather than on every value change keeps a drag from writing the
        // preference at each step.
        scaleSlider.RegisterCallback<KeyUpEvent>(_ => SaveTiles(), TrickleDown.NoTrickleDown);
        row.Add(scaleSlider);

        seamlessToggle = new Toggle("Make it tile");
        seamlessToggle.SetValueWithoutNotify(SeamlessRequested());
        seamlessToggle.RegisterValueChangedCallback(evt => SetSeamless(evt.newValue));
        box.Add(seamlessToggle);

        scaleNote = new Label("");
        scaleNote.AddToClassList("modal-message");
        box.Add(scaleNote);

        // Pushes the clamped start value to the controller and fills in the value label and the
        // note.
        SetTiles(start);
    }

    // Prefer the shared controller's value, falling back to the saved preference.
    private int CurrentTiles()
    {
        // Both the revert and the note read the live controller value when there is one.
        return photoMaterial != null ? photoMaterial.photoTilesU : UserPreferences.GetPhotoMaterialTiles(1);
    }

    private void SaveTiles()
    {
        UserPreferences.SavePhotoMaterialTiles(CurrentTiles());
    }

    private void SetTiles(int tiles)
    {
        tiles = PhotoTile.ClampTiles(tiles);
        if (photoMaterial != null) photoMaterial.SetPhotoTiles(tiles);
        if (scaleValue != null) scaleValue.text = tiles.ToString();
        RefreshScaleNote();
    }

    private bool SeamlessRequested()
    {
        if (photoMaterial == null || photoMaterial.parameters == null) return false;
        // Only the string "make" counts as on. Any other value, including a preset's own, shows as
        // off.
        return photoMaterial.parameters.global.seamless == "make";
    }

    private void SetSeamless(bool on)
    {
        if (photoMaterial == null || photoMaterial.parameters == null) return;
        photoMaterial.parameters.global.seamless = on ? "make" : "off";
        RefreshScaleNote();
    }

    private void RefreshScaleNote()
    {
        if (scaleNote == null) return;
        int t = CurrentTiles();
        if (t <= 1)
        {
            scaleNote.text = "One copy stretched over the whole UV map. Raise this to repeat a material - a brick photo at 8 becomes a brick wall.";
            return;
        }

        string n = t.ToString();
        scaleNote.text = SeamlessRequested()
            ? n + " copies across and " + n + " down. The photo is being repaired to tile, so the joins should not show."
            : n + " copies across and " + n + " down. If you can see the grid, turn on \"Make it tile\" - a photo that was not shot to repeat will show its joins.";
    }

    // Switching mode loads the matching preset on the controller.
    private void SetObjectMode(bool on)
    {
        // Also counts as a change the first time, so a preset is loaded even when the starting
        // mode equals the remembered one.
        bool changed = objectMode != on || !presetLoadedOnce;
        objectMode = on;

        if (changed && photoMaterial != null)
        {
            if (on) photoMaterial.UseObjectPhotoPreset();
            else photoMaterial.UseSurfacePhotoPreset();

            presetLoadedOnce = true;

            // Keep the user's seamless choice over whatever the preset carried.
            if (seamlessToggle != null) SetSeamless(seamlessToggle.value);
        }

        if (surfaceBtn != null)
        {
            SetActiveClass(surfaceBtn, !on);
            SetActiveClass(objectBtn, on);
        }

        if (modeNote != null)
        {
            modeNote.text = on
                ? "A statue, a rock, a prop against a backdrop. Keeps the object's bulk and solves carved " +
                  "detail as shape rather than as edges. Note that a side-lit object still cannot be " +
                  "measured accurately from brightness alone."
                : "A flat material shot straight on under even light - brick, fabric, stone, bark. This is " +
                  "what the defaults are tuned for.";
        }

        RefreshDepth();
    }

    private static void SetActiveClass(Button b, bool active)
    {
        if (b == null) return;
        bool isActive = b.ClassListContains("save-opt-btn-active");
        if (active && !isActive) b.AddToClassList("save-opt-btn-active");
        else if (!active && isActive) b.RemoveFromClassList("save-opt-btn-active");
    }

    // ----- Loading -----------------------------------------------------------

    private void ChoosePhoto()
    {
        var filters = ImageFileExtensions.Filters();
        string start = ImageDialogFolder.Start();

        var items = NativeDialogs.OpenFilePanel("Choose Photo", start, filters, false);
        // Only the first selection is used, and a cancelled dialog or an empty selection does
        // nothing.
        if (items == null || items.Count == 0 || !items[0].HasData) return;

        LoadPhoto(items[0].Name);
    }

    public void LoadPhoto(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            Report("JalnoNor could not find that image file.", true);
            return;
        }

        try
        {
            var tex = ImageFileLoader.Load(filePath);
            if (tex == null)
            {
                // A null texture is reported through ImageLoadAlert. Exceptions are reported
                // through the status bar in the catch below.
                ImageLoadAlert.Failure(filePath);
                return;
            }

            // Clamp, not Repeat, and bilinear: a repeat wrap would bleed one edge into the other.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // The dialog owns the loaded texture. The previous one is destroyed before it is
            // replaced unless the controller still holds it as its source photo, and OnDestroy frees the last one.
            if (loadedPhoto != null && (photoMaterial == null || photoMaterial.sourcePhoto != loadedPhoto)) Destroy(loadedPhoto);
            loadedPhoto = tex;

            // Preset loading happens after the photo is stored and before the preview, so the
            // preview reflects the new photo.
            if (photoMaterial != null) photoMaterial.TryLoadAutoPreset();
            UpdatePreview();
            RefreshEnabled();
        }
        catch (Exception e)
        {
            Report("JalnoNor could not read that image file. Details: " + e.Message, true);
        }
    }

    private void UpdatePreview()
    {
        if (preview != null)
        {
            // Clears the background when there is no photo so a stale image never shows.
            preview.style.backgroundImage = loadedPhoto != null
                ? new StyleBackground(loadedPhoto)
                : new StyleBackground(StyleKeyword.None);
        }

        if (photoNameLabel != null)
        {
            photoNameLabel.text = loadedPhoto != null
                ? loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")"
                : "No photo chosen.";
        }
    }

    private void RefreshEnabled()
    {
        if (applyBtn != null) applyBtn.SetEnabled(loadedPhoto != null);
    }

    // ----- Applying ----------------------------------------------------------

    private void Apply()
    {
        if (photoMaterial == null)
        {
            Report("PhotoPBR is not available in this session.", true);
            return;
        }

        // Apply is disabled without a photo. This covers a click that lands anyway.
        if (loadedPhoto == null) return;

        photoMaterial.sourcePhoto = loadedPhoto;
        // Set before Hide() so the close does not revert the repeats and seamless flag that are
        // about to be used.
        appliedThisSession = true;
        everApplied = true;
        // Saved explicitly because a drag may not have ended in a pointer release or key release
        // on the slider.
        SaveTiles();
        Hide();
        // Called after the dialog is closed, so the painting runs with no overlay open.
        photoMaterial.ApplyPhoto();
    }

    // ----- Cleanup -----------------------------------------------------------

    private void OnDestroy()
    {
        if (loadedPhoto != null) Destroy(loadedPhoto);
        loadedPhoto = null;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[PhotoMaterial] " + message);
        else Debug.Log("[PhotoMaterial] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
