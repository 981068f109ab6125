/*
 * Runs a floating UI Toolkit window that shows one image in a clipped frame with pan and zoom, and
 * turns clicks on it into two pairs of image-pixel points stored on an AlsavanMeasurement. Images
 * come from a native file dialog, which this component then owns and destroys, or from a dropdown
 * built from the photo-mesh builder's source photo and the open reference-image windows.
 * Initialize must run first: it builds the element tree, attaches it to the app root and
 * subscribes to the measurement's OnChanged, whose handler refreshes readouts and view while the
 * window is open. Pointer positions pass through LocalToPixel using the shared zoom and pan state,
 * go to the measurement by phase, and are drawn back through PixelToLocal on the mark canvas.
 */
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// The reference-image tool - a floating window for measuring a photo.
///
/// It picks a source image (any loaded reference image, or one chosen from disk), shows it framed with pan
/// and zoom, and lets the user mark two pairs of points on it. A click marks an end, the next click (or the
/// release of a drag) the other end.
///
/// Marking is per phase: "Mark Known Object" then "Mark Target Object".
///
/// The window lives on the app UIDocument and is shown and hidden with Toggle(). The source dropdown offers
/// the mesh's own photo first. Nothing here paints onto any mesh.
/// </summary>
public class AlsavanImageWindow : MonoBehaviour
{
    /// <summary>
    /// Holds the chosen image, both point pairs and the known length; every control here writes
    /// into it and reads back from it, and while it is unset the window shows no image and refuses
    /// marking.
    /// </summary>
    public AlsavanMeasurement measurement;
    public ReferenceImageController referenceImages;
    public PhotoMeshBuilder photoMeshBuilder;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// Size of the photo frame in UI units. The window is 24 wider to cover the body's 12-unit side
    /// margins; FitToHost and the resize grip change these values but never below the minimums.
    /// </summary>
    public float frameWidth = 576f;
    public float frameHeight = 400f;
    public float minFrameWidth = 300f;
    public float minFrameHeight = 200f;
    /// <summary>
    /// Upper zoom limit for the slider, the wheel and SetZoomCentered; zoom 1 is fit-to-frame and
    /// is the lower limit everywhere.
    /// </summary>
    public float maxZoom = 16f;

    /// <summary>
    /// Parallel lists filled by RebuildSources: index i of each describes the same dropdown entry,
    /// so the dropdown's index can be used on all three directly.
    /// </summary>
    List<Texture2D> sourceTextures = new List<Texture2D>();
    List<string> sourceNames = new List<string>();
    List<bool> sourceIsPhotoMesh = new List<bool>();

    /// <summary>
    /// zoom multiplies FitScale; panX and panY are the frame-local position of the image's top-left
    /// corner. Together they define the mapping in LocalToPixel and PixelToLocal, so each change to
    /// them is followed by ApplyView to keep image and marks in step.
    /// </summary>
    float zoom = 1f;
    float panX, panY;
    bool panning;
    Vector2 panStart;
    /// <summary>
    /// Pan drags record the pointer position and pan at press time and move relative to them;
    /// panPointer is the id of the panning pointer, -1 when none.
    /// </summary>
    Vector2 panStartPan;
    int panPointer = -1;

    int phase = -1;                           // -1 not marking, 0 known object, 1 target object
    /// <summary>
    /// awaitingSecond is set once the first point of a pair is stored and cleared when the second
    /// lands or the phase changes. pressLive marks a left press on the frame whose release has not
    /// yet been handled, so releases without a matching press are ignored.
    /// </summary>
    bool awaitingSecond;
    bool pressLive;
    Vector2 firstPixel;                       // where the first point of the pair was put
    /// <summary>
    /// Last pointer position in frame units, the loose end of the rubber band drawn while
    /// awaitingSecond.
    /// </summary>
    Vector2 hoverLocal;
    /// <summary>
    /// Set while PushKnownMm rewrites the millimeter field, so OnKnownMmTyped does not treat that
    /// write as user input.
    /// </summary>
    bool suppressMmEcho;

    bool open;
    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement window;
    VisualElement header;
    public Button closeBox;
    DarkDropdown sourceDrop;
    Label imageNameLabel;
    Button markKnownBtn, markTargetBtn;
    DarkDropdown knownDrop;
    TextField knownMmField;
    VisualElement frame, imageEl, markCanvas;
    Slider zoomSlider;
    Label knownReadout, targetReadout;
    /// <summary>
    /// A texture loaded from disk by ChooseImage. Only this one is destroyed by DropOwnedImage;
    /// textures picked from the dropdown belong to their own windows and are not destroyed here.
    /// </summary>
    Texture2D ownedImage;

    /// <summary>
    /// dragging and resizing track header drags and grip drags. userMoved, once set by either,
    /// stops SetOpen from re-centering the window; wantCenter asks for centering that may have to
    /// wait for layout.
    /// </summary>
    bool dragging, resizing;
    int resizePointer = -1;
    Vector2 dragOffset, resizeStart, resizeStartSize;
    bool userMoved;
    bool wantCenter;
    VisualElement resizeGrip;

    // ------------------------------------------------------------ public

    public void Initialize(UIDocument doc)
    {
        // Returns before building anything when the document has no root, so no window exists in
        // that case.
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }
        VisualElement root = uiDocument.rootVisualElement;
        // The window attaches to the element with class "app" when there is one, else to the root;
        // all sizing and clamping below measure against this host.
        appRoot = root.Q(null, "app") ?? root;

        // Find the theme here rather than letting every colour fall dark.
        if (theme == null)
        {
            // includeInactive true finds the theme even on an inactive object. This runs before
            // BuildWindow because both dropdowns copy the theme reference when they are made.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        BuildWindow();
        appRoot.Add(window);
        // Starts hidden, which also clears any marking phase.
        SetOpen(false);

        if (measurement != null)
        {
            // Paired with the unsubscribe in OnDestroy.
            measurement.OnChanged += HandleMeasurementChanged;
        }
    }

