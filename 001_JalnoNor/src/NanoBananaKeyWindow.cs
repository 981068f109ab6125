/*
 * Builds a floating UI Toolkit panel at runtime where the user enters an image-service API key and
 * a model name, and connects it to NanoBananaKeyStore for loading, saving and masking. Initialize
 * must run first: it resolves the root, host and theme, builds the element tree into the host,
 * hooks up the toolbar button and an Esc handler, then closes the panel. Each time the panel opens
 * it blanks the key field, reloads the model name, refreshes the masked status line and centers
 * itself unless the user has dragged it. Dragging the header moves the window by each pointer
 * event's delta while the pointer is captured. Messages go to the in-panel status line and, when
 * one is assigned, to the status bar.
 */
using UnityEngine;
using UnityEngine.UIElements;

// The floating panel for the NanoBanana brush's two settings: the Google
// image-service API key and the model name.
public class NanoBananaKeyWindow : MonoBehaviour
{
    /// <summary>
    /// Optional; when null, Report does nothing and messages appear only on the in-panel status
    /// line.
    /// </summary>
    public StatusBarController statusBar;
    /// <summary>
    /// If left unassigned, Initialize searches the scene for one, including inactive objects.
    /// </summary>
    public UIThemeController theme;

    public Color textColor = new Color(0.85f, 0.86f, 0.87f, 1f);
    public Color textDimColor = new Color(0.62f, 0.63f, 0.65f, 1f);
    /// <summary>
    /// Used when a key is stored; warnColor marks a missing key, an empty save or a refusal from
    /// the store.
    /// </summary>
    public Color okColor = new Color(0.45f, 0.85f, 0.45f, 1f);
    public Color warnColor = new Color(1f, 0.72f, 0.2f, 1f);

    /// <summary>
    /// appRoot falls back to the document root, and host falls back to appRoot; the window is added
    /// to host and centered within it.
    /// </summary>
    VisualElement appRoot;
    VisualElement host;
    VisualElement window;     // .mesh-panel floating window
    VisualElement header;
    Button closeBox;
    Button toolbarBtn;

    Button getKeyBtn;
    TextField keyField;
    TextField modelField;
    Label statusLine;         // is a key stored, and what is it masked as

    /// <summary>
    /// Mirrors the window's visibility and gates the Esc handler.
    /// </summary>
    bool open;

    // Drag state.
    bool dragging;
    /// <summary>
    /// -1 while no drag is active; move and up events from any other pointer are ignored.
    /// </summary>
    int dragPointerId = -1;
    /// <summary>
    /// Once set it is never reset, so every later opening keeps the position the user dragged to.
    /// </summary>
    bool userMoved;

