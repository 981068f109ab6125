using UnityEngine;
using UnityEngine.UIElements;

// NanoBanana's working window.
//
// It shows the photograph that was sent and the picture that came back, the
// prompt, and the actions for the current shot. It opens beside the square on
// the model those two images are drawn in.
public class NanoBananaSessionWindow : MonoBehaviour
{
    public NanoBananaBrushController brush;
    public UIThemeController theme;

    public Color textDim = new Color(0.541f, 0.569f, 0.627f);
    public Color okColor = new Color(0.45f, 0.85f, 0.45f);
    public Color warnColor = new Color(1f, 0.72f, 0.20f);
    public Color busyColor = new Color(0.45f, 0.90f, 0.45f);

    public float previewSize = 300f;
    public float minWidth = 240f;
    public float minHeight = 220f;

    VisualElement appRoot;
    VisualElement host;

    VisualElement window;
    VisualElement header;

    VisualElement sentImage;
    Label sentCaption;
    TextField promptField;

    VisualElement resultSection;
    VisualElement resultImage;
    Label resultCaption;

    Button sendBtn;
    Button paintBtn;
    Button cancelBtn;
    Label statusLine;
    Label costLine;

    VisualElement styleRow;
    Button pinStyleBtn;

    VisualElement styleBanner;
    VisualElement styleThumb;
    Label styleLabel;
    Button clearStyleBtn;

    WindowResizeGrip resizeGrip;

    bool open;
    bool dragging;
    bool userMoved;
    int dragPointerId = -1;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        // If there is no document or root, nothing is built. Every later method then returns early
        // because window is null.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        // If the named elements are missing, the code falls back to the root, so the window still
        // gets a parent.
        appRoot = root.Q<VisualElement>("app") ?? root;
        host = root.Q<VisualElement>("viewport-overlay") ?? appRoot;

