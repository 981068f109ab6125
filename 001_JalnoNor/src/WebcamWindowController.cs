using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The floating Webcam window.
//
// What it does, top to bottom:
//   camera menu   which camera, and a note when there is none.
//   crop preview  the live picture; drag the four handles to choose the part to keep. A short
//                 note covers the camera starting up, failing or being off.
//   mirror, Reset Crop
//   size readout  the camera frame size and, when there is a crop, the size the saved photo
//                 will be.
//   Save Reference   grabs the cropped frame and opens it as a reference photo.
//
// The window flips display: none when it closes, and closing also switches the camera off.
public class WebcamWindowController : MonoBehaviour
{
    public WebcamFeed feed;
    public ReferenceImageController referenceImages;
    public StatusBarController statusBar;
    public UIThemeController theme;

    [Tooltip("How far below the Webcam panel a new reference photo lands, in pixels.")]
    public float referenceDropOffset = 40f;
    [Tooltip("The window never gets smaller than this, in pixels.")]
    public float minWidth = 320f;
    [Tooltip("The window never gets shorter than this, in pixels.")]
    public float minHeight = 300f;

    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    public Button closeBox;
    Button dockBtn;

    DarkDropdown cameraDropdown;
    List<string> cameraNames = new List<string>();
    VisualElement previewArea;
    VisualElement previewEl;
    Label previewNote;
    WebcamCropOverlay crop;
    Toggle mirrorBox;
    Button resetCropBtn;
    Button saveBtn;
    Label readoutLabel;
    WindowResizeGrip resizeGrip;

    bool open;
    bool userMoved;
    bool wantCenter;
    int dragPointerId = -1;
    bool dragging;

    public bool IsOpen => open;

    // ---------- setup ----------

    // Called once the UI document is ready.
    public void Initialize(UIDocument doc, WebcamFeed backend)
    {
        feed = backend;
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (referenceImages == null) referenceImages = FindObjectOfType<ReferenceImageController>(true);

        LoadPrefs();
        BuildWindow();
        if (feed != null) feed.OnStateChanged += OnFeedStateChanged;

        // The webcam button opens and closes this window.
        dockBtn = root.Q<Button>("webcam-btn");
        if (dockBtn != null) dockBtn.clicked += Toggle;

        // Trickle-down Escape: this window has no keyboard focus to speak of, so a plain
        // keydown callback on it would never hear it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        SetOpen(false);
    }

    void OnDestroy()
    {
        if (cameraDropdown != null) cameraDropdown.ClosePopup();
        // Unsubscribes so the feed does not call into a destroyed window.
        if (feed != null) feed.OnStateChanged -= OnFeedStateChanged;
    }

    // ---------- prefs ----------

    void LoadPrefs()
    {
        if (feed == null) return;
        // An empty name is passed as the remembered camera when none was stored.
        feed.deviceName = UserPreferences.GetWebcamDevice("");
        feed.mirror = UserPreferences.GetWebcamMirror(true);
        feed.cropLeft = UserPreferences.GetWebcamCropLeft(0f);
        feed.cropRight = UserPreferences.GetWebcamCropRight(0f);
        feed.cropTop = UserPreferences.GetWebcamCropTop(0f);
        feed.cropBottom = UserPreferences.GetWebcamCropBottom(0f);
        // Loaded crops are passed through the setters so they get clamped.
        feed.SetCropLeft(feed.cropLeft);
        feed.SetCropRight(feed.cropRight);
        feed.SetCropTop(feed.cropTop);
        feed.SetCropBottom(feed.cropBottom);
    }

    void SavePrefs()
    {
        if (feed == null) return;
        UserPreferences.SaveWebcamDevice(feed.deviceName);
        UserPreferences.SaveWebcamMirror(feed.mirror);
        UserPreferences.SaveWebcamCrop(feed.cropLeft, feed.cropRight, feed.cropTop, feed.cropBottom);
    }

