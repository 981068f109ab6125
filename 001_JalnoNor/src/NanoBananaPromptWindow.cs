/*
 * Builds a floating, draggable window for editing a saved prompt and attaches it to the UI
 * document. Initialize finds the host elements, builds the window, and wires a toolbar button to
 * toggle it and Escape to close it. The prompt is reloaded from NanoBananaKeyStore each time the
 * window opens and saved on every edit. Dragging the header moves the window, and after the first
 * drag it stops re-centring on open.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The "NanoBanana Prompt" window - editable text box with Close X.</summary>
public class NanoBananaPromptWindow : MonoBehaviour
{
    public StatusBarController statusBar;
    public UIThemeController theme;
    public Color textColor = new Color(0.85f, 0.86f, 0.87f);
    public Color textDimColor = new Color(0.62f, 0.63f, 0.65f);

    /// <summary>
    /// appRoot falls back to the document root and host falls back to appRoot, so the window always
    /// has a parent and centring measures whichever element was found.
    /// </summary>
    VisualElement appRoot, host, window, header;
    Button closeBox, toolbarBtn;
    TextField promptField;
    /// <summary>
    /// userMoved is set by the first drag move and nothing here clears it, so the window keeps its
    /// dragged position across later opens.
    /// </summary>
    bool open, dragging, userMoved;
    /// <summary>
    /// A value of -1 means no drag is active; only events from the captured pointer move the
    /// window.
    /// </summary>
    int dragPointerId = -1;

    public void Initialize(UIDocument doc)
    {
        // Returning here leaves window and promptField null, which is why SetOpen and the handlers
        // null-check them.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        appRoot = root.Q("app");
        if (appRoot == null) appRoot = root;
        host = root.Q("viewport-overlay");
        if (host == null) host = appRoot;
        // Passing true makes the search include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        toolbarBtn = root.Q<Button>("nano-prompt-btn");
        if (toolbarBtn != null) toolbarBtn.clicked += Toggle;
        // TrickleDown lets the root see key presses before the focused descendant handles them.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Setting the value without notify keeps the loaded text from being saved straight back by
        // the change callback.
        if (open)
        {
            // Show whatever is saved.
            if (promptField != null)
                promptField.SetValueWithoutNotify(NanoBananaKeyStore.LoadPrompt());
            // Re-centre on every open, until the user drags it somewhere.
            if (!userMoved) CenterWindow();
        }
    }

    void BuildWindow()
    {
        window = new VisualElement { name = "nanobanana-prompt-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 400;
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Prompt window");
        header.Add(closeBox);
        var title = new Label("NanoBanana Prompt");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var spacer = new VisualElement(); spacer.AddToClassList("spacer"); spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        window.Add(SectionLabel("WHAT TO DO WITH THE PATCH"));
        window.Add(Body("Sent with every square you click. Say what the surface should look like - the framing is handled for you below. Saved as you type."));
        promptField = NanoBananaWidgets.Multiline(90f);
        promptField.style.marginLeft = 10; promptField.style.marginRight = 10;
        // Every keystroke writes the prompt to the store, and the out result from the save is
        // discarded.
        promptField.RegisterValueChangedCallback(evt => NanoBananaKeyStore.SavePrompt(evt.newValue, out _));
        window.Add(promptField);
        var resetBtn = new Button(OnReset) { text = "Reset to default" };
        resetBtn.AddToClassList("mesh-btn-row");
        resetBtn.style.marginLeft = 10; resetBtn.style.marginRight = 10; resetBtn.style.marginTop = 6;
        resetBtn.tooltip = "Put the sentence JalnoNor ships with back in the box.";
        window.Add(resetBtn);

        window.Add(SectionLabel("JALNONOR ALWAYS ADDS"));
        window.Add(Body("You cannot change this part. It is what keeps the answer lined up with the square it came from, so it can be painted back exactly where it was taken."));
        // This fixed instruction text is only displayed and cannot be edited.
        window.Add(NanoBananaWidgets.ReadOnlyBlock("Return a single image. Keep the exact same framing, composition, scale, rotation and proportions as the input - every feature must stay at the same position in the frame. Fill the whole frame edge to edge. Do not add, remove or move any objects, do not crop, do not zoom, do not add borders, text, watermarks, drop shadows or a background. This is a flat texture patch, not a scene."));

        host.Add(window);
    }

    Label SectionLabel(string text) { return NanoBananaWidgets.SectionLabel(text); }
    Label Body(string text) { return NanoBananaWidgets.Body(text); }

    void OnReset()
    {
        // The default is saved directly and then shown without notify, so the change callback does
        // not save it a second time.
        NanoBananaKeyStore.SavePrompt("Upscale this surface patch and make it look photorealistic. Add fine, believable material detail - grain, wear, small imperfections - and keep the colours it already has.", out _);
        if (promptField != null) promptField.SetValueWithoutNotify("Upscale this surface patch and make it look photorealistic. Add fine, believable material detail - grain, wear, small imperfections - and keep the colours it already has.");
        if (statusBar != null) statusBar.SetStatus("Prompt reset to the default.");
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open)
            return;

        // Only Escape closes the window, and only while it is open.
        if (evt.keyCode != KeyCode.Escape)
            return;

        // Let a focused field clear its own keyboard state first.
        if (promptField != null && promptField.panel != null &&
            promptField.panel.focusController != null &&
            promptField.panel.focusController.focusedElement == promptField)
            return;

        SetOpen(false);
        // Stopping propagation keeps the Escape press from reaching other handlers once it has
        // closed this window.
        evt.StopPropagation();
    }

    // Put the window in the middle of the app area. It is absolutely positioned, so
    // until this runs it sits in the top-left corner, which is not where it belongs.
    void CenterWindow()
    {
        if (window == null || host == null) return;
        // Before layout resolves, the sizes read as zero, so fixed fallbacks are used. With a 1200
        // by 800 host and an unresolved window, left becomes round((1200-400)/2)=400 and top
        // becomes round((800-420)/2)=190.
        float w = window.resolvedStyle.width > 1f ? window.resolvedStyle.width : 400f;
        float h = window.resolvedStyle.height > 1f ? window.resolvedStyle.height : 420f;
        float pw = host.resolvedStyle.width, ph = host.resolvedStyle.height;
        // A host with no size yet is skipped, leaving the window where it is.
        if (pw < 1f || ph < 1f) return;
        window.style.left = Mathf.Round((pw - w) * 0.5f);
        window.style.top = Mathf.Round((ph - h) * 0.5f);
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        if (window == null)
            return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the cursor
        // leaves it during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || window == null)
            return;

        userMoved = true;
        // The position is the current resolved offset plus this event's delta; for example, a left
        // of 400 with a delta x of 12 gives 412.
        window.style.left = window.resolvedStyle.left + evt.deltaPosition.x;
        window.style.top = window.resolvedStyle.top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
            return;

        dragging = false;
        // Releasing the capture and resetting the id to -1 ends the drag, so stray moves are
        // ignored until the next press.
        PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        dragPointerId = -1;
        evt.StopPropagation();
    }
}