    /// <summary>
    /// Undoes Initialize: unsubscribes, closes any open dropdown popup and destroys a disk-loaded
    /// texture.
    /// </summary>
    void OnDestroy()
    {
        if (measurement != null)
        {
            measurement.OnChanged -= HandleMeasurementChanged;
        }
        if (sourceDrop != null)
        {
            sourceDrop.ClosePopup();
        }
        if (knownDrop != null)
        {
            knownDrop.ClosePopup();
        }
        DropOwnedImage();
    }

    public bool IsOpen()
    {
        return open;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// On close, marking stops so the next open starts with neither mark button lit. On open the
    /// steps run in order: cap the frame to the host, center unless the user has moved or resized
    /// the window, bring it forward, rebuild the source list, select the mesh photo only when the
    /// measurement has no image yet, then refresh every control.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (!open)
        {
            phase = -1;
            awaitingSecond = false;
            RefreshMarkButtons();
            return;
        }
        FitToHost();
        if (!userMoved)
        {
            // Right after display turns on, resolved sizes can still be zero, in which case
            // CenterWindow does nothing and leaves wantCenter set; the GeometryChangedEvent
            // handler in BuildWindow then tries again once layout has run.
            wantCenter = true;
            CenterWindow();
        }
        window.BringToFront();
        // Rebuilt on every open since reference images and the mesh may have changed while the
        // window was hidden.
        RebuildSources();
        // Open onto whatever the user is already looking at: his mesh's photo when it has one.
        if (measurement != null && measurement.image == null)
        {
            AutoPickPhotoMeshSource();
        }
        RefreshAll();
    }

    // --------------------------------------------------------- building window

