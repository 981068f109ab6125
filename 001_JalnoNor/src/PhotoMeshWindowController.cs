/*
 * A MonoBehaviour builds, in code, a draggable UI Toolkit panel where the user picks or pastes a
 * photo, turns it, chooses a tessellation and an invert setting, and asks a PhotoMeshBuilder to
 * build a mesh from it. Initialize must run first: it builds the element tree, adds it under the
 * "app" element, hooks the launch button and subscribes to the builder's OnBuilt event. Loading,
 * rotating, resolution and invert changes push values into the builder and then call MarkDirty,
 * which clears builtWithCurrentSettings and refreshes buttons and notes. HandleBuilt sets that
 * flag again and closes the window. The userMoved, wantCenter and dragging flags decide whether
 * the window is centred when opened or stays where the user dragged it.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

public class PhotoMeshWindowController : MonoBehaviour
{
    public PhotoMeshBuilder meshBuilder;
    public StatusBarController statusBar;
    public ImageCacheManager imageCache; 
    /// <summary>
    /// The preview and the clipboard button both use this size, so they form two equal squares side
    /// by side in the photo row.
    /// </summary>
    public const int PhotoThumbSize = 84;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement window;
    VisualElement header;
    public Button closeBox;
    VisualElement preview;
    Button clipboardBtn;
    Label photoNameLabel;
    
    SegmentedControl resolutionSeg;
    
    Button rotateLeftBtn;
    Button rotateRightBtn;
    
    Button invertBtn;
    /// <summary>
    /// Mirrors meshBuilder.invertHeight. ToggleInvert writes it into the builder, and
    /// SyncFromBuilder reads it back from the builder.
    /// </summary>
    bool invertOn;
    
    Button generateBtn;
    Label statusNote;
    Label vertexNote;
    
    public UIThemeController theme;

    /// <summary>
    /// The texture for the current photo. LoadPhoto destroys the one it replaces and OnDestroy
    /// destroys the last one. While it is null, RefreshGenerate disables Generate and both rotate
    /// buttons.
    /// </summary>
    Texture2D loadedPhoto;
    /// <summary>
    /// The file behind loadedPhoto. After a rotation it points at the re-encoded cached PNG, but
    /// only if that save succeeded.
    /// </summary>
    string loadedPhotoPath;

    /// <summary>
    /// True only from a finished build (HandleBuilt) until the next change (MarkDirty). It only
    /// chooses which status note is shown.
    /// </summary>
    bool builtWithCurrentSettings;

    bool open, dragging;
    Vector2 dragOffset;
    /// <summary>
    /// Nothing here clears userMoved once a drag has set it, so later opens keep the dragged
    /// position. wantCenter stays set until CenterWindow actually manages to place the window.
    /// </summary>
    bool userMoved, wantCenter;
    
    public string GetLoadedPhotoPath() 
    { 
        // Gives an empty string instead of null while no photo has been loaded.
        return loadedPhotoPath ?? ""; 
    }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element has the "app" class. Centring and drag
        // clamping both measure against this element.
        appRoot = root.Q(null, "app") ?? root;

        // The true argument lets the search also find inactive theme objects.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        var launch = root.Q<Button>("photo-mesh-launch-btn");
        if (launch != null) launch.clicked += Toggle;

        BuildWindow();
        appRoot.Add(window);
        // The window starts hidden, and this call keeps its display style in step with the open
        // flag.
        SetOpen(false);

        // OnDestroy removes this subscription again.
        if (meshBuilder != null) meshBuilder.OnBuilt += HandleBuilt;
    }

    void OnDestroy()
    {
        if (meshBuilder != null) meshBuilder.OnBuilt -= HandleBuilt;
        if (loadedPhoto != null) Destroy(loadedPhoto);
        loadedPhoto = null;
    }

    public bool IsOpen()
    {
        return open;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // If layout has not resolved sizes yet, CenterWindow returns early and leaves
            // wantCenter set. The GeometryChangedEvent callback then retries once sizes exist.
            if (!userMoved) { wantCenter = true; CenterWindow(); }
            // Raises the window above its sibling panels inside appRoot.
            window.BringToFront();
            RefreshClipboardButton();
            RefreshGenerate();
        }
    }

    void BuildWindow()
    {
        // Detaches any earlier window, so a rebuild does not leave the old tree attached under
        // appRoot.
        if (window != null) window.RemoveFromHierarchy();
        window = new VisualElement();
        window.name = "photo-mesh-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 320;
        window.style.display = DisplayStyle.None;

        BuildHeader();

        VisualElement body = new VisualElement();
        body.style.marginLeft = 12; body.style.marginRight = 12;
        body.style.marginTop = 8; body.style.marginBottom = 10;
        window.Add(body);

        // Photo row: thumbnail plus the clipboard button.
        VisualElement photoRow = new VisualElement();
        photoRow.style.flexDirection = FlexDirection.Row;
        photoRow.style.marginBottom = 6;
        body.Add(photoRow);

        preview = new VisualElement();
        preview.AddToClassList("stamp-thumb");
        preview.style.width = PhotoThumbSize; preview.style.height = PhotoThumbSize;
        photoRow.Add(preview);

        // Copies the OS clipboard into a cached file, then loads it. The image
        // cache owns the copy: the clipboard changes whenever the player copies
        // something else, so the loaded photo must not depend on it.
        clipboardBtn = new Button(UseClipboardPhoto);
        clipboardBtn.tooltip = "Use the image on the clipboard";
        clipboardBtn.AddToClassList("tool-icon-btn");
        clipboardBtn.AddToClassList("paste-btn");
        clipboardBtn.style.width = PhotoThumbSize; clipboardBtn.style.height = PhotoThumbSize;
        clipboardBtn.style.marginLeft = 6; clipboardBtn.style.marginTop = 0;
        clipboardBtn.style.marginBottom = 0; clipboardBtn.style.marginRight = 0;
        clipboardBtn.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
            new Length(36, LengthUnit.Pixel), new Length(36, LengthUnit.Pixel)
        ));
        photoRow.Add(clipboardBtn);

        photoNameLabel = new Label("No photo chosen.");
        photoNameLabel.AddToClassList("tint-note");
        body.Add(photoNameLabel);

        // Rotation sits on its own row so it never crowds the photo preview in the narrow window.
        VisualElement rotateRow = new VisualElement();
        rotateRow.style.flexDirection = FlexDirection.Row;
        rotateRow.style.marginTop = 4;
        body.Add(rotateRow);
        
        rotateLeftBtn = new Button(() => RotatePhoto(false));
        rotateLeftBtn.text = "Rotate Left";
        rotateLeftBtn.tooltip = "Turn the photo a quarter turn anticlockwise";
        rotateLeftBtn.AddToClassList("tbtn"); rotateLeftBtn.AddToClassList("tbtn-edged");
        rotateLeftBtn.style.flexGrow = 1; rotateLeftBtn.style.marginTop = 0;
        rotateLeftBtn.style.marginBottom = 0; rotateLeftBtn.style.marginRight = 3;
        rotateRow.Add(rotateLeftBtn);

        rotateRightBtn = new Button(() => RotatePhoto(true));
        rotateRightBtn.text = "Rotate Right";
        rotateRightBtn.tooltip = "Turn the photo a quarter turn clockwise";
        rotateRightBtn.AddToClassList("tbtn"); rotateRightBtn.AddToClassList("tbtn-edged");
        rotateRightBtn.style.flexGrow = 1; rotateRightBtn.style.marginTop = 0;
        rotateRightBtn.style.marginBottom = 0; rotateRightBtn.style.marginLeft = 3;
        rotateRow.Add(rotateRightBtn);

        var chooseBtn = new Button(ChoosePhoto);
        chooseBtn.text = "Choose Photo...";
        chooseBtn.AddToClassList("tbtn"); chooseBtn.AddToClassList("tbtn-edged");
        chooseBtn.style.marginTop = 4;
        body.Add(chooseBtn);

        var resLbl = new Label("Resolution");
        resLbl.AddToClassList("mesh-section-label");
        resLbl.style.marginTop = 10;
        body.Add(resLbl);

        var resHost = new VisualElement();
        body.Add(resHost);
        resolutionSeg = new SegmentedControl(theme);
        // Option values are strings. For example, "512" parses to a tessellation of 512, and a
        // value that does not parse falls back to 256, the default option.
        resolutionSeg.onChange = value => 
        {
            if (meshBuilder != null) meshBuilder.tessellation = ParseInt(value, 256);
            MarkDirty();
        };
        resHost.Add(resolutionSeg.Build(new List<SegmentedControl.Option> {
            new SegmentedControl.Option {
                value = "128", label = "128", tooltip = "Fastest. Broad shapes only."
            },
            new SegmentedControl.Option {
                value = "256", label = "256", tooltip = "Balanced - about 65k vertices."
            },
            new SegmentedControl.Option {
                value = "512", label = "512", tooltip = "Detailed. About 260k vertices."
            },
            new SegmentedControl.Option {
                value = "1024", label = "1024", tooltip = "Very heavy - about a million vertices. Slow to build and to paint."
            }
        }, "256"));

        vertexNote = new Label("");
        vertexNote.AddToClassList("tint-note");
        body.Add(vertexNote);

        invertBtn = new Button(ToggleInvert);
        invertBtn.text = "Invert (light areas sink)";
        invertBtn.AddToClassList("tbtn"); invertBtn.AddToClassList("tbtn-edged");
        invertBtn.tooltip = "Off: bright areas rise toward you. On: bright areas sink away.";
        invertBtn.style.marginTop = 10;
        body.Add(invertBtn);
        // Called once here so the button starts in the off style, matching invertOn's default of
        // false.
        RefreshInvertButton();

        // No depth slider: Generate builds at a fixed 0.

        generateBtn = new Button(Generate);
        generateBtn.text = "Generate";
        generateBtn.AddToClassList("tbtn"); generateBtn.AddToClassList("tbtn-edged");
        generateBtn.style.marginTop = 12;
        body.Add(generateBtn);

        statusNote = new Label("Choose a photo to begin.");
        statusNote.AddToClassList("tint-note");
        statusNote.style.marginTop = 3;
        body.Add(statusNote);

        // GeometryChangedEvent fires after layout resolves sizes, so a centring request that was
        // deferred because a size was zero is completed here.
        window.RegisterCallback<GeometryChangedEvent>(evt => 
        {
            if (wantCenter) CenterWindow();
        });
    }

    void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // The close button only hides the window. The element tree and the loaded photo are kept
        // for the next open.
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the PhotoMesh window");
        header.Add(closeBox);

        var title = new Label("PhotoMesh");
        title.AddToClassList("mesh-panel-title");
        // The title and spacer ignore picking, so presses on them reach the header and can start a
        // drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);
    }

    void ChoosePhoto()
    {
        ExtensionFilter[] filters = ImageFileExtensions.Filters();

        string start = ImageDialogFolder.Start();
        // A cancelled dialog returns null or an empty list, and nothing changes. Only the first
        // picked item is used, and its Name is passed on as the file path.
        IList<ItemWithStream> picked = NativeDialogs.OpenFilePanel("Choose Photo", start, filters, false);
        if (picked == null || picked.Count == 0) return;
        if (!picked[0].HasData) return;

        LoadPhoto(picked[0].Name);
    }
    
    /// <summary>
    /// Copies the OS clipboard into the image cache, then loads the copy.
    /// </summary>
    public void UseClipboardPhoto()
    {
        // Checked first because the clipboard image must be written to a file before LoadPhoto can
        // read it.
        if (imageCache == null)
        {
            Report("JalnoNor cannot cache a pasted image right now.");
            return;
        }

        if (!CWClipboardBridge.HasImage())
        {
            Report("There is no image on the clipboard. Copy one first, then try again.");
            return;
        }

        byte[] pngBytes;
        if (!CWClipboardBridge.TryGetImagePng(out pngBytes) || pngBytes == null || pngBytes.Length == 0)
        {
            Report("JalnoNor could not read the image on the clipboard.");
            return;
        }

        // A null or empty path from SaveBytes is treated as a failed save.
        string cachedPath = imageCache.SaveBytes(pngBytes, "png");
        if (string.IsNullOrEmpty(cachedPath))
        {
            Report("JalnoNor could not save the pasted image.");
            return;
        }

        LoadPhoto(cachedPath);
    }

    /// <summary>
    /// Shows the clipboard button only when there is an image cache to paste into.
    /// </summary>
    void RefreshClipboardButton()
    {
        if (clipboardBtn == null) return;
        clipboardBtn.style.display = imageCache != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void LoadPhoto(string filePath)
    {
        // Missing or empty paths are reported through ImageLoadAlert.Failure, not through Report.
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not find that image file.");
            return;
        }

        try
        {
            Texture2D tex = ImageFileLoader.Load(filePath);
            if (tex == null)
            {
                ImageLoadAlert.Failure(filePath);
                return;
            }

            // Clamp stops edge pixels from wrapping around when sampled at the borders, and
            // bilinear filtering blends between neighbouring pixels.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // The old texture is destroyed only after the new one has loaded, so a failed load
            // leaves the previous photo and path in place.
            if (loadedPhoto != null) Destroy(loadedPhoto);
            loadedPhoto = tex;
            loadedPhotoPath = filePath;

            // Hand the photo to the builder so "Generate" doesn't need a second pick.
            if (meshBuilder != null)
            {
                meshBuilder.sourcePhoto = loadedPhoto;
                meshBuilder.TryLoadAutoPreset();

                // OnPhotoLoaded is raised only when a builder is assigned, and only after the
                // builder has received the new photo.
                if (OnPhotoLoaded != null) OnPhotoLoaded();
            }

            // The preview and the dirty state refresh only after loadedPhoto has been replaced.
            UpdatePreview();
            MarkDirty();
        }
        catch (Exception e)
        {
            ImageLoadAlert.Failure(filePath,
                "JalnoNor could not read that image file. Details: " + e.Message);
        }
    }
    
    void RotatePhoto(bool clockwise)
    {
        if (loadedPhoto == null) { Report("Choose a photo first."); return; }

        // Rotate90's result becomes the photo and is pushed to the builder again, so the next
        // Generate uses the turned image.
        loadedPhoto = TextureOrientation.Rotate90(loadedPhoto, clockwise);
        if (meshBuilder != null) meshBuilder.sourcePhoto = loadedPhoto;

        // Re-encode the turned photo to the cache so the stored path matches it.
        if (imageCache != null)
        {
            // If encoding or saving fails, loadedPhotoPath keeps the earlier path. The texture in
            // memory and the file on disk then differ, which the messages tell the user.
            try
            {
                byte[] png = loadedPhoto.EncodeToPNG();
                if (png != null && png.Length != 0)
                {
                    string cachedPath = imageCache.SaveBytes(png, "png");
                    if (!string.IsNullOrEmpty(cachedPath)) loadedPhotoPath = cachedPath;
                    else Report("The photo was turned, but it could not be saved - PhotoPBR will still see the original.");
                }
            }
            catch (Exception e)
            {
                Report("The photo was turned, but it could not be saved. PhotoPBR will still see the original. Details: " + e.Message);
            }
        }
        else
        {
            Report("The photo was turned, but with no image cache PhotoPBR will still see the original.");
        }

        UpdatePreview();
        MarkDirty();
    }
    
    /// <summary>
    /// LoadPhoto raises this event, and that includes pasted photos. RotatePhoto does not raise it.
    /// </summary>
    public event Action OnPhotoLoaded;
    
    /// <summary>
    /// Runs the same Generate as the button, including its silent return when there is no builder
    /// or no photo.
    /// </summary>
    public void GenerateWithCurrentSettings()
    {
        Generate();
    }
    
    /// <summary>
    /// Pull the builder's state into the panel so the window shows the
    /// builder's current resolution and invert setting.
    /// </summary>
    public void SyncFromBuilder()
    {
        if (meshBuilder == null) return;
        if (resolutionSeg != null) resolutionSeg.SetValue(meshBuilder.tessellation.ToString());
        // The button is restyled only when the builder's value differs from the panel's.
        if (invertOn != meshBuilder.invertHeight) { invertOn = meshBuilder.invertHeight; RefreshInvertButton(); }
    }

    void Generate()
    {
        // Returns without any message when either the builder or the photo is missing.
        if (meshBuilder == null || loadedPhoto == null) return;
        meshBuilder.sourcePhoto = loadedPhoto;
        // This path always builds flat.
        meshBuilder.displacement = 0f;
        // Completion comes back through the builder's OnBuilt event, which HandleBuilt handles.
        meshBuilder.Build();
    }

    void HandleBuilt()
    {
        // Because this listens to the builder's event, a build started anywhere else also marks
        // the panel as built and closes it.
        builtWithCurrentSettings = true;
        RefreshGenerate();
        SetOpen(false);
    }

    void ToggleInvert()
    {
        invertOn = !invertOn;
        if (meshBuilder != null) meshBuilder.invertHeight = invertOn;
        RefreshInvertButton();
        MarkDirty();
    }
    
    void RefreshInvertButton()
    {
        if (invertBtn == null) return;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        // Falls back to a fixed orange when no theme controller can be found.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        if (invertOn)
        {
            invertBtn.AddToClassList("accent-vivid-fg");
            invertBtn.style.color = accent;
            invertBtn.style.borderTopWidth = 1; invertBtn.style.borderRightWidth = 1;
            invertBtn.style.borderBottomWidth = 1; invertBtn.style.borderLeftWidth = 1;
            if (theme != null) theme.SetBorderColor(invertBtn, accent);
        }
        else
        {
            invertBtn.RemoveFromClassList("accent-vivid-fg");
            invertBtn.style.color = Color.white;
            // StyleKeyword.Null clears the inline border values so the stylesheet's borders apply
            // again. The text colour is set to white inline rather than cleared.
            invertBtn.style.borderTopWidth = StyleKeyword.Null;
            invertBtn.style.borderRightWidth = StyleKeyword.Null;
            invertBtn.style.borderBottomWidth = StyleKeyword.Null;
            invertBtn.style.borderLeftWidth = StyleKeyword.Null;
            invertBtn.style.borderTopColor = StyleKeyword.Null;
            invertBtn.style.borderRightColor = StyleKeyword.Null;
            invertBtn.style.borderBottomColor = StyleKeyword.Null;
            invertBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }
    
    void MarkDirty()
    {
        builtWithCurrentSettings = false;
        RefreshGenerate();
    }

    void RefreshGenerate()
    {
        bool hasPhoto = loadedPhoto != null;
        // Generate and both rotate buttons are usable only while a photo is loaded.
        if (generateBtn != null) generateBtn.SetEnabled(hasPhoto);
        if (rotateLeftBtn != null) rotateLeftBtn.SetEnabled(hasPhoto);
        if (rotateRightBtn != null) rotateRightBtn.SetEnabled(hasPhoto);

        if (statusNote != null)
        {
            if (!hasPhoto) statusNote.text = "Choose a photo to begin.";
            else if (builtWithCurrentSettings) statusNote.text = "Mesh generated. Generating again REPLACES it.";
            else statusNote.text = "Generating REPLACES the current model.";
        }

        if (vertexNote != null && meshBuilder != null)
        {
            int verts = meshBuilder.PredictedVertexCount();
            // Integer division truncates. A prediction of 66,049 shows "About 66k", and 999 shows
            // "About 0k". A prediction of zero or less hides the note.
            vertexNote.text = verts > 0 ? ("About " + (verts / 1000) + "k vertices.") : "";
        }
    }

    void UpdatePreview()
    {
        if (preview != null)
        {
            if (loadedPhoto != null) preview.style.backgroundImage = new StyleBackground(loadedPhoto);
            else preview.style.backgroundImage = StyleKeyword.None;
        }
        if (photoNameLabel != null)
        {
            // The label shows the texture's own name and pixel size, not the file path.
            photoNameLabel.text = loadedPhoto != null
                ? (loadedPhoto.name + "  (" + loadedPhoto.width + " x " + loadedPhoto.height + ")")
                : "No photo chosen.";
        }
    }
    
    static int ParseInt(string s, int fallback) { int v; return int.TryParse(s, out v) ? v : fallback; }

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Presses on the close button, or on its direct child, do not start a drag, so the click
        // still reaches the close button.
        if (target != null && ((target == closeBox) || (target.parent == closeBox))) return;
        dragging = true;
        userMoved = true;
        wantCenter = false;
        // The offset is the pointer position minus the window's top-left. With the window at
        // (100,50) and a press at (130,60), the offset is (30,10). A move to (230,160) then asks
        // for (200,150), which keeps the same grab point.
        dragOffset = (Vector2)evt.position - new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        // Capturing the pointer keeps move and up events coming here even when the pointer leaves
        // the header.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging) return;
        Vector2 next = (Vector2)evt.position - dragOffset;
        ClampInto(next.x, next.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging) return;
        dragging = false;
        header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void ClampInto(float left, float top)
    {
        if (appRoot == null || window == null) return;
        float w = appRoot.resolvedStyle.width;
        float h = appRoot.resolvedStyle.height;
        float ww = window.resolvedStyle.width;
        float wh = window.resolvedStyle.height;
        // Max(0, …) handles a window wider than the root. With w=300 and ww=320 the range becomes
        // 0..0, so left is pinned to 0.
        window.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, w - ww));
        window.style.top = Mathf.Clamp(top, 0f, Mathf.Max(0f, h - wh));
    }

    void CenterWindow()
    {
        if (appRoot == null || window == null) return;
        float w = appRoot.resolvedStyle.width;
        float h = appRoot.resolvedStyle.height;
        float ww = window.resolvedStyle.width;
        float wh = window.resolvedStyle.height;
        // Returns before clearing wantCenter, so the geometry callback can try again once layout
        // sizes are known.
        if (w <= 0f || h <= 0f || ww <= 0f || wh <= 0f) return;
        // With a 1280x720 root and a 320x400 window, left becomes 480 and top becomes 160.
        window.style.left = Mathf.Max(0f, (w - ww) * 0.5f);
        window.style.top = Mathf.Max(0f, (h - wh) * 0.5f);
        wantCenter = false;
    }

    void Report(string message)
    {
        // Each report is written both to the log with a "[PhotoMesh]" prefix and to the status bar
        // when one is assigned.
        Debug.LogWarning("[PhotoMesh] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