    public void Initialize(UIDocument doc)
    {
        // Without a document nothing is built, and SetOpen only flips the flag because window
        // stays null.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        appRoot = root.Q("app") ?? root;
        host    = root.Q("viewport-overlay") ?? appRoot;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Must come before SetOpen(false), which uses the window this creates.
        BuildWindow();

        toolbarBtn = root.Q<Button>("nano-key-btn");
        if (toolbarBtn != null) toolbarBtn.clicked += Toggle;

        // Esc closes it. Trickle down so it sees the key whatever field has focus.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // BuildWindow already hides the window; this call brings the open flag into line with
        // that.
        SetOpen(false);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // Never echo the stored key back into a field.
            if (keyField != null) keyField.SetValueWithoutNotify("");
            // Setting the value without notify keeps the change callback, which saves the model,
            // from writing the value just loaded straight back.
            if (modelField != null) modelField.SetValueWithoutNotify(NanoBananaKeyStore.LoadModel());
            RefreshStatus();
            if (!userMoved) CenterWindow();
        }
    }

    // ---- build -------------------------------------------------------------
    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "nanobanana-key-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 340f;
        window.style.display = DisplayStyle.None;

        // Header: drag area with a close box at the leading edge.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the API Key window");
        header.Add(closeBox);
        var title = new Label("Image Service API Key");
        title.AddToClassList("mesh-panel-title");
        // The title ignores picking so a press on it reaches the header's drag handlers.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        // Let drags pass through the spacer to the header below it.
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        // Dragging rides the header chrome.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        window.Add(Body("The NanoBanana brush sends the square you click on to Google's image service and paints the answer back. That needs an API key from your own Google AI Studio account, and the pictures it makes are billed to that account."));

        getKeyBtn = new Button(OnGetKey);
        getKeyBtn.text = "Get a key at aistudio.google.com";
        getKeyBtn.AddToClassList("mesh-btn-row");
        getKeyBtn.style.marginLeft = 10; getKeyBtn.style.marginRight = 10; getKeyBtn.style.marginTop = 8;
        getKeyBtn.tooltip = "Opens https://aistudio.google.com/apikey in your web browser. Sign in, press Create API key, and copy it into the box below. Image generation is a paid feature, so that Google Cloud project needs billing switched on - the free tier will not generate pictures.";
        window.Add(getKeyBtn);

        // ---- key ----
        window.Add(SectionLabel("API KEY"));
        keyField = NanoBananaWidgets.Line(true);
        keyField.style.marginLeft = 10; keyField.style.marginRight = 10; keyField.style.marginBottom = 4;
        window.Add(keyField);

        var keyRow = new VisualElement();
        keyRow.style.flexDirection = FlexDirection.Row;
        keyRow.style.marginLeft = 10; keyRow.style.marginRight = 10; keyRow.style.marginTop = 4;
        var saveBtn = new Button(OnSave);
        saveBtn.text = "Save";
        saveBtn.AddToClassList("mesh-btn-row");
        saveBtn.style.flexGrow = 1f; saveBtn.style.marginRight = 6f;
        saveBtn.tooltip = "Store this key on this machine.";
        keyRow.Add(saveBtn);
        var clearBtn = new Button(OnClear);
        clearBtn.text = "Clear";
        clearBtn.AddToClassList("mesh-btn-row");
        clearBtn.style.width = 80f;
        clearBtn.tooltip = "Forget the stored key. The brush will refuse to run until a new one is saved.";
        keyRow.Add(clearBtn);
        window.Add(keyRow);

        statusLine = new Label("");
        statusLine.style.fontSize = 11f;
        statusLine.style.whiteSpace = WhiteSpace.Normal;
        statusLine.style.marginLeft = 10; statusLine.style.marginRight = 10; statusLine.style.marginTop = 6;
        window.Add(statusLine);

        // ---- model ----
        window.Add(SectionLabel("MODEL"));
        modelField = NanoBananaWidgets.Line(false);
        modelField.style.marginLeft = 10; modelField.style.marginRight = 10;
        // The model is saved on every value change, with no Save button, and the store's outcome
        // and refusal text are discarded.
        modelField.RegisterValueChangedCallback(evt => NanoBananaKeyStore.SaveModel(evt.newValue, out _));
        window.Add(modelField);
        window.Add(Body("Leave this alone unless the service has told you to use a different model name. Default: gemini-3.1-flash-image"));

        window.Add(Body("WHERE IT IS KEPT: in a small file in JalnoNor's own data folder, next to your registration. It is scrambled so it is not sitting in plain text in a backup or a screen recording - but that is not real encryption, and anyone with access to this machine could read it back. Use a key you are willing to replace."));

        host.Add(window);
    }

    Label SectionLabel(string text) => NanoBananaWidgets.SectionLabel(text);
    Label Body(string text) => NanoBananaWidgets.Body(text);

    // ---- actions -----------------------------------------------------------
    void OnGetKey()
    {
        Application.OpenURL("https://aistudio.google.com/apikey");
        Report("Opening https://aistudio.google.com/apikey in your browser.");
    }

    void OnSave()
    {
        // A missing field counts as an empty entry.
        var key = keyField != null ? keyField.value : "";
        // An empty save is a no-op, not a wipe; Clear removes the key.
        if (string.IsNullOrEmpty(key) || key.Trim().Length == 0)
        {
            SetStatus("Nothing typed - the stored key was left alone. Use Clear to remove it.", warnColor);
            return;
        }
        // The store's refusal text is shown as given, and the field keeps its text so the user can
        // correct it.
        if (!NanoBananaKeyStore.SaveApiKey(key, out var refusal))
        {
            SetStatus(refusal, warnColor);
            return;
        }
        // After a successful save the typed key is removed from view, and the status line shows
        // only the masked form.
        if (keyField != null) keyField.SetValueWithoutNotify("");
        RefreshStatus();
        Report("API key saved.");
    }

    void OnClear()
    {
        // Clearing stores an empty string, which OnSave never passes on; the outcome is ignored
        // and RefreshStatus reports whatever the store now holds.
        NanoBananaKeyStore.SaveApiKey("", out _);
        if (keyField != null) keyField.SetValueWithoutNotify("");
        RefreshStatus();
        Report("API key cleared.");
    }

    void RefreshStatus()
    {
        var key = NanoBananaKeyStore.LoadApiKey();
        // Length is read directly, so the store is expected to signal "no key" with an empty
        // string.
        if (key.Length == 0)
            SetStatus("No key stored. The NanoBanana brush will refuse to run.", warnColor);
        else
            SetStatus("Key stored: " + NanoBananaKeyStore.Mask(key), okColor);
    }

    void SetStatus(string text, Color c)
    {
        // Calls made before BuildWindow are dropped without an error.
        if (statusLine == null) return;
        statusLine.text = text;
        statusLine.style.color = c;
    }

    void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Registered on appRoot with TrickleDown, so this runs before the focused field sees the
        // key; while the panel is closed, Esc passes through untouched.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        // Stopping propagation here keeps the focused field and other handlers from also acting on
        // this Esc.
        evt.StopPropagation();
    }

    // ---- placement ---------------------------------------------------------
    void CenterWindow()
    {
        if (window == null || host == null) return;
        // Before the first layout, resolved sizes can be zero, so the width falls back to the
        // styled 340 and the height to an estimate of 320.
        float w = window.resolvedStyle.width > 1f ? window.resolvedStyle.width : 340f;
        float h = window.resolvedStyle.height > 1f ? window.resolvedStyle.height : 320f;
        float hw = host.resolvedStyle.width;
        float hh = host.resolvedStyle.height;
        if (hw < 1f || hh < 1f) return;  // host not laid out yet; next SetOpen retries
        // Example: a 1000×700 host and a 340×320 window give left 330 and top 190; rounding keeps
        // the window on whole pixels.
        window.style.left = Mathf.Round((hw - w) * 0.5f);
        window.style.top = Mathf.Round((hh - h) * 0.5f);
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        if (window == null) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the
        // pointer leaves it.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || window == null) return;
        userMoved = true;
        // Each move adds its delta to the current resolved position, for example left 330 plus a
        // delta of 12 gives 342; the position is not clamped to the host.
        window.style.left = window.resolvedStyle.left + evt.deltaPosition.x;
        window.style.top = window.resolvedStyle.top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        // The capture is released before the id is reset so the same pointer id is the one let go.
        header.ReleasePointer(evt.pointerId);
        dragPointerId = -1;
        evt.StopPropagation();
    }
}