    void BuildWindow()
    {
        // Drops any earlier window from the tree so a rebuild does not leave two copies attached.
        if (window != null)
        {
            window.RemoveFromHierarchy();
        }
        window = new VisualElement();
        window.name = "alsavan-image-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.display = DisplayStyle.None;

        // The header is added first so it sits above the body in the column.
        BuildHeader();

        VisualElement body = new VisualElement();
        body.style.marginLeft = 12f;
        body.style.marginRight = 12f;
        body.style.marginTop = 8f;
        body.style.marginBottom = 10f;
        window.Add(body);

        // image source row
        VisualElement srcRow = new VisualElement();
        srcRow.style.flexDirection = FlexDirection.Row;
        srcRow.style.alignItems = Align.Center;
        srcRow.style.marginBottom = 4f;
        body.Add(srcRow);

        Button chooseBtn = new Button(ChooseImage);
        chooseBtn.text = "Choose Image...";
        chooseBtn.tooltip = "Load a photo from disk to measure.";
        chooseBtn.AddToClassList("tbtn");
        chooseBtn.AddToClassList("tbtn-edged");
        chooseBtn.style.marginRight = 8f;
        srcRow.Add(chooseBtn);

        sourceDrop = new DarkDropdown();
        sourceDrop.name = "alsavan-source-dropdown";
        sourceDrop.placeholder = "Or pick a loaded image";
        sourceDrop.theme = theme;
        sourceDrop.style.minWidth = 220f;
        sourceDrop.style.flexGrow = 1f;
        // Picking an entry loads it through OnSourcePicked.
        sourceDrop.onIndexChanged += OnSourcePicked;
        srcRow.Add(sourceDrop);

        imageNameLabel = new Label("No image chosen.");
        imageNameLabel.AddToClassList("tint-note");
        body.Add(imageNameLabel);

        // known object - a list of every standard object's real length, plus a box for your own number.
        // Picking a name fills the box in; typing your own number makes it a custom length.
        VisualElement knownRow = new VisualElement();
        knownRow.style.flexDirection = FlexDirection.Row;
        knownRow.style.alignItems = Align.Center;
        knownRow.style.marginTop = 8f;
        body.Add(knownRow);

        Label knownLabel = new Label("Known object:");
        knownLabel.pickingMode = PickingMode.Ignore;
        knownLabel.style.color = new Color(0.86f, 0.9f, 0.93f, 1f);
        knownLabel.style.marginRight = 8f;
        knownRow.Add(knownLabel);

        knownDrop = new DarkDropdown();
        knownDrop.name = "alsavan-known-dropdown";
        knownDrop.placeholder = "Custom length";
        knownDrop.theme = theme;
        knownDrop.style.minWidth = 220f;
        knownDrop.style.marginRight = 8f;
        // Dropdown positions are passed straight to measurement.SetKnownObject, and RefreshAll
        // selects measurement.knownObjectIndex, so the list order is the index order the
        // measurement uses.
        List<string> labels = AlsavanKnownObjects.Labels();
        knownDrop.SetChoices(labels);
        knownDrop.onIndexChanged += OnKnownObjectPicked;
        knownRow.Add(knownDrop);

        knownMmField = new TextField();
        knownMmField.name = "alsavan-known-mm";
        // Delayed, so the value is committed only on Enter or focus loss; typing 2 on the way to
        // 24 does not first set a 2 mm length.
        knownMmField.isDelayed = true;
        knownMmField.tooltip = "The known object's real length in millimeters. Picking from the list fills " +
                               "it; typing your own makes it a custom length.";
        ToolbarNumberField.Apply(knownMmField);
        knownMmField.style.width = 70f;
        knownMmField.RegisterValueChangedCallback(OnKnownMmTyped);
        knownRow.Add(knownMmField);

        Label mmLabel = new Label("mm");
        mmLabel.pickingMode = PickingMode.Ignore;
        mmLabel.style.color = new Color(0.86f, 0.9f, 0.93f, 1f);
        mmLabel.style.marginLeft = 4f;
        knownRow.Add(mmLabel);

        // mark buttons
        VisualElement markRow = new VisualElement();
        markRow.style.flexDirection = FlexDirection.Row;
        markRow.style.marginTop = 8f;
        markRow.style.marginBottom = 6f;
        body.Add(markRow);

        // Both buttons go through TogglePhase, so pressing the lit button again turns marking off.
        markKnownBtn = new Button(delegate { TogglePhase(0); });
        markKnownBtn.text = "Mark Known Object";
        markKnownBtn.tooltip = "Then click the two ends of the known object in the photo - straight across a" +
                               " coin, along a card's long edge. Click one end and drag to the other, or" +
                               " click each end.";
        markKnownBtn.AddToClassList("tbtn");
        markKnownBtn.AddToClassList("tbtn-edged");
        markKnownBtn.style.flexGrow = 1f;
        markKnownBtn.style.marginRight = 3f;
        markRow.Add(markKnownBtn);

        markTargetBtn = new Button(delegate { TogglePhase(1); });
        markTargetBtn.text = "Mark Target Object";
        markTargetBtn.tooltip = "Then click the two ends of the object you are printing - the same two spots" +
                                " you will pick on the model.";
        markTargetBtn.AddToClassList("tbtn");
        markTargetBtn.AddToClassList("tbtn-edged");
        markTargetBtn.style.flexGrow = 1f;
        markTargetBtn.style.marginLeft = 3f;
        markRow.Add(markTargetBtn);

        // the photo itself
        frame = new VisualElement();
        frame.name = "alsavan-photo-frame";
        frame.style.overflow = Overflow.Hidden;
        frame.style.backgroundColor = new Color(0.03f, 0.04f, 0.06f, 1f);
        Color frameEdge = new Color(1f, 1f, 1f, 0.14f);
        frame.style.borderTopWidth = frame.style.borderBottomWidth = frame.style.borderLeftWidth =
                                     frame.style.borderRightWidth = 1f;
        frame.style.borderTopColor = frame.style.borderBottomColor = frame.style.borderLeftColor =
                                     frame.style.borderRightColor = frameEdge;
        body.Add(frame);

        imageEl = new VisualElement();
        // Ignoring picking here and on markCanvas makes the frame the event target, so
        // evt.localPosition in the handlers is frame-local, the same space panX and panY use.
        imageEl.pickingMode = PickingMode.Ignore;
        imageEl.style.position = Position.Absolute;
        frame.Add(imageEl);

        markCanvas = new VisualElement();
        markCanvas.pickingMode = PickingMode.Ignore;
        markCanvas.style.position = Position.Absolute;
        markCanvas.style.left = 0f;
        markCanvas.style.top = 0f;
        markCanvas.style.right = 0f;
        markCanvas.style.bottom = 0f;
        // markCanvas covers the whole frame above the image and redraws the marks whenever
        // MarkDirtyRepaint is called on it.
        markCanvas.generateVisualContent += DrawMarks;
        frame.Add(markCanvas);

        // The left-press and pan handlers capture the pointer, so a drag that leaves the frame
        // still ends in OnFrameUp.
        frame.RegisterCallback<PointerDownEvent>(OnFrameDown);
        frame.RegisterCallback<PointerMoveEvent>(OnFrameMove);
        frame.RegisterCallback<PointerUpEvent>(OnFrameUp);
        frame.RegisterCallback<WheelEvent>(OnFrameWheel);

        // zoom
        VisualElement zoomRow = new VisualElement();
        zoomRow.style.flexDirection = FlexDirection.Row;
        zoomRow.style.alignItems = Align.Center;
        zoomRow.style.marginTop = 6f;
        body.Add(zoomRow);

        Label zoomLabel = new Label("Zoom");
        zoomLabel.pickingMode = PickingMode.Ignore;
        zoomLabel.style.color = new Color(0.86f, 0.9f, 0.93f, 1f);
        zoomLabel.style.marginRight = 8f;
        zoomRow.Add(zoomLabel);

        zoomSlider = new Slider(1f, maxZoom);
        zoomSlider.value = 1f;
        zoomSlider.tooltip = "Magnification, from fit-to-frame (1) to " + ((int)maxZoom) + "x. The wheel over " +
                             "the photo zooms about the cursor. Right-drag pans.";
        zoomSlider.style.flexGrow = 1f;
        // The slider zooms about the frame's center. SetZoomAbout writes the slider back with
        // SetValueWithoutNotify, so this callback does not fire again.
        zoomSlider.RegisterValueChangedCallback(evt => SetZoomCentered(evt.newValue));
        zoomRow.Add(zoomSlider);

        // readouts
        knownReadout = new Label("");
        knownReadout.AddToClassList("tint-note");
        knownReadout.style.marginTop = 6f;
        body.Add(knownReadout);

        targetReadout = new Label("");
        targetReadout.AddToClassList("tint-note");
        body.Add(targetReadout);

        // resize grip
        resizeGrip = new VisualElement();
        resizeGrip.name = "alsavan-window-resize";
        resizeGrip.AddToClassList("ref-window-resize");
        resizeGrip.tooltip = "Drag to resize the window";
        resizeGrip.RegisterCallback<PointerDownEvent>(OnResizeDown);
        resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizeMove);
        resizeGrip.RegisterCallback<PointerUpEvent>(OnResizeUp);
        window.Add(resizeGrip);

        // Applies the starting frame size before the first layout.
        ApplyWindowSize();