        // The true argument also finds an inactive theme controller.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        // TrickleDown is used so Esc reaches this handler before the focused child. The prompt
        // field is checked inside the handler so typing in it still keeps the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // This runs after BuildWindow so the window exists and is hidden until a shot arrives.
        SetOpen(false);
    }

    // Called when a shot is taken. Opens the window, puts it beside the square
    // and shows the photograph going up.
    public void ShowShot()
    {
        SetOpen(true);
        if (!userMoved)
        {
            PlaceBesideSquare();
            // The panel has no size until layout has run, so it is placed
            // again once its resolved size is known.
            window.RegisterCallback<GeometryChangedEvent>(OnFirstLayout, TrickleDown.NoTrickleDown);
        }
        Refresh();
    }

    void OnFirstLayout(GeometryChangedEvent evt)
    {
        // This runs only once. The window keeps raising GeometryChanged as it is resized or
        // dragged, and re-placing it on each of those would undo the user's own move.
        window.UnregisterCallback<GeometryChangedEvent>(OnFirstLayout);
        // If the user dragged the window between ShowShot and its first layout, that position is
        // kept.
        if (!userMoved) PlaceBesideSquare();
    }

    // --------------------------------------------------------------
    //  Open / close
    // --------------------------------------------------------------

    public void SetOpen(bool value)
    {
        open = value;
        // Calls made before Initialize only record the flag. The display is applied once
        // BuildWindow has set it to None and SetOpen runs again.
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // The cross discards the photograph entirely.
    public void CloseAndDiscard()
    {
        SetOpen(false);
        // The window is hidden before the shot is discarded. Refresh is not called, so the stale
        // images stay until the next ShowShot refreshes them.
        if (brush != null) brush.DiscardShot();
    }

    // --------------------------------------------------------------
    //  Content
    // --------------------------------------------------------------

    public void Refresh()
    {
        if (window == null) return;

        var s = brush != null ? brush.shot : null;
        bool has = s != null;
        bool working = brush != null && brush.busy;
        bool hasCapture = has && s.capture != null;
        bool hasResult = has && s.HasResult;

        if (sentImage != null)
        {
            sentImage.style.backgroundImage = hasCapture
                ? new StyleBackground(Background.FromTexture2D(s.capture))
                : new StyleBackground((Texture2D)null);
        }
        if (sentCaption != null)
        {
            sentCaption.text = hasCapture
                ? "WHAT YOU PHOTOGRAPHED   " + s.capture.width + " x " + s.capture.height
                : "WHAT YOU PHOTOGRAPHED";
        }

        if (resultSection != null)
            resultSection.style.display = hasResult ? DisplayStyle.Flex : DisplayStyle.None;
        // With no result, the old image and caption are left as they are. They are only hidden by
        // the section's display.
        if (hasResult && resultImage != null)
        {
            resultImage.style.backgroundImage = new StyleBackground(
                Background.FromTexture2D(s.result));
        }
        if (hasResult && resultCaption != null)
        {
            resultCaption.text = "WHAT CAME BACK   " + s.result.width + " x " + s.result.height
                + "   (attempt " + s.attempts + ")";
        }

        if (sendBtn != null)
        {
            // Try Again, not Send, once a picture has come back.
            sendBtn.text = hasResult ? "Try Again" : "Send";
            // Send is hidden while a request is in flight; Cancel takes its place.
            sendBtn.style.display = working ? DisplayStyle.None : DisplayStyle.Flex;
            // Without a captured image there is nothing to send, so Send stays visible but
            // disabled.
            sendBtn.SetEnabled(hasCapture);
            // Both colour classes are removed first, because Refresh runs every frame while busy
            // and the button must never carry both.
            sendBtn.RemoveFromClassList("mesh-btn-green");
            sendBtn.RemoveFromClassList("mesh-btn-yellow");
            sendBtn.AddToClassList(hasResult ? "mesh-btn-yellow" : "mesh-btn-green");
            sendBtn.tooltip = hasResult
                ? "Send the SAME photograph again with the prompt as it reads now. Costs another request. The answer replaces the one below."
                : "Send this photograph with the prompt as it reads now. Costs a request on your account.";
        }
        if (paintBtn != null)
            paintBtn.style.display = hasResult && !working ? DisplayStyle.Flex : DisplayStyle.None;
        if (cancelBtn != null)
            cancelBtn.style.display = working ? DisplayStyle.Flex : DisplayStyle.None;

        RefreshStatus(working, hasResult);
        RefreshCost(s);
        RefreshStyle(hasResult, working);
    }

    // The price line under the actions: the cost of one try, and once there
    // is a shot, what this photograph has cost so far.
    void RefreshCost(NanoBananaShot s)
    {
        if (costLine == null) return;
        string model = NanoBananaKeyStore.LoadModel();
        string each = NanoBananaPricing.DescribePerTry(model, "1K");
        // With no shot the line shows only the per-try price. The size is fixed at "1K" for both
        // figures, so they agree with each other.
        string spent = s != null
            ? NanoBananaPricing.DescribeSession(model, "1K", s.attempts)
            : "";

        string text = spent.Length > 0
            ? each + "   -   this photo: " + spent
            : each;
        // Assigning the same text again would dirty the label on every busy frame.
        if (costLine.text != text) costLine.text = text;
    }

    // The pinned-style block: the thumbnail of the pinned style and the
    // button that clears it, plus the row that pins the latest result.
    void RefreshStyle(bool hasResult, bool working)
    {
        Texture2D pinned = NanoBananaStyleRef.Load();
        bool has = pinned != null;

        if (styleBanner != null)
            styleBanner.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
        if (has && styleThumb != null)
            styleThumb.style.backgroundImage = new StyleBackground(Background.FromTexture2D(pinned));
        if (has && styleLabel != null)
            styleLabel.text = "Matching this pinned style. Kept between sessions.";

        if (styleRow != null)
            styleRow.style.display = hasResult && !working ? DisplayStyle.Flex : DisplayStyle.None;
        if (pinStyleBtn != null)
        {
            // Once a style is pinned, the button replaces it.
            pinStyleBtn.text = has ? "Use this as the style instead" : "Use as style";
        }
    }

    void RefreshStatus(bool working, bool hasResult)
    {
        if (statusLine == null || brush == null) return;

        // The order sets priority. A running request hides any earlier refusal or result message,
        // and a refusal outranks a success.
        if (working)
        {
            // The phase is shown with the elapsed time, so a long wait keeps
            // visibly moving.
            string phase = string.IsNullOrEmpty(brush.phase) ? "Working" : brush.phase;
            // "0" rounds to whole seconds, so the text changes about once a second and SetStatus
            // skips the frames in between.
            SetStatus(phase + "   " + brush.ElapsedSeconds().ToString("0") + "s", busyColor);
            return;
        }
        if (!string.IsNullOrEmpty(brush.lastRefusal))
        {
            SetStatus(brush.lastRefusal, warnColor);
            return;
        }
        if (!string.IsNullOrEmpty(brush.lastResult))
        {
            SetStatus(brush.lastResult, okColor);
            return;
        }
        if (hasResult)
        {
            SetStatus("Paint puts the view back where the photo was taken and lays it down. Try Again sends the same photo with the prompt as it reads now.", textDim);
            return;
        }
        SetStatus("Edit the prompt if you want to, then press Send.", textDim);
    }

    void Update()
    {
        // The elapsed figure in the status line has to keep moving without a
        // click, so the window is refreshed every frame while a request is in
        // flight.
        if (open && brush != null && brush.busy) Refresh();
    }

    // --------------------------------------------------------------
    //  Building
    // --------------------------------------------------------------

    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "nanobanana-session-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = previewSize + 24f;
        window.style.minWidth = minWidth;
        window.style.minHeight = minHeight;
        window.style.maxHeight = Length.Percent(96f);
        window.style.display = DisplayStyle.None;

        // ---- header: same drag strip and close cross as every other panel
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(CloseAndDiscard, "Close and throw this photograph away"));
        var title = new Label("NanoBanana");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        var scroll = new ScrollView();
        scroll.style.flexGrow = 1f;
        // A min height of 0 lets the scroll view shrink below its content inside the window's max
        // height. Without it, the window would grow instead of scrolling.
        scroll.style.minHeight = 0f;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
        window.Add(scroll);

        // ---- the photograph that was sent
        sentCaption = NanoBananaWidgets.SectionLabel("WHAT YOU PHOTOGRAPHED");
        scroll.Add(sentCaption);
        sentImage = MakePreview();
        scroll.Add(sentImage);

        // ---- the prompt. Editable, and saved as it is typed, so a
        // "Try Again" can go out under a changed prompt.
        scroll.Add(NanoBananaWidgets.SectionLabel("WHAT TO ASK FOR"));
        promptField = NanoBananaWidgets.Multiline(70f);
        promptField.style.marginLeft = 10f;
        promptField.style.marginRight = 10f;
        promptField.RegisterValueChangedCallback(evt =>
        {
            // A save failure message is thrown away here. Typing is not interrupted, so a failed
            // save shows no error.
            string ignore;
            NanoBananaKeyStore.SavePrompt(evt.newValue, out ignore);
        });
        scroll.Add(promptField);

        // ---- the photograph that came back
        resultSection = new VisualElement();
        resultCaption = NanoBananaWidgets.SectionLabel("WHAT CAME BACK");
        resultSection.Add(resultCaption);
        resultImage = MakePreview();
        resultSection.Add(resultImage);

        // ---- pin as style
        styleRow = new VisualElement();
        styleRow.style.flexDirection = FlexDirection.Row;
        styleRow.style.alignItems = Align.Center;
        styleRow.style.marginLeft = 10f;
        styleRow.style.marginRight = 10f;
        styleRow.style.marginTop = 6f;
        pinStyleBtn = new Button(OnPinStyle) { text = "Use as style" };
        pinStyleBtn.AddToClassList("mesh-btn-row");
        pinStyleBtn.style.flexGrow = 1f;
        pinStyleBtn.tooltip =
            "Pin this picture as the look every later patch is asked to match - its grain, colour and finish, not its shapes. It is kept between sessions until you change or clear it, so patches painted days apart still agree.";
        styleRow.Add(pinStyleBtn);
        resultSection.Add(styleRow);
        resultSection.style.display = DisplayStyle.None;
        scroll.Add(resultSection);

        // ---- the style actually pinned, and the way to unpin it. Shown
        // whenever a style is pinned, not only right after a result.
        styleBanner = new VisualElement();
        styleBanner.style.flexDirection = FlexDirection.Row;
        styleBanner.style.alignItems = Align.Center;
        styleBanner.style.marginLeft = 10f;
        styleBanner.style.marginRight = 10f;
        styleBanner.style.marginTop = 8f;

        styleThumb = new VisualElement();
        styleThumb.style.width = 34f;
        styleThumb.style.height = 34f;
        styleThumb.style.marginRight = 8f;
        styleThumb.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        styleThumb.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        styleBanner.Add(styleThumb);

        styleLabel = new Label("");
        styleLabel.style.fontSize = 10f;
        styleLabel.style.color = textDim;
        styleLabel.style.whiteSpace = WhiteSpace.Normal;
        styleLabel.style.flexGrow = 1f;
        styleLabel.style.minWidth = 0f;
        styleLabel.style.flexShrink = 1f;
        styleLabel.pickingMode = PickingMode.Ignore;
        styleBanner.Add(styleLabel);

        clearStyleBtn = new Button(OnClearStyle) { text = "Clear" };
        clearStyleBtn.AddToClassList("mesh-btn-row");
        clearStyleBtn.style.width = 62f;
        clearStyleBtn.style.flexShrink = 0f;
        clearStyleBtn.tooltip = "Stop matching a pinned style. Later patches go out on the prompt alone.";
        styleBanner.Add(clearStyleBtn);

        styleBanner.style.display = DisplayStyle.None;
        scroll.Add(styleBanner);

        statusLine = new Label("");
        statusLine.style.fontSize = 11f;
        statusLine.style.whiteSpace = WhiteSpace.Normal;
        statusLine.style.marginLeft = 10f;
        statusLine.style.marginRight = 10f;
        statusLine.style.marginTop = 8f;
        scroll.Add(statusLine);

        // ---- actions
        var actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.marginLeft = 10f;
        actions.style.marginRight = 10f;
        actions.style.marginTop = 8f;
        actions.style.marginBottom = 10f;

        sendBtn = new Button(OnSend) { text = "Send" };
        sendBtn.AddToClassList("mesh-btn-row");
        sendBtn.AddToClassList("mesh-btn-green");
        sendBtn.style.flexGrow = 1f;
        sendBtn.tooltip = "Send this photograph with the prompt as it reads now. Costs a request on your account each time.";
        actions.Add(sendBtn);

        cancelBtn = new Button(OnCancel) { text = "Cancel" };
        cancelBtn.AddToClassList("mesh-btn-row");
        cancelBtn.style.flexGrow = 1f;
        cancelBtn.style.display = DisplayStyle.None;
        cancelBtn.tooltip = "Stop waiting for this one. The service may still finish and bill for it - there is no way to un-send a request - but nothing will be painted.";
        actions.Add(cancelBtn);

        paintBtn = new Button(OnPaint) { text = "Paint" };
        paintBtn.AddToClassList("mesh-btn-row");
        paintBtn.AddToClassList("mesh-btn-green");
        paintBtn.style.flexGrow = 1f;
        paintBtn.style.marginLeft = 6f;
        paintBtn.style.display = DisplayStyle.None;
        paintBtn.tooltip = "Put the view back where this photograph was taken and paint the new picture onto the model there. One undo step takes it back.";
        actions.Add(paintBtn);

        scroll.Add(actions);

        // ---- the running figure, on its own line under the actions so it
        // does not move when the buttons change.
        costLine = new Label("");
        costLine.pickingMode = PickingMode.Ignore;
        costLine.style.fontSize = 10f;
        costLine.style.color = textDim;
        costLine.style.whiteSpace = WhiteSpace.Normal;
        costLine.style.marginLeft = 10f;
        // The right margin is 28 so the text keeps clear of the resize grip.
        costLine.style.marginRight = 28f;   // keeps it clear of the resize grip
        costLine.style.marginBottom = 10f;
        scroll.Add(costLine);

        // The same resize grip the other tool windows carry.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight);

        host.Add(window);
    }

    // A square image element. Height follows width via GeometryChanged
    // rather than being fixed, because the window is resizable.
    VisualElement MakePreview()
    {
        var v = new VisualElement();
        v.style.marginLeft = 10f;
        v.style.marginRight = 10f;
        v.style.marginTop = 2f;
        v.style.flexShrink = 0f;
        v.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        v.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        v.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            float w = v.resolvedStyle.width;
            // Before the first layout the width resolves to zero or NaN. Writing that as the
            // height would collapse the preview, and the check is false for NaN, so that case
            // returns too.
            if (w < 1f) return;
            // The half-pixel tolerance stops the loop. Setting the height raises another
            // GeometryChanged, and without this check each pass would write the height again for a
            // difference of a fraction of a pixel.
            if (Mathf.Abs(v.resolvedStyle.height - w) < 0.5f) return;
            v.style.height = w;
        });
        return v;
    }

    // --------------------------------------------------------------
    //  Actions
    // --------------------------------------------------------------

    void OnSend()
    {
        if (brush != null) brush.SendCurrentShot();
        Refresh();
    }

    // Cancel takes the place of Send while a request is in flight - see Refresh.
    void OnCancel()
    {
        if (brush != null) brush.RequestCancel();
        Refresh();
    }

    void OnPaint()
    {
        if (brush != null) brush.PaintCurrentResult();
        Refresh();
    }

    // Pin the picture that came back from the last send as the style every
    // later patch is asked to match.
    void OnPinStyle()
    {
        if (brush == null) return;
        string message;
        // A refusal shows its own message. On success the status comes from Refresh. Note that
        // Refresh runs straight after this and rewrites the status line unless one of brush's
        // messages is empty.
        if (!brush.PinResultAsStyle(out message)) SetStatus(message, warnColor);
        Refresh();
    }

    void OnClearStyle()
    {
        if (brush != null) brush.ClearStyle();
        Refresh();
    }

    // --------------------------------------------------------------
    //  Small things
    // --------------------------------------------------------------

    // Loads the saved prompt into the prompt field, so the field shows what
    // will actually be sent.
    public void SyncPrompt()
    {
        if (promptField != null)
            promptField.SetValueWithoutNotify(NanoBananaKeyStore.LoadPrompt());
    }

    void SetStatus(string text, Color c)
    {
        if (statusLine == null) return;
        if (statusLine.text != text) statusLine.text = text;
        statusLine.style.color = c;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Esc closes this window and discards the photograph, like the
        // header cross.
        if (!open || evt.keyCode != KeyCode.Escape) return;

        // Don't eat the key while the prompt field has focus.
        if (promptField != null
            && promptField.panel != null
            && promptField.panel.focusController != null
            && promptField.panel.focusController.focusedElement == promptField)
            return;

        CloseAndDiscard();
        // The event is stopped only after the window closes, so Esc does not also act on something
        // underneath.
        evt.StopPropagation();
    }

    // Opens beside the reference square, so the window does not cover it.
    // The square is a screen-space Rect, converted to panel space with
    // RuntimePanelUtils.ScreenToPanel.
    void PlaceBesideSquare()
    {
        if (window == null || host == null) return;
        float hostW = host.resolvedStyle.width;
        float hostH = host.resolvedStyle.height;
        if (hostW < 1f || hostH < 1f) return;

        // Before the first layout the resolved size is zero. In that case the width comes from how
        // BuildWindow sizes the window, previewSize + 24 (324 at the default 300). The height is a
        // rough guess of two previews tall (600).
        float windowW = window.resolvedStyle.width > 1f
            ? window.resolvedStyle.width : previewSize + 24f;
        float windowH = window.resolvedStyle.height > 1f
            ? window.resolvedStyle.height : previewSize * 2f;

        // Without a square, fall back to the top right corner.
        Rect panelRect;
        if (!TryGetSquarePanelRect(out panelRect))
        {
            window.style.left = Mathf.Max(8f, hostW - windowW - 16f);
            window.style.top = 16f;
            return;
        }

        // Beside the square, on whichever side of it has the room. Right side
        // first.
        float leftCandidate = panelRect.xMax + 14f;
        float rightCandidate = panelRect.xMin - 14f - windowW;
        float left;
        // The window needs windowW plus 14 of gap to the right of the square, with an 8 margin
        // kept from the host edge. For example, with the square ending at x=500, a window 324 wide
        // and a host 1000 wide, 514 + 324 = 838 <= 992, so it goes on the right.
        if (leftCandidate + windowW <= hostW - 8f) left = leftCandidate;
        else if (rightCandidate >= 8f) left = rightCandidate;
        else left = panelRect.xMax + 14f;   // neither fits: overlap rather than vanish

        // Vertically centred on the square, clamped inside the host.
        float top = panelRect.center.y - windowH * 0.5f;

        // The upper bound is held at 8 or more, so a host narrower than the window still gives a
        // valid range and the window sticks to the left or top edge instead of going negative.
        window.style.left = Mathf.Clamp(left, 8f, Mathf.Max(8f, hostW - windowW - 8f));
        window.style.top = Mathf.Clamp(top, 8f, Mathf.Max(8f, hostH - windowH - 8f));
    }

    bool TryGetSquarePanelRect(out Rect panelRect)
    {
        panelRect = default;
        if (brush == null || brush.shot == null) return false;
        Rect square = brush.shot.region;
        // A square with no width means the shot carries no region. The caller then uses the
        // top-right fallback.
        if (square.width < 1f) return false;
        if (window == null || window.panel == null) return false;

        var panel = window.panel;
        // Screen rects use a bottom-left origin and panel space a top-left one, so y is flipped
        // with Screen.height before converting. Because the flip swaps which corner is on top, the
        // two converted corners are re-sorted with Min and Max, which keeps the width and height
        // positive.
        Vector2 a = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(square.xMin, Screen.height - square.yMin));
        Vector2 b = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(square.xMax, Screen.height - square.yMax));
        float x0 = Mathf.Min(a.x, b.x), x1 = Mathf.Max(a.x, b.x);
        float y0 = Mathf.Min(a.y, b.y), y1 = Mathf.Max(a.y, b.y);
        panelRect = new Rect(x0, y0, x1 - x0, y1 - y0);
        return true;
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        if (window == null) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header when the pointer
        // leaves it during a fast drag.
        header.CapturePointer(evt.pointerId);
        // Stopping the event here stops a drag on the header from also reaching the viewport
        // underneath.
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || window == null) return;
        // Once the user has moved the window, it is never placed beside the square automatically
        // again, even for later shots, because nothing here resets userMoved.
        userMoved = true;
        // The position is built from the resolved position plus the pointer delta, so it follows
        // the pointer even while inline left and top are unset.
        window.style.left = window.resolvedStyle.left + evt.deltaPosition.x;
        window.style.top = window.resolvedStyle.top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        // Only the pointer that started the drag can end it. A second touch or pointer lifting
        // does not release the capture.
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        header.ReleasePointer(evt.pointerId);
        dragPointerId = -1;
        evt.StopPropagation();
    }
}