    // ---------- open and close ----------

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            RefreshCameraList();
            // Starting here pairs with StopCamera on close, so the camera runs only while the
            // window is open.
            if (feed != null) feed.StartCamera(feed.deviceName);
            RefreshFromFeed();
            // Re-centres on every open until the user has dragged it once; after that the window
            // keeps its place.
            if (!userMoved)
            {
                wantCenter = true;
                CenterWindow();
            }
        }
        else
        {
            if (cameraDropdown != null) cameraDropdown.ClosePopup();
            // Switching the camera off on close goes with the tooltip on the close button.
            if (feed != null) feed.StopCamera();
            // Closing is the one place every setting is written together, covering any change
            // whose own handler did not save.
            SavePrefs();
        }
    }

    // ---------- building ----------

    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "webcam-window";
        window.AddToClassList("mesh-panel");
        window.style.position = UnityEngine.UIElements.Position.Absolute;
        window.style.width = 420;
        window.style.height = 470;
        window.style.maxHeight = Length.Percent(92);
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the Webcam window (this also switches the camera off)");
        header.Add(closeBox);

        Label title = new Label("Webcam");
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

        BuildCameraRow();
        BuildPreview();
        BuildControls();

        // Layout can arrive after the window is shown; wantCenter keeps this from snapping the
        // window back once placement has succeeded or the user has moved it.
        window.RegisterCallback<GeometryChangedEvent>(evt => CenterWindow());
        host.Add(window);

        // Attached after the window is added to the host. The minimum size is read once here, so
        // later changes to minWidth or minHeight do not reach the grip.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight, null);
    }

    void BuildCameraRow()
    {
        cameraDropdown = HeadJarWidgets.Dropdown(new List<string>(), -1,
            "Which camera to show. The list is what your system reports; plug one in and " +
            "re-open this window to see it here.",
            theme, OnCameraPicked);
        cameraDropdown.placeholder = "No camera found";
        HeadJarWidgets.Indent(cameraDropdown);
        cameraDropdown.style.marginTop = 8;
        window.Add(cameraDropdown);
    }

    void BuildPreview()
    {
        // The area the preview sits in. The preview is sized and centred inside it
        // (LayoutPreview does the maths).
        previewArea = new VisualElement();
        previewArea.style.flexGrow = 1;
        previewArea.style.minHeight = 160;
        previewArea.style.marginTop = 8;
        previewArea.style.marginLeft = 12;
        previewArea.style.marginRight = 12;
        previewArea.style.justifyContent = Justify.Center;
        previewArea.style.alignItems = Align.Center;
        previewArea.style.backgroundColor = HeadJarWidgets.Panel2;
        previewArea.style.overflow = Overflow.Hidden;
        previewArea.RegisterCallback<GeometryChangedEvent>(evt => LayoutPreview());
        window.Add(previewArea);

        previewEl = new VisualElement();
        previewEl.name = "webcam-preview";
        // Black stays visible behind the note while there is no frame; the zero size is replaced
        // by LayoutPreview once the area has a resolved size.
        previewEl.style.backgroundColor = Color.black;
        previewEl.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        previewEl.style.width = 0;
        previewEl.style.height = 0;
        previewArea.Add(previewEl);

        crop = WebcamCropOverlay.Attach(previewEl, feed, OnCropChanged);
        crop.SetVisible(false);

        // The note sits over the preview area: starting up, camera off, and so on.
        previewNote = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        previewNote.style.position = UnityEngine.UIElements.Position.Absolute;
        previewNote.style.left = 0;
        previewNote.style.right = 0;
        previewNote.style.unityTextAlign = TextAnchor.MiddleCenter;
        previewNote.style.marginLeft = 12;
        previewNote.style.marginRight = 12;
        previewArea.Add(previewNote);
    }

    void BuildControls()
    {
        VisualElement ctrlRow = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(ctrlRow);
        ctrlRow.style.marginTop = 8;
        ctrlRow.style.justifyContent = Justify.SpaceBetween;

        mirrorBox = HeadJarWidgets.Checkbox("Mirror",
            "Flip left and right, so the preview behaves like a mirror. The saved photo is " +
            "flipped the same way.",
            feed != null && feed.mirror, theme, OnMirrorChanged);
        ctrlRow.Add(mirrorBox);

        resetCropBtn = HeadJarWidgets.RowButton("Reset Crop",
            "Put all four crop edges back to the edge of the picture.",
            OnResetCrop, theme);
        // Keep it its own size in the row.
        resetCropBtn.style.flexGrow = 0;
        resetCropBtn.style.marginTop = 0;
        ctrlRow.Add(resetCropBtn);

        window.Add(ctrlRow);

        readoutLabel = HeadJarWidgets.Prose("", HeadJarWidgets.TextDim);
        readoutLabel.style.marginTop = 8;
        window.Add(readoutLabel);

        saveBtn = HeadJarWidgets.GreenButton("Save Reference",
            "Take the picture inside the crop and open it as a reference photo, behind this window.",
            OnSave);
        HeadJarWidgets.Indent(saveBtn);
        saveBtn.style.marginTop = 10;
        saveBtn.style.marginBottom = 4;
        window.Add(saveBtn);
    }

    // ---------- camera ----------

    void RefreshCameraList()
    {
        if (cameraDropdown == null) return;
        cameraNames = feed != null ? feed.DeviceNames() : new List<string>();
        cameraDropdown.SetChoices(cameraNames);
        int index = feed != null ? cameraNames.IndexOf(feed.deviceName) : -1;
        // A remembered camera that is no longer plugged in falls back to the first one listed.
        // deviceName itself is left as it was until a camera is picked.
        if (index < 0 && cameraNames.Count > 0) index = 0;
        cameraDropdown.SetIndex(index);
    }

    void OnCameraPicked(int index)
    {
        if (feed == null) return;
        if (index < 0 || index >= cameraNames.Count) return;
        // Picking the camera that is already live would restart it for nothing. A failed or idle
        // camera with the same name is still restarted, so picking it again acts as a retry.
        if (cameraNames[index] == feed.deviceName && feed.state == WebcamFeed.State.Live) return;
        feed.StartCamera(cameraNames[index]);
        SavePrefs();
    }

    void OnFeedStateChanged()
    {
        RefreshFromFeed();
    }

    // Puts the camera's picture in the preview and updates every readout to match the feed.
    // Runs when the window opens and again every time the feed changes state.
    void RefreshFromFeed()
    {
        if (feed == null || previewEl == null) return;

        // Live alone is not enough; the texture must exist too, or the handles would show over an
        // empty preview.
        bool live = feed.state == WebcamFeed.State.Live && feed.preview != null;
        if (live)
            previewEl.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(feed.preview));
        else
            previewEl.style.backgroundImage = new StyleBackground(StyleKeyword.None);

        if (crop != null) crop.SetVisible(live);

        // The note: starting up, camera off, or a camera that would not open. While the
        // picture is on there is nothing to say.
        string note = "";
        switch (feed.state)
        {
            case WebcamFeed.State.Starting: note = "Starting camera..."; break;
            case WebcamFeed.State.Failed: note = feed.problem; break;
            case WebcamFeed.State.Idle: note = "Camera off"; break;
        }
        if (previewNote != null)
        {
            previewNote.text = note;
            previewNote.style.display = string.IsNullOrEmpty(note) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (cameraDropdown != null)
        {
            // Only moves the menu when the feed's camera is in the list and differs, so a refresh
            // never selects something the user did not see change.
            int index = cameraNames.IndexOf(feed.deviceName);
            if (index >= 0 && cameraDropdown.GetIndex() != index) cameraDropdown.SetIndex(index);
        }

        LayoutPreview();
        RefreshReadout();
    }

    // ---------- layout ----------

    // Gives the preview the same shape as the camera frame, as large as the panel allows, and
    // lines the crop handles up on it. Run whenever the panel changes size or the frame does.
    void LayoutPreview()
    {
        if (previewArea == null || previewEl == null) return;

        float areaW = previewArea.resolvedStyle.width;
        float areaH = previewArea.resolvedStyle.height;
        // Before the first layout pass the resolved size is NaN, and a size under two pixels would
        // give a zero or negative preview. Skipping is enough, because the area's
        // GeometryChangedEvent calls this again once it has a real size.
        if (float.IsNaN(areaW) || float.IsNaN(areaH) || areaW < 2f || areaH < 2f) return;

        // Before the first frame the picture size is unknown, so assume 16 by 9.
        float ar = 16f / 9f;
        if (feed != null && feed.frameWidth > 0 && feed.frameHeight > 0)
            ar = feed.frameWidth / (float)feed.frameHeight;

        // Fit inside: try full width first and fall back to full height if that is too tall. A 400
        // x 300 area with a 16:9 frame gives 400 x 225; with a 4:3 frame in a 400 x 200 area, 400
        // / 1.333 = 300 is too tall, so it becomes 266.7 x 200.
        float w = areaW;
        float h = w / ar;
        if (h > areaH)
        {
            h = areaH;
            w = h * ar;
        }
        previewEl.style.width = w;
        previewEl.style.height = h;

        // The handles are placed from the preview's new size, so this must come after the width
        // and height are set.
        if (crop != null) crop.Layout();
    }

    void RefreshReadout()
    {
        if (readoutLabel == null) return;
        if (feed == null || feed.state != WebcamFeed.State.Live)
        {
            readoutLabel.text = "";
            return;
        }

        RectInt px = feed.CropPixels();
        string text = "Camera " + feed.frameWidth + " x " + feed.frameHeight;
        if (feed.HasCrop()) text += ", saving " + px.width + " x " + px.height;
        readoutLabel.text = text;
    }

    void OnMirrorChanged(bool on)
    {
        if (feed == null) return;
        feed.mirror = on;
        SavePrefs();
    }

    void OnCropChanged()
    {
        RefreshReadout();
    }

    void OnResetCrop()
    {
        if (feed == null) return;
        feed.ResetCrop();
        if (crop != null) crop.Layout();
        RefreshReadout();
        SavePrefs();
    }

    // ---------- saving ----------

    // Takes the picture inside the crop and hands it to the reference controller, which opens
    // it as a window behind this one.
    void OnSave()
    {
        if (feed == null) return;
        if (feed.state != WebcamFeed.State.Live)
        {
            ShowProblem("The camera is not running yet, so there is nothing to save.");
            return;
        }
        if (referenceImages == null)
        {
            ShowProblem("JalnoNor could not open a reference window for this photo.");
            return;
        }

        Texture2D grab = feed.CaptureCropped();
        if (grab == null)
        {
            ShowProblem("JalnoNor could not read a frame from the camera. Try again.");
            return;
        }

        ReferenceImageWindow newWindow = referenceImages.AddReferenceFromTexture(grab, grab.name);
        if (newWindow == null)
        {
            // The reference controller did not take the texture, so it is released here or it
            // would stay in memory.
            Destroy(grab);
            ShowProblem("JalnoNor could not open a reference window for this photo.");
            return;
        }

        // Lands just under the Webcam panel's top left corner.
        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;
        if (float.IsNaN(x)) x = window.layout.x;
        if (float.IsNaN(y)) y = window.layout.y;
        newWindow.posX = x;
        newWindow.posY = y + referenceDropOffset;
        newWindow.ClampToHost();
        newWindow.ApplyClamp();

        // Keep the Webcam panel on top of the new reference.
        window.BringToFront();
        // Saves the crop and mirror that the photo was taken with.
        SavePrefs();

        ShowStatus("Saved " + grab.name + " as a reference photo.");
    }

    void ShowStatus(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void ShowProblem(string message)
    {
        if (statusBar != null) statusBar.SetWarning(message);
        else Debug.LogWarning("[WebcamWindow] " + message);
    }

    // ---------- dragging the window around ----------

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement el = evt.target as VisualElement;
        // Clicks on the close button, or on an element inside any button, must not start a drag or
        // the button would lose its click.
        if (el is Button || (el != null && el.parent is Button)) return;
        if (el != null && (el == closeBox || el.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the
        // pointer leaves it during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        window.BringToFront();
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window; a second touch or pen is
        // ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Capture may already be gone, for example if another element took it, so release only
        // when it is still held.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag, even one clamped to no movement, stops the window from being centred on later
        // opens.
        userMoved = true;
        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;
        // left and top are NaN until a style value has resolved; the layout rectangle holds the
        // real position.
        if (float.IsNaN(x)) x = window.layout.x;
        if (float.IsNaN(y)) y = window.layout.y;
        x += dx;
        y += dy;
        VisualElement hostEl = window.parent;
        if (hostEl != null)
        {
            // Max with zero keeps the range valid when the window is larger than the host, pinning
            // it to the top left instead of giving Clamp a negative maximum.
            float maxX = Mathf.Max(0f, hostEl.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, hostEl.contentRect.height - window.layout.height);
            x = Mathf.Clamp(x, 0f, maxX);
            y = Mathf.Clamp(y, 0f, maxY);
        }
        window.style.left = x;
        window.style.top = y;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        // wantCenter is cleared only when Place reports success, so a failed try, for example
        // before a size is known, is repeated on the next geometry change.
        if (DockWindowPlacement.Place(window)) wantCenter = false;
    }

    // Escape closes this window.
    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