        // Runs after each layout pass: retries a pending center and reapplies the image placement.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter)
            {
                CenterWindow();
            }
            ApplyView();
        });
    }

    /// <summary>
    /// Sets only widths and the frame height; the window's height follows its content.
    /// </summary>
    void ApplyWindowSize()
    {
        if (window != null)
        {
            window.style.width = frameWidth + 24f;
        }
        if (frame != null)
        {
            frame.style.width = frameWidth;
            frame.style.height = frameHeight;
        }
    }

    /// <summary>
    /// Caps the frame to what the host can show - called on open.
    /// </summary>
    void FitToHost()
    {
        if (appRoot == null)
        {
            return;
        }
        float hostW = appRoot.resolvedStyle.width;
        float hostH = appRoot.resolvedStyle.height;
        if (hostW <= 0f || hostH <= 0f)
        {
            return;
        }
        // Reserves 64 units across and 280 down for the rest of the window. Example: host 800 x
        // 600 and frame 576 x 400 give room 736 x 320, so the frame becomes 576 x 320. Because the
        // current size is the clamp's input, the frame never grows past it here unless it was
        // below the minimum; a host smaller than the minimum still leaves the minimum size.
        float availW = hostW - 24f - 40f;
        float availH = hostH - 260f - 20f;
        float newW = Mathf.Clamp(frameWidth, minFrameWidth, Mathf.Max(minFrameWidth, availW));
        float newH = Mathf.Clamp(frameHeight, minFrameHeight, Mathf.Max(minFrameHeight, availH));
        if (newW != frameWidth || newH != frameHeight)
        {
            frameWidth = newW;
            frameHeight = newH;
            ApplyWindowSize();
            // Pan is re-clamped and the view reapplied because the fit scale depends on the frame
            // size.
            ClampPan();
            ApplyView();
        }
    }

    // --------------------------------------------------------- resize grip

    void OnResizeDown(PointerDownEvent evt)
    {
        // Only the left button resizes. The press size and position are kept so moves resize
        // relative to them, and the pointer is captured so dragging past the grip keeps working.
        if (evt.button != 0)
        {
            return;
        }
        resizing = true;
        resizePointer = evt.pointerId;
        resizeStart = evt.position;
        resizeStartSize = new Vector2(frameWidth, frameHeight);
        // Resizing counts as the user placing the window, so later opens keep its position.
        userMoved = true;
        wantCenter = false;
        resizeGrip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnResizeMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointer)
        {
            return;
        }
        // Size is the press size plus the pointer's travel, capped so the window stays inside the
        // host from its current left and top, using the same 24 and 260 reserves. Example: from
        // 576 x 400, dragging 50 right and 30 up gives 626 x 370 when the host has room.
        Vector2 delta = (Vector2)evt.position - resizeStart;
        float maxW = minFrameWidth;
        float maxH = minFrameHeight;
        if (appRoot != null && window != null)
        {
            maxW = Mathf.Max(minFrameWidth, appRoot.resolvedStyle.width - window.resolvedStyle.left - 24f);
            maxH = Mathf.Max(minFrameHeight, appRoot.resolvedStyle.height - window.resolvedStyle.top - 260f);
        }
        frameWidth = Mathf.Clamp(resizeStartSize.x + delta.x, minFrameWidth, maxW);
        frameHeight = Mathf.Clamp(resizeStartSize.y + delta.y, minFrameHeight, maxH);
        ApplyWindowSize();
        ClampPan();
        ApplyView();
        evt.StopPropagation();
    }

    /// <summary>
    /// Ends only the resize begun by the same pointer.
    /// </summary>
    void OnResizeUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointer)
        {
            return;
        }
        resizing = false;
        resizePointer = -1;
        resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Builds the header with close button and title; presses on the rest of it drag the window.
    /// closeBox is kept in a field so OnHeaderDown can tell a close press from a drag.
    /// </summary>
    void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(
            () => SetOpen(false),
            "Close the Alsavan measure window");
        header.Add(closeBox);

        Label title = new Label("Alsavan Adeptus");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);
    }

    // ------------------------------------------------------------ image choice

    void ChooseImage()
    {
        // Opens a single-file native dialog at ImageDialogFolder.Start with the image filters; a
        // cancel, an empty result or an entry without data returns with nothing changed.
        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        string initialDir = ImageDialogFolder.Start();
        IList<ItemWithStream> result = NativeDialogs.OpenFilePanel("Choose Image to Measure", initialDir, filters, false);
        if (result == null || result.Count == 0 || !result[0].HasData)
        {
            return;
        }
        string path = result[0].Name;
        // The entry's Name is used as the file path; on a failed load an alert names the path and
        // the current image stays.
        Texture2D tex = ImageFileLoader.Load(path);
        if (tex == null)
        {
            ImageLoadAlert.Failure(path);
            return;
        }
        // Clamp keeps the edges from wrapping when the image is scaled; bilinear smooths it when
        // zoomed.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        // The previous disk texture is destroyed before the new one takes its place, so at most
        // one owned texture exists.
        DropOwnedImage();
        ownedImage = tex;
        if (measurement != null)
        {
            measurement.SetImage(tex, Path.GetFileName(path), false);
        }
        if (sourceDrop != null)
        {
            // A disk image is not in the dropdown, so its selection is cleared; OnSourcePicked
            // ignores negative indexes, so this cannot load anything.
            sourceDrop.SetIndex(-1);
        }
        // Every new image starts at zoom 1, centered.
        ResetView();
        RefreshAll();
    }

    /// <summary>
    /// The dropdown lists the mesh's own photo first (when it has one), then the loaded reference images.
    /// </summary>
    public void RebuildSources()
    {
        sourceTextures.Clear();
        sourceNames.Clear();
        sourceIsPhotoMesh.Clear();

        // The mesh photo is listed only when the builder has a mesh with a source photo and its
        // last root is the measurement's current root, so a photo from another mesh is left out.
        // When listed it is always entry 0.
        if (photoMeshBuilder != null && photoMeshBuilder.HasMesh() && photoMeshBuilder.sourcePhoto != null &&
            measurement != null && photoMeshBuilder.GetLastRoot() == measurement.CurrentRoot())
        {
            string nm = "PhotoMesh photo";
            if (photoMeshWindow != null)
            {
                // The file name is appended when the photo-mesh window reports a loaded path.
                string p = photoMeshWindow.GetLoadedPhotoPath();
                if (!string.IsNullOrEmpty(p))
                {
                    nm = "PhotoMesh photo (" + Path.GetFileName(p) + ")";
                }
            }
            sourceTextures.Add(photoMeshBuilder.sourcePhoto);
            sourceNames.Add(nm);
            sourceIsPhotoMesh.Add(true);
        }

        if (referenceImages != null && referenceImages.windows != null)
        {
            for (int i = 0; i < referenceImages.windows.Count; i++)
            {
                ReferenceImageWindow w = referenceImages.windows[i];
                // Windows that are gone or hold no texture are skipped, so list indexes need not
                // match window indexes.
                if (w == null || w.texture == null)
                {
                    continue;
                }
                sourceTextures.Add(w.texture);
                sourceNames.Add(w.texture.name);
                sourceIsPhotoMesh.Add(false);
            }
        }

        if (sourceDrop != null)
        {
            // A new list is handed over, so later Clear calls on sourceNames do not touch what the
            // dropdown holds.
            sourceDrop.SetChoices(new List<string>(sourceNames));
            sourceDrop.placeholder = sourceNames.Count > 0 ? "Or pick a loaded image" : "No loaded images";
            // Selects the entry whose texture is the measurement's current image, by reference; -1
            // leaves the placeholder showing, as after a disk load.
            int cur = -1;
            if (measurement != null)
            {
                for (int i = 0; i < sourceTextures.Count; i++)
                {
                    if (sourceTextures[i] == measurement.image)
                    {
                        cur = i;
                        break;
                    }
                }
            }
            sourceDrop.SetIndex(cur);
        }
    }

    /// <summary>
    /// Out-of-range indexes, including -1 from a cleared selection, are ignored.
    /// </summary>
    void OnSourcePicked(int index)
    {
        if (index < 0 || index >= sourceTextures.Count)
        {
            return;
        }
        Texture2D tex = sourceTextures[index];
        // A destroyed texture compares equal to null in Unity; the list is rebuilt so the entry
        // disappears.
        if (tex == null)
        {
            RebuildSources();
            return;
        }
        // The picked texture belongs to another owner, so only a prior disk texture is destroyed;
        // the entry's photo-mesh flag goes with it to SetImage.
        DropOwnedImage();
        if (measurement != null)
        {
            measurement.SetImage(tex, sourceNames[index], sourceIsPhotoMesh[index]);
        }
        ResetView();
        RefreshAll();
    }

    /// <summary>
    /// Opens the window onto the mesh's own photo when one exists - the normal arrival path, since the
    /// window is opened to measure what the user is generating.
    /// </summary>
    void AutoPickPhotoMeshSource()
    {
        // Selects the first photo-mesh entry, which RebuildSources can only place at index 0, and
        // loads it as if picked; does nothing when there is none.
        for (int i = 0; i < sourceIsPhotoMesh.Count; i++)
        {
            if (sourceIsPhotoMesh[i])
            {
                if (sourceDrop != null)
                {
                    sourceDrop.SetIndex(i);
                }
                OnSourcePicked(i);
                return;
            }
        }
    }

    /// <summary>
    /// Object.Destroy frees the texture at the end of the frame; the field is cleared either way.
    /// </summary>
    void DropOwnedImage()
    {
        if (ownedImage != null)
        {
            UnityEngine.Object.Destroy(ownedImage);
        }
        ownedImage = null;
    }

    // ------------------------------------------------------------ known object

    void OnKnownObjectPicked(int index)
    {
        // The measurement sets the length from the picked object, then the field is rewritten to
        // show it.
        if (measurement == null)
        {
            return;
        }
        measurement.SetKnownObject(index);
        PushKnownMm();
    }

    void OnKnownMmTyped(ChangeEvent<string> e)
    {
        if (suppressMmEcho || measurement == null)
        {
            return;
        }
        float value;
        // Text that does not parse, or a value not above zero (NaN included, since its comparison
        // fails), puts the current length back into the field. float.TryParse reads the current
        // culture's number format.
        if (!float.TryParse(e.newValue, out value) || !(value > 0f))
        {
            PushKnownMm();
            return;
        }
        // A typed length becomes a custom one, so the dropdown drops its selection.
        measurement.SetCustomLengthMm(value);
        if (knownDrop != null)
        {
            knownDrop.SetIndex(-1);
        }
        PushKnownMm();
    }

    void PushKnownMm()
    {
        if (knownMmField == null || measurement == null)
        {
            return;
        }
        suppressMmEcho = true;
        // Shows at most two decimals: 25 appears as "25", 21.25 as "21.25", 23.456 as "23.46".
        knownMmField.SetValueWithoutNotify(measurement.knownLengthMm.ToString("0.##"));
        suppressMmEcho = false;
    }

    // ------------------------------------------------------------ marking

    /// <summary>
    /// Turns point marking for one phase on or off. The match button stays lit while its phase is open.
    /// </summary>
    public void TogglePhase(int which)
    {
        // Without an image, marking is refused with a message.
        if (measurement == null || measurement.image == null)
        {
            Report("Choose an image first.");
            return;
        }
        if (phase == which)
        {
            phase = -1;
        }
        else
        {
            phase = which;
        }
        // Every toggle abandons a half-placed pair: awaitingSecond and pressLive clear, though a
        // first point already stored in the measurement stays there.
        awaitingSecond = false;
        pressLive = false;
        RefreshMarkButtons();
        // A status hint appears only when a phase turns on.
        if (statusBar != null && phase >= 0)
        {
            statusBar.SetStatus(phase == 0
                ? "Alsavan: click the two ends of the known object in the photo."
                : "Alsavan: click the two ends of the target object in the photo.");
        }
    }

    /// <summary>
    /// The lit button always matches phase; at -1 both are dark.
    /// </summary>
    void RefreshMarkButtons()
    {
        SetToggleLook(markKnownBtn, phase == 0);
        SetToggleLook(markTargetBtn, phase == 1);
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        // Nothing reacts until the measurement's image is alive.
        if (measurement == null || !measurement.ImageAlive())
        {
            return;
        }
        // right / middle drag pans
        if (evt.button == 1 || evt.button == 2)
        {
            // Panning works in any phase and moves relative to the press position and pan.
            panning = true;
            panPointer = evt.pointerId;
            panStart = evt.localPosition;
            panStartPan = new Vector2(panX, panY);
            frame.CapturePointer(evt.pointerId);
            evt.StopPropagation();
            return;
        }
        if (evt.button != 0)
        {
            return;
        }
        // A left click with no phase open only reports how to start.
        if (phase < 0)
        {
            Report("Press Mark Known Object or Mark Target Object first.");
            return;
        }
        // LocalToPixel clamps to the image, so a click on the dark border lands on the nearest
        // edge.
        Vector2 pixel = LocalToPixel(evt.localPosition);
        // The first press of a pair stores point 0 at once. A press while awaitingSecond
        // (click-click mode) only arms the release, which places point 1 in OnFrameUp.
        if (!awaitingSecond)
        {
            firstPixel = pixel;
            SetPoint(0, pixel);
            awaitingSecond = true;
            pressLive = true;                 // a release over the first point still keeps it
        }
        else
        {
            pressLive = true;
        }
        hoverLocal = evt.localPosition;
        // Captured so the release arrives here even outside the frame.
        frame.CapturePointer(evt.pointerId);
        markCanvas.MarkDirtyRepaint();
        evt.StopPropagation();
    }

    /// <summary>
    /// During a pan the new pan is the press pan plus the pointer's travel, then clamped. Otherwise
    /// the hover position is kept and the rubber band redrawn only while a second point is pending.
    /// </summary>
    void OnFrameMove(PointerMoveEvent evt)
    {
        if (panning && evt.pointerId == panPointer)
        {
            Vector2 d = (Vector2)evt.localPosition - panStart;
            panX = panStartPan.x + d.x;
            panY = panStartPan.y + d.y;
            ClampPan();
            ApplyView();
            evt.StopPropagation();
            return;
        }
        hoverLocal = evt.localPosition;
        if (awaitingSecond)
        {
            markCanvas.MarkDirtyRepaint();
        }
    }

    void OnFrameUp(PointerUpEvent evt)
    {
        if (panning && evt.pointerId == panPointer)
        {
            panning = false;
            panPointer = -1;
            frame.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
            return;
        }
        // Only a left release that follows a left press on the frame goes on.
        if (evt.button != 0 || !pressLive)
        {
            return;
        }
        pressLive = false;
        frame.ReleasePointer(evt.pointerId);
        Vector2 pixel = LocalToPixel(evt.localPosition);
        // The release sets point 1 only if it is more than 4 frame units from where the first
        // point now shows. A click released in place keeps waiting, so clicking A then B works as
        // well as dragging A to B. The 4 units are measured on screen, so they cover fewer image
        // pixels as zoom grows.
        if (awaitingSecond && Vector2.Distance(PixelToLocal(firstPixel), evt.localPosition) > 4f)
        {
            SetPoint(1, pixel);               // a real drag reads as click-then-drag-then-release
            awaitingSecond = false;
            // Both points in: the phase is done, so the match button stops being pressed and the next
            // marking starts clean. Press again to mark the other phase.
            int finished = phase;
            // A completed pair closes the phase; the other phase needs its own button press.
            phase = -1;
            RefreshMarkButtons();
            if (statusBar != null)
            {
                statusBar.SetStatus(finished == 0 ? "Alsavan: known object marked." : "Alsavan: target object marked.");
            }
        }
        markCanvas.MarkDirtyRepaint();
        evt.StopPropagation();
    }

    void OnFrameWheel(WheelEvent evt)
    {
        if (measurement == null || !measurement.ImageAlive())
        {
            return;
        }
        // Wheel up (negative delta) multiplies zoom by 1.15 and wheel down divides by it, clamped
        // to 1..maxZoom and anchored at the cursor. Example: from zoom 1, two steps in give 1.15
        // then 1.3225.
        float factor = evt.delta.y < 0f ? 1.15f : 1f / 1.15f;
        SetZoomAbout(Mathf.Clamp(zoom * factor, 1f, maxZoom), evt.localMousePosition);
        evt.StopPropagation();
    }

    /// <summary>
    /// Point index 0 or 1 goes to the known pair in phase 0 and to the target pair in phase 1; with
    /// no phase nothing is stored.
    /// </summary>
    void SetPoint(int index, Vector2 px)
    {
        if (measurement == null)
        {
            return;
        }
        if (phase == 0)
        {
            measurement.SetRefPoint(index, px);
        }
        else if (phase == 1)
        {
            measurement.SetObjPoint(index, px);
        }
    }

    // ------------------------------------------------------------ view: pan / zoom

    /// <summary>
    /// The scale that fits the image inside the frame at zoom 1.
    /// </summary>
    float FitScale()
    {
        if (measurement == null || !measurement.ImageAlive())
        {
            return 1f;
        }
        // The smaller ratio makes the whole image fit. Example: 4000 x 3000 in 576 x 400 gives
        // min(0.144, 0.1333) = 0.1333, so the image shows as 533 x 400.
        float w = measurement.image.width;
        float h = measurement.image.height;
        if (w <= 0f || h <= 0f)
        {
            return 1f;
        }
        return Mathf.Min(frameWidth / w, frameHeight / h);
    }

    /// <summary>
    /// Frame units per image pixel at the current zoom.
    /// </summary>
    float Scale()
    {
        return FitScale() * zoom;
    }

    Vector2 LocalToPixel(Vector2 local)
    {
        float s = Scale();
        if (s <= 0f || measurement == null || !measurement.ImageAlive())
        {
            return Vector2.zero;
        }
        // Inverse of PixelToLocal, then clamped to 0..width and 0..height, so a point can sit
        // exactly on the far edge. Without an image or with a zero scale it returns the origin.
        float x = (local.x - panX) / s;
        float y = (local.y - panY) / s;
        float cx = Mathf.Clamp(x, 0f, measurement.image.width);
        float cy = Mathf.Clamp(y, 0f, measurement.image.height);
        return new Vector2(cx, cy);
    }

    /// <summary>
    /// No clamping; marks that fall outside the frame are clipped by its hidden overflow.
    /// </summary>
    Vector2 PixelToLocal(Vector2 pixel)
    {
        float s = Scale();
        return new Vector2(pixel.x * s + panX, pixel.y * s + panY);
    }

    /// <summary>
    /// The slider is written without notify so SetZoomCentered does not run against the old pan.
    /// </summary>
    public void ResetView()
    {
        zoom = 1f;
        if (zoomSlider != null)
        {
            zoomSlider.SetValueWithoutNotify(1f);
        }
        CenterImage();
        ApplyView();
    }

    void CenterImage()
    {
        if (measurement == null || !measurement.ImageAlive())
        {
            panX = panY = 0f;
            return;
        }
        float s = Scale();
        // Centers the scaled image. With the 4000 x 3000 example at zoom 1, panX = (576 - 533.3) /
        // 2 ≈ 21.3 and panY = 0.
        panX = (frameWidth - measurement.image.width * s) * 0.5f;
        panY = (frameHeight - measurement.image.height * s) * 0.5f;
    }

    void SetZoomCentered(float newZoom)
    {
        SetZoomAbout(Mathf.Clamp(newZoom, 1f, maxZoom), new Vector2(frameWidth * 0.5f, frameHeight * 0.5f));
    }

    /// <summary>
    /// Zooms while keeping the image point under <paramref name="anchor"/> (frame-local) in place.
    /// </summary>
    void SetZoomAbout(float newZoom, Vector2 anchor)
    {
        float oldScale = Scale();
        // imagePoint is the image pixel under the anchor before zooming; the new pan puts it back
        // under the anchor. Example at scale 0.1333, pan (21.3, 0), anchor (288, 200): imagePoint
        // is (2000, 1500); at zoom 2 the scale is 0.2667 and the pan becomes (-245.3, -200).
        Vector2 imagePoint = oldScale > 0f ? new Vector2((anchor.x - panX) / oldScale, (anchor.y - panY) / oldScale) : Vector2.zero;
        zoom = newZoom;
        if (zoomSlider != null)
        {
            zoomSlider.SetValueWithoutNotify(zoom);
        }
        float newScale = Scale();
        panX = anchor.x - imagePoint.x * newScale;
        panY = anchor.y - imagePoint.y * newScale;
        // Clamping can shift the anchored point when keeping it would push the image too far out
        // of the frame.
        ClampPan();
        ApplyView();
    }

    /// <summary>
    /// Keeps most of the photo on screen - panning off into grey space is never useful.
    /// </summary>
    void ClampPan()
    {
        if (measurement == null || !measurement.ImageAlive())
        {
            return;
        }
        float s = Scale();
        float w = measurement.image.width * s;
        float h = measurement.image.height * s;
        float margin = 48f;
        // At least 48 units of the scaled image stay inside the frame on each axis: panX ranges
        // from 48 minus the image width up to the frame width minus 48.
        panX = Mathf.Clamp(panX, margin - w, frameWidth - margin);
        panY = Mathf.Clamp(panY, margin - h, frameHeight - margin);
    }

    void ApplyView()
    {
        if (imageEl == null)
        {
            return;
        }
        // Without an image the background is cleared and the element collapsed. Otherwise the
        // element sits at the pan, sized to image size times Scale, and the marks repaint because
        // they use the same mapping.
        if (measurement == null || !measurement.ImageAlive())
        {
            imageEl.style.backgroundImage = StyleKeyword.None;
            imageEl.style.width = 0f;
            imageEl.style.height = 0f;
            markCanvas.MarkDirtyRepaint();
            return;
        }
        float s = Scale();
        imageEl.style.backgroundImage = new StyleBackground(measurement.image);
        imageEl.style.left = panX;
        imageEl.style.top = panY;
        imageEl.style.width = measurement.image.width * s;
        imageEl.style.height = measurement.image.height * s;
        markCanvas.MarkDirtyRepaint();
    }

    // ------------------------------------------------------------ point drawing

    void DrawMarks(MeshGenerationContext ctx)
    {
        if (measurement == null || !measurement.ImageAlive())
        {
            return;
        }
        Painter2D p = ctx.painter2D;
        // The known pair uses the theme's vivid accent, with a fixed fallback; the target pair
        // always uses a fixed colour.
        Color known = theme != null ? theme.GetAccentVivid() : new Color(0.18f, 0.9f, 0.79f, 1f);
        Color target = new Color(1f, 0.81f, 0.42f, 1f);

        // live rubber band for the first point while the second is being placed
        if (awaitingSecond && phase >= 0)
        {
            // Rubber band from the first point to the pointer, in the phase's colour at 0.6 alpha.
            Color band = phase == 0 ? known : target;
            p.strokeColor = new Color(band.r, band.g, band.b, 0.6f);
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.MoveTo(PixelToLocal(firstPixel));
            p.LineTo(hoverLocal);
            p.Stroke();
        }

        // Stored points are image pixels, converted on each repaint so they follow pan and zoom.
        DrawPair(p, measurement.hasRefA, measurement.hasRefB, measurement.refA, measurement.refB, known);
        DrawPair(p, measurement.hasObjA, measurement.hasObjB, measurement.objA, measurement.objB, target);
    }

    /// <summary>
    /// Draws a line only when both ends exist; each existing end gets a dot.
    /// </summary>
    void DrawPair(Painter2D p, bool hasA, bool hasB, Vector2 a, Vector2 b, Color color)
    {
        if (hasA && hasB)
        {
            p.strokeColor = color;
            p.lineWidth = 2f;
            p.BeginPath();
            p.MoveTo(PixelToLocal(a));
            p.LineTo(PixelToLocal(b));
            p.Stroke();
        }
        if (hasA)
        {
            DrawDot(p, PixelToLocal(a), color);
        }
        if (hasB)
        {
            DrawDot(p, PixelToLocal(b), color);
        }
    }

    /// <summary>
    /// A dark 6-unit disc under a 4-unit coloured one leaves a dark ring around each dot.
    /// </summary>
    void DrawDot(Painter2D p, Vector2 at, Color color)
    {
        p.fillColor = new Color(0f, 0f, 0f, 0.65f);
        p.BeginPath();
        p.Arc(at, 6f, Angle.Degrees(0f), Angle.Degrees(360f));
        p.Fill(FillRule.NonZero);
        p.fillColor = color;
        p.BeginPath();
        p.Arc(at, 4f, Angle.Degrees(0f), Angle.Degrees(360f));
        p.Fill(FillRule.NonZero);
    }

    // ------------------------------------------------------------ readouts

    void HandleMeasurementChanged()
    {
        // Skipped while closed; SetOpen(true) calls RefreshAll anyway.
        if (!open)
        {
            return;
        }
        RefreshAll();
    }

    /// <summary>
    /// Pulls every control from the measurement: the length field, dropdown selection, image label,
    /// both readouts, then the view.
    /// </summary>
    public void RefreshAll()
    {
        PushKnownMm();
        if (knownDrop != null)
        {
            knownDrop.SetIndex(measurement != null ? measurement.knownObjectIndex : -1);
        }
        if (imageNameLabel != null)
        {
            if (measurement == null || !measurement.ImageAlive())
            {
                imageNameLabel.text = "No image chosen.";
            }
            else
            {
                // When the measurement reports its photo-mesh shortcut active, a note is added to
                // the image label.
                imageNameLabel.text = measurement.imageName + "  (" + measurement.image.width + " x " +
                                      measurement.image.height + ")" +
                                      (measurement.PhotoMeshShortcutActive()
                                          ? "  -  PhotoMesh: target picks place the model points too."
                                          : "");
            }
        }
        if (knownReadout != null && measurement != null)
        {
            float perPixel = measurement.MmPerPixel();
            // Known readout: both points with a positive MmPerPixel show pixel distance, length
            // and ratio; both points with a non-positive ratio ask for a re-mark; anything else
            // reads as not marked.
            if (measurement.hasRefA && measurement.hasRefB && perPixel > 0f)
            {
                float px = Vector2.Distance(measurement.refA, measurement.refB);
                knownReadout.text = "Known: " + px.ToString("0") + " px = " +
                                    measurement.knownLengthMm.ToString("0.##") + " mm  ->  " +
                                    perPixel.ToString("0.####") + " mm per pixel";
            }
            else if (measurement.hasRefA && measurement.hasRefB)
            {
                knownReadout.text = "Known: the two points are too close together - mark them again.";
            }
            else
            {
                knownReadout.text = "Known: not marked yet.";
            }
        }
        if (targetReadout != null && measurement != null)
        {
            float realMm = measurement.TargetRealMm();
            // A positive TargetRealMm shows the result; both target points without it point to the
            // known object first.
            if (realMm > 0f)
            {
                float px = Vector2.Distance(measurement.objA, measurement.objB);
                targetReadout.text = "Target: " + px.ToString("0") + " px  ->  " + realMm.ToString("0.0") +
                                     " mm in the real world";
            }
            else if (measurement.hasObjA && measurement.hasObjB)
            {
                targetReadout.text = "Target: marked, but the known object must be measured first.";
            }
            else
            {
                targetReadout.text = "Target: not marked yet.";
            }
        }
        ApplyView();
    }

    /// <summary>
    /// Looks the theme up again if still missing. Lit adds the accent class and inline accent
    /// colours; off removes the class, resets the inline background to StyleKeyword.Null so the
    /// stylesheet applies again, and sets white text.
    /// </summary>
    void SetToggleLook(Button btn, bool on)
    {
        if (btn == null)
        {
            return;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        if (on)
        {
            btn.AddToClassList("accent-fill");
            if (theme != null)
            {
                btn.style.backgroundColor = theme.GetAccentFill();
                btn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-fill");
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = Color.white;
        }
    }

    // ------------------------------------------------------------ header drag

    void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or its direct child return, so the button gets its click
        // instead of starting a drag.
        VisualElement ve = evt.target as VisualElement;
        if (ve != null)
        {
            if (ve == closeBox || ve.parent == closeBox)
            {
                return;
            }
        }
        dragging = true;
        userMoved = true;
        wantCenter = false;
        // Offset between pointer and window corner, so the window moves with the grab point.
        dragOffset = (Vector2)evt.position - new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging)
        {
            return;
        }
        Vector2 pos = (Vector2)evt.position - dragOffset;
        // ClampInto keeps the dragged window inside the host.
        ClampInto(pos.x, pos.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging)
        {
            return;
        }
        dragging = false;
        header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Clamps to 0..host minus window on each axis; a window larger than the host pins to 0.
    /// Example: host 1280 wide, window 600 wide, requested left 900 gives 680.
    /// </summary>
    void ClampInto(float left, float top)
    {
        if (appRoot == null || window == null)
        {
            return;
        }
        float hostW = appRoot.resolvedStyle.width;
        float hostH = appRoot.resolvedStyle.height;
        float winW = window.resolvedStyle.width;
        float winH = window.resolvedStyle.height;
        window.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, hostW - winW));
        window.style.top = Mathf.Clamp(top, 0f, Mathf.Max(0f, hostH - winH));
    }

    void CenterWindow()
    {
        if (appRoot == null || window == null)
        {
            return;
        }
        float hostW = appRoot.resolvedStyle.width;
        float hostH = appRoot.resolvedStyle.height;
        float winW = window.resolvedStyle.width;
        float winH = window.resolvedStyle.height;
        // Returns with wantCenter still set when any size is unresolved, so the
        // GeometryChangedEvent handler retries. Example: host 1280 x 720 and window 600 x 550 give
        // left 340, top 85.
        if (hostW <= 0f || hostH <= 0f || winW <= 0f || winH <= 0f)
        {
            return;
        }
        window.style.left = Mathf.Max(0f, (hostW - winW) * 0.5f);
        window.style.top = Mathf.Max(0f, (hostH - winH) * 0.5f);
        wantCenter = false;
    }

    void Report(string message)
    {
        // Messages go to the log and, when present, the status bar.
        Debug.Log("[Alsavan] " + message);
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
